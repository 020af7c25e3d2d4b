using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Scene loading through SceneManager, in the form of the older Application.LoadLevel calls.
/// </summary>
public static class UnityVersionHelpers
{
    public static void LoadLevel(string sceneName)
    {
        SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
    }

    public static void LoadLevel(int sceneIndex)
    {
        SceneManager.LoadScene(sceneIndex, LoadSceneMode.Single);
    }

    public static AsyncOperation LoadLevelAdditiveAsync(int sceneIndex)
    {
        return SceneManager.LoadSceneAsync(sceneIndex, LoadSceneMode.Additive);
    }
}
