/*
 * Stand-in for UnityEngine's object model: live objects that FindObjectsOfType lists, Destroy (also
 * delayed, carried out by DestroyDue at the end of a frame) with Unity's rule that a destroyed object
 * equals null, GameObjects with components, the Transform hierarchy with its position, rotation and
 * scale math, and the Time values the host advances.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>
    /// The host sets these values, whereas in Unity the engine advances them each frame, and time,
    /// deltaTime, unscaledTime, unscaledDeltaTime and frameCount have no setter.
    /// </summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; set; }
    }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<(Object Target, float At)> Pending = new List<(Object, float)>();
        private string _name = "";
        private bool _destroyed;

        public Object() { Live.Add(this); }
        public Object(IntPtr pointer) : base(pointer) { }

        private Object Core => (Object)Self;
        public virtual string name { get => Core._name; set => Core._name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;
        /// <summary>
        /// Uses the short type name, so a cube prints as "Cube (GameObject)", while Unity prints
        /// the full type name, "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => (object)o == null || o.Core._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : a.Pointer == b.Pointer;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => Pointer.GetHashCode();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Pending.Add((obj.Core, Time.time + t));
        }

        // The host calls this at the end of each frame: every Destroy that is due takes effect.
        public static void DestroyDue()
        {
            var due = Pending.FindAll(p => p.At <= Time.time);
            Pending.RemoveAll(p => p.At <= Time.time);
            foreach (var p in due) p.Target.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            if (_destroyed) return;
            _destroyed = true; Live.Remove(this);
        }

        // Only scene objects are found, and only while their GameObject is active.
        internal virtual bool IsFindable => false;

        private static List<Object> Matching(Type type, bool findable)
            => Live.FindAll(o => type.IsInstanceOfType(o) && (!findable || o.IsFindable) && !o._destroyed);

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
            => new Il2CppReferenceArray<Object>(Matching(type.ManagedType, true).ToArray());
        public static Object FindObjectOfType(Il2CppSystem.Type type)
        {
            var all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<T>()) as T;
        internal static List<Object> FindAll(Type type) => Matching(type, false);
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => new Il2CppReferenceArray<Object>(Object.FindAll(type.ManagedType).ToArray());
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _activeSelf = value;
        internal override bool IsFindable => activeInHierarchy;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public Component AddComponent(Il2CppSystem.Type type) => Attach((Component)Activator.CreateInstance(type.ManagedType));
        private Component Attach(Component c) { c.Owner = this; _components.Add(c); return c; }
        internal void Detach(Component c) => _components.Remove(c);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
        public Component GetComponent(Il2CppSystem.Type type) => GetComponent(type.ManagedType);
        internal Component GetComponent(Type type) => _components.Find(c => type.IsInstanceOfType(c) && c);
        internal IEnumerable<Component> Components => _components.ToArray();

        /// <summary>
        /// Every primitive gets a BoxCollider in this stub, whereas Unity gives a Sphere a
        /// SphereCollider, a Capsule or Cylinder a CapsuleCollider, and a Plane or Quad a
        /// MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (var c in Components) c.DestroyNow();
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.parent?.Children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => ((Component)Self).Owner;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool IsFindable => gameObject.activeInHierarchy;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type)
        {
            var found = new List<Component>();
            void Walk(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.Components) if (type.ManagedType.IsInstanceOfType(c)) found.Add(c);
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return new Il2CppReferenceArray<Component>(found.ToArray());
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject?.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get => ((Behaviour)Self)._enabled; set => ((Behaviour)Self)._enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            // Only position and rotation are restored, so localScale stays as it was and
            // lossyScale changes under a scaled parent; Unity also rescales the child to keep its
            // world scale when worldPositionStays is true. For example, under a parent of scale 2,
            // a child of local scale 1 ends with lossyScale 2 here.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 l = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(l.x / _localScale.x, l.y / _localScale.y, l.z / _localScale.z);
        }

        public bool IsChildOf(Transform t)
        {
            for (Transform c = this; c != null; c = c._parent) if (c == t) return true;
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The mod names this namespace; nothing in it is called.
    public static class SceneManager { }
}
