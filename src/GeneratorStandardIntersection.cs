/*
 * Builds one road intersection with a given number of arms as a waypoint graph, fanning the arms
 * evenly around a center point. The constructor first caps each arm's incoming and outgoing lane
 * counts against its neighbours. It then places inner waypoints and outer entry/leave waypoints
 * for every arm, joined by edges. Finally it wires turning edges from each arm's incoming lanes to
 * other arms' outgoing lanes. Roads attach to the outer waypoints, looked up by a direction
 * vector, while an Intersection is configured with the inner ones.
 */
using UnityEngine;
using System;

public class GeneratorStandardIntersection : GeneratorPlace
{
  private static readonly float BasicWaypointDistance = Config.GetSettings().IntersectionGenerationSettings.BasicWaypointDistance;
  private static readonly float NextWaypointDistance = Config.GetSettings().IntersectionGenerationSettings.NextWaypointDistance;

  private readonly int wayCount;
  private readonly Waypoint[][] incomingWaypoints;
  private readonly Waypoint[][] entryIncomingWaypoints;
  private readonly Waypoint[][] outgoingWaypoints;
  private readonly Waypoint[][] leaveOutgoingWaypoints;

  public float Traffic { get; set; }

  public GeneratorStandardIntersection(MapGenerator generator, Vector3 center, Vector3 direction, int wayCount, int[] incomingLaneCounts, int[] outgoingLaneCounts) : base(generator, center, direction)
  {
    // Both lane arrays need one entry per arm because each index is used as an arm number below.
    if (wayCount != incomingLaneCounts.Length || wayCount != outgoingLaneCounts.Length)
    {
      throw new ArgumentException("At least one of the counts of lanes doesn't match the given count of directions.");
    }

    this.wayCount = wayCount;
    incomingWaypoints = new Waypoint[wayCount][];
    entryIncomingWaypoints = new Waypoint[wayCount][];
    outgoingWaypoints = new Waypoint[wayCount][];
    leaveOutgoingWaypoints = new Waypoint[wayCount][];


    // Both passes write into the caller's arrays, so the trimmed counts stay visible to the
    // caller. Incoming counts for an arm are trimmed before that arm's outgoing count is capped,
    // so the outgoing cap can see already-trimmed incoming values.
    for (int idx = 0; idx < wayCount; idx++)
    {
      TrimLaneCounts(incomingLaneCounts, true, outgoingLaneCounts, idx);
      TrimLaneCounts(outgoingLaneCounts, false, incomingLaneCounts, idx);
    }

    // Every arm uses the distance for the widest lane count, which keeps all arms the same
    // distance from the center.
    float waypointDistanceFromCenter = GetWaypointDistanceFromCenter(Mathf.Max(Mathf.Max(incomingLaneCounts), Mathf.Max(outgoingLaneCounts)));

    for (int idx = 0; idx < wayCount; idx++)
    {
      // Arm idx is the base direction turned about the vertical axis by idx sectors, for example
      // 0, 90, 180 and 270 degrees for four arms.
      Vector3 currentDirection = Quaternion.Euler(0, idx * (360f / wayCount), 0) * direction;

      PlaceWaypoints(true, idx, incomingLaneCounts[idx], waypointDistanceFromCenter, currentDirection);
      PlaceWaypoints(false, idx, outgoingLaneCounts[idx], waypointDistanceFromCenter, currentDirection);
    }

    // Turning edges need every arm's outgoing array to exist, so they are built only after all
    // waypoints are placed.
    for (int directionIndex = 0; directionIndex < wayCount; directionIndex++)
    {
      PlaceEdges(directionIndex);
    }
    for (int directionIndex = 0; directionIndex < incomingWaypoints.Length; directionIndex++)
    {
      for (int j = 0; j < incomingWaypoints[directionIndex].Length; j++)
      {
        incomingWaypoints[directionIndex][j].GeneratorIntersection = this;
      }
    }
  }

  public void ConfigureIntersection(Intersection intersection)
  {
    intersection.Configure(incomingWaypoints, outgoingWaypoints);
  }

  /// <summary>
  /// The cap is the outgoing count two arms away, or at most 1 if that arm has none, plus at most 1
  /// for the arm on the other side. Example for incoming: two arms away has 2 lanes and previous
  /// has 1, so the cap is 2+1=3 and a count of 4 drops to 3. If two arms away has 0, next has 2 and
  /// previous has 0, the cap is 1.
  /// </summary>
  private void TrimLaneCounts(int[] laneCounts, bool areIncoming, int[] otherLaneCounts, int directionIndex)
  {
    int oppositeWaypointCount = otherLaneCounts[GetDirectionIndex(directionIndex + 2)];
    int nextWaypointCount = otherLaneCounts[GetDirectionIndex(areIncoming ? directionIndex + 1 : directionIndex - 1)];
    int previousWaypointCount = otherLaneCounts[GetDirectionIndex(areIncoming ? directionIndex - 1 : directionIndex + 1)];
    laneCounts[directionIndex] = Mathf.Min(laneCounts[directionIndex],
      (oppositeWaypointCount > 0 ? oppositeWaypointCount : Mathf.Min(nextWaypointCount, 1)) +
      Mathf.Min(previousWaypointCount, 1));
  }

