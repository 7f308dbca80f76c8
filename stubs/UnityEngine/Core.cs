// Stand-in for the Unity engine API (UnityEngine: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, Camera), written for this project's scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, this Object does not overload ==, so a destroyed object does not compare equal
    /// to null.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original) => Copy(original, null);
        public static GameObject Instantiate(GameObject original, Transform parent) => Copy(original, parent);
        public static void Destroy(Object obj) => Engine.Destroy(obj, false);
        public static void DestroyImmediate(Object obj) => Engine.Destroy(obj, true);

        public static T FindObjectOfType<T>() where T : Object =>
            Engine.Locked(() => Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().FirstOrDefault());

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.keep = true;
            }
        }

        static GameObject Copy(GameObject original, Transform parent)
        {
            // Clones each object and component, then points references into the original hierarchy
            // at their counterparts and gives every event a fresh instance without listeners.
            var map = new Dictionary<Object, Object>();
            var copies = new List<GameObject>();
            lock (Engine.Gate)
            {
                foreach (var source in Gather(original))
                {
                    var copy = new GameObject(source == original ? source.name + "(Clone)" : source.name, null) { active = source.active };
                    map[source] = copy;
                    copies.Add(copy);
                    foreach (var c in source.components)
                    {
                        // MemberwiseClone copies every field shallowly, including non-serialized
                        // ones and shared list instances. Unity's Instantiate copies only
                        // serialized data and gives other fields their initial values.
                        var clone = (Component)c.MemberwiseClone();
                        clone.destroyed = false;
                        (clone as Transform)?.ResetChildren();
                        (clone as MonoBehaviour)?.ResetLifecycle();
                        copy.Attach(clone);
                        map[c] = clone;
                    }
                }
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var clone in map.Values.OfType<Component>())
            {
                for (var type = clone.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(flags))
                    {
                        var value = field.GetValue(clone);
                        if (value is Events.UnityEventBase)
                        {
                            field.SetValue(clone, Activator.CreateInstance(value.GetType(), true));
                        }
                        else if (value is Object o && map.TryGetValue(o, out var counterpart))
                        {
                            field.SetValue(clone, counterpart);
                        }
                    }
                }
            }
            lock (Engine.Gate)
            {
                copies.Skip(1).ToList().ForEach(c => c.transform.parent.children.Add(c.transform));
                copies[0].transform.parentField = null;
                copies[0].transform.SetParent(parent, false);
                Engine.Objects.AddRange(copies);
            }
            copies[0].WakeUp();
            return copies[0];
        }

        static IEnumerable<GameObject> Gather(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Gather(c.gameObject)));
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool keep;

        /// <summary>
        /// A GameObject built this way gets a RectTransform, unlike Unity, whose new GameObject
        /// gets a plain Transform.
        /// </summary>
        public GameObject(string name)
            : this(name, new RectTransform())
        {
            Engine.Locked(() => Engine.Objects.Add(this));
        }

        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            if (transform != null)
            {
                Attach(transform);
            }
        }

        public Transform transform { get; private set; }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            // Only Awake is run on activation here, whereas Unity also calls OnEnable when an
            // object is activated and OnDisable when it is deactivated.
            active = value;
            WakeUp();
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            WakeUp();
            return c;
        }

        /// <summary>
        /// Runs Awake once on each behaviour of this object and its children that is active in the
        /// hierarchy, so a behaviour added to an inactive object wakes when the object is activated.
        /// </summary>
        internal void WakeUp()
        {
            foreach (var b in Collect<MonoBehaviour>(false).Where(b => !b.awake).ToList())
            {
                b.awake = true;
                Engine.Call(b, "Awake");
            }
        }

        public T GetComponent<T>() => Engine.Locked(() => components.OfType<T>().FirstOrDefault());
        public T GetComponentInChildren<T>(bool includeInactive = false) => Collect<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect<T>(includeInactive).ToArray();

        public static GameObject Find(string name)
        {
            // "A/B/C" matches C under B under A; a leading "/" puts A at the root.
            var anchored = name.StartsWith("/");
            var parts = name.TrimStart('/').Split('/');
            return Engine.Locked(() => Engine.Objects.FirstOrDefault(o => o.activeInHierarchy && Matches(o.transform, parts, anchored)));
        }

        static bool Matches(Transform t, string[] parts, bool anchored)
        {
            for (var i = parts.Length - 1; i >= 0; i--, t = t.parent)
            {
                if (t == null || t.gameObject.name != parts[i])
                {
                    return false;
                }
            }
            return !anchored || t == null;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Engine.Locked(() => components.Add(c));
            transform = transform ?? c as Transform;
        }

        List<T> Collect<T>(bool includeInactive) =>
            Engine.Locked(() => includeInactive || activeInHierarchy ? Walk<T>(includeInactive).ToList() : new List<T>());

        IEnumerable<T> Walk<T>(bool includeInactive) => components.OfType<T>().Concat(transform.children
            .Where(c => includeInactive || c.gameObject.active).SelectMany(c => c.gameObject.Walk<T>(includeInactive)));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
                base.name = value;
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal bool awake;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddRepeat(this, methodName, time, repeatRate);
        public void CancelInvoke(string methodName) => Engine.CancelRepeats(this, methodName);
        public void CancelInvoke() => Engine.CancelRepeats(this, null);
        internal void ResetLifecycle() => started = awake = false;
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentField;

        public Transform parent
        {
            get => parentField;
            set => SetParent(value);
        }

        public int childCount => Engine.Locked(() => children.Count);

        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // World position is just the sum of parent offsets, with rotation and scale ignored,
            // whereas Unity applies each parent's full transform.
            get => parentField == null ? localPosition : parentField.position + localPosition;
            set => localPosition = parentField == null ? value : value - parentField.position;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            lock (Engine.Gate)
            {
                var world = position;
                parentField?.children.Remove(this);
                parentField = parent;
                parent?.children.Add(this);
                if (worldPositionStays)
                {
                    position = world;
                }
            }
        }

        public Transform GetChild(int index) => Engine.Locked(() => children[index]);

        public Transform Find(string n) =>
            Engine.Locked(() => n.Split('/').Aggregate(this, (t, part) => t?.children.FirstOrDefault(c => c.gameObject.name == part)));

        internal void ResetChildren() => children = new List<Transform>();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class Camera : Behaviour
    {
    }
}
