// Stand-in for UnityEngine.Transform: a real hierarchy with local position, rotation and scale, and the world values
// computed through the parents (Unity's order: scale, then rotate, then translate, parent by parent).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and place in the hierarchy of a GameObject.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;

        /// <summary>Made by GameObject for itself.</summary>
        internal Transform() { }

        /// <summary>Wraps the Transform at <paramref name="pointer"/>.</summary>
        public Transform(IntPtr pointer) : base(pointer) { }

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }

        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>The parent, or null at the top; setting it keeps the world pose.</summary>
        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        /// <summary>The topmost parent (itself at the top).</summary>
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        /// <summary>Number of children.</summary>
        public int childCount => Children.Count;

        /// <summary>The child at <paramref name="index"/>.</summary>
        public Transform GetChild(int index) => Children[index];

        /// <summary>Its children, in order.</summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        /// <summary>Moves it under <paramref name="parent"/> (null: to the top), keeping its world pose or its local one.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == this) return;
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                this.rotation = rotation;
                this.position = position;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }
            if (gameObject != null && gameObject.activeInHierarchy) gameObject.WakeIfActive();
        }

        /// <summary>Moves it under <paramref name="parent"/>, keeping its world pose.</summary>
        public void SetParent(Transform parent) => SetParent(parent, true);

        static float Divide(float a, float b) => b == 0f ? a : a / b;

        /// <summary>World position.</summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>World scale, as the product of the local scales (exact without skew).</summary>
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>World rotation as Euler angles in degrees.</summary>
        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>Sets the world position and rotation.</summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        /// <summary>Its blue axis (local +z) in the world.</summary>
        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        /// <summary>Its red axis (local +x) in the world.</summary>
        public Vector3 right => rotation * Vector3.right;

        /// <summary>Its green axis (local +y) in the world.</summary>
        public Vector3 up => rotation * Vector3.up;

        /// <summary>A point from its local space to the world.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        /// <summary>A point from its local space to the world.</summary>
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        /// <summary>A point from the world to its local space.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = _parent == null ? position : _parent.InverseTransformPoint(position);
            Vector3 local = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Divide(local.x, localScale.x), Divide(local.y, localScale.y), Divide(local.z, localScale.z));
        }

        /// <summary>A direction from the world to its local space (rotation only).</summary>
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>True when it is <paramref name="parent"/> or below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        /// <summary>The descendant at the path <paramref name="n"/> ("a/b/c", each step a child's name), or null.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string step in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in t.Children)
                    if (child.name == step)
                    {
                        next = child;
                        break;
                    }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }
}
