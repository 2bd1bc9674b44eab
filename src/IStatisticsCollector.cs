using System.Collections.Generic;

/// <summary>
/// What a run measured, as the output saver reads it.
/// </summary>
public interface IStatisticsCollector
{
    IReadOnlyList<TrafficMeasurement> TrafficDensityOverTime { get; }
    int MaxTrafficDensity { get; }
    IReadOnlyList<VehiclePassage> VehiclePassageData { get; }
    IReadOnlyList<IntersectionData> IntersectionsData { get; }
}
