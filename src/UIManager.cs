/*
 * Holds the settings panel for a grid road network and vehicle simulation, and serves its values
 * to the simulation code through four input interfaces. The numeric text fields are clamped by the
 * On...Changed handlers while they are edited. They are read by getters that parse the text, fall
 * back to a default registered in Start, and write that default back into the field. Dropdown
 * handlers store the chosen road and algorithm modes and show only the controls each mode uses.
 * Button handlers refresh seeds, call the SimulationDirector inside RunProtected, which turns any
 * exception into a message window, and switch which buttons are available. GetSettings and
 * LoadSettings convert the whole panel to and from a UISettings object.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The class implements all four input interfaces itself, so GenerateMap, RegenerateIntersections
/// and RunSimulation pass this same object for each input argument, and every read goes through the
/// field getters below.
/// </summary>
public class UIManager : MonoBehaviour, IGeneratorInput, ISpawnDistributionInput, ITimeInput, IVehicleInput
{
    /// <summary>
    /// Maps each field to its default text, registered in Start. The get methods substitute it for
    /// missing text and write it back. PeekIntegerInputFieldValue substitutes it without writing. A
    /// field that was never registered has no entry, so looking it up throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<TMP_InputField, string> emptyInputFieldValues = new Dictionary<TMP_InputField, string>();

    /// <summary>
    /// Lower clamp bounds. MinRowsColumns and MinLanes are also the empty-field defaults for the
    /// grid size and lane fields.
    /// </summary>
    private const int MinRowsColumns = 1;
    private const int MinLanes = 1;

    private const int MinVehicles = 1;

    private const float MinTotalTime = 1;

    /// <summary>
    /// These bounds are read from Config once, when the type initializes, and keep those values
    /// afterwards.
    /// </summary>
    private static readonly int MaxRowsColumns = Config.GetSettings().GridSettings.MaxRowsColumns;
    private static readonly int MaxLanes = Config.GetSettings().GridSettings.MaxLanes;

    private static readonly int MaxVehicles = Config.GetSettings().VehicleUISettings.MaxVehicles;

    private static readonly float MinTimeScale = Config.GetSettings().VehicleUISettings.MinTimeScale;
    private static readonly float MaxTimeScale = Config.GetSettings().VehicleUISettings.MaxTimeScale;

    /// <summary>
    /// Total time is in effect bounded only from below, because any float that parses is at most
    /// float.MaxValue.
    /// </summary>
    private static readonly float MaxTotalTime = float.MaxValue;

    [Header("UI fields")]
    [SerializeField] private SimulationDirector simulationDirector = null;
    [SerializeField] private GameObject mainPanel = null;
    [SerializeField] private GameObject showUIButton = null;
    [SerializeField] private GameObject messageWindow = null;

    [Header("Generator settings")]
    [SerializeField] private TMP_InputField gridWidthInputField = null;
    [SerializeField] private TMP_InputField gridHeightInputField = null;
    [SerializeField] private GameObject generatorSeedGenerator = null;
    [SerializeField] private TMP_InputField generatorSeedInputField = null;
    [SerializeField] private Toggle regenerateSeedOnGenerationToggle = null;

    [Header("Main road settings")]
    [SerializeField] private TMP_Dropdown mainRoadSettingsDropdown = null;
    [SerializeField] private TMP_InputField mainRoadLaneCountInputField = null;
    [SerializeField] private Toggle oneWayMainRoadsToggle = null;
    [SerializeField] private TMP_InputField mainRoadsCountInputField = null;
    [SerializeField] private TMP_InputField horizontalMainRoadsInputField = null;
    [SerializeField] private TMP_InputField verticalMainRoadsInputField = null;

    [Header("Side road settings")]
    [SerializeField] private TMP_Dropdown sideRoadSettingsDropdown = null;
    [SerializeField] private TMP_InputField sideRoadLaneCountInputField = null;
    [SerializeField] private TMP_InputField sideRoadsCountInputField = null;
    [SerializeField] private TMP_InputField minSideRoadLanesInputField = null;
    [SerializeField] private TMP_InputField maxSideRoadLanesInputField = null;
    [SerializeField] private Toggle oneWaySideRoadsToggle = null;

    [Header("Algorithm settings")]
    [SerializeField] private TMP_Dropdown algorithmSettingsDropdown = null;
    [SerializeField] private GameObject algorithmsByCityDesignOptions = null;
    [SerializeField] private TMP_Dropdown mainRoadsIntersectionsDropdown = null;
    [SerializeField] private TMP_Dropdown mainRoadsElsewhereDropdown = null;
    [SerializeField] private TMP_Dropdown otherIntersectionsDropdown = null;
    [SerializeField] private GameObject algorithmsByTrafficOptions = null;
    [SerializeField] private TMP_InputField mostBusyIntersectionsCountInputField = null;
    [SerializeField] private TMP_Dropdown mostBusyIntersectionsAlgorithmDropdown = null;
    [SerializeField] private TMP_InputField leastBusyIntersectionsCountInputField = null;
    [SerializeField] private TMP_Dropdown leastBusyIntersectionsAlgorithmDropdown = null;
    [SerializeField] private TMP_Dropdown otherTrafficIntersectionsDropdown = null;
    [SerializeField] private RectTransform distributionHolder = null;
    [SerializeField] private RectTransform distributionContent = null;
    [SerializeField] private GameObject distributionInputFieldPrefab = null;
    /// <summary>
    /// Start creates one field per entry of Intersection.SubTypes, in the same order. Index i here,
    /// entry i of the probability list and option i of every algorithm dropdown therefore all refer
    /// to the same subtype.
    /// </summary>
    private TMP_InputField[] distributionInputFields = null;
    [SerializeField] private GameObject algorithmSeedGenerator = null;
    [SerializeField] private TMP_InputField algorithmSeedInputField = null;
    [SerializeField] private Toggle regenerateAlgorithmSeedToggle = null;

    [Header("Spawn distribution settings")]
    [SerializeField] private TMP_InputField mainRoadSpawnsInputField = null;
    [SerializeField] private TMP_InputField mainToMainSpawnInputField = null;
    [SerializeField] private TMP_InputField mainToSideSpawnInputField = null;
    [SerializeField] private TMP_InputField sideRoadSpawnsInputField = null;
    [SerializeField] private TMP_InputField sideToMainSpawnInputField = null;
    [SerializeField] private TMP_InputField sideToSideSpawnInputField = null;

    [Header("Traffic settings")]
    [SerializeField] private TMP_InputField vehiclesToSimulateInputField = null;
    [SerializeField] private TMP_InputField timeScaleInputField = null;
    [SerializeField] private TMP_InputField totalTimeInputField = null;
    [SerializeField] private TMP_InputField trafficSeedInputField = null;
    [SerializeField] private Toggle regenerateSeedOnRunToggle = null;

    [Header("Generator buttons")]
    [SerializeField] private Button generateButton = null;
    [SerializeField] private Button regenerateIntersectionsButton = null;
    [SerializeField] private Button editIntersectionsButton = null;
    [SerializeField] private Button stopEditingButton = null;

    [Header("Run buttons")]
    [SerializeField] private Button resetButton = null;
    [SerializeField] private Button runButton = null;

    [SerializeField] private TMP_InputField outputFolderInputField = null;

    /// <summary>
    /// These are set only by the dropdown handlers. Until a handler runs, each one holds the
    /// default value of its enum.
    /// </summary>
    private IGeneratorInput.MainRoadsType mainRoadsType;
    private IGeneratorInput.SideRoadsType sideRoadsType;
    private IGeneratorInput.AlgorithmChoiceType algorithmChoiceType;

    /// <summary>
    /// Defaults are registered before anything reads the fields, then the per-subtype controls are
    /// built, and the default settings file is loaded last. The load's writes then find every
    /// default and every distribution field already in place.
    /// </summary>
    private void Start()
    {
        SetupInputField(gridWidthInputField, MinRowsColumns.ToString());
        SetupInputField(gridHeightInputField, MinRowsColumns.ToString());
        SetupInputField(mainRoadLaneCountInputField, MinLanes.ToString());
        SetupInputField(mainRoadsCountInputField, 0.ToString());
        SetupInputField(horizontalMainRoadsInputField, 0.ToString());
        SetupInputField(verticalMainRoadsInputField, 0.ToString());
        SetupInputField(sideRoadLaneCountInputField, MinLanes.ToString());
        SetupInputField(sideRoadsCountInputField, 0.ToString());
        SetupInputField(minSideRoadLanesInputField, MinLanes.ToString());
        // The empty default for the max side lane field is MaxLanes. While max is empty, the peek
        // in OnMinSideRoadLanesChanged therefore caps min at the configured limit rather than at
        // 0.
        SetupInputField(maxSideRoadLanesInputField, MaxLanes.ToString());
        SetupInputField(generatorSeedInputField, 0.ToString());

        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
        // One option list is built here and shared by all six algorithm dropdowns.
        int optionCount = Intersection.SubTypes.Length;
        distributionInputFields = new TMP_InputField[optionCount];
        // Each row is the prefab's height plus a 5-unit gap, and the content is sized to fit every
        // row. With a 30-unit prefab and 4 subtypes, lineHeight is 35, the content is 140 tall,
        // and the rows sit at y 0, -35, -70 and -105.
        float lineHeight = distributionInputFieldPrefab.GetComponent<RectTransform>().sizeDelta.y + 5;
        distributionContent.sizeDelta = new Vector2(distributionContent.sizeDelta.x, optionCount * lineHeight);
        for (int i = 0; i < optionCount; i++)
        {
            string intersectionTypeName = Intersection.SubTypes[i].Name;
            options.Add(new TMP_Dropdown.OptionData(intersectionTypeName));
            GameObject distributionOption = Instantiate(distributionInputFieldPrefab, distributionContent);
            distributionOption.GetComponent<RectTransform>().localPosition = new Vector3(0, -lineHeight * i, 0);
            distributionOption.GetComponentInChildren<TMP_Text>().text = intersectionTypeName + " probability:";
            TMP_InputField input = distributionOption.GetComponentInChildren<TMP_InputField>();
            distributionInputFields[i] = input;
            // input is declared inside the loop body, so each lambda captures its own field rather
            // than the last one. The string argument from the event is ignored.
            input.onValueChanged.AddListener((_) => OnDistributionChanged(input));
            SetupInputField(input, 0.0f.ToString());
        }

        SetupInputField(algorithmSeedInputField, 0.ToString());
        SetAlgorithmDropdownOptions(mainRoadsIntersectionsDropdown, options);
        SetAlgorithmDropdownOptions(mainRoadsElsewhereDropdown, options);
        SetAlgorithmDropdownOptions(otherIntersectionsDropdown, options);
        SetupInputField(mostBusyIntersectionsCountInputField, 0.ToString());
        SetupInputField(leastBusyIntersectionsCountInputField, 0.ToString());
        SetAlgorithmDropdownOptions(mostBusyIntersectionsAlgorithmDropdown, options);
        SetAlgorithmDropdownOptions(leastBusyIntersectionsAlgorithmDropdown, options);
        SetAlgorithmDropdownOptions(otherTrafficIntersectionsDropdown, options);
        SetupInputField(mainRoadSpawnsInputField, 0.0f.ToString());
        SetupInputField(mainToMainSpawnInputField, 0.0f.ToString());
        SetupInputField(mainToSideSpawnInputField, 0.0f.ToString());
        SetupInputField(sideRoadSpawnsInputField, 0.0f.ToString());
        SetupInputField(sideToMainSpawnInputField, 0.0f.ToString());
        SetupInputField(sideToSideSpawnInputField, 0.0f.ToString());
        SetupInputField(vehiclesToSimulateInputField, 1.ToString());
        SetupInputField(timeScaleInputField, 1.0f.ToString());
        SetupInputField(totalTimeInputField, 1.0f.ToString());
        SetupInputField(trafficSeedInputField, 0.ToString());

        // If the file can't be read, RunProtected shows the error, settings stays null, and no
        // field is written.
        LoadSettings(Application.streamingAssetsPath + "/DefaultAIMCitySettings.json");
    }

    /// <summary>
    /// This only records the default. The field's current text is not touched until a getter finds
    /// it empty or unparsable.
    /// </summary>
    private void SetupInputField(TMP_InputField inputField, string emptyFieldValue)
    {
        emptyInputFieldValues[inputField] = emptyFieldValue;
    }

    /// <summary>
    /// Every algorithm dropdown gets the same list, so a dropdown's value is an index into
    /// Intersection.SubTypes. options[0] needs at least one subtype.
    /// </summary>
    private void SetAlgorithmDropdownOptions(TMP_Dropdown dropdown, List<TMP_Dropdown.OptionData> options)
    {
        dropdown.options = options;
        dropdown.itemText.text = options[0].text;
    }

    public void ShowUI()
    {
        showUIButton.SetActive(false);
        mainPanel.SetActive(true);
    }

    public void HideUI()
    {
        mainPanel.SetActive(false);
        showUIButton.SetActive(true);
    }

    /// <summary>
    /// The main panel is hidden while the message shows. OnMessageWindowOkButtonPressed reverses
    /// both steps.
    /// </summary>
    private void ShowMessage(string message)
    {
        mainPanel.SetActive(false);

        messageWindow.SetActive(true);
        messageWindow.GetComponentInChildren<TMP_Text>().text = message;
    }

    public void OnMessageWindowOkButtonPressed()
    {
        messageWindow.SetActive(false);

        mainPanel.SetActive(true);
    }

    /// <summary>
    /// The text is rewritten only when it parses and lies outside [minValue, maxValue]. Text that
    /// doesn't parse, such as an empty field or a lone minus sign mid-typing, stays as it is for
    /// the getters to handle. With maxValue 20, typing 25 becomes 20. With minValue 1, typing 0
    /// becomes 1. If writing the text raises the change event again, the new value is already in
    /// range and the second pass changes nothing.
    /// </summary>
    private void HandleIntegerInputField(TMP_InputField inputField, int minValue, int maxValue)
    {
        if (int.TryParse(inputField.text, out int value))
        {
            if (value < minValue)
            {
                inputField.text = minValue.ToString();
            }
            else if (value > maxValue)
            {
                inputField.text = maxValue.ToString();
            }
        }
    }

    /// <summary>
    /// Only empty text is replaced by the registered default. The default is written back so the
    /// field shows the value that was used. Any other text is parsed as it stands.
    /// </summary>
    private int GetIntegerInputFieldValue(TMP_InputField inputField)
    {
        if (inputField.text == "")
        {
            inputField.text = emptyInputFieldValues[inputField];
        }
        return int.Parse(inputField.text);
    }

    /// <summary>
    /// Reads a field for use as another field's bound without changing it. Unparsable text yields
    /// the registered default, but the field itself is left as typed.
    /// </summary>
    private int PeekIntegerInputFieldValue(TMP_InputField inputField)
    {
        if (!int.TryParse(inputField.text, out int value))
        {
            return int.Parse(emptyInputFieldValues[inputField]);
        }
        return value;
    }

    /// <summary>
    /// Same clamping rule as HandleIntegerInputField, using float parsing.
    /// </summary>
    private void HandleDecimalInputField(TMP_InputField inputField, float minValue, float maxValue)
    {
        if (float.TryParse(inputField.text, out float value))
        {
            if (value < minValue)
            {
                inputField.text = minValue.ToString();
            }
            else if (value > maxValue)
            {
                inputField.text = maxValue.ToString();
            }
        }
    }

    /// <summary>
    /// Unlike the integer getter, any text that float.TryParse rejects, not only empty text, is
    /// replaced by the default and written back. For example, "abc" in a distribution field becomes
    /// "0" before parsing.
    /// </summary>
    private float GetDecimalInputFieldValue(TMP_InputField inputField)
    {
        if (!float.TryParse(inputField.text, out float value))
        {
            inputField.text = emptyInputFieldValues[inputField];
        }
        return float.Parse(inputField.text);
    }

    /// <summary>
    /// Width is clamped first, so the peeks below read the clamped width. Width bounds the vertical
    /// main roads and, together with height, the Turning road count, so both are clamped again. For
    /// example, with vertical roads at 8, changing width to 5 turns vertical roads into 5.
    /// </summary>
    public void OnGridWidthChanged()
    {
        HandleIntegerInputField(gridWidthInputField, MinRowsColumns, MaxRowsColumns);
        OnVerticalMainRoadsChanged();
        OnMainRoadsCountChanged();
    }

    /// <summary>
    /// Height is clamped first, then the horizontal main roads and the main roads count it bounds
    /// are clamped again.
    /// </summary>
    public void OnGridHeightChanged()
    {
        HandleIntegerInputField(gridHeightInputField, MinRowsColumns, MaxRowsColumns);
        OnHorizontalMainRoadsChanged();
        OnMainRoadsCountChanged();
    }

    int IGeneratorInput.GetGridWidth()
    {
        return GetIntegerInputFieldValue(gridWidthInputField);
    }

    int IGeneratorInput.GetGridHeight()
    {
        return GetIntegerInputFieldValue(gridHeightInputField);
    }

    public void OnGeneratorSeedChanged()
    {
        HandleIntegerInputField(generatorSeedInputField, int.MinValue, int.MaxValue);
    }

    public void OnRegenerateSeedOnGenerationToggleChanged()
    {
        // While regeneration is on, GenerateMap overwrites this seed, so the field is made
        // non-editable.
        generatorSeedInputField.interactable = !regenerateSeedOnGenerationToggle.isOn;
    }

    int IGeneratorInput.GetGeneratorSeed()
    {
        return GetIntegerInputFieldValue(generatorSeedInputField);
    }

    /// <summary>
    /// The generator seed controls are shown when either the main or the side road dropdown selects
    /// Random. Both dropdown handlers call this, since either change can flip the result.
    /// </summary>
    private void HandleGeneratorSeedGeneratorVisibility()
    {
        generatorSeedGenerator.SetActive(mainRoadsType == IGeneratorInput.MainRoadsType.Random || sideRoadsType == IGeneratorInput.SideRoadsType.Random);
    }

    public void OnSelectedMainRoadsTypeChanged(TMP_Dropdown dropdown)
    {
        // All type-specific fields are hidden first, and the selected case then shows only its
        // own. The dropdown indices 0 to 3 must match the order of the dropdown's options.
        mainRoadLaneCountInputField.gameObject.SetActive(false);
        oneWayMainRoadsToggle.gameObject.SetActive(false);
        verticalMainRoadsInputField.gameObject.SetActive(false);
        horizontalMainRoadsInputField.gameObject.SetActive(false);
        mainRoadsCountInputField.gameObject.SetActive(false);

        switch (dropdown.value)
        {
            case 0: // NO_MAIN_ROADS
                mainRoadsType = IGeneratorInput.MainRoadsType.NoMainRoads;
                break;

            case 1: // STANDARD
                mainRoadsType = IGeneratorInput.MainRoadsType.Standard;
                mainRoadLaneCountInputField.gameObject.SetActive(true);
                oneWayMainRoadsToggle.gameObject.SetActive(true);
                verticalMainRoadsInputField.gameObject.SetActive(true);
                horizontalMainRoadsInputField.gameObject.SetActive(true);
                break;

            case 2: // RANDOM
                mainRoadsType = IGeneratorInput.MainRoadsType.Random;
                mainRoadLaneCountInputField.gameObject.SetActive(true);
                oneWayMainRoadsToggle.gameObject.SetActive(true);
                mainRoadsCountInputField.gameObject.SetActive(true);
                break;

            case 3: // TURNING
                mainRoadsType = IGeneratorInput.MainRoadsType.Turning;
                mainRoadLaneCountInputField.gameObject.SetActive(true);
                oneWayMainRoadsToggle.gameObject.SetActive(true);
                mainRoadsCountInputField.gameObject.SetActive(true);
                break;
        }

        HandleGeneratorSeedGeneratorVisibility();
    }

    IGeneratorInput.MainRoadsType IGeneratorInput.GetMainRoadsType()
    {
        return mainRoadsType;
    }

    public void OnMainRoadLaneCountChanged()
    {
        HandleIntegerInputField(mainRoadLaneCountInputField, MinLanes, MaxLanes);
    }

    int IGeneratorInput.GetMainRoadLaneCount()
    {
        return GetIntegerInputFieldValue(mainRoadLaneCountInputField);
    }

    bool IGeneratorInput.AreMainRoadsOneWay()
    {
        return oneWayMainRoadsToggle.isOn;
    }

    /// <summary>
    /// Horizontal main roads range from 0 up to the grid height. The height is peeked, so a
    /// half-typed height field is not overwritten by this check.
    /// </summary>
    public void OnHorizontalMainRoadsChanged()
    {
        HandleIntegerInputField(horizontalMainRoadsInputField, 0, PeekIntegerInputFieldValue(gridHeightInputField));
    }

    int IGeneratorInput.GetHorizontalMainRoads()
    {
        return GetIntegerInputFieldValue(horizontalMainRoadsInputField);
    }

    public void OnVerticalMainRoadsChanged()
    {
        // Vertical main roads range from 0 up to the grid width, read the same way.
        HandleIntegerInputField(verticalMainRoadsInputField, 0, PeekIntegerInputFieldValue(gridWidthInputField));
    }

    int IGeneratorInput.GetVerticalMainRoads()
    {
        return GetIntegerInputFieldValue(verticalMainRoadsInputField);
    }

    public void OnMainRoadsCountChanged()
    {
        // In Turning mode the count is capped at the smaller grid side; in other modes it is
        // bounded only at 0. With width 8 and height 5, Turning allows at most 5. The cap uses
        // mainRoadsType as it stands when this runs.
        HandleIntegerInputField(mainRoadsCountInputField, 0, mainRoadsType == IGeneratorInput.MainRoadsType.Turning ? Math.Min(PeekIntegerInputFieldValue(gridWidthInputField), PeekIntegerInputFieldValue(gridHeightInputField))
                                                                                                                   : int.MaxValue);
    }

    int IGeneratorInput.GetMainRoadsCount()
    {
        return GetIntegerInputFieldValue(mainRoadsCountInputField);
    }

    /// <summary>
    /// Follows the hide-then-show pattern of the main road handler. Cases 0 and 1 must match the
    /// order of the dropdown's options.
    /// </summary>
    public void OnSelectedSideRoadsTypeChanged(TMP_Dropdown dropdown)
    {
        sideRoadLaneCountInputField.gameObject.SetActive(false);
        sideRoadsCountInputField.gameObject.SetActive(false);
        minSideRoadLanesInputField.gameObject.SetActive(false);
        maxSideRoadLanesInputField.gameObject.SetActive(false);
        oneWaySideRoadsToggle.gameObject.SetActive(false);

        switch (dropdown.value)
        {
            case 0: // FILL_GRID
                sideRoadsType = IGeneratorInput.SideRoadsType.FillGrid;
                sideRoadLaneCountInputField.gameObject.SetActive(true);
                break;

            case 1: // RANDOM
                sideRoadsType = IGeneratorInput.SideRoadsType.Random;
                sideRoadsCountInputField.gameObject.SetActive(true);
                minSideRoadLanesInputField.gameObject.SetActive(true);
                maxSideRoadLanesInputField.gameObject.SetActive(true);
                oneWaySideRoadsToggle.gameObject.SetActive(true);
                break;
        }

        HandleGeneratorSeedGeneratorVisibility();
    }

    IGeneratorInput.SideRoadsType IGeneratorInput.GetSideRoadsType()
    {
        return sideRoadsType;
    }

    public void OnSideRoadLaneCountChanged()
    {
        HandleIntegerInputField(sideRoadLaneCountInputField, MinLanes, MaxLanes);
    }

    int IGeneratorInput.GetSideRoadLaneCount()
    {
        return GetIntegerInputFieldValue(sideRoadLaneCountInputField);
    }

    public void OnSideRoadsCountChanged()
    {
        // Only the lower bound of 0 matters here.
        HandleIntegerInputField(sideRoadsCountInputField, 0, int.MaxValue);
    }

    int IGeneratorInput.GetSideRoadsCount()
    {
        return GetIntegerInputFieldValue(sideRoadsCountInputField);
    }

    public void OnMinSideRoadLanesChanged()
    {
        // Min and max side lanes bound each other. With max at 3, typing 5 into min gives 3. With
        // min at 2, typing 1 into max gives 2.
        HandleIntegerInputField(minSideRoadLanesInputField, MinLanes, PeekIntegerInputFieldValue(maxSideRoadLanesInputField));
    }

    int IGeneratorInput.GetMinSideRoadLanes()
    {
        return GetIntegerInputFieldValue(minSideRoadLanesInputField);
    }

    public void OnMaxSideRoadLanesChanged()
    {
        HandleIntegerInputField(maxSideRoadLanesInputField, PeekIntegerInputFieldValue(minSideRoadLanesInputField), MaxLanes);
    }

    int IGeneratorInput.GetMaxSideRoadLanes()
    {
        return GetIntegerInputFieldValue(maxSideRoadLanesInputField);
    }

    bool IGeneratorInput.AreSideRoadsOneWay()
    {
        return oneWaySideRoadsToggle.isOn;
    }

    /// <summary>
    /// Every algorithm panel is hidden, then the one for the chosen mode is shown. The algorithm
    /// seed controls appear only in Random mode, together with the probability fields.
    /// </summary>
    public void OnSelectedAlgorithmChoiceTypeChanged(TMP_Dropdown dropdown)
    {
        algorithmsByCityDesignOptions.SetActive(false);
        algorithmsByTrafficOptions.SetActive(false);
        distributionHolder.gameObject.SetActive(false);
        algorithmSeedGenerator.SetActive(false);

        switch (dropdown.value)
        {
            case 0: // BY_CITY_DESIGN
                algorithmChoiceType = IGeneratorInput.AlgorithmChoiceType.ByCityDesign;
                algorithmsByCityDesignOptions.SetActive(true);
                break;

            case 1: // BY_TRAFFIC
                algorithmChoiceType = IGeneratorInput.AlgorithmChoiceType.ByTraffic;
                algorithmsByTrafficOptions.SetActive(true);
                break;

            case 2: // RANDOM
                algorithmChoiceType = IGeneratorInput.AlgorithmChoiceType.Random;
                distributionHolder.gameObject.SetActive(true);
                algorithmSeedGenerator.SetActive(true);
                break;
        }
    }

    IGeneratorInput.AlgorithmChoiceType IGeneratorInput.GetAlgorithmChoiceType()
    {
        return algorithmChoiceType;
    }

    /// <summary>
    /// These indices are positions in Intersection.SubTypes, because Start gave every algorithm
    /// dropdown that list.
    /// </summary>
    int IGeneratorInput.GetMainRoadsIntersectionsAlgorithmIndex()
    {
        return mainRoadsIntersectionsDropdown.value;
    }

    int IGeneratorInput.GetMainRoadsElsewhereAlgorithmIndex()
    {
        return mainRoadsElsewhereDropdown.value;
    }

    int IGeneratorInput.GetOtherIntersectionsAlgorithmIndex()
    {
        return otherIntersectionsDropdown.value;
    }

    int IGeneratorInput.GetMostBusyIntersectionsCount()
    {
        return GetIntegerInputFieldValue(mostBusyIntersectionsCountInputField);
    }

    public void OnMostBusyIntersectionsCountChanged()
    {
        // Counts are clamped at 0 from below only.
        HandleIntegerInputField(mostBusyIntersectionsCountInputField, 0, int.MaxValue);
    }

    int IGeneratorInput.GetMostBusyIntersectionsAlgorithmIndex()
    {
        return mostBusyIntersectionsAlgorithmDropdown.value;
    }

    int IGeneratorInput.GetLeastBusyIntersectionsCount()
    {
        return GetIntegerInputFieldValue(leastBusyIntersectionsCountInputField);
    }

    public void OnLeastBusyIntersectionsCountChanged()
    {
        HandleIntegerInputField(leastBusyIntersectionsCountInputField, 0, int.MaxValue);
    }

    int IGeneratorInput.GetLeastBusyIntersectionsAlgorithmIndex()
    {
        return leastBusyIntersectionsAlgorithmDropdown.value;
    }

    int IGeneratorInput.GetOtherTrafficIntersectionsAlgorithmIndex()
    {
        return otherTrafficIntersectionsDropdown.value;
    }

    /// <summary>
    /// Probabilities are clamped at 0 from below only. Nothing here requires them to sum to 1.
    /// </summary>
    public void OnDistributionChanged(TMP_InputField inputField)
    {
        HandleDecimalInputField(inputField, 0, float.MaxValue);
    }

    /// <summary>
    /// Returns one weight per subtype, in SubTypes order. Unparsable entries become 0 in their
    /// field as they are read.
    /// </summary>
    IReadOnlyList<float> IGeneratorInput.GetAlgorithmProbabilityDistribution()
    {
        float[] distribution = new float[distributionInputFields.Length];
        for (int i = 0; i < distributionInputFields.Length; i++)
        {
            distribution[i] = GetDecimalInputFieldValue(distributionInputFields[i]);
        }
        return distribution;
    }

    public void OnAlgorithmSeedChanged()
    {
        HandleIntegerInputField(algorithmSeedInputField, int.MinValue, int.MaxValue);
    }

    public void OnRegenerateAlgorithmSeedToggleChanged()
    {
        // While regeneration is on, GenerateMap and RegenerateIntersections overwrite this seed,
        // so the field is made non-editable.
        algorithmSeedInputField.interactable = !regenerateAlgorithmSeedToggle.isOn;
    }

    int IGeneratorInput.GetAlgorithmSeed()
    {
        return GetIntegerInputFieldValue(algorithmSeedInputField);
    }

    public void OnSpawnDistributionChanged(TMP_InputField inputField)
    {
        HandleDecimalInputField(inputField, 0, float.MaxValue);
    }

    /// <summary>
    /// The road class's spawn share is clamped, and its two split fields are locked while that
    /// share is zero or unparsable. For example, main spawns set to 0 disables main-to-main and
    /// main-to-side, and 0.3 enables them again.
    /// </summary>
    public void OnSpawnDistributionChanged(TMP_InputField spawnInputField, TMP_InputField toMainSpawnInputField, TMP_InputField toSideSpawnInputField)
    {
        OnSpawnDistributionChanged(spawnInputField);

        // The TryParse check runs first, so an empty or half-typed share also locks the split
        // fields and float.Parse never sees it. "0.0" parses to 0 and counts as zero.
        if (!float.TryParse(spawnInputField.text, out float _) || float.Parse(spawnInputField.text) == 0.0f)
        {
            toMainSpawnInputField.interactable = false;
            toSideSpawnInputField.interactable = false;
            return;
        }

        toMainSpawnInputField.interactable = true;
        toSideSpawnInputField.interactable = true;
    }

    public void OnMainRoadSpawnsChanged()
    {
        OnSpawnDistributionChanged(mainRoadSpawnsInputField, mainToMainSpawnInputField, mainToSideSpawnInputField);
    }

    public void OnSideRoadSpawnsChanged()
    {
        OnSpawnDistributionChanged(sideRoadSpawnsInputField, sideToMainSpawnInputField, sideToSideSpawnInputField);
    }

    /// <summary>
    /// Returns inputField's value, except when both fields of the pair are zero. Then both are set
    /// to 0.5 and 0.5 is returned. The partner getter calls this with the fields swapped and then
    /// reads 0.5 as well. For example, with main and side both 0, GetMainRoadSpawns writes 0.5 to
    /// both and returns 0.5, and GetSideRoadSpawns then returns 0.5. Unparsable text is first
    /// turned into its default of 0.
    /// </summary>
    private float CheckSpawnInputFieldsNotZero(TMP_InputField inputField, TMP_InputField otherInputField)
    {
        float value = GetDecimalInputFieldValue(inputField);
        float otherValue = GetDecimalInputFieldValue(otherInputField);
        if (value == 0.0f && otherValue == 0.0f)
        {
            inputField.text = 0.5f.ToString();
            otherInputField.text = 0.5f.ToString();
            return 0.5f;
        }
        return value;
    }

    /// <summary>
    /// Main and side shares form one pair. Main-to-main with main-to-side, and side-to-main with
    /// side-to-side, are the other two.
    /// </summary>
    float ISpawnDistributionInput.GetMainRoadSpawns()
    {
        return CheckSpawnInputFieldsNotZero(mainRoadSpawnsInputField, sideRoadSpawnsInputField);
    }

    float ISpawnDistributionInput.GetMainToMainSpawns()
    {
        return CheckSpawnInputFieldsNotZero(mainToMainSpawnInputField, mainToSideSpawnInputField);
    }

    float ISpawnDistributionInput.GetMainToSideSpawns()
    {
        return CheckSpawnInputFieldsNotZero(mainToSideSpawnInputField, mainToMainSpawnInputField);
    }

    float ISpawnDistributionInput.GetSideRoadSpawns()
    {
        return CheckSpawnInputFieldsNotZero(sideRoadSpawnsInputField, mainRoadSpawnsInputField);
    }

    float ISpawnDistributionInput.GetSideToMainSpawns()
    {
        return CheckSpawnInputFieldsNotZero(sideToMainSpawnInputField, sideToSideSpawnInputField);
    }

    float ISpawnDistributionInput.GetSideToSideSpawns()
    {
        return CheckSpawnInputFieldsNotZero(sideToSideSpawnInputField, sideToMainSpawnInputField);
    }

    public void OnVehiclesChanged()
    {
        // The vehicle count is clamped between 1 and the configured maximum.
        HandleIntegerInputField(vehiclesToSimulateInputField, MinVehicles, MaxVehicles);
    }

    public void OnTimeScaleChanged()
    {
        // The time scale bounds come from the VehicleUISettings section of Config.
        HandleDecimalInputField(timeScaleInputField, MinTimeScale, MaxTimeScale);
    }

    public void OnTotalTimeChanged()
    {
        // Total time is at least 1.
        HandleDecimalInputField(totalTimeInputField, MinTotalTime, MaxTotalTime);
    }

    public void OnTrafficSeedChanged()
    {
        HandleIntegerInputField(trafficSeedInputField, int.MinValue, int.MaxValue);
    }

    public void OnRegenerateSeedOnRunToggleChanged()
    {
        trafficSeedInputField.interactable = !regenerateSeedOnRunToggle.isOn;
    }

    int IVehicleInput.GetVehicleCount()
    {
        return GetIntegerInputFieldValue(vehiclesToSimulateInputField);
    }

    int IVehicleInput.GetTrafficSeed()
    {
        return GetIntegerInputFieldValue(trafficSeedInputField);
    }

    float ITimeInput.GetTimeScale()
    {
        return GetDecimalInputFieldValue(timeScaleInputField);
    }

    float ITimeInput.GetTotalTime()
    {
        return GetDecimalInputFieldValue(totalTimeInputField);
    }

    /// <summary>
    /// An exception while reading the file is caught and shown, which leaves settings null, so
    /// nothing is written. Values are written as field text or as dropdown indices. The road-type
    /// indices follow the case order of the type handlers.
    /// </summary>
    private void LoadSettings(string path)
    {
        UISettings settings = null;
        RunProtected(() => settings = UISettings.LoadFromFile(path));

        if (settings != null)
        {
            // The grid size is written before the main road fields, because their clamps peek at
            // it.
            LoadValue(gridWidthInputField, settings.GridSettings.GridWidth);
            LoadValue(gridHeightInputField, settings.GridSettings.GridHeight);
            LoadValue(generatorSeedInputField, settings.GridSettings.GeneratorSeed);
            regenerateSeedOnGenerationToggle.isOn = settings.GridSettings.RegenerateOnGeneration;

            // mainRoadsType itself is changed only in OnSelectedMainRoadsTypeChanged, not here.
            mainRoadSettingsDropdown.value = settings.MainRoadSettings.SelectedTypeIndex;
            LoadValue(mainRoadLaneCountInputField, settings.MainRoadSettings.LaneCount);
            oneWayMainRoadsToggle.isOn = settings.MainRoadSettings.OneWayRoads;
            LoadValue(mainRoadsCountInputField, settings.MainRoadSettings.RoadsCount);
            LoadValue(horizontalMainRoadsInputField, settings.MainRoadSettings.HorizontalRoads);
            LoadValue(verticalMainRoadsInputField, settings.MainRoadSettings.VerticalRoads);

            sideRoadSettingsDropdown.value = settings.SideRoadSettings.SelectedTypeIndex;
            LoadValue(sideRoadLaneCountInputField, settings.SideRoadSettings.LaneCount);
            LoadValue(sideRoadsCountInputField, settings.SideRoadSettings.RoadsCount);
            // Each bound clamps the other, so the minimum is lowered before the saved pair loads.
            LoadValue(minSideRoadLanesInputField, MinLanes);
            LoadValue(maxSideRoadLanesInputField, settings.SideRoadSettings.MaxSideRoadLanes);
            LoadValue(minSideRoadLanesInputField, settings.SideRoadSettings.MinSideRoadLanes);
            oneWaySideRoadsToggle.isOn = settings.SideRoadSettings.OneWayRoads;

            algorithmSettingsDropdown.value = settings.AlgorithmSettings.SelectedTypeIndex;
            mainRoadsIntersectionsDropdown.value = settings.AlgorithmSettings.MainRoadsIntersectionsAlgorithmIndex;
            mainRoadsElsewhereDropdown.value = settings.AlgorithmSettings.MainRoadsElsewhereAlgorithmIndex;
            otherIntersectionsDropdown.value = settings.AlgorithmSettings.OtherIntersectionsAlgorithmIndex;
            LoadValue(mostBusyIntersectionsCountInputField, settings.AlgorithmSettings.FirstMostBusyIntersectionsCount);
            mostBusyIntersectionsAlgorithmDropdown.value = settings.AlgorithmSettings.FirstMostBusyIntersectionsAlgorithmIndex;
            LoadValue(leastBusyIntersectionsCountInputField, settings.AlgorithmSettings.LastLeastBusyIntersectionsCount);
            leastBusyIntersectionsAlgorithmDropdown.value = settings.AlgorithmSettings.LastLeastBusyIntersectionsAlgorithmIndex;
            otherTrafficIntersectionsDropdown.value = settings.AlgorithmSettings.OtherTrafficIntersectionsAlgorithmIndex;
            // Entries are matched by position. The saved AlgorithmProbabilities needs at least one
            // entry per intersection subtype, and any extra entries are ignored.
            for (int i = 0; i < distributionInputFields.Length; i++)
            {
                LoadValue(distributionInputFields[i], settings.AlgorithmSettings.AlgorithmProbabilities[i]);
            }
            LoadValue(algorithmSeedInputField, settings.AlgorithmSettings.GeneratorSeed);
            regenerateAlgorithmSeedToggle.isOn = settings.AlgorithmSettings.RegenerateOnGeneration;

            LoadValue(mainRoadSpawnsInputField, settings.SpawnDistributionSettings.MainRoadSpawns);
            LoadValue(mainToMainSpawnInputField, settings.SpawnDistributionSettings.MainToMainSpawns);
            LoadValue(mainToSideSpawnInputField, settings.SpawnDistributionSettings.MainToSideSpawns);
            LoadValue(sideRoadSpawnsInputField, settings.SpawnDistributionSettings.SideRoadSpawns);
            LoadValue(sideToMainSpawnInputField, settings.SpawnDistributionSettings.SideToMainSpawns);
            LoadValue(sideToSideSpawnInputField, settings.SpawnDistributionSettings.SideToSideSpawns);

            LoadValue(vehiclesToSimulateInputField, settings.VehicleUISettings.VehiclesToSimulate);
            LoadValue(timeScaleInputField, settings.VehicleUISettings.TimeScale);
            LoadValue(totalTimeInputField, settings.VehicleUISettings.TotalTime);
            LoadValue(trafficSeedInputField, settings.VehicleUISettings.GeneratorSeed);
            regenerateSeedOnRunToggle.isOn = settings.VehicleUISettings.RegenerateOnGeneration;
        }
    }

    public void LoadSettings()
    {
        // An empty result, as when the dialog is cancelled, loads nothing. Only the first returned
        // path is used.
        string[] path = SFB.StandaloneFileBrowser.OpenFilePanel("Load settings", ".", "json", false);

        if (path.Length != 0)
        {
            LoadSettings(path[0]);
        }
    }

    /// <summary>
    /// Writes value.ToString() into the field. Nothing is validated or clamped at this point.
    /// </summary>
    private void LoadValue<T>(TMP_InputField inputField, T value)
    {
        inputField.text = value.ToString();
    }

    /// <summary>
    /// Takes a snapshot of the whole panel through the same getters the generator uses, so empty or
    /// unparsable fields are rewritten to their defaults as a side effect. Spawn shares are read
    /// directly rather than through CheckSpawnInputFieldsNotZero, so a pair that is zero on both
    /// sides is saved as zeros.
    /// </summary>
    public UISettings GetSettings()
    {
        GridSettings gridSettings = new GridSettings(GetIntegerInputFieldValue(gridWidthInputField), GetIntegerInputFieldValue(gridHeightInputField), GetIntegerInputFieldValue(generatorSeedInputField)
                                                   , regenerateSeedOnGenerationToggle.isOn);

        MainRoadSettings mainRoadSettings = new MainRoadSettings(mainRoadSettingsDropdown.value, GetIntegerInputFieldValue(mainRoadLaneCountInputField), oneWayMainRoadsToggle.isOn
                                                               , GetIntegerInputFieldValue(mainRoadsCountInputField), GetIntegerInputFieldValue(horizontalMainRoadsInputField)
                                                               , GetIntegerInputFieldValue(verticalMainRoadsInputField));
        SideRoadSettings sideRoadSettings = new SideRoadSettings(sideRoadSettingsDropdown.value, GetIntegerInputFieldValue(sideRoadLaneCountInputField)
                                                               , GetIntegerInputFieldValue(sideRoadsCountInputField), GetIntegerInputFieldValue(minSideRoadLanesInputField)
                                                               , GetIntegerInputFieldValue(maxSideRoadLanesInputField), oneWaySideRoadsToggle.isOn);

        // The probabilities are collected in SubTypes order, the same order LoadSettings reads
        // them back.
        List<float> probabilities = new List<float>();
        for (int i = 0; i < distributionInputFields.Length; i++)
        {
            probabilities.Add(GetDecimalInputFieldValue(distributionInputFields[i]));
        }
        AlgorithmSettings algorithmSettings = new AlgorithmSettings(algorithmSettingsDropdown.value, mainRoadsIntersectionsDropdown.value, mainRoadsElsewhereDropdown.value
                                                                  , otherIntersectionsDropdown.value, GetIntegerInputFieldValue(mostBusyIntersectionsCountInputField)
                                                                  , mostBusyIntersectionsAlgorithmDropdown.value, GetIntegerInputFieldValue(leastBusyIntersectionsCountInputField)
                                                                  , leastBusyIntersectionsAlgorithmDropdown.value, otherTrafficIntersectionsDropdown.value, probabilities
                                                                  , GetIntegerInputFieldValue(algorithmSeedInputField), regenerateAlgorithmSeedToggle.isOn);

        SpawnDistributionSettings spawnDistributionSettings = new SpawnDistributionSettings(GetDecimalInputFieldValue(mainRoadSpawnsInputField)
                                                                                          , GetDecimalInputFieldValue(mainToMainSpawnInputField)
                                                                                          , GetDecimalInputFieldValue(mainToSideSpawnInputField)
                                                                                          , GetDecimalInputFieldValue(sideRoadSpawnsInputField)
                                                                                          , GetDecimalInputFieldValue(sideToMainSpawnInputField)
                                                                                          , GetDecimalInputFieldValue(sideToSideSpawnInputField));

        VehicleUISettings vehicleUISettings = new VehicleUISettings(GetIntegerInputFieldValue(vehiclesToSimulateInputField), GetDecimalInputFieldValue(timeScaleInputField)
                                                                  , GetDecimalInputFieldValue(totalTimeInputField), GetIntegerInputFieldValue(trafficSeedInputField)
                                                                  , regenerateSeedOnRunToggle.isOn);
        return new UISettings(gridSettings, mainRoadSettings, sideRoadSettings, algorithmSettings, spawnDistributionSettings, vehicleUISettings);
    }

    /// <summary>
    /// Serialization and file errors are shown in the message window instead of propagating to the
    /// caller.
    /// </summary>
    public void SaveSettings(string path)
    {
        RunProtected(() => GetSettings().SaveToFile(path));
    }

    public void SaveSettings()
    {
        // An empty path, as when the dialog is cancelled, saves nothing.
        string path = SFB.StandaloneFileBrowser.SaveFilePanel("Save settings", ".", "AIMCitySettings.json", "json");

        if (path != "")
        {
            SaveSettings(path);
        }
    }

    /// <summary>
    /// Fresh seeds are written into their fields before the director runs. The director then reads
    /// them through the getters, and a later save records the seeds that were used. In an unchecked
    /// context, (int)DateTime.Now.Ticks keeps the low 32 bits of the tick count, so the seed can be
    /// negative.
    /// </summary>
    public void GenerateMap()
    {
        if (regenerateSeedOnGenerationToggle.isOn)
        {
            int seed = (int)DateTime.Now.Ticks;
            generatorSeedInputField.text = seed.ToString();
        }
        if (regenerateAlgorithmSeedToggle.isOn)
        {
            int seed = (int)DateTime.Now.Ticks;
            algorithmSeedInputField.text = seed.ToString();
        }
        RunProtected(() => simulationDirector.GenerateMap(this, this));
        // These buttons are enabled after the call, whether it returned normally or its exception
        // was shown.
        regenerateIntersectionsButton.interactable = true;
        editIntersectionsButton.interactable = true;
        runButton.interactable = true;
    }

    /// <summary>
    /// Only the algorithm seed is refreshed here. The generator seed field is left as it is.
    /// </summary>
    public void RegenerateIntersections()
    {
        if (regenerateAlgorithmSeedToggle.isOn)
        {
            int seed = (int)DateTime.Now.Ticks;
            algorithmSeedInputField.text = seed.ToString();
        }
        RunProtected(() => simulationDirector.RegenerateIntersections(this, this));
    }

    /// <summary>
    /// Editing and running exclude each other. Run is disabled while editing, and the Edit and Stop
    /// buttons swap so only the matching action is offered.
    /// </summary>
    public void EditIntersections(bool enabled)
    {
        if (enabled)
        {
            editIntersectionsButton.gameObject.SetActive(false);
            stopEditingButton.gameObject.SetActive(true);
            runButton.interactable = false;
        }
        else
        {
            editIntersectionsButton.gameObject.SetActive(true);
            stopEditingButton.gameObject.SetActive(false);
            runButton.interactable = true;
        }
        simulationDirector.EditIntersections(enabled);
    }

    /// <summary>
    /// OnSimulationFinished runs whether or not the reset raised, because RunProtected absorbs the
    /// exception.
    /// </summary>
    public void ResetSimulation()
    {
        RunProtected(() => simulationDirector.ResetSimulation());
        OnSimulationFinished();
    }

    /// <summary>
    /// Generation, editing and running are locked, and only Reset is left enabled; ResetSimulation
    /// unlocks them through OnSimulationFinished. The traffic seed is refreshed before GetSettings,
    /// so the snapshot passed to the director carries the seed in use.
    /// </summary>
    public void RunSimulation()
    {
        generateButton.interactable = false;
        regenerateIntersectionsButton.interactable = false;
        editIntersectionsButton.interactable = false;
        runButton.interactable = false;
        resetButton.interactable = true;

        if (regenerateSeedOnRunToggle.isOn)
        {
            int seed = (int)DateTime.Now.Ticks;
            trafficSeedInputField.text = seed.ToString();
        }

        RunProtected(() => simulationDirector.RunSimulation(this, this, this, GetSettings()));
    }

    /// <summary>
    /// Reverses every button state that RunSimulation sets.
    /// </summary>
    public void OnSimulationFinished()
    {
        generateButton.interactable = true;
        regenerateIntersectionsButton.interactable = true;
        editIntersectionsButton.interactable = true;
        runButton.interactable = true;
        resetButton.interactable = false;
    }

    /// <summary>
    /// Returned exactly as typed. This field has no registered default and is not validated.
    /// </summary>
    public string GetOutputFolderName()
    {
        return outputFolderInputField.text;
    }

    public void Exit()
    {
        Application.Quit();
    }

    /// <summary>
    /// Any exception from the action is shown by its message and not rethrown, so the code after a
    /// RunProtected call still runs.
    /// </summary>
    private void RunProtected(Action action)
    {
        try
        {
            action.Invoke();
        }
        catch (Exception e)
        {
            ShowMessage(e.Message);
        }
    }
}
