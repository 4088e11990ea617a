// Stand-in for UnityEngine.SceneManagement (Unity engine): one active scene at a time; loading a scene unloads the old one (its objects are destroyed, DontDestroyOnLoad ones stay) and raises the events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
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

        public bool Equals(Scene other) => handle == other.handle;

        public override bool Equals(object other) => other is Scene s && Equals(s);

        public override int GetHashCode() => handle;

        public override string ToString() => name;
    }

    public static partial class SceneManager
    {
        static int nextHandle = 1;
        static Scene active = new Scene(nextHandle++, "start");
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
    }
}
