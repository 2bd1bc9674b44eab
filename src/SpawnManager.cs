using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

/// <summary>
/// Class for implementation of ISpawnManager interface.
/// </summary>
public class SpawnManager : MonoBehaviour, ISpawnManager
{
    [SerializeField] private GameObject vehiclePrefab;
    [SerializeField] private GameObject vehiclesHolder;

    

    private readonly Stack<ArtificialDriver> vehiclesToSpawn = new Stack<ArtificialDriver>();

    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// retrieved from the graph on initialization.
    /// </summary>
    private IReadOnlyList<Waypoint> startingMainRoadWaypoints;
    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// retrieved from the graph on initialization.
    /// </summary>
    private IReadOnlyList<Waypoint> endingMainRoadWaypoints;
    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// retrieved from the graph on initialization.
    /// </summary>
    private IReadOnlyList<Waypoint> startingSideRoadWaypoints;
    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// retrieved from the graph on initialization.
    /// </summary>
    private IReadOnlyList<Waypoint> endingSideRoadWaypoints;

    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// computed from MainRoadSpawns and SideRoadSpawns on initialization as relative probability.
    /// </summary>
    private float mainRoadSpawnProbability;

    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// computed from MainToMainSpawns and MainToSideSpawns on initialization as relative probability.
    /// </summary>
    private float mainToMainSpawnProbability;

    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// computed from SideToMainSpawns and SideToSideSpawns on initialization as relative probability.
    /// </summary>
    private float sideToMainSpawnProbability;

    /// <summary>
    /// Helper field for finding the routes of the vehicles.
    /// </summary>
    private IPathFinder pathFinder;

    /// <summary>
    /// Helper field to avoid loading config file on each vehicle (over and over again);
    /// used for the pseudo-random choice of routes, so result of computation can be replicated.
    /// </summary>
    private Random random;

    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    private StatisticsCollector statisticsCollector;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    private int currentTrafficDensity;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    private int maxTrafficDensity;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    private int currentVehicleFinishes;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    private static readonly float trafficDensityCollectingInterval = Config.GetSettings().StatisticsSettings.TrafficDensityCollectingInterval;

    /// <summary>
    /// Tries to spawn a vehicle with a randomly generated route.
    /// </summary>
    /// <param name="driver">The driver of the vehicle to spawn.</param>
    /// <returns>Whether the spawning location is free (no vehicles behind it) and the vehicle could be spawned.</returns>
    private bool TrySpawnArtificialVehicle(ArtificialDriver driver)
    {
        // Part of simulation prerun.
        bool useMainRoad = (float) random.NextDouble() < mainRoadSpawnProbability;
        IReadOnlyList<Waypoint> startingWaypoints = useMainRoad ? startingMainRoadWaypoints : startingSideRoadWaypoints;
        Waypoint startWaypoint = startingWaypoints[random.Next(0, startingWaypoints.Count)];
        // Check whether vehicle which was last added from this waypoint is far enough.
        VehicleController vehicle = startWaypoint.FollowingEdge.GetLastDriver()?.Controller;
        if (vehicle != null && Vector3.Distance(startWaypoint.transform.position, vehicle.transform.position)
            < vehicle.HalfVehicleLength + driver.Controller.HalfVehicleLength + ArtificialDriver.SafetyGap)
        {
            // Too close -> Vehicle could be immediately stopped, if even physically possible.
            return false;
        }

        IReadOnlyList<Edge> path = null;
        // Retries with new random endpoints until a reachable one is found. With no reachable
        // endpoint this never ends.
        while (path == null)
        {
            // Random end point and whether it is reachable is checked by the path finder.
            IReadOnlyList<Waypoint> possibleEndingWaypoints;
            if (useMainRoad)
            {
                possibleEndingWaypoints = (float) random.NextDouble() < mainToMainSpawnProbability
                    ? endingMainRoadWaypoints : endingSideRoadWaypoints;
            }
            else
            {
                possibleEndingWaypoints = (float) random.NextDouble() < sideToMainSpawnProbability
                    ? endingMainRoadWaypoints : endingSideRoadWaypoints;
            }
            Waypoint endWaypoint = possibleEndingWaypoints[random.Next(0, possibleEndingWaypoints.Count)];
            path = pathFinder.FindShortestPath(startWaypoint, endWaypoint);
        }

        // Part of performance measurement.
        driver.Respawn(path);
        // Density counts active vehicles; the peak is kept for the final statistics.
        currentTrafficDensity++;
        if (currentTrafficDensity > maxTrafficDensity)
        {
            maxTrafficDensity = currentTrafficDensity;
        }
        return true;
    }

