using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Books each vehicle into time windows at every conflict point on its path and turns those windows
/// into target speeds. A vehicle is held at a stop point when no window fits or when its exit edge
/// already holds the maximum number of leaving drivers.
/// </summary>
[ShowAlgorithm]
public class AutonomousIntersection : Intersection
{
    /// <summary>
    /// The tolerance of drivers how close they can be to each other.
    /// </summary>
    public static float SmallTimeBuffer { get; } = Config.GetSettings().AutonomousIntersectionSettings.SmallTimeBuffer;

    /// <summary>
    /// The minimal speed that can be necessary to save (when slowing before an intersection).
    /// </summary>
    private static readonly float MinConflictPointSpeed = Config.GetSettings().AutonomousIntersectionSettings.MinConflictPointSpeed;
    /// <summary>
    /// The additional buffer distance for entry waypoints in vehicle lengths.
    /// </summary>
    private static readonly float EntryWaypointBufferSize = Config.GetSettings().AutonomousIntersectionSettings.EntryWaypointBufferSize;
    /// <summary>
    /// The minimal buffer distance for inner waypoints in vehicle lengths.
    /// </summary>
    private static readonly float MinInnerWaypointBufferSize = Config.GetSettings().AutonomousIntersectionSettings.MinInnerWaypointBufferSize;
    /// <summary>
    /// The maximal buffer distance for inner waypoints in vehicle lengths.
    /// </summary>
    private static readonly float MaxInnerWaypointBufferSize = Config.GetSettings().AutonomousIntersectionSettings.MaxInnerWaypointBufferSize;
    /// <summary>
    /// Difference between the minimal and maximal inner waypoint buffer value.
    /// </summary>
    private static readonly float MaxMinInnerWaypointBufferSizeDifference = MaxInnerWaypointBufferSize - MinInnerWaypointBufferSize;
    /// <summary>
    /// The additional buffer distance for leave waypoints in vehicle lengths.
    /// </summary>
    private static readonly float LeaveWaypointBufferSize = Config.GetSettings().AutonomousIntersectionSettings.LeaveWaypointBufferSize;
    /// <summary>
    /// The additional buffer distance for far waypoints in vehicle lengths.
    /// </summary>
    private static readonly float FarWaypointBufferSize = Config.GetSettings().AutonomousIntersectionSettings.FarWaypointBufferSize;

    /// <summary>
    /// Angles below MinAnglePart of 180 degrees, i.e. below 90 degrees, all get the minimal inner
    /// buffer; from there the buffer grows linearly to the maximum at 180 degrees.
    /// </summary>
    private const float MinAnglePart = 0.5f;
    private const float MaxMinAngleDifference = 0.5f;
    /// <summary>
    /// Converts the angle fraction above MinAnglePart into extra buffer. For example, with min 1
    /// and max 2 vehicle lengths the multiplier is 1 / 0.5 = 2, so a 135 degree crossing gets (0.75
    /// - 0.5) * 2 + 1 = 1.5.
    /// </summary>
    private static readonly float RatioMultiplier = MaxMinInnerWaypointBufferSizeDifference / MaxMinAngleDifference;

    /// <summary>
    /// The distance a driver needs to brake at the maximal brake deceleration.
    /// </summary>
    /// The distance to brake depends on the duration the driver needs for slowing
    /// In this case you can assume that the driver needs exactly half the maximal speed to brake
    private static readonly float DistanceToBrake =
        Config.GetSettings().VehicleSettings.MaxSpeed / Config.GetSettings().VehicleSettings.BrakeDeceleration / 2 *
        Config.GetSettings().VehicleSettings.MaxSpeed;

    /// <summary>
    /// The maximal number of drivers that can be in a single edge (do not include drivers at a stop point).
    /// </summary>
    private static readonly int MaxDriversToLeaveSameWay = Mathf.RoundToInt(
        (Config.GetSettings().RoadSettings.DistanceBeforeIntersection - DistanceToBrake -
         Config.GetSettings().VehicleSettings.SafetyGap / 2f) / (Config.GetSettings().VehicleSettings.SafetyGap +
                                                                 Config.GetSettings().VehicleSettings
                                                                     .VehicleLength));

