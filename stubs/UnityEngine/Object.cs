// Stand-in for UnityEngine's core object model: UnityEngine.Object (identity,
// the "destroyed is null" rule, Destroy, Instantiate with Unity's copy rules),
// Resources.FindObjectsOfTypeAll and the SerializeField attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

#pragma warning disable CS0660, CS0661 // == is overloaded on purpose; Equals keeps reference identity

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;

        // Every live object, assets included (for Resources.FindObjectsOfTypeAll).
        internal static readonly HashSet<Object> Live = new HashSet<Object>();

        private readonly int _id;
        private string _name = string.Empty;
        internal bool destroyed;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;

        internal virtual void SetName(string value) => _name = value ?? string.Empty;

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's null rule: a destroyed object compares equal to null.
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        // Destroys the object at the end of the current frame.
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyLater(obj, 0f);
            }
        }

        // Destroys the object after the given seconds of game time.
        public static void Destroy(Object obj, float delay)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyLater(obj, delay);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyNow();
            }
        }

        // Keeps a root GameObject alive through Engine.Reset.
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (!IsNull(go))
            {
                go.transform.root.gameObject.dontDestroy = true;
            }
        }

        // Plain objects (assets) just die; GameObject and Component tear down more.
        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays)
            where T : Object
        {
            return (T)Copy(original, parent, worldPositionStays, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation)
            where T : Object
        {
            return (T)Copy(original, null, false, (position, rotation));
        }

        private static Object Copy(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // A plain asset (material, sprite...): a copy of its fields, collections included.
                Object asset = (Object)Activator.CreateInstance(original.GetType(), true);
                new Cloner().CopyAllFields(original, asset);
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var cloner = new Cloner();
            GameObject copy = cloner.CloneTree(source);
            cloner.FinishFields();
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform;
            if (pose.HasValue)
            {
                t.SetParent(parent, false);
                t.position = pose.Value.Item1;
                t.rotation = pose.Value.Item2;
            }
            else if (parent != null && worldPositionStays)
            {
                // keep the original's world pose under the new parent
                Vector3 position = source.transform.position;
                Quaternion rotation = source.transform.rotation;
                t.SetParent(parent, false);
                t.position = position;
                t.rotation = rotation;
            }
            else
            {
                t.SetParent(parent, false);
            }

            // wake the copy only now that it sits in its final place
            if (copy.activeInHierarchy)
            {
                Engine.Activate(copy);
            }
            return original is Component c ? cloner.Map(c) : copy;
        }

        // Copies a GameObject tree by Unity's serialization rules.
        private sealed class Cloner
        {
            private readonly Dictionary<Object, Object> _map = new Dictionary<Object, Object>();
            private readonly List<(Component from, Component to)> _pairs = new List<(Component, Component)>();

            // Nesting of [Serializable] data being copied (bounded, so cycles end).
            private const int MaxDepth = 10;
            private int _depth;

            internal Object Map(Object o) => _map.TryGetValue(o, out Object m) ? m : o;

            internal GameObject CloneTree(GameObject source)
            {
                var copy = new GameObject(source.name);
                copy.layer = source.layer;
                copy.tag = source.tag;
                copy.activeSelfRaw = source.activeSelf;
                _map[source] = copy;

                // the Transform first (it may be a RectTransform), then the others in order
                foreach (Component c in source.components)
                {
                    Component twin = c is Transform
                        ? copy.ReplaceTransform(c.GetType())
                        : copy.AddComponentSilently(c.GetType());
                    _map[c] = twin;
                    _pairs.Add((c, twin));
                }

                foreach (Transform child in source.transform.children)
                {
                    GameObject childCopy = CloneTree(child.gameObject);
                    childCopy.transform.SetParent(copy.transform, false);
                }
                return copy;
            }

            // Field values are copied once the whole tree exists, so references remap.
            internal void FinishFields()
            {
                foreach ((Component from, Component to) in _pairs)
                {
                    if (IsEngineType(from.GetType()))
                    {
                        CopyAllFields(from, to);
                    }
                    else
                    {
                        CopySerializedFields(from, to, typeof(Component));
                    }
                    if (from is Behaviour b)
                    {
                        ((Behaviour)to).enabledRaw = b.enabled;
                    }
                }
            }

            private static bool IsEngineType(Type type)
            {
                string ns = type.Namespace ?? string.Empty;
                return ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal) || ns == "TMPro";
            }

            // Engine components: every instance field but the structural ones.
            internal void CopyAllFields(object from, object to)
            {
                for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(StructuralAttribute), false))
                        {
                            continue;
                        }
                        f.SetValue(to, MapValue(f.GetValue(from), true));
                    }
                }
            }

            // Game types: public and [SerializeField] fields, not [NonSerialized], not static.
            private void CopySerializedFields(object from, object to, Type stopAt)
            {
                for (Type t = from.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                        {
                            continue;
                        }
                        if (!IsSerializable(f.FieldType))
                        {
                            continue; // Unity leaves it as the initializer made it
                        }
                        f.SetValue(to, MapValue(f.GetValue(from), false));
                    }
                }
            }

            // Whether Unity would serialize a field of this declared type.
            private static bool IsSerializable(Type type)
            {
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType)
                {
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(type))
                {
                    return true;
                }
                if (type.IsArray)
                {
                    return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return IsSerializable(type.GetGenericArguments()[0]);
                }
                return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);
            }

            // Maps one value: remaps references into the tree, deep-copies [Serializable] data.
            private object MapValue(object value, bool engineField)
            {
                switch (value)
                {
                    case null:
                        return null;
                    case Object o:
                        return Map(o);
                    case string _:
                        return value;
                }
                Type type = value.GetType();
                if (type.IsValueType)
                {
                    return value;
                }
                if (type.IsArray && type.GetArrayRank() == 1)
                {
                    var from = (Array)value;
                    Array to = Array.CreateInstance(type.GetElementType(), from.Length);
                    for (int i = 0; i < from.Length; i++)
                    {
                        to.SetValue(MapValue(from.GetValue(i), engineField), i);
                    }
                    return to;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var from = (IList)value;
                    var to = (IList)Activator.CreateInstance(type);
                    foreach (object item in from)
                    {
                        to.Add(MapValue(item, engineField));
                    }
                    return to;
                }
                if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type))
                {
                    if (_depth >= MaxDepth)
                    {
                        return null; // Unity stops serializing nested data there too
                    }
                    object to = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                        ? Activator.CreateInstance(type, true)
                        : FormatterServices.GetUninitializedObject(type);
                    _depth++;
                    CopySerializedFields(value, to, typeof(object));
                    _depth--;
                    return to;
                }
                if (engineField && value is IDictionary dictionary && type.GetConstructor(Type.EmptyTypes) != null)
                {
                    // an engine table (e.g. material properties) gets its own copy
                    var to = (IDictionary)Activator.CreateInstance(type);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        to[entry.Key] = MapValue(entry.Value, true);
                    }
                    return to;
                }
                // Other engine internals are shared as they are; game fields of such types are never reached.
                return engineField ? value : null;
            }
        }
    }

    // Marks engine fields that Instantiate must not copy (links and lifecycle state).
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class StructuralAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>()
            where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live)
            {
                if (o is T t)
                {
                    found.Add(t);
                }
            }
            found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }
}
