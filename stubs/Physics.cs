// Stand-in for the engine's physics (headless, no engine available): only trigger detection.
// Each frame after FixedUpdate, box colliders that begin to overlap send OnTriggerEnter to the
// behaviours on both objects. Boxes are unit cubes under their transforms; overlap is tested on
// their footprints in the XZ plane (separating axes) and on their height intervals.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [SerializeField] private bool m_IsKinematic;

        public bool isKinematic
        {
            get => m_IsKinematic;
            set => m_IsKinematic = value;
        }
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }
    }

    /// <summary>A unit cube centred on its transform, scaled and rotated with it.</summary>
    public class BoxCollider : Collider
    {
    }

    /// <summary>
    /// Finds pairs of boxes that begin to overlap. A pair counts when one of them is a trigger and
    /// they belong to different bodies: the nearest Rigidbody up the hierarchy, or, without one,
    /// the top-level object.
    /// </summary>
    internal static class TriggerWorld
    {
        internal static readonly List<BoxCollider> s_Colliders = new List<BoxCollider>();
        private static HashSet<long> s_Overlapping = new HashSet<long>();
        private static HashSet<long> s_Next = new HashSet<long>();

        private struct Box
        {
            public BoxCollider Collider;
            public Object Body;
            public Vector3 Center;
            public Vector3 X;
            public Vector3 Y;
            public Vector3 Z;
            public Vector3 Min;
            public Vector3 Max;
        }

        internal static void Clear()
        {
            s_Colliders.Clear();
            s_Overlapping.Clear();
            s_Next.Clear();
        }

        internal static void Simulate()
        {
            var boxes = new List<Box>();
            foreach (BoxCollider c in s_Colliders)
            {
                if (c.enabled && !c.DestroyRequested && c.Owner.IsLive)
                {
                    boxes.Add(MakeBox(c));
                }
            }
            boxes.Sort((a, b) => a.Min.x.CompareTo(b.Min.x));
            s_Next.Clear();
            var entered = new List<(BoxCollider, BoxCollider)>();
            for (int i = 0; i < boxes.Count; i++)
            {
                Box a = boxes[i];
                for (int j = i + 1; j < boxes.Count && boxes[j].Min.x < a.Max.x; j++)
                {
                    Box b = boxes[j];
                    if ((!a.Collider.isTrigger && !b.Collider.isTrigger) || ReferenceEquals(a.Body, b.Body)
                        || a.Min.y >= b.Max.y || b.Min.y >= a.Max.y || a.Min.z >= b.Max.z || b.Min.z >= a.Max.z
                        || !FootprintsOverlap(a, b))
                    {
                        continue;
                    }
                    int idA = a.Collider.InstanceId;
                    int idB = b.Collider.InstanceId;
                    long key = ((long)Math.Min(idA, idB) << 32) | (uint)Math.Max(idA, idB);
                    s_Next.Add(key);
                    if (!s_Overlapping.Contains(key))
                    {
                        entered.Add((a.Collider, b.Collider));
                    }
                }
            }
            (s_Overlapping, s_Next) = (s_Next, s_Overlapping);
            foreach ((BoxCollider a, BoxCollider b) in entered)
            {
                SendEnter(a, b);
                SendEnter(b, a);
            }
        }

        private static Box MakeBox(BoxCollider c)
        {
            Transform t = c.transform;
            Bounds bounds = Bounds.OfUnitCube(t, out Vector3 x, out Vector3 y, out Vector3 z);
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            Object body = c.Owner.GetComponentInParent<Rigidbody>();
            if (body is null)
            {
                Transform root = t;
                while (root.m_Parent != null)
                {
                    root = root.m_Parent;
                }
                body = root;
            }
            return new Box
            {
                Collider = c,
                Body = body,
                Center = center,
                X = x,
                Y = y,
                Z = z,
                Min = center - extents,
                Max = center + extents,
            };
        }

        /// <summary>Separating axis test of the two boxes' shadows on the XZ plane.</summary>
        private static bool FootprintsOverlap(Box a, Box b)
        {
            Span<Vector3> edges = stackalloc Vector3[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z };
            foreach (Vector3 edge in edges)
            {
                // The normal of the edge's shadow.
                float nx = -edge.z;
                float nz = edge.x;
                if (nx * nx + nz * nz < 1e-12f)
                {
                    continue;
                }
                float distance = Math.Abs((a.Center.x - b.Center.x) * nx + (a.Center.z - b.Center.z) * nz);
                if (distance >= Reach(a, nx, nz) + Reach(b, nx, nz))
                {
                    return false;
                }
            }
            return true;
        }

        private static float Reach(Box box, float nx, float nz)
        {
            return Math.Abs(box.X.x * nx + box.X.z * nz) + Math.Abs(box.Y.x * nx + box.Y.z * nz) + Math.Abs(box.Z.x * nx + box.Z.z * nz);
        }

        private static void SendEnter(BoxCollider self, BoxCollider other)
        {
            GameObject go = self.Owner;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour b && !b.DestroyRequested && b.enabled && go.IsLive)
                {
                    var onTriggerEnter = Messages.For(b.GetType()).OnTriggerEnter;
                    if (onTriggerEnter != null)
                    {
                        EngineHost.Call(b, onTriggerEnter, other);
                    }
                }
            }
        }
    }
}
