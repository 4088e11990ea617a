// Stand-in for UnityEngine.SceneManagement (Unity engine): one active scene at a time; loading a scene unloads the old one (its objects are destroyed, DontDestroyOnLoad ones stay) and raises the events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene : IEquatable<Scene>
    {
        readonly int id;
        readonly string sceneName;

        internal Scene(int handle, string name)
        {
            id = handle;
            sceneName = name;
        }

        public int handle => id;

        public string name => sceneName ?? "";

        public bool isLoaded => handle != 0 && handle == SceneManager.ActiveHandle;

        public bool IsValid() => handle != 0;

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object other) => other is Scene s && Equals(s);

        public override int GetHashCode() => handle;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;

        public override string ToString() => name;
    }

    public static partial class SceneManager
    {
        static int nextHandle = 1;
        static Scene active = new Scene(nextHandle++, "start");

        internal static int ActiveHandle => active.handle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Replaces the active scene at once: the old scene's root objects are destroyed (those marked
        /// DontDestroyOnLoad stay), then sceneUnloaded, activeSceneChanged and sceneLoaded are raised.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Scene before = active;
            foreach (Transform root in new List<Transform>(Transform.Roots()))
            {
                if (!Object.IsAlive(root))
                    continue;
                GameObject go = root.gameObject;
                if (!go.dontDestroyOnLoad)
                    Object.DestroyImmediate(go);
            }
            Scene after = new Scene(nextHandle++, sceneName);
            active = default;
            sceneUnloaded?.Invoke(before);
            active = after;
            activeSceneChanged?.Invoke(before, after);
            sceneLoaded?.Invoke(after, LoadSceneMode.Single);
        }
    }
}
