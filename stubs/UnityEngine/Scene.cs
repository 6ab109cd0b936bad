// Stand-in for Unity: Transform (local values, world math from the parent chain) and the scene bookkeeping
// behind GameObject: activation messages, component search, Destroy and Instantiate's deep copy.
#pragma warning disable SYSLIB0050 // Unity's own rules for what a copy keeps follow the serialization flags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;
        internal Transform _parent;
        internal List<Transform> _children = new();
        // RectTransform derives its local position from anchors.
        internal virtual Vector3 LP { get => _lp; set => _lp = value; }

        public Vector3 localPosition { get => LP; set => LP = value; }
        public Quaternion localRotation { get => _lr; set => _lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => _parent is null ? Matrix4x4.TRS(LP, _lr, _ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(LP, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => _parent is null ? LP : _parent.TransformPoint(LP);
            set => LP = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => _lr = Quaternion.Normalize(_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value);
        }
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(_lr) * ((_parent is null ? p : _parent.InverseTransformPoint(p)) - LP);
            return new Vector3(Div(local.x, _ls.x), Div(local.y, _ls.y), Div(local.z, _ls.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && (p._destroyed || p.IsChildOf(this))) return;
            bool was = _go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            Scene.ActivityChanged(_go, was);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }
        /// <summary>
        /// A root transform always reports index 0 here and SetSiblingIndex leaves it where it is,
        /// whereas Unity also keeps an order among a scene's root objects and reports and changes
        /// their index there.
        /// </summary>
        public int GetSiblingIndex() => _parent is null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent is null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal static Component Create(Type type, GameObject go)
        {
            var prev = GameObject._adding;
            GameObject._adding = go;
            try { var c = (Component)Activator.CreateInstance(type, true); c._go = go; return c; }
            finally { GameObject._adding = prev; }
        }

        // A parameterless instance method of that name, private ones and those of base classes included.
        internal static MethodInfo Method(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }

        // A Unity message: exceptions are logged and the frame goes on, as in Unity.
        internal static object Call(Object o, string message)
        {
            var m = Method(o.GetType(), message);
            if (m == null) return null;
            try
            {
                var r = m.Invoke(o, null);
                if (r is IEnumerator e && o is MonoBehaviour b) b.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        internal static void ActivityChanged(GameObject g, bool was)
        {
            bool now = g.activeInHierarchy;
            if (!was && now) Activate(g);
            else if (was && !now) Deactivate(g);
        }
        private static void Activate(GameObject g)
        {
            foreach (var c in g._comps.ToArray())
            {
                if (!g.activeInHierarchy) return;
                if (c is MonoBehaviour b && !b._destroyed) b.Wake();
            }
            foreach (var t in g._t._children.ToArray()) if (t._go._active && g.activeInHierarchy) Activate(t._go);
        }
        private static void Deactivate(GameObject g)
        {
            foreach (var c in g._comps.ToArray())
                if (c is MonoBehaviour b && b._live) { b._live = false; b.StopAllCoroutines(); Call(b, "OnDisable"); }
            foreach (var t in g._t._children.ToArray()) if (t._go._active) Deactivate(t._go);
        }

        internal static void MakeRect(GameObject g)
        {
            var old = g._t;
            if (old is RectTransform) return;
            var rt = (RectTransform)Create(typeof(RectTransform), g);
            rt._lr = old._lr; rt._ls = old._ls; rt._parent = old._parent; rt._children = old._children;
            rt.LP = old._lp;
            if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            foreach (var c in rt._children) c._parent = rt;
            g._t = rt; g._comps[0] = rt;
            old._destroyed = true;
        }

        /// <summary>
        /// All of the work happens at the moment of the call, so OnDisable and OnDestroy run at
        /// once; Unity's Destroy finishes the destruction after the current frame's update loop
        /// instead.
        /// </summary>
        internal static void Destroy(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject g:
                    if (g.activeInHierarchy) Deactivate(g);
                    Kill(g);
                    g._t._parent?._children.Remove(g._t);
                    break;
                // Destroying a Transform is silently ignored in this stub; Unity also refuses it,
                // but logs an error telling the caller to destroy the GameObject instead.
                case Transform: break;
                case Component c:
                    if (c is MonoBehaviour b) End(b);
                    c._go._comps.Remove(c);
                    c._destroyed = true;
                    break;
                default: Call(o, "OnDestroy"); o._destroyed = true; break;
            }
        }
        private static void Kill(GameObject g)
        {
            foreach (var t in g._t._children.ToArray()) Kill(t._go);
            foreach (var c in g._comps.ToArray()) { if (c is MonoBehaviour b) End(b); c._destroyed = true; }
            g._destroyed = true;
        }
        private static void End(MonoBehaviour b)
        {
            if (b._destroyed) return;
            if (b._live) { b._live = false; Call(b, "OnDisable"); }
            b.StopAllCoroutines();
            b.CancelInvoke();
            if (b._awoken) Call(b, "OnDestroy");
            b._destroyed = true;
        }

        internal static IEnumerable<T> InChildren<T>(GameObject g, bool inactive)
        {
            if (!inactive && !g.activeInHierarchy) yield break;
            foreach (var c in g._comps.ToArray()) if (c is T t && !c._destroyed) yield return t;
            foreach (var ch in g._t._children.ToArray())
                foreach (var t in InChildren<T>(ch._go, inactive)) yield return t;
        }
        internal static IEnumerable<T> InParents<T>(GameObject g, bool inactive)
        {
            for (var tr = g._t; tr is not null; tr = tr._parent)
                if (inactive || tr._go.activeInHierarchy)
                    foreach (var c in tr._go._comps) if (c is T t && !c._destroyed) yield return t;
        }

        internal static T[] Find<T>(bool inactive) where T : Object
        {
            Objects.RemoveAll(g => g._destroyed);
            var gos = Objects.Where(g => inactive || g.activeInHierarchy).ToList();
            if (typeof(T) == typeof(GameObject)) return gos.Cast<T>().ToArray();
            return gos.SelectMany(g => g._comps).OfType<T>().Where(c => c).ToArray();
        }

        // Instantiate: a deep copy of the hierarchy; references inside it point at the copy.
        internal static Object Clone(Object orig, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!orig) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (orig is Material mat) return new Material(mat) { name = mat.name + "(Clone)" };
            if (orig is not GameObject && orig is not Component)
            {
                var o = orig.Copy();
                o.name = orig.name + "(Clone)";
                map[orig] = o;
                foreach (var f in Fields(o.GetType())) Set(f, o, orig, map);
                return o;
            }
            var src = orig as GameObject ?? ((Component)orig).gameObject;
            var copy = CopyTree(src, map);
            foreach (var kv in map.ToList())
                if (kv.Key is Component c)
                {
                    foreach (var f in Fields(c.GetType())) Set(f, kv.Value, c, map);
                    if (c is Behaviour b) ((Behaviour)kv.Value)._enabled = b._enabled;
                }
            copy.name = src.name + "(Clone)";
            var t = copy._t;
            Transform st = src._t;
            if (parent is not null) { t._parent = parent; parent._children.Add(t); }
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent is null || worldStays) { t.position = st.position; t.rotation = st.rotation; }
            if (copy.activeInHierarchy) ActivityChanged(copy, false);
            return orig is GameObject ? copy : (Object)map[orig];
        }
        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = new GameObject(src.name, src._t.GetType(), !src._active) { layer = src.layer, tag = src.tag };
            map[src] = g;
            map[src._t] = g._t;
            g._t._lp = src._t._lp; g._t._lr = src._t._lr; g._t._ls = src._t._ls;
            foreach (var c in src._comps)
                if (c is not Transform && !c._destroyed) { var n = Create(c.GetType(), g); g._comps.Add(n); map[c] = n; }
            foreach (var ch in src._t._children)
            {
                if (ch._destroyed) continue;
                var cg = CopyTree(ch._go, map);
                cg._t._parent = g._t;
                g._t._children.Add(cg._t);
            }
            return g;
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();
        private static readonly HashSet<Type> Core = new() { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };
        /// <summary>
        /// Private fields without SerializeField are gathered too, so the clone receives their
        /// values, with Unity objects remapped and lists and arrays duplicated; Unity's Instantiate
        /// copies only serialized fields and leaves the others at their initial values.
        /// </summary>
        private static FieldInfo[] Fields(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !Core.Contains(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly));
            return FieldCache[type] = list.ToArray();
        }

        private static readonly object Keep = new();
        private static void Set(FieldInfo f, object dst, object src, Dictionary<object, object> map)
        {
            var v = CopyValue(f.GetValue(src), f.IsPublic || f.IsDefined(typeof(SerializeField)), map);
            if (v != Keep) f.SetValue(dst, v);
        }
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        // Unity objects are remapped into the copy, lists and arrays copied, serialized plain classes deep-copied;
        // dictionaries and sets keep the fresh copy's own (Unity does not serialize them).
        private static object CopyValue(object v, bool serialized, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var arr = (Array)a.Clone();
                map[v] = arr;
                if (!t.GetElementType().IsValueType)
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), serialized, map), i);
                return arr;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var e in (IList)v) l.Add(CopyValue(e, serialized, map));
                return l;
            }
            if (v is IDictionary || (t.Namespace ?? "").StartsWith("System.Collections")) return Keep;
            if (serialized && (t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System"))
            {
                object c;
                try { c = Activator.CreateInstance(t, true); } catch (MissingMethodException) { c = Memberwise.Invoke(v, null); }
                map[v] = c;
                for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.Attributes & FieldAttributes.NotSerialized) == 0) { var nv = CopyValue(f.GetValue(v), f.IsPublic || f.IsDefined(typeof(SerializeField)), map); if (nv != Keep) f.SetValue(c, nv); }
                return c;
            }
            return v;
        }
    }
}
