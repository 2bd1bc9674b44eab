using System.Collections.Generic;

/// <summary>
/// Lays out the city and hands out the waypoints where vehicles start and end.
/// </summary>
public interface IMapGenerator
{
    IReadOnlyList<Waypoint> StartingMainRoadWaypoints { get; }
    IReadOnlyList<Waypoint> EndingMainRoadWaypoints { get; }
    IReadOnlyList<Waypoint> StartingSideRoadWaypoints { get; }
    IReadOnlyList<Waypoint> EndingSideRoadWaypoints { get; }

    /// <summary>
    /// Replaces the current map with a new one and gives the path finder for it.
    /// </summary>
    void Generate(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput, out IPathFinder pathFinder);

    /// <summary>
    /// Chooses the algorithm of each intersection of the current map again.
    /// </summary>
    void RegenerateIntersectionAlgorithms(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput);

    /// <summary>
    /// Shows or hides the intersection markers.
    /// </summary>
    void EditIntersections(bool enabled);
}
