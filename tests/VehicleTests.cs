/*
 * Builds vehicles directly with the same body parts the scene gives them, hands each an automatic
 * or keyboard driver, and steps the engine to check turn speeds, stop points, following gaps,
 * collision counts and key control. A disabled spawn manager carries a shared statistics
 * collector, so drivers report their passages into it. Every test starts from and ends with an
 * engine reset, and road pieces come from a fresh generator. Automatic drivers are placed on their
 * path by respawning them with it.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Vehicles built as the scene builds them, driven along paths of the program's own waypoints.
/// </summary>
public class VehicleTests : IDisposable
{
    /// <summary>
    /// Static, so the vehicle settings are read once for every test in the class.
    /// </summary>
    private static readonly Config.VehicleSettings Settings = Config.GetSettings().VehicleSettings;
    private readonly MapGenerator generator;
    private readonly SpawnManager spawnManager;
    private readonly StatisticsCollector statistics;

    public VehicleTests()
    {
        EngineHost.Reset();
        generator = World.Generator();
        statistics = new StatisticsCollector();
        spawnManager = new GameObject("Spawn Manager").AddComponent<SpawnManager>();
        // Only its notification is used; it spawns nothing by itself here.
        spawnManager.enabled = false;
        // Set by reflection, since the drivers' passages reach the collector only through the
        // manager.
        World.Set(spawnManager, "statisticsCollector", statistics);
    }

    public void Dispose() => EngineHost.Reset();

    private static VehicleController CreateVehicle()
    {
        var controller = new GameObject("Vehicle").AddComponent<VehicleController>();
        var body = new GameObject("Body");
        body.transform.parent = controller.transform;
        // The body's depth is the vehicle length and its width is 2, matching the width given to
        // the controller.
        body.transform.localScale = new Vector3(2, 1.5f, Settings.VehicleLength);
        body.AddComponent<MeshRenderer>();
        body.AddComponent<CollisionCheck>();
        controller.VehicleLength = Settings.VehicleLength;
        controller.VehicleWidth = 2;
        return controller;
    }

    private ArtificialDriver Drive(params Edge[] path)
    {
        var controller = CreateVehicle();
        var driver = new ArtificialDriver(controller, spawnManager);
        controller.Driver = driver;
        // Respawning places the vehicle at the start of the path and starts it driving.
        driver.Respawn(path);
        return driver;
    }

    private Edge[] StraightPath(float x, float length)
    {
        // A single straight edge heading along z at the given x, starting at z = 0.
        return new[] { generator.CreateEdge(generator.Waypoint(x, 0, Vector3.forward), generator.Waypoint(x, length, Vector3.forward)) };
    }

    [Fact]
    public void FollowsItsPathSlowingForTheTurnAndReportsItsPassage()
    {
        // A turn sharp enough to be slower than the vehicle's top speed, yet one it can steer.
        float degreesPerMetre = (Settings.TurningSpeedCoefficient / Settings.MaxSpeed + VehicleController.MaxRotationAngle) / 2;
        // A full circle of 360 degrees at this rate gives the circumference, and the radius
        // follows from it; for example, 2 degrees per metre gives 180 m around and a radius of
        // about 28.6 m.
        float radius = 360 / (2 * Mathf.PI * degreesPerMetre);
        Waypoint start = generator.Waypoint(0, 0, Vector3.forward);
        Waypoint turnStart = generator.Waypoint(0, 100, Vector3.forward);
        // A quarter turn that starts heading forward and ends heading right, so the last edge runs
        // along x.
        Waypoint turnEnd = generator.Waypoint(radius, 100 + radius, Vector3.right);
        Waypoint end = generator.Waypoint(radius + 40, 100 + radius, Vector3.right);
        Edge[] path = { generator.CreateEdge(start, turnStart), generator.CreateEdge(turnStart, turnEnd), generator.CreateEdge(turnEnd, end) };
        // Precondition for the test: the turn edge's limit must lie below top speed, or no slowing
        // would be seen.
        Assert.True(path[1].MaxSpeed < Settings.MaxSpeed);
        ArtificialDriver driver = Drive(path);
        VehicleController vehicle = driver.Controller;

        float topSpeedBeforeTurn = 0, topSpeedInTurn = 0;
        // The frame bound stops the loop if the vehicle never finishes; it is deactivated on
        // arrival.
        for (int frame = 0; frame < 5000 && vehicle.gameObject.activeSelf; frame++)
        {
            EngineHost.Step();
            if (driver.CurrentEdge == path[0])
            {
                topSpeedBeforeTurn = Math.Max(topSpeedBeforeTurn, vehicle.CurrentSpeed);
            }
            else if (driver.CurrentEdge == path[1])
            {
                topSpeedInTurn = Math.Max(topSpeedInTurn, vehicle.CurrentSpeed);
            }
        }

        Assert.False(vehicle.gameObject.activeSelf);
        // Before the turn it must exceed the turn's limit by at least 1, so the later slowing is a
        // real drop.
        Assert.InRange(topSpeedBeforeTurn, path[1].MaxSpeed + 1, Settings.MaxSpeed);
        // Within the turn it stays at the edge's limit, with 0.01 of slack.
        Assert.InRange(topSpeedInTurn, 1, path[1].MaxSpeed + 0.01f);
        // It came out of the turn on the last edge's line, heading along it.
        Assert.Equal(end.transform.position.z, vehicle.transform.position.z, 0.3f);
        Assert.InRange(vehicle.transform.position.x, end.transform.position.x, end.transform.position.x + 1);
        Assert.Equal(1, vehicle.transform.forward.x, 0.01f);
        // Leaving an edge removes the vehicle from it, so no edge keeps a vehicle after arrival.
        Assert.All(path, edge => Assert.False(edge.HasVehicles));

        VehiclePassage passage = Assert.Single(statistics.VehiclePassageData);
        Assert.True(passage.Finished);
        Assert.Equal(0, passage.Collisions);
        Assert.Equal(path.Sum(edge => edge.Length), passage.TravelDistance, 0.01f);
        // Each edge's ideal time is its length over the lower of its limit and top speed.
        float idealTime = path.Sum(edge => edge.Length / Math.Min(edge.MaxSpeed, Settings.MaxSpeed));
        Assert.Equal(idealTime, passage.IdealTime, 0.01f);
        // Acceleration and braking cost at least half a second more than ideal, but never double
        // it.
        Assert.InRange(passage.TravelTime, idealTime + 0.5f, idealTime * 2);
    }

    [Fact]
    public void StopsShortOfItsStopPointAndGoesOnWhenItIsCleared()
    {
        ArtificialDriver driver = Drive(StraightPath(0, 100));
        VehicleController vehicle = driver.Controller;
        // A stop point partway down the 100-long straight.
        driver.StopPoint = new Vector3(0, 0, 50);

        EngineHost.Run(20);

        Assert.Equal(0, vehicle.CurrentSpeed);
        float front = vehicle.transform.position.z + vehicle.HalfVehicleLength;
        // The front is the centre plus half the length, and it stops one safety gap short of the
        // stop point, within 0.25.
        Assert.Equal(ArtificialDriver.SafetyGap, 50 - front, 0.25f);
        // Halfway, the passage counts the distance driven so far and the time spent standing.
        VehiclePassage passage = driver.GetVehiclePassage(false);
        Assert.False(passage.Finished);
        Assert.Equal(vehicle.transform.position.z, passage.TravelDistance, 0.01f);
        // On a straight edge with no turn limit, the ideal time is the distance covered so far
        // over top speed.
        Assert.Equal(vehicle.transform.position.z / Settings.MaxSpeed, passage.IdealTime, 0.01f);
        Assert.InRange(passage.WaitingTime, 5, 20);

        driver.StopPoint = null;
        Assert.True(EngineHost.RunUntil(() => !vehicle.gameObject.activeSelf, 30));
    }

    [Fact]
    public void KeepsItsGapToTheVehicleAhead()
    {
        Edge[] path = StraightPath(0, 100);
        ArtificialDriver leader = Drive(path);
        // The leader stops at 60 and the follower starts 4 seconds later on the same edge.
        leader.StopPoint = new Vector3(0, 0, 60);
        EngineHost.Run(4);
        ArtificialDriver follower = Drive(path);

        EngineHost.Run(20);

        Assert.Equal(0, follower.Controller.CurrentSpeed);
        // The centre-to-centre distance minus one full length, two halves, is the free gap between
        // the bumpers.
        float gap = leader.Controller.transform.position.z - follower.Controller.transform.position.z - Settings.VehicleLength;
        Assert.Equal(ArtificialDriver.SafetyGap, gap, 0.25f);
        Assert.Equal(0, follower.Collisions + leader.Collisions);

        leader.StopPoint = null;
        Assert.True(EngineHost.RunUntil(() => statistics.VehiclePassageData.Count == 2, 30));
        Assert.All(statistics.VehiclePassageData, passage => Assert.Equal(0, passage.Collisions));
    }

    [Fact]
    public void OverlappingVehiclesCountACollisionOnEachAndOnTheirIntersectionUnlessTheCheckIsOff()
    {
        var intersection = (Intersection)new GameObject("Intersection").AddComponent(Intersection.SubTypes.First(type => type.Name == "StopSignIntersection"));
        ArtificialDriver first = Drive(StraightPath(0, 100));
        // The paths are 1 apart and the bodies 2 wide, so the two vehicles overlap from the first
        // frame.
        ArtificialDriver second = Drive(StraightPath(1, 100));
        first.CurrentIntersection = intersection;
        second.CurrentIntersection = intersection;

        EngineHost.Run(1);

        Assert.Equal(1, first.Collisions);
        Assert.Equal(1, second.Collisions);
        // Each vehicle reports its collision to the shared intersection, giving 2 there.
        Assert.Equal(2, intersection.Collisions);

        // Edges leaving a free collision zone's entry turn the check off for their vehicles.
        Edge[] free = StraightPath(20, 100);
        // Only the start waypoint is flagged, which turns the check off for the vehicles on the
        // edge leaving it.
        free[0].SourceWaypoint.EnteringFreeCollisionZone = true;
        Edge[] otherFree = StraightPath(21, 100);
        otherFree[0].SourceWaypoint.EnteringFreeCollisionZone = true;
        ArtificialDriver third = Drive(free);
        ArtificialDriver fourth = Drive(otherFree);
        third.CurrentIntersection = intersection;

        EngineHost.Run(1);

        Assert.Equal(0, third.Collisions + fourth.Collisions);
        // The third vehicle's intersection gains no new collision, so the count stays at 2.
        Assert.Equal(2, intersection.Collisions);
    }

    [Fact]
    public void HumanDriverAcceleratesBrakesAndSteersUnderKeysAndCentresTheWheels()
    {
        VehicleController vehicle = CreateVehicle();
        vehicle.Driver = new HumanDriver(vehicle);

        Hold(KeyCode.W, 1);
        // After one second of W, speed equals the acceleration times 1 second.
        Assert.Equal(vehicle.Acceleration, vehicle.CurrentSpeed, 0.01f);
        EngineHost.Run(1);
        // With no key held, speed is kept, not lost, and the vehicle keeps moving beyond its first
        // second's distance.
        Assert.Equal(vehicle.Acceleration, vehicle.CurrentSpeed, 0.01f);
        Assert.True(vehicle.transform.position.z > vehicle.Acceleration);

        Hold(KeyCode.D, 0.1f);
        float angle = vehicle.CurrentRotationAngle;
        // A tenth of a second of D steers partway, well short of full lock.
        Assert.InRange(angle, 0.1f, VehicleController.MaxRotationAngle - 0.1f);
        Assert.True(vehicle.transform.forward.x > 0);
        // Both keys at once keep the wheels where they are.
        Input.PressKey(KeyCode.A);
        Hold(KeyCode.D, 0.5f);
        Input.ReleaseKey(KeyCode.A);
        Assert.Equal(angle, vehicle.CurrentRotationAngle, 0.001f);
        Hold(KeyCode.D, 3);
        // Three seconds of D reach full lock and stay clamped there.
        Assert.Equal(VehicleController.MaxRotationAngle, vehicle.CurrentRotationAngle);
        EngineHost.Step();
        // One frame with no key already starts turning the wheels back.
        Assert.InRange(vehicle.CurrentRotationAngle, 0.1f, VehicleController.MaxRotationAngle - 0.1f);
        Centre(vehicle, 1);

        Hold(KeyCode.A, 0.1f);
        Assert.Equal(-angle, vehicle.CurrentRotationAngle, 0.001f);
        Centre(vehicle, -1);

        Hold(KeyCode.S, 0.1f);
        // Braking for 0.1 s takes the brake deceleration times 0.1 off the one-second speed.
        Assert.Equal(vehicle.Acceleration - vehicle.BrakeDeceleration * 0.1f, vehicle.CurrentSpeed, 0.01f);
        Hold(KeyCode.S, 2);
        // Braking longer clamps speed at zero rather than going negative.
        Assert.Equal(0, vehicle.CurrentSpeed);
    }

    /// <summary>
    /// Lets the wheels return from the given side, never swinging past the centre.
    /// </summary>
    private static void Centre(VehicleController vehicle, int side)
    {
        // 150 frames give the wheels time to return; the sign check fails at once if they pass the
        // centre.
        for (int frame = 0; frame < 150; frame++)
        {
            EngineHost.Step();
            Assert.True(side * vehicle.CurrentRotationAngle >= 0);
        }
        Assert.Equal(0, vehicle.CurrentRotationAngle);
    }

    private static void Hold(KeyCode key, float seconds)
    {
        Input.PressKey(key);
        // The key is held for the whole simulated span and then released, so later steps run with
        // no key.
        EngineHost.Run(seconds);
        Input.ReleaseKey(key);
    }
}