    private void FixedUpdate()
    {
        // Try to spawn next vehicle is there is one to spawn.
        if (vehiclesToSpawn.Count > 0 && TrySpawnArtificialVehicle(vehiclesToSpawn.Peek()))
        {
            // If it was successful, remove it from the stack.
            vehiclesToSpawn.Pop();
        }
    }

    /// <inheritdoc/>
    public void InitializeSpawning(
        IReadOnlyList<Waypoint> startingMainRoadWaypoints,
        IReadOnlyList<Waypoint> endingMainRoadWaypoints,
        IReadOnlyList<Waypoint> startingSideRoadWaypoints,
        IReadOnlyList<Waypoint> endingSideRoadWaypoints,
        IPathFinder pathFinder,
        ISpawnDistributionInput spawnDistributionInput,
        IVehicleInput vehicleInput,
        StatisticsCollector statisticsCollector)
    {
        this.startingMainRoadWaypoints = startingMainRoadWaypoints;
        this.endingMainRoadWaypoints = endingMainRoadWaypoints;
        this.startingSideRoadWaypoints = startingSideRoadWaypoints;
        this.endingSideRoadWaypoints = endingSideRoadWaypoints;
        this.pathFinder = pathFinder;
        this.statisticsCollector = statisticsCollector;

        // Used if multiple simulations are ran after each other.
        ResetVehicles();

        (mainRoadSpawnProbability, mainToMainSpawnProbability, sideToMainSpawnProbability) = GetSpawnProbabilities(spawnDistributionInput,
            startingMainRoadWaypoints, endingMainRoadWaypoints, startingSideRoadWaypoints, endingSideRoadWaypoints);

        // Update vehicle length of the inner mesh.
        var innerVehicleTransform = vehiclePrefab.GetComponentInChildren<MeshRenderer>().gameObject.transform;
        Vector3 scale = innerVehicleTransform.localScale;
        // The prefab is changed in place; later instances, and any later run, inherit this length.
        innerVehicleTransform.localScale = new Vector3(scale.x, scale.y, Config.GetSettings().VehicleSettings.VehicleLength);
        // Measure the vehicle length and width.
        float vehicleLength = vehiclePrefab.GetComponentInChildren<MeshRenderer>().bounds.size.z;
        float vehicleWidth = vehiclePrefab.GetComponentInChildren<MeshRenderer>().bounds.size.x;
        // Create all vehicles.
        int vehiclesCount = vehicleInput.GetVehicleCount();
        for (int i = 0; i < vehiclesCount; i++)
        {
            GameObject vehicle = Instantiate(vehiclePrefab, vehiclesHolder.transform);
            vehicle.name = "Vehicle " + i;
            vehicle.GetComponentInChildren<MeshRenderer>().material.color = new Color(UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f));
            var vehicleController = vehicle.GetComponent<VehicleController>();
            vehicleController.VehicleLength = vehicleLength;
            vehicleController.VehicleWidth = vehicleWidth;
            vehicle.SetActive(false);
            // Link driver.
            var artificialDriver = new ArtificialDriver(vehicleController, this);
            vehicleController.Driver = artificialDriver;
            vehiclesToSpawn.Push(artificialDriver);
        }

        // Part of simulation prerun.
        random = new Random(vehicleInput.GetTrafficSeed());

