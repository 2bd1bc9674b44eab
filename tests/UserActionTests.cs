/*
 * Each test drives the scene as a user would, through command strings, then checks field texts,
 * button states, holder children, written files and the captured console. Any file dialog is
 * answered by putting a path on standard input before the command that asks for it. Settings and
 * results go to one temporary folder, which is deleted before each test so that files left by an
 * earlier run cannot satisfy a check. Errors shown to the user appear on the console as "message:"
 * lines, and several tests look for them.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// One short test for each thing a user does with the program, run as a user runs it.
/// </summary>
public class UserActionTests : SceneTest
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "UserActionTests");

    public UserActionTests()
    {
        // Deleted recursively along with its contents; tests that need the folder create it
        // themselves.
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
    }

    private string Text(string field) => Field<TMP_InputField>(field).text;

    private bool Interactable(string button) => Field<Button>(button).interactable;

    private Type[] Algorithms() => scene.IntersectionHolder.Cast<Transform>().Select(intersection => intersection.GetComponent<Intersection>().GetType()).ToArray();

    /// <summary>
    /// The trailing newline completes the line that the dialog reads.
    /// </summary>
    private void ChoosePath(string path) => Console.SetIn(new StringReader(path + "\n"));

    [Fact]
    public void StartLoadsTheDefaultSettingsAndBuildsOneProbabilityRowPerAlgorithm()
    {
        Assert.Equal("3", Field<TMP_InputField>("gridWidthInputField").text);
        Assert.Equal("180", Field<TMP_InputField>("totalTimeInputField").text);
        // The distribution list holds one row for each intersection subtype.
        Assert.Equal(Intersection.SubTypes.Length, Field<UnityEngine.RectTransform>("distributionContent").childCount);
        Assert.DoesNotContain("message:", output.ToString());
    }

    [Fact]
    public void TypingOutOfRangeGridWidthClampsItAndTheVerticalMainRoads()
    {
        Run("gridWidthInputField 1000");
        // A width above the limit is clamped to the configured maximum rows and columns.
        Assert.Equal(Config.GetSettings().GridSettings.MaxRowsColumns.ToString(), Text("gridWidthInputField"));
        Run("verticalMainRoadsInputField 3", "gridWidthInputField 0");
        // A width of 0 is clamped up to 1, and the three vertical main roads are cut down to 1 to
        // fit inside it.
        Assert.Equal("1", Text("gridWidthInputField"));
        Assert.Equal("1", Text("verticalMainRoadsInputField"));
    }

    [Fact]
    public void LoadSettingsFillsTheFieldsAndShowsTheErrorOfABadFile()
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "settings.json");
        Run("gridWidthInputField 7");
        // Saved directly through the panel, so only the later load goes through the dialog.
        scene.Panel.SaveSettings(path);
        Run("gridWidthInputField 2");
        ChoosePath(path);
        Run("LoadSettings");
        Assert.Equal("7", Text("gridWidthInputField"));

        // A file that does not parse shows a message and leaves the fields at their last loaded
        // values, 7 here.
        File.WriteAllText(path, "not settings");
        ChoosePath(path);
        Run("LoadSettings");
        Assert.Contains("message: ", output.ToString());
        Assert.Equal("7", Text("gridWidthInputField"));
    }

    [Fact]
    public void SaveSettingsWritesTheFieldsToTheChosenFile()
    {
        string path = Path.Combine(Directory.CreateDirectory(folder).FullName, "settings.json");
        Run("gridWidthInputField 6");
        ChoosePath(path);
        Run("SaveSettings");
        // Read back through the settings loader, not as raw text, so the value is checked as it
        // will be loaded.
        Assert.Equal(6, UISettings.LoadFromFile(path).GridSettings.GridWidth);
    }

    [Fact]
    public void GenerateMapLaysOutTheGridAndEnablesTheMapButtons()
    {
        // The run button stays disabled until a map exists.
        Assert.False(Interactable("runButton"));
        Run("gridWidthInputField 4", "gridHeightInputField 2", "sideRoadSettingsDropdown 0", "GenerateMap");
        // A 4 by 2 grid with side-road setting 0 gives 4 × 2 = 8 intersections.
        Assert.Equal(8, scene.IntersectionHolder.childCount);
        Assert.True(Interactable("regenerateIntersectionsButton") && Interactable("editIntersectionsButton") && Interactable("runButton"));
        Assert.DoesNotContain("message:", output.ToString());
    }

    [Fact]
    public void RegenerateIntersectionsChoosesTheAlgorithmsAnew()
    {
        // Both algorithm dropdowns at 0 make every intersection the first subtype; switching the
        // other-intersections dropdown to 1 and regenerating makes them all the second.
        Run("mainRoadSettingsDropdown 0", "sideRoadSettingsDropdown 0", "algorithmSettingsDropdown 0", "otherIntersectionsDropdown 0", "GenerateMap");
        Assert.All(Algorithms(), algorithm => Assert.Equal(Intersection.SubTypes[0], algorithm));
        Run("otherIntersectionsDropdown 1", "RegenerateIntersections");
        Assert.All(Algorithms(), algorithm => Assert.Equal(Intersection.SubTypes[1], algorithm));
    }

    [Fact]
    public void EditIntersectionsShowsMarkersThatCycleTheirIntersectionsAlgorithm()
    {
        Run("GenerateMap");
        Type before = Algorithms()[0];
        Run("EditIntersections true");
        // The marker is a child of the first intersection.
        GameObject marker = scene.IntersectionHolder.GetChild(0).GetComponentInChildren<IntersectionMarker>().gameObject;
        Assert.True(marker.activeSelf);
        // The run button is disabled while markers are being edited.
        Assert.False(Interactable("runButton"));
        // Clicking the first marker moves its intersection on to the next subtype.
        Run("marker 0");
        Assert.Equal(Intersection.GetNextSubType(before), Algorithms()[0]);
        // Once editing ends, the markers are hidden and a click on one is reported on the console
        // instead of acting.
        Run("EditIntersections false", "marker 0");
        Assert.False(marker.activeSelf);
        Assert.Contains("no marker shown at 0", output.ToString());
    }

    [Fact]
    public void RunSimulationWritesTheResultsAndResetsTheRun()
    {
        Run("totalTimeInputField 20", "outputFolderInputField " + folder, "GenerateMap", "RunSimulation", "wait");
        Assert.Contains("simulation finished", output.ToString());
        foreach (string file in new[] { "GeneralData.csv", "VehiclePassages.csv", "IntersectionsData.csv", "TrafficDensityOverTime.csv", "UISettings.json" })
        {
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        }
        // After a finished run, running and generating are enabled again, reset is disabled, and
        // every vehicle has been removed.
        Assert.True(Interactable("runButton") && Interactable("generateButton"));
        Assert.False(Interactable("resetButton"));
        Assert.Equal(0, scene.VehiclesHolder.childCount);
    }

    [Fact]
    public void ResetSimulationStopsARunningSimulation()
    {
        Run("totalTimeInputField 10", "outputFolderInputField " + folder, "GenerateMap", "RunSimulation", "wait 5");
        Assert.NotEqual(0, scene.VehiclesHolder.childCount);
        // Reset mid-run removes the vehicles, and no results folder is written, even after more
        // time passes.
        Run("ResetSimulation", "wait 10");
        Assert.Equal(0, scene.VehiclesHolder.childCount);
        Assert.True(Interactable("runButton"));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void PanelHidesShowsClosesItsMessageAndExits()
    {
        GameObject mainPanel = Field<GameObject>("mainPanel");
        Run("HideUI");
        Assert.True(!mainPanel.activeSelf && Field<GameObject>("showUIButton").activeSelf);
        // "-" is not a width, so generating shows a message, and the message window hides the main
        // panel until OK is pressed.
        Run("ShowUI", "gridWidthInputField -", "GenerateMap");
        Assert.Contains("message: ", output.ToString());
        Assert.False(mainPanel.activeSelf);
        Run("OnMessageWindowOkButtonPressed");
        Assert.True(mainPanel.activeSelf && !Field<GameObject>("messageWindow").activeSelf);
        Run("Exit");
        Assert.True(program.Quit);
    }

    [Fact]
    public void HeldKeyMovesTheCameraForward()
    {
        Transform camera = scene.Camera.transform;
        Vector3 start = camera.position;
        // The W key is held for one second; the camera must move within one degree of where it
        // faces and print its new position.
        Run("hold W 1");
        Vector3 moved = camera.position - start;
        Assert.True(moved.magnitude > 0);
        Assert.True(Vector3.Angle(camera.forward, moved) < 1);
        Assert.Contains("camera: " + camera.position, output.ToString());
    }
}
