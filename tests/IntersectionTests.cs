/*
 * Drives real drivers through a four-arm, one-lane place and checks, for each intersection
 * algorithm, who is held, when they are released, what data is counted and how a reset clears it.
 * The constructor builds the place once and a disabled spawn manager. Each test calls Build to
 * attach an algorithm, then Drive to put drivers on four-edge paths kept in paths. Stage reads a
 * driver's progress as the index of its current edge in that path. Simulated time advances through
 * EngineHost, and private engine fields are read or set by name through World.Get and World.Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Real drivers crossing a four-arm, one-lane place run by each algorithm. Each driver starts on a
/// road joined to an arm, as the map joins places, so it registers on reaching the arm.
/// </summary>
public class IntersectionTests : IDisposable
{
    private static readonly Vector3 North = Vector3.forward, East = Vector3.right, South = Vector3.back, West = Vector3.left;
    /// <summary>Arms in the order of the place's way indices.</summary>
    private static readonly Vector3[] Arms = { North, East, South, West };
    private readonly MapGenerator generator;
    /// <summary>
    /// The two arrays give one lane in and one lane out for each arm, matching the lane counts that
    /// IntersectionData reports below.
    /// </summary>
    private readonly GeneratorStandardIntersection place;
    private readonly SpawnManager spawnManager;
    private readonly GameObject vehicles;
    private readonly Dictionary<ArtificialDriver, Edge[]> paths = new Dictionary<ArtificialDriver, Edge[]>();

    public IntersectionTests()
    {
        EngineHost.Reset();
        generator = World.Generator();
        vehicles = new GameObject("Vehicles");
        place = new GeneratorStandardIntersection(generator, Vector3.zero, North, 4, new[] { 1, 1, 1, 1 }, new[] { 1, 1, 1, 1 });
        spawnManager = new GameObject().AddComponent<SpawnManager>();
        // These fields are set by name, so the spawn manager has a statistics collector and a
        // parent object for the vehicles that Drive creates.
        World.Set(spawnManager, "statisticsCollector", new StatisticsCollector());
        World.Set(spawnManager, "vehiclesHolder", vehicles);
        // Drivers that arrive are not sent out again.
        spawnManager.enabled = false;
    }

    public void Dispose() => EngineHost.Reset();

    private Intersection Build(string algorithm)
    {
        Intersection.ResetRandom();
        // Finds the Intersection subtype whose type name equals algorithm. A name that matches no
        // subtype makes First throw InvalidOperationException.
        var intersection = (Intersection)new GameObject().AddComponent(Intersection.SubTypes.First(t => t.Name == algorithm));
        place.ConfigureIntersection(intersection);
        return intersection;
    }

    private ArtificialDriver Drive(Vector3 from, Vector3 to)
    {
        var controller = new GameObject("Vehicle").AddComponent<VehicleController>();
        controller.transform.parent = vehicles.transform;
        controller.VehicleLength = Config.GetSettings().VehicleSettings.VehicleLength;
        var driver = new ArtificialDriver(controller, spawnManager);
        controller.Driver = driver;
        Waypoint entry = place.GetIncomingWaypoints(from)[0];
        // The feeder road is made only for the first driver on an arm: it starts 20 units out
        // along from and heads back toward the place. Later drivers on that arm reuse it and queue
        // behind each other.
        if (entry.EdgesTo.Count == 0)
        {
            Vector3 start = entry.transform.position + from * 20;
            generator.CreateEdge(generator.Waypoint(start.x, start.z, -from), entry);
        }
        Edge approach = entry.FollowingEdge;
        // Picks the one edge from the stop waypoint whose following edge ends at the first
        // outgoing waypoint of to. For example, Drive(North, South) enters from the north and
        // crosses to the south arm. Single throws if no edge matches or several do.
        Edge across = approach.TargetWaypoint.EdgesFrom.Single(e => e.TargetWaypoint.FollowingEdge.TargetWaypoint == place.GetOutgoingWaypoints(to)[0]);
        // The order of this array is the stage order that Stage reports.
        paths[driver] = new[] { entry.EdgesTo[0], approach, across, across.TargetWaypoint.FollowingEdge };
        driver.Respawn(paths[driver]);
        return driver;
    }

    /// <summary>0 before the place, 1 approaching its stop point, 2 crossing, 3 leaving.</summary>
    private int Stage(ArtificialDriver driver) => Array.IndexOf(paths[driver], driver.CurrentEdge);

    /// <summary>
    /// A deactivated vehicle is taken as a driver that has left the map.
    /// </summary>
    private static bool Gone(ArtificialDriver driver) => !driver.Controller.gameObject.activeSelf;

    private static void RunUntil(Func<bool> done) => Assert.True(EngineHost.RunUntil(done, 60));

    /// <summary>
    /// At stage 1 this is the waypoint where the approach ends, so a held driver's StopPoint should
    /// equal it.
    /// </summary>
    private static Vector3 StopWaypoint(ArtificialDriver driver) => driver.CurrentEdge.TargetWaypoint.transform.position;

    private static IList<(float, float, float)> TargetSpeeds(ArtificialDriver driver) => World.Get<IList<(float, float, float)>>(driver, "targetSpeeds");

    [Fact]
    public void StopSignServesDriversInArrivalOrderAndHoldsTheRestAtTheirStopPoints()
    {
        Build("StopSignIntersection");
        ArtificialDriver first = Drive(North, South), second = Drive(East, West), third = Drive(South, North);
        // The first driver reaches an empty place and is not held. The two drivers that arrive
        // later wait at their stop waypoints.
        RunUntil(() => Stage(third) == 1);
        Assert.Null(first.StopPoint);
        Assert.Equal(StopWaypoint(second), second.StopPoint);
        Assert.Equal(StopWaypoint(third), third.StopPoint);

        // When the second driver is released, the first is already on its exit and the second is
        // still on its approach. The third stays held until the second has crossed.
        RunUntil(() => second.StopPoint == null);
        Assert.Equal(3, Stage(first));
        Assert.Equal(1, Stage(second));
        Assert.NotNull(third.StopPoint);
        RunUntil(() => third.StopPoint == null);
        Assert.Equal(3, Stage(second));
        RunUntil(() => Gone(third));
    }

    [Theory]
    [InlineData("StopSignIntersection", false)]
    [InlineData("TrafficLightIntersection", false)]
    [InlineData("StopSignIntersection", true)]
    public void ExitHoldsNoMoreLeavingDriversThanFitBeforeTheNextPlace(string algorithm, bool lastArrivesAlone)
    {
        // The light is not started: until then its first arm, north, has green.
        Build(algorithm);
        var settings = Config.GetSettings();
        // fit is the number of vehicle spacings that fit on the exit road. For example, a distance
        // of 30 with a gap of 2 and a length of 4 gives fit = 5.
        int fit = Mathf.RoundToInt(settings.RoadSettings.DistanceBeforeIntersection / (settings.VehicleSettings.SafetyGap + settings.VehicleSettings.VehicleLength));
        // One driver more than fit, unless the last one is to be sent on its own later.
        ArtificialDriver[] drivers = Enumerable.Range(0, lastArrivesAlone ? fit : fit + 1).Select(_ => Drive(North, South)).ToArray();
        ArtificialDriver first = drivers[0];
        RunUntil(() => Stage(first) == 3);
        // A jam at the end of the exit road.
        first.StopPoint = first.CurrentEdge.TargetWaypoint.transform.position;
        RunUntil(() => Stage(drivers[fit - 1]) == 3);
        // Alone, the last driver comes once the drivers before it have all left the stop queue.
        ArtificialDriver last = lastArrivesAlone ? Drive(North, South) : drivers[fit];
        RunUntil(() => Stage(last) == 1);
        // Runs one more unit of time, so the last driver has had time to be admitted if it were
        // going to be. It must still be held, because the exit is full.
        EngineHost.Run(1);
        Assert.Equal(StopWaypoint(last), last.StopPoint);
        first.StopPoint = null;
        RunUntil(() => Gone(first) || last.StopPoint == null);
        Assert.True(Gone(first));
        // After the jam clears, the last driver must be released within one retry wait plus a
        // tenth.
        Assert.True(EngineHost.RunUntil(() => last.StopPoint == null, settings.StopSignIntersectionSettings.WaitTimeBeforeNextAttempt + 0.1f));
    }

    [Fact]
    public void TrafficLightPassesTheGreenArmAndTurnsTowardItAndSwitchesAfterTheYellow()
    {
        Intersection light = Build("TrafficLightIntersection");
        light.StartRunning();
        int green = World.Get<int>(light, "currentGreenWayIndex"), next = World.Get<int>(light, "currentNextWayIndex");
        // onGreen crosses straight from the green arm and towardGreen turns into the green arm;
        // straightOn starts on the next arm and opposite starts across from green.
        ArtificialDriver onGreen = Drive(Arms[green], Arms[(green + 2) % 4]), towardGreen = Drive(Arms[next], Arms[green]);
        ArtificialDriver straightOn = Drive(Arms[next], Arms[(next + 2) % 4]), opposite = Drive(Arms[(green + 2) % 4], Arms[green]);
        RunUntil(() => Stage(straightOn) == 1);
        Assert.Null(onGreen.StopPoint);
        Assert.Null(towardGreen.StopPoint);
        Assert.Equal(StopWaypoint(straightOn), straightOn.StopPoint);
        Assert.Equal(StopWaypoint(opposite), opposite.StopPoint);

        // A driver still able to stop when the green ends is held through the yellow.
        var settings = Config.GetSettings().TrafficLightIntersectionSettings;
        // yellow is the time the green ends, and change is the time the yellow ends and the next
        // arm gets its green.
        float yellow = World.Get<float>(light, "offsetTime") + settings.GreenLightTime, change = yellow + settings.YellowLightTime;
        EngineHost.Run(yellow - 4 - Time.time);
        // Sent four time units before the yellow, this driver is expected to be held once the
        // yellow starts.
        ArtificialDriver late = Drive(Arms[green], Arms[(green + 2) % 4]);
        RunUntil(() => late.StopPoint != null);
        Assert.InRange(Time.time, yellow - 0.05f, yellow + 0.05f);
        RunUntil(() => straightOn.StopPoint == null);
        Assert.InRange(Time.time, change - 0.05f, change + 0.05f);
        Assert.NotNull(late.StopPoint);
        Assert.NotNull(opposite.StopPoint);
    }

    [Fact]
    public void AutonomousTurnsBookingsIntoTargetSpeedsAndHoldsDriversWhoseExitIsFull()
    {
        Build("AutonomousIntersection");
        var settings = Config.GetSettings();
        var vehicle = settings.VehicleSettings;
        // Braking distance v²/(2a), written as v/a/2*v. For example, v = 10 and a = 5 give
        // 10/5/2*10 = 10.
        float brakingDistance = vehicle.MaxSpeed / vehicle.BrakeDeceleration / 2 * vehicle.MaxSpeed;
        // Counts the spacings left on the exit road once the braking distance and half a safety
        // gap are taken off.
        int fit = Mathf.RoundToInt((settings.RoadSettings.DistanceBeforeIntersection - brakingDistance - vehicle.SafetyGap / 2) / (vehicle.SafetyGap + vehicle.VehicleLength));
        Vector3[] arms = { North, East, West };
        // Drivers cycle through north, east and west, and all head south, so drivers[fit] is one
        // too many for the exit.
        ArtificialDriver[] drivers = Enumerable.Range(0, fit + 1).Select(i => Drive(arms[i % 3], South)).ToArray();
        Vector3 heldArm = arms[fit % 3];
        // behind waits on the same arm as held but heads for a different exit: west, or north when
        // the held arm is north.
        ArtificialDriver held = drivers[fit], behind = Drive(heldArm, heldArm == North ? West : North);
        RunUntil(() =>
        {
            foreach (ArtificialDriver driver in drivers.Take(fit).Where(driver => Stage(driver) == 1))
            {
                Assert.Null(driver.StopPoint);
                // Each admitted driver on its approach has no stop point and holds one target
                // speed per conflict point of its crossing edge, or one more.
                Assert.InRange(TargetSpeeds(driver).Count - driver.NextEdge.ConflictPoints.Count, 0, 1);
            }
            return Stage(held) == 1;
        });
        Assert.Null(TargetSpeeds(held));
        // The held driver has no booking and stops one braking distance short of its stop
        // waypoint, measured along that waypoint's forward direction.
        Assert.Equal(StopWaypoint(held) - held.CurrentEdge.TargetWaypoint.transform.forward * brakingDistance, held.StopPoint);
        // A later driver on the same arm queues behind although its own exit is free.
        RunUntil(() => Stage(behind) == 1);
        Assert.NotNull(behind.StopPoint);

        RunUntil(() => Gone(drivers[0]) || held.StopPoint == null);
        Assert.True(Gone(drivers[0]));
        Assert.NotNull(behind.StopPoint);
        Assert.True(EngineHost.RunUntil(() => held.StopPoint == null, settings.AutonomousIntersectionSettings.WaitTimeBeforeNextRequest + 0.1f));
        Assert.NotNull(TargetSpeeds(held));
        RunUntil(() => Gone(held) && Gone(behind));
    }

    [Fact]
    public void IntersectionDataCountsPassagesIdealTimesUnfinishedDriversAndHalvesCollisions()
    {
        Intersection intersection = Build("StopSignIntersection");
        ArtificialDriver[] drivers = { Drive(North, South), Drive(East, West), Drive(South, North) };
        var entered = new Dictionary<ArtificialDriver, float>();
        var left = new Dictionary<ArtificialDriver, float>();
        // Records the fixed time at which each driver first reaches its approach and the time at
        // which it is gone. Track returns true once all three have entered and leftCount of them
        // are gone.
        bool Track(int leftCount)
        {
            foreach (ArtificialDriver driver in drivers)
            {
                if (Stage(driver) >= 1 && !entered.ContainsKey(driver))
                {
                    entered[driver] = Time.fixedTime;
                }
                if (Gone(driver) && !left.ContainsKey(driver))
                {
                    left[driver] = Time.fixedTime;
                }
            }
            return entered.Count == 3 && left.Count == leftCount;
        }
        RunUntil(() => Track(0));
        // One contact, reported by the collision check of each vehicle.
        drivers[0].Collisions++;
        drivers[1].Collisions++;
        RunUntil(() => Track(2));

        IntersectionData data = intersection.GetIntersectionData();
        Assert.Equal(new[] { 1, 1, 1, 1 }, data.EntryLaneCounts);
        Assert.Equal(new[] { 1, 1, 1, 1 }, data.LeaveLaneCounts);
        Assert.Equal("StopSignIntersection", data.IntersectionAlgorithm.Name);
        Assert.Equal(2, data.PassageCount);
        Assert.Equal(left.Sum(pair => pair.Value - entered[pair.Key]), data.TotalPassageTime, 3);
        // The ideal time skips the feeder road and limits each edge by the vehicle's top speed,
        // since a straight edge's MaxSpeed is infinite.
        Assert.Equal(left.Keys.Sum(driver => paths[driver].Skip(1).Sum(edge => edge.Length / Mathf.Min(edge.MaxSpeed, driver.Controller.MaxSpeed))), data.IdealTotalPassageTime, 3);
        Assert.Equal(1, data.UnfinishedPassageCount);
        // The driver still inside counts from its entry up to now.
        Assert.Equal(Time.fixedTime - entered[drivers[2]], data.UnfinishedTotalPassageTime, 3);
        Assert.Equal(1, data.Collisions);

        intersection.ResetState();
        data = intersection.GetIntersectionData();
        // The five values are summed, so this one assertion expects them to add to zero.
        Assert.Equal(0, data.PassageCount + data.TotalPassageTime + data.IdealTotalPassageTime + data.UnfinishedPassageCount + data.UnfinishedTotalPassageTime);
        Assert.Equal(0, data.Collisions);
    }

    [Theory]
    [InlineData("StopSignIntersection")]
    [InlineData("TrafficLightIntersection")]
    [InlineData("AutonomousIntersection")]
    public void ResetStateLetsTheNextRunStartAfresh(string algorithm)
    {
        Intersection intersection = Build(algorithm);
        intersection.StartRunning();
        ArtificialDriver[] drivers = { Drive(North, South), Drive(East, South), Drive(West, South), Drive(West, South) };
        RunUntil(() => Stage(drivers[3]) == 1);
        bool light = algorithm == "TrafficLightIntersection";
        if (light)
        {
            // End the run while the light is yellow.
            EngineHost.Run(World.Get<float>(intersection, "offsetTime") + Config.GetSettings().TrafficLightIntersectionSettings.GreenLightTime + 0.5f - Time.time);
        }
        Assert.Contains(drivers, driver => driver.StopPoint != null);

        // As the simulation director resets a finished run, then starts the next.
        spawnManager.ResetVehicles();
        intersection.ResetState();
        intersection.StartRunning();
        EngineHost.Step();
        Assert.Equal(0, intersection.GetIntersectionData().UnfinishedPassageCount);
        // The light's first green arm, else the arm of the held drivers, toward the full exit.
        int arm = light ? World.Get<int>(intersection, "currentGreenWayIndex") : 3;
        ArtificialDriver fresh = Drive(Arms[arm], Arms[(arm + 3) % 4]);
        RunUntil(() => Stage(fresh) == 1);
        Assert.Null(fresh.StopPoint);
        RunUntil(() => Gone(fresh));
    }
}
