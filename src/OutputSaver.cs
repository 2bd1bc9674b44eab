/*
 * Writes the finished run's statistics as four semicolon-separated CSV files into one folder:
 * overall and per-algorithm summaries, one row per vehicle passage, one row per intersection, and
 * the traffic density series. WriteResults first settles the folder, falling back to a timestamped
 * one when the requested folder cannot be created, and then calls each writer in turn. The
 * resolved folder stays in FolderName so callers can put further files beside the results. Each
 * file begins with a "sep=" hint line so spreadsheet programs split columns on the semicolon, and
 * each file is overwritten if it already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class OutputSaver : IOutputSaver
{
    private readonly char separator = ';';
    public string FolderName { get; private set; }

    public void WriteResults(IStatisticsCollector statisticsCollector, string outputFolderName)
    {
        FolderName = outputFolderName;

        try
        {
            // Any failure to create the requested folder, for example an invalid name, falls
            // through to the timestamped fallback in the working directory; a failure there is not
            // caught.
            Directory.CreateDirectory(FolderName);
        }
        catch (Exception)
        {
            FolderName = "AIMCityResults" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            Directory.CreateDirectory(FolderName);
        }

        WriteGeneralData(statisticsCollector, FolderName);
        WriteVehiclePassageData(statisticsCollector.VehiclePassageData, FolderName);
        WriteIntersectionsData(statisticsCollector.IntersectionsData, FolderName);
        WriteTrafficDensityData(statisticsCollector.TrafficDensityOverTime, FolderName);
    }

    private void WriteGeneralData(IStatisticsCollector statisticsCollector, string basePath)
    {
        var builder = new StringBuilder();
        // The first line names the column separator for spreadsheet programs.
        builder.AppendLine($"sep={separator}");

        var vehiclePassageData = statisticsCollector.VehiclePassageData;

        builder.AppendLine($"Total passages:{separator}{vehiclePassageData.Count}");

        // All averages below divide by the passage count, so the block is skipped when there are
        // no passages, leaving only the count and the maximum density.
        if (vehiclePassageData.Count > 0)
        {
            // The per-vehicle collision sum is halved, which counts each collision once only if
            // both vehicles involved recorded it; integer division drops a remainder, so a sum of
            // 7 gives 3.
            int totalCollisions = vehiclePassageData.Sum(x => x.Collisions) / 2;
            builder.AppendLine($"Total collisions:{separator}{totalCollisions}");

            float totalTravelDistance = vehiclePassageData.Sum(x => x.TravelDistance);
            builder.AppendLine($"Total travel distance (m):{separator}{totalTravelDistance}");

            float averageTravelDistance = totalTravelDistance / vehiclePassageData.Count;
            builder.AppendLine($"Average travel distance (m):{separator}{averageTravelDistance}");

            float totalTravelTime = vehiclePassageData.Sum(x => x.TravelTime);
            builder.AppendLine($"Total travel time (s):{separator}{totalTravelTime}");

            float averageTravelTime = totalTravelTime / vehiclePassageData.Count;
            builder.AppendLine($"Average travel time (s):{separator}{averageTravelTime}");

            float totalIdealTime = vehiclePassageData.Sum(x => x.IdealTime);
            builder.AppendLine($"Total ideal time (s):{separator}{totalIdealTime}");

            float averageIdealTime = totalIdealTime / vehiclePassageData.Count;
            builder.AppendLine($"Average ideal time (s):{separator}{averageIdealTime}");

            float averageDelay = averageTravelTime - averageIdealTime;
            builder.AppendLine($"Average delay (s):{separator}{averageDelay}");

            // Average distance divided by average time equals total distance over total time, not
            // the mean of each vehicle's speed: 100 m in 10 s and 100 m in 40 s give 200 / 50 = 4
            // m/s, not 6.25.
            float averageSpeed = averageTravelDistance / averageTravelTime;
            builder.AppendLine($"Average speed (m/s):{separator}{averageSpeed}");

            float totalWaitingTime = vehiclePassageData.Sum(x => x.WaitingTime);
            builder.AppendLine($"Total waiting time (s):{separator}{totalWaitingTime}");

            float averageWaitingTime = totalWaitingTime / vehiclePassageData.Count;
            builder.AppendLine($"Average waiting time (s):{separator}{averageWaitingTime}");
        }

        builder.AppendLine($"Maximum achieved traffic density (vehicles):{separator}{statisticsCollector.MaxTrafficDensity}");

        // Per-algorithm sums over every recorded intersection, keyed by the algorithm's component
        // type.
        var algorithmPassages = new Dictionary<Type, (int intersectionsCount, int passageCount, float totalPassageTime, float idealTotalPassageTime, int unfinishedPassageCount, float unfinishedTotalPassageTime)>();
        // Seeding every known subtype gives each algorithm a row even when no intersection uses
        // it; an intersection whose algorithm is not in SubTypes would make the lookup below
        // throw.
        foreach (var type in Intersection.SubTypes)
        {
            algorithmPassages[type] = (0, 0, 0, 0, 0, 0);
        }

        var intersectionsData = statisticsCollector.IntersectionsData;
        for (int i = 0; i < intersectionsData.Count; i++)
        {
            var intersectionData = intersectionsData[i];
            // The tuple is a value type, so this is a copy and the updated copy has to be stored
            // back into the dictionary at the end of the loop, or the sums are lost.
            var values = algorithmPassages[intersectionData.IntersectionAlgorithm];
            values.intersectionsCount++;
            values.passageCount += intersectionData.PassageCount;
            values.totalPassageTime += intersectionData.TotalPassageTime;
            values.idealTotalPassageTime += intersectionData.IdealTotalPassageTime;
            values.unfinishedPassageCount += intersectionData.UnfinishedPassageCount;
            values.unfinishedTotalPassageTime += intersectionData.UnfinishedTotalPassageTime;
            algorithmPassages[intersectionData.IntersectionAlgorithm] = values;
        }

        builder.Append($"Algorithm{separator}");
        builder.Append($"Interesections count{separator}");
        builder.Append($"Total passages{separator}");
        builder.Append($"Total passage time (s){separator}");
        builder.Append($"Average passage time (s){separator}");
        builder.Append($"Total ideal time (s){separator}");
        builder.Append($"Average ideal time (s){separator}");
        builder.Append($"Average delay (s){separator}");
        builder.Append($"Total unfinished passages{separator}");
        builder.AppendLine("Total unfinished passages time (s)");

        foreach (var type in algorithmPassages.Keys)
        {
            var values = algorithmPassages[type];
            var (intersectionsCount, totalPassages, totalPassageTime, totalIdealTime, unfinishedPassageCount, unfinishedTotalPassageTime) = values;

            // Algorithms with no passages report zero averages instead of a division by zero.
            float averagePassageTime = totalPassages == 0 ? 0 : totalPassageTime / totalPassages;
            float averageIdealTime = totalPassages == 0 ? 0 : totalIdealTime / totalPassages;
            float averageDelay = averagePassageTime - averageIdealTime;

            builder.Append($"{type.Name}{separator}");
            builder.Append($"{intersectionsCount}{separator}");
            builder.Append($"{totalPassages}{separator}");
            builder.Append($"{totalPassageTime}{separator}");
            builder.Append($"{averagePassageTime}{separator}");
            builder.Append($"{totalIdealTime}{separator}");
            builder.Append($"{averageIdealTime}{separator}");
            builder.Append($"{averageDelay}{separator}");
            builder.Append($"{unfinishedPassageCount}{separator}");
            builder.AppendLine($"{unfinishedTotalPassageTime}");
        }

        // The path is joined with a forward slash, so basePath must not already end in a separator
        // for the name to stay clean.
        File.WriteAllText(basePath + @"/GeneralData.csv", builder.ToString());
    }

    /// <summary>
    /// Writes one row per vehicle passage with its raw timings, its own average speed and, for each
    /// algorithm, how many intersections of that kind it crossed.
    /// </summary>
    private void WriteVehiclePassageData(IReadOnlyList<VehiclePassage> vehiclePassageData, string basePath)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"sep={separator}");

        builder.Append($"Finished{separator}");
        builder.Append($"Collisions{separator}");
        builder.Append($"Ideal time (s){separator}");
        builder.Append($"Waiting time (s){separator}");
        builder.Append($"Real time (s){separator}");
        builder.Append($"Distance (m){separator}");
        builder.Append("Average speed (m/s)");

        // The per-algorithm columns follow the order of Intersection.SubTypes, and each row below
        // uses the same order so the values line up with the header.
        for (int i = 0; i < Intersection.SubTypes.Length; i++)
        {
            builder.Append($"{separator}{Intersection.SubTypes[i].Name}");
        }
        builder.AppendLine();

        for (int i = 0; i < vehiclePassageData.Count; i++)
        {
            bool finished = vehiclePassageData[i].Finished;
            int collisions = vehiclePassageData[i].Collisions;
            float idealTime = vehiclePassageData[i].IdealTime;
            float waitingTime = vehiclePassageData[i].WaitingTime;
            float travelTime = vehiclePassageData[i].TravelTime;
            float travelDistance = vehiclePassageData[i].TravelDistance;
            float averageSpeed = travelDistance / travelTime;

            // Unfinished passages leave the first cell empty rather than writing "No".
            builder.Append($"{(finished ? "Yes" : "")}{separator}");
            builder.Append($"{collisions}{separator}");
            builder.Append($"{idealTime}{separator}");
            builder.Append($"{waitingTime}{separator}");
            builder.Append($"{travelTime}{separator}");
            builder.Append($"{travelDistance}{separator}");
            builder.Append($"{averageSpeed}");

            var visitedIntersectionAlgorithmCounts = vehiclePassageData[i].VisitedIntersectionAlgorithmCounts;
            for (int j = 0; j < Intersection.SubTypes.Length; j++)
            {
                // A vehicle's dictionary holds only the algorithms it met, so a missing type is
                // written as 0.
                if (!visitedIntersectionAlgorithmCounts.TryGetValue(Intersection.SubTypes[j], out int count))
                {
                    count = 0;
                }

                builder.Append($"{separator}{count}");
            }

            builder.AppendLine();
        }

        File.WriteAllText(basePath + @"/VehiclePassages.csv", builder.ToString());
    }

    /// <summary>
    /// Writes one row per intersection, in the order the collector received them, with its lane
    /// layout, passage times and collision counts.
    /// </summary>
    private void WriteIntersectionsData(IReadOnlyList<IntersectionData> intersectionsData, string basePath)
    {
        var builder = new StringBuilder();
        // Lane counts are joined with commas inside a single semicolon-separated cell, so [2, 1,
        // 3] becomes "2,1,3".
        char internalSep = ',';
        builder.AppendLine($"sep={separator}");

        builder.Append($"Algorithm{separator}");
        builder.Append($"Entry lane counts{separator}");
        builder.Append($"Leave lane counts{separator}");
        builder.Append($"Passage count{separator}");
        builder.Append($"Total passage time (s){separator}");
        builder.Append($"Average passage time (s){separator}");
        builder.Append($"Total ideal time{separator}");
        builder.Append($"Average ideal time (s){separator}");
        builder.Append($"Average delay (s){separator}");
        builder.Append($"Collisions{separator}");
        builder.Append($"Unfinished passages{separator}");
        builder.AppendLine("Unfinished passages total time (s)");

        for (int i = 0; i < intersectionsData.Count; i++)
        {
            var algorithm = intersectionsData[i].IntersectionAlgorithm;
            builder.Append($"{algorithm.Name}{separator}");

            var entryLaneCounts = intersectionsData[i].EntryLaneCounts;
            // The first element is written without a leading comma, so each lane-count array must
            // hold at least one entry.
            builder.Append(entryLaneCounts[0]);
            for (int j = 1; j < entryLaneCounts.Length; j++)
            {
                builder.Append($"{internalSep}{entryLaneCounts[j]}");
            }

            builder.Append(separator);

            var leaveLaneCounts = intersectionsData[i].LeaveLaneCounts;
            builder.Append(leaveLaneCounts[0]);
            for (int j = 1; j < leaveLaneCounts.Length; j++)
            {
                builder.Append($"{internalSep}{leaveLaneCounts[j]}");
            }

            builder.Append(separator);

            int totalPassages = intersectionsData[i].PassageCount;
            float totalPassageTime = intersectionsData[i].TotalPassageTime;
            // An intersection that no vehicle passed gets zero averages, matching the
            // per-algorithm summary.
            float averagePassageTime = totalPassages == 0 ? 0 : totalPassageTime / totalPassages;
            float totalIdealTime = intersectionsData[i].IdealTotalPassageTime;
            float averageIdealTime = totalPassages == 0 ? 0 : totalIdealTime / totalPassages;
            float averageDelay = averagePassageTime - averageIdealTime;
            int collisions = intersectionsData[i].Collisions;
            int unfinishedPassageCount = intersectionsData[i].UnfinishedPassageCount;
            float unfinishedTotalPassageTime = intersectionsData[i].UnfinishedTotalPassageTime;
            builder.Append($"{totalPassages}{separator}");
            builder.Append($"{totalPassageTime}{separator}");
            builder.Append($"{averagePassageTime}{separator}");
            builder.Append($"{totalIdealTime}{separator}");
            builder.Append($"{averageIdealTime}{separator}");
            builder.Append($"{averageDelay}{separator}");
            builder.Append($"{collisions}{separator}");
            builder.Append($"{unfinishedPassageCount}{separator}");
            builder.AppendLine($"{unfinishedTotalPassageTime}");
        }

        File.WriteAllText(basePath + @"/IntersectionsData.csv", builder.ToString());
    }

    /// <summary>
    /// Writes the density samples in the order they were recorded; times are relative to the
    /// collector's creation.
    /// </summary>
    private void WriteTrafficDensityData(IReadOnlyList<TrafficMeasurement> trafficDensityOverTime, string basePath)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"sep={separator}");

        builder.AppendLine($"Time (s){separator}Density (vehicles){separator}Vehicle travel finishes");
        for (int i = 0; i < trafficDensityOverTime.Count; i++)
        {
            float time = trafficDensityOverTime[i].Time;
            int density = trafficDensityOverTime[i].Density;
            int vehicleFinishes = trafficDensityOverTime[i].VehicleFinishes;

            builder.AppendLine($"{time}{separator}{density}{separator}{vehicleFinishes}");
        }

        File.WriteAllText(basePath + @"/TrafficDensityOverTime.csv", builder.ToString());
    }
}
