// Stand-in for the Unity engine API (UnityEngine.SceneManagement, UnityEngine.Events), written for
// this project's scripts.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal Scene(string name) => this.name = name;

        public string name { get; }
    }

    public static class SceneManager
    {
        static string active = "";
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(active);

        // Inside the frame loop the load happens at the end of the frame, otherwise at once.
        public static void LoadScene(string sceneName)
        {
            if (!Engine.DeferScene(sceneName))
            {
                Load(sceneName);
            }
        }

        /// <summary>
        /// Any name is accepted here and becomes the active scene. Unity logs an error and loads
        /// nothing for a scene that is not in the build settings.
        /// </summary>
        internal static void Load(string sceneName)
        {
            Engine.DestroyRoots(false);
            Activate(sceneName);
            sceneLoaded?.Invoke(new Scene(sceneName), LoadSceneMode.Single);
        }

        internal static void Activate(string sceneName) => active = sceneName;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        readonly List<Delegate> listeners = new List<Delegate>();
        public void RemoveAllListeners() => Engine.Locked(() => listeners.Clear());
        internal void Add(Delegate call) => Engine.Locked(() => listeners.Add(call));
        internal void Remove(Delegate call) => Engine.Locked(() => listeners.Remove(call));
        internal IEnumerable<T> Listeners<T>() => Engine.Locked(() => listeners.ToArray()).Cast<T>();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (var call in Listeners<UnityAction>())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in Listeners<UnityAction<T0>>())
            {
                call(arg0);
            }
        }
    }
}
