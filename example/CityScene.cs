/*
 * Assembles the scene in code and fills the components' private serialized fields by reflection.
 * Building runs in dependency order: first the holders and prefabs, then the spawn manager and map
 * generator, then the director that points to them, and last the panel. Each of the panel's
 * serialized fields gets the director, a row prefab or a new UI object under one canvas object. At
 * the end the constructor sets the panel's starting state and attaches the panel's handlers to its
 * input fields, toggles and dropdowns, and Get lets callers read any panel field afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the scene as the engine would load it: the camera, the director with its spawn manager
/// and map generator, the settings panel with every reference it has, and the prefabs, with the
/// panel's events wired as the inspector wires them.
/// </summary>
public class CityScene
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public CameraController Camera { get; }
    public SimulationDirector Director { get; }
    public UIManager Panel { get; }
    /// <summary>
    /// Shared by the map generator, which puts each intersection object under it, and by the
    /// director; Program walks its children to find the markers.
    /// </summary>
    public Transform IntersectionHolder { get; }
    public Transform VehiclesHolder { get; }

    public CityScene()
    {
        var cameraObject = new GameObject("Main Camera");
        cameraObject.AddComponent<UnityEngine.Camera>();
        // With the 45 degree pitch, the view line from (0, 100, -100) meets the ground at the
        // origin, where MapGenerator places grid point 0 0.
        cameraObject.transform.position = new Vector3(0, 100, -100);
        cameraObject.transform.eulerAngles = new Vector3(45, 0, 0);
        Camera = cameraObject.AddComponent<CameraController>();

        IntersectionHolder = new GameObject("Intersections").transform;
        VehiclesHolder = new GameObject("Vehicles").transform;

        var spawnManager = new GameObject("Spawn Manager").AddComponent<SpawnManager>();
        Set(spawnManager, "vehiclePrefab", CreateVehiclePrefab());
        // Set passes the value to FieldInfo.SetValue as given, so its type must fit the field: the
        // spawn manager takes the holder's GameObject while the map generator takes Transforms.
        Set(spawnManager, "vehiclesHolder", VehiclesHolder.gameObject);

        var mapGenerator = new GameObject("Map Generator").AddComponent<MapGenerator>();
        Set(mapGenerator, "intersectionHolder", IntersectionHolder);
        Set(mapGenerator, "waypointHolder", new GameObject("Waypoints").transform);
        Set(mapGenerator, "intersectionMarkerPrefab", CreateMarkerPrefab());

        Director = new GameObject("Simulation Director").AddComponent<SimulationDirector>();
        // The names must match the declared fields exactly; a wrong name makes GetField return
        // null and Set fail with a NullReferenceException.
        Set(Director, "spawnManagerField", spawnManager);
        Set(Director, "mapGeneratorField", mapGenerator);
        Set(Director, "intersectionHolder", IntersectionHolder);

        var canvas = new GameObject("Canvas").transform;
        Panel = new GameObject("UI Manager").AddComponent<UIManager>();
        Set(Director, "uIManager", Panel);
        // Each serialized field is filled by type or name: a SimulationDirector field gets
        // Director, the distribution row field gets a prefab, and any other field gets a new
        // object from CreateUIElement.
        foreach (FieldInfo field in typeof(UIManager).GetFields(Instance).Where(f => f.IsDefined(typeof(SerializeField))))
        {
            if (field.FieldType == typeof(SimulationDirector))
            {
                field.SetValue(Panel, Director);
            }
            else if (field.Name == "distributionInputFieldPrefab")
            {
                field.SetValue(Panel, CreateDistributionRowPrefab());
            }
            else
            {
                field.SetValue(Panel, CreateUIElement(field, canvas));
            }
        }
        // Matches the panel's starting state: the message window, the show-UI button and the
        // stop-editing button are hidden, and the buttons that need a map or a run are disabled,
        // so Program reports a click on them as disabled while they stay so.
        Get<GameObject>("messageWindow").SetActive(false);
        Get<GameObject>("showUIButton").SetActive(false);
        Get<Button>("stopEditingButton").gameObject.SetActive(false);
        foreach (string button in new[] { "regenerateIntersectionsButton", "editIntersectionsButton", "runButton", "resetButton" })
        {
            Get<Button>(button).interactable = false;
        }
        WireEvents();
    }

    /// <summary>
    /// A serialized field of the panel, by its name.
    /// </summary>
    public T Get<T>(string fieldName)
    {
        return (T)typeof(UIManager).GetField(fieldName, Instance).GetValue(Panel);
    }

    private static void Set(object target, string fieldName, object value)
    {
        // Looks on the target's runtime type; with these flags GetField does not return private
        // fields declared in a base class, so the field must be declared on that type itself.
        target.GetType().GetField(fieldName, Instance).SetValue(target, value);
    }

    private static object CreateUIElement(FieldInfo field, Transform canvas)
    {
        // Named after the field and parented to the canvas; a GameObject field gets the bare
        // object, while any other field type is added as a component and that component is
        // returned.
        var element = new GameObject(field.Name);
        element.transform.parent = canvas;
        if (field.FieldType == typeof(GameObject))
        {
            // The message window shows its text in a child.
            if (field.Name == "messageWindow")
            {
                new GameObject("Text").AddComponent<TMP_Text>().transform.parent = element.transform;
            }
            return element;
        }
        var component = element.AddComponent(field.FieldType);
        if (component is TMP_Dropdown dropdown)
        {
            // The item text is the label TMP_Dropdown uses for its options, which WireTypeDropdown
            // fills later.
            dropdown.itemText = new GameObject("Item Text").AddComponent<TMP_Text>();
            dropdown.itemText.transform.parent = element.transform;
        }
        return component;
    }

    /// <summary>
    /// Walks every instance field of the panel, serialized or not, and attaches a listener that
    /// depends on the value's type; handlers are looked up by name once here and called through
    /// reflection on each change, and a field with no matching handler gets no listener.
    /// </summary>
    private void WireEvents()
    {
        // The spawn split fields share one handler that takes the field; the vehicle count's
        // handler is named after the vehicles. Every other field calls On<Name>Changed.
        var splitFields = new[] { "mainToMainSpawnInputField", "mainToSideSpawnInputField", "sideToMainSpawnInputField", "sideToSideSpawnInputField" };
        foreach (FieldInfo field in typeof(UIManager).GetFields(Instance))
        {
            object value = field.GetValue(Panel);
            // Only the first letter is upper-cased: a field fooInputField maps to OnFooChanged,
            // while a toggle field fooToggle keeps its suffix and maps to OnFooToggleChanged.
            string name = char.ToUpper(field.Name[0]) + field.Name.Substring(1);
            if (value is TMP_InputField inputField)
            {
                if (splitFields.Contains(field.Name))
                {
                    inputField.onValueChanged.AddListener(_ => Panel.OnSpawnDistributionChanged(inputField));
                    continue;
                }
                MethodInfo handler = typeof(UIManager).GetMethod(field.Name == "vehiclesToSimulateInputField" ? "OnVehiclesChanged" : "On" + name.Replace("InputField", "") + "Changed", Type.EmptyTypes);
                if (handler != null)
                {
                    inputField.onValueChanged.AddListener(_ => handler.Invoke(Panel, null));
                }
            }
            else if (value is Toggle toggle && typeof(UIManager).GetMethod("On" + name + "Changed") is MethodInfo toggleHandler)
            {
                // GetMethod by name alone needs the name to be unique among the panel's public
                // methods; an overloaded handler makes it throw AmbiguousMatchException.
                toggle.onValueChanged.AddListener(_ => toggleHandler.Invoke(Panel, null));
            }
        }

        WireTypeDropdown("mainRoadSettingsDropdown", typeof(IGeneratorInput.MainRoadsType), Panel.OnSelectedMainRoadsTypeChanged);
        WireTypeDropdown("sideRoadSettingsDropdown", typeof(IGeneratorInput.SideRoadsType), Panel.OnSelectedSideRoadsTypeChanged);
        WireTypeDropdown("algorithmSettingsDropdown", typeof(IGeneratorInput.AlgorithmChoiceType), Panel.OnSelectedAlgorithmChoiceTypeChanged);
    }

    private void WireTypeDropdown(string fieldName, Type options, Action<TMP_Dropdown> handler)
    {
        var dropdown = Get<TMP_Dropdown>(fieldName);
        // Options are the enum names in declaration order, so with these enums' default values an
        // option index equals the enum value: index 1 of the main roads dropdown is Standard.
        dropdown.options = Enum.GetNames(options).Select(option => new TMP_Dropdown.OptionData(option)).ToList();
        dropdown.onValueChanged.AddListener(_ => handler(dropdown));
    }

    private static GameObject CreateVehiclePrefab()
    {
        var vehicle = new GameObject("Vehicle");
        vehicle.AddComponent<VehicleController>();
        var body = new GameObject("Body");
        body.transform.parent = vehicle.transform;
        // Narrower than a lane; the spawn manager sets the length from the config.
        body.transform.localScale = new Vector3(2, 1.5f, 1);
        body.AddComponent<MeshRenderer>();
        body.AddComponent<CollisionCheck>();
        EngineHost.MakePrefab(vehicle);
        return vehicle;
    }

    private static GameObject CreateMarkerPrefab()
    {
        var marker = new GameObject("Intersection Marker");
        marker.AddComponent<Canvas>();
        // The Icon child's RawImage is the one MapGenerator.SetAlgorithm finds with
        // GetComponentInChildren and gives the algorithm's texture.
        marker.AddComponent<IntersectionMarker>();
        var image = new GameObject("Icon");
        image.transform.parent = marker.transform;
        image.AddComponent<RawImage>();
        EngineHost.MakePrefab(marker);
        return marker;
    }

    private static GameObject CreateDistributionRowPrefab()
    {
        var row = new GameObject("Distribution Row");
        row.AddComponent<RectTransform>().sizeDelta = new Vector2(300, 30);
        var label = new GameObject("Label");
        label.transform.parent = row.transform;
        label.AddComponent<TMP_Text>();
        var input = new GameObject("Input");
        input.transform.parent = row.transform;
        input.AddComponent<TMP_InputField>();
        EngineHost.MakePrefab(row);
        return row;
    }
}
