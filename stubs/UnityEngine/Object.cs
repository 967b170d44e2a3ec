// Stand-in for UnityEngine's core object model: UnityEngine.Object (identity,
// the "destroyed is null" rule, Destroy, Instantiate with Unity's copy rules),
// Resources.FindObjectsOfTypeAll and the SerializeField attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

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

        // The copy keeps its local pose under the parent (the callers never keep the world pose).
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays)
            where T : Object
        {
            GameObject copy = Copy(original as GameObject);
            copy.transform.SetParent(parent, false);
            Engine.Activate(copy);
            return (T)(Object)copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation)
            where T : Object
        {
            GameObject copy = Copy(original as GameObject);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.Activate(copy);
            return (T)(Object)copy;
        }

        // A copy of a GameObject tree, not woken yet: it wakes once in its final place.
        private static GameObject Copy(GameObject source)
        {
            var cloner = new Cloner();
            GameObject copy = cloner.CloneTree(source);
            cloner.FinishFields();
            copy.name = source.name + "(Clone)";
            return copy;
        }

        // Copies a GameObject tree by Unity's serialization rules.
        private sealed class Cloner
        {
            private readonly Dictionary<Object, Object> _map = new Dictionary<Object, Object>();
            private readonly List<(Component from, Component to)> _pairs = new List<(Component, Component)>();

            private Object Map(Object o) => _map.TryGetValue(o, out Object m) ? m : o;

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
                        ((Behaviour)to).enabled = b.enabled;
                    }
                }
            }

            private static bool IsEngineType(Type type)
            {
                string ns = type.Namespace ?? string.Empty;
                return ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal) || ns == "TMPro";
            }

            // Engine components: every instance field but the structural ones.
            private void CopyAllFields(object from, object to)
            {
                for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsDefined(typeof(StructuralAttribute), false))
                        {
                            f.SetValue(to, MapValue(f.GetValue(from)));
                        }
                    }
                }
            }

            // Game types: public and [SerializeField] fields, not [NonSerialized], not readonly.
            private void CopySerializedFields(object from, object to, Type stopAt)
            {
                for (Type t = from.GetType(); t != stopAt; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                        {
                            f.SetValue(to, MapValue(f.GetValue(from)));
                        }
                    }
                }
            }

            // Maps one value: remaps references into the tree, copies arrays, lists and
            // [Serializable] data; anything else (values, strings, engine internals) is kept as is.
            private object MapValue(object value)
            {
                if (value is Object o)
                {
                    return Map(o);
                }
                if (value == null || value is string)
                {
                    return value;
                }
                Type type = value.GetType();
                if (type.IsArray)
                {
                    var from = (Array)value;
                    Array to = Array.CreateInstance(type.GetElementType(), from.Length);
                    for (int i = 0; i < from.Length; i++)
                    {
                        to.SetValue(MapValue(from.GetValue(i)), i);
                    }
                    return to;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var to = (IList)Activator.CreateInstance(type);
                    foreach (object item in (IList)value)
                    {
                        to.Add(MapValue(item));
                    }
                    return to;
                }
                if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false))
                {
                    object to = Activator.CreateInstance(type, true);
                    CopySerializedFields(value, to, typeof(object));
                    return to;
                }
                return value;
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
