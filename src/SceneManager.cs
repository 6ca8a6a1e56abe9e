/*
 * Treats each loaded scene as one root GameObject named after it, tracked in Scenes after an
 * additive load. Disabled scenes are parked in DisabledScenes until they are enabled again or
 * destroyed. Loads run as coroutines that wait a frame after Unity's LoadScene before finding the
 * root by name, since Unity finishes the load in the next frame. Unloading destroys the root
 * object rather than unloading the Unity scene, and the placement helpers parent objects under a
 * scene's root.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;


public class SceneManager : MonoBehaviour
{
    public static SceneManager Instance { get; private set; }

    public string LoadingScreen;
    public string FirstScene;

    public Dictionary<string, GameObject> DisabledScenes;
    public List<GameObject> Scenes;

    protected void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
        DisabledScenes = new Dictionary<string, GameObject>();
        Scenes = new List<GameObject>();
        // The root named MasterScene is tracked from the start; if none is active, a null entry is
        // added, which GetSceneObject skips.
        Scenes.Add(GameObject.Find("MasterScene"));

        if (!string.IsNullOrEmpty(FirstScene))
        {
            // This starts a coroutine, so FirstScene is not yet in Scenes when Awake returns.
            LoadScene(FirstScene);
        }
    }

    /// <summary>
    /// Disables the scene.
    /// </summary>
    /// <param name="scene">Scene.</param>
    public void DisableScene(string scene)
    {
        GameObject sceneObject = GetSceneObject(scene);
        if (!sceneObject)
        {
            return;
        }

        sceneObject.SetActive(false);
        // Taking the object out of Scenes means a second DisableScene of the same name finds
        // nothing and returns early.
        Scenes.Remove(sceneObject);
        DisabledScenes.Add(scene, sceneObject);
    }

    /// <summary>
    /// Enables the scene that was disabled.
    /// </summary>
    /// <param name="scene">Scene.</param>
    public void EnableScene(string scene)
    {
        if (!DisabledScenes.ContainsKey(scene))
        {
            return;
        }
        GameObject sceneObject = DisabledScenes[scene];
        DisabledScenes.Remove(scene);
        Scenes.Add(sceneObject);
        sceneObject.SetActive(true);
    }

    public void UnloadDisabledScenes()
    {
        foreach(GameObject sceneObject in DisabledScenes.Values)
        {
            // Parked roots destroyed here can no longer be enabled.
            Destroy(sceneObject);
        }
        DisabledScenes.Clear();
    }

    public void LoadScene(string scene)
    {
        LoadScene(scene, false);
    }

    public void LoadSceneWithLoadingSceen(string scene)
    {
        LoadScene(scene, true);
    }

    public void LoadScene(string scene, bool useLoadingScreen)
    {
        IEnumerator coroutine = EnumeratorLoadScene(scene, useLoadingScreen);

        StartCoroutine(coroutine);
    }

    public void LoadScenes(Queue<string> scenes, Action finishedDelegate)
    {
        StartCoroutine(EnumeratorLoadScenes(scenes, finishedDelegate));
    }

    public void SceneQueue(Queue<QueueItem> items, Action finishedDelegate)
    {
        StartCoroutine(EnumeratorSceneQueue(items, finishedDelegate));
    }

    /// <summary>
    /// Loads the scene
    /// </summary>
    /// <returns>The scene.</returns>
    /// <param name="scene">Scene.</param>
    /// <param name="useLoadingScreen">If true we will use the LoadingScreen before and unload it after.</param>
    private IEnumerator EnumeratorLoadScene(string scene, bool useLoadingScreen)
    {

        // The loading screen is loaded fully first by stepping its own enumerator, one frame per
        // step. Tracing it, the target scene's LoadScene runs four frames after the call, and the
        // loading screen is removed two frames after that.
        if (!string.IsNullOrEmpty(LoadingScreen) && useLoadingScreen)
        {
            IEnumerator loadingScreen = EnumeratorLoadScene(LoadingScreen, false);
            while (loadingScreen.MoveNext())
            {
                yield return null;
            }
        }

        yield return null;

        UnityEngine.SceneManagement.SceneManager.LoadScene(scene, LoadSceneMode.Additive);

        // Unity completes a non-async LoadScene in the following frame, so this wait lets Find see
        // the new root object.
        yield return null;

        // Find returns null if no active object has the scene's name, and that null is still added
        // to Scenes, where lookups pass it over.
        GameObject sceneObject = GameObject.Find(scene);
        Scenes.Add(sceneObject);

        yield return null;

        if (!string.IsNullOrEmpty(LoadingScreen) && useLoadingScreen)
        {
            // Destroys the loading screen's root object through UnloadScene; its Unity scene stays
            // loaded.
            UnloadScene(LoadingScreen);
        }
    }

    /// <summary>
    /// Loads the queued names one after another, two frames each, then calls finishedDelegate,
    /// which must not be null. The queue passed in ends up empty.
    /// </summary>
    private IEnumerator EnumeratorLoadScenes(Queue<string> scenes, Action finishedDelegate)
    {

        while(scenes.Count > 0)
        {
            string scene = scenes.Dequeue();

            UnityEngine.SceneManagement.SceneManager.LoadScene(scene, LoadSceneMode.Additive);

            yield return null;

            GameObject sceneObject = GameObject.Find(scene);
            Scenes.Add(sceneObject);

            yield return null;
        }

        finishedDelegate();
    }

    /// <summary>
    /// Handles the items in order: a load takes three frames including the trailing wait, while an
    /// unload destroys at once and then waits one frame. finishedDelegate runs once the queue is
    /// empty.
    /// </summary>
    private IEnumerator EnumeratorSceneQueue(Queue<QueueItem> items, Action finishedDelegate)
    {
        while (items.Count > 0)
        {
            QueueItem item = items.Dequeue();
            switch(item.Type)
            {
                case QueueType.LOADING:
 
                    UnityEngine.SceneManagement.SceneManager.LoadScene(item.Scene, LoadSceneMode.Additive);

                    yield return null;

                    GameObject sceneObject = GameObject.Find(item.Scene);
                    Scenes.Add(sceneObject);

                    yield return null;
                    break;
                case QueueType.UNLOADING:
                    UnloadScene(item.Scene);
                    break;
            }
            yield return null;
        }

        finishedDelegate();
    }

    /// <summary>
    /// Finds only roots still in Scenes, so a disabled scene is not destroyed here;
    /// UnloadDisabledScenes handles those.
    /// </summary>
    public void UnloadScene(string scene)
    {
        GameObject sceneObject = GetSceneObject(scene);
        Scenes.Remove(sceneObject);
        Destroy(sceneObject);
    }

    public GameObject GetSceneObject(string scene)
    {
        // Returns the first non-null root whose name matches exactly and case-sensitively, or null
        // when none does. Roots are Unity objects, so a destroyed one compares equal to null and
        // is skipped.
        return Scenes.FirstOrDefault(s => s != null && s.name.Equals(scene));
    }

    public void AddSceneObject(GameObject obj, string scene)
    {
        // Throws NullReferenceException if the scene is not tracked. Assigning transform.parent
        // keeps the object's world position.
        obj.transform.parent = GetSceneObject(scene).transform;
    }

    public T GetComponentInScene<T>(string scene) where T : Component
    {
        GameObject sceneObject = GetSceneObject(scene);
        return sceneObject.GetComponentInChildren<T>();
    }

    public void InstantiateObject(string scene, UnityEngine.Object obj)
    {
        // The cast needs obj to be a GameObject; instantiating any other Object type makes it
        // throw InvalidCastException.
        GameObject gameObject = (GameObject)Instantiate(obj);
        GameObject sceneObject = GetSceneObject(scene);
        gameObject.transform.parent = sceneObject.transform;
    }

    public void InstantiateObject(string scene, UnityEngine.Object obj, Vector3 position, Quaternion rotation)
    {
        // position and rotation are world values, and they survive the reparenting below because
        // setting transform.parent keeps world placement.
        GameObject gameObject = (GameObject)Instantiate(obj, position, rotation);
        GameObject sceneObject = GetSceneObject(scene);
        gameObject.transform.parent = sceneObject.transform;
    }
}
    
/// <summary>
/// An immutable pairing of a load or unload action with a scene name, consumed by SceneQueue.
/// </summary>
public class QueueItem
{
    public QueueType Type { get; private set; }
    public string Scene { get; private set; }

    public QueueItem(QueueType type, string scene)
    {
        this.Type = type;
        this.Scene = scene;
    }
}