    /// <summary>
    /// Every conflict point created during configuration, kept so that a reset can clear all
    /// bookings.
    /// </summary>
    private readonly List<ConflictPoint> conflictPoints = new List<ConflictPoint>();
    private static readonly float WaitTimeBeforeNextRequest = Config.GetSettings().AutonomousIntersectionSettings.WaitTimeBeforeNextRequest;
    /// <summary>
    /// One FIFO per entry edge. Only the head of a queue is ever tried, so drivers on the same
    /// entry edge are released in arrival order.
    /// </summary>
    private readonly Dictionary<Edge, Queue<ArtificialDriver>> waitingDrivers =
        new Dictionary<Edge, Queue<ArtificialDriver>>();

    /// <summary>
    /// Configures the <see cref="AutonomousIntersection"/> class.
    /// </summary>
    /// <param name="entryWaypointWays">The entry waypoints.</param>
    /// <param name="leaveWaypointWays">The leave waypoints.</param>
    protected override void ConfigureInternally(IReadOnlyList<IReadOnlyList<Waypoint>> entryWaypointWays,
        IReadOnlyList<IReadOnlyList<Waypoint>> leaveWaypointWays)
    {
        // Collects each path edge once, taken from the entry waypoints. Later pairwise checks and
        // the per-edge sort run over this list.
        List<Edge> allEdges = new List<Edge>();
        for (int i = 0; i < entryWaypointWays.Count; i++)
        {
            for (int j = 0; j < entryWaypointWays[i].Count; j++)
            {
                Waypoint entryWaypoint = entryWaypointWays[i][j];
                //Only the first is relevant.
                waitingDrivers[entryWaypoint.EdgesTo[0]] = new Queue<ArtificialDriver>();
                for (int k = 0; k < entryWaypoint.EdgesFrom.Count; k++)
                {
                    Edge edge = entryWaypoint.EdgesFrom[k];
                    //Initialize the conflict list for all edges.
                    edge.ConflictPoints = new List<ConflictPoint>();
                    allEdges.Add(edge);
                }
            }
        }

        //Handle entry points. We never need to wait for a vehicle once we reach an entry point, thus we only need 
        //one shared conflict point, for all vehicles that enter the intersection.
        for (int i = 0; i < entryWaypointWays.Count; i++)
        {
            for (int j = 0; j < entryWaypointWays[i].Count; j++)
            {
                Waypoint entryWaypoint = entryWaypointWays[i][j];
                // One shared entry point per entry waypoint, so every path starting there books
                // the same slot. It must be added before the inner points because each edge's list
                // is ordered along the path and index 0 is treated as the start.
                var firstConflictPoint = CreateFirstConflictPoint(EntryWaypointBufferSize);
                for (int k = 0; k < entryWaypoint.EdgesFrom.Count; k++)
                {
                    Edge edge = entryWaypoint.EdgesFrom[k];
                    edge.ConflictPoints.Add(firstConflictPoint);
                    // The distance to this first point is the length of the approach edge, not of
                    // the path edge itself.
                    firstConflictPoint.AddPath(edge, entryWaypoint.EdgesTo[0].Length);
                }
            }
        }

        //Create a list for all edges, thereby we can add conflict points to the edges, this is needed to find
        //all conflict points on the edges. The conflict points are also sorted by the distance from the beginning of
        //an edge.
        Dictionary<Edge, List<(ConflictPoint point, float distanceFromSource)>> edgeInfoLists
            = new Dictionary<Edge, List<(ConflictPoint point, float distanceFromSource)>>();
        for (int i = 0; i < allEdges.Count; i++)
        {
            edgeInfoLists[allEdges[i]] = new List<(ConflictPoint point, float distanceFromSource)>();
        }

        for (int i = 0; i < allEdges.Count; i++)
        {
            Edge edge1 = allEdges[i];
            // Starting at i + 1 visits each unordered pair of edges once, so each shared point is
            // created only once.
            for (int j = i + 1; j < allEdges.Count; j++)
            {
                Edge edge2 = allEdges[j];
                if (edge1.SourceWaypoint == edge2.SourceWaypoint)
                {
                    EdgePart part1 = edge1.Parts[0];
                    EdgePart part2 = edge2.Parts[0];
                    if (part1 is StraightEdgePart && part2 is StraightEdgePart)
                    {
                        // Paths that leave the same waypoint with straight first parts overlap
                        // until the shorter one turns away. The conflict is placed at the end of
                        // the shorter part.
                        Vector3 position = part1.Length < part2.Length ? part1.End.position : part2.End.position;
                        ConflictPoint conflictPoint = CreateConflictPoint(EntryWaypointBufferSize);
                        edgeInfoLists[edge1].Add((conflictPoint, edge1.GetDistanceFromSource(position)));
                        edgeInfoLists[edge2].Add((conflictPoint, edge2.GetDistanceFromSource(position)));
                    }
                }
                else if (edge1.TargetWaypoint == edge2.TargetWaypoint)
                {
                    EdgePart part1 = edge1.Parts[^1];
                    EdgePart part2 = edge2.Parts[^1];
                    if (part1 is StraightEdgePart && part2 is StraightEdgePart)
                    {
                        // Paths that merge into the same waypoint with straight last parts overlap
                        // from where the shorter one joins. The conflict is placed at the start of
                        // the shorter part.
                        Vector3 position = part1.Length < part2.Length ? part1.Start.position : part2.Start.position;
                        ConflictPoint conflictPoint = CreateConflictPoint(LeaveWaypointBufferSize);
                        edgeInfoLists[edge1].Add((conflictPoint, edge1.GetDistanceFromSource(position)));
                        edgeInfoLists[edge2].Add((conflictPoint, edge2.GetDistanceFromSource(position)));
                    }
                }
                else
                {
                    var collisions = new List<(Vector3, float)>(Edge.FindCollisions(edge1, edge2));
                    for (int k = 0; k < collisions.Count; k++)
                    {
                        (Vector3 position, float angle) = collisions[k];
                        // The angle is read as degrees in 0 to 180. The buffer stays between the
                        // minimal and maximal inner buffer sizes.
                        float conflictPointBufferSize = 
                            ((Mathf.Max(MinAnglePart, angle / 180f) - MinAnglePart) * RatioMultiplier) +
                            MinInnerWaypointBufferSize;
                        ConflictPoint conflictPoint = CreateConflictPoint(conflictPointBufferSize);
                        edgeInfoLists[edge1].Add((conflictPoint, edge1.GetDistanceFromSource(position)));
                        edgeInfoLists[edge2].Add((conflictPoint, edge2.GetDistanceFromSource(position)));
                    }
                }
            }
        }

        //Add all conflict points to each edge and remove their distance, because it is irrelevant. Additionally, we
        //save the length as a certain time is needed to drive on the path without conflict points.
        Dictionary<Edge, float> edgePointsLastPointDistanceFromEnd = new Dictionary<Edge, float>();
        foreach ((Edge edge, var edgeDistancePoints) in edgeInfoLists)
        {
            // Points must be in driving order, because AddPath stores the gap from the previous
            // point rather than the absolute distance.
            edgeDistancePoints.Sort((x, y) => x.distanceFromSource.CompareTo(y.distanceFromSource));
            float lastPointDistance = 0;
            for (int i = 0; i < edgeDistancePoints.Count; i++)
            {
                (ConflictPoint conflictPoint, float distance) = edgeDistancePoints[i];
                edge.ConflictPoints.Add(conflictPoint);
                conflictPoint.AddPath(edge, distance - lastPointDistance);
                lastPointDistance = distance;
            }

            // Holds the distance from the source to the last inner point, or 0 when the edge has
            // none. The leave point below uses it to work out the remaining length.
            edgePointsLastPointDistanceFromEnd[edge] = lastPointDistance;
        }

        //Handle leave waypoints
        for (int i = 0; i < leaveWaypointWays.Count; i++)
        {
            for (int j = 0; j < leaveWaypointWays[i].Count; j++)
            {
                Waypoint leaveWaypoint = leaveWaypointWays[i][j];
                var firstLeaveConflictPoint = CreateConflictPoint(LeaveWaypointBufferSize);
                Edge followingEdge = leaveWaypoint.FollowingEdge;
                ConflictPoint secondLeaveConflictPoint = CreateConflictPoint(FarWaypointBufferSize, true);
                for (int k = 0; k < leaveWaypoint.EdgesTo.Count; k++)
                {
                    Edge edge = leaveWaypoint.EdgesTo[k];
                    edge.ConflictPoints.Add(firstLeaveConflictPoint);
                    // Gap from the last inner point to the end of the path edge, so that the
                    // stored gaps still add up to the edge length.
                    firstLeaveConflictPoint.AddPath(edge, edge.Length - edgePointsLastPointDistanceFromEnd[edge]);
                    edge.ConflictPoints.Add(secondLeaveConflictPoint);
                    // The far point is reached after driving the whole following edge. The
                    // afterSingleEdge flag marks this case for ConflictPoint.
                    secondLeaveConflictPoint.AddPath(edge, followingEdge.Length);
                }
            }
        }
    }