  /// <summary>
  /// Incoming and outgoing lanes sit on opposite sides of the arm's axis. Each side starts half of
  /// (road width + opposite-road gap) from the axis, and each further lane is offset by one road
  /// width plus the lane gap, so index 0 lies nearest the axis.
  /// </summary>
  private void PlaceWaypoints(bool incoming, int directionIndex, int waypointCount, float distanceFromCenter, Vector3 direction)
  {
    direction.Normalize();
    Vector3 perpendicularDirection;
    if (incoming)
    {
      incomingWaypoints[directionIndex] = new Waypoint[waypointCount];
      perpendicularDirection = new Vector3(-direction.z, direction.y, direction.x); // Clockwise rotate 90 degrees
    }
    else
    {
      outgoingWaypoints[directionIndex] = new Waypoint[waypointCount];
      perpendicularDirection = new Vector3(direction.z, direction.y, -direction.x); // Counterclockwise rotate 90 degrees
    }

    Vector3 wayCenter = center + distanceFromCenter * direction +
      (MapGenerator.roadWidth + generator.SpaceBetweenOppositeRoads) / 2 * perpendicularDirection;
    for (int waypointIndex = 0; waypointIndex < waypointCount; waypointIndex++)
    {
      Vector3 position = wayCenter + waypointIndex *
        (MapGenerator.roadWidth + generator.SpaceBetweenRoads) * perpendicularDirection;
      if (incoming)
      {
        // Incoming waypoints face the center and outgoing ones face away from it.
        incomingWaypoints[directionIndex][waypointIndex] = generator.CreateWaypoint(position, -direction);
      }
      else
      {
        outgoingWaypoints[directionIndex][waypointIndex] = generator.CreateWaypoint(position, direction);
      }
    }

    // The outer row is moved out along the arm by the entry distance, with the same side offsets,
    // so each inner waypoint pairs with the outer waypoint of the same index.
    wayCenter += direction * generator.IntersectionEntryWaypointDistance;

    if (incoming)
    {
      entryIncomingWaypoints[directionIndex] = new Waypoint[waypointCount];
      for (int waypointIndex = 0; waypointIndex < waypointCount; waypointIndex++)
      {
        Vector3 position = wayCenter + waypointIndex *
        (MapGenerator.roadWidth + generator.SpaceBetweenRoads) * perpendicularDirection;
        entryIncomingWaypoints[directionIndex][waypointIndex] = generator.CreateWaypoint(position, -direction);
        generator.CreateEdge(entryIncomingWaypoints[directionIndex][waypointIndex], incomingWaypoints[directionIndex][waypointIndex]);
      }
    }
    else
    {
      leaveOutgoingWaypoints[directionIndex] = new Waypoint[waypointCount];
      for (int waypointIndex = 0; waypointIndex < waypointCount; waypointIndex++)
      {
        Vector3 position = wayCenter + waypointIndex *
        (MapGenerator.roadWidth + generator.SpaceBetweenRoads) * perpendicularDirection;
        leaveOutgoingWaypoints[directionIndex][waypointIndex] = generator.CreateWaypoint(position, direction);
        generator.CreateEdge(outgoingWaypoints[directionIndex][waypointIndex], leaveOutgoingWaypoints[directionIndex][waypointIndex]);
      }
    }

  }

