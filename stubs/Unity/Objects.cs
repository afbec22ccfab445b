// Stand-in for the Unity engine's object model and player loop (UnityEngine.Object, GameObject,
// Component, Transform, MonoBehaviour, Resources, Time, Debug). The host drives it with Engine.Frame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string _name = "";
        public HideFlags hideFlags;

        public Object() => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }

        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f) => Engine.DestroyLater(obj, Time.time + t);
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);

        /// <summary>
        /// Only components are returned here, so FindObjectsOfType&lt;GameObject&gt;() gives an
        /// empty array, whereas Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is Component c && c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// Any object is accepted and the root of its hierarchy is kept, whereas Unity honours
        /// DontDestroyOnLoad only for root objects or components on them and logs a warning
        /// otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        /// <summary>
        /// A component passed here is copied on its own through Activator, with no GameObject
        /// behind it, while Unity clones the component's whole GameObject and returns the matching
        /// component on the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static GameObject Instantiate(GameObject original, Transform parent) => (GameObject)Engine.Clone(original, parent);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = (GameObject)Engine.Clone(original, null, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.Wake(copy);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset, keep;
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>False for prefab assets, which lie outside the scene.</summary>
        public bool activeInHierarchy => activeSelf && (transform.parent == null ? !asset : transform.parent.gameObject.activeInHierarchy);

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        /// <summary>
        /// Only Awake is run on activation, because this stub never calls OnEnable or OnDisable.
        /// Unity sends those here, on AddComponent and whenever a behaviour's enabled changes.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            Attach(c);
            Engine.Wake(this);
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.Where(type.IsInstanceOfType));
            foreach (Transform child in go.transform.children) Collect(child.gameObject, type, includeInactive, found);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent(typeof(T)) is Component c)
                    return (T)(object)c;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => go.GetComponentsInChildren(type, includeInactive);

        /// <summary>Calls the named method on every behaviour of this object that has it.</summary>
        public void SendMessage(string methodName)
        {
            // A method that no behaviour has is skipped silently, unlike Unity, whose default
            // SendMessage logs an error when nothing receives the message.
            foreach (Behaviour b in go.GetComponents<Behaviour>()) Engine.Call(b, methodName);
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            Engine.Wake(gameObject);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((_parent == null ? point : _parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool awoken, started;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The routine starts even when the object is inactive, which Unity refuses with an error.
        /// It also keeps running after deactivation, whereas Unity stops an object's coroutines
        /// when the object is deactivated.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object { }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Packed = new Dictionary<string, Object>();

        /// <summary>Puts an asset into the game's packed resources under a path.</summary>
        internal static void Add(string path, Object asset) => Packed[path] = asset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance) =>
            Packed.TryGetValue(path, out Object o) && o != null && systemTypeInstance.IsInstanceOfType(o) ? o : null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>The player loop, driven by the host: one Frame() is 1/30 s.</summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 30f;
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        internal static readonly List<string> Clicks = new List<string>();

        /// <summary>What the last frame's OnGUI drew.</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static void Press(KeyCode key) => Pressed.Add(key);
        public static void Click(string text) => Clicks.Add(text);

        public static void Frame()
        {
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();

            List<Behaviour> running = Object.Live.OfType<Behaviour>().Where(b => b.awoken).ToList();
            foreach (Behaviour b in running)
                if (Runs(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (Behaviour b in running) if (Runs(b)) Call(b, "Update");
            foreach (Coroutine c in Routines.ToList())
            {
                // Any yielded value other than an unfinished AsyncOperation waits exactly one
                // frame. A yielded Coroutine or other wait instruction therefore does not hold the
                // routine back as it would in Unity.
                if (c.owner.destroyed) Routines.Remove(c);
                else if (!(c.routine.Current is AsyncOperation op) || op.isDone) Step(c);
            }
            foreach (Behaviour b in running) if (Runs(b)) Call(b, "LateUpdate");
            Drawn.Clear();
            foreach (Behaviour b in running) if (Runs(b)) Call(b, "OnGUI");
            Clicks.Clear();
            foreach (var d in Doomed.ToList())
                if (d.at <= Time.time) { Doomed.Remove(d); Kill(d.obj); }
        }

        private static bool Runs(Behaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Unloads the scene: every object not kept with DontDestroyOnLoad goes.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToList())
                if (!go.destroyed && go.transform.parent == null && !go.keep && !go.asset) Kill(go);
        }

        /// <summary>Ends the game: every object goes, kept ones and assets too.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToList())
                if (!go.destroyed && go.transform.parent == null) Kill(go);
            foreach (Object o in Object.Live) o.destroyed = true;
            Object.Live.Clear();
            Routines.Clear();
            Doomed.Clear();
        }

        internal static void Call(Behaviour b, string method)
        {
            Type type = b.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("Exception: " + e.InnerException); }
        }

        /// <summary>Runs Awake on every behaviour under this object that is now active in the scene.</summary>
        internal static void Wake(GameObject go)
        {
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>())
                if (!b.awoken && !b.destroyed) { b.awoken = true; Call(b, "Awake"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            Routines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (!c.routine.MoveNext()) Routines.Remove(c);
        }

        internal static void DestroyLater(Object obj, float at) => Doomed.Add((obj, at));

        internal static void Kill(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Kill(child.gameObject);
                foreach (Component c in go.components.ToList()) Kill(c);
                go.transform._parent?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.awoken) Call(b, "OnDestroy");
                c.go.components.Remove(c);
            }
            obj.destroyed = true;
            Object.Live.Remove(obj);
        }

        internal static Object Clone(Object original, Transform parent, bool wake = true)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            if (!(original is GameObject go))
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType());
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject root = CopyTree(go, map);
            root.name = go.name + "(Clone)";
            // Fields holding plain class instances, dictionaries or other non-list collections end
            // up shared by reference between the original and the copy, whereas Unity gives a
            // clone its own serialized values. Public readonly fields are copied here too, though
            // Unity does not serialize them.
            foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
            if (parent != null) { root.transform._parent = parent; parent.children.Add(root.transform); }
            if (wake) Wake(root);
            return root;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
            {
                Component n = (Component)Activator.CreateInstance(c.GetType());
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform t = CopyTree(child.gameObject, map).transform;
                t._parent = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        /// <summary>Copies the public and [SerializeField] fields, with references into the copied
        /// hierarchy pointed at the copies.</summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }
}
