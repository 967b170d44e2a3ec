// Stand-in for UnityEngine's physics queries: colliders, layers and the
// raycast/overlap functions, all computed on world axis-aligned boxes.
//
// Layer table (LayerMask.NameToLayer / GetMask):
//   0 Default, 5 UI, 8 piece, 9 piece_nonsolid, 10 terrain, 11 static_solid,
//   12 Default_small, 13 vehicle, 14 character
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider()
        {
            Physics.colliders.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        // World axis-aligned box enclosing the collider.
        public Bounds bounds => LocalBox(out Bounds local) ? WorldBox(transform, local) : new Bounds(transform.position, Vector3.zero);

        internal virtual bool LocalBox(out Bounds local)
        {
            local = default;
            return false;
        }

        // Encloses the 8 transformed corners of a local box.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 min = local.min;
            Vector3 max = local.max;
            var box = new Bounds(t.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                box.Encapsulate(t.TransformPoint(corner));
            }
            return box;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Bounds local)
        {
            local = new Bounds(center, size);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool LocalBox(out Bounds local)
        {
            local = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }
    }

    // Present so callers can test for and remove them; no simulation.
    public class Rigidbody : Component
    {
    }

    public class Joint : Component
    {
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }

        public Vector3 point { get; set; }

        public float distance { get; set; }
    }

    public enum QueryTriggerInteraction
    {
        /// <summary>
        /// UseGlobal always lets triggers be hit in this stub, which matches Unity only while
        /// Physics.queriesHitTriggers keeps its default of true; that setting is not consulted
        /// here.
        /// </summary>
        UseGlobal = 0,
        Ignore = 1
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[5] = "UI";
            Names[8] = "piece";
            Names[9] = "piece_nonsolid";
            Names[10] = "terrain";
            Names[11] = "static_solid";
            Names[12] = "Default_small";
            Names[13] = "vehicle";
            Names[14] = "character";
        }

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        // Every collider ever made; dead ones are dropped when met.
        internal static readonly List<Collider> colliders = new List<Collider>();

        // Colliders a query may hit: enabled, active, in the mask, triggers per the query.
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction query)
        {
            colliders.RemoveAll(c => c.destroyed);
            var found = new List<Collider>();
            foreach (Collider c in colliders)
            {
                GameObject go = c.gameObject;
                if (go == null || !c.enabled || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore)
                {
                    continue;
                }
                found.Add(c);
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Hits sorted nearest first.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unity makes no promise about the order of RaycastNonAlloc results, but here they
            // always arrive nearest first because RayHits sorts them.
            List<RaycastHit> hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length)
                {
                    break;
                }
                Bounds b = c.bounds;
                // This finds the point of the collider's enclosing box nearest the centre, so the
                // sphere is tested against that box. Unity tests the collider's real shape, so a
                // rotated box or a mesh can be reported here where Unity would find no overlap.
                Vector3 closest = Vector3.Min(Vector3.Max(position, b.min), b.max);
                if ((closest - position).sqrMagnitude <= radius * radius)
                {
                    results[n++] = c;
                }
            }
            return n;
        }

        // A rotated query box is replaced by its axis-aligned enclosing box.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 e = new Vector3(
                Math.Abs(halfExtents.x * Axis(orientation, 0).x) + Math.Abs(halfExtents.y * Axis(orientation, 1).x) + Math.Abs(halfExtents.z * Axis(orientation, 2).x),
                Math.Abs(halfExtents.x * Axis(orientation, 0).y) + Math.Abs(halfExtents.y * Axis(orientation, 1).y) + Math.Abs(halfExtents.z * Axis(orientation, 2).y),
                Math.Abs(halfExtents.x * Axis(orientation, 0).z) + Math.Abs(halfExtents.y * Axis(orientation, 1).z) + Math.Abs(halfExtents.z * Axis(orientation, 2).z));
            var query = new Bounds(center, e * 2f);
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length)
                {
                    break;
                }
                // Both boxes are axis-aligned, so a collider counts as soon as its enclosing box
                // touches the widened query box. Unity compares the oriented box with the
                // collider's real shape.
                if (query.Intersects(c.bounds))
                {
                    results[n++] = c;
                }
            }
            return n;
        }

        private static Vector3 Axis(Quaternion q, int i) =>
            q * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);

        // Slab test of the ray against each box; a ray starting inside a box does not hit it.
        private static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits;
            }
            foreach (Collider c in Candidates(layerMask, query))
            {
                // The ray meets the collider's world axis-aligned box and not its shape. A rotated
                // box or a mesh is therefore hit where its enclosing box begins, which can be
                // nearer than the surface Unity would report, or where Unity reports no hit at
                // all.
                Bounds b = c.bounds;
                float enter = 0f;
                float exit = float.PositiveInfinity;
                int enterAxis = -1;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = origin[axis], d = dir[axis], lo = b.min[axis], hi = b.max[axis];
                    if (Math.Abs(d) < 1e-8f)
                    {
                        miss = o < lo || o > hi;
                        continue;
                    }
                    float t1 = (lo - o) / d;
                    float t2 = (hi - o) / d;
                    if (t1 > t2)
                    {
                        (t1, t2) = (t2, t1);
                    }
                    if (t1 > enter)
                    {
                        enter = t1;
                        enterAxis = axis;
                    }
                    exit = Math.Min(exit, t2);
                    miss = enter > exit;
                }
                if (miss || enterAxis < 0 || enter > maxDistance)
                {
                    continue;
                }
                hits.Add(new RaycastHit { collider = c, point = origin + dir * enter, distance = enter });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
