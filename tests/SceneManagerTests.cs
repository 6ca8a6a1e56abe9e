/*
 * Tests drive a SceneManager through the frame loop and check which scenes are loaded, by the
 * names in its Scenes list and by GameObject.Find. Each test builds the manager with Scene.Add, so
 * its fields are set before Awake runs. It then queues loads or unloads and runs a fixed number of
 * frames before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SceneManagerTests : FrameTest
{
    /// <summary>
    /// Runs exactly count frames, unlike Scene.Frames, which stops early on a condition; a queued
    /// load needs a few frames to finish.
    /// </summary>
    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            FrameLoop.Frame();
    }

    static string[] Loaded(SceneManager scenes)
    {
        // Expects no null entry in Scenes; the blank-field test reads names with s?.name itself
        // because its list holds a null.
        return scenes.Scenes.Select(s => s.name).ToArray();
    }

    [Fact]
    public void TheFirstSceneIsLoadedOnAwake()
    {
        SceneManager scenes = Scene.Add<SceneManager>(s => s.FirstScene = "Menu");
        Frames(3);
        Assert.Equal(new[] { "MasterScene", "Menu" }, Loaded(scenes));
    }

    [Fact]
    public void BlankSceneFieldsLoadNothingAndARootThatIsNotFoundIsPassedOverInLookups()
    {
        // With the root renamed away from "MasterScene", the first Scenes entry stays null, and
        // GetSceneObject must skip it while looking up "Level".
        SceneManager scenes = Scene.Add<SceneManager>(s => { s.gameObject.name = "Managers"; s.FirstScene = ""; s.LoadingScreen = ""; });
        scenes.LoadSceneWithLoadingSceen("Level");
        Frames(6);
        Assert.Equal(new[] { null, "Level" }, scenes.Scenes.Select(s => s?.name));
        Assert.Same(GameObject.Find("Level"), scenes.GetSceneObject("Level"));
    }

    [Fact]
    public void TheLoadingScreenIsShownWhileLoadingAndRemovedAfter()
    {
        SceneManager scenes = Scene.Add<SceneManager>(s => s.LoadingScreen = "Loading");
        scenes.LoadSceneWithLoadingSceen("Level");
        bool shownAlone = false;
        // The loading screen exists only for some frames, so every frame is checked; shownAlone
        // records a frame where "Loading" was loaded but "Level" was not yet found.
        for (int i = 0; i < 10; i++)
        {
            FrameLoop.Frame();
            shownAlone |= scenes.GetSceneObject("Loading") && !GameObject.Find("Level");
        }
        Assert.True(shownAlone);
        Assert.Null(GameObject.Find("Loading"));
        Assert.Equal(new[] { "MasterScene", "Level" }, Loaded(scenes));
    }

    [Fact]
    public void QueuesLoadAndUnloadInOrderThenCallTheirDelegateOnce()
    {
        SceneManager scenes = Scene.Add<SceneManager>();
        List<string> done = new List<string>();
        // The delegate runs once, after both loads, so it records "MasterScene,A,B".
        scenes.LoadScenes(new Queue<string>(new[] { "A", "B" }), () => done.Add(string.Join(",", Loaded(scenes))));
        Frames(6);
        // Items run in queue order, loading C and then unloading A, which gives "MasterScene,B,C".
        scenes.SceneQueue(new Queue<QueueItem>(new[] { new QueueItem(QueueType.LOADING, "C"), new QueueItem(QueueType.UNLOADING, "A") }),
            () => done.Add(string.Join(",", Loaded(scenes))));
        Frames(6);
        Assert.Equal(new[] { "MasterScene,A,B", "MasterScene,B,C" }, done);
        Assert.Null(GameObject.Find("A"));
    }

    [Fact]
    public void DisabledScenesAreEnabledOrUnloaded()
    {
        SceneManager scenes = Scene.Add<SceneManager>();
        scenes.LoadScenes(new Queue<string>(new[] { "A", "B" }), () => { });
        Frames(5);

        // A disabled scene leaves Scenes and can no longer be found; the unknown name "Missing"
        // must not throw.
        scenes.DisableScene("A");
        scenes.DisableScene("B");
        scenes.DisableScene("Missing");
        Assert.Null(GameObject.Find("A"));
        Assert.Equal(new[] { "MasterScene" }, Loaded(scenes));

        // Re-enabling A restores it, and UnloadDisabledScenes then drops B and empties
        // DisabledScenes.
        scenes.EnableScene("A");
        scenes.UnloadDisabledScenes();
        Assert.NotNull(GameObject.Find("A"));
        Assert.Equal(new[] { "MasterScene", "A" }, Loaded(scenes));
        Assert.Empty(scenes.DisabledScenes);
    }

    [Fact]
    public void ObjectsAreFoundAddedAndInstantiatedInTheirScene()
    {
        SceneManager scenes = Scene.Add<SceneManager>(s => s.FirstScene = "Level");
        Frames(3);
        GameObject prefab = new GameObject("Crate");
        prefab.AddComponent<MoveToPosition>();
        GameObject added = new GameObject("Added");
        MoveToPosition mover = added.AddComponent<MoveToPosition>();

        scenes.AddSceneObject(added, "Level");
        scenes.InstantiateObject("Level", prefab, new Vector3(1, 2, 3), Quaternion.identity);
        GameObject placed = GameObject.Find("Crate(Clone)");
        Assert.Equal(new Vector3(1, 2, 3), placed.transform.position);
        // Renaming the first clone tells the two clones apart; UnloadScene must destroy both,
        // while the prefab outside the scene survives.
        placed.name = "Placed";
        scenes.InstantiateObject("Level", prefab);

        // The mover on the added object is expected, although both clones also carry a
        // MoveToPosition.
        Assert.Same(mover, scenes.GetComponentInScene<MoveToPosition>("Level"));
        scenes.UnloadScene("Level");
        Assert.Null(GameObject.Find("Added"));
        Assert.Null(GameObject.Find("Placed"));
        Assert.Null(GameObject.Find("Crate(Clone)"));
        Assert.NotNull(GameObject.Find("Crate"));
    }

    [Fact]
    public void TheLevelLoaderReachesTheSceneManager()
    {
        SceneManager scenes = Scene.Add<SceneManager>(s => s.LoadingScreen = "Loading");
        LevelLoader levels = scenes.gameObject.AddComponent<LevelLoader>();
        levels.LoadLevel("A");
        levels.LoadLevelWithLoadingScreen("B");
        Frames(10);
        // No frames run after this call, so the assertions expect the unload to take effect at
        // once.
        levels.UnloadLevel("A");
        Assert.Equal(new[] { "MasterScene", "B" }, Loaded(scenes));
        Assert.Null(GameObject.Find("Loading"));
    }

    class QuitButton : MonoBehaviour
    {
        void OnMouseDown()
        {
            GetComponent<LevelLoader>().Quit();
        }
    }

    [Fact]
    public void QuitEndsTheFrameLoop()
    {
        GameObject button = new GameObject("Quit");
        button.AddComponent<LevelLoader>();
        button.AddComponent<QuitButton>();
        int start = Time.frameCount;
        // The script clicks Quit and then asks for 50 frames; fewer than 50 frames passing shows
        // that Quit stopped the loop early.
        FrameLoop.Run(new StringReader("press Quit\nwait 50\n"));
        Assert.True(Time.frameCount - start < 50);
    }
}
