// Stand-in for Unity's engine: the object model - a registry of live objects in creation order, Unity's "fake null" after Destroy, Find* and Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public class Object
    {
        private static int nextId;
        private readonly int id;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            id = ++nextId;
            Registry.Add(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return objectName;
        }

        internal virtual void SetName(string value)
        {
            objectName = value ?? "";
        }

        public int GetInstanceID()
        {
            return id;
        }

        internal bool Alive
        {
            get { return !destroyed; }
        }

        // Like Unity, the object lives on until the end of the frame (or, between frames, until
        // the next one starts); only then is it destroyed.
        public static void Destroy(Object obj)
        {
            if (obj == null || Pending.Contains(obj))
            {
                return;
            }
            Pending.Add(obj);
        }

        internal static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            Pending.Remove(obj);
            obj.DestroyObject();
        }

        private static readonly List<Object> Pending = new List<Object>();

        internal static void DestroyPending()
        {
            while (Pending.Count > 0)
            {
                var obj = Pending[0];
                Pending.RemoveAt(0);
                if (obj != null)
                {
                    obj.DestroyObject();
                }
            }
        }

        internal virtual void DestroyObject()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (destroyed)
            {
                return;
            }
            destroyed = true;
            Registry.Removed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c && c != null)
            {
                go = c.gameObject;
            }
            if (go != null)
            {
                go.dontDestroyOnLoad = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return Registry.InScene<T>(false).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Registry.InScene<T>(false).ToArray();
        }

        /// <summary>
        /// sortMode is ignored. Results always come in registry order, which is creation order and
        /// also ascending instance ID, since IDs count up from 1. In Unity, None gives no set
        /// order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Registry.InScene<T>(false).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Registry.InScene<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            return Registry.InScene<Object>(inactive).Where(o => type.IsInstanceOfType(o)).ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if ((object)a == null || (object)b == null)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return destroyed;
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Registry.Live().OfType<T>().ToArray();
        }
    }

    // Every live object in creation order; destroyed ones are dropped lazily.
    internal static class Registry
    {
        private static readonly List<Object> all = new List<Object>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Collider> colliders = new List<Collider>();
        private static bool dirty;

        internal static void Add(Object o)
        {
            all.Add(o);
            if (o is MonoBehaviour mb)
            {
                behaviours.Add(mb);
            }
            else if (o is Collider c)
            {
                colliders.Add(c);
            }
        }

        internal static void Removed()
        {
            dirty = true;
        }

        private static void Compact()
        {
            if (!dirty)
            {
                return;
            }
            dirty = false;
            all.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(o => o.destroyed);
            colliders.RemoveAll(o => o.destroyed);
        }

        internal static List<Object> Live()
        {
            Compact();
            return new List<Object>(all);
        }

        // In creation order, after their types' DefaultExecutionOrder (lowest first).
        internal static List<MonoBehaviour> Behaviours()
        {
            Compact();
            return behaviours.OrderBy(b => DefaultExecutionOrder.Of(b.GetType())).ToList();
        }

        internal static List<Collider> Colliders()
        {
            Compact();
            return new List<Collider>(colliders);
        }

        // GameObjects and components in the world (not assets), optionally only active ones.
        internal static IEnumerable<T> InScene<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in Live())
            {
                if (o.destroyed || !(o is T t))
                {
                    continue;
                }
                GameObject go = o as GameObject ?? (o as Component)?.owner;
                if (go == null || go.destroyed)
                {
                    continue;
                }
                if (includeInactive || go.activeInHierarchy)
                {
                    yield return t;
                }
            }
        }
    }
}
