/*
 * Base for generated road places: it stores the generator, the centre point and the direction, and
 * subclasses return the waypoints entering or leaving the place for a given direction.
 */
using UnityEngine;

public abstract class GeneratorPlace
{
    protected readonly MapGenerator generator;
    protected readonly Vector3 center;
    protected readonly Vector3 direction;
    
    public Vector3 Center { get { return center; } }
    
    protected GeneratorPlace(MapGenerator generator, Vector3 center, Vector3 direction)
    {
        this.generator = generator;
        this.center = center;
        this.direction = direction;
    }
    
    public abstract Waypoint[] GetIncomingWaypoints(Vector3 direction);
    public abstract Waypoint[] GetOutgoingWaypoints(Vector3 direction);
}