    private FirstConflictPoint CreateFirstConflictPoint(float additionalVehicleLengthBuffer)
    {
        FirstConflictPoint firstConflictPoint = new FirstConflictPoint(additionalVehicleLengthBuffer);
        conflictPoints.Add(firstConflictPoint);
        return firstConflictPoint;
    }

    private ConflictPoint CreateConflictPoint(float additionalVehicleLengthBuffer, bool afterSingleEdge = false)
    {
        ConflictPoint conflictPoint = new ConflictPoint(afterSingleEdge, additionalVehicleLengthBuffer);
        conflictPoints.Add(conflictPoint);
        return conflictPoint;
    }


    /// <summary>
    /// The bookings must succeed before the driver enters the intersection. If any earlier driver
    /// is already queued, the new one queues behind it instead of overtaking.
    /// </summary>
    protected override void RegisterDriverInternally(ArtificialDriver driver)
    {
        Queue<ArtificialDriver> waitingDrivers = this.waitingDrivers[driver.CurrentEdge];
        if (waitingDrivers.Count == 0)
        {
            //Check if there are no drivers waiting and the acceleration is possible. If yes, just handle the driver.
            if (!TryFindTargetSpeeds(driver))
            {
                StopDriverBeforeEntering(driver, waitingDrivers);
                // Only the driver that first finds the queue empty starts a retry loop. Later
                // drivers just join that queue, so each queue has at most one running loop.
                StartCoroutine(RepeatRequest(waitingDrivers));
            }
        }
        else
        {
            StopDriverBeforeEntering(driver, waitingDrivers);
            HandleWaitingDrivers(waitingDrivers);
        }
    }

