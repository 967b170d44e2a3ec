// Stand-in for UnityEngine's Component and Behaviour: the parts attached to a
// GameObject, with members that forward to their GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        // The GameObject a component is being built for (so constructors can see it).
        [ThreadStatic]
        internal static GameObject constructing;

        [Structural]
        private GameObject _gameObject;

        public Component()
        {
            _gameObject = constructing;
        }

        public GameObject gameObject
        {
            get => _gameObject;
            internal set => _gameObject = value;
        }

        public Transform transform => _gameObject?.transform;

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (_gameObject != null)
            {
                _gameObject.name = value;
            }
            else
            {
                base.SetName(value);
            }
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) =>
            _gameObject.GetComponentsInChildren(includeInactive, results);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive) =>
            _gameObject.GetComponentsInChildren(type, includeInactive);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        // Removes just this component (a Transform cannot be removed on its own).
        internal override void DestroyNow()
        {
            if (destroyed || this is Transform)
            {
                return;
            }
            if (this is MonoBehaviour mb)
            {
                Engine.Kill(mb);
            }
            _gameObject?.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    // A disabled behaviour gets no Start nor Update.
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }
}
