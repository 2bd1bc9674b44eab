/*
 * Tests the spawn manager inside the running scene: panel weights become spawn probabilities, a
 * new vehicle waits until the previous one has moved far enough from its start, and finished
 * vehicles are counted, reused and sampled for density. Some tests generate a map with program
 * commands and call the panel's run directly. Others hand-build a single road and start spawning
 * on it, with the panel supplying the settings. The spawn manager is read by reflection from the
 * director's field. Vehicles are counted as the active children of the vehicles holder, so
 * inactive children are not counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class SpawnTests : SceneTest
{
    /// <summary>
    /// Read by reflection on each use, so it always returns the manager of the current scene.
    /// </summary>
    private SpawnManager SpawnManager => World.Get<SpawnManager>(scene.Director, "spawnManagerField");

    /// <summary>
    /// Only active children count, because a vehicle that has reached its destination stays under
    /// the holder, deactivated, rather than being destroyed.
    /// </summary>
    private List<Transform> ActiveVehicles => scene.VehiclesHolder.Cast<Transform>().Where(vehicle => vehicle.gameObject.activeSelf).ToList();

    /// <summary>
    /// The run button's work without the frames the start runs after it.
    /// </summary>
    private (float main, float mainToMain, float sideToMain) StartRun()
    {
        // The probabilities are read right after the run starts and before any frame step, so no
        // spawn has taken place yet.
        scene.Panel.RunSimulation();
        // Tuple order is main-road start, then main-to-main, then side-to-main, the same order the
        // tests compare against.
        return (World.Get<float>(SpawnManager, "mainRoadSpawnProbability"), World.Get<float>(SpawnManager, "mainToMainSpawnProbability"), World.Get<float>(SpawnManager, "sideToMainSpawnProbability"));
    }

    /// <summary>
    /// Spawning on one hand-built road from a waypoint to another, as many vehicles as the panel says.
    /// </summary>
    private (Waypoint start, StatisticsCollector statistics) SpawnOnOneRoad(float length)
    {
        // A fresh generator with holders of its own, so this road is separate from the scene's
        // generated map.
        MapGenerator generator = World.Generator();
        Waypoint start = generator.Waypoint(0, 0, Vector3.forward);
        Waypoint end = generator.Waypoint(0, length, Vector3.forward);
        generator.CreateEdge(start, end);
        var statistics = new StatisticsCollector();
        var none = new List<Waypoint>();
        // The single start and end are passed as main-road waypoints, and both side lists are
        // empty; the panel fills both settings parameters, so the vehicle count is whatever was
        // typed before the call.
        SpawnManager.InitializeSpawning(new[] { start }, new[] { end }, none, none, new PathFinder(new List<Waypoint> { start }, new List<Waypoint> { end }), scene.Panel, scene.Panel, statistics);
        return (start, statistics);
    }

    [Fact]
    public void SpawnWeightsBecomeProbabilitiesAndAKindWithoutWaypointsIsNeverPicked()
    {
        // Each weight is divided by the sum of its pair: main-road starts are 3/(3+1) = 0.75,
        // main-to-main is 1/(1+3) = 0.25, and side-to-main is 2/(2+2) = 0.5.
        Run("mainRoadSpawnsInputField 3", "sideRoadSpawnsInputField 1", "mainToMainSpawnInputField 1", "mainToSideSpawnInputField 3",
            "sideToMainSpawnInputField 2", "sideToSideSpawnInputField 2", "GenerateMap");
        Assert.Equal((0.75f, 0.25f, 0.5f), StartRun());

        // No main roads: neither started nor ended on, whatever their weights.
        Run("ResetSimulation", "mainRoadSettingsDropdown 0", "GenerateMap");
        Assert.Equal((0f, 0f, 0f), StartRun());
        // A single frame spawns exactly one vehicle even when every main-road probability is zero,
        // so side roads are used alone.
        EngineHost.Step();
        Assert.Single(ActiveVehicles);

        // One crossing of two main roads: no side roads.
        Run("ResetSimulation", "mainRoadSettingsDropdown 1", "gridWidthInputField 1", "gridHeightInputField 1",
            "horizontalMainRoadsInputField 1", "verticalMainRoadsInputField 1", "GenerateMap");
        // With only main roads, every probability is 1.
        Assert.Equal((1f, 1f, 1f), StartRun());
        EngineHost.Step();
        Assert.Single(ActiveVehicles);
    }

    [Fact]
    public void AVehicleWaitsUntilTheLastOneHasLeftItsStartFarEnough()
    {
        Run("vehiclesToSimulateInputField 3");
        Waypoint start = SpawnOnOneRoad(200).start;
        Transform last = null;
        // The loop steps one frame at a time until three vehicles are out; a vehicle must appear
        // in a frame exactly when the last one's distance from the start, measured before that
        // frame, has reached one vehicle length plus the safety gap.
        while (ActiveVehicles.Count < 3)
        {
            // No vehicle has been spawned yet, so the distance is infinite and the first frame
            // must spawn one.
            float distance = last == null ? float.PositiveInfinity : Vector3.Distance(start.transform.position, last.position);
            var before = ActiveVehicles;
            EngineHost.Step();
            Transform spawned = ActiveVehicles.Except(before).SingleOrDefault();
            // When nothing spawned in this frame, the last vehicle's controller supplies the half
            // length for the check.
            var controller = (spawned ?? last).GetComponent<VehicleController>();
            Assert.Equal(distance >= 2 * controller.HalfVehicleLength + ArtificialDriver.SafetyGap, spawned != null);
            last = spawned ?? last;
            // Bounds simulated time, so a spawn that never happens makes the test fail instead of
            // looping forever.
            Assert.True(Time.time < 20);
        }
    }

    [Fact]
    public void AVehicleAtItsDestinationIsCountedAndReusedAndDensityIsSampledEachInterval()
    {
        float interval = Config.GetSettings().StatisticsSettings.TrafficDensityCollectingInterval;
        Run("vehiclesToSimulateInputField 1");
        StatisticsCollector statistics = SpawnOnOneRoad(20).statistics;

        // The time limit allows the three samples at 0, one interval and two intervals, plus one
        // second of slack.
        Assert.True(EngineHost.RunUntil(() => statistics.TrafficDensityOverTime.Count == 3, 2 * interval + 1));

        Assert.Equal(new[] { 0, interval, 2 * interval }, statistics.TrafficDensityOverTime.Select(sample => sample.Time), new ToleranceComparer(0.03f));
        // At time 0 nothing is on the road yet, so the first sample's density is zero.
        Assert.Equal(0, statistics.TrafficDensityOverTime[0].Density);
        Assert.All(statistics.TrafficDensityOverTime.Skip(1), sample => Assert.InRange(sample.Density, 0, 1));
        // The road is 20 long, so the single vehicle finishes at least once in every interval.
        Assert.All(statistics.TrafficDensityOverTime.Skip(1), sample => Assert.True(sample.VehicleFinishes > 0));
        // Finishes are counted per interval, so together they are every passage so far.
        Assert.Equal(statistics.VehiclePassageData.Count, statistics.TrafficDensityOverTime.Sum(sample => sample.VehicleFinishes));
        Assert.All(statistics.VehiclePassageData, passage => Assert.True(passage.Finished));
        // The one vehicle drove all of them.
        Assert.Equal(1, scene.VehiclesHolder.childCount);

        // Stopping adds the trip under way, unfinished.
        SpawnManager.Stop();
        // The trip under way is appended last and is not finished.
        Assert.False(statistics.VehiclePassageData.Last().Finished);
        Assert.Equal(1, statistics.MaxTrafficDensity);
    }

    /// <summary>
    /// Compares floats within a fixed tolerance, so sample times can be matched item by item as a
    /// sequence.
    /// </summary>
    private class ToleranceComparer : IEqualityComparer<float>
    {
        private readonly float tolerance;

        public ToleranceComparer(float tolerance) => this.tolerance = tolerance;

        public bool Equals(float x, float y) => Math.Abs(x - y) <= tolerance;

        /// <summary>
        /// A constant hash sends every pair to Equals, so the tolerance alone decides equality.
        /// </summary>
        public int GetHashCode(float value) => 0;
    }
}
