using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Edges between waypoints, the geometry helpers under them and the path finder over them.
/// </summary>
public class GeometryTests : IDisposable
{
    private static readonly Vector3 North = Vector3.forward;
    private static readonly Vector3 East = Vector3.right;
    private static readonly float Radius = 1.25f * 180 / (Mathf.PI * Config.GetSettings().VehicleSettings.MaxRotationAngle);
    private static readonly float CitySpeed = Config.GetSettings().VehicleSettings.MaxSpeed;
    private readonly MapGenerator generator;

    public GeometryTests()
    {
        EngineHost.Reset();
        generator = World.Generator();
    }

    public void Dispose()
    {
        EngineHost.Reset();
    }

    private Edge Connect(float fromX, float fromZ, Vector3 fromDirection, float toX, float toZ, Vector3 toDirection)
    {
        return generator.CreateEdge(generator.Waypoint(fromX, fromZ, fromDirection), generator.Waypoint(toX, toZ, toDirection));
    }

    private static float TurningSpeed(float radius)
    {
        return Config.GetSettings().VehicleSettings.TurningSpeedCoefficient * 2 * Mathf.PI * radius / 360;
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"{actual} is not {expected}");
    }

    [Fact]
    public void StraightEdgeMeasuresAlongItselfAndNeedsAlignedWaypoints()
    {
        Edge edge = Connect(0, 0, North, 0, 10, North);

        Assert.IsType<StraightEdgePart>(Assert.Single(edge.Parts));
        Assert.Same(edge, edge.SourceWaypoint.FollowingEdge);
        Assert.Same(edge, Assert.Single(edge.TargetWaypoint.EdgesTo));
        Assert.Equal(10, edge.Length, 3);
        Assert.Equal(float.PositiveInfinity, edge.MaxSpeed);
        Assert.Equal(4, edge.GetDistanceFromSource(new Vector3(0, 0, 4)), 3);
        Assert.Equal(6, edge.GetDistanceFromTarget(new Vector3(0, 0, 4)), 3);
        // A point on no part counts as the whole length.
        Assert.Equal(10, edge.GetDistanceFromSource(new Vector3(0, 0, 15)), 3);

        Assert.Throws<ArgumentException>(() => Connect(0, 0, North, 0, 10, new Vector3(1, 0, 1)));
    }

    [Fact]
    public void TurnIsAnArcWhereBothHeadingsMeetEquallyFarElseAStraightFillsTheLongerSide()
    {
        Edge pure = Connect(0, 0, North, 10, 10, East);
        var arc = Assert.IsType<TurningEdgePart>(Assert.Single(pure.Parts));
        AssertNear(new Vector3(10, 0, 0), arc.TurningCenter);
        Assert.True(arc.TargetTurningAngle > 0);
        Assert.Equal(5 * Mathf.PI, pure.Length, 2);
        Assert.Equal(TurningSpeed(10), pure.MaxSpeed, 2);

        Edge turnThenStraight = Connect(0, 0, North, 20, 10, East);
        Assert.IsType<TurningEdgePart>(turnThenStraight.Parts[0]);
        Assert.IsType<StraightEdgePart>(turnThenStraight.Parts[1]);
        Assert.Equal(5 * Mathf.PI + 10, turnThenStraight.Length, 2);
        Assert.Equal(TurningSpeed(10), turnThenStraight.MaxSpeed, 2);
        var halfwayOnArc = new Vector3(10 - 10 * Mathf.Cos(Mathf.PI / 4), 0, 10 * Mathf.Sin(Mathf.PI / 4));
        Assert.Equal(2.5f * Mathf.PI, turnThenStraight.GetDistanceFromSource(halfwayOnArc), 2);
        Assert.Equal(2.5f * Mathf.PI + 10, turnThenStraight.GetDistanceFromTarget(halfwayOnArc), 2);
        Assert.Equal(5 * Mathf.PI + 5, turnThenStraight.GetDistanceFromSource(new Vector3(15, 0, 10)), 2);
        Assert.Equal(5, turnThenStraight.GetDistanceFromTarget(new Vector3(15, 0, 10)), 2);

        Edge straightThenTurn = Connect(0, 0, North, 10, 20, East);
        Assert.Equal(10, Assert.IsType<StraightEdgePart>(straightThenTurn.Parts[0]).Length, 2);
        AssertNear(new Vector3(10, 0, 10), Assert.IsType<TurningEdgePart>(straightThenTurn.Parts[1]).TurningCenter);
        Assert.Equal(10 + 5 * Mathf.PI, straightThenTurn.Length, 2);
    }

    [Fact]
    public void TurnsTooSharpToDriveAndTargetsBehindCannotBeConnected()
    {
        // A radius r turns 360 / (2 pi r) degrees a metre; the tightest drivable radius follows.
        float tightestRadius = 360 / (2 * Mathf.PI * Config.GetSettings().VehicleSettings.MaxRotationAngle);
        float radius = tightestRadius / 2;

        Connect(0, 0, North, 1.5f * tightestRadius, 1.5f * tightestRadius, East);
        Assert.Throws<ArgumentException>(() => Connect(0, 0, North, radius, radius, East));
        Assert.Throws<ArgumentException>(() => Connect(0, 0, North, -radius, radius, Vector3.left));
        Assert.Throws<ArgumentException>(() => Connect(0, 0, North, 0, -10, North));
    }

    [Fact]
    public void FindCollisionsGivesWhereStraightAndTurningEdgesCrossAndAtWhatAngle()
    {
        Edge north = Connect(0, 0, North, 0, 10, North);
        Edge rightTurn = Connect(-5, 0, North, 5, 10, East);
        Edge leftTurn = Connect(5, 0, North, -5, 10, Vector3.left);
        var crossing = new Vector3(0, 0, Mathf.Sqrt(75));

        void AssertCrossing(Edge first, Edge second, Vector3 point, float angle)
        {
            var (foundPoint, foundAngle) = Assert.Single(Edge.FindCollisions(first, second));
            AssertNear(point, foundPoint);
            Assert.Equal(angle, foundAngle, 1);
        }

        AssertCrossing(north, Connect(-5, 5, East, 5, 5, East), new Vector3(0, 0, 5), 90);
        AssertCrossing(north, rightTurn, crossing, 60);
        AssertCrossing(rightTurn, north, crossing, 60);
        AssertCrossing(rightTurn, leftTurn, crossing, 120);
        Assert.Empty(Edge.FindCollisions(north, Connect(3, 0, North, 3, 10, North)));
        // This line cuts the turn's circle twice, both times off the arc.
        Assert.Empty(Edge.FindCollisions(Connect(-20, -5, East, 20, -5, East), rightTurn));
    }

    [Fact]
    public void EdgeKeepsItsDriversInOrderAndOnlyTheFirstLeaves()
    {
        var spawnManager = new GameObject().AddComponent<SpawnManager>();
        Edge edge = Connect(0, 0, North, 0, 10, North);
        ArtificialDriver[] drivers = new ArtificialDriver[3];
        for (int i = 0; i < drivers.Length; i++)
        {
            drivers[i] = new ArtificialDriver(new GameObject().AddComponent<VehicleController>(), spawnManager);
            edge.RegisterDriver(drivers[i]);
        }

        Assert.Null(edge.GetDriverBefore(drivers[0]));
        Assert.Same(drivers[0], edge.GetDriverBefore(drivers[1]));
        Assert.Same(drivers[1], edge.GetDriverBefore(drivers[2]));
        Assert.Same(drivers[2], edge.GetLastDriver());

        edge.UnregisterFirstDriver();
        Assert.Null(edge.GetDriverBefore(drivers[1]));
        Assert.Same(drivers[1], edge.GetDriverBefore(drivers[2]));
        Assert.Throws<KeyNotFoundException>(() => edge.GetDriverBefore(drivers[0]));

        edge.UnregisterFirstDriver();
        edge.UnregisterFirstDriver();
        Assert.False(edge.HasVehicles);
        Assert.Null(edge.GetLastDriver());
        Assert.Throws<InvalidOperationException>(() => edge.UnregisterFirstDriver());
    }

    [Fact]
    public void GeometryHelpersFollowTheirWorkedExamples()
    {
        Assert.True(Utility.LineLineIntersection(out Vector3 crossing, Vector3.zero, new Vector3(2, 0, 0), new Vector3(1, 0, -1), North));
        AssertNear(new Vector3(1, 0, 0), crossing);
        Assert.False(Utility.LineLineIntersection(out _, Vector3.zero, North, East, North));
        Assert.False(Utility.LineLineIntersection(out _, Vector3.zero, East, new Vector3(1, 1, -1), North));

        // Ends included; a point off the line passes when it projects within the segment.
        Assert.True(Utility.IsPointRoughlyOnLineSegment(Vector3.zero, Vector3.zero, 10 * East));
        Assert.True(Utility.IsPointRoughlyOnLineSegment(new Vector3(5, 0, 3), Vector3.zero, 10 * East));
        Assert.False(Utility.IsPointRoughlyOnLineSegment(new Vector3(11, 0, 0), Vector3.zero, 10 * East));

        Assert.Equal(5, Utility.DistanceFromLineSegment(new Vector3(-3, 0, 4), Vector3.zero, 10 * East), 3);
        Assert.Equal(2, Utility.DistanceFromLineSegment(new Vector3(5, 0, 2), Vector3.zero, 10 * East), 3);
        Assert.Equal(5, Utility.DistanceFromLineSegment(new Vector3(13, 0, 4), Vector3.zero, 10 * East), 3);

        // Facing north from the origin: east is side 1, west -1, and a point on the line counts as 1
        // for a transform but 0 for a line.
        Transform origin = generator.Waypoint(0, 0, North).transform;
        Assert.Equal(1, Utility.GetSide(new Vector3(1, 0, 5), origin));
        Assert.Equal(-1, Utility.GetSide(new Vector3(-1, 0, 5), origin));
        Assert.Equal(1, Utility.GetSide(new Vector3(0, 0, 5), origin));
        Assert.Equal(1, Utility.GetSide(new Vector3(1, 0, 5), Vector3.zero, North));
        Assert.Equal(-1, Utility.GetSide(new Vector3(-1, 0, 5), Vector3.zero, North));
        Assert.Equal(0, Utility.GetSide(new Vector3(0, 0, 20), Vector3.zero, North));
        // Level with the transform counts as past it.
        Assert.True(Utility.IsPointPastTransform(new Vector3(3, 0, 0), origin));
        Assert.False(Utility.IsPointPastTransform(new Vector3(0, 0, -1), origin));

        Assert.Equal(new[] { 2f, 1f }, Utility.SolveQuadraticEquation(1, -3, 2));
        Assert.Equal(new[] { 1f }, Utility.SolveQuadraticEquation(1, -2, 1));
        Assert.Empty(Utility.SolveQuadraticEquation(1, 0, 1));

        Assert.Equal(15.71f, Utility.CircularArcLength(Vector3.zero, 10 * East, 10 * North), 2);
    }

    [Fact]
    public void WaitForSecondsFixedEndsOnTheFixedStepReachingItsTime()
    {
        var behaviour = new GameObject().AddComponent<Waypoint>();
        bool waited = false;
        bool zeroWaited = false;

        IEnumerator Wait(float seconds, Action done)
        {
            yield return Utility.WaitForSecondsFixed(seconds);
            done();
        }

        behaviour.StartCoroutine(Wait(5 * Time.fixedDeltaTime, () => waited = true));
        behaviour.StartCoroutine(Wait(0, () => zeroWaited = true));
        Assert.True(zeroWaited);
        for (int frame = 0; frame < 4; frame++)
        {
            EngineHost.Step();
        }
        Assert.False(waited);
        EngineHost.Step();
        Assert.True(waited);
    }

    /// <summary>
    /// From (0, 0) heading north to (r + straightLength, r) heading east, r a little over the
    /// tightest drivable radius, so its turns are slower than the city speed: one edge turning right
    /// at once and then going straight, or a detour north, right round a U-turn and left, with three
    /// such turns and straightLength + 4r of straight edges.
    /// </summary>
    private (Waypoint start, Waypoint end, Edge direct, Edge detourStart) BuildTwoRoutes(float straightLength)
    {
        float r = Radius;
        Waypoint start = generator.Waypoint(0, 0, North);
        Waypoint end = generator.Waypoint(r + straightLength, r, East);
        Waypoint[] detour =
        {
            start,
            generator.Waypoint(0, 4 * r, North),
            generator.Waypoint(r, 5 * r, East),
            generator.Waypoint(2 * r, 4 * r, Vector3.back),
            generator.Waypoint(2 * r, 2 * r, Vector3.back),
            generator.Waypoint(3 * r, r, East),
            end,
        };
        Edge direct = generator.CreateEdge(start, end);
        for (int i = 1; i < detour.Length; i++)
        {
            generator.CreateEdge(detour[i - 1], detour[i]);
        }
        return (start, end, direct, start.EdgesFrom[1]);
    }

    /// <summary>
    /// r (pi c + a v) / (c - v), for the turns' speed v and the city speed c. At a = 4 both routes
    /// take as long, the direct edge driving its straight at v and the detour its straight edges at c.
    /// </summary>
    private static float StraightLength(float a)
    {
        float turnSpeed = TurningSpeed(Radius);
        return Radius * (Mathf.PI * CitySpeed + a * turnSpeed) / (CitySpeed - turnSpeed);
    }

    [Fact]
    public void PathFinderTakesTheFastestRouteRatherThanTheShortest()
    {
        // Twice the straight of equal times makes the longer detour faster.
        var (start, end, direct, detourStart) = BuildTwoRoutes(2 * StraightLength(4));
        var pathFinder = new PathFinder(new List<Waypoint> { start, end }, new List<Waypoint> { end, start });

        IReadOnlyList<Edge> path = pathFinder.FindShortestPath(start, end);
        Assert.Equal(6, path.Count);
        Assert.Same(detourStart, path[0]);
        Assert.Same(end, path[5].TargetWaypoint);
        Assert.True(direct.Length < Sum(path));
        Assert.Null(pathFinder.FindShortestPath(end, start));
    }

    [Fact]
    public void PathFinderCountsTheTimeOnStraightEdgesAtTheCitySpeed()
    {
        // Below the straight of equal times the direct edge is faster, but only by the time the
        // detour spends on its straight edges: they must not count as taking no time.
        var (start, end, direct, _) = BuildTwoRoutes(StraightLength(1));
        var pathFinder = new PathFinder(new List<Waypoint> { start }, new List<Waypoint> { end });

        Assert.Same(direct, Assert.Single(pathFinder.FindShortestPath(start, end)));
    }

    [Fact]
    public void PathFinderQueuesMoreRoutesThanThereAreWaypoints()
    {
        // Three lanes between the same two waypoints queue three routes to the end.
        Waypoint start = generator.Waypoint(0, 0, North), end = generator.Waypoint(0, 10, North);
        Edge[] lanes = { generator.CreateEdge(start, end), generator.CreateEdge(start, end), generator.CreateEdge(start, end) };

        Assert.Contains(Assert.Single(new PathFinder(new List<Waypoint> { start }, new List<Waypoint> { end }).FindShortestPath(start, end)), lanes);
    }

    private static float Sum(IReadOnlyList<Edge> path)
    {
        float length = 0;
        foreach (Edge edge in path)
        {
            length += edge.Length;
        }
        return length;
    }
}