  /// <summary>
  /// The lane nearest the axis (index 0) makes the turn to the next arm, and the outermost lane
  /// makes the turn to the previous arm, to that arm's last outgoing lane.
  /// </summary>
  private void PlaceEdges(int directionIndex)
  {
    Waypoint[] incomingWaypointsOnWay = incomingWaypoints[directionIndex];
    if (incomingWaypointsOnWay.Length == 0)
    {
      return;
    }
    // Connect the right side waypoints
    Waypoint[] targetWaypointsOnWay = outgoingWaypoints[GetDirectionIndex(directionIndex + 1)];
    if (targetWaypointsOnWay.Length != 0)
    {
      generator.CreateEdge(incomingWaypointsOnWay[0], targetWaypointsOnWay[0]);
    }

    // Connect the left side waypoints
    targetWaypointsOnWay = outgoingWaypoints[GetDirectionIndex(directionIndex - 1)];
    if (targetWaypointsOnWay.Length != 0)
    {
      generator.CreateEdge(incomingWaypointsOnWay[incomingWaypointsOnWay.Length - 1], targetWaypointsOnWay[targetWaypointsOnWay.Length - 1]);
    }

    // Divide the remaining lanes in the intersection between the ways and connect them
    int remainingWays = wayCount - 3;
    // Three arms have only the right and left ways.
    if (remainingWays == 0)
    {
      return;
    }
    // Lanes are split in blocks, for example 4 lanes over 2 remaining arms gives lanes 0–1 to arm
    // +2 and lanes 2–3 to arm +3. Any remainder lanes get no edge here.
    int waypointsConnectedWithEachDirection = incomingWaypointsOnWay.Length / remainingWays;
    if (waypointsConnectedWithEachDirection == 0)
    {
      // There are fewer lanes than remaining ways, so a single lane is connected with the remaining sides
      if (incomingWaypointsOnWay.Length == 1)
      {
        for (int i = 0; i < remainingWays; i++)
        {
          targetWaypointsOnWay = outgoingWaypoints[GetDirectionIndex(directionIndex + i + 2)];
          if (targetWaypointsOnWay.Length == 0)
          {
            continue;
          }

          generator.CreateEdge(incomingWaypointsOnWay[0], targetWaypointsOnWay[0]);
        }
      }
      else
      {
        // A lane count that is above one but below the number of remaining arms has no split rule,
        // so construction fails.
        throw new ArgumentException("This combination of waypoints in intersection is not supported.");
      }

    }
    else
    {
      for (int remainingWayIndex = 0; remainingWayIndex < remainingWays; remainingWayIndex++)
      {
        targetWaypointsOnWay = outgoingWaypoints[(directionIndex + remainingWayIndex + 2) % wayCount];
        // A block lane connects only while the target arm has a lane of the same index, so blocks
        // with more lanes than the target arm are left partly unconnected.
        for (int waypointIndex = 0; waypointIndex < targetWaypointsOnWay.Length &&
          waypointIndex < waypointsConnectedWithEachDirection; waypointIndex++)
        {
          generator.CreateEdge(incomingWaypointsOnWay[remainingWayIndex * waypointsConnectedWithEachDirection + waypointIndex], targetWaypointsOnWay[waypointIndex]);
        }
      }
    }
  }

  private int GetDirectionIndex(int directionIndex)
  {
    // Adding wayCount once brings -1 round to the last arm. Inputs are at most two steps outside
    // the range, so this is enough.
    return (directionIndex + wayCount) % wayCount;
  }

  private int GetDirectionIndex(Vector3 direction)
  {
    // The half-sector shift centers each sector on its arm. With four arms, 80° gives 125/90 → 1,
    // and -100° gives -55 → 305 → 3. Since SignedAngle stays within ±180°, one wrap is enough.
    float angle = Vector3.SignedAngle(this.direction, direction, Vector3.up);
    angle += 360f / wayCount / 2f;
    if (angle < 0)
    {
      angle = 360 + angle;
    }
    return ((int)(angle / (360f / wayCount))) % (wayCount);
  }

  public override Waypoint[] GetIncomingWaypoints(Vector3 direction)
  {
    return entryIncomingWaypoints[GetDirectionIndex(direction)];
  }

  public override Waypoint[] GetOutgoingWaypoints(Vector3 direction)
  {
    return leaveOutgoingWaypoints[GetDirectionIndex(direction)];
  }

  /// <summary>
  /// Any outgoing waypoint with more than one entry in EdgesTo counts as a collision right away.
  /// </summary>
  public bool HasCollisions()
  {
    for (int directionIndex = 0; directionIndex < outgoingWaypoints.Length; directionIndex++)
    {
      for (int i = 0; i < outgoingWaypoints[directionIndex].Length; i++)
      {
        if (outgoingWaypoints[directionIndex][i].EdgesTo.Count > 1)
        {
          return true;
        }
      }
    }
    // Edges are compared only between different arms, and each pair of arms is checked once
    // because direction2Index starts after directionIndex. The loop stops at the first pair that
    // FindCollisions reports.
    for (int directionIndex = 0; directionIndex < incomingWaypoints.Length; directionIndex++)
    {
      for (int i = 0; i < incomingWaypoints[directionIndex].Length; i++)
      {
        for (int j = 0; j < incomingWaypoints[directionIndex][i].EdgesFrom.Count; j++)
        {
          Edge firstEdge = incomingWaypoints[directionIndex][i].EdgesFrom[j];
          for (int direction2Index = directionIndex + 1; direction2Index < incomingWaypoints.Length; direction2Index++)
          {
            for (int j2 = 0; j2 < incomingWaypoints[direction2Index].Length; j2++)
            {
              for (int k = 0; k < incomingWaypoints[direction2Index][j2].EdgesFrom.Count; k++)
              {
                Edge secondEdge = incomingWaypoints[direction2Index][j2].EdgesFrom[k];
                if (Edge.FindCollisions(firstEdge, secondEdge).Count > 0)
                {
                  return true;
                }
              }
            }
          }
        }
      }
    }
    return false;
  }

  /// <summary>
  /// The distance grows linearly with the lane count, for example three lanes gives
  /// BasicWaypointDistance + 3 × NextWaypointDistance.
  /// </summary>
  public static float GetWaypointDistanceFromCenter(int lanes)
  {
    return BasicWaypointDistance + NextWaypointDistance * lanes;
  }
}
