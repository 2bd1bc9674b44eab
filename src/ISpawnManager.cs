using System.Collections.Generic;

/// <summary>
/// Spawns the vehicles of a run and keeps them coming until the run stops.
/// </summary>
public interface ISpawnManager
{
    /// <summary>
    /// Creates the vehicles of a run and starts spawning them on the given waypoints.
    /// </summary>
    void InitializeSpawning(
        IReadOnlyList<Waypoint> startingMainRoadWaypoints,
        IReadOnlyList<Waypoint> endingMainRoadWaypoints,
        IReadOnlyList<Waypoint> startingSideRoadWaypoints,
        IReadOnlyList<Waypoint> endingSideRoadWaypoints,
        IPathFinder pathFinder,
        ISpawnDistributionInput spawnDistributionInput,
        IVehicleInput vehicleInput,
        StatisticsCollector statisticsCollector);

    /// <summary>
    /// Stops spawning and records the vehicles still on the road.
    /// </summary>
    void Stop();

    /// <summary>
    /// Removes every vehicle of the run.
    /// </summary>
    void ResetVehicles();

    /// <summary>
    /// Called by a driver whose vehicle has reached the end of its path.
    /// </summary>
    void NotifyAboutReachingDestination(ArtificialDriver driver);
}
