/*
 * Forwards level load and unload requests to the SceneManager singleton and quits through
 * Application.Quit; SceneManager's Awake must have run first.
 */
using UnityEngine;

public class LevelLoader : MonoBehaviour
{
    public void LoadLevel(string level)
    {
        SceneManager.Instance.LoadScene(level);
    }

    public void LoadLevelWithLoadingScreen(string level)
    {
        SceneManager.Instance.LoadSceneWithLoadingSceen(level);
    }

    public void UnloadLevel(string level)
    {
        SceneManager.Instance.UnloadScene(level);
    }

    public void Quit()
    {
        Application.Quit();
    }
}
