// Stand-in for UnityEngine's Transform: position, rotation and scale of a
// GameObject, and the parent/child hierarchy of the scene.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Not sealed: RectTransform derives from it.
    public class Transform : Component, IEnumerable
    {
        [Structural]
        internal Transform parentRef;

        [Structural]
        internal readonly List<Transform> children = new List<Transform>();

        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        // Takes the place of another Transform of the same GameObject.
        internal void TakeOver(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            parentRef = old.parentRef;
            if (parentRef != null)
            {
                parentRef.children[parentRef.children.IndexOf(old)] = this;
            }
            children.AddRange(old.children);
            foreach (Transform child in children)
            {
                child.parentRef = this;
            }
            old.children.Clear();
            old.parentRef = null;
        }



        public Transform parent => parentRef;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRef != null)
                {
                    t = t.parentRef;
                }
                return t;
            }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null)
            {
                parent = null; // a destroyed parent counts as none
            }
            if (ReferenceEquals(parent, parentRef) || (parent != null && parent.IsChildOf(this)))
            {
                return;
            }
            bool was = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;

            if (parentRef != null)
            {
                parentRef.children.Remove(this);
            }
            else
            {
                Engine.roots.Remove(gameObject);
            }
            parentRef = parent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            else
            {
                Engine.roots.Add(gameObject);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
            if (!was)
            {
                Engine.Activate(gameObject);
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        // Finds a direct child by name.
        public Transform Find(string name)
        {
            foreach (Transform child in children)
            {
                // Only exact names of direct children match. Unity also follows a path such as
                // "a/b" down the hierarchy, but here a path matches only a child whose name itself
                // contains the slash.
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        // True for this transform itself and for any of its descendants.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parentRef)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetSiblingIndex()
        {
            return parentRef != null ? parentRef.children.IndexOf(this) : Engine.roots.IndexOf(gameObject);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentRef == null)
            {
                Engine.roots.Remove(gameObject);
                Engine.roots.Insert(Mathf.Clamp(index, 0, Engine.roots.Count), gameObject);
                return;
            }
            List<Transform> siblings = parentRef.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // Enumerates the direct children (a snapshot, so the loop may change them).
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => parentRef == null ? _localPosition : parentRef.TransformPoint(_localPosition);
            set => _localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentRef == null ? _localRotation : parentRef.rotation * _localRotation;
            set => _localRotation = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }

        // World scale as the product of the local scales (no skew).
        public Vector3 lossyScale => parentRef == null ? _localScale : Vector3.Scale(parentRef.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;

        // Local point to world point through the whole parent chain.
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return parentRef == null ? p : parentRef.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentRef == null ? point : parentRef.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(_localRotation) * (p - _localPosition), _localScale);
        }

        // Component-wise division that maps a zero scale to zero.
        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(
            b.x == 0f ? 0f : a.x / b.x,
            b.y == 0f ? 0f : a.y / b.y,
            b.z == 0f ? 0f : a.z / b.z);
    }
}
