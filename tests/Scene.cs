using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds objects as a scene holds them and reads what the stand-in engine prints.
/// </summary>
static class Scene
{
    /// <summary>
    /// The component is added to an inactive "MasterScene" object, its fields set, then the
    /// object activated, so that Awake sees the fields.
    /// </summary>
    public static T Add<T>(Action<T> setFields = null) where T : MonoBehaviour, new()
    {
        GameObject gameObject = new GameObject("MasterScene");
        gameObject.SetActive(false);
        T component = gameObject.AddComponent<T>();
        setFields?.Invoke(component);
        gameObject.SetActive(true);
        return component;
    }

    /// <summary>
    /// Runs frames until done, at most that many.
    /// </summary>
    public static void Frames(Func<bool> done, int most)
    {
        for (int i = 0; i < most && !done(); i++)
            FrameLoop.Frame();
    }

    public static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }
}

/// <summary>
/// Each test closes its scene after. Servers and clients share this process's thread pool, which
/// websocket-sharp's blocking calls would starve.
/// </summary>
public abstract class FrameTest : IDisposable
{
    protected FrameTest()
    {
        ThreadPool.SetMinThreads(16, 16);
    }

    public virtual void Dispose()
    {
        FrameLoop.Clear();
    }
}
