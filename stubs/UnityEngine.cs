// Stand-in for the engine's core (UnityEngine): live objects, GameObjects, components, transforms,
// time, screen and random numbers, as far as HeavyScrap calls them. No scenes, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public Object() { Live.Add(this); }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Does nothing here, since there are no scenes, while Unity moves the object's root into a
        /// scene that is kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// Takes effect at once here, children first, unlike Unity, which destroys the object only
        /// after the current Update loop, so that until then it does not yet equal null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                var comps = go.components.ToList();
                foreach (var b in comps.OfType<Behaviour>()) if (b.enabled && go.activeInHierarchy) Send(b, "OnDisable");
                foreach (var c in comps) Send(c, "OnDestroy");
                foreach (var c in comps) { c.destroyed = true; Live.Remove(c); }
                go.transform.SetParent(null, false);
            }
            else if (obj is Component c and not Transform)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// Only a GameObject can be passed here, since any other Object fails the cast, while Unity
        /// also takes a component, clones its whole GameObject and returns the copy's component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)Clone((GameObject)(Object)original);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = Clone(original);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go;
        }

        // Copies the tree with every component's fields; references into the tree point at the copy.
        private static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            foreach (var (from, to) in map.Where(kv => kv.Key is Component and not Transform).Select(kv => (kv.Key, kv.Value)).ToList())
                for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every field is copied, private ones included, unlike Unity, which copies
                        // only serialized fields, so a private field without SerializeField starts
                        // at its default in a Unity clone.
                        if (f.IsInitOnly && t.Assembly == typeof(Object).Assembly) continue;
                        var v = f.GetValue(from);
                        f.SetValue(to, v is Object o && map.TryGetValue(o, out var m) ? m : v);
                    }
            foreach (var c in Descendants(copy).SelectMany(g => g.components.ToList()))
                if (c.gameObject.activeInHierarchy) Woken(c);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            go.SetActive(original.activeSelf);
            map[original] = go;
            map[original.transform] = go.transform;
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            foreach (var c in original.components)
                if (c is not Transform)
                {
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.gameObject = go;
                    go.components.Add(n);
                    map[c] = n;
                }
            foreach (var child in original.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal static IEnumerable<GameObject> Descendants(GameObject go) =>
            new[] { go }.Concat(go.transform.children.SelectMany(ch => Descendants(ch.gameObject)));

        internal static void Woken(Component c)
        {
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        // Calls a message method by name, private ones too, as the engine does.
        internal static void Send(Object target, string message)
        {
            if (target is not MonoBehaviour || target.destroyed && message != "OnDestroy") return;
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public enum PrimitiveType { Cube = 3 }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag, unlike Unity, which also calls OnEnable or OnDisable, and Awake on
        /// components that become active for the first time, so a clone made inactive and activated
        /// later never gets Awake here.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Woken(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Descendants(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so setting it calls no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// There is no scale here, so points are only moved and turned, while Unity's
        /// TransformPoint also applies the lossy scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Random
    {
        internal static System.Random Rng = new(1);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);
    }
}
