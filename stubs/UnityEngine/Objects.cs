// Stand-in for the host assembly UnityEngine (Unity's engine): the object model (GameObject, Component,
// Transform, MonoBehaviour), time and logging. The host stand-in (stubs/Host) drives the frames.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        string ownName = "";
        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Built from the runtime hash code, which two live objects can share, while Unity gives
        /// each object its own ID.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : base.Equals(o);
        public override int GetHashCode() => GetInstanceID();
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once and ignores delay, where Unity waits out the delay and then destroys
        /// the object at the end of the frame.
        /// </summary>
        public static void Destroy(Object o, float delay = 0f) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o is null || o.destroyed)
                return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList())
                    DestroyImmediate(child.gameObject);
                go.transform.SetParent(null);
                // The Transform goes last, so the others still find their object's place.
                foreach (var c in go.components.AsEnumerable().Reverse().ToList())
                    DestroyImmediate(c);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy)
                    b.Call("OnDisable");
                c.Call("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
            Live.Remove(o);
        }

        /// <summary>
        /// Does nothing here; Unity moves the object into a scene kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // A non-component original such as a ScriptableObject fails this cast, where Unity
            // copies it; the copy also keeps the original's name, where Unity appends (Clone).
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            GameObject copy = source.Clone(parent);
            if (original is GameObject)
                return (T)(Object)copy;
            return (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        /// <summary>
        /// instantiateInWorldSpace is ignored, so the copy always keeps its local position,
        /// rotation and scale under parent, as Unity does only when the flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => Instantiate(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            includeInactive ? Live.OfType<T>().ToArray() : FindObjectsOfType<T>();
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on the new instance; this stub only runs the constructor
        /// and never adds it to Live, so the Find methods and Resources miss it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Live.Add(this);
            // A RectTransform given here takes the place of the plain Transform.
            Type root = types.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            AddComponent(root);
            foreach (Type t in types.Where(t => t != root))
                AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; internal set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue)
                return;
            bool wasActive = activeInHierarchy;
            activeSelfValue = value;
            if (wasActive != activeInHierarchy)
                foreach (Component c in GetComponentsInChildren<Component>(true))
                    if (c.gameObject == this || c.gameObject.activeInHierarchy == value)
                    {
                        if (value) c.Wake();
                        if (c is Behaviour b && b.enabled) b.Call(value ? "OnEnable" : "OnDisable");
                    }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Live.Add(c);
            if (activeInHierarchy)
            {
                c.Wake();
                if (c is Behaviour b && b.enabled)
                    b.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }

        /// <summary>
        /// Matches the whole name only, while Unity also reads '/' as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Live.OfType<GameObject>().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        /// <summary>
        /// Copies the hierarchy as Unity does: each component is a fresh instance (field initialisers
        /// run) given the public and [SerializeField] fields of the original, with references into the
        /// copied hierarchy, and events' kept calls, pointed at the copies.
        /// </summary>
        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(parent, map);
            foreach (var pair in map)
                if (pair.Key is Component original && !(original is Transform))
                    CopyFields(original, (Component)pair.Value, map);
            copy.activeSelfValue = activeSelfValue;
            var woken = copy.transform.Walk().Where(t => t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.Skip(1)).ToList();
            foreach (Component c in woken)
                c.Wake();
            foreach (Behaviour b in woken.OfType<Behaviour>().Where(b => b.enabled))
                b.Call("OnEnable");
            return copy;
        }

        GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag };
            copy.activeSelfValue = parent != null && activeSelfValue;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            map[this] = copy;
            map[transform] = copy.transform;
            foreach (Component c in components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                Live.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.children.ToList())
                child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false))) continue;
                    object value = field.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    else if (value is Events.UnityEventBase unityEvent) value = unityEvent.CopyFor(map);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        value = copy;
                    }
                    // Values other than mapped Objects, events and Object arrays are assigned as
                    // they are, so a list or serializable class instance ends up shared by both
                    // components, where Unity's copy gives the clone its own.
                    field.SetValue(to, value);
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        // A component goes by its object's name.
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        bool awoken;

        // Awake runs once, when the object is first active.
        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
        }

        // Calls a Unity message (Awake, Update, OnEnable…) the way the engine does: by name, public or not.
        public void Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue)
                    return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                    Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
        internal bool started;
    }

    public class MonoBehaviour : Behaviour
    {

        /// <summary>
        /// The routine first moves at the next RunFrame, while Unity runs it at once up to its
        /// first yield.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            var c = new Coroutine(routine, this);
            Coroutine.Running.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine c) { if (c != null) Coroutine.Running.Remove(c); }
        public void StopAllCoroutines() => Coroutine.Running.RemoveAll(c => c.owner == this);
        public void Invoke(string method, float delay) => StartCoroutine(Delayed(method, delay));

        System.Collections.IEnumerator Delayed(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            Call(method);
        }

        // One frame of the player loop, as the engine runs it: Start once, then Update, then LateUpdate, then coroutines.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            var live = Live.OfType<Behaviour>().Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in live.Where(b => !b.started))
            {
                b.started = true;
                b.Call("Start");
            }
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (var b in live.Where(b => !b.destroyed && b.isActiveAndEnabled))
                    b.Call(message);
            foreach (var c in Coroutine.Running.ToList())
                if (c.owner.destroyed || !c.Step())
                    Coroutine.Running.Remove(c);
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        readonly System.Collections.IEnumerator routine;
        internal readonly MonoBehaviour owner;
        float waitUntil;
        internal Coroutine(System.Collections.IEnumerator routine, MonoBehaviour owner) { this.routine = routine; this.owner = owner; }

        internal bool Step()
        {
            if (Time.time < waitUntil)
                return true;
            if (!routine.MoveNext())
                return false;
            // Only WaitForSeconds delays; null, WaitForEndOfFrame, a Coroutine or a nested
            // enumerator all resume at the next frame, while Unity waits for a nested routine to
            // finish.
            if (routine.Current is WaitForSeconds w)
                waitUntil = Time.time + w.seconds;
            return true;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup => time;
        public static double realtimeSinceStartupAsDouble => time;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    /// <summary>
    /// AddComponent never checks this attribute, while Unity refuses a second component of such a
    /// type on one object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
