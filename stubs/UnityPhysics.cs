/*
 * Stand-in for UnityEngine's physics: rigidbodies that keep their settings and turn forces into
 * velocity by ForceMode (there is no simulation: nothing moves by itself), box colliders as oriented
 * boxes, joints, and ray, sphere and box queries computed against the enabled box colliders of
 * active objects.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum RigidbodyConstraints { None = 0 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public sealed class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f, maxAngularVelocity = 7f;
        public bool useGravity = true, isKinematic, detectCollisions = true;
        public Vector3 velocity, angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyConstraints constraints;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Nothing sleeps without a simulation.
        public void WakeUp() { }

        // Change of velocity that a force of the given mode brings about in one fixed step.
        private Vector3 Change(Vector3 f, ForceMode mode) => mode switch
        {
            ForceMode.Force => f * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => f * Time.fixedDeltaTime,
            ForceMode.Impulse => f / mass,
            _ => f
        };

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += Change(force, mode);
        }

        // The inertia of every axis is taken as the mass.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            angularVelocity = Vector3.ClampMagnitude(angularVelocity + Change(torque, mode), maxAngularVelocity);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            // The torque arm here runs from the transform's position, while Unity measures it from
            // the rigidbody's centre of mass, so a body whose mass centre sits off its pivot turns
            // differently there.
            AddTorque(Vector3.Cross(at - position, force), mode);
        }

        // Falls off linearly to nothing at the radius; the push comes from upwardsModifier below the centre.
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwardsModifier, ForceMode mode)
        {
            Vector3 d = position - at; float dist = d.magnitude;
            if (dist > radius) return;
            Vector3 dir = (position - (at - Vector3.up * upwardsModifier)).normalized;
            AddForce(dir * (force * (radius > 0f ? 1f - dist / radius : 1f)), mode);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb != null) return rb; }
                return null;
            }
        }

        internal virtual Vector3 Center => transform.position;
        internal virtual Vector3 Half => Vector3.zero;
        internal Vector3 Axis(int i) => transform.rotation * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
        internal Vector3 ToLocal(Vector3 p) { Vector3 d = p - Center; return new Vector3(Vector3.Dot(d, Axis(0)), Vector3.Dot(d, Axis(1)), Vector3.Dot(d, Axis(2))); }
        internal Vector3 ToWorld(Vector3 l) => Center + Axis(0) * l.x + Axis(1) * l.y + Axis(2) * l.z;

        public Bounds bounds
        {
            get
            {
                Vector3 h = Half, e = Vector3.zero;
                for (int i = 0; i < 3; i++) { Vector3 a = Axis(i) * h[i]; e += new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z)); }
                return new Bounds(Center, e * 2f);
            }
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = ToLocal(p), h = Half;
            return ToWorld(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        internal override Vector3 Center => transform.TransformPoint(center);
        internal override Vector3 Half
        {
            get { Vector3 s = Vector3.Scale(transform.lossyScale, size) * 0.5f; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor, connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
    }

    public sealed class ConfigurableJoint : Joint { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        private static readonly HashSet<(IntPtr, IntPtr)> Ignored = new HashSet<(IntPtr, IntPtr)>();
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            foreach (var o in Object.FindAll(typeof(Collider)))
            {
                var c = (Collider)o;
                // UseGlobal lets triggers through here, as Unity's default does, but this stub has
                // no queriesHitTriggers setting to change that.
                if (c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
            }
        }

        // A collider that holds the ray's origin is not hit, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            foreach (var c in Colliders(layerMask, q))
            {
                Vector3 o = c.ToLocal(origin), h = c.Half;
                Vector3 d = new Vector3(Vector3.Dot(dir, c.Axis(0)), Vector3.Dot(dir, c.Axis(1)), Vector3.Dot(dir, c.Axis(2)));
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int face = -1; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Math.Abs(d[i]) < 1e-8f) { miss = Math.Abs(o[i]) > h[i]; continue; }
                    float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; face = i; }
                    exit = Math.Min(exit, t2);
                    miss = enter > exit;
                }
                if (miss || face < 0 || enter <= 0f || enter > maxDistance) continue;
                Vector3 n = c.Axis(face) * (d[face] > 0f ? -1f : 1f);
                hits.Add(new RaycastHit { collider = c, point = origin + dir * enter, normal = n, distance = enter });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 center, float radius, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var c in Colliders(layerMask, q)) if ((c.ClosestPoint(center) - center).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        // Separating-axis test of two oriented boxes.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            Vector3[] a = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            foreach (var c in Colliders(layerMask, q))
            {
                Vector3[] b = { c.Axis(0), c.Axis(1), c.Axis(2) };
                Vector3 hb = c.Half, t = c.Center - center;
                var axes = new List<Vector3>(a); axes.AddRange(b);
                foreach (var x in a) foreach (var y in b) axes.Add(Vector3.Cross(x, y));
                bool apart = false;
                foreach (var axis in axes)
                {
                    if (axis.sqrMagnitude < 1e-8f) continue;
                    float ra = 0f, rb = 0f;
                    for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(a[i], axis)) * halfExtents[i]; rb += Math.Abs(Vector3.Dot(b[i], axis)) * hb[i]; }
                    if (Math.Abs(Vector3.Dot(t, axis)) > ra + rb) { apart = true; break; }
                }
                if (!apart) found.Add(c);
            }
            return found.ToArray();
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            // This only records the pair for GetIgnoreCollision; with no simulation there are no
            // contacts for it to stop, unlike Unity, where the two colliders then pass through
            // each other.
            if (ignore) Ignored.Add(Pair(a, b)); else Ignored.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains(Pair(a, b));

        private static (IntPtr, IntPtr) Pair(Collider a, Collider b)
            => a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);
    }
}
