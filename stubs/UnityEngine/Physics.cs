// Stand-in for Unity's physics queries: box colliders and raycasts against them, with layer masks.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    /// <summary>
    /// The box is centred at center and sized by size in the transform's local space, so it turns
    /// with the transform's world rotation and scales with its lossyScale.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Slab test in the box's own axes. A ray that starts inside the box does not hit it.
        /// </summary>
        internal bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Quaternion rotation = transform.rotation;
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 extents = Vector3.Scale(size, transform.lossyScale) * 0.5f;
            Vector3 start = inverse * (origin - transform.TransformPoint(center));
            Vector3 along = inverse * direction;
            float[] o = { start.x, start.y, start.z };
            float[] d = { along.x, along.y, along.z };
            float[] h = { Math.Abs(extents.x), Math.Abs(extents.y), Math.Abs(extents.z) };
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            int nearAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-8f)
                {
                    if (Math.Abs(o[axis]) > h[axis])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h[axis] - o[axis]) / d[axis];
                float t2 = (h[axis] - o[axis]) / d[axis];
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }
                if (t1 > near)
                {
                    near = t1;
                    nearAxis = axis;
                }
                far = Math.Min(far, t2);
            }
            if (nearAxis < 0 || near < 0f || near > far || near > maxDistance)
            {
                return false;
            }
            float[] n = new float[3];
            n[nearAxis] = d[nearAxis] > 0f ? -1f : 1f;
            hit.point = origin + direction * near;
            hit.normal = rotation * new Vector3(n[0], n[1], n[2]);
            hit.distance = near;
            hit.collider = this;
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Every enabled collider on an active object in the scene that the ray enters, in no set order.
        /// Triggers are hit too, as by Unity's default.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = ~0)
        {
            return Cast(origin, direction, maxDistance, layerMask).ToArray();
        }

        /// <summary>
        /// The nearest hit among colliders on the layers in layerMask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 unit = direction.normalized;
            if (unit.sqrMagnitude == 0f)
            {
                return hits;
            }
            foreach (GameObject gameObject in EngineHost.AllGameObjects(false))
            {
                if (!gameObject.activeInHierarchy || gameObject.layer < 0 || gameObject.layer > 31 || (layerMask & (1 << gameObject.layer)) == 0)
                {
                    continue;
                }
                foreach (Component component in gameObject.ComponentList.ToArray())
                {
                    RaycastHit hit;
                    if (component is BoxCollider box && box.enabled && !box.destroyed && box.Intersect(origin, unit, maxDistance, out hit))
                    {
                        hits.Add(hit);
                    }
                }
            }
            return hits;
        }
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "Player", 3 }, { "Foliage", 10 }, { "Colliders", 11 }, { "Enemies", 19 }, { "MapHazards", 21 }
        };

        /// <summary>
        /// The game's layers; -1 for a name it does not have.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            int layer;
            return layerName != null && Layers.TryGetValue(layerName, out layer) ? layer : -1;
        }
    }
}
