/*
 * Holds the statistics gathered during one simulation run as plain immutable records: density
 * samples over time, one record per vehicle passage and one per intersection. StatisticsCollector
 * appends records as they arrive and exposes each list as a read-only view of the same live list,
 * so readers see every record added up to the moment they read it. Sample times are measured from
 * the collector's construction, not from game start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TrafficMeasurement
{
    public float Time { get; }
    public int Density { get; }
    public int VehicleFinishes { get; }

    public TrafficMeasurement(float time, int density, int vehicleFinishes)
    {
        Time = time;
        Density = density;
        VehicleFinishes = vehicleFinishes;
    }
}

public class VehiclePassage
{
    public bool Finished { get; }
    public int Collisions { get; }
    public float TravelTime { get; }
    public float TravelDistance { get; }
    public float IdealTime { get; }
    public float WaitingTime { get; }
    /// <summary>
    /// The dictionary is stored by reference, not copied, so later changes by the caller show
    /// through this record.
    /// </summary>
    public Dictionary<Type, int> VisitedIntersectionAlgorithmCounts { get; }

    public VehiclePassage(bool finished, int collisions, float travelTime, float travelDistance, float idealTime, float waitingTime,
                          Dictionary<Type, int> visitedIntersectionAlgorithmCounts)
    {
        Finished = finished;
        Collisions = collisions;
        TravelTime = travelTime;
        TravelDistance = travelDistance;
        IdealTime = idealTime;
        WaitingTime = waitingTime;
        VisitedIntersectionAlgorithmCounts = visitedIntersectionAlgorithmCounts;
    }
}

public class IntersectionData
{
    /// <summary>
    /// The lane-count arrays are stored by reference, as passed in.
    /// </summary>
    public int[] EntryLaneCounts { get; }
    public int[] LeaveLaneCounts { get; }
    public Type IntersectionAlgorithm { get; }
    public int PassageCount { get; }
    public float TotalPassageTime { get; }
    public float IdealTotalPassageTime { get; }
    public int Collisions { get; }
    public int UnfinishedPassageCount { get; }
    public float UnfinishedTotalPassageTime { get; }

    public IntersectionData(int[] entryLaneCounts, int[] leaveLaneCounts, Type intersectionAlgorithm, int passageCount, float totalPassageTime,
                            float idealTotalPassageTime, int collisions, int unfinishedPassageCount, float unfinishedTotalPassageTime)
    {
        EntryLaneCounts = entryLaneCounts;
        LeaveLaneCounts = leaveLaneCounts;
        IntersectionAlgorithm = intersectionAlgorithm;
        PassageCount = passageCount;
        TotalPassageTime = totalPassageTime;
        IdealTotalPassageTime = idealTotalPassageTime;
        Collisions = collisions;
        UnfinishedPassageCount = unfinishedPassageCount;
        UnfinishedTotalPassageTime = unfinishedTotalPassageTime;
    }
}

public class StatisticsCollector : IStatisticsCollector
{
    /// <summary>
    /// The start time is captured once when the collector is constructed and used as the time
    /// origin for every density sample.
    /// </summary>
    private readonly float startTime = Time.fixedTime;

    private readonly List<TrafficMeasurement> trafficDensityOverTime = new List<TrafficMeasurement>();
    public void AddTrafficDensity(int density, int vehicleFinishes)
    {
        // Times are relative to construction: a collector made at fixed time 120 that records a
        // sample at 150 stores 30.
        trafficDensityOverTime.Add(new TrafficMeasurement(Time.fixedTime - startTime, density, vehicleFinishes));
    }
    public IReadOnlyList<TrafficMeasurement> TrafficDensityOverTime => trafficDensityOverTime;

    /// <summary>
    /// Nothing here computes the maximum; it holds whatever value is assigned from outside.
    /// </summary>
    public int MaxTrafficDensity { get; set; }

    private readonly List<VehiclePassage> vehiclePassages = new List<VehiclePassage>();
    public void AddVehiclePassage(VehiclePassage vehiclePassage)
    {
        vehiclePassages.Add(vehiclePassage);
    }
    public IReadOnlyList<VehiclePassage> VehiclePassageData => vehiclePassages;

    private readonly List<IntersectionData> intersectionsData = new List<IntersectionData>();
    public void AddIntersectionData(IntersectionData intersectionData)
    {
        intersectionsData.Add(intersectionData);
    }
    public IReadOnlyList<IntersectionData> IntersectionsData => intersectionsData;
}
