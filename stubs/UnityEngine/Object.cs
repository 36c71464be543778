// Stand-in for Unity's Object (UnityEngine): headless; Unity's null semantics for destroyed objects, deferred Destroy, Instantiate cloning.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontSave = 52 }

    public class Object
    {
        static int _nextId;
        internal int _id = NextId();
        string _name = "";
        internal bool _destroyed;

        internal static int NextId() { return System.Threading.Interlocked.Increment(ref _nextId); }

        public HideFlags hideFlags { get; set; }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        public override string ToString() { return IsAlive(this) ? name + " (" + GetType().FullName + ")" : "null"; }

        public override bool Equals(object other) { return other is Object o ? this == o : base.Equals(other); }

        public override int GetHashCode() { return _id; }

        internal static bool IsAlive(Object o) { return (object)o != null && !o._destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            if ((object)x == null) return !IsAlive(y);
            if ((object)y == null) return !IsAlive(x);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return IsAlive(exists); }

        /// <summary>Destroys at the end of the frame: a GameObject with its children, a component alone.</summary>
        public static void Destroy(Object obj) { if (IsAlive(obj)) Host.QueueDestroy(obj); }

        public static void DestroyImmediate(Object obj) { if (IsAlive(obj)) Host.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform._parent == null) go._dontDestroyOnLoad = true;
            else Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
        }

        internal Object CloneMemberwise() { return (Object)MemberwiseClone(); }

        /// <summary>Called on a memberwise copy made by Instantiate of a non-GameObject object; copies containers.</summary>
        internal virtual void OnCloned() { Cloner.CopyContainers(this); }

        public static Object Instantiate(Object original) { return Cloner.Instantiate(original, null, null); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Cloner.Instantiate(original, position, rotation); }

        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        /// <summary>Active objects only, leaving out HideFlags.DontSave ones, as Unity does.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var result = new List<Object>();
            foreach (GameObject go in Host.AllGameObjects())
            {
                if (!go.activeInHierarchy || Unsaved(go)) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (Component c in go._components)
                    if (IsAlive(c) && !Unsaved(c) && type.IsInstanceOfType(c)) result.Add(c);
            }
            return result.ToArray();
        }

        internal static bool Unsaved(Object o) { return (o.hideFlags & HideFlags.DontSave) == HideFlags.DontSave; }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Object[] all = FindObjectsOfType(typeof(T));
            var result = new T[all.Length];
            Array.Copy(all, result, all.Length);
            return result;
        }
    }
}
