/*
 * Lays out a straight road section's lane waypoints across the road at the centre. Incoming lanes
 * go to the right of the direction and outgoing lanes to the left, each set facing its own way.
 * Which set a caller receives as incoming depends on the direction it asks from.
 */
using UnityEngine;

public class GeneratorSimplePass : GeneratorPlace
{
    private readonly Waypoint[] incomingWaypoints;
    private readonly Waypoint[] outgoingWaypoints;

    public GeneratorSimplePass(MapGenerator generator, Vector3 center, Vector3 direction, int outgoingLanes, int incomingLanes) : base(generator, center, direction)
    {
        incomingWaypoints = new Waypoint[incomingLanes];
        outgoingWaypoints = new Waypoint[outgoingLanes];

        // Normalizes only the local parameter; the base field keeps the vector as passed.
        direction.Normalize();
        
        // Swapping to (z, y, -x) turns the direction 90 degrees clockwise seen from above, so
        // forward (0, 0, 1) becomes right (1, 0, 0).
        Vector3 rotatedRight = new(direction.z, direction.y, -direction.x);
        
        // The first lane sits half of roadWidth plus SpaceBetweenOppositeRoads from the centre,
        // and each further lane steps outward by roadWidth plus SpaceBetweenRoads.
        Vector3 startPosition = center + (MapGenerator.roadWidth + generator.SpaceBetweenOppositeRoads) / 2.0f * rotatedRight;

        for (int i = 0; i < incomingLanes; i++)
        {
            incomingWaypoints[i] = generator.CreateWaypoint(startPosition + i * (MapGenerator.roadWidth + generator.SpaceBetweenRoads) * (rotatedRight), direction);
        }
        
        startPosition = center - (MapGenerator.roadWidth + generator.SpaceBetweenOppositeRoads) / 2.0f * rotatedRight;
        
        for (int i = 0; i < outgoingLanes; i++)
        {
            outgoingWaypoints[i] = generator.CreateWaypoint(startPosition - i * (MapGenerator.roadWidth + generator.SpaceBetweenRoads) * (rotatedRight), -direction);
        }
    }

    private bool RoughlyMatchesDirection(Vector3 direction)
    {
        // Vector3.Angle ignores vector length, so the stored direction need not be normalized; an
        // angle of exactly 90 degrees does not count as a match.
        return Vector3.Angle(this.direction, direction) < 90;
    }

    public override Waypoint[] GetIncomingWaypoints(Vector3 direction)
    {
        // For a direction within 90 degrees of this.direction the sets are swapped, so
        // outgoingWaypoints are returned as the incoming ones.
        return RoughlyMatchesDirection(direction) ? (outgoingWaypoints) : (incomingWaypoints);
    }
    
    public override Waypoint[] GetOutgoingWaypoints(Vector3 direction)
    {
        return RoughlyMatchesDirection(direction) ? (incomingWaypoints) : (outgoingWaypoints);
    }
}
