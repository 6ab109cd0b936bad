// Stand-in for Unity: objects, the GameObject/Component/Transform hierarchy with real local/world math,
// MonoBehaviour messages, coroutines and Invoke, Instantiate as a deep copy of a hierarchy, Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in memory. A GameObject owns a Transform and a list of
    /// components, and component lookups skip destroyed entries. MonoBehaviour messages such as
    /// Awake, OnEnable and OnDisable are sent through Scene as active and enabled state change.
    /// Coroutines and Invoke calls are queued on Frames, and Instantiate and Destroy hand the work
    /// to Scene and Frames.
    /// </summary>
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t2) { m_Type0 = t; m_Type1 = t2; }
        public RequireComponent(Type t, Type t2, Type t3) { m_Type0 = t; m_Type1 = t2; m_Type2 = t3; }
    }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;
        private string _name;
        public virtual string name { get => _name ?? ""; set => _name = value; }
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && !this;
        public override int GetHashCode() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Frames.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) => Scene.Destroy(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored here and the object is destroyed either way, whereas
        /// Unity needs the flag set to true to destroy an asset.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Scene.Destroy(obj);
        /// <summary>
        /// Does nothing in this stub, whereas Unity moves the target into a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Scene.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Scene.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Scene.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Scene.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Scene.Clone(original, null, true, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Scene.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Scene.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Scene.Clone(original, parent, true, position, rotation);

        /// <summary>
        /// sortMode is ignored in both overloads, so results come back in Scene.Find order even
        /// when InstanceID is asked for, which Unity would sort by.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Scene.Find<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Scene.Find<T>(findObjectsInactive == FindObjectsInactive.Include);

        internal Object Copy() { var o = (Object)MemberwiseClone(); o._id = ++_nextId; o._destroyed = false; return o; }
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject _adding;
        internal readonly List<Component> _comps = new();
        internal Transform _t;
        internal bool _active = true;
        public int layer;
        /// <summary>
        /// tag is a plain field with no check, so any string can be stored. Unity throws when a tag
        /// that is not defined in the project's tag list is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), false)
        {
            foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, Type transform, bool inactive)
        {
            this.name = name;
            _active = !inactive;
            _t = (Transform)Scene.Create(transform, this);
            _comps.Add(_t);
            Scene.Objects.Add(this);
        }

        public Transform transform => _t;
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (_t._parent is null || _t._parent._go.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (_active == value || _destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            Scene.ActivityChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return _t;
            if (typeof(RectTransform).IsAssignableFrom(type) || (typeof(EventSystems.UIBehaviour).IsAssignableFrom(type) && _t is not RectTransform)) Scene.MakeRect(this);
            if (type == typeof(RectTransform)) return _t;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && !GetComponent(need)) AddComponent(need);
            var c = Scene.Create(type, this);
            _comps.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() { foreach (var c in _comps) if (c is T t && !c._destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _comps) if (type.IsInstanceOfType(c) && !c._destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _comps.Where(c => !c._destroyed).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => _comps.Where(c => !c._destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Scene.InChildren<T>(this, includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Scene.InChildren<Component>(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Scene.InChildren<T>(this, includeInactive).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Scene.InChildren<Component>(this, includeInactive).Where(type.IsInstanceOfType).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Scene.InChildren<T>(this, includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Scene.InParents<T>(this, includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Scene.InParents<Component>(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// Matches only on the whole name, whereas Unity also accepts a path with '/' that walks
        /// down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene.Objects.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh carries only bounds and has no vertices or triangles, unlike Unity's
            // built-in primitive meshes.
            var mesh = new Mesh { name = type.ToString() };
            mesh.bounds = type switch
            {
                PrimitiveType.Plane => new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f)),
                PrimitiveType.Quad => new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)),
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f)),
                _ => new Bounds(Vector3.zero, Vector3.one),
            };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        protected Component() { _go = GameObject._adding; }
        public GameObject gameObject => _go;
        public Transform transform => _go?._t;
        public override string name { get => _go is null ? base.name : _go.name; set { if (_go is null) base.name = value; else _go.name = value; } }
        public string tag { get => _go?.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.tag == t;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public Component[] GetComponents(Type type) => _go.GetComponents(type);
        public void GetComponents<T>(List<T> results) => _go.GetComponents(results);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => _go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _go.GetComponentsInChildren(type, includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => _go.GetComponentInParent(type, includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; (this as MonoBehaviour)?.Sync(); }
        }
        public bool isActiveAndEnabled => _enabled && _go && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _live;
        protected MonoBehaviour() { Scene.Behaviours.Add(this); }

        internal void Wake()
        {
            if (!_awoken) { _awoken = true; Scene.Call(this, "Awake"); }
            Sync();
        }
        internal void Sync()
        {
            if (!_awoken || _destroyed) return;
            bool on = _enabled && _go.activeInHierarchy;
            if (on && !_live) { _live = true; Scene.Call(this, "OnEnable"); }
            else if (!on && _live) { _live = false; Scene.Call(this, "OnDisable"); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || !_go || !_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            Frames.Coroutines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine._done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Frames.Coroutines) if (c._owner == this && c._stack.Contains(routine)) c._done = true; }
        public void StopAllCoroutines() { foreach (var c in Frames.Coroutines) if (c._owner == this) c._done = true; }

        public void Invoke(string methodName, float time) => Frames.Invokes.Add(new Frames.Invocation(this, methodName, time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Frames.Invokes.Add(new Frames.Invocation(this, methodName, time, repeatRate));
        public void CancelInvoke() => Frames.Invokes.RemoveAll(i => i.Owner == this);
        public void CancelInvoke(string methodName) => Frames.Invokes.RemoveAll(i => i.Owner == this && i.Name == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); Scene.Call(o, "Awake"); Scene.Call(o, "OnEnable"); return o; }
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float _s; public WaitForSeconds(float seconds) { _s = seconds; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new();
        internal bool _done;
        private double _until;
        private Coroutine _waitFor;
        internal int _frame = -1;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        // Runs until the next yield that waits; a finished nested routine hands back to its parent at once.
        internal void Advance()
        {
            _frame = Time.frameCount;
            while (!_done && _stack.Count > 0)
            {
                if (_until > Frames.Now + 1e-6) return;
                if (_waitFor != null && !_waitFor._done) return;
                _waitFor = null;
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); _done = true; return; }
                if (!_owner) { _done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: _until = Frames.Now + w._s; return;
                    case Coroutine c: if (c._done) continue; _waitFor = c; return;
                    case IEnumerator e: _stack.Push(e); continue;
                    default: return;
                }
            }
            _done = true;
        }
    }
}
