// Stand-in for UnityEngine's GameObject: a named node of the scene that holds
// components (always a Transform first), a layer, a tag and an active flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Components in the order they were added; the Transform is always first.
        internal readonly List<Component> components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        internal bool dontDestroy;

        public GameObject(string name)
        {
            this.name = name;
            _transform = (Transform)AddComponentSilently(typeof(Transform));
            Engine.roots.Add(this);
        }

        public GameObject(string name, params Type[] components)
            : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => _transform;

        /// <summary>
        /// Any int is kept as the layer here. Unity accepts only layers 0 to 31 and reports an
        /// error for others.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string, including null, is accepted as a tag here. Unity throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => _activeSelf;

        // Set without any lifecycle calls (used while copying a tree).
        internal bool activeSelfRaw
        {
            set => _activeSelf = value;
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t.parentRef)
                {
                    if (!t.gameObject._activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            bool was = activeInHierarchy;
            _activeSelf = value;
            // Turning an object off calls nothing here, while Unity runs OnDisable on its enabled
            // behaviours. Turning it on reaches Engine.Activate only when the object was inactive
            // in the hierarchy before the change. Example: under an inactive parent, the first
            // SetActive(true) on a child calls it, and then so does turning the parent on.
            if (!was)
            {
                Engine.Activate(this);
            }
        }

        public T AddComponent<T>()
            where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return ReplaceTransform(type);
            }
            Component c = AddComponentSilently(type);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                Engine.Wake(mb);
            }
            return c;
        }

        // Creates and attaches a component without running Awake.
        internal Component AddComponentSilently(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot add component of type " + type);
            }
            GameObject outer = Component.constructing;
            Component.constructing = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                Component.constructing = outer;
            }
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.behaviours.Add(mb);
            }
            return c;
        }

        // Swaps the Transform for one of another type (e.g. RectTransform), keeping its place.
        internal Transform ReplaceTransform(Type type)
        {
            if (_transform != null && type.IsInstanceOfType(_transform))
            {
                return _transform;
            }
            var fresh = (Transform)AddComponentSilently(type);
            components.Remove(fresh);
            if (_transform != null)
            {
                fresh.TakeOver(_transform);
                components.Remove(_transform);
                _transform.destroyed = true;
                Live.Remove(_transform);
            }
            components.Insert(0, fresh);
            _transform = fresh;
            return fresh;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(this, includeInactive, found, false);
            found.RemoveAll(c => !type.IsInstanceOfType(c));
            return found.ToArray();
        }

        // Depth-first, parents before children, skipping inactive objects unless asked.
        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return false;
            }
            foreach (Component c in go.components)
            {
                if (c is T t)
                {
                    found.Add(t);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in go._transform.children)
            {
                if (Collect(child.gameObject, includeInactive, found, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        // Searches this object then its parents (active objects only, as Unity does).
        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t.parentRef)
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        // Tears the tree down: OnDestroy first, parents before children, then marks it dead.
        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            Teardown(this);
            Transform parent = _transform.parentRef;
            if (parent != null)
            {
                parent.children.Remove(_transform);
            }
            else
            {
                Engine.roots.Remove(this);
            }
            _transform.parentRef = null;
            MarkDead(this);
        }

        private static void Teardown(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Engine.Kill(mb);
                }
            }
            foreach (Transform child in go._transform.children.ToArray())
            {
                Teardown(child.gameObject);
            }
        }

        private static void MarkDead(GameObject go)
        {
            foreach (Transform child in go._transform.children)
            {
                MarkDead(child.gameObject);
            }
            foreach (Component c in go.components)
            {
                c.destroyed = true;
                Live.Remove(c);
            }
            go.destroyed = true;
            Live.Remove(go);
        }
    }
}