    private void StopDriverBeforeEntering(ArtificialDriver driver, Queue<ArtificialDriver> waitingDrivers)
    {
        var transform = driver.CurrentEdge.TargetWaypoint.transform;
        // Puts the stop point one full braking distance before the entry waypoint, so the driver
        // can still stop or be released.
        driver.StopPoint = transform.position - transform.forward * DistanceToBrake;
        driver.FreeMovement();
        waitingDrivers.Enqueue(driver);
    }

    private IEnumerator RepeatRequest(Queue<ArtificialDriver> waitingDrivers)
    {
        do
        {
            // Retries every WaitTimeBeforeNextRequest seconds until the queue is empty. The loop
            // ends when HandleWaitingDrivers returns true.
            yield return Utility.WaitForSecondsFixed(WaitTimeBeforeNextRequest);
        } while (!HandleWaitingDrivers(waitingDrivers));
    }

    private bool HandleWaitingDrivers(Queue<ArtificialDriver> waitingDrivers)
    {
        while (waitingDrivers.Count > 0)
        {
            ArtificialDriver waitingDriver = waitingDrivers.Peek();
            // Stops at the first driver that fails, which keeps the queue order; drivers behind it
            // are not tried.
            if (TryFindTargetSpeeds(waitingDriver))
            {
                waitingDrivers.Dequeue();
                waitingDriver.StopPoint = null;
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    private bool TryFindTargetSpeeds(ArtificialDriver driver)
    {
        Edge followingEdge = driver.NextEdge.TargetWaypoint.FollowingEdge;
        // The exit capacity is checked first, so no bookings are made for a driver whose exit is
        // already full. The leaving count only increases after a successful booking.
        if (leavingVehicles[followingEdge] < MaxDriversToLeaveSameWay &&
            FindTargetSpeeds(out var targetSpeeds, driver, driver.NextEdge))
        {
            driver.TargetSpeeds = targetSpeeds;
            leavingVehicles[followingEdge]++;
            return true;
        }

        return false;
    }


    public override void PreunregisterDriver(ArtificialDriver driver)
    {
        base.PreunregisterDriver(driver);
        // Clears this driver's bookings on every conflict point of the path it is leaving.
        var conflictPoints = driver.CurrentEdge.ConflictPoints;
        for (int i = 0; i < conflictPoints.Count; i++)
        {
            conflictPoints[i].RemoveDriver(driver);
        }

        driver.TargetSpeeds = null;
        driver.FreeMovement();
    }

    /// <summary>
    /// Finds the target speeds for a driver for a given path.
    /// <para />
    /// We first check the intersection for a window on the first conflict point. For every window we go to the next
    /// conflict point, if there is no window we try to lower the time or speed (targetSpeed) of the drivers in front.
    /// </summary>
    /// <param name="targetSpeeds">The target speeds.</param>
    /// <param name="driver">The driver.</param>
    /// <param name="intersectionPath">The intersection path.</param>
    private bool FindTargetSpeeds(out List<(float, float, float)> targetSpeeds, ArtificialDriver driver,
        Edge intersectionPath)
    {
        // One found window per conflict point, in path order. Going back a step removes the last
        // window and books that point again for a later time.
        var windowFoundList = new List<ConflictPoint.WindowFoundInfo>();
        var conflictPoints = intersectionPath.ConflictPoints;
        VehicleController controller = driver.Controller;
        ConflictPoint.WindowInfo returnedInfo = conflictPoints[0].FindWindow(controller.CurrentSpeed, Time.time,
            MinConflictPointSpeed, Mathf.Min(intersectionPath.MaxSpeed, controller.MaxSpeed), controller,
            driver.GetDistanceToWaypoint(), 0);

        if (returnedInfo is ConflictPoint.WindowFoundInfo windowFoundInfo)
        {
            windowFoundList.Add(windowFoundInfo);
        }
        else
        {
            targetSpeeds = null;
            return false;
        }

        bool lowerTime = false;
        float changedTime = 0;

        //Go through each conflict point and find a window.
        int i = 1;
        while (i < conflictPoints.Count)
        {
            ConflictPoint conflictPoint = conflictPoints[i];
            // The last conflict point lies on the following edge, so its speed limit applies
            // there. Every limit is also capped by the vehicle's own maximum speed.
            float maxSpeed = i == (conflictPoints.Count - 1)
                ? intersectionPath.TargetWaypoint.FollowingEdge.MaxSpeed
                : intersectionPath.MaxSpeed;
            maxSpeed = Mathf.Min(maxSpeed, controller.MaxSpeed);
            //Find a window for the conflict point or move to previous depending whether lowerTime is set.
            if (lowerTime)
            {
                ConflictPoint.WindowFoundInfo lastInfo = windowFoundList[^1];
                windowFoundList.RemoveAt(windowFoundList.Count - 1);
                // Requires arrival at the earlier point late enough that this driver has cleared
                // the later point by the needed shift. Clearing takes half the vehicle length
                // times the buffer, divided by the final speed, plus SmallTimeBuffer.
                float neededTime = lastInfo.ArrivalTime -
                                   controller.HalfVehicleLength * conflictPoint.VehicleLengthBuffer /
                                   lastInfo.FinalSpeed + changedTime + SmallTimeBuffer;
                // When no windows remain, the first point is booked again from the driver's
                // current state and distance.
                returnedInfo = windowFoundList.Count > 0
                    ? conflictPoint.FindWindowForTime(windowFoundList[^1].FinalSpeed,
                        windowFoundList[^1].ArrivalTime, MinConflictPointSpeed, maxSpeed, controller,
                        conflictPoint.GetDistanceFromPreviousPoint(intersectionPath), neededTime,
                        conflictPoints[i - 1].VehicleLengthBuffer * controller.HalfVehicleLength)
                    : conflictPoint.FindWindowForTime(controller.CurrentSpeed, Time.time, MinConflictPointSpeed,
                        maxSpeed, controller, driver.GetDistanceToWaypoint(), neededTime, 0);
            }
            else
            {
                returnedInfo = conflictPoint.FindWindow(windowFoundList[^1].FinalSpeed,
                    windowFoundList[^1].ArrivalTime, MinConflictPointSpeed, maxSpeed, controller,
                    conflictPoint.GetDistanceFromPreviousPoint(intersectionPath),
                    conflictPoints[i - 1].VehicleLengthBuffer * controller.HalfVehicleLength);
            }

            if (returnedInfo is ConflictPoint.WindowFoundInfo foundInfo)
            {
                windowFoundList.Add(foundInfo);
                i++;
                lowerTime = false;
            }
            else
            {
                var notFoundInfo = (ConflictPoint.WindowNotFoundInfo) returnedInfo;
                //Enough windows could not be generated, something is wrong.
                if (i == 0)
                {
                    targetSpeeds = null;
                    return false;
                }

                //Track back the drivers in front, they can either go slower or faster over the conflict point.
                i--;
                lowerTime = true;
                // The earlier point is booked again in the next pass with the time shift reported
                // by this point.
                changedTime = notFoundInfo.NeededTimeChange;
            }
        }


        targetSpeeds = new List<(float, float, float)>();
        //Add a stop at the beginning if necessary.
        if (conflictPoints[0] is FirstConflictPoint firstConflictPoint &&
            firstConflictPoint.SavedSpecialSlowDownSpeed != null)
        {
            // A leading zero-wait entry slows the driver to the saved speed before the first
            // window.
            targetSpeeds.Add((0, firstConflictPoint.SavedSpecialSlowDownSpeed.Value, 0));
        }

        for (int j = 0; j < windowFoundList.Count; j++)
        {
            ConflictPoint.WindowFoundInfo foundInfo = windowFoundList[j];
            targetSpeeds.Add((foundInfo.WaitBeforeSpeedChange, foundInfo.FinalSpeed, foundInfo.WaitAfterSpeedChange));
        }

        for (int k = 0; k < conflictPoints.Count; k++)
        {
            // Bookings are committed only after every point has a window, so a failed search
            // leaves no partial reservations.
            conflictPoints[k].AddDriver(driver, windowFoundList[k]);
        }

        return true;
    }

    protected override void ResetStateInternally()
    {
        for (int i = 0; i < conflictPoints.Count; i++)
        {
            conflictPoints[i].Reset();
        }

        foreach (Queue<ArtificialDriver> drivers in waitingDrivers.Values)
        {
            drivers.Clear();
        }

        // Ends any retry loops, whose queues have just been emptied.
        StopAllCoroutines();
    }
}
