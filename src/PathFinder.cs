using System.Collections.Generic;
using Priority_Queue;
using UnityEngine;

/// <summary>
/// Precomputes the fastest route, by estimated travel time, for every pair of starting and ending
/// waypoint so lookups during the run cost nothing.
/// </summary>
public class PathFinder : IPathFinder
{
    private readonly Dictionary<(Waypoint, Waypoint), List<Edge>> paths = new Dictionary<(Waypoint, Waypoint), List<Edge>>();

    private readonly float maxCitySpeed = Config.GetSettings().VehicleSettings.MaxSpeed;

    public PathFinder(List<Waypoint> startingWaypoints, List<Waypoint> endingWaypoints)
    {
        for (int i = 0; i < startingWaypoints.Count; i++)
        {
            for (int j = 0; j < endingWaypoints.Count; j++)
            {
                var start = startingWaypoints[i];
                var end = endingWaypoints[j];

                // A null route is stored when the end cannot be reached from the start.
                var path = CalculateShortestPath(start, end);
                paths[(start, end)] = path;
            }
        }
    }

    public IReadOnlyList<Edge> FindShortestPath(Waypoint start, Waypoint end)
    {
        // Throws KeyNotFoundException for any pair not passed to the constructor.
        return paths[(start, end)];
    }

    private List<Edge> CalculateShortestPath(Waypoint start, Waypoint end)
    {
        var visited = new HashSet<Waypoint>();

        // Capacity starts at the number of siblings of the start waypoint and doubles when full,
        // as every edge pushes a node and a waypoint can be queued once per incoming edge.
        var queue = new FastPriorityQueue<AStarNode>(start.gameObject.transform.parent.childCount);
        queue.Enqueue(new AStarNode(start, null, null, 0), 0);

        while (queue.Count != 0)
        {
            var node = queue.Dequeue();

            // A waypoint can be queued several times with different costs; only the first,
            // cheapest dequeue is expanded.
            if (visited.Contains(node.Waypoint))
                continue;

            if (node.Waypoint == end)
                return GetResult(node);

            for (int i = 0; i < node.Waypoint.EdgesFrom.Count; i++)
            {
                var edge = node.Waypoint.EdgesFrom[i];
                // Cost is travel time, not distance: a 100 m edge at 20 m/s adds 5 s. A straight
                // edge has no limit of its own, so it is driven at the city's top speed.
                float timeFromStart = node.TimeFromStart + edge.Length / Mathf.Min(edge.MaxSpeed, maxCitySpeed);
                // Straight-line distance at the city's top speed never overestimates the remaining
                // time, so the first dequeue of the end is optimal. For 300 m at 30 m/s the
                // estimate is 10 s.
                float priority = timeFromStart + (Vector3.Distance(edge.TargetWaypoint.transform.position, end.transform.position) / maxCitySpeed);
                if (queue.Count == queue.MaxSize)
                    queue.Resize(2 * queue.MaxSize);
                queue.Enqueue(new AStarNode(edge.TargetWaypoint, node, edge, timeFromStart), priority);
            }

            visited.Add(node.Waypoint);
        }

        return null;
    }

    private List<Edge> GetResult(AStarNode node)
    {
        var result = new List<Edge>();
        // Only the start node has no parent, so the walk stops there and the start contributes no
        // edge.
        while (node.Parent != null)
        {
            var edge = node.EdgeToParent;
            result.Add(edge);

            node = node.Parent;
        }

        // Edges were collected from end back to start.
        result.Reverse();
        return result;
    }

    /// <summary>
    /// Search node linking back to its predecessor so the route can be rebuilt once the end is
    /// reached.
    /// </summary>
    private class AStarNode : FastPriorityQueueNode
    {
        private readonly Waypoint waypoint;
        private readonly AStarNode parent;
        private readonly Edge edgeToParent;
        // time from starting waypoint
        private readonly float timeFromStart;

        public Waypoint Waypoint => waypoint;
        public AStarNode Parent => parent;
        public Edge EdgeToParent => edgeToParent;
        public float TimeFromStart => timeFromStart;

        public AStarNode(Waypoint waypoint, AStarNode parent, Edge edgeToParent, float timeFromStart)
        {
            this.waypoint = waypoint;
            this.parent = parent;
            this.edgeToParent = edgeToParent;
            this.timeFromStart = timeFromStart;
        }
    }
}
