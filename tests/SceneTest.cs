using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one global scene, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Base of the tests that run the program: a fresh scene as the start builds it, driven by the
/// start's own commands.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected readonly CityScene scene;
    protected readonly Program program;
    protected readonly StringWriter output = new StringWriter();
    private readonly TextWriter consoleOut = Console.Out;

    protected SceneTest()
    {
        EngineHost.Reset();
        Console.SetOut(output);
        scene = new CityScene();
        program = new Program(scene);
    }

    protected void Run(params string[] commands)
    {
        foreach (string command in commands)
        {
            program.Execute(command);
        }
    }

    protected T Field<T>(string name) => scene.Get<T>(name);

    public void Dispose()
    {
        Console.SetOut(consoleOut);
        Console.SetIn(new StringReader(""));
        EngineHost.Reset();
    }
}
