/*
 * Checks the semicolon-separated files that OutputSaver writes from a StatisticsCollector: general
 * totals with one row per algorithm, per-passage rows, per-intersection rows and traffic density
 * over time. Each test gets its own folder in the temp directory, created with the instance and
 * deleted recursively on disposal. EngineHost is reset on both sides so engine state does not
 * carry between tests. The expected values are worked out by hand from the recorded passages and
 * intersection data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class OutputTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps separate runs from sharing a folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "OutputTests" + Guid.NewGuid().ToString("N"));

    public OutputTests()
    {
        EngineHost.Reset();
        Directory.CreateDirectory(folder);
    }

    public void Dispose()
    {
        EngineHost.Reset();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Every file is read from the results subfolder that the tests pass to WriteResults.
    /// </summary>
    private string[] Lines(string file) => File.ReadAllLines(Path.Combine(folder, "results", file));

    /// <summary>
    /// Uses the same semicolon as the files, so expected rows read exactly like the written ones.
    /// </summary>
    private static string Row(params object[] cells) => string.Join(";", cells);

    [Fact]
    public void WritesTotalsAveragesHalvedCollisionsAndOneRowPerAlgorithm()
    {
        Type first = Intersection.SubTypes[0];
        EngineHost.Run(1);
        var statistics = new StatisticsCollector { MaxTrafficDensity = 3 };
        statistics.AddTrafficDensity(0, 0);
        EngineHost.Run(2);
        statistics.AddTrafficDensity(3, 1);
        // Passage totals: distance 300 + 100 = 400, time 30 + 10 = 40, ideal 20 + 8 = 28, waiting
        // 5 + 1 = 6; delay is (40 - 28) / 2 = 6, speed 400 / 40 = 10, and collisions are halved,
        // (4 + 2) / 2 = 3.
        statistics.AddVehiclePassage(new VehiclePassage(true, 4, 30, 300, 20, 5, new Dictionary<Type, int> { [first] = 2 }));
        statistics.AddVehiclePassage(new VehiclePassage(false, 2, 10, 100, 8, 1, new Dictionary<Type, int>()));
        // Totals for the one algorithm used: 4 + 2 = 6 passages, 20 + 10 = 30 s with average 5,
        // ideal 12 + 6 = 18 s with average 3, delay 5 - 3 = 2, and 1 unfinished passage taking 3
        // s.
        statistics.AddIntersectionData(new IntersectionData(new[] { 1, 2 }, new[] { 2 }, first, 4, 20, 12, 1, 1, 3));
        statistics.AddIntersectionData(new IntersectionData(new[] { 1 }, new[] { 1 }, first, 2, 10, 6, 0, 0, 0));

        new OutputSaver().WriteResults(statistics, Path.Combine(folder, "results"));

        string[] general = Lines("GeneralData.csv");
        Assert.Equal(new[]
        {
            "sep=;", "Total passages:;2", "Total collisions:;3", "Total travel distance (m):;400", "Average travel distance (m):;200",
            "Total travel time (s):;40", "Average travel time (s):;20", "Total ideal time (s):;28", "Average ideal time (s):;14",
            "Average delay (s):;6", "Average speed (m/s):;10", "Total waiting time (s):;6", "Average waiting time (s):;3",
            "Maximum achieved traffic density (vehicles):;3",
        }, general.Take(14));
        // Count, passages, time, its average, ideal time, its average, delay, unfinished passages and their time.
        string[] rows = general.Skip(15).ToArray();
        // Every sub type gets a row, in SubTypes order, even those with no data.
        Assert.Equal(Intersection.SubTypes.Length, rows.Length);
        Assert.Equal(Row(first.Name, 2, 6, 30, 5, 18, 3, 2, 1, 3), rows[0]);
        Assert.All(Intersection.SubTypes.Skip(1).Zip(rows.Skip(1)), pair => Assert.Equal(Row(pair.First.Name, 0, 0, 0, 0, 0, 0, 0, 0, 0), pair.Second));

        string zeros = string.Concat(Enumerable.Repeat(";0", Intersection.SubTypes.Length - 1));
        // A passage row holds collisions, ideal time, waiting, time and distance, then speed 300 /
        // 30 = 10, then one count per sub type; the second passage prints an empty cell where the
        // first prints Yes.
        Assert.Equal(new[] { Row("Yes", 4, 20, 5, 30, 300, 10, 2) + zeros, Row("", 2, 8, 1, 10, 100, 10, 0) + zeros }, Lines("VehiclePassages.csv").Skip(2));
        // The two int arrays are joined with commas, and averages are per passage: 20 / 4 = 5 and
        // 12 / 4 = 3.
        Assert.Equal(new[] { Row(first.Name, "1,2", 2, 4, 20, 5, 12, 3, 2, 1, 1, 3), Row(first.Name, 1, 1, 2, 10, 5, 6, 3, 2, 0, 0, 0) }, Lines("IntersectionsData.csv").Skip(2));
        // Times count from the collector's creation.
        Assert.Equal(new[] { Row(0, 0, 0), Row(2, 3, 1) }, Lines("TrafficDensityOverTime.csv").Skip(2));
    }

    [Fact]
    public void WithNothingRecordedWritesNoAveragesButStillOneRowPerAlgorithm()
    {
        new OutputSaver().WriteResults(new StatisticsCollector(), Path.Combine(folder, "results"));

        string[] general = Lines("GeneralData.csv");
        // With zero passages the total and average lines are left out, so only the passage count
        // and maximum density precede the per-algorithm rows.
        Assert.Equal(new[] { "sep=;", "Total passages:;0", "Maximum achieved traffic density (vehicles):;0" }, general.Take(3));
        Assert.Equal(Intersection.SubTypes.Select(type => Row(type.Name, 0, 0, 0, 0, 0, 0, 0, 0, 0)), general.Skip(4));
        // Each detail file keeps only the two lines that precede the data rows in the test above.
        Assert.Equal(2, Lines("VehiclePassages.csv").Length);
        Assert.Equal(2, Lines("IntersectionsData.csv").Length);
        Assert.Equal(2, Lines("TrafficDensityOverTime.csv").Length);
    }

    [Fact]
    public void WritesIntoATimestampedFolderWhenTheNamedOneCannotBeMade()
    {
        string workingDirectory = Environment.CurrentDirectory;
        // A file named taken blocks a folder of that name, so WriteResults must fall back.
        File.WriteAllText(Path.Combine(folder, "taken"), "");
        var saver = new OutputSaver();
        try
        {
            // The relative name resolves against the process-wide current directory, so it points
            // at the test folder and is restored in finally even if writing throws.
            Environment.CurrentDirectory = folder;
            saver.WriteResults(new StatisticsCollector(), "taken");
        }
        finally
        {
            Environment.CurrentDirectory = workingDirectory;
        }

        // The fallback is a fixed prefix followed by a timestamp down to the second.
        Assert.Matches(@"^AIMCityResults\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d$", saver.FolderName);
        Assert.Equal(new[] { "GeneralData.csv", "IntersectionsData.csv", "TrafficDensityOverTime.csv", "VehiclePassages.csv" },
            Directory.GetFiles(Path.Combine(folder, saver.FolderName)).Select(Path.GetFileName).OrderBy(name => name));
    }
}