        // Part of performance measurement.
        currentTrafficDensity = 0;
        maxTrafficDensity = 0;
        currentVehicleFinishes = 0;
        statisticsCollector.AddTrafficDensity(currentTrafficDensity, currentVehicleFinishes);
        StartCoroutine(CollectDensity());
    }
    /// <summary>
    /// Turns the spawn weights into the chance of a main road start and, for each start kind, the
    /// chance of a main road end; a kind with no waypoints is never drawn. The map generator
    /// weighs its intersections' traffic with the same chances.
    /// </summary>
    public static (float, float, float) GetSpawnProbabilities(ISpawnDistributionInput spawnDistributionInput,
        IReadOnlyList<Waypoint> startingMainRoadWaypoints, IReadOnlyList<Waypoint> endingMainRoadWaypoints,
        IReadOnlyList<Waypoint> startingSideRoadWaypoints, IReadOnlyList<Waypoint> endingSideRoadWaypoints)
    {
        float mainSpawns = spawnDistributionInput.GetMainRoadSpawns();
        float sideSpawns = spawnDistributionInput.GetSideRoadSpawns();
        float total = mainSpawns + sideSpawns;
        // Weights are turned into a probability. For example, 3 main and 1 side give 0.75. Two
        // zero weights give NaN, and a NaN comparison is always false.
        float mainRoadSpawnProbability = mainSpawns / total;

        float mainToMain = spawnDistributionInput.GetMainToMainSpawns();
        float mainToSide = spawnDistributionInput.GetMainToSideSpawns();
        total = mainToMain + mainToSide;
        float mainToMainSpawnProbability = mainToMain / total;

        float sideToMain = spawnDistributionInput.GetSideToMainSpawns();
        float sideToSide = spawnDistributionInput.GetSideToSideSpawns();
        total = sideToMain + sideToSide;
        float sideToMainSpawnProbability = sideToMain / total;

        // If no road nodes were found in graph.
        if (startingMainRoadWaypoints.Count == 0)
        {
            mainRoadSpawnProbability = 0;
        }
        // If no road nodes buildings were found in graph.
        if (endingMainRoadWaypoints.Count == 0)
        {
            mainToMainSpawnProbability = 0;
            sideToMainSpawnProbability = 0;
        }
        // If no road nodes were found in graph.
        if (startingSideRoadWaypoints.Count == 0)
        {
            mainRoadSpawnProbability = 1;
        }
        // If no road nodes buildings were found in graph.
        if (endingSideRoadWaypoints.Count == 0)
        {
            mainToMainSpawnProbability = 1;
            sideToMainSpawnProbability = 1;
        }

        return (mainRoadSpawnProbability, mainToMainSpawnProbability, sideToMainSpawnProbability);
    }

    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    private IEnumerator CollectDensity()
    {
        // The coroutine starts itself again after each sample. StopAllCoroutines in Stop or
        // ResetVehicles ends the chain.
        yield return Utility.WaitForSecondsFixed(trafficDensityCollectingInterval);
        statisticsCollector.AddTrafficDensity(currentTrafficDensity, currentVehicleFinishes);
        // Finishes are counted per interval, so the counter is cleared after each sample.
        currentVehicleFinishes = 0;
        StartCoroutine(CollectDensity());
    }

    public void Stop()
    {
        StopAllCoroutines();
        statisticsCollector.MaxTrafficDensity = maxTrafficDensity;
        // Vehicles still on the road did not reach their destination - add them separately.
        foreach (Transform vehicle in vehiclesHolder.transform)
        {
            ArtificialDriver driver = (ArtificialDriver) vehicle.GetComponent<VehicleController>().Driver;
            if (driver.Controller.gameObject.activeSelf)
            {
                statisticsCollector.AddVehiclePassage(driver.GetVehiclePassage(false));
            }
        }
    }

    /// <inheritdoc/>
    public void ResetVehicles()
    {
        StopAllCoroutines();
        vehiclesToSpawn.Clear();
        foreach (Transform vehicle in vehiclesHolder.transform)
        {
            ArtificialDriver driver = (ArtificialDriver)vehicle.GetComponent<VehicleController>().Driver;
            if (driver.Controller.gameObject.activeSelf)
            {
                // Clears every registration on the edge, including those of other vehicles, since
                // all vehicles are being destroyed.
                while (driver.CurrentEdge.HasVehicles)
                {
                    driver.CurrentEdge.UnregisterFirstDriver();
                }
            }
            // Destroy takes effect at the end of the frame, so children are not removed while the
            // loop is still running.
            Destroy(vehicle.gameObject);
        }
        currentTrafficDensity = 0;
    }

    /// <inheritdoc/>
    public void NotifyAboutReachingDestination(ArtificialDriver driver)
    {
        // Part of performance measurement.
        statisticsCollector.AddVehiclePassage(driver.GetVehiclePassage(true));
        // Turning the vehicle off removes it from other drivers' collider lists, and it goes back
        // on the stack for reuse.
        driver.Controller.gameObject.SetActive(false);
        vehiclesToSpawn.Push(driver);

        // Part of performance measurement.
        currentTrafficDensity--;
        currentVehicleFinishes++;
    }
}
