// Stand-in for the Unity engine API (UnityEngine: Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, Camera), written for this project's scripts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static GameObject Instantiate(GameObject original)
        {
            return Copy(original, null);
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return Copy(original, parent);
        }

        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj, false);
        }

        public static void DestroyImmediate(Object obj)
        {
            Engine.Destroy(obj, true);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            lock (Engine.Gate)
            {
                foreach (var go in Engine.Objects.Where(o => o.activeInHierarchy))
                {
                    foreach (var c in go.components)
                    {
                        if (c is T found)
                        {
                            return found;
                        }
                    }
                }
            }
            return null;
        }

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
            var sources = new List<GameObject>();
            var map = new Dictionary<Object, Object>();
            var copies = new List<GameObject>();
            lock (Engine.Gate)
            {
                Gather(original, sources);
                foreach (var source in sources)
                {
                    var copy = new GameObject(source == original ? source.name + "(Clone)" : source.name, null) { active = source.active };
                    map[source] = copy;
                    copies.Add(copy);
                    foreach (var c in source.components)
                    {
                        var clone = (Component)c.MemberwiseClone();
                        clone.destroyed = false;
                        if (clone is Transform t)
                        {
                            t.children = new List<Transform>();
                        }
                        if (clone is MonoBehaviour b)
                        {
                            b.started = false;
                        }
                        copy.Attach(clone);
                        map[c] = clone;
                    }
                }
            }
            foreach (var clone in map.Values.OfType<Component>())
            {
                for (var type = clone.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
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
            var root = copies[0].transform;
            lock (Engine.Gate)
            {
                foreach (var copy in copies.Skip(1))
                {
                    copy.transform.parent.children.Add(copy.transform);
                }
                root.parentField = null;
                root.SetParent(parent, false);
                Engine.Objects.AddRange(copies);
            }
            foreach (var b in copies.SelectMany(c => c.components).OfType<MonoBehaviour>().ToList())
            {
                Engine.Call(b, "Awake");
            }
            return copies[0];
        }

        static void Gather(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transform.children)
            {
                Gather(child.gameObject, into);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool keep;

        public GameObject(string name)
            : this(name, new RectTransform())
        {
            lock (Engine.Gate)
            {
                Engine.Objects.Add(this);
            }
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

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                Engine.Call(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            lock (Engine.Gate)
            {
                return components.OfType<T>().FirstOrDefault();
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return Collect<T>(includeInactive, true).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return Collect<T>(includeInactive, false).ToArray();
        }

        public static GameObject Find(string name)
        {
            var anchored = name.StartsWith("/");
            var parts = name.TrimStart('/').Split('/');
            lock (Engine.Gate)
            {
                return Engine.Objects.FirstOrDefault(o => o.activeInHierarchy && Matches(o.transform, parts, anchored));
            }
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
            lock (Engine.Gate)
            {
                components.Add(c);
            }
            if (transform == null && c is Transform t)
            {
                transform = t;
            }
        }

        List<T> Collect<T>(bool includeInactive, bool firstOnly)
        {
            var found = new List<T>();
            lock (Engine.Gate)
            {
                if (includeInactive || activeInHierarchy)
                {
                    Walk(found, includeInactive, firstOnly);
                }
            }
            return found;
        }

        bool Walk<T>(List<T> found, bool includeInactive, bool firstOnly)
        {
            foreach (var c in components.OfType<T>())
            {
                found.Add(c);
                if (firstOnly)
                {
                    return true;
                }
            }
            foreach (var child in transform.children)
            {
                if ((includeInactive || child.gameObject.active) && child.gameObject.Walk(found, includeInactive, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }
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
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            Engine.StopCoroutines(this);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Engine.AddRepeat(this, methodName, time, repeatRate);
        }

        public void CancelInvoke(string methodName)
        {
            Engine.CancelRepeats(this, methodName);
        }

        public void CancelInvoke()
        {
            Engine.CancelRepeats(this, null);
        }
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

        public int childCount
        {
            get
            {
                lock (Engine.Gate)
                {
                    return children.Count;
                }
            }
        }

        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.position + localPosition;
            set => localPosition = parentField == null ? value : value - parentField.position;
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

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

        public Transform GetChild(int index)
        {
            lock (Engine.Gate)
            {
                return children[index];
            }
        }

        public Transform Find(string n)
        {
            var t = this;
            lock (Engine.Gate)
            {
                foreach (var part in n.Split('/'))
                {
                    t = t?.children.FirstOrDefault(c => c.gameObject.name == part);
                }
            }
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class Camera : Behaviour
    {
    }
}
