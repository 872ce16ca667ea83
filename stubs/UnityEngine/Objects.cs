// Stand-in for the Unity engine (UnityEngine.dll): objects, components and their messages, doing the plain thing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { bool x = a, y = b; return x && y ? ReferenceEquals(a, b) : x == y; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object x ? this == x : o == null && !this; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent inside the call.
        /// Unity defers it until the end of the current frame, so the object stays alive for the
        /// rest of that frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g) g.DestroyNow();
            else if (o is Component c) c.gameObject.Remove(c);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var g = o as GameObject ?? (o as Component)?.gameObject;
            if (g) g.transform.root.gameObject.keep = true;
        }

        public static GameObject Instantiate(GameObject original) { return Instantiate(original, original.transform.position); }

        /// <summary>
        /// The copy gets none of the original's children and is always active. Unity clones the
        /// whole hierarchy and keeps the original's active state.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            foreach (var c in original.components)
            {
                if (c is Transform) continue;
                var n = copy.Attach(c.GetType());
                // Every instance field declared outside this assembly is copied, including private
                // unserialized ones. Unity copies only serialized fields.
                for (var t = c.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(n, f.GetValue(c));
            }
            foreach (var c in copy.components.ToArray()) copy.Wake(c);
            return copy;
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .Where(c => type.IsInstanceOfType(c) && c).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        private readonly Scene createdIn = SceneManager.current;
        public Scene scene { get { var r = transform.root.gameObject; return r.keep ? new Scene("DontDestroyOnLoad") : r.createdIn; } }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            foreach (var c in transform.GetComponentsInChildren(typeof(MonoBehaviour)))
            {
                var b = (MonoBehaviour)c;
                if (value && b.gameObject.activeInHierarchy) Wake(b, !b.awoken);
                else if (!value && b.awoken && b.enabled) b.Send("OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = Attach(type);
            if (activeInHierarchy) Wake(c);
            return c;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public Component[] GetComponents(Type type) { return components.Where(type.IsInstanceOfType).ToArray(); }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        internal void Wake(Component c, bool awake = true)
        {
            if (!(c is MonoBehaviour b) || !b || !activeInHierarchy) return;
            if (awake && !b.awoken) { b.awoken = true; b.Send("Awake"); }
            if (b && b.enabled) b.Send("OnEnable");
        }

        internal void Remove(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (b.enabled && activeInHierarchy) b.Send("OnDisable");
                b.Send("OnDestroy");
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyNow()
        {
            var behaviours = transform.GetComponentsInChildren(typeof(MonoBehaviour)).Cast<MonoBehaviour>().ToArray();
            foreach (var b in behaviours) if (b.awoken && b.enabled && b.gameObject.activeInHierarchy) b.Send("OnDisable");
            foreach (var b in behaviours) if (b.awoken) b.Send("OnDestroy");
            foreach (var c in transform.GetComponentsInChildren(typeof(Transform)))
            {
                var g = c.gameObject;
                g.destroyed = true;
                all.Remove(g);
                foreach (var k in g.components) k.destroyed = true;
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public new string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public Component[] GetComponents(Type type) { return gameObject.GetComponents(type); }

        /// <summary>
        /// Inactive children are included here. Unity's overload without an includeInactive
        /// argument skips them.
        /// </summary>
        public Component[] GetComponentsInChildren(Type type)
        {
            var found = new List<Component>(gameObject.GetComponents(type));
            foreach (var child in transform.children) found.AddRange(child.GetComponentsInChildren(type));
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public Transform root { get { return parent == null ? this : parent.root; } }

        public void SetParent(Transform p)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour b && b.awoken && gameObject.activeInHierarchy) b.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    /// <summary>Messages are found by name on the concrete type (any visibility) and invoked by reflection.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    /// <summary>
    /// This is always false in this stub. Unity reports true once the body has come to rest.
    /// </summary>
    public class Rigidbody : Component { public bool IsSleeping() { return false; } }
    public class Collider : Component { }
}
