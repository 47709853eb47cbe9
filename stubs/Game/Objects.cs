// Stand-in for Unity's object model (UnityEngine): Object with Unity's null rule for destroyed
// objects, GameObject and its components, and the Transform hierarchy with RectTransform layout.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52 }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> live = new List<Object>();
        private static int dead;
        internal bool destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() { live.Add(this); }

        public override bool WasCollected => destroyed;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object x && this == x; }
        public override int GetHashCode() { return Pointer.GetHashCode(); }

        /// <summary>
        /// Takes effect at once, so the object equals null right after the call, unlike Unity,
        /// which destroys it at the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            o.OnDestroy();
            if (++dead > 4096) { live.RemoveAll(x => x.destroyed); dead = 0; }
        }

        internal virtual void OnDestroy() { destroyed = true; }

        // The stand-in loads no scenes, so nothing is unloaded either way.
        public static void DontDestroyOnLoad(Object o) { }

        internal static IEnumerable<T> Live<T>() where T : Object
        {
            return live.Where(o => !o.destroyed).OfType<T>().ToList();
        }
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object
        {
            return new Il2CppReferenceArray<T>(Object.Live<T>());
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform)) { MakeRect(); return transform as T; }
            var c = new T();
            if (c.NeedsRect) MakeRect();
            Attach(c);
            c.OnAdded();
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
        }

        /// <summary>UI components need a RectTransform, which takes the Transform's place.</summary>
        private void MakeRect()
        {
            Transform old = transform;
            if (old is RectTransform) return;
            var rt = new RectTransform { gameObject = this, name = name };
            components[0] = rt;
            rt.TakeOver(old);
            old.destroyed = true;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return null;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            // Inactive objects are searched too, unlike Unity, whose GetComponentInParent skips
            // them unless told to include them.
            for (var t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>Takes the components and the children along.</summary>
        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var c in components) c.destroyed = true;
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.parent?.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal virtual bool NeedsRect => false;
        internal virtual void OnAdded() { }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public virtual Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int i) { return children[i]; }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 localEulerAngles { set { localRotation = Quaternion.Euler(value); } }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? q : parentT.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((parentT == null ? p : parentT.InverseTransformPoint(p)) - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only position and rotation are kept; localScale is left as it was, unlike Unity,
            // which also adjusts it to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        internal void TakeOver(Transform old)
        {
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            foreach (var c in old.children) { c.parentT = this; children.Add(c); }
            localRotation = old.localRotation;
            localScale = old.localScale;
            localPosition = old.localPosition;
        }

        /// <summary>True for the transform itself too, as in Unity.</summary>
        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parentT) if (x == t) return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }
    }

    /// <summary>
    /// Placed in its parent's rect as Unity does: local position = parent rect min + anchor point
    /// x parent rect size + anchoredPosition, and rect = (-pivot x size, size).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        private RectTransform RectParent => parent as RectTransform;

        public Rect rect
        {
            get
            {
                Vector2 s = sizeDelta;
                if (RectParent != null) s += Vector2.Scale(RectParent.rect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector3 stored = base.localPosition;
                if (RectParent == null) return stored;
                Vector2 p = AnchorPoint() + anchoredPosition;
                return new Vector3(p.x, p.y, stored.z);
            }
            set
            {
                base.localPosition = value;
                if (RectParent != null) anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint();
            }
        }

        private Vector2 AnchorPoint()
        {
            Rect r = RectParent.rect;
            return r.min + Vector2.Scale(r.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
        }
    }
}
