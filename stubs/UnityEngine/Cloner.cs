// Stand-in for Unity's object cloning behind Instantiate (UnityEngine): copies a GameObject tree with Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Clones a GameObject tree (a component clones its GameObject and returns the matching component) or a single asset.</summary>
        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneMemberwise();
                copy._id = Object.NextId();
                copy.OnCloned();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CreateTree(source, null, map);
            clone.name = source.name + "(Clone)";
            Transform ct = clone.transform, st = source.transform;
            ct.localPosition = position ?? st.position;
            ct.localRotation = rotation ?? st.rotation;
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            if (clone.activeInHierarchy) Host.HierarchyActiveChanged(clone, true);
            return map[original];
        }

        static GameObject CreateTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false) { _activeSelf = source._activeSelf, layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            map[source] = go;
            foreach (Component c in source._components)
            {
                if (c._destroyed) continue;
                Component copy = c is Transform ? new Transform() : (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                if (copy is MonoBehaviour mb) Host.Track(mb);
                map[c] = copy;
            }
            Transform st = source.transform, t = go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            t._parent = parent;
            if (parent != null) parent._children.Add(t);
            foreach (Transform child in st._children)
                if (!child._destroyed) CreateTree(child._gameObject, t, map);
            return go;
        }

        /// <summary>Engine components copy all their state; scripts copy public and [SerializeField] fields of serializable types.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to)._enabled = b._enabled;
            bool engine = !(from is MonoBehaviour) && from.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (engine)
                        f.SetValue(to, CopyAny(f.GetValue(from), map));
                    else if (IsSerialized(f))
                    {
                        object v;
                        if (TryCopy(f.GetValue(from), f.FieldType, map, 0, out v)) f.SetValue(to, v);
                    }
                }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        static object CopyAny(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (value is Array a && !a.GetType().GetElementType().IsPrimitive)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length && copy.Rank == 1; i++) copy.SetValue(CopyAny(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is Array pa) return pa.Clone();
            Type g = value != null && value.GetType().IsGenericType ? value.GetType().GetGenericTypeDefinition() : null;
            if (g == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value) copy.Add(CopyAny(item, map));
                return copy;
            }
            return g == typeof(Dictionary<,>) ? Activator.CreateInstance(value.GetType(), value) : value;
        }

        /// <summary>Copies a value as Unity's serializer would; false when the type is not serialized.</summary>
        static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = null;
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                result = o != null && map.TryGetValue(o, out Object m) ? m : o;
                return true;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) { result = value; return true; }
            if (depth > 7) return false;
            Type element = type.IsArray && type.GetArrayRank() == 1 ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null)
            {
                // A null array or list stays null in the clone here. Unity's serializer never
                // keeps a null array or list in a script field, so in Unity the clone gets an
                // empty one.
                if (value == null) return true;
                var items = new List<object>();
                foreach (object item in (IEnumerable)value)
                {
                    object v;
                    if (!TryCopy(item, element, map, depth + 1, out v)) return false;
                    items.Add(v);
                }
                if (type.IsArray)
                {
                    Array arr = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    result = arr;
                }
                else
                {
                    var l = (IList)Activator.CreateInstance(type);
                    foreach (object item in items) l.Add(item);
                    result = l;
                }
                return true;
            }
            if (type.IsValueType && type.Namespace == "UnityEngine") { result = value; return true; }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly || type.IsAbstract || type.IsInterface || typeof(Delegate).IsAssignableFrom(type) || type.IsGenericType) return false;
            // A null field of a serializable class type stays null in the clone here. Unity's
            // serializer does not keep null for such plain classes, so in Unity the clone gets a
            // default-constructed instance.
            if (value == null) return true;
            object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    object v;
                    if (IsSerialized(f) && TryCopy(f.GetValue(value), f.FieldType, map, depth + 1, out v)) f.SetValue(copy, v);
                }
            result = copy;
            return true;
        }

        /// <summary>Gives a memberwise copy its own arrays, lists and dictionaries.</summary>
        internal static void CopyContainers(Object copy)
        {
            for (Type t = copy.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    object v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v != null && v.GetType().IsGenericType && (v.GetType().GetGenericTypeDefinition() == typeof(List<>) || v.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>)))
                        f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
                }
        }
    }
}
