/*
 * Builds the road network from the generator settings. A GeneratorCity grid receives main and side
 * roads, and each grid point with any lanes becomes a GeneratorStandardIntersection place whose
 * arms are joined by edges to neighbouring places. Arms with lanes that point off the grid end in
 * a GeneratorSimplePass whose waypoints become the start and end points for spawning. Places with
 * collisions get an intersection object with a hidden marker; then a PathFinder is built over the
 * start and end waypoints, and each intersection gets an Intersection component chosen by design,
 * by traffic or at random. The intersections list, the city and the four waypoint lists are reused
 * by RegenerateIntersectionAlgorithms, EditIntersections and the traffic estimate until the next
 * Generate clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Turns a GeneratorCity grid into places, waypoints, edges and intersections. Grid x is world x
/// and grid y is world z, so GeneratorCity's direction d is arm d of every place.
/// </summary>
public class MapGenerator : MonoBehaviour, IMapGenerator
{
    /// <summary>
    /// Static initializer: read from the config once, when the class is first used.
    /// </summary>
    public static float roadWidth = Config.GetSettings().RoadSettings.RoadWidth;

    /// <summary>
    /// Arms per place and grid directions in one; indices 0 to 3 follow StepX and StepY.
    /// </summary>
    private const int Directions = 4;
    /// <summary>
    /// The grid step of GeneratorCity's direction d: 0 is +y, 1 is +x, 2 is -y, 3 is -x.
    /// </summary>
    private static readonly int[] StepX = { 0, 1, 0, -1 };
    private static readonly int[] StepY = { 1, 0, -1, 0 };

    [SerializeField] private float spaceBetweenOppositeRoads = 1f;
    [SerializeField] private float spaceBetweenRoads = 0.5f;
    /// <summary>
    /// Length of the plain road between the leave waypoints of one place and the entry waypoints
    /// of the next one when both have the most lanes.
    /// </summary>
    [SerializeField] private float minRoadLength = 10f;

    /// <summary>
    /// Assigned in the scene; Clear and CreateWaypoint walk these holders and parent objects into
    /// them.
    /// </summary>
    [SerializeField] private Transform intersectionHolder;
    [SerializeField] private Transform waypointHolder;
    [SerializeField] private GameObject intersectionMarkerPrefab;

    public float SpaceBetweenOppositeRoads => spaceBetweenOppositeRoads;
    public float SpaceBetweenRoads => spaceBetweenRoads;
    /// <summary>
    /// The stretch before an intersection on which its leaving limits count vehicles.
    /// </summary>
    public float IntersectionEntryWaypointDistance => Config.GetSettings().RoadSettings.DistanceBeforeIntersection;

    /// <summary>
    /// An intersection of the current map with the grid point and generator place it came from.
    /// </summary>
    private class GeneratedIntersection
    {
        /// <summary>
        /// Grid coordinates, read by ChooseAlgorithms to look up the city design of the point.
        /// </summary>
        public int X;
        public int Y;
        public GeneratorStandardIntersection Place;
        public GameObject GameObject;
        public GameObject Marker;
    }

    /// <summary>
    /// Holds only places with collisions, in x-then-y order; index i here matches index i of
    /// ChooseAlgorithms' result.
    /// </summary>
    private readonly List<GeneratedIntersection> intersections = new List<GeneratedIntersection>();
    private readonly List<Waypoint> startingMainRoadWaypoints = new List<Waypoint>();
    private readonly List<Waypoint> endingMainRoadWaypoints = new List<Waypoint>();
    private readonly List<Waypoint> startingSideRoadWaypoints = new List<Waypoint>();
    private readonly List<Waypoint> endingSideRoadWaypoints = new List<Waypoint>();
    /// <summary>
    /// Kept after Generate so ByCityDesign choices also work on regeneration; pathFinder is kept
    /// for the traffic estimate.
    /// </summary>
    private GeneratorCity city;
    private IPathFinder pathFinder;

    public IReadOnlyList<Waypoint> StartingMainRoadWaypoints => startingMainRoadWaypoints;
    public IReadOnlyList<Waypoint> EndingMainRoadWaypoints => endingMainRoadWaypoints;
    public IReadOnlyList<Waypoint> StartingSideRoadWaypoints => startingSideRoadWaypoints;
    public IReadOnlyList<Waypoint> EndingSideRoadWaypoints => endingSideRoadWaypoints;

    public Waypoint CreateWaypoint(Vector3 position, Vector3 direction)
    {
        // PathFinder sizes its queue by the child count of the waypoints' parent, so every
        // waypoint goes under the same holder.
        Transform waypointTransform = new GameObject("Waypoint").transform;
        waypointTransform.parent = waypointHolder;
        waypointTransform.position = position;
        waypointTransform.forward = direction;
        return waypointTransform.gameObject.AddComponent<Waypoint>();
    }

    public Edge CreateEdge(Waypoint from, Waypoint to)
    {
        return new Edge(from, to);
    }

    public void Generate(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput, out IPathFinder pathFinder)
    {
        Clear();
        Intersection.ResetRandom();

        city = new GeneratorCity(generatorInput.GetGridWidth(), generatorInput.GetGridHeight());
        // One generator, seeded once, serves the random main roads and then the random side roads,
        // so equal settings give equal maps, and the main roads type changes which draws the side
        // roads get.
        var random = new System.Random(generatorInput.GetGeneratorSeed());
        int mainLanes = generatorInput.GetMainRoadLaneCount();
        bool mainOneWay = generatorInput.AreMainRoadsOneWay();
        switch (generatorInput.GetMainRoadsType())
        {
            case IGeneratorInput.MainRoadsType.Standard:
                city.AddMainRoads(mainLanes, mainOneWay, generatorInput.GetHorizontalMainRoads(), generatorInput.GetVerticalMainRoads());
                break;
            case IGeneratorInput.MainRoadsType.Random:
                city.AddRandomMainRoads(mainLanes, mainOneWay, generatorInput.GetMainRoadsCount(), random);
                break;
            case IGeneratorInput.MainRoadsType.Turning:
                city.AddTurningMainRoads(mainLanes, mainOneWay, generatorInput.GetMainRoadsCount());
                break;
        }
        switch (generatorInput.GetSideRoadsType())
        {
            case IGeneratorInput.SideRoadsType.FillGrid:
                city.FillGrid(generatorInput.GetSideRoadLaneCount());
                break;
            case IGeneratorInput.SideRoadsType.Random:
                city.AddRandomSideRoads(generatorInput.GetSideRoadsCount(), generatorInput.GetMinSideRoadLanes(), generatorInput.GetMaxSideRoadLanes(), generatorInput.AreSideRoadsOneWay(), random);
                break;
        }

        // Far enough apart for the widest places, with a plain road between them.
        float cellSize = 2 * GetReach(Config.GetSettings().GridSettings.MaxLanes) + minRoadLength;

        // Two neighbours each reach r = GetReach(MaxLanes) toward each other from centres one cell
        // apart, so the default minRoadLength of 10 is left as plain road between them.
        var places = new GeneratorStandardIntersection[city.Columns, city.Rows];
        // Lane counts only go down, to the lower of two non-negative counts, so this loop ends
        // once a full pass changes nothing; each turn rebuilds every place from the current
        // counts.
        while (true)
        {
            for (int x = 0; x < city.Columns; x++)
            {
                for (int y = 0; y < city.Rows; y++)
                {
                    // Cleared each turn, since a point may lose all its lanes in matching.
                    places[x, y] = null;
                    if (city.GetIncomingLanes(x, y).Any(lanes => lanes > 0) || city.GetOutgoingLanes(x, y).Any(lanes => lanes > 0))
                    {
                        // A place sits at its grid point times cellSize, so point 2 3 with a cell
                        // of 30 is at (60, 0, 90), with Vector3.forward as its facing.
                        places[x, y] = new GeneratorStandardIntersection(this, new Vector3(x * cellSize, 0, y * cellSize), Vector3.forward, Directions, city.GetIncomingLanes(x, y), city.GetOutgoingLanes(x, y));
                    }
                }
            }
            if (!MatchFacingLaneCounts())
            {
                break;
            }
            // A place trimmed lanes that its neighbour still had, which would end nowhere, so the
            // places are laid again from the matched counts.
            foreach (Transform waypoint in waypointHolder)
            {
                Destroy(waypoint.gameObject);
            }
        }

        for (int x = 0; x < city.Columns; x++)
        {
            for (int y = 0; y < city.Rows; y++)
            {
                GeneratorStandardIntersection place = places[x, y];
                if (place == null)
                {
                    continue;
                }
                // The place left its trimmed lane counts in the city's arrays.
                int[] incomingLanes = city.GetIncomingLanes(x, y);
                int[] outgoingLanes = city.GetOutgoingLanes(x, y);
                for (int direction = 0; direction < Directions; direction++)
                {
                    Vector3 outward = GetDirection(direction);
                    int nextX = x + StepX[direction];
                    int nextY = y + StepY[direction];
                    // Each place joins only its own outgoing lanes toward a neighbour; the
                    // neighbour's own visit joins the opposite way, so each edge is made once.
                    if (nextX >= 0 && nextX < city.Columns && nextY >= 0 && nextY < city.Rows)
                    {
                        if (places[nextX, nextY] != null)
                        {
                            Connect(place, places[nextX, nextY], outward);
                        }
                    }
                    else if (incomingLanes[direction] > 0 || outgoingLanes[direction] > 0)
                    {
                        // An arm with lanes pointing off the grid ends in a map entrance: a pass
                        // placed MapEntranceLength beyond the place's reach, where the reach uses
                        // the place's largest lane count over all arms.
                        float reach = GetReach(Mathf.Max(Mathf.Max(incomingLanes), Mathf.Max(outgoingLanes)));
                        // Compared with the place's constructor the counts go in swapped and the
                        // pass faces -outward, so what leaves the place enters the pass.
                        var pass = new GeneratorSimplePass(this, place.Center + outward * (reach + Config.GetSettings().RoadSettings.MapEntranceLength), -outward, outgoingLanes[direction], incomingLanes[direction]);
                        // Two joins: place to pass for leaving traffic, and pass to place for
                        // entering traffic.
                        Connect(place, pass, outward);
                        Connect(pass, place, -outward);
                        // The off-grid coordinates decide whether the entrance belongs to a main
                        // road; its leaving waypoints become spawn starts and its entering ones
                        // spawn ends.
                        bool mainRoad = city.IsMainRoad(nextX, nextY);
                        (mainRoad ? startingMainRoadWaypoints : startingSideRoadWaypoints).AddRange(pass.GetOutgoingWaypoints(-outward));
                        (mainRoad ? endingMainRoadWaypoints : endingSideRoadWaypoints).AddRange(pass.GetIncomingWaypoints(-outward));
                    }
                }

                // Places without collisions keep their waypoints and edges but get no intersection
                // object, marker or Intersection component.
                if (place.HasCollisions())
                {
                    var intersectionGameObject = new GameObject("Intersection " + x + " " + y);
                    intersectionGameObject.transform.parent = intersectionHolder;
                    intersectionGameObject.transform.position = place.Center;
                    GameObject marker = Instantiate(intersectionMarkerPrefab, intersectionGameObject.transform);
                    marker.SetActive(false);
                    var markerScript = marker.GetComponent<IntersectionMarker>();
                    markerScript.GeneratorIntersection = place;
                    // The marker gets icons through GetAlgorithmTexture, the same lookup
                    // SetAlgorithm uses.
                    markerScript.TextureGetter = GetAlgorithmTexture;
                    intersections.Add(new GeneratedIntersection { X = x, Y = y, Place = place, GameObject = intersectionGameObject, Marker = marker });
                }
            }
        }

        // Built after every edge is made, over all spawn starts and ends, with main roads first.
        pathFinder = new PathFinder(startingMainRoadWaypoints.Concat(startingSideRoadWaypoints).ToList(), endingMainRoadWaypoints.Concat(endingSideRoadWaypoints).ToList());
        // The out parameter shadows the field, so both are set.
        this.pathFinder = pathFinder;

        // Choices need the finished intersections list and, for ByTraffic, the path finder above.
        int[] algorithms = ChooseAlgorithms(generatorInput, spawnDistributionInput);
        for (int i = 0; i < intersections.Count; i++)
        {
            SetAlgorithm(intersections[i], Intersection.SubTypes[algorithms[i]]);
        }
    }

    /// <summary>
    /// Keeps the map, city and intersections list; only the Intersection components change.
    /// </summary>
    public void RegenerateIntersectionAlgorithms(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput)
    {
        Intersection.ResetRandom();
        int[] algorithms = ChooseAlgorithms(generatorInput, spawnDistributionInput);
        for (int i = 0; i < intersections.Count; i++)
        {
            // The old component stays readable until the end of the frame.
            Destroy(intersections[i].GameObject.GetComponent<Intersection>());
            SetAlgorithm(intersections[i], Intersection.SubTypes[algorithms[i]]);
        }
    }

    public void EditIntersections(bool enabled)
    {
        foreach (GeneratedIntersection intersection in intersections)
        {
            intersection.Marker.SetActive(enabled);
        }
    }

    private void Clear()
    {
        // Destroy takes effect at the end of the frame, so the holders can be walked meanwhile.
        foreach (Transform intersection in intersectionHolder)
        {
            Destroy(intersection.gameObject);
        }
        foreach (Transform waypoint in waypointHolder)
        {
            Destroy(waypoint.gameObject);
        }
        // The lists are cleared at once, unlike the objects.
        intersections.Clear();
        startingMainRoadWaypoints.Clear();
        endingMainRoadWaypoints.Clear();
        startingSideRoadWaypoints.Clear();
        endingSideRoadWaypoints.Clear();
    }

    /// <summary>
    /// Lowers the lane counts of each pair of facing arms of neighbouring cross points to the lower
    /// of the two; tells whether any count changed.
    /// </summary>
    private bool MatchFacingLaneCounts()
    {
        bool changed = false;
        for (int x = 0; x < city.Columns; x++)
        {
            for (int y = 0; y < city.Rows; y++)
            {
                // Directions 0 and 1 visit each pair of neighbours once; their facing arms are 2 and 3.
                for (int direction = 0; direction < 2; direction++)
                {
                    int nextX = x + StepX[direction];
                    int nextY = y + StepY[direction];
                    // Directions 0 and 1 step only up in y or x, so only the upper bounds need
                    // checking.
                    if (nextX < city.Columns && nextY < city.Rows)
                    {
                        // For example, 3 lanes leaving (x, y) along +y and 2 entering (x, y + 1)
                        // from arm 2 both become 2 and a change is reported; the next line does
                        // the same for the other direction of traffic.
                        changed |= MatchLaneCounts(city.GetOutgoingLanes(x, y), direction, city.GetIncomingLanes(nextX, nextY), direction + 2);
                        changed |= MatchLaneCounts(city.GetIncomingLanes(x, y), direction, city.GetOutgoingLanes(nextX, nextY), direction + 2);
                    }
                }
            }
        }
        return changed;
    }

    private static bool MatchLaneCounts(int[] laneCounts, int index, int[] otherLaneCounts, int otherIndex)
    {
        // Writes both arrays in place, so the caller's arrays carry the matched counts.
        int lanes = Mathf.Min(laneCounts[index], otherLaneCounts[otherIndex]);
        bool changed = laneCounts[index] != lanes || otherLaneCounts[otherIndex] != lanes;
        laneCounts[index] = lanes;
        otherLaneCounts[otherIndex] = lanes;
        return changed;
    }

    /// <summary>
    /// Distance from a place's center to its entry and leave waypoints.
    /// </summary>
    private float GetReach(int lanes)
    {
        return GeneratorStandardIntersection.GetWaypointDistanceFromCenter(lanes) + IntersectionEntryWaypointDistance;
    }

    private static Vector3 GetDirection(int direction)
    {
        // Rotating +z by d times 90 degrees about y gives +x for 1, -z for 2 and -x for 3, the
        // same steps as StepX and StepY with grid y as world z.
        return Quaternion.Euler(0, direction * 90f, 0) * Vector3.forward;
    }

    /// <summary>
    /// Joins the lanes that lead from place a toward place b, which lies in the given direction.
    /// </summary>
    private void Connect(GeneratorPlace a, GeneratorPlace b, Vector3 direction)
    {
        Waypoint[] from = a.GetOutgoingWaypoints(direction);
        Waypoint[] to = b.GetIncomingWaypoints(-direction);
        // Lanes pair by index and the surplus on the longer side stays unjoined: 3 leaving and 2
        // entering waypoints join pairs 0 and 1 only.
        for (int i = 0; i < from.Length && i < to.Length; i++)
        {
            CreateEdge(from[i], to[i]);
        }
    }

    private Texture GetAlgorithmTexture(string algorithmName)
    {
        // Resources.Load gives null when no texture of that name is in a Resources folder.
        return Resources.Load<Texture>(algorithmName);
    }

    private void SetAlgorithm(GeneratedIntersection generatedIntersection, Type algorithm)
    {
        // Every type in Intersection.SubTypes must derive from Intersection or this cast fails.
        var intersection = (Intersection)generatedIntersection.GameObject.AddComponent(algorithm);
        generatedIntersection.Place.ConfigureIntersection(intersection);
        // The marker's icon is the texture named after the algorithm's type.
        generatedIntersection.Marker.GetComponentInChildren<RawImage>().texture = GetAlgorithmTexture(algorithm.Name);
    }

    /// <summary>
    /// Gives an index into Intersection.SubTypes for each intersection, in the order of the list.
    /// </summary>
    private int[] ChooseAlgorithms(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput)
    {
        // Entries start at 0, so a choice type with no case leaves every intersection with
        // SubTypes[0].
        int[] algorithms = new int[intersections.Count];
        switch (generatorInput.GetAlgorithmChoiceType())
        {
            case IGeneratorInput.AlgorithmChoiceType.ByCityDesign:
                for (int i = 0; i < intersections.Count; i++)
                {
                    algorithms[i] = city.GetCrossPointDesign(intersections[i].X, intersections[i].Y) switch
                    {
                        GeneratorCity.CrossPointDesign.MainRoadsIntersection => generatorInput.GetMainRoadsIntersectionsAlgorithmIndex(),
                        GeneratorCity.CrossPointDesign.MainRoads => generatorInput.GetMainRoadsElsewhereAlgorithmIndex(),
                        _ => generatorInput.GetOtherIntersectionsAlgorithmIndex()
                    };
                }
                break;

            case IGeneratorInput.AlgorithmChoiceType.ByTraffic:
                ComputeTraffic(spawnDistributionInput);
                int mostBusyCount = generatorInput.GetMostBusyIntersectionsCount();
                int leastBusyCount = generatorInput.GetLeastBusyIntersectionsCount();
                // The busiest come first; the least busy are taken from the end of what is left.
                List<int> byTraffic = Enumerable.Range(0, intersections.Count).OrderByDescending(i => intersections[i].Place.Traffic).ToList();
                // OrderByDescending is stable, so equal traffic keeps list order.
                for (int rank = 0; rank < byTraffic.Count; rank++)
                {
                    int i = byTraffic[rank];
                    // With 10 intersections, 3 busiest and 4 least busy: ranks 0 to 2 get the
                    // busiest algorithm, ranks from max(3, 6) = 6 on get the least busy one, and
                    // ranks 3 to 5 get the other; when the counts overlap, the busiest take
                    // precedence.
                    if (rank < mostBusyCount)
                    {
                        algorithms[i] = generatorInput.GetMostBusyIntersectionsAlgorithmIndex();
                    }
                    else if (rank >= Mathf.Max(mostBusyCount, byTraffic.Count - leastBusyCount))
                    {
                        algorithms[i] = generatorInput.GetLeastBusyIntersectionsAlgorithmIndex();
                    }
                    else
                    {
                        algorithms[i] = generatorInput.GetOtherTrafficIntersectionsAlgorithmIndex();
                    }
                }
                break;

            case IGeneratorInput.AlgorithmChoiceType.Random:
                // Seeded on its own, so the same algorithm seed repeats the choices on the same
                // map whatever the generator seed drew.
                var random = new System.Random(generatorInput.GetAlgorithmSeed());
                IReadOnlyList<float> weights = generatorInput.GetAlgorithmProbabilityDistribution();
                float total = weights.Sum();
                for (int i = 0; i < intersections.Count; i++)
                {
                    double drawn = random.NextDouble() * total;
                    // For example, with weights 1, 2, 1 and drawn 2.5: 2.5 is at least 1, leaving
                    // 1.5 and algorithm 1; 1.5 is less than 2, so algorithm 1 is chosen. All-zero
                    // weights pick the last algorithm, and no weights give 0.
                    int algorithm = 0;
                    // Walks the cumulative weights; the last algorithm takes what rounding leaves.
                    while (algorithm < weights.Count - 1 && drawn >= weights[algorithm])
                    {
                        drawn -= weights[algorithm];
                        algorithm++;
                    }
                    algorithms[i] = algorithm;
                }
                break;
        }
        return algorithms;
    }

    /// <summary>
    /// Sets each place's Traffic to the share of spawns whose path passes its stop waypoints, with
    /// the chances that SpawnManager draws each start and end with.
    /// </summary>
    private void ComputeTraffic(ISpawnDistributionInput spawnDistributionInput)
    {
        foreach (GeneratedIntersection intersection in intersections)
        {
            // Reset first, since every path adds to it.
            intersection.Place.Traffic = 0;
        }

        (float mainRoadSpawnProbability, float mainToMainSpawnProbability, float sideToMainSpawnProbability) = SpawnManager.GetSpawnProbabilities(
            spawnDistributionInput, startingMainRoadWaypoints, endingMainRoadWaypoints, startingSideRoadWaypoints, endingSideRoadWaypoints);

        // Main road starts share the main road chance, and side road starts share the rest.
        AddTraffic(startingMainRoadWaypoints, mainRoadSpawnProbability, mainToMainSpawnProbability);
        AddTraffic(startingSideRoadWaypoints, 1 - mainRoadSpawnProbability, sideToMainSpawnProbability);
    }

    private void AddTraffic(List<Waypoint> startingWaypoints, float startProbability, float toMainProbability)
    {
        foreach (Waypoint start in startingWaypoints)
        {
            // Every start is equally likely; an empty list runs no loop, so the division never
            // sees zero.
            AddTraffic(start, startProbability / startingWaypoints.Count, endingMainRoadWaypoints, toMainProbability);
            AddTraffic(start, startProbability / startingWaypoints.Count, endingSideRoadWaypoints, 1 - toMainProbability);
        }
    }

    private void AddTraffic(Waypoint start, float startShare, List<Waypoint> endingWaypoints, float endProbability)
    {
        foreach (Waypoint end in endingWaypoints)
        {
            // Unreachable ends are skipped, so their share is dropped rather than spread over
            // others.
            IReadOnlyList<Edge> path = pathFinder.FindShortestPath(start, end);
            if (path == null)
            {
                continue;
            }
            // For example, a main chance of 0.6 over 2 starts and a to-main chance of 0.5 over 4
            // ends give each path 0.6 / 2 × 0.5 / 4 = 0.0375.
            float share = startShare * endProbability / endingWaypoints.Count;
            // Distinct counts a place once per path even when several of its edges lie on it;
            // waypoints with no place are left out.
            foreach (GeneratorStandardIntersection place in path.Select(edge => edge.TargetWaypoint.GeneratorIntersection).Where(place => place != null).Distinct())
            {
                place.Traffic += share;
            }
        }
    }
}
