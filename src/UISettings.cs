/*
 * Holds six immutable groups of settings under one UISettings root and reads or writes the whole
 * tree as a JSON file with Newtonsoft.Json. Each class takes every value through a constructor
 * marked JsonConstructor and exposes only get-only properties, so building an instance, by hand or
 * from JSON, is the only way to set a value. SaveToFile writes the public properties as indented
 * JSON. LoadFromFile reads a file's full text and rebuilds the tree through those constructors,
 * matching JSON property names to parameter names. Keeping parameter names equal to property names
 * is what lets a saved file load back.
 */
using Newtonsoft.Json;
using System.IO;

public class AlgorithmSettings
{
	/// <summary>
	/// Newtonsoft fills each parameter from the JSON property with the same name, ignoring case; a
	/// property missing from the file arrives as its type's default, so 0, false or null.
	/// </summary>
	[JsonConstructor]
	public AlgorithmSettings(
		int SelectedTypeIndex,
		int MainRoadsIntersectionsAlgorithmIndex,
		int MainRoadsElsewhereAlgorithmIndex,
		int OtherIntersectionsAlgorithmIndex,
		int FirstMostBusyIntersectionsCount,
		int FirstMostBusyIntersectionsAlgorithmIndex,
		int LastLeastBusyIntersectionsCount,
		int LastLeastBusyIntersectionsAlgorithmIndex,
		int OtherTrafficIntersectionsAlgorithmIndex,
		System.Collections.Generic.List<float> AlgorithmProbabilities,
		int GeneratorSeed,
		bool RegenerateOnGeneration)
	{
		this.SelectedTypeIndex = SelectedTypeIndex;
		this.MainRoadsIntersectionsAlgorithmIndex = MainRoadsIntersectionsAlgorithmIndex;
		this.MainRoadsElsewhereAlgorithmIndex = MainRoadsElsewhereAlgorithmIndex;
		this.OtherIntersectionsAlgorithmIndex = OtherIntersectionsAlgorithmIndex;
		this.FirstMostBusyIntersectionsCount = FirstMostBusyIntersectionsCount;
		this.FirstMostBusyIntersectionsAlgorithmIndex = FirstMostBusyIntersectionsAlgorithmIndex;
		this.LastLeastBusyIntersectionsCount = LastLeastBusyIntersectionsCount;
		this.LastLeastBusyIntersectionsAlgorithmIndex = LastLeastBusyIntersectionsAlgorithmIndex;
		this.OtherTrafficIntersectionsAlgorithmIndex = OtherTrafficIntersectionsAlgorithmIndex;
		// The incoming list reference is stored without copying, so code still holding that List
		// can change the contents seen through this object.
		this.AlgorithmProbabilities = AlgorithmProbabilities;
		this.GeneratorSeed = GeneratorSeed;
		this.RegenerateOnGeneration = RegenerateOnGeneration;
	}

	public int SelectedTypeIndex { get; }
	public int MainRoadsIntersectionsAlgorithmIndex { get; }
	public int MainRoadsElsewhereAlgorithmIndex { get; }
	public int OtherIntersectionsAlgorithmIndex { get; }
	public int FirstMostBusyIntersectionsCount { get; }
	public int FirstMostBusyIntersectionsAlgorithmIndex { get; }
	public int LastLeastBusyIntersectionsCount { get; }
	public int LastLeastBusyIntersectionsAlgorithmIndex { get; }
	public int OtherTrafficIntersectionsAlgorithmIndex { get; }
	/// <summary>
	/// Exposed read-only, but it is the same list object passed to the constructor; it serializes
	/// as a JSON array and deserializes into the List&lt;float&gt; parameter.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<float> AlgorithmProbabilities { get; }
	/// <summary>
	/// GridSettings and VehicleUISettings each carry their own GeneratorSeed and
	/// RegenerateOnGeneration as well, and the three groups are stored independently.
	/// </summary>
	public int GeneratorSeed { get; }
	public bool RegenerateOnGeneration { get; }
}

public class GridSettings
{
	/// <summary>
	/// Width, height and seed are stored as given, with no range check here, so zero or negative
	/// sizes pass through unchanged.
	/// </summary>
	[JsonConstructor]
	public GridSettings(
		int GridWidth,
		int GridHeight,
		int GeneratorSeed,
		bool RegenerateOnGeneration)
	{
		this.GridWidth = GridWidth;
		this.GridHeight = GridHeight;
		this.GeneratorSeed = GeneratorSeed;
		this.RegenerateOnGeneration = RegenerateOnGeneration;
	}

	public int GridWidth { get; }
	public int GridHeight { get; }
	public int GeneratorSeed { get; }
	public bool RegenerateOnGeneration { get; }
}

public class MainRoadSettings
{
	/// <summary>
	/// Stores RoadsCount, HorizontalRoads and VerticalRoads separately; nothing here keeps them
	/// consistent with each other.
	/// </summary>
	[JsonConstructor]
	public MainRoadSettings(
		int SelectedTypeIndex,
		int LaneCount,
		bool OneWayRoads,
		int RoadsCount,
		int HorizontalRoads,
		int VerticalRoads)
	{
		this.SelectedTypeIndex = SelectedTypeIndex;
		this.LaneCount = LaneCount;
		this.OneWayRoads = OneWayRoads;
		this.RoadsCount = RoadsCount;
		this.HorizontalRoads = HorizontalRoads;
		this.VerticalRoads = VerticalRoads;
	}

