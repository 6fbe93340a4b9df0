/*
 * Stands in for UnityEngine's physics: Rigidbody, the colliders, ConfigurableJoint's settings,
 * Collision reports and the Physics class. Simulate integrates every dynamic body for one step
 * (forces, gravity, drag, the angular speed cap, then pose); ignore pairs and box overlap queries
 * are real. It solves no contacts and no joints: a joint here only holds its settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ConfigurableJointMotion { Locked, Limited, Free }
public enum RotationDriveMode { XYAndZ, Slerp }
public enum JointProjectionMode { None, PositionAndRotation }

public sealed class Rigidbody : Component
{
    private Vector3 force, torque;
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = .05f;
    public float maxAngularVelocity { get; set; } = 7f;
    public float maxDepenetrationVelocity { get; set; } = 1e10f;
    public Vector3 centerOfMass { get; set; }
    public Vector3 inertiaTensor { get; set; } = Vector3.one;
    public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    public int solverIterations { get; set; } = 6;
    public int solverVelocityIterations { get; set; } = 1;
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public bool useGravity { get; set; } = true;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public Vector3 worldCenterOfMass => position + rotation * centerOfMass;
    public Vector3 GetPointVelocity(Vector3 point) => velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);
    public void AddForce(Vector3 value) => force += value;
    public void AddTorque(Vector3 value) => torque += value;
    public void AddForceAtPosition(Vector3 value, Vector3 point) { force += value; torque += Vector3.Cross(point - worldCenterOfMass, value); }
    public void WakeUp() { }
    /// <summary>
    /// One explicit step about the centre of mass; returns the new world pose and clears the
    /// accumulated force and torque.
    /// </summary>
    internal (Vector3 Position, Quaternion Rotation) Integrate(float dt)
    {
        Quaternion axes = rotation * inertiaTensorRotation;
        Vector3 local = Quaternion.Inverse(axes) * torque;
        Vector3 alpha = axes * new Vector3(local.x / inertiaTensor.x, local.y / inertiaTensor.y, local.z / inertiaTensor.z);
        velocity = (velocity + (force / mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt) * Mathf.Clamp01(1f - drag * dt);
        angularVelocity = Vector3.ClampMagnitude((angularVelocity + alpha * dt) * Mathf.Clamp01(1f - angularDrag * dt), maxAngularVelocity);
        Vector3 center = worldCenterOfMass + velocity * dt;
        Quaternion turned = (Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation).Normalized();
        ClearForces();
        return (center - turned * centerOfMass, turned);
    }
    internal void ClearForces() => force = torque = Vector3.zero;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    /// <summary>
    /// Whether this shape reaches into the box with the given centre, half extents and orientation.
    /// </summary>
    internal virtual bool Overlaps(Vector3 center, Vector3 half, Quaternion orientation) => false;
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    /// <summary>
    /// Separating-axis test between the two oriented boxes.
    /// </summary>
    internal override bool Overlaps(Vector3 queryCenter, Vector3 half, Quaternion orientation)
    {
        Vector3 own = Vector3.Scale(size, transform.lossyScale) * .5f, offset = transform.TransformPoint(center) - queryCenter;
        Quaternion rotation = transform.rotation;
        Vector3[] a = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
        Vector3[] b = { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
        foreach (var axis in a.Concat(b).Concat(a.SelectMany(u => b.Select(v => Vector3.Cross(u, v)))))
        {
            if (axis.sqrMagnitude < 1e-8f) continue;
            float reach = 0;
            for (int i = 0; i < 3; i++) reach += MathF.Abs(Vector3.Dot(a[i], axis)) * half[i] + MathF.Abs(Vector3.Dot(b[i], axis)) * own[i];
            if (MathF.Abs(Vector3.Dot(offset, axis)) > reach) return false;
        }
        return true;
    }
}

public sealed class CapsuleCollider : Collider
{
    public int direction { get; set; } = 1;
    public float radius { get; set; } = .5f;
    public float height { get; set; } = 2f;
    /// <summary>
    /// The distance from the capsule's segment to the box is convex along the segment, so a ternary
    /// search finds its least value.
    /// </summary>
    internal override bool Overlaps(Vector3 queryCenter, Vector3 half, Quaternion orientation)
    {
        var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        var reach = axis * Mathf.Max(0f, height * .5f - radius);
        var inverse = Quaternion.Inverse(orientation);
        Vector3 a = inverse * (transform.TransformPoint(-reach) - queryCenter), b = inverse * (transform.TransformPoint(reach) - queryCenter);
        float Distance(float t)
        {
            var p = a + (b - a) * t;
            return new Vector3(Mathf.Max(MathF.Abs(p.x) - half.x, 0), Mathf.Max(MathF.Abs(p.y) - half.y, 0), Mathf.Max(MathF.Abs(p.z) - half.z, 0)).magnitude;
        }
        float low = 0, high = 1;
        for (int i = 0; i < 40; i++)
        {
            float m1 = low + (high - low) / 3, m2 = high - (high - low) / 3;
            if (Distance(m1) < Distance(m2)) high = m2; else low = m1;
        }
        return Distance((low + high) * .5f) <= radius;
    }
}

public struct SoftJointLimit { public float limit, contactDistance; }
public struct JointDrive { public float positionDamper, maximumForce; }

public class Joint : Component
{
    public Rigidbody connectedBody { get; set; }
    public bool autoConfigureConnectedAnchor { get; set; } = true;
    public Vector3 anchor { get; set; }
    public Vector3 connectedAnchor { get; set; }
    public Vector3 axis { get; set; } = Vector3.right;
    public bool enableCollision { get; set; }
    public bool enablePreprocessing { get; set; } = true;
    public float breakForce { get; set; } = float.PositiveInfinity;
    public float breakTorque { get; set; } = float.PositiveInfinity;
}

public sealed class ConfigurableJoint : Joint
{
    public Vector3 secondaryAxis { get; set; } = Vector3.up;
    public ConfigurableJointMotion xMotion, yMotion, zMotion;
    public ConfigurableJointMotion angularXMotion, angularYMotion, angularZMotion;
    public SoftJointLimit lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
    public RotationDriveMode rotationDriveMode { get; set; }
    public Quaternion targetRotation { get; set; } = Quaternion.identity;
    public JointProjectionMode projectionMode { get; set; }
    public float projectionDistance { get; set; }
    public float projectionAngle { get; set; }
    public JointDrive slerpDrive { get; set; }
}

public struct ContactPoint
{
    public ContactPoint(Collider thisCollider, Vector3 point, Vector3 normal) { this.thisCollider = thisCollider; this.point = point; this.normal = normal; }
    public Collider thisCollider { get; }
    public Vector3 point { get; }
    public Vector3 normal { get; }
}

/// <summary>
/// Built by whoever plays the engine's contact report: the other collider, the relative velocity
/// and the contact points.
/// </summary>
public sealed class Collision
{
    private readonly ContactPoint[] contacts;
    public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts) { this.collider = collider; this.relativeVelocity = relativeVelocity; this.contacts = contacts; }
    public Collider collider { get; }
    public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    public Vector3 relativeVelocity { get; }
    public int contactCount => contacts.Length;
    public ContactPoint GetContact(int index) => contacts[index];
}

public static class Physics
{
    private static readonly HashSet<(int, int)> ignored = new(), ignoredLayers = new();
    public static Vector3 gravity { get; } = new(0, -9.81f, 0);
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
    {
        if (ignore) ignored.Add(Key(a.GetInstanceID(), b.GetInstanceID())); else ignored.Remove(Key(a.GetInstanceID(), b.GetInstanceID()));
    }
    public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Key(a.GetInstanceID(), b.GetInstanceID()));
    public static void IgnoreLayerCollision(int a, int b, bool ignore = true)
    {
        if (ignore) ignoredLayers.Add(Key(a, b)); else ignoredLayers.Remove(Key(a, b));
    }
    /// <summary>
    /// Every layer collides unless IgnoreLayerCollision said otherwise.
    /// </summary>
    public static bool GetIgnoreLayerCollision(int a, int b) => ignoredLayers.Contains(Key(a, b));
    /// <summary>
    /// Writes the enabled colliders of active objects on a masked layer that reach into the box
    /// into results, and returns how many it wrote.
    /// </summary>
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation, int mask, QueryTriggerInteraction triggers)
    {
        int count = 0;
        foreach (var collider in Object.FindObjectsOfType<Collider>())
            if (count < results.Length && collider.enabled && (mask & (1 << collider.gameObject.layer)) != 0
                && !(collider.isTrigger && triggers == QueryTriggerInteraction.Ignore) && collider.Overlaps(center, halfExtents, orientation))
                results[count++] = collider;
        return count;
    }
    /// <summary>
    /// A body's pose is its transform's, so there is nothing to push.
    /// </summary>
    public static void SyncTransforms() { }
    /// <summary>
    /// Integrates every dynamic body on an active object, then writes the poses parents first, so
    /// a dynamic child keeps its own world pose. Kinematic bodies follow their transforms.
    /// </summary>
    public static void Simulate(float step)
    {
        var bodies = Object.FindObjectsOfType<Rigidbody>().OrderBy(body => Depth(body.transform)).ToArray();
        var poses = bodies.Select(body => body.isKinematic ? default : body.Integrate(step)).ToArray();
        for (int i = 0; i < bodies.Length; i++)
            if (bodies[i].isKinematic) bodies[i].ClearForces();
            else bodies[i].transform.SetPositionAndRotation(poses[i].Position, poses[i].Rotation);
    }
    private static int Depth(Transform transform) => transform.parent == null ? 0 : 1 + Depth(transform.parent);
}
