using System.Collections.Generic;

public interface IPathFinder
{
    /// <summary>
    /// Gives the edges from start to end, or null when end cannot be reached.
    /// </summary>
    IReadOnlyList<Edge> FindShortestPath(Waypoint start, Waypoint end);
}
