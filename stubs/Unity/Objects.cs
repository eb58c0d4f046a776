// Stand-in for Unity (UnityEngine): objects, the GameObject hierarchy, components and transforms.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        static int _ids;
        internal static readonly List<GameObject> All = new();
        static readonly List<Object> Doomed = new();
        internal bool Dead;

        public Object() => Pointer = NextId();
        internal static nint NextId() => ++_ids;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Dead, bn = b is null || b.Dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // As in Unity, the object goes at the end of the frame.
        public static void Destroy(Object o) { if (o != null) Doomed.Add(o); }

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject g) g.transform.root.gameObject.Kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>
        /// Unlike Unity, which adds a "(Clone)" suffix to the copy's name, this stub gives the copy
        /// the original's name unchanged.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
            => original.CloneUnder(parent, worldPositionStays);

        // The runner calls this once a frame, after the mods.
        internal static void EndFrame()
        {
            var now = Doomed.ToList();
            Doomed.Clear();
            foreach (var o in now) o.DestroyNow();
        }

        // Leaving a scene: every object not kept with DontDestroyOnLoad goes.
        internal static void UnloadScene()
        {
            foreach (var g in All.Where(g => g.transform.parent is null && !g.Kept).ToList()) g.DestroyNow();
        }

        internal virtual void DestroyNow() => Dead = true;
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool Kept;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            if (c is RectTransform rt)
            {
                // A RectTransform takes the place of the plain Transform, in the hierarchy too.
                var old = transform;
                rt.gameObject = this;
                Components[0] = rt;
                rt.TakeOver(old);
                return c;
            }
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !g.activeSelf) return;
            into.AddRange(g.Components.OfType<T>());
            foreach (var child in g.transform.Children) Collect(child.gameObject, includeInactive, into);
        }

        internal GameObject CloneUnder(Transform parent, bool worldPositionStays)
        {
            var g = new GameObject(name) { _active = _active };
            g.Components.Clear();
            foreach (var c in Components) g.Attach(c.Copy());
            g.transform.Detached();
            g.transform.SetParent(parent, worldPositionStays);
            foreach (var child in transform.Children) child.gameObject.CloneUnder(g.transform, false);
            return g;
        }

        internal override void DestroyNow()
        {
            if (Dead) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (var c in Components) c.Dead = true;
            All.Remove(this);
            Dead = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
            => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// This stub checks every ancestor whether or not its GameObject is active, while Unity's
        /// GetComponentInParent with no arguments skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.GetComponent<T>() is { } c) return c;
            return null;
        }

        internal Component Copy()
        {
            var c = (Component)MemberwiseClone();
            c.Pointer = NextId();
            return c;
        }

        internal override void DestroyNow()
        {
            gameObject.Components.Remove(this);
            Dead = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new();
        internal Vector3 LocalPosition;
        Quaternion _rotation = Quaternion.identity;
        Vector3 _scale = Vector3.one;

        public Transform parent => Parent;

        // Where this transform's origin sits in its parent's space.
        internal virtual Vector3 Origin => LocalPosition;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var at = position;
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = at;
        }

        internal void TakeOver(Transform old)
        {
            Parent = old.Parent; Children = old.Children;
            _rotation = old._rotation; _scale = old._scale;
            if (Parent is not null) Parent.Children[Parent.Children.IndexOf(old)] = this;
            foreach (var c in Children) c.Parent = this;
        }

        internal void Detached() { Parent = null; Children = new(); }

        public Vector3 position
        {
            get => Parent is null ? Origin : Parent.TransformPoint(Origin);
            set => LocalPosition = Parent is null ? value : Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation => Parent is null ? _rotation : Parent.rotation * _rotation;
        public Vector3 forward => rotation * Vector3.forward;
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }
        /// <summary>
        /// Write-only in this stub, while Unity's localEulerAngles can also be read back.
        /// </summary>
        public Vector3 localEulerAngles { set => _rotation = Quaternion.Euler(value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            var l = Origin + _rotation * Vector3.Scale(_scale, p);
            return Parent is null ? l : Parent.TransformPoint(l);
        }

        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var l = (Parent is null ? w : Parent.InverseTransformPoint(w)) - Origin;
            var p = _rotation.Inverse * l;
            return new Vector3(p.x / _scale.x, p.y / _scale.y, p.z / _scale.z);
        }

        public Transform root => Parent is null ? this : Parent.root;
        public bool IsChildOf(Transform t) => this == t || (Parent is not null && Parent.IsChildOf(t));
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        /// <summary>
        /// For a root transform this stub does nothing, whereas Unity moves the root to the end of
        /// the scene's root objects.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (Parent is null) return;
            Parent.Children.Remove(this);
            Parent.Children.Add(this);
        }
    }
}
