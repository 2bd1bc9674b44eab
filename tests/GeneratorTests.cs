using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The city grid's road layout and the places that turn it into waypoints and edges.
/// </summary>
public class GeneratorTests : IDisposable
{
    private readonly MapGenerator generator;

    public GeneratorTests()
    {
        EngineHost.Reset();
        generator = World.Generator();
    }

    public void Dispose()
    {
        EngineHost.Reset();
    }

    private static int CutSides(GeneratorCity city, int x, int y)
    {
        return Enumerable.Range(0, 4).Count(side => city.GetIncomingLanes(x, y)[side] > 0 || city.GetOutgoingLanes(x, y)[side] > 0);
    }

    [Fact]
    public void ParallelMainRoadsAreSpreadEvenlyAndAlternateTheirDirection()
    {
        var city = new GeneratorCity(10, 10);
        city.AddMainRoads(2, true, 3, 3);

        // Column 0 meets only the horizontal roads, row 0 only the vertical ones.
        Assert.Equal(new[] { 1, 5, 8 }, Enumerable.Range(0, 10).Where(y => city.GetOutgoingLanes(0, y).Sum() > 0));
        Assert.Equal(new[] { 1, 5, 8 }, Enumerable.Range(0, 10).Where(x => city.GetOutgoingLanes(x, 0).Sum() > 0));
        // One way: the first horizontal road runs +x (in by side 3, out by side 1), the next -x.
        Assert.Equal(new[] { 0, 0, 0, 2 }, city.GetIncomingLanes(0, 1));
        Assert.Equal(new[] { 0, 2, 0, 0 }, city.GetOutgoingLanes(0, 1));
        Assert.Equal(new[] { 0, 2, 0, 0 }, city.GetIncomingLanes(0, 5));
        Assert.Equal(new[] { 0, 0, 0, 2 }, city.GetOutgoingLanes(0, 5));
        Assert.Equal(new[] { 0, 2, 0, 0 }, city.GetOutgoingLanes(0, 8));
        // The first vertical road runs -y, the next +y.
        Assert.Equal(new[] { 2, 0, 0, 0 }, city.GetIncomingLanes(1, 0));
        Assert.Equal(new[] { 0, 0, 2, 0 }, city.GetOutgoingLanes(1, 0));
        Assert.Equal(new[] { 2, 0, 0, 0 }, city.GetOutgoingLanes(5, 0));

        Assert.Equal(GeneratorCity.CrossPointDesign.MainRoadsIntersection, city.GetCrossPointDesign(1, 5));
        Assert.Equal(GeneratorCity.CrossPointDesign.MainRoads, city.GetCrossPointDesign(0, 5));
        Assert.Equal(GeneratorCity.CrossPointDesign.SideRoadsOnly, city.GetCrossPointDesign(0, 0));
        Assert.True(city.IsMainRoad(-1, 1) && city.IsMainRoad(10, 5) && city.IsMainRoad(1, -1) && city.IsMainRoad(5, 10));
        Assert.False(city.IsMainRoad(-1, 0) || city.IsMainRoad(0, 10));
    }

    [Fact]
    public void TurningMainRoadsEnterAndLeaveTheirCrossPointsAlternately()
    {
        var city = new GeneratorCity(4, 4);
        city.AddTurningMainRoads(1, true, 2);

        // At (1, 1) the road comes in moving +y and leaves moving -x.
        Assert.Equal(new[] { 0, 0, 1, 0 }, city.GetIncomingLanes(1, 0));
        Assert.Equal(new[] { 1, 0, 0, 0 }, city.GetOutgoingLanes(1, 0));
        Assert.Equal(new[] { 0, 0, 1, 0 }, city.GetIncomingLanes(1, 1));
        Assert.Equal(new[] { 0, 0, 0, 1 }, city.GetOutgoingLanes(1, 1));
        Assert.Equal(new[] { 0, 1, 0, 0 }, city.GetIncomingLanes(0, 1));
        Assert.Equal(0, CutSides(city, 1, 2));
        // At (3, 3) it comes in moving +x and leaves moving -y.
        Assert.Equal(new[] { 0, 0, 0, 1 }, city.GetIncomingLanes(3, 3));
        Assert.Equal(new[] { 0, 0, 1, 0 }, city.GetOutgoingLanes(3, 3));
        Assert.Equal(new[] { 0, 0, 1, 0 }, city.GetOutgoingLanes(3, 0));

        Assert.Equal(GeneratorCity.CrossPointDesign.MainRoads, city.GetCrossPointDesign(1, 1));
        Assert.True(city.IsMainRoad(1, -1) && city.IsMainRoad(-1, 1) && city.IsMainRoad(-1, 3) && city.IsMainRoad(3, -1));
        Assert.False(city.IsMainRoad(1, 4) || city.IsMainRoad(4, 1));
    }

