// Stand-in for the Unity engine's object model (UnityEngine): Object with Unity's null rules, GameObject,
// Component, Transform, MonoBehaviour lifecycle, and Engine, the frame loop that drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum PrimitiveType { Cube = 3 }

    public class Object
    {
        internal static readonly List<Object> live = new();
        internal bool dead;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public Object() => live.Add(this);

        static bool Alive(Object o) => o is not null && !o.dead;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b) && (a is null || b is null);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// The object is killed at the end of Engine.Step, after the render callbacks, whereas
        /// Unity destroys it after the current Update loop and before rendering.
        /// </summary>
        public static void Destroy(Object obj, float t = 0) { if (obj) Engine.doomed.Add((obj, Time.timeAsDouble + t)); }
        internal virtual void Kill() { dead = true; live.Remove(this); }
        /// <summary>
        /// Only a GameObject is kept; a component passed here is ignored, unlike Unity, which keeps
        /// the component's GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject g) g.kept = true; }

        /// Clones a GameObject tree (or the tree of a component, returning the matching component) or a ScriptableObject.
        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copy(original, parent, true, position, rotation);
        static Object Copy(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            if (original is Component c) return ((GameObject)Copy(c.gameObject, parent, place, position, rotation)).GetComponent(c.GetType());
            var clone = (Object)original.MemberwiseClone();
            clone.dead = false; live.Add(clone); clone.name = original.name + "(Clone)";
            if (original is not GameObject source) return clone;
            var copy = (GameObject)clone;
            copy.Rebuild(source);
            copy.self = false;
            copy.transform.SetParent(parent, false);
            if (place) copy.transform.SetPositionAndRotation(position, rotation);
            copy.SetActive(source.self);
            return copy;
        }
        internal Object Raw() => (Object)MemberwiseClone();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is not GameObject g || g.activeInHierarchy).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static double timeAsDouble { get; internal set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    namespace SceneManagement
    {
        public struct Scene
        {
            readonly bool valid;
            internal Scene(bool valid) => this.valid = valid;
            public bool IsValid() => valid;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        internal bool self = true, asset, kept;
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }
        public GameObject() : this("New Game Object") { }

        internal GameObject Root => transform.parent ? transform.parent.gameObject.Root : this;
        public SceneManagement.Scene scene => new(!Root.asset);
        public bool activeSelf => self;
        public bool activeInHierarchy => self && !asset && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (self == value) return;
            bool was = activeInHierarchy;
            self = value;
            if (activeInHierarchy != was) Switch(activeInHierarchy);
        }
        internal void Switch(bool on)
        {
            foreach (var b in components.OfType<MonoBehaviour>().ToArray())
                if (on) b.Wake(); else if (b.awake && b.enabled) Engine.Call(b, "OnDisable");
            foreach (var child in transform.children.ToArray()) if (child.gameObject.self) child.gameObject.Switch(on);
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour b) b.Wake();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        /// Rebuilds this fresh memberwise copy's components and children from the source tree.
        internal void Rebuild(GameObject source)
        {
            components = new List<Component>();
            foreach (var c in source.components)
            {
                var copy = c is Transform ? new Transform() : (Component)c.Raw();
                copy.dead = false; if (!(copy is Transform)) live.Add(copy);
                copy.Cloned(c);
                Attach(copy);
                if (copy is Transform t) transform = t;
            }
            transform.Take(source.transform);
            asset = false; kept = false;
            foreach (var child in source.transform.children)
            {
                var g = (GameObject)child.gameObject.Raw();
                g.dead = false; live.Add(g);
                g.Rebuild(child.gameObject);
                g.transform.parentT = transform; transform.children.Add(g.transform);
            }
        }

        internal override void Kill()
        {
            if (dead) return;
            bool was = activeInHierarchy;
            self = false;
            if (was) Switch(false);
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components.ToArray()) c.Kill();
            transform.SetParent(null, false);
            base.Kill();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject("Cube");
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) if (t.TryGetComponent(out T found)) return found;
            return default;
        }
        /// Called on a fresh copy made by Instantiate, with the original.
        internal virtual void Cloned(Component original) { }
        /// <summary>
        /// Any component is removed, the Transform included, whereas Unity refuses to destroy a
        /// Transform on its own.
        /// </summary>
        internal override void Kill()
        {
            if (dead) return;
            gameObject.components.Remove(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                // Turning a behaviour off calls OnDisable, but turning it back on calls no
                // OnEnable, whereas Unity calls OnEnable.
                if (this is MonoBehaviour b && b.awake && gameObject.activeInHierarchy && !value) Engine.Call(b, "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        /// <summary>
        /// Only Awake is called, and nothing in this stub calls OnEnable when a behaviour is added,
        /// its object is activated or it is enabled, unlike Unity, which calls OnEnable after Awake
        /// and on each later activation.
        /// </summary>
        internal void Wake() { if (awake) return; awake = true; Engine.Call(this, "Awake"); }
        internal override void Cloned(Component original) { awake = started = false; }
        internal override void Kill()
        {
            if (dead) return;
            if (awake && enabled && gameObject.activeInHierarchy) Engine.Call(this, "OnDisable");
            if (awake) Engine.Call(this, "OnDestroy");
            base.Kill();
        }
    }

    public sealed class Transform : Component
    {
        Vector3 local, scale = Vector3.one;
        Quaternion turn = Quaternion.identity;
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        public Transform parent { get => parentT; set => SetParent(value, true); }
        internal void Take(Transform source) { local = source.local; turn = source.turn; scale = source.scale; }

        public Vector3 localPosition { get => local; set => local = value; }
        public Quaternion localRotation { get => turn; set => turn = value; }
        public Vector3 localScale { get => scale; set => scale = value; }
        public Matrix4x4 localToWorldMatrix => parent ? parent.localToWorldMatrix * Matrix4x4.TRS(local, turn, scale) : Matrix4x4.TRS(local, turn, scale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent ? parent.localToWorldMatrix.MultiplyPoint3x4(local) : local;
            set => local = parent ? parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * turn : turn;
            set => turn = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, scale) : scale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public bool IsChildOf(Transform other) { for (var t = this; t; t = t.parent) if (t == other) return true; return false; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (parentT == p && !ReferenceEquals(p, null)) return;
            var (pos, rot) = (position, rotation);
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p ? p : null;
            parentT?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (gameObject.activeInHierarchy != was) gameObject.Switch(!was);
        }
    }

    /// The frame loop: Start, Update and LateUpdate for every active behaviour in execution order, the render
    /// callback for each camera, then the destruction of what Destroy scheduled. NewScene plays a scene load.
    public static class Engine
    {
        internal static readonly List<(Object obj, double due)> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(b.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        static readonly Dictionary<Type, int> orders = new();
        static int Order(MonoBehaviour b)
        {
            var type = b.GetType();
            if (!orders.TryGetValue(type, out int order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        /// Advances the clock by dt and runs one frame.
        public static void Step(float dt = 1 / 60f)
        {
            Time.deltaTime = dt; Time.timeAsDouble += dt; Time.frameCount++;
            var all = Object.live.OfType<MonoBehaviour>().OrderBy(Order).ToArray();
            foreach (var b in all) if (b && b.awake && b.isActiveAndEnabled && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var name in new[] { "Update", "LateUpdate" })
                foreach (var b in all) if (b && b.isActiveAndEnabled && b.started) Call(b, name);
            foreach (var cam in Object.FindObjectsOfType<Camera>()) if (cam.enabled) Rendering.RenderPipelineManager.Begin(cam);
            foreach (var (obj, due) in doomed.ToArray())
                if (due <= Time.timeAsDouble + 1e-9) { doomed.Remove((obj, due)); obj.Kill(); }
        }

        /// Steps frames for the given number of seconds.
        public static void Run(float seconds, float dt = 1 / 60f) { for (int n = (int)Math.Round(seconds / dt); n > 0; n--) Step(dt); }

        /// Makes a prefab asset: not in any scene, so its components never wake.
        public static GameObject Prefab(string name) => new(name) { asset = true };

        /// Loads an empty scene: every scene object not kept by DontDestroyOnLoad is destroyed.
        public static void NewScene()
        {
            foreach (var g in Object.live.OfType<GameObject>().Where(g => !g.transform.parent && !g.asset && !g.kept).ToArray()) g.Kill();
        }
    }
}
