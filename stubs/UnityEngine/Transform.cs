// Stand-in for UnityEngine.Transform: a parent and children, local placement, and world
// position and rotation composed through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> ChildList = new List<Transform>();
        Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentValue; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null)
                {
                    t = t.parentValue;
                }
                return t;
            }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 parentScale = parentValue != null ? parentValue.lossyScale : Vector3.one;
                return Vector3.Scale(parentScale, localScale);
            }
        }

        public Vector3 position
        {
            get { return parentValue != null ? parentValue.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parentValue != null ? parentValue.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentValue != null ? parentValue.rotation * localRotation : localRotation; }
            set { localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localRotation.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(
                scale.x != 0f ? local.x / scale.x : 0f,
                scale.y != 0f ? local.y / scale.y : 0f,
                scale.z != 0f ? local.z / scale.z : 0f);
        }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// With worldPositionStays the world placement is kept; otherwise the local one is.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentValue != null)
            {
                parentValue.ChildList.Remove(this);
            }
            parentValue = newParent;
            if (newParent != null)
            {
                newParent.ChildList.Add(this);
            }
            // Unity also adjusts localScale so that the world scale stays the same. This stub
            // keeps only position and rotation, so the world scale changes when the new parent's
            // scale differs. There is also no check against parenting under one's own child, which
            // Unity refuses.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                if (t == other)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