    [Fact]
    public void FillGridGivesEveryFreeSideItsLanesAndKeepsExistingRoads()
    {
        var city = new GeneratorCity(3, 3);
        city.AddMainRoads(2, false, 1, 0);
        Assert.Equal(new[] { 0, 2, 0, 2 }, city.GetIncomingLanes(1, 1));
        Assert.Equal(new[] { 0, 2, 0, 2 }, city.GetOutgoingLanes(1, 1));

        city.FillGrid(1);

        Assert.Equal(new[] { 1, 2, 1, 2 }, city.GetIncomingLanes(0, 1));
        Assert.Equal(new[] { 1, 2, 1, 2 }, city.GetOutgoingLanes(0, 1));
        Assert.Equal(new[] { 1, 1, 1, 1 }, city.GetIncomingLanes(2, 2));
        Assert.Equal(new[] { 1, 1, 1, 1 }, city.GetOutgoingLanes(2, 2));

        // Every start now faces a closed side, so random roads find no finish and add nothing.
        city.AddRandomSideRoads(2, 3, 3, false, new System.Random(1));
        Assert.Equal(new[] { 1, 2, 1, 2 }, city.GetIncomingLanes(0, 1));
    }

    [Fact]
    public void RandomRoadsRunBetweenOpenPointsAndOnlyMainRoadsMakeMainOuterPoints()
    {
        var city = new GeneratorCity(5, 4);
        var crossPoints = (from x in Enumerable.Range(0, 5) from y in Enumerable.Range(0, 4) select (x, y)).ToList();
        city.AddRandomMainRoads(2, false, 1, new System.Random(1));

        // On an empty grid only the outer point across is open, so the road crosses the whole grid.
        var onRoad = crossPoints.Where(point => CutSides(city, point.x, point.y) > 0).ToList();
        Assert.True(onRoad.Count == 5 && onRoad.All(point => point.y == onRoad[0].y)
            || onRoad.Count == 4 && onRoad.All(point => point.x == onRoad[0].x));

        city.AddRandomSideRoads(6, 1, 3, false, new System.Random(1));

        // Every road starts and ends at an outer point or where an earlier road passes, so no cross
        // point is a dead end.
        Assert.All(crossPoints, point => Assert.NotEqual(1, CutSides(city, point.x, point.y)));
        var lanes = crossPoints.SelectMany(point => city.GetIncomingLanes(point.x, point.y)).Distinct().OrderBy(count => count);
        Assert.Equal(new[] { 0, 1, 2, 3 }, lanes);
        // Only the two ends of the main road are main-road outer points.
        var outerPoints = Enumerable.Range(0, 5).SelectMany(x => new[] { (x, -1), (x, 4) })
            .Concat(Enumerable.Range(0, 4).SelectMany(y => new[] { (-1, y), (5, y) }));
        Assert.Equal(2, outerPoints.Count(point => city.IsMainRoad(point.Item1, point.Item2)));
    }

    [Fact]
    public void StandardIntersectionTrimsTheCallersLaneCountsAndRejectsMismatchedCounts()
    {
        int[] incoming = { 5, 1, 1, 1 };
        int[] outgoing = { 1, 1, 2, 3 };
        new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 4, incoming, outgoing);
        // Incoming arm 0: opposite 2 and previous 3 give 3. Outgoing arm 3: opposite 1 and previous 1.
        Assert.Equal(new[] { 3, 1, 1, 1 }, incoming);
        Assert.Equal(new[] { 1, 1, 2, 2 }, outgoing);

        // Facing an empty arm, arm 0 counts the next arm as one lane.
        int[] tIncoming = { 3, 3, 0, 3 };
        int[] tOutgoing = { 3, 3, 0, 3 };
        new GeneratorStandardIntersection(generator, new Vector3(100, 0, 0), Vector3.forward, 4, tIncoming, tOutgoing);
        Assert.Equal(new[] { 2, 3, 0, 3 }, tIncoming);
        Assert.Equal(new[] { 2, 3, 0, 3 }, tOutgoing);

