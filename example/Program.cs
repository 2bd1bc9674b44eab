/*
 * Drives the scene from text, one command per line of standard input. Execute tries its own words
 * first (wait, hold, drag, marker), then a non-public panel field of that exact name, and last a
 * public panel method, which it invokes as a button click. A matching field is set according to
 * its type: an input field's text, a toggle or a dropdown index. After each non-empty command one
 * frame is stepped and a newly opened message is printed. Main stops at the end of input or once
 * Application.quitting has set Quit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The start: builds the scene, lets the engine stand-in run Start, then passes the commands read
/// from standard input to the panel, the markers and the keys, running frames between them.
/// </summary>
public class Program
{
    /// <summary>
    /// The panel buttons whose clicks call the methods of the same name, and the button's field.
    /// </summary>
    private static readonly Dictionary<string, string> Buttons = new Dictionary<string, string>
    {
        ["GenerateMap"] = "generateButton",
        ["RegenerateIntersections"] = "regenerateIntersectionsButton",
        ["EditIntersections true"] = "editIntersectionsButton",
        ["EditIntersections false"] = "stopEditingButton",
        ["RunSimulation"] = "runButton",
        ["ResetSimulation"] = "resetButton",
    };

    private readonly CityScene scene;
    /// <summary>
    /// Whether the window was open at the last look, so each opening is printed once.
    /// </summary>
    private bool messageShown;

    public bool Quit { get; private set; }

    public Program(CityScene scene)
    {
        this.scene = scene;
        Application.quitting += () => Quit = true;
        // Stepped before any command so that what happens at startup, including a first message,
        // is printed.
        EngineHost.Step();
        PrintMessage();
    }

    public static void Main()
    {
        var program = new Program(new CityScene());
        string line;
        while (!program.Quit && (line = Console.ReadLine()) != null)
        {
            program.Execute(line.Trim());
        }
    }

    /// <summary>
    /// Runs one command and the frames after it.
    /// </summary>
    public void Execute(string command)
    {
        // Splits only at the first space: hold W 2 gives the word hold and the argument W 2.
        string[] words = command.Split(' ', 2);
        string argument = words.Length > 1 ? words[1] : "";
        var field = typeof(UIManager).GetField(words[0], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // Chosen by name and parameter count, so EditIntersections true finds the one-parameter
        // method and GenerateMap a parameterless one.
        var method = typeof(UIManager).GetMethods().FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == (argument == "" ? 0 : 1));
        if (words[0] == "")
        {
            // An empty line steps no frame and prints nothing.
            return;
        }
        else if (words[0] == "wait" && argument == "")
        {
            WaitForTheRun();
        }
        else if (words[0] == "wait")
        {
            EngineHost.Run(float.Parse(argument, CultureInfo.InvariantCulture));
        }
        else if (words[0] == "hold")
        {
            string[] hold = argument.Split(' ');
            // Keys are KeyCode names joined by plus and matched case-sensitively: W+LeftShift 2
            // presses both, runs 2 seconds, releases both and prints the camera position.
            var keys = hold[0].Split('+').Select(Enum.Parse<KeyCode>).ToList();
            keys.ForEach(Input.PressKey);
            EngineHost.Run(float.Parse(hold[1], CultureInfo.InvariantCulture));
            keys.ForEach(Input.ReleaseKey);
            Console.WriteLine("camera: " + scene.Camera.transform.position);
        }
        else if (words[0] == "drag")
        {
            string[] drag = argument.Split(' ');
            // The press gets its own step, so the move comes in a later frame with the button
            // already down.
            Input.PressMouseButton(1);
            EngineHost.Step();
            Input.mousePosition += new Vector3(float.Parse(drag[0], CultureInfo.InvariantCulture), float.Parse(drag[1], CultureInfo.InvariantCulture), 0);
            EngineHost.Step();
            Input.ReleaseMouseButton(1);
            Console.WriteLine("camera rotation: " + scene.Camera.transform.eulerAngles);
        }
        else if (words[0] == "marker")
        {
            var markers = new List<IntersectionMarker>();
            // Iterating a Transform visits its direct children in order, so marker indices follow
            // the order in which the generator added intersections.
            foreach (Transform intersection in scene.IntersectionHolder)
            {
                markers.Add(intersection.GetComponentInChildren<IntersectionMarker>());
            }
            int index = int.Parse(argument);
            if (index < markers.Count && markers[index].gameObject.activeInHierarchy)
            {
                markers[index].ChangeIntersectionAlgorithm();
            }
            else
            {
                Console.WriteLine("no marker shown at " + index);
            }
        }
        else if (field?.GetValue(scene.Panel) is TMP_InputField inputField)
        {
            inputField.text = argument;
        }
        else if (field?.GetValue(scene.Panel) is Toggle toggle)
        {
            toggle.isOn = bool.Parse(argument);
        }
        else if (field?.GetValue(scene.Panel) is TMP_Dropdown dropdown)
        {
            dropdown.value = int.Parse(argument);
        }
        else if (method != null)
        {
            Click(command, method, argument);
        }
        else
        {
            Console.WriteLine("unknown command: " + command);
        }
        EngineHost.Step();
        PrintMessage();
    }

    private void Click(string command, System.Reflection.MethodInfo method, string argument)
    {
        // The key is the whole command, argument included, so EditIntersections true and false
        // check different buttons; other methods run without a check.
        if (Buttons.TryGetValue(command, out string buttonField))
        {
            var button = scene.Get<Button>(buttonField);
            if (!button.interactable || !button.gameObject.activeInHierarchy)
            {
                Console.WriteLine(command + ": the button is disabled");
                return;
            }
        }
        // A one-parameter method invoked here must take a bool, since the argument is converted
        // with bool.Parse.
        method.Invoke(scene.Panel, argument == "" ? null : new object[] { bool.Parse(argument) });
    }

    /// <summary>
    /// Runs frames until the running simulation has ended or a message is shown.
    /// </summary>
    private void WaitForTheRun()
    {
        // The run ends by itself after its simulated total time, or a message tells why not.
        var resetButton = scene.Get<Button>("resetButton");
        var messageWindow = scene.Get<GameObject>("messageWindow");
        // A run counts as going while the reset button is interactable; the limit of
        // float.MaxValue leaves only the two conditions to end the wait.
        bool running = resetButton.interactable;
        EngineHost.RunUntil(() => !resetButton.interactable || messageWindow.activeSelf, float.MaxValue);
        // Stopped by a message while still running, or called with no run going, it prints
        // nothing.
        if (running && !resetButton.interactable)
        {
            Console.WriteLine("simulation finished");
        }
    }

    /// <summary>
    /// Prints the message window's text when it has opened since the last look.
    /// </summary>
    private void PrintMessage()
    {
        var messageWindow = scene.Get<GameObject>("messageWindow");
        if (messageWindow.activeSelf && !messageShown)
        {
            Console.WriteLine("message: " + messageWindow.GetComponentInChildren<TMP_Text>().text);
        }
        messageShown = messageWindow.activeSelf;
    }
}
