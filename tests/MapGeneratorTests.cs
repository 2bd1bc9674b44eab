/*
 * Drives map generation end to end through the settings panel. Each test types settings through
 * Run and calls a command such as GenerateMap or RegenerateIntersections. It then inspects what
 * the director's generator built: intersections come from the scene's holder and waypoints from
 * the generator's holder. Generate resets only the grid to 4 x 3 with one-lane two-way roads
 * before applying its arguments, and every other panel field keeps what an earlier call set, so
 * several tests build on choices carried over from the previous Generate. Routes are checked
 * through the director's path finder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The map generator as the program drives it: settings typed into the panel, generated through
/// the director, on small grids.
/// </summary>
public class MapGeneratorTests : SceneTest
{
    /// <summary>
    /// Expression-bodied, so each access looks the generator up again through the director instead
    /// of holding one instance.
    /// </summary>
    private MapGenerator Generator => World.Get<MapGenerator>(scene.Director, "mapGeneratorField");

    private IPathFinder PathFinder => World.Get<IPathFinder>(scene.Director, "pathFinder");

    /// <summary>
    /// Enumerating a Transform yields its children, so this is one Intersection per child of the
    /// holder, rebuilt as a new list on every access; tests copy it into a local when they need the
    /// state from before a regeneration.
    /// </summary>
    private List<Intersection> Intersections => scene.IntersectionHolder.Cast<Transform>().Select(intersection => intersection.GetComponent<Intersection>()).ToList();

    /// <summary>
    /// Read lazily from the generator's waypoint holder, so callers see the waypoints of the latest
    /// generation.
    /// </summary>
    private IEnumerable<Waypoint> Waypoints => World.Get<Transform>(Generator, "waypointHolder").Cast<Transform>().Select(waypoint => waypoint.GetComponent<Waypoint>());

    // A 4 x 3 grid of one lane two-way roads, changed by the given settings.
    private void Generate(params string[] settings)
    {
        // These six are set on every call; any other field or dropdown keeps its earlier value,
        // which is how later Generate calls in one test inherit the previous map's choices.
        Run("gridWidthInputField 4", "gridHeightInputField 3", "mainRoadLaneCountInputField 1", "sideRoadLaneCountInputField 1", "oneWayMainRoadsToggle false", "oneWaySideRoadsToggle false");
        Run(settings);
        Run("GenerateMap");
        // Fails the test if the captured output mentions a message, so each Generate also checks
        // that the settings were accepted.
        Assert.DoesNotContain("message:", output.ToString());
    }

    private void AssertMap(int intersections, int mainEntrances, int sideEntrances)
    {
        Assert.Equal(intersections, scene.IntersectionHolder.childCount);
        // Starting and ending lists must match in size, one waypoint per lane at each road end.
        Assert.Equal(mainEntrances, Generator.StartingMainRoadWaypoints.Count);
        Assert.Equal(mainEntrances, Generator.EndingMainRoadWaypoints.Count);
        Assert.Equal(sideEntrances, Generator.StartingSideRoadWaypoints.Count);
        Assert.Equal(sideEntrances, Generator.EndingSideRoadWaypoints.Count);
    }

    // -1 when the first and last waypoints head opposite ways, 0 when across.
    private static float HeadingDot(IReadOnlyList<Waypoint> waypoints) => Vector3.Dot(waypoints[0].transform.forward, waypoints[^1].transform.forward);

    [Fact]
    public void EachRoadTypeGivesTheIntersectionsAndEntrancesOfItsRoads()
    {
        Generate("mainRoadSettingsDropdown 0", "sideRoadSettingsDropdown 0");
        // With no main roads every road is a side road; four columns and three rows give 2 x 4 + 2
        // x 3 = 14 road ends, one lane each.
        AssertMap(12, 0, 14);
        Generate("mainRoadSettingsDropdown 1", "horizontalMainRoadsInputField 1", "verticalMainRoadsInputField 1");
        // One horizontal and one vertical main road take 4 of those 14 ends, leaving 10 for side
        // roads.
        AssertMap(12, 4, 10);
        // One road alone crosses nothing: straight across the grid, or turning once.
        Generate("mainRoadSettingsDropdown 2", "mainRoadsCountInputField 1", "sideRoadSettingsDropdown 1", "sideRoadsCountInputField 0");
        AssertMap(0, 2, 0);
        // The two entrances are the road's two ends, so a dot of -1 puts them facing each other
        // across the grid.
        Assert.Equal(-1, HeadingDot(Generator.StartingMainRoadWaypoints), 3);
        // Inherits the road count of one and the empty side roads from the call above; a dot of 0
        // shows the entrances are perpendicular, so the road turns.
        Generate("mainRoadSettingsDropdown 3");
        AssertMap(0, 2, 0);
        Assert.Equal(0, HeadingDot(Generator.StartingMainRoadWaypoints), 3);
        // Side roads stay on dropdown 1 from above, now with one road; its two ends with two lanes
        // each give the four side entrances, and the first and last face opposite ways.
        Generate("mainRoadSettingsDropdown 0", "sideRoadsCountInputField 1", "maxSideRoadLanesInputField 2", "minSideRoadLanesInputField 2");
        AssertMap(0, 0, 4);
        Assert.Equal(-1, HeadingDot(Generator.StartingSideRoadWaypoints), 3);
    }

    [Fact]
    public void EachAlgorithmChoiceGivesTheAlgorithmsOfItsSettings()
    {
        // Set before Generate so these traffic choices are already in place when the algorithm
        // dropdown is switched to traffic below.
        Run("mostBusyIntersectionsAlgorithmDropdown 0", "leastBusyIntersectionsAlgorithmDropdown 1", "otherTrafficIntersectionsDropdown 2");
        Generate("gridWidthInputField 3", "mainRoadSettingsDropdown 1", "horizontalMainRoadsInputField 1", "verticalMainRoadsInputField 1", "sideRoadSettingsDropdown 0",
            "algorithmSettingsDropdown 0", "mainRoadsIntersectionsDropdown 0", "mainRoadsElsewhereDropdown 1", "otherIntersectionsDropdown 2");
        // The main roads run through row 1 and column 1 of the 3 x 3 grid.
        foreach (Transform intersection in scene.IntersectionHolder)
        {
            // Names split on spaces with the coordinates after the first word, so this counts how
            // many main roads pass; an intersection at 1 1 gets 2 and expects SubTypes[0],
            // matching mainRoadsIntersectionsDropdown 0, while one on neither row nor column 1
            // expects SubTypes[2].
            int mainRoads = intersection.name.Split(' ').Skip(1).Count(coordinate => coordinate == "1");
            Assert.Equal(Intersection.SubTypes[2 - mainRoads], intersection.GetComponent<Intersection>().GetType());
        }

        // Traffic-based choice: the single busiest intersection should get the most-busy algorithm
        // and the two quietest the least-busy one.
        Run("algorithmSettingsDropdown 1", "mostBusyIntersectionsCountInputField 1", "leastBusyIntersectionsCountInputField 2", "RegenerateIntersections");
        // Grouping by the entered intersection gives one traffic value per intersection, read from
        // the first waypoint that enters it.
        Dictionary<Intersection, float> traffic = Waypoints.Where(waypoint => waypoint.EnteringIntersection != null)
            .GroupBy(waypoint => waypoint.EnteringIntersection).ToDictionary(entries => entries.Key, entries => entries.First().GeneratorIntersection.Traffic);
        ILookup<Type, float> byAlgorithm = traffic.ToLookup(entry => entry.Key.GetType(), entry => entry.Value);
        Assert.Equal(traffic.Values.Max(), Assert.Single(byAlgorithm[Intersection.SubTypes[0]]));
        Assert.Equal(2, byAlgorithm[Intersection.SubTypes[1]].Count());
        // Every intersection left to the other-traffic algorithm must be at least as busy as the
        // busiest of the two quiet ones.
        Assert.True(byAlgorithm[Intersection.SubTypes[1]].Max() <= byAlgorithm[Intersection.SubTypes[2]].Min());
        // The busiest are taken first when the counts overlap.
        Run("mostBusyIntersectionsCountInputField 5", "leastBusyIntersectionsCountInputField 5", "RegenerateIntersections");
        // On the 3 x 3 grid, 5 plus 5 exceeds the 9 intersections, and the most-busy algorithm
        // still gets all 5 it asked for.
        Assert.Equal(5, Intersections.Count(intersection => intersection.GetType() == Intersection.SubTypes[0]));

        Transform weights = Field<RectTransform>("distributionContent");
        for (int i = 0; i < weights.childCount; i++)
        {
            // Weights are typed straight into the distribution fields instead of through Run; only
            // the second is nonzero, so the distribution can pick nothing but SubTypes[1].
            weights.GetChild(i).GetComponentInChildren<TMP_InputField>().text = i == 1 ? "1" : "0";
        }
        Run("algorithmSettingsDropdown 2", "RegenerateIntersections");
        Assert.All(Intersections, intersection => Assert.Equal(Intersection.SubTypes[1], intersection.GetType()));
    }

    [Fact]
    public void SameSeedsGiveTheSameMap()
    {
        // Joins intersection names and types with every entrance position, so any change in layout
        // or algorithm choice changes the string.
        string Map(int seed)
        {
            Generate("generatorSeedInputField " + seed, "algorithmSeedInputField " + seed, "mainRoadSettingsDropdown 2", "mainRoadsCountInputField 2", "sideRoadSettingsDropdown 1", "sideRoadsCountInputField 3", "algorithmSettingsDropdown 2");
            return string.Join(";", Intersections.Select(intersection => intersection.name + intersection.GetType())
                .Concat(Generator.StartingMainRoadWaypoints.Concat(Generator.StartingSideRoadWaypoints).Select(waypoint => waypoint.transform.position.ToString())));
        }

        string first = Map(5);
        // A different seed must change the map, and repeating seed 5 must reproduce it exactly
        // even after another map was generated in between.
        Assert.NotEqual(first, Map(6));
        Assert.Equal(first, Map(5));
        // With renewal on, generating replaces the 5 left in the field by the last Map call.
        Run("regenerateSeedOnGenerationToggle true", "GenerateMap");
        Assert.NotEqual("5", Field<TMP_InputField>("generatorSeedInputField").text);
    }

    [Fact]
    public void OneWayRoadsAndEveryLaneCountGenerateWithoutAMessage()
    {
        // Runs once for every lane count from 1 to the configured maximum.
        for (int lanes = 1; lanes <= Config.GetSettings().GridSettings.MaxLanes; lanes++)
        {
            Generate("mainRoadSettingsDropdown 1", "horizontalMainRoadsInputField 1", "verticalMainRoadsInputField 1", "mainRoadLaneCountInputField " + lanes, "sideRoadSettingsDropdown 0", "sideRoadLaneCountInputField " + lanes);
            // Entrances scale with lanes per road end: with 2 lanes the 4 main and 10 side ends
            // give 8 and 20. The cross product below is zero only when the target lies on the
            // source's heading line, checked to two decimal places.
            AssertMap(12, 4 * lanes, 10 * lanes);
            // Each lane goes on in its own lane: an edge that keeps the heading runs straight along it.
            Assert.All(Waypoints.SelectMany(waypoint => waypoint.EdgesFrom).Where(edge => edge.SourceWaypoint.transform.forward == edge.TargetWaypoint.transform.forward),
                edge => Assert.Equal(0, Vector3.Cross(edge.SourceWaypoint.transform.forward, edge.TargetWaypoint.transform.position - edge.SourceWaypoint.transform.position).magnitude, 2));
            // Main roads stay on dropdown 1 from the call above; once one-way, each of the two
            // main roads has a single entrance end, giving 2 x lanes entrances and as many exits.
            Generate("mainRoadLaneCountInputField " + lanes, "oneWayMainRoadsToggle true", "sideRoadSettingsDropdown 1", "sideRoadsCountInputField 4", "oneWaySideRoadsToggle true",
                "maxSideRoadLanesInputField " + lanes, "minSideRoadLanesInputField " + lanes);
            Assert.Equal(2 * lanes, Generator.StartingMainRoadWaypoints.Count);
            Assert.Equal(2 * lanes, Generator.EndingMainRoadWaypoints.Count);
        }
    }

    [Fact]
    public void RegenerationAndAMarkerClickReconfigureTheNewAlgorithm()
    {
        // Other intersections start on algorithm 0, so switching that dropdown to 1 and
        // regenerating must change the list of types.
        Generate("mainRoadSettingsDropdown 1", "sideRoadSettingsDropdown 0", "algorithmSettingsDropdown 0", "otherIntersectionsDropdown 0");
        // Copied into a list because Intersections is rebuilt on each access and would otherwise
        // show the new state.
        List<Intersection> before = Intersections;
        Run("otherIntersectionsDropdown 1", "RegenerateIntersections");
        Assert.NotEqual(before.Select(intersection => intersection.GetType()), Intersections.Select(intersection => intersection.GetType()));
        AssertEntryWaypointsPointAtTheCurrentIntersections();

        // The object is held so its type from before the click can be compared with the first
        // intersection's type after it.
        Intersection clicked = Intersections[0];
        Run("EditIntersections true", "marker 0");
        Assert.Equal(Intersection.GetNextSubType(clicked.GetType()), Intersections[0].GetType());
        AssertEntryWaypointsPointAtTheCurrentIntersections();
    }

    private void AssertEntryWaypointsPointAtTheCurrentIntersections()
    {
        // The cast to object skips Unity's overloaded null check, which treats destroyed objects
        // as null; a waypoint still pointing at a destroyed old intersection is kept and makes the
        // comparison fail.
        var entered = Waypoints.Select(waypoint => waypoint.EnteringIntersection).Where(intersection => (object)intersection != null);
        // SetEquals ignores order and duplicates, so it checks only that each current intersection
        // is entered by some waypoint and that no waypoint enters anything else.
        Assert.True(Intersections.ToHashSet().SetEquals(entered));
    }

    [Fact]
    public void PathLeadsFromAMainEntranceStraightThroughTheIntersectionsToTheOppositeExit()
    {
        Generate("mainRoadSettingsDropdown 1", "horizontalMainRoadsInputField 1", "verticalMainRoadsInputField 1", "sideRoadSettingsDropdown 0");
        // The westmost entrance and eastmost exit are taken as the two ends of the horizontal main
        // road.
        Waypoint west = Generator.StartingMainRoadWaypoints.OrderBy(waypoint => waypoint.transform.position.x).First();
        Waypoint east = Generator.EndingMainRoadWaypoints.OrderBy(waypoint => waypoint.transform.position.x).Last();
        IReadOnlyList<Edge> path = PathFinder.FindShortestPath(west, east);
        Assert.Equal(west, path[0].SourceWaypoint);
        Assert.Equal(east, path[^1].TargetWaypoint);
        // Consecutive edges must share a waypoint, so the path is one connected chain.
        for (int i = 1; i < path.Count; i++)
        {
            Assert.Equal(path[i - 1].TargetWaypoint, path[i].SourceWaypoint);
        }
        // The horizontal road crosses each of the grid's 4 columns, so the path must enter 4
        // distinct intersections.
        Assert.Equal(4, path.Select(edge => edge.TargetWaypoint.EnteringIntersection).Where(intersection => intersection != null).Distinct().Count());
    }

    [Fact]
    public void EveryEntranceOfAManyLaneTurningRoadLeadsToAnExit()
    {
        // A vehicle spawned at an entrance with no way out makes SpawnManager draw ends forever.
        Generate("mainRoadSettingsDropdown 3", "mainRoadsCountInputField 1", "mainRoadLaneCountInputField 2", "sideRoadSettingsDropdown 1", "sideRoadsCountInputField 0");
        // A null path means no route, so each entrance needs at least one exit it can reach.
        Assert.All(Generator.StartingMainRoadWaypoints, start => Assert.Contains(Generator.EndingMainRoadWaypoints, end => PathFinder.FindShortestPath(start, end) != null));
    }
}
