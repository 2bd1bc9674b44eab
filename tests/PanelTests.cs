/*
 * Exercises the settings panel by typing values through Run and by editing a few input fields
 * directly. It then reads the fields back to see how the panel clamped, filled in, locked, showed
 * or hid them. Saving and loading go through commands whose file prompt reads a path from standard
 * input. Two temp files are removed on disposal after the shared scene teardown. Several checks
 * depend on order: a clamp depends on the values already in the fields that bound it, and
 * visibility depends on the dropdowns set just before.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The settings panel, typed into as a user does.
/// </summary>
public class PanelTests : SceneTest, IDisposable
{
    /// <summary>
    /// Unique per instance; path + "2" holds a second save for comparison.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "PanelTests" + Guid.NewGuid().ToString("N"));

    private string Text(string field) => Field<TMP_InputField>(field).text;

    /// <summary>
    /// Some named fields hold a GameObject and others a component, so both are tried before reading
    /// whether the object itself is active.
    /// </summary>
    private bool Shown(string field) => (Field<object>(field) as GameObject ?? Field<Component>(field).gameObject).activeSelf;

    /// <summary>
    /// A click on a panel button that opens the file panel, answered with the file.
    /// </summary>
    private void RunWithFile(string command, string file)
    {
        // Replaces standard input with the path and a newline so the file prompt the command opens
        // reads it as its answer.
        Console.SetIn(new StringReader(file + "\n"));
        Run(command);
    }

    void IDisposable.Dispose()
    {
        // Runs the scene teardown first; File.Delete does not throw for a file a test never wrote.
        base.Dispose();
        File.Delete(path);
        File.Delete(path + "2");
    }

    [Fact]
    public void SavedSettingsLoadBackAsTheyWere()
    {
        // Set on the text directly, outside Run, so the save must also capture distribution
        // weights.
        Field<TMP_InputField[]>("distributionInputFields")[1].text = "3";
        Run("gridWidthInputField 5", "mainRoadSettingsDropdown 2", "mainRoadsCountInputField 4", "oneWayMainRoadsToggle true",
            "sideRoadSettingsDropdown 1", "algorithmSettingsDropdown 2", "otherIntersectionsDropdown 2", "algorithmSeedInputField 7",
            "sideToSideSpawnInputField 5", "timeScaleInputField 4", "regenerateSeedOnRunToggle true");
        RunWithFile("SaveSettings", path);
        // Reads the file apart from the panel to show the save really wrote width 5.
        Assert.Equal(5, UISettings.LoadFromFile(path).GridSettings.GridWidth);

        Field<TMP_InputField[]>("distributionInputFields")[1].text = "1";
        // Every saved value is changed, so a load that missed any of them would differ in the
        // second save.
        Run("gridWidthInputField 2", "mainRoadSettingsDropdown 0", "mainRoadsCountInputField 1", "oneWayMainRoadsToggle false",
            "sideRoadSettingsDropdown 0", "algorithmSettingsDropdown 0", "otherIntersectionsDropdown 1", "algorithmSeedInputField 1",
            "sideToSideSpawnInputField 1", "timeScaleInputField 2", "regenerateSeedOnRunToggle false");
        RunWithFile("LoadSettings", path);
        RunWithFile("SaveSettings", path + "2");

        // Identical text means the load restored every value the save wrote.
        Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + "2"));
        Assert.Equal("5", Text("gridWidthInputField"));
        // The loaded choices show their fields again.
        Assert.True(Shown("mainRoadsCountInputField") && Shown("minSideRoadLanesInputField") && Shown("distributionHolder"));
        // Still locked after the load because regenerateSeedOnRunToggle came back true.
        Assert.False(Field<TMP_InputField>("trafficSeedInputField").interactable);
        Assert.DoesNotContain("message:", output.ToString());
    }

    [Fact]
    public void LoadingGivesBackASideLaneMinimumAboveThePanelsCurrentMaximum()
    {
        // Max first, since a minimum above the current maximum would be clamped down.
        Run("maxSideRoadLanesInputField 3", "minSideRoadLanesInputField 3");
        RunWithFile("SaveSettings", path);
        // Min first this time for the same reason, leaving a panel maximum of 1.
        Run("minSideRoadLanesInputField 1", "maxSideRoadLanesInputField 1");

        RunWithFile("LoadSettings", path);

        // Loading must not let the panel's current maximum of 1 clamp the saved minimum of 3.
        Assert.Equal("3", Text("maxSideRoadLanesInputField"));
        Assert.Equal("3", Text("minSideRoadLanesInputField"));
    }

    [Fact]
    public void IntegerFieldsAreClampedToTheirBoundsAndToTheFieldsTheyDependOn()
    {
        var settings = Config.GetSettings();
        // Clamping happens as each value is entered: 1000 lanes drop to MaxLanes, 0 vehicles rise
        // to 1, and -1 roads rise to 0.
        Run("mainRoadLaneCountInputField 1000", "vehiclesToSimulateInputField 0", "horizontalMainRoadsInputField -1");
        Assert.Equal(settings.GridSettings.MaxLanes.ToString(), Text("mainRoadLaneCountInputField"));
        Assert.Equal("1", Text("vehiclesToSimulateInputField"));
        Assert.Equal("0", Text("horizontalMainRoadsInputField"));
        // Text that is no number is left for the getters.
        Run("gridHeightInputField x");
        Assert.Equal("x", Text("gridHeightInputField"));

        // Vertical main roads are bounded by the width.
        Run("gridWidthInputField 3", "verticalMainRoadsInputField 7");
        // With width 3, 7 vertical main roads become 3.
        Assert.Equal("3", Text("verticalMainRoadsInputField"));

        // Turning main roads are bounded by the smaller side of the grid, other main roads are not.
        Run("gridHeightInputField 1", "mainRoadSettingsDropdown 3", "mainRoadsCountInputField 5");
        // Height 1 makes the smaller side 1, so 5 turning roads become 1; dropdown 2 then keeps 5.
        Assert.Equal("1", Text("mainRoadsCountInputField"));
        Run("mainRoadSettingsDropdown 2", "mainRoadsCountInputField 5");
        Assert.Equal("5", Text("mainRoadsCountInputField"));

        // The side lane minimum stays at most the maximum, and the maximum at least the minimum.
        Run("maxSideRoadLanesInputField 2", "minSideRoadLanesInputField 3");
        // Min 3 above max 2 is cut to 2; then max 1 below min 2 is raised to 2.
        Assert.Equal("2", Text("minSideRoadLanesInputField"));
        Run("maxSideRoadLanesInputField 1");
        Assert.Equal("2", Text("maxSideRoadLanesInputField"));
    }

    [Fact]
    public void DecimalFieldsAreClampedToTheirBounds()
    {
        var settings = Config.GetSettings().VehicleUISettings;
        Run("timeScaleInputField 0");
        // The configured bounds apply in both directions; the other fields below have floors of 1
        // and 0.
        Assert.Equal(settings.MinTimeScale.ToString(), Text("timeScaleInputField"));
        Run("timeScaleInputField 1000");
        Assert.Equal(settings.MaxTimeScale.ToString(), Text("timeScaleInputField"));
        Run("totalTimeInputField 0", "mainToSideSpawnInputField -1");
        Assert.Equal("1", Text("totalTimeInputField"));
        Assert.Equal("0", Text("mainToSideSpawnInputField"));
        // The clamp also fires on direct text edits, so -2 in a distribution weight becomes 0.
        Field<TMP_InputField[]>("distributionInputFields")[0].text = "-2";
        Assert.Equal("0", Field<TMP_InputField[]>("distributionInputFields")[0].text);
    }

    [Fact]
    public void AnEmptyFieldTakesItsFallbackAndAnUnparsableIntegerShowsItsError()
    {
        Run("gridWidthInputField ", "timeScaleInputField x", "GenerateMap");
        // An empty integer field falls back to 1 without raising a message.
        Assert.Equal("1", Text("gridWidthInputField"));
        Assert.DoesNotContain("message:", output.ToString());
        // Reading the settings turns the unparsable time scale into 1, also without a message.
        scene.Panel.GetSettings();
        Assert.Equal("1", Text("timeScaleInputField"));

        // A lone minus sign is non-number text that the clamp leaves alone, but it fails when read
        // for generation, so a message appears and hides the main panel until OK is pressed.
        Run("gridHeightInputField -", "GenerateMap");
        Assert.Contains("message:", output.ToString());
        Assert.False(Shown("mainPanel"));
        Run("OnMessageWindowOkButtonPressed");
        Assert.False(Shown("messageWindow"));
        Assert.True(Shown("mainPanel"));
    }

    [Fact]
    public void ASpawnPairOfZerosBecomesHalfAndHalfAndAZeroTotalDisablesItsSplit()
    {
        var spawns = (ISpawnDistributionInput)scene.Panel;
        // Main and side spawns of 0 and 0 are replaced by 0.5 each; the main-road pair 0 and 2
        // already has a positive total, so main-to-main stays 0.
        Run("mainRoadSpawnsInputField 0", "sideRoadSpawnsInputField 0", "mainToMainSpawnInputField 0", "mainToSideSpawnInputField 2");
        Assert.Equal(0.5f, spawns.GetMainRoadSpawns());
        Assert.Equal(0.5f.ToString(), Text("mainRoadSpawnsInputField"));
        Assert.Equal(0.5f.ToString(), Text("sideRoadSpawnsInputField"));
        Assert.Equal(0, spawns.GetMainToMainSpawns());
        Assert.Equal("0", Text("mainToMainSpawnInputField"));

        // With main at 0 and side unparsable, no road has a positive total, so every split field
        // is disabled.
        Run("mainRoadSpawnsInputField 0", "sideRoadSpawnsInputField x");
        string[] splits = { "mainToMainSpawnInputField", "mainToSideSpawnInputField", "sideToMainSpawnInputField", "sideToSideSpawnInputField" };
        Assert.All(splits, field => Assert.False(Field<TMP_InputField>(field).interactable));
        Run("mainRoadSpawnsInputField 1");
        // A main total of 1 enables only the two splits that start on main roads.
        Assert.Equal(new[] { true, true, false, false }, splits.Select(field => Field<TMP_InputField>(field).interactable));
    }

    [Fact]
    public void RegenerateTogglesLockTheirSeedFieldsAndGenerationRenewsTheSeeds()
    {
        var pairs = new[] { ("regenerateSeedOnGenerationToggle", "generatorSeedInputField"), ("regenerateAlgorithmSeedToggle", "algorithmSeedInputField"), ("regenerateSeedOnRunToggle", "trafficSeedInputField") };
        foreach ((string toggle, string seed) in pairs)
        {
            Run(toggle + " true");
            Assert.False(Field<TMP_InputField>(seed).interactable);
        }
        // Generation renews the generator and algorithm seeds from their starting 0, but the
        // traffic seed only renews on a run, so it stays 0.
        Run("GenerateMap");
        Assert.NotEqual("0", Text("generatorSeedInputField"));
        Assert.NotEqual("0", Text("algorithmSeedInputField"));
        Assert.Equal("0", Text("trafficSeedInputField"));
        foreach ((string toggle, string seed) in pairs)
        {
            Run(toggle + " false");
            Assert.True(Field<TMP_InputField>(seed).interactable);
        }
    }

    [Fact]
    public void EachRoadTypeAndAlgorithmChoiceShowsOnlyItsOwnFields()
    {
        // AssertShows's numbers index this array: dropdown 2, for example, shows lane count,
        // one-way toggle, road count and the seed generator.
        string[] main = { "mainRoadLaneCountInputField", "oneWayMainRoadsToggle", "verticalMainRoadsInputField", "horizontalMainRoadsInputField", "mainRoadsCountInputField", "generatorSeedGenerator" };
        AssertShows("mainRoadSettingsDropdown 0", main);
        AssertShows("mainRoadSettingsDropdown 1", main, 0, 1, 2, 3);
        AssertShows("mainRoadSettingsDropdown 2", main, 0, 1, 4, 5);
        AssertShows("mainRoadSettingsDropdown 3", main, 0, 1, 4);

        string[] side = { "sideRoadLaneCountInputField", "sideRoadsCountInputField", "minSideRoadLanesInputField", "maxSideRoadLanesInputField", "oneWaySideRoadsToggle", "generatorSeedGenerator" };
        // Side dropdown 1 shows the generator seed even though main dropdown 3 above hid it.
        AssertShows("sideRoadSettingsDropdown 1", side, 1, 2, 3, 4, 5);
        AssertShows("sideRoadSettingsDropdown 0", side, 0);

        string[] algorithm = { "algorithmsByCityDesignOptions", "algorithmsByTrafficOptions", "distributionHolder", "algorithmSeedGenerator" };
        // Traffic shows only its own options, random distribution shows the weights and its seed
        // generator, and city design shows its own options.
        AssertShows("algorithmSettingsDropdown 1", algorithm, 1);
        AssertShows("algorithmSettingsDropdown 2", algorithm, 2, 3);
        AssertShows("algorithmSettingsDropdown 0", algorithm, 0);
    }

    /// <summary>
    /// Runs the choice, then compares field by field whether each is active with whether its index
    /// is listed; every unlisted field must be hidden.
    /// </summary>
    private void AssertShows(string choice, string[] fields, params int[] shown)
    {
        Run(choice);
        Assert.Equal(fields.Select((field, index) => shown.Contains(index)), fields.Select(Shown));
    }
}
