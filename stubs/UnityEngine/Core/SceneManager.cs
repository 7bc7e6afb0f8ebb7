// Stand-in for UnityEngine.SceneManagement: a scene is built by the builder the host registered under its
// name (SceneManager.RegisterBuilder), at the start of the next frame. Single mode destroys the loaded scenes' objects except
// DontDestroyOnLoad ones; Additive keeps them. Awake/OnEnable of the scene's scripts run once the builder
// has made the whole scene, then sceneLoaded is raised.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal const string DontDestroyOnLoadScene = "DontDestroyOnLoad";
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static string activeScene = "";
        static string buildingScene;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void RegisterBuilder(string sceneName, Action builder)
        {
            builders[sceneName] = builder;
        }

        // The scene that new objects belong to: the one being built, else the active one.
        internal static string CurrentSceneName => buildingScene ?? activeScene;

        public static Scene GetActiveScene() => new Scene(activeScene);

        // As in Unity, the scene is loaded at the start of the next frame.
        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            op.completion = () => Load(sceneName, mode);
            PlayerLoop.AddOperation(op);
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            op.completion = () => Unload(sceneName);
            PlayerLoop.AddOperation(op);
            return op;
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (!builders.TryGetValue(sceneName, out Action builder))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded: no builder is registered under that name.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in PlayerLoop.SceneObjects())
                {
                    if (go.transform.parentValue == null && go.sceneName != DontDestroyOnLoadScene)
                    {
                        go.DestroyNow();
                    }
                }
                activeScene = sceneName;
            }
            buildingScene = sceneName;
            PlayerLoop.BeginDeferredAwake();
            try
            {
                builder();
            }
            finally
            {
                buildingScene = null;
                PlayerLoop.EndDeferredAwake();
            }
            sceneLoaded?.Invoke(new Scene(sceneName), mode);
        }

        static void Unload(string sceneName)
        {
            foreach (GameObject go in PlayerLoop.SceneObjects())
            {
                if (go.transform.parentValue == null && go.sceneName == sceneName)
                {
                    go.DestroyNow();
                }
            }
        }
    }
}
