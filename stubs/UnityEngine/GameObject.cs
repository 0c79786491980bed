// Stand-in for Unity's engine: GameObjects with components, active flags through parents, layers and a translation-only transform hierarchy.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        private bool active = true;
        private bool dying;

        public GameObject(string name)
        {
            this.name = name;
            AttachTransform(new Transform());
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachTransform(rect ? new RectTransform() : new Transform());
            if (components == null)
            {
                return;
            }
            foreach (Type t in components)
            {
                if (t != null && !typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        private void AttachTransform(Transform t)
        {
            t.owner = this;
            components.Insert(0, t);
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parentTransform;
                return active && (p == null || p.owner == null || p.owner.activeInHierarchy);
            }
        }

        public int layer { get; set; }

        public Scene scene
        {
            get
            {
                GameObject root = this;
                while (root.transform.parentTransform != null && root.transform.parentTransform.owner != null)
                {
                    root = root.transform.parentTransform.owner;
                }
                return root.dontDestroyOnLoad ? SceneManager.DontDestroyScene : SceneManager.GetActiveScene();
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            active = value;
            // Activating only wakes behaviours that never had Awake, and deactivating sends
            // nothing, unlike Unity, which also sends OnEnable and OnDisable here.
            if (value)
            {
                WakeTree();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (destroyed || componentType == null)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    ReplaceTransform(new RectTransform());
                }
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            // Only Awake is sent when a behaviour is added, unlike Unity, which also sends
            // OnEnable to an enabled behaviour on an active object.
            if (c is MonoBehaviour mb)
            {
                mb.Wake();
            }
            return c;
        }

        // A RectTransform added later takes the plain Transform's place, as in Unity.
        private void ReplaceTransform(Transform fresh)
        {
            Transform old = transform;
            fresh.owner = this;
            fresh.localPosition = old.localPosition;
            fresh.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
            {
                int i = old.parentTransform.children.IndexOf(old);
                old.parentTransform.children[i] = fresh;
            }
            foreach (Transform child in old.children)
            {
                child.parentTransform = fresh;
                fresh.children.Add(child);
            }
            old.children.Clear();
            old.parentTransform = null;
            components[0] = fresh;
            old.owner = null;
            old.MarkDestroyed();
        }

        internal T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        internal T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        internal T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go == null || (!includeInactive && !go.activeInHierarchy))
            {
                return;
            }
            foreach (Component c in go.components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in go.transform.children)
            {
                Collect(child.owner, includeInactive, found);
            }
        }

        internal T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                if (t.owner == null)
                {
                    break;
                }
                T found = t.owner.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        // Awake for every behaviour that is now active in the hierarchy and has not had it yet.
        internal void WakeTree()
        {
            if (destroyed || !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.Wake();
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.owner?.WakeTree();
            }
        }

        internal override void DestroyObject()
        {
            if (destroyed || dying)
            {
                return;
            }
            dying = true;
            foreach (Transform child in transform.children.ToArray())
            {
                child.owner?.DestroyObject();
            }
            for (int i = components.Count - 1; i >= 1; i--)
            {
                if (i < components.Count)
                {
                    components[i].DestroyObject();
                }
            }
            Transform own = transform;
            if (own.parentTransform != null)
            {
                own.parentTransform.children.Remove(own);
                own.parentTransform = null;
            }
            own.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner?.transform; }
        }

        internal override string GetName()
        {
            return owner != null ? owner.name : base.GetName();
        }

        internal override void SetName(string value)
        {
            if (owner != null)
            {
                owner.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        public T GetComponent<T>()
        {
            return owner != null ? owner.GetComponent<T>() : default(T);
        }

        public T[] GetComponents<T>()
        {
            return owner != null ? owner.GetComponents<T>() : new T[0];
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            return owner != null ? owner.GetComponentInParent<T>() : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner != null ? owner.GetComponentsInChildren<T>(includeInactive) : new T[0];
        }

        internal override void DestroyObject()
        {
            if (destroyed || this is Transform)
            {
                return;
            }
            if (this is MonoBehaviour mb)
            {
                Messages.Send(mb, "OnDestroy");
            }
            owner?.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public MonoBehaviour()
        {
        }

        internal void Wake()
        {
            if (awoken || destroyed || owner == null || !owner.activeInHierarchy)
            {
                return;
            }
            awoken = true;
            Messages.Send(this, "Awake");
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 local;

        internal Transform()
        {
        }

        public Vector3 position
        {
            // Positions are pure translation: world position is the sum of local offsets up the
            // parent chain, unlike Unity, where parent rotation and scale also apply.
            get { return parentTransform == null ? local : parentTransform.position + local; }
            set { local = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Vector3 localPosition
        {
            get { return local; }
            set { local = value; }
        }

        public Transform parent
        {
            get { return parentTransform; }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null)
            {
                parent = null; // a destroyed transform counts as no parent
            }
            if (parent != null && parent.IsChildOf(this))
            {
                return;
            }
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
            owner?.WakeTree();
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            // The point is only offset by this transform's position, unlike Unity, which also
            // applies rotation and scale.
            return this.position + position;
        }

        public Transform Find(string n)
        {
            // Only direct children are matched by their whole name, unlike Unity's Find, which
            // also takes a slash-separated path such as "Arm/Hand".
            foreach (Transform child in children)
            {
                if (child.name == n)
                {
                    return child;
                }
            }
            return null;
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Rect rect
        {
            // The size is sizeDelta alone. In Unity that holds only when anchorMin equals
            // anchorMax, because stretched anchors add the parent's size.
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Corners follow Unity's order: bottom-left, top-left, top-right, bottom-right. They
            // come from position, pivot and sizeDelta only, so anchors, rotation and scale are not
            // counted as they would be in Unity.
            Vector3 p = position;
            float x0 = p.x - pivot.x * sizeDelta.x;
            float y0 = p.y - pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x;
            float y1 = y0 + sizeDelta.y;
            fourCornersArray[0] = new Vector3(x0, y0, p.z);
            fourCornersArray[1] = new Vector3(x0, y1, p.z);
            fourCornersArray[2] = new Vector3(x1, y1, p.z);
            fourCornersArray[3] = new Vector3(x1, y0, p.z);
        }
    }

    public class Renderer : Component
    {
        private Bounds stored;
        private bool hasBounds;

        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            // Until a value is set, bounds is a zero-size box at the transform's position, unlike
            // Unity, which derives it from what the renderer draws.
            get { return hasBounds ? stored : new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero); }
            set
            {
                stored = value;
                hasBounds = true;
            }
        }
    }

    public class Camera : Behaviour
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        public float planeDistance { get; set; } = 100f;

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        // A nested canvas draws at its root's order unless it overrides sorting.
        public bool overrideSorting { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform?.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }
    }
}