        Assert.Throws<ArgumentException>(() => new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 4, new int[3], new int[4]));
        Assert.Throws<ArgumentException>(() => new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 4, new int[4], new int[5]));
    }

    [Fact]
    public void StandardIntersectionHandsOutTheOuterWaypointsOfTheArmOwningADirection()
    {
        var place = new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 4, new[] { 1, 1, 1, 1 }, new[] { 1, 1, 1, 1 });
        (Vector3 direction, Vector3 arm)[] cases =
        {
            (new Vector3(-0.5f, 0, 1), Vector3.forward),
            (new Vector3(1, 0, 0.8f), Vector3.right),
            (Vector3.back, Vector3.back),
            (new Vector3(-1, 0, 0.8f), Vector3.left),
            (new Vector3(-1, 0, -0.2f), Vector3.left),
        };

        foreach (var (direction, arm) in cases)
        {
            Waypoint entry = Assert.Single(place.GetIncomingWaypoints(direction));
            Waypoint stop = entry.FollowingEdge.TargetWaypoint;
            Assert.True(Vector3.Angle(entry.transform.forward, -arm) < 1);
            Assert.Empty(entry.EdgesTo);
            Assert.Null(entry.GeneratorIntersection);
            Assert.Same(place, stop.GeneratorIntersection);
            Assert.True(Vector3.Dot(entry.transform.position, arm) > Vector3.Dot(stop.transform.position, arm));

            Waypoint leave = Assert.Single(place.GetOutgoingWaypoints(direction));
            Assert.True(Vector3.Angle(leave.transform.forward, arm) < 1);
            Assert.Empty(leave.EdgesFrom);
        }
    }

    [Fact]
    public void StandardIntersectionTurnsInnerLanesLeftOuterLanesRightAndTakesAllLanesStraight()
    {
        var place = new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 4, new[] { 2, 2, 2, 2 }, new[] { 2, 2, 2, 2 });
        Waypoint[] stops = place.GetIncomingWaypoints(Vector3.forward).Select(entry => entry.FollowingEdge.TargetWaypoint).ToArray();
        Waypoint[] Exits(Vector3 arm) => place.GetOutgoingWaypoints(arm).Select(leave => leave.EdgesTo[0].SourceWaypoint).ToArray();

        // Coming from the north arm heading south: east is a left turn and west a right turn.
        Waypoint[] left = Exits(Vector3.right);
        Waypoint[] straight = Exits(Vector3.back);
        Waypoint[] right = Exits(Vector3.left);
        Assert.Equal(new[] { left[0], straight[0] }, stops[0].EdgesFrom.Select(edge => edge.TargetWaypoint));
        Assert.Equal(new[] { right[1], straight[1] }, stops[1].EdgesFrom.Select(edge => edge.TargetWaypoint));
    }

    [Fact]
    public void StandardIntersectionOfThreeOrFiveArmsSharesItsLanesBetweenTheOtherArms()
    {
        int[] StopEdgeCounts(GeneratorStandardIntersection place, float armAngle) => place.GetIncomingWaypoints(Quaternion.Euler(0, armAngle, 0) * Vector3.forward)
            .Select(entry => entry.FollowingEdge.TargetWaypoint.EdgesFrom.Count).ToArray();

        // Three arms: a lane turns right and left only.
        var three = new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 3, new[] { 1, 1, 1 }, new[] { 1, 1, 1 });
        Assert.Equal(new[] { 2 }, StopEdgeCounts(three, 0));
        // Five arms: four lanes give the two arms across two lanes each, the outer lanes also
        // turning; a single lane goes to both arms across too.
        var five = new GeneratorStandardIntersection(generator, new Vector3(100, 0, 0), Vector3.forward, 5, new[] { 4, 1, 1, 1, 1 }, new[] { 1, 1, 4, 4, 1 });
        Assert.Equal(new[] { 2, 1, 1, 2 }, StopEdgeCounts(five, 0));
        Assert.Equal(new[] { 4 }, StopEdgeCounts(five, 72));
    }

    [Fact]
    public void StandardIntersectionHasCollisionsAtACrossingButNotOnAStraightPass()
    {
        var crossing = new GeneratorStandardIntersection(generator, Vector3.zero, Vector3.forward, 4, new[] { 1, 1, 1, 1 }, new[] { 1, 1, 1, 1 });
        var pass = new GeneratorStandardIntersection(generator, new Vector3(100, 0, 0), Vector3.forward, 4, new[] { 1, 0, 1, 0 }, new[] { 1, 0, 1, 0 });

        Assert.True(crossing.HasCollisions());
        Assert.False(pass.HasCollisions());
    }

    [Fact]
    public void SimplePassHandsOutItsLanesByTheSideTheCallerComesFrom()
    {
        var pass = new GeneratorSimplePass(generator, Vector3.zero, Vector3.forward, 1, 2);

        Waypoint[] along = pass.GetIncomingWaypoints(Vector3.back);
        Waypoint[] against = pass.GetIncomingWaypoints(new Vector3(-0.5f, 0, 1));
        Assert.Equal(2, along.Length);
        Assert.Single(against);
        // Exactly 90 degrees counts as coming from the other side.
        Assert.Same(along, pass.GetIncomingWaypoints(Vector3.right));
        Assert.Same(along, pass.GetOutgoingWaypoints(new Vector3(0.5f, 0, 1)));
        Assert.Same(against, pass.GetOutgoingWaypoints(Vector3.back));

        // Lanes along the direction lie on its right, further out one by one; the others on its left.
        Assert.True(0 < along[0].transform.position.x && along[0].transform.position.x < along[1].transform.position.x);
        Assert.True(along[1].transform.forward == Vector3.forward);
        Assert.True(against[0].transform.position.x < 0 && against[0].transform.forward == Vector3.back);
    }
}
