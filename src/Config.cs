/*
 * Loads the simulation's tuning values once from AIMCityConfig.json in the streaming assets folder
 * and exposes them as one shared, read-only object tree. Each nested settings class is an
 * immutable group of values built by Newtonsoft through its constructor, and ConfigSettings is the
 * root object of the file, holding one group per section. The file is read the first time Config
 * is touched, and every later GetSettings call returns that same instance.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Object = System.Object;

public static class Config
{
    public class GridSettings
    {
        /// <summary>
        /// Newtonsoft matches JSON property names to these constructor parameter names without
        /// regard to case, so names in the file must match them. A property absent from the file is
        /// passed as the parameter type's default, which is 0 for these ints.
        /// </summary>
        [JsonConstructor]
        public GridSettings(int MaxRowsColumns, int MaxLanes)
        {
            this.MaxRowsColumns = MaxRowsColumns;
            this.MaxLanes = MaxLanes;
        }
        
        /// <summary>
        /// Get-only properties can be set only through the constructor, so values loaded from the
        /// file cannot change while the program runs.
        /// </summary>
        public int MaxRowsColumns { get; }
        public int MaxLanes { get; }
    }

    public class AutonomousIntersectionSettings
    {
        /// <summary>
        /// The constructor copies all eight floats as given, with no range checks and no check that
        /// the Min inner buffer size is below the Max one.
        /// </summary>
        [JsonConstructor]
        public AutonomousIntersectionSettings(float WaitTimeBeforeNextRequest, float SmallTimeBuffer, float MinConflictPointSpeed, float EntryWaypointBufferSize, float MinInnerWaypointBufferSize, float MaxInnerWaypointBufferSize, float LeaveWaypointBufferSize, float FarWaypointBufferSize)
        {
            this.WaitTimeBeforeNextRequest = WaitTimeBeforeNextRequest;
            this.SmallTimeBuffer = SmallTimeBuffer;
            this.MinConflictPointSpeed = MinConflictPointSpeed;
            this.EntryWaypointBufferSize = EntryWaypointBufferSize;
            this.MinInnerWaypointBufferSize = MinInnerWaypointBufferSize;
            this.MaxInnerWaypointBufferSize = MaxInnerWaypointBufferSize;
            this.LeaveWaypointBufferSize = LeaveWaypointBufferSize;
            this.FarWaypointBufferSize = FarWaypointBufferSize;
        }
        
        public float WaitTimeBeforeNextRequest { get; }
        public float SmallTimeBuffer { get; }
        public float MinConflictPointSpeed { get; }
        public float EntryWaypointBufferSize { get; }
        public float MinInnerWaypointBufferSize { get; }
        public float MaxInnerWaypointBufferSize { get; }
        public float LeaveWaypointBufferSize { get; }
        public float FarWaypointBufferSize { get; }
    }

    public class TrafficLightIntersectionSettings
    {
        [JsonConstructor]
        public TrafficLightIntersectionSettings(float GreenLightTime, float YellowLightTime, int OffsetSeed)
        {
            this.GreenLightTime = GreenLightTime;
            this.YellowLightTime = YellowLightTime;
            this.OffsetSeed = OffsetSeed;
        }
        
        public float GreenLightTime { get; }
        public float YellowLightTime { get; }
        public int OffsetSeed { get; }
    }
    
    public class StopSignIntersectionSettings
    {
        [JsonConstructor]
        public StopSignIntersectionSettings(float WaitTimeBeforeNextAttempt)
        {
            this.WaitTimeBeforeNextAttempt = WaitTimeBeforeNextAttempt;
        }
        
        public float WaitTimeBeforeNextAttempt { get; }
    }

    public class RoadSettings
    {
        [JsonConstructor]
        public RoadSettings(float RoadWidth, float DistanceBeforeIntersection, float MapEntranceLength)
        {
            this.RoadWidth = RoadWidth;
            this.DistanceBeforeIntersection = DistanceBeforeIntersection;
            this.MapEntranceLength = MapEntranceLength;
        }
        
        public float RoadWidth { get; }
        public float DistanceBeforeIntersection { get; }
        public float MapEntranceLength { get; }
    }
    
    public class IntersectionGenerationSettings
    {
        [JsonConstructor]
        public IntersectionGenerationSettings(float BasicWaypointDistance, float NextWaypointDistance) 
        {
            this.BasicWaypointDistance = BasicWaypointDistance;
            this.NextWaypointDistance = NextWaypointDistance;
        }
        
        public float BasicWaypointDistance { get; }
        public float NextWaypointDistance { get; }
    }
    
    public class VehicleSettings
    {
        [JsonConstructor]
        public VehicleSettings(float VehicleLength, float MaxRotationAngle, float TurningSpeedCoefficient, float MaxSpeed, float Acceleration, float BrakeDeceleration, float SafetyGap) 
        {
            this.VehicleLength = VehicleLength;
            this.MaxRotationAngle = MaxRotationAngle;
            this.TurningSpeedCoefficient = TurningSpeedCoefficient;
            this.MaxSpeed = MaxSpeed;
            this.Acceleration = Acceleration;
            this.BrakeDeceleration = BrakeDeceleration;
            this.SafetyGap = SafetyGap;
        }
        
        public float VehicleLength { get; }
        public float MaxRotationAngle { get; }
        public float TurningSpeedCoefficient { get; }
        public float MaxSpeed { get; }
        public float Acceleration { get; }
        public float BrakeDeceleration { get; }
        public float SafetyGap { get; }
    }

    public class VehicleUISettings
    {
        [JsonConstructor]
        public VehicleUISettings(int MaxVehicles, float MinTimeScale, float MaxTimeScale)
        {
            this.MaxVehicles = MaxVehicles;
            this.MinTimeScale = MinTimeScale;
            this.MaxTimeScale = MaxTimeScale;
        }
        
        public int MaxVehicles { get; }
        public float MinTimeScale { get; }
        public float MaxTimeScale { get; }
    }
    
    public class StatisticsSettings
    {
        [JsonConstructor]
        public StatisticsSettings(float TrafficDensityCollectingInterval)
        {
            this.TrafficDensityCollectingInterval = TrafficDensityCollectingInterval;
        }
        
        public float TrafficDensityCollectingInterval { get; }
    }

    public class ConfigSettings
    {
        /// <summary>
        /// Each parameter is a nested JSON object. A section absent from the file leaves its
        /// property null, so a read such as GetSettings().VehicleSettings.MaxSpeed would then throw
        /// a NullReferenceException.
        /// </summary>
        [JsonConstructor]
        public ConfigSettings(RoadSettings RoadSettings, AutonomousIntersectionSettings AutonomousIntersectionSettings, TrafficLightIntersectionSettings TrafficLightIntersectionSettings, StopSignIntersectionSettings StopSignIntersectionSettings, GridSettings GridSettings, IntersectionGenerationSettings IntersectionGenerationSettings, VehicleSettings VehicleSettings, VehicleUISettings VehicleUISettings, StatisticsSettings StatisticsSettings)
        {
            this.RoadSettings = RoadSettings;
            this.AutonomousIntersectionSettings = AutonomousIntersectionSettings;
            this.TrafficLightIntersectionSettings = TrafficLightIntersectionSettings;
            this.StopSignIntersectionSettings = StopSignIntersectionSettings;
            this.GridSettings = GridSettings;
            this.IntersectionGenerationSettings = IntersectionGenerationSettings;
            this.VehicleSettings = VehicleSettings;
            this.VehicleUISettings = VehicleUISettings;
            this.StatisticsSettings = StatisticsSettings;
        }
        
        public RoadSettings RoadSettings { get; }
        public AutonomousIntersectionSettings AutonomousIntersectionSettings { get; }
        public TrafficLightIntersectionSettings TrafficLightIntersectionSettings { get; }
        public StopSignIntersectionSettings StopSignIntersectionSettings { get; }
        public GridSettings GridSettings { get; }
        public IntersectionGenerationSettings IntersectionGenerationSettings { get; }
        public VehicleSettings VehicleSettings { get; }
        public VehicleUISettings VehicleUISettings { get; }
        public StatisticsSettings StatisticsSettings { get; }
    }
    
    /// <summary>
    /// Assigned only in the static constructor; readonly keeps this reference fixed for the rest of
    /// the run.
    /// </summary>
    private static readonly ConfigSettings configSettings;

    /// <summary>
    /// Hands out the shared instance itself rather than a copy, which is harmless because no
    /// property has a setter.
    /// </summary>
    public static ConfigSettings GetSettings()
    {
        return configSettings;
    }
    
    /// <summary>
    /// The runtime runs a static constructor once, before Config is first used. If reading or
    /// parsing the file throws, that use and every later one raise a TypeInitializationException.
    /// </summary>
    static Config()
    {
        // The whole file is read as text and parsed in one step; the result holds only what the
        // constructors above accepted.
        configSettings = JsonConvert.DeserializeObject<ConfigSettings>(File.ReadAllText(Application.streamingAssetsPath + "/AIMCityConfig.json"));
    }
}
