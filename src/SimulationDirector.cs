/*
 * Drives one simulation run from map generation to saved results. Start copies the serialized
 * components into their interface fields, so the other methods work only after Start has run.
 * GenerateMap also produces the path finder that RunSimulation hands to spawning, so a map must be
 * generated before a run. RunSimulation sets an end time in scaled game time; once FixedUpdate
 * reaches it, it stops spawning, gathers per-intersection data, writes the results and settings,
 * and resets everything.
 */
using UnityEngine;

public class SimulationDirector : MonoBehaviour
{
    [SerializeField]
    private SpawnManager spawnManagerField;
    private ISpawnManager spawnManager;

    [SerializeField]
    private MapGenerator mapGeneratorField;
    private IMapGenerator mapGenerator;

    [SerializeField]
    private Transform intersectionHolder;

    [SerializeField]
    private UIManager uIManager;

    private IPathFinder pathFinder;

    /// <summary>
    /// Infinity keeps FixedUpdate from finishing a run while none is active.
    /// </summary>
    private float endTime = float.PositiveInfinity;

    private StatisticsCollector statisticsCollector;

    private UISettings settings;

    private void Start()
    {
        spawnManager = spawnManagerField;
        mapGenerator = mapGeneratorField;
    }

    public void GenerateMap(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput)
    {
        mapGenerator.Generate(generatorInput, spawnDistributionInput, out pathFinder);
    }

    public void RegenerateIntersections(IGeneratorInput generatorInput, ISpawnDistributionInput spawnDistributionInput)
    {
        mapGenerator.RegenerateIntersectionAlgorithms(generatorInput, spawnDistributionInput);
    }

    public void EditIntersections(bool enabled)
    {
        mapGenerator.EditIntersections(enabled);
    }

    public void RunSimulation(ISpawnDistributionInput spawnDistributionInput, ITimeInput timeInput, IVehicleInput vehicleInput, UISettings settings)
    {
        // A fresh collector for each run, so its time origin and lists start at this moment.
        statisticsCollector = new StatisticsCollector();
        this.settings = settings;

        foreach (Transform intersection in intersectionHolder)
        {
            intersection.GetComponent<Intersection>().StartRunning();
        }

        spawnManager.InitializeSpawning(mapGenerator.StartingMainRoadWaypoints, mapGenerator.EndingMainRoadWaypoints,
                                        mapGenerator.StartingSideRoadWaypoints, mapGenerator.EndingSideRoadWaypoints,
                                        pathFinder, spawnDistributionInput, vehicleInput, statisticsCollector);

        // Time.time is scaled game time, so the total is in simulated seconds: 600 s at a time
        // scale of 10 ends after about 60 real seconds.
        endTime = Time.time + timeInput.GetTotalTime();

        Time.timeScale = timeInput.GetTimeScale();
    }

    public void ResetSimulation()
    {
        endTime = float.PositiveInfinity;

        spawnManager.ResetVehicles();

        foreach (Transform intersection in intersectionHolder)
        {
            intersection.GetComponent<Intersection>().ResetState();
        }
    }

    private void FixedUpdate()
    {
        if (Time.time >= endTime)
        {
            // Spawning stops before the data is read so no new vehicles are added during
            // collection.
            spawnManager.Stop();
            
            foreach (Transform intersection in intersectionHolder)
            {
                var intersectionScript = intersection.GetComponent<Intersection>();
                // Intersection data has to be read before ResetSimulation, which resets every
                // intersection's state.
                statisticsCollector.AddIntersectionData(intersectionScript.GetIntersectionData());
            }

            var outputSaver = new OutputSaver();
            outputSaver.WriteResults(statisticsCollector, uIManager.GetOutputFolderName());
            // Settings go to the resolved output folder, which may be the timestamped fallback
            // instead of the requested name.
            settings.SaveToFile(outputSaver.FolderName + @"/UISettings.json");

            // Resetting sets endTime back to infinity, so this block runs only once per run.
            ResetSimulation();
            uIManager.OnSimulationFinished();
        }
    }
}
