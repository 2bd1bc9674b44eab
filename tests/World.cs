using System.Reflection;
using UnityEngine;

/// <summary>
/// Builds pieces of the program's own world for the rule tests: a map generator with the holders
/// the scene hands it, and waypoints made by it.
/// </summary>
public static class World
{
    public static MapGenerator Generator()
    {
        var generator = new GameObject("Map Generator").AddComponent<MapGenerator>();
        Set(generator, "waypointHolder", new GameObject("Waypoints").transform);
        Set(generator, "intersectionHolder", new GameObject("Intersections").transform);
        return generator;
    }

    public static Waypoint Waypoint(this MapGenerator generator, float x, float z, Vector3 direction)
    {
        return generator.CreateWaypoint(new Vector3(x, 0, z), direction);
    }

    public static void Set(object target, string fieldName, object value)
    {
        target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }

    public static T Get<T>(object target, string fieldName)
    {
        return (T)target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
    }
}
