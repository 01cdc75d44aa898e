// Stand-in for the Unity engine: not the real Unity engine; just enough for the plug-in to run here.
// Object lifetime, GameObject, Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None = 0 }

    public class Object
    {
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroyed at once here (Unity waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // A Transform passed in destroys its whole GameObject here, while Unity refuses to
            // destroy a Transform and logs an error telling the caller to destroy the GameObject
            // instead.
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Transform t) Destroy(t.gameObject);
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub, while Unity moves the object into a scene that is kept when
        /// other scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>A copy of a GameObject with its hierarchy: the plug-in copies no other kind of object.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!(original is GameObject go) || !Alive(go)) throw new ArgumentException("The Object you want to instantiate is null or not a GameObject.");
            return (T)(Object)go.CloneTree(parent, worldPositionStays);
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();
        /// <summary>Deep-copies state a member-wise clone would share.</summary>
        internal virtual void CopyState() { }

        /// <summary>Live components (or objects) of type T on active objects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    /// <summary>Message methods (Awake, Update, ...) looked up by name as Unity does, private or public, cached per type.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> _cache = new Dictionary<(Type, string), MethodInfo>();
        public static MethodInfo Find(Type type, string name)
        {
            if (_cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return _cache[(type, name)] = m;
        }
        public static void Send(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            // As in Unity, an exception in a message is logged and the engine goes on.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {b.GetType().Name}.{name}: {e.InnerException}"); }
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        public GameObject gameObject => _go;
        internal void Attach(GameObject go) => _go = go;
        public Transform transform => _go?.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);

        internal virtual void OnAdded() { }
        internal void DestroyComponent()
        {
            if (this is MonoBehaviour mb && mb.awoken) Messages.Send(mb, "OnDestroy");
            _go?.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain stored flag here: changing it sends no OnEnable or OnDisable as Unity does, and
        /// in this stub only Awake and OnDestroy are ever sent.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal void WakeIfActive()
        {
            if (awoken || destroyed || !gameObject.activeInHierarchy) return;
            awoken = true;
            // Only Awake is sent, while Unity follows it with OnEnable on an enabled behaviour and
            // later with Start.
            Messages.Send(this, "Awake");
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// Null until set, while a new Unity GameObject reads "Untagged"; any string is taken here,
        /// while Unity throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            all.Add(this);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (value && activeInHierarchy) WakeTree();
        }

        internal void WakeTree()
        {
            foreach (var c in components.ToArray()) (c as MonoBehaviour)?.WakeIfActive();
            foreach (var child in transform.children.ToArray()) if (child.gameObject.activeSelf) child.gameObject.WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            c.OnAdded();
            (c as MonoBehaviour)?.WakeIfActive();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }
        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t) list.Add(t);
            foreach (var child in transform.children) child.gameObject.Collect(list, includeInactive);
        }

        /// <summary>An active object by name; a "a/b" path is matched against the parents' names.</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            foreach (var go in all)
            {
                if (!go.activeInHierarchy) continue;
                var t = go.transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.name == parts[i])
                {
                    t = t.parent;
                    i--;
                }
                if (i < 0) return go;
            }
            return null;
        }

        internal void DestroyAll()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            for (int i = components.Count - 1; i >= 0; i--)
                if (!(components[i] is Transform)) components[i].DestroyComponent();
            transform.SetParentRaw(null);
            transform.destroyed = true;
            all.Remove(this);
            destroyed = true;
        }

        internal GameObject CloneTree(Transform parent, bool worldPositionStays)
        {
            var clone = CloneRaw(null);
            clone.name = name + "(Clone)";
            var t = clone.transform;
            if (worldPositionStays)
            {
                t.localPosition = transform.position;
                t.localRotation = transform.rotation;
                t.localScale = transform.lossyScale;
                if (parent != null) t.SetParent(parent, true);
            }
            else if (parent != null) t.SetParent(parent, false);
            if (clone.activeInHierarchy) clone.WakeTree();
            return clone;
        }

        private GameObject CloneRaw(Transform parent)
        {
            var go = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf, hideFlags = hideFlags };
            var t = go.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            t.SetParentRaw(parent);
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.ShallowCopy();
                copy.Attach(go);
                if (copy is MonoBehaviour mb) mb.awoken = false;
                copy.CopyState();
                go.components.Add(copy);
            }
            foreach (var child in transform.children) child.gameObject.CloneRaw(t);
            return go;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Transform parent => _parent;

        internal void SetParentRaw(Transform p)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var t = p; t != null; t = t._parent) if (t == this) return; // no cycles
            if (!worldPositionStays)
            {
                SetParentRaw(p);
                return;
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            SetParentRaw(p);
            var ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            rotation = rot;
            position = pos;
        }

        private static float Div(float a, float b) => b != 0f ? a / b : 0f;
        private static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : (_parent.rotation * localRotation).Normalized();
            set => localRotation = _parent == null ? value : (Quaternion.Inverse(_parent.rotation) * value).Normalized();
        }
        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? q : _parent.TransformPoint(q);
        }
        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = _parent == null ? p : _parent.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(localRotation) * (q - localPosition), localScale);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var q = localRotation * Vector3.Scale(localScale, v);
            return _parent == null ? q : _parent.TransformVector(q);
        }
        internal Vector3 InverseTransformVector(Vector3 v)
        {
            var q = _parent == null ? v : _parent.InverseTransformVector(v);
            return DivScale(Quaternion.Inverse(localRotation) * q, localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        /// <summary>A child by a "a/b" path of names (inactive children too, as in Unity).</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children)
                {
                    if (c.name != part) continue;
                    next = c;
                    break;
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
    }
}