	public int SelectedTypeIndex { get; }
	public int LaneCount { get; }
	public bool OneWayRoads { get; }
	public int RoadsCount { get; }
	public int HorizontalRoads { get; }
	public int VerticalRoads { get; }
}

public class SideRoadSettings
{
	/// <summary>
	/// Nothing here checks that MinSideRoadLanes is at most MaxSideRoadLanes; any such ordering
	/// must hold in the values supplied.
	/// </summary>
	[JsonConstructor]
	public SideRoadSettings(
		int SelectedTypeIndex,
		int LaneCount,
		int RoadsCount,
		int MinSideRoadLanes,
		int MaxSideRoadLanes,
		bool OneWayRoads)
	{
		this.SelectedTypeIndex = SelectedTypeIndex;
		this.LaneCount = LaneCount;
		this.RoadsCount = RoadsCount;
		this.MinSideRoadLanes = MinSideRoadLanes;
		this.MaxSideRoadLanes = MaxSideRoadLanes;
		this.OneWayRoads = OneWayRoads;
	}

	public int SelectedTypeIndex { get; }
	public int LaneCount { get; }
	public int RoadsCount { get; }
	public int MinSideRoadLanes { get; }
	public int MaxSideRoadLanes { get; }
	public bool OneWayRoads { get; }
}

public class SpawnDistributionSettings
{
	/// <summary>
	/// The six spawn values are stored exactly as given; they are not normalized and need not sum
	/// to any total here.
	/// </summary>
	[JsonConstructor]
	public SpawnDistributionSettings(
		float MainRoadSpawns,
		float MainToMainSpawns,
		float MainToSideSpawns,
		float SideRoadSpawns,
		float SideToMainSpawns,
		float SideToSideSpawns)
	{
		this.MainRoadSpawns = MainRoadSpawns;
		this.MainToMainSpawns = MainToMainSpawns;
		this.MainToSideSpawns = MainToSideSpawns;
		this.SideRoadSpawns = SideRoadSpawns;
		this.SideToMainSpawns = SideToMainSpawns;
		this.SideToSideSpawns = SideToSideSpawns;
	}

	public float MainRoadSpawns { get; }
	public float MainToMainSpawns { get; }
	public float MainToSideSpawns { get; }
	public float SideRoadSpawns { get; }
	public float SideToMainSpawns { get; }
	public float SideToSideSpawns { get; }
}

public class VehicleUISettings
{
	[JsonConstructor]
	public VehicleUISettings(
		int VehiclesToSimulate,
		float TimeScale,
		float TotalTime,
		int GeneratorSeed,
		bool RegenerateOnGeneration)
	{
		this.VehiclesToSimulate = VehiclesToSimulate;
		this.TimeScale = TimeScale;
		this.TotalTime = TotalTime;
		this.GeneratorSeed = GeneratorSeed;
		this.RegenerateOnGeneration = RegenerateOnGeneration;
	}

	public int VehiclesToSimulate { get; }
	public float TimeScale { get; }
	public float TotalTime { get; }
	public int GeneratorSeed { get; }
	public bool RegenerateOnGeneration { get; }
}

public class UISettings
{
	/// <summary>
	/// A group absent from the JSON reaches this constructor as null, so readers of these
	/// properties may see null after LoadFromFile.
	/// </summary>
	[JsonConstructor]
	public UISettings(
		GridSettings GridSettings,
		MainRoadSettings MainRoadSettings,
		SideRoadSettings SideRoadSettings,
		AlgorithmSettings AlgorithmSettings,
		SpawnDistributionSettings SpawnDistributionSettings,
		VehicleUISettings VehicleUISettings)
	{
		this.GridSettings = GridSettings;
		this.MainRoadSettings = MainRoadSettings;
		this.SideRoadSettings = SideRoadSettings;
		this.AlgorithmSettings = AlgorithmSettings;
		this.SpawnDistributionSettings = SpawnDistributionSettings;
		this.VehicleUISettings = VehicleUISettings;
	}

	public GridSettings GridSettings { get; }
	public MainRoadSettings MainRoadSettings { get; }
	public SideRoadSettings SideRoadSettings { get; }
	public AlgorithmSettings AlgorithmSettings { get; }
	public SpawnDistributionSettings SpawnDistributionSettings { get; }
	public VehicleUISettings VehicleUISettings { get; }

    public static UISettings LoadFromFile(string path)
    {
		// Errors from reading the file, such as a missing path, propagate to the caller, as do
		// JSON parse errors; a file containing the JSON literal null returns null.
		return JsonConvert.DeserializeObject<UISettings>(File.ReadAllText(path));
	}

	public void SaveToFile(string path)
    {
		// Property names are written exactly as declared, which matches the constructor
		// parameters, so the output loads back through LoadFromFile.
		string json = JsonConvert.SerializeObject(this, Formatting.Indented);
		// WriteAllText replaces any existing file at the path with the new text.
		File.WriteAllText(path, json);
	}
}
