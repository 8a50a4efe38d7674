// Stand-in for UnityEngine's object model: Object, GameObject, Component and Transform. Objects
// have names, a hierarchy with positions and rotations, and components; Destroy takes effect at
// the end of the frame, as in Unity, and a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private static readonly List<Object> Doomed = new();
        private bool _destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object o)
        {
            if (o != null) Doomed.Add(o);
        }

        /// <summary>Every live object of the type, as Unity's search over the loaded scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.Live.SelectMany(g => g.Components.OfType<T>()).ToArray();

        // Run by the frame step once the frame's callbacks are done.
        internal static void DestroyPending()
        {
            var doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (var o in doomed) o.DestroyNow();
        }

        internal virtual void DestroyNow() => _destroyed = true;

        private static bool Alive(Object o) => o is not null && !o._destroyed;

        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Reference equality only; Unity's Equals also counts a destroyed object as equal to null,
        /// as == does here.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        /// <summary>
        /// includeInactive is ignored because nothing here can be inactive; Unity skips inactive
        /// children when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found) where T : Component
        {
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var child in t.Children) Collect(child, found);
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        internal override void DestroyNow()
        {
            if (this == null) return;
            base.DestroyNow();
            Live.Remove(this);
            foreach (var c in Components) c.DestroyNow();
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
    }
}
