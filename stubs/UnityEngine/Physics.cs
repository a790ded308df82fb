// Stand-in for UnityEngine (not the real engine): colliders, Physics.RaycastAll over box/sphere/capsule colliders, LayerMask.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        // Distance along the (unit) world ray to the entry point, or -1; rays starting inside miss, as in Unity.
        internal virtual float Intersect(Vector3 o, Vector3 d) => -1f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override float Intersect(Vector3 o, Vector3 d) => Box(o, d, center, size);

        // Slab test in the collider's local space; the ray parameter stays the world distance.
        internal static float Box(Vector3 o, Vector3 d, Vector3 c, Vector3 s)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            float[] oo = { o.x - c.x, o.y - c.y, o.z - c.z }, dd = { d.x, d.y, d.z }, hh = { s.x / 2f, s.y / 2f, s.z / 2f };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-12f)
                {
                    if (Math.Abs(oo[i]) > hh[i]) return -1f;
                    continue;
                }
                float t1 = (-hh[i] - oo[i]) / dd[i], t2 = (hh[i] - oo[i]) / dd[i];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            return tmin <= tmax && tmin >= 0f ? tmin : -1f;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// The test runs in local space, so a non-uniform scale stretches the sphere into an
        /// ellipsoid. Unity keeps a sphere collider round and scales its radius by the largest axis
        /// of the scale.
        /// </summary>
        internal override float Intersect(Vector3 o, Vector3 d)
        {
            Vector3 m = o - center;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), c = Vector3.Dot(m, m) - radius * radius;
            if (c <= 0f) return -1f;
            float disc = b * b - a * c;
            if (disc < 0f || b > 0f) return -1f;
            return (-b - Mathf.Sqrt(disc)) / a;
        }
    }

    // Raycast as its bounding box (Y axis).
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        internal override float Intersect(Vector3 o, Vector3 d) =>
            BoxCollider.Box(o, d, center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static bool queriesHitTriggers = true;

        // Hits come back in scene order, not sorted by distance (as in Unity).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits.ToArray();
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var col in Resources.FindObjectsOfTypeAll<Collider>())
            {
                if (!col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (col.isTrigger && !triggers) continue;
                // With the default layerMask of −1, colliders on layer 2 (Ignore Raycast) are hit
                // too. Unity's default mask, Physics.DefaultRaycastLayers, leaves that layer out.
                if ((layerMask & (1 << col.gameObject.layer)) == 0) continue;
                Transform t = col.transform;
                Vector3 lo = t.InverseTransformPoint(origin), ld = t.InverseTransformPoint(origin + dir) - lo;
                float dist = col.Intersect(lo, ld);
                if (dist < 0f || dist > maxDistance) continue;
                hits.Add(new RaycastHit { collider = col, point = origin + dir * dist, distance = dist });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        // Host side: the layer-name table (Unity's built-in names; the rest unnamed until set).
        public static readonly string[] LayerNames = new string[32];
        static LayerMask()
        {
            LayerNames[0] = "Default"; LayerNames[1] = "TransparentFX"; LayerNames[2] = "Ignore Raycast";
            LayerNames[4] = "Water"; LayerNames[5] = "UI";
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? LayerNames[layer] ?? "" : "";
    }
}
