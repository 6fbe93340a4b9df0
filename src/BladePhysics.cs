/*
 * Switches a handle rigidbody between one rigid blade and a chain of eight jointed link bodies,
 * and back again. Callers build it once with the handle and eight segment meshes. They call
 * RequestTransform to start a switch and call Step on every physics tick to move through Rigid,
 * Unlocking, Flexible, Aligning and Locking back to Rigid. Blocked is a detour taken when the rest
 * pose overlaps the environment. Unlock and Lock carry linear and angular momentum between the
 * one-body and nine-body setups, RefreshCollisionState keeps the matching collider set live, and
 * Dispose puts the visuals back and restores the handle's captured settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Chainwright;

/// <summary>
/// Owns the link bodies and joints it creates under the handle. The handle itself is borrowed: its
/// settings are changed and later restored.
/// </summary>
public sealed class BladePhysics : IDisposable
{
    /// <summary>
    /// Blade geometry in handle-local metres: eight links of 0.1 stacked upward from 0.18, so Rest
    /// gives centres from 0.23 to 0.93.
    /// </summary>
    public const int Count = 8;
    public const float Length = .1f;
    public const float BladeStart = .18f;
    /// <summary>
    /// Gap opened between neighbouring links while flexible. Every joint adds it, so the last link
    /// sits 8 × 0.035 = 0.28 further out than at rest.
    /// </summary>
    public const float FlexibleGap = .035f;
    /// <summary>
    /// The rigid total is 0.92 + 8 × 0.11 = 1.8, the figure written directly in the constructor and
    /// in Lock.
    /// </summary>
    public const float HandleMass = .92f;
    public const float LinkMass = .11f;
    public static readonly Vector3 LinkSize = new(.044f, .098f, .012f);
    /// <summary>
    /// nativeShapes are the handle's colliders whose names start with RigidBlade. handleColliders
    /// are the colliders attached to the handle when the constructor runs, used for ignore pairs.
    /// </summary>
    readonly Collider[] nativeShapes, handleColliders;
    /// <summary>
    /// compound holds the fallback box per link, used only when no native shapes exist. colliders
    /// holds each link body's own box.
    /// </summary>
    readonly BoxCollider[] compound = new BoxCollider[Count], colliders = new BoxCollider[Count];
    /// <summary>
    /// True where the constructor created the compound object itself, so Dispose destroys only
    /// those and leaves pre-existing ones in place.
    /// </summary>
    readonly bool[] ownedCompound = new bool[Count];
    readonly Transform owner;
    readonly Transform[] visuals = new Transform[Count];
    readonly int environmentMask, collisionLayer;
    readonly BodySettings original;
    /// <summary>
    /// Reused result buffer for the non-allocating overlap queries in IsObstructed; 64 entries are
    /// the most one query can report.
    /// </summary>
    readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> overlap = new(64);
    /// <summary>
    /// elapsed is seconds since the last SetState. settled is seconds the chain has stayed aligned
    /// without a break while Aligning.
    /// </summary>
    float elapsed, settled;
    bool disposed;
    /// <summary>
    /// Snapshot of the handle's physics settings, taken before ConfigureBody changes them, so
    /// Dispose can put them back.
    /// </summary>
    readonly struct BodySettings
    {
        readonly float mass, drag, angularDrag, angularLimit, depenetration;
        readonly Vector3 center, tensor;
        readonly Quaternion tensorRotation;
        readonly int iterations, velocityIterations;
        readonly RigidbodyInterpolation interpolation;
        readonly CollisionDetectionMode detection;
        public BodySettings(Rigidbody body)
        {
            mass = body.mass; drag = body.drag; angularDrag = body.angularDrag; angularLimit = body.maxAngularVelocity;
            depenetration = body.maxDepenetrationVelocity; center = body.centerOfMass; tensor = body.inertiaTensor;
            tensorRotation = body.inertiaTensorRotation; iterations = body.solverIterations;
            velocityIterations = body.solverVelocityIterations; interpolation = body.interpolation;
            detection = body.collisionDetectionMode;
        }
        public void Restore(Rigidbody body)
        {
            body.mass = mass; body.drag = drag; body.angularDrag = angularDrag; body.maxAngularVelocity = angularLimit;
            body.maxDepenetrationVelocity = depenetration; body.centerOfMass = center; body.inertiaTensorRotation = tensorRotation;
            body.inertiaTensor = tensor; body.solverIterations = iterations; body.solverVelocityIterations = velocityIterations;
            body.interpolation = interpolation; body.collisionDetectionMode = detection;
        }
    }
    public Rigidbody Handle { get; }
    public Rigidbody[] Bodies { get; } = new Rigidbody[Count];
    public ConfigurableJoint[] Joints { get; } = new ConfigurableJoint[Count];
    public BladeState State { get; private set; } = BladeState.Rigid;
    /// <summary>
    /// Only gates RequestTransform; Step keeps advancing a switch already under way.
    /// </summary>
    public bool SafetyEngaged { get; set; }
    public float Gap { get; private set; }
    public event Action<BladeState> Changed;
    public event Action CollisionsRestored;
    /// <summary>
    /// Fraction of the timed part of Unlocking (0.16 s) or Locking (0.12 s) that has passed,
    /// matching the thresholds in Step. It is zero in every other state.
    /// </summary>
    public float TransitionProgress => State switch
    {
        BladeState.Unlocking => Mathf.Clamp01(elapsed / .16f),
        BladeState.Locking => Mathf.Clamp01(elapsed / .12f),
        _ => 0f
    };
    /// <summary>
    /// Unlocking still counts as one body because the links are not released until Unlock runs.
    /// RefreshCollisionState uses this count to pick which collider set is live.
    /// </summary>
    public int ActiveBodies => State is BladeState.Rigid or BladeState.Unlocking ? 1 : Count + 1;
    public BladePhysics(Rigidbody handle, Transform[] meshes, int mask = -1, int collisionLayer = -1)
    {
        if (!handle || meshes == null || meshes.Length != Count) throw new ArgumentException("A handle and eight segments are required.");
        for (int i = 0; i < Count; i++) if (!meshes[i]) throw new ArgumentException("A blade segment is missing.");
        Handle = handle;
        // Captured before ConfigureBody and the mass change below, so the restore values are the
        // handle's own.
        original = new BodySettings(handle);
        owner = handle.transform;
        environmentMask = mask;
        this.collisionLayer = collisionLayer < 0 ? handle.gameObject.layer : collisionLayer;
        // Only colliders already under the handle are found, so CreateRigidColliders must run
        // before construction for its capsules to count.
        nativeShapes = FindRigidColliders(owner).ToArray();
        ConfigureBody(handle);
        // Overrides, for the handle only, the Interpolate that ConfigureBody just set; the links
        // keep interpolation.
        handle.interpolation = RigidbodyInterpolation.None;
        // 1.8 equals the rigid total. SetMass(true) at the end recomputes this same value along
        // with the centre of mass and inertia.
        Handle.mass = 1.8f;
        var own = new List<Collider>();
        // Keeps only colliders that move with the handle body, leaving out any under children that
        // have their own rigidbodies.
        foreach (Collider collider in Handle.GetComponentsInChildren<Collider>(true)) if (collider.attachedRigidbody == Handle) own.Add(collider);
        handleColliders = own.ToArray();
        try
        {
            for (int i = 0; i < Count; i++)
            {
                visuals[i] = meshes[i];
                Transform compoundShape = owner.Find("RigidCollider_" + i);
                // A compound box is kept when one already exists by name, or when there are no
                // native shapes to stand in for the rigid blade; otherwise this link gets none.
                if (compoundShape || nativeShapes.Length == 0)
                {
                    ownedCompound[i] = !compoundShape;
                    if (!compoundShape)
                    {
                        compoundShape = new GameObject("RigidCollider_" + i).transform;
                        compoundShape.SetParent(owner, false);
                    }
                    compoundShape.gameObject.layer = this.collisionLayer;
                    compoundShape.localPosition = Rest(i);
                    compoundShape.localRotation = Quaternion.identity;
                    compound[i] = compoundShape.GetComponent<BoxCollider>();
                    if (!compound[i]) compound[i] = compoundShape.gameObject.AddComponent<BoxCollider>();
                    compound[i].center = Vector3.zero;
                    compound[i].size = LinkSize;
                    compound[i].isTrigger = false;
                    // Enabled only when nothing else provides the rigid blade's collision.
                    compound[i].enabled = nativeShapes.Length == 0;
                }
                var node = new GameObject("LinkBody_" + i);
                node.layer = this.collisionLayer;
                node.transform.SetParent(owner, false);
                node.transform.localPosition = Rest(i);
                // Each link starts parked: kinematic, not colliding, collider off and joint free,
                // so the rigid handle alone behaves as before.
                Bodies[i] = node.AddComponent<Rigidbody>();
                ConfigureBody(Bodies[i]);
                Bodies[i].mass = LinkMass;
                Bodies[i].isKinematic = true;
                Bodies[i].detectCollisions = false;
                colliders[i] = node.AddComponent<BoxCollider>();
                colliders[i].size = LinkSize;
                colliders[i].enabled = false;
                Joints[i] = node.AddComponent<ConfigurableJoint>();
                ConfigureJoint(Joints[i], i);
                // ConfigureJoint leaves the motion locked and limited; this frees it until Unlock
                // turns it on.
                SetJointActive(Joints[i], false);
                PlaceVisual(i, owner, Rest(i));
            }
            SetMass(true);
        }
        catch
        {
            // Tears down whatever was created so far and restores the handle, then rethrows.
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Centre of link i in handle space. For example, Rest(2) = (0, 0.18 + 0.1 × 2.5, 0) = (0,
    /// 0.43, 0).
    /// </summary>
    public static Vector3 Rest(int i) => new(0, BladeStart + Length * (i + .5f), 0);
    static IEnumerable<Collider> FindRigidColliders(Transform root)
    {
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            if (collider.name.StartsWith("RigidBlade", StringComparison.Ordinal)) yield return collider;
    }
    /// <summary>
    /// Builds three Y-axis capsules, a core and two edges at x ±0.017, named so that
    /// FindRigidColliders picks them up. The core spans 0.18 to 0.98 in y, matching the eight
    /// links, and the edges stop 0.03 short at the tip.
    /// </summary>
    public static Collider[] CreateRigidColliders(Transform root, int layer)
    {
        Collider[] created = new Collider[3];
        for (int i = 0; i < created.Length; i++)
        {
            var node = new GameObject(i == 0 ? "RigidBladeCore" : "RigidBladeEdge_" + (i - 1)) { layer = layer };
            node.transform.SetParent(root, false);
            node.transform.localPosition = new Vector3(i == 0 ? 0 : i == 1 ? -.017f : .017f, .58f - (i == 0 ? 0 : .015f), 0);
            var capsule = node.AddComponent<CapsuleCollider>();
            capsule.direction = 1;
            capsule.radius = i == 0 ? .006f : .005f;
            capsule.height = .8f - (i == 0 ? 0 : .03f);
            created[i] = capsule;
        }
        return created;
    }
    /// <summary>
    /// Compound boxes stay off whenever native shapes exist, so the two sets never overlap.
    /// </summary>
    void SetRigidColliders(bool active)
    {
        foreach (Collider shape in nativeShapes) if (shape) shape.enabled = active;
        foreach (BoxCollider shape in compound) if (shape) shape.enabled = active && nativeShapes.Length == 0;
    }
    /// <summary>
    /// Shared tuning for the handle and the links. The 35 rad/s cap matches the clamps in Step and
    /// Lock.
    /// </summary>
    static void ConfigureBody(Rigidbody body)
    {
        body.solverIterations = 20;
        body.solverVelocityIterations = 8;
        body.maxAngularVelocity = 35f;
        body.maxDepenetrationVelocity = 3f;
        body.drag = .015f;
        body.angularDrag = .04f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }
    /// <summary>
    /// Joint i hangs from the previous link, or from the handle for link 0. Its anchors meet at the
    /// shared boundary: the bottom of this link and either the top of the previous link or the
    /// blade start on the handle.
    /// </summary>
    void ConfigureJoint(ConfigurableJoint joint, int i)
    {
        joint.connectedBody = i == 0 ? Handle : Bodies[i - 1];
        joint.autoConfigureConnectedAnchor = false;
        joint.anchor = new Vector3(0, -Length * .5f, 0);
        joint.connectedAnchor = i == 0 ? new Vector3(0, BladeStart, 0) : new Vector3(0, Length * .5f, 0);
        joint.axis = Vector3.right;
        joint.secondaryAxis = Vector3.up;
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
        joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Limited;
        joint.lowAngularXLimit = new SoftJointLimit { limit = -70, contactDistance = 2 };
        joint.highAngularXLimit = new SoftJointLimit { limit = 70, contactDistance = 2 };
        joint.angularYLimit = new SoftJointLimit { limit = 18, contactDistance = 1 };
        joint.angularZLimit = new SoftJointLimit { limit = 70, contactDistance = 2 };
        // The slerp drive has no spring here; SetPassiveDamping and Align later supply damping
        // only.
        joint.rotationDriveMode = RotationDriveMode.Slerp;
        joint.targetRotation = Quaternion.identity;
        joint.projectionMode = JointProjectionMode.PositionAndRotation;
        joint.projectionDistance = .004f;
        joint.projectionAngle = 5;
        // Adjacent pairs also get explicit ignores in RestoreCollisionIgnores.
        joint.enableCollision = false;
        joint.enablePreprocessing = true;
        joint.breakForce = joint.breakTorque = Mathf.Infinity;
    }
    /// <summary>
    /// Inactive means fully free with no drive, so a parked kinematic link exerts nothing on its
    /// neighbour.
    /// </summary>
    static void SetJointActive(ConfigurableJoint joint, bool active)
    {
        ConfigurableJointMotion motion = active ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Free;
        joint.xMotion = joint.yMotion = joint.zMotion = motion;
        joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = active ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Free;
        if (!active) joint.slerpDrive = default;
    }
    /// <summary>
    /// Returns whether a transition started or was cancelled. Rigid starts unlocking and Flexible
    /// starts aligning. A request while Aligning, after 0.3 s, cancels back to Flexible. Unlocking,
    /// Locking and Blocked ignore requests.
    /// </summary>
    public bool RequestTransform()
    {
        if (disposed || SafetyEngaged) return false;
        if (State == BladeState.Rigid) SetState(BladeState.Unlocking);
        else if (State == BladeState.Flexible) SetState(BladeState.Aligning);
        else if (State == BladeState.Aligning && elapsed >= .30f) { SetPassiveDamping(); SetState(BladeState.Flexible); }
        else return false;
        return true;
    }
    /// <summary>
    /// Call once per physics step with the step length; zero or negative dt does nothing. Collision
    /// state is reconciled first, so the current state's colliders are live before any query.
    /// </summary>
    public void Step(float dt)
    {
        if (disposed || !Handle || dt <= 0) return;
        RefreshCollisionState();
        elapsed += dt;
        // Gap moves at 0.06 m/s, so opening 0.035 takes about 0.58 s. It closes only once
        // CanRetract finds the links near their gapped targets, so alignment first straightens the
        // chain and then pulls it together.
        if (State == BladeState.Flexible || State == BladeState.Blocked) SetGap(Mathf.MoveTowards(Gap, FlexibleGap, dt * .06f));
        else if ((State == BladeState.Aligning || State == BladeState.Locking) && CanRetract()) SetGap(Mathf.MoveTowards(Gap, 0, dt * .06f));
        // IsAligned needs Gap at zero, so the 0.15 s settle count cannot start until retraction is
        // complete.
        if (State == BladeState.Unlocking && elapsed >= .16f) Unlock();
        else if (State == BladeState.Aligning)
        {
            // An obstruction at any rest pose aborts the lock into Blocked, which returns to
            // Flexible after 0.45 s.
            if (IsObstructed()) Block();
            else
            {
                // Alignment strength ramps linearly to full over 0.6 s after Aligning begins.
                Align(Mathf.Clamp01(elapsed / .6f));
                if (IsAligned()) settled += dt; else settled = 0;
                if (settled >= .15f) SetState(BladeState.Locking);
            }
        }
        else if (State == BladeState.Locking)
        {
            // Losing alignment falls back to Aligning. elapsed is set to 0.6 after SetState's
            // reset, so Align resumes at full strength at once. Otherwise the chain is held
            // aligned for 0.12 s before Lock.
            if (IsObstructed()) Block();
            else if (!IsAligned()) { SetState(BladeState.Aligning); elapsed = .6f; Align(1); }
            else if (elapsed >= .12f) Lock();
            else Align(1);
        }
        else if (State == BladeState.Blocked && elapsed >= .45f) SetState(BladeState.Flexible);
        // Runs only while links are live. 2500 and 1225 are 50² and 35², so speeds are clamped to
        // 50 m/s and 35 rad/s with their direction kept. A destroyed link or a NaN or infinite
        // velocity throws rather than carrying on.
        if (ActiveBodies > 1) for (int i = 0; i < Count; i++)
        {
            if (!Bodies[i]) throw new InvalidOperationException("A blade body was destroyed.");
            Vector3 velocity = Bodies[i].velocity, angular = Bodies[i].angularVelocity;
            if (!Finite(velocity) || !Finite(angular)) throw new InvalidOperationException("Blade physics became non-finite.");
            if (velocity.sqrMagnitude > 2500) Bodies[i].velocity = velocity.normalized * 50;
            if (angular.sqrMagnitude > 1225) Bodies[i].angularVelocity = angular.normalized * 35;
        }
    }
    void Unlock()
    {
        SetGap(0);
        // The velocity field is captured around the rigid centre of mass before SetMass moves that
        // centre.
        Vector3 velocity = Handle.velocity, angular = Handle.angularVelocity;
        Vector3 handleCenter = Handle.worldCenterOfMass;
        SetRigidColliders(false);
        // Temporarily restore raw handle mass; links are still disabled and separating.
        SetMass(false);
        // SetMass(false) moves the handle's centre of mass from about y 0.284 down to its origin.
        // Its linear velocity is therefore re-expressed at the new point as v + ω × r, which keeps
        // the same rigid motion.
        Handle.velocity = velocity + Vector3.Cross(angular, Handle.worldCenterOfMass - handleCenter);
        for (int i = 0; i < Count; i++)
        {
            Rigidbody body = Bodies[i];
            // Each link is teleported to its rest pose on the handle. Setting both the transform
            // and the rigidbody pose keeps them in agreement.
            body.transform.SetPositionAndRotation(Handle.position + Handle.rotation * Rest(i), Handle.rotation);
            body.position = body.transform.position;
            body.rotation = body.transform.rotation;
            SetJointActive(Joints[i], true);
            PlaceVisual(i, body.transform, Vector3.zero);
            body.isKinematic = false;
            body.detectCollisions = true;
            colliders[i].enabled = true;
            // Links inherit the rigid body's velocity field, v + ω × r from the old centre, so the
            // chain continues the blade's motion without a jump.
            body.velocity = velocity + Vector3.Cross(angular, body.worldCenterOfMass - handleCenter);
            body.angularVelocity = angular;
            body.WakeUp();
        }
        RestoreCollisionIgnores();
        SetPassiveDamping();
        // Pushes the transform moves into the physics scene before the next simulation step.
        Physics.SyncTransforms();
        SetState(BladeState.Flexible);
    }
    /// <summary>
    /// Works as the inverse of Unlock: it sums the nine bodies' momentum, folds it into the
    /// handle's one-body mass layout and parks the links.
    /// </summary>
    void Lock()
    {
        Vector3 momentum = Handle.velocity * Handle.mass;
        Vector3 weighted = Handle.worldCenterOfMass * Handle.mass;
        for (int i = 0; i < Count; i++)
        {
            momentum += Bodies[i].velocity * Bodies[i].mass;
            weighted += Bodies[i].worldCenterOfMass * Bodies[i].mass;
        }
        // weighted becomes the system centre of mass; 1.8 is the handle's 0.92 plus eight links of
        // 0.11.
        weighted /= 1.8f;
        // Angular momentum of every body about that common centre, taken before the links are
        // parked.
        Vector3 angular = AngularMomentum(Handle, weighted);
        for (int i = 0; i < Count; i++) angular += AngularMomentum(Bodies[i], weighted);
        for (int i = 0; i < Count; i++)
        {
            colliders[i].enabled = false;
            Bodies[i].detectCollisions = false;
            Bodies[i].isKinematic = true;
            SetJointActive(Joints[i], false);
            PlaceVisual(i, owner, Rest(i));
        }
        SetRigidColliders(true);
        SetMass(true);
        // Shifts the angular momentum from the system centre C to the handle's new rigid centre P:
        // L_P = L_C + (C − P) × p.
        angular += Vector3.Cross(weighted - Handle.worldCenterOfMass, momentum);
        Handle.velocity = momentum / Handle.mass;
        Quaternion axes = Handle.rotation * Handle.inertiaTensorRotation;
        // ω = I⁻¹L is worked out in the principal frame. The 0.0001 floor avoids division by zero,
        // and the result is capped at 35 rad/s.
        Vector3 local = Quaternion.Inverse(axes) * angular, tensor = Handle.inertiaTensor;
        Handle.angularVelocity = Vector3.ClampMagnitude(axes * new Vector3(
            local.x / Mathf.Max(tensor.x, .0001f),
            local.y / Mathf.Max(tensor.y, .0001f),
            local.z / Mathf.Max(tensor.z, .0001f)), 35f);
        SetState(BladeState.Rigid);
    }
    /// <summary>
    /// Adds the spin term I·ω, taken in the body's principal axes, to the orbital term r × m v
    /// about center.
    /// </summary>
    static Vector3 AngularMomentum(Rigidbody body, Vector3 center)
    {
        Quaternion axes = body.rotation * body.inertiaTensorRotation;
        Vector3 localAngular = Quaternion.Inverse(axes) * body.angularVelocity;
        return axes * Vector3.Scale(body.inertiaTensor, localAngular) +
               Vector3.Cross(body.worldCenterOfMass - center, body.velocity * body.mass);
    }
    /// <summary>
    /// Ignores each adjacent link pair and every link against the handle's colliders; links that
    /// are not adjacent can still hit each other.
    /// </summary>
    public void RestoreCollisionIgnores()
    {
        if (disposed) return;
        for (int i = 0; i < Count; i++) if (colliders[i])
        {
            if (i > 0 && colliders[i - 1]) Physics.IgnoreCollision(colliders[i - 1], colliders[i]);
            foreach (Collider own in handleColliders)
                if (own) Physics.IgnoreCollision(own, colliders[i]);
        }
    }
    /// <summary>
    /// Step calls this every tick to enforce the collider layout for the current state. With one
    /// active body the rigid set is on and link colliders and detection are off; with nine it is
    /// the reverse. It also pulls every collider back to collisionLayer, and on any change it
    /// reapplies the ignore pairs and raises CollisionsRestored.
    /// </summary>
    public void RefreshCollisionState()
    {
        if (disposed) return;
        bool enabled = ActiveBodies == 1;
        bool compoundEnabled = enabled && nativeShapes.Length == 0;
        bool changed = false;
        foreach (Collider shape in nativeShapes)
            if (shape && (shape.enabled != enabled || shape.gameObject.layer != collisionLayer))
            {
                shape.enabled = enabled;
                shape.gameObject.layer = collisionLayer;
                changed = true;
            }
        for (int i = 0; i < Count; i++)
        {
            if (compound[i])
            {
                if (compound[i].gameObject.layer != collisionLayer)
                {
                    compound[i].gameObject.layer = collisionLayer;
                    changed = true;
                }
                if (compound[i].enabled != compoundEnabled)
                {
                    compound[i].enabled = compoundEnabled;
                    changed = true;
                }
            }
            if (colliders[i])
            {
                if (colliders[i].gameObject.layer != collisionLayer)
                {
                    colliders[i].gameObject.layer = collisionLayer;
                    changed = true;
                }
                // Link colliders follow the opposite of the rigid set, so equality means the flag
                // must flip.
                if (colliders[i].enabled == enabled)
                {
                    colliders[i].enabled = !enabled;
                    changed = true;
                }
            }
            if (Bodies[i] && Bodies[i].detectCollisions == enabled)
            {
                Bodies[i].detectCollisions = !enabled;
                changed = true;
            }
        }
        if (changed)
        {
            RestoreCollisionIgnores();
            CollisionsRestored?.Invoke();
        }
    }
    /// <summary>
    /// Damping with no spring: it only resists relative spin between neighbours and never pulls
    /// them straight.
    /// </summary>
    void SetPassiveDamping()
    {
        var drive = new JointDrive { positionDamper = .018f, maximumForce = 24 };
        for (int i = 0; i < Count; i++) Joints[i].slerpDrive = drive;
    }
    /// <summary>
    /// Each joint's anchors are pushed apart by half the gap on either side, so every joint adds
    /// Gap. With Gap 0.035, link 0 hangs from handle y 0.1975 by a point 0.0675 below its centre,
    /// which puts it at 0.265 instead of 0.23.
    /// </summary>
    void SetGap(float value)
    {
        if (Gap == value) return;
        Gap = value;
        for (int i = 0; i < Count; i++)
        {
            Joints[i].anchor = new Vector3(0, -(Length + Gap) * .5f, 0);
            Joints[i].connectedAnchor = new Vector3(0, (i == 0 ? BladeStart : Length * .5f) + Gap * .5f, 0);
        }
    }
    /// <summary>
    /// Drives each link toward its gapped rest pose with a PD controller: stiffness 144 and damping
    /// 24 (ω = 12, critically damped), gravity cancelled and velocity matched to the handle's point
    /// velocity. Forces are capped at 8 N and torques at 1 N·m, both scaled by strength. When the
    /// handle is dynamic the reaction goes to it, so the pair exchanges momentum instead of
    /// creating it.
    /// </summary>
    void Align(float strength)
    {
        for (int i = 0; i < Count; i++)
        {
            var body = Bodies[i];
            // Joint damping grows from zero at 10° of error to the full 0.04 at 60°. For example,
            // 35° gives 0.5 × 0.04 = 0.02.
            float error = Mathf.Clamp01((Quaternion.Angle(body.rotation, Handle.rotation) - 10f) / 50f);
            Joints[i].slerpDrive = new JointDrive { positionDamper = .04f * error, maximumForce = .25f };
            var target = AlignmentTarget(i);
            Vector3 accel = (target - body.worldCenterOfMass) * 144f +
                            (Handle.GetPointVelocity(body.worldCenterOfMass) - body.velocity) * 24f;
            if (body.useGravity) accel -= Physics.gravity;
            // Example: a 0.11 kg link 5 cm off target needs 7.2 m/s², giving 0.79 N, well under
            // the cap.
            Vector3 force = Vector3.ClampMagnitude(accel * body.mass * strength, 8f);
            body.AddForce(force);
            Quaternion rotation = Handle.rotation * Quaternion.Inverse(body.rotation);
            rotation.ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis reports 0 to 360°, so this takes the short way round.
            if (angle > 180) angle -= 360;
            // Rotational gains 324 and 36 are 18² and 2 × 18, a critically damped spring at 18
            // rad/s.
            Vector3 alpha = axis * (angle * Mathf.Deg2Rad * 324) + (Handle.angularVelocity - body.angularVelocity) * 36;
            Quaternion axes = body.rotation * body.inertiaTensorRotation;
            Vector3 localAlpha = Quaternion.Inverse(axes) * alpha;
            Vector3 torque = Vector3.ClampMagnitude(axes * Vector3.Scale(body.inertiaTensor, localAlpha) * strength, 1f);
            body.AddTorque(torque);
            if (!Handle.isKinematic)
            {
                Handle.AddForceAtPosition(-force, body.worldCenterOfMass);
                Handle.AddTorque(-torque);
            }
        }
    }
    /// <summary>
    /// The target for link i includes the gaps of every joint below it: Gap × (i + 1).
    /// </summary>
    Vector3 AlignmentTarget(int i) => Handle.position + Handle.rotation * (Rest(i) + Vector3.up * (Gap * (i + 1)));
    /// <summary>
    /// Gap may only close once every link is within 12° and 2.5 cm of its gapped target.
    /// </summary>
    bool CanRetract()
    {
        for (int i = 0; i < Count; i++)
            if (Quaternion.Angle(Bodies[i].rotation, Handle.rotation) > 12 ||
                Vector3.Distance(Bodies[i].position, AlignmentTarget(i)) > .025f) return false;
        return true;
    }
    /// <summary>
    /// Solid box inertia: m/12 times the sum of the other two sides squared. For a link, x gives
    /// 0.11/12 × (0.098² + 0.012²) ≈ 8.9e-5.
    /// </summary>
    static Vector3 BoxInertia(float mass, Vector3 size) => new Vector3(
        size.y * size.y + size.z * size.z,
        size.x * size.x + size.z * size.z,
        size.x * size.x + size.y * size.y) * (mass / 12f);
    void SetMass(bool rigid)
    {
        SetHandleMass(Handle, rigid);
        for (int i = 0; i < Count; i++) if (Bodies[i])
        {
            Bodies[i].centerOfMass = Vector3.zero;
            Bodies[i].inertiaTensorRotation = Quaternion.identity;
            Bodies[i].inertiaTensor = BoxInertia(LinkMass, LinkSize);
        }
    }
    /// <summary>
    /// Applies the grip and blade mass layout to the handle.
    /// </summary>
    public static void SetHandleMass(Rigidbody body, bool rigid)
    {
        // Rigid gives 1.8 kg with the centre at Σ 0.11 × Rest(i).y / 1.8 = 0.5104 / 1.8 ≈ 0.284 up
        // the blade. Flexible gives 0.92 kg centred at the handle origin.
        body.mass = HandleMass + (rigid ? Count * LinkMass : 0);
        float center = 0;
        if (rigid) for (int i = 0; i < Count; i++) center += Rest(i).y * LinkMass / body.mass;
        body.centerOfMass = new Vector3(0, center, 0);
        Vector3 inertia = BoxInertia(HandleMass, new Vector3(.045f, .25f, .045f));
        // Parallel-axis terms apply on x and z only, since every piece sits on the y axis. The
        // handle block is taken as 0.045 × 0.25 × 0.045 at the origin.
        inertia += new Vector3(1, 0, 1) * (HandleMass * center * center);
        if (rigid) for (int i = 0; i < Count; i++)
        {
            float offset = Rest(i).y - center;
            inertia += BoxInertia(LinkMass, LinkSize) + new Vector3(1, 0, 1) * (LinkMass * offset * offset);
        }
        body.inertiaTensorRotation = Quaternion.identity;
        body.inertiaTensor = inertia;
    }
    void Block()
    {
        SetPassiveDamping();
        SetState(BladeState.Blocked);
    }
    /// <summary>
    /// Requires zero gap and every link within 3 mm and 1.2° of its rest pose. Relative linear
    /// speed must be under 0.15 m/s (0.0225 = 0.15²) and relative angular speed under 0.4 rad/s
    /// (0.16 = 0.4²).
    /// </summary>
    public bool IsAligned()
    {
        if (Gap > 0) return false;
        for (int i = 0; i < Count; i++)
        {
            var body = Bodies[i];
            if (Vector3.Distance(body.position, Handle.position + Handle.rotation * Rest(i)) > .003f ||
                Quaternion.Angle(body.rotation, Handle.rotation) > 1.2f ||
                (body.velocity - Handle.GetPointVelocity(body.worldCenterOfMass)).sqrMagnitude > .0225f ||
                (body.angularVelocity - Handle.angularVelocity).sqrMagnitude > .16f) return false;
        }
        return true;
    }
    /// <summary>
    /// Tests each rest pose with a box 1 mm larger per half-extent on environmentMask. It skips
    /// triggers, the handle's own hierarchy, layers that don't collide with collisionLayer and
    /// colliders ignored against that link.
    /// </summary>
    public bool IsObstructed()
    {
        for (int i = 0; i < Count; i++)
        {
            int count = Physics.OverlapBoxNonAlloc(
                Handle.position + Handle.rotation * Rest(i), LinkSize * .5f + Vector3.one * .001f,
                overlap, Handle.rotation, environmentMask, QueryTriggerInteraction.Ignore);
            // A full buffer may hide further hits, so it counts as obstructed.
            if (count == overlap.Length) return true;
            for (int j = 0; j < count; j++)
            {
                Collider hit = overlap[j];
                if (!hit || hit.transform.IsChildOf(owner) ||
                    Physics.GetIgnoreLayerCollision(collisionLayer, hit.gameObject.layer) ||
                    Physics.GetIgnoreCollision(colliders[i], hit)) continue;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Largest world distance between any joint's two anchor points; zero when every joint is
    /// satisfied.
    /// </summary>
    public float MaximumAnchorError()
    {
        float result = 0;
        for (int i = 0; i < Count; i++)
        {
            var joint = Joints[i];
            if (joint.connectedBody)
                result = Mathf.Max(result, Vector3.Distance(
                    Bodies[i].position + Bodies[i].rotation * joint.anchor,
                    joint.connectedBody.position + joint.connectedBody.rotation * joint.connectedAnchor));
        }
        return result;
    }
    /// <summary>
    /// worldPositionStays is false, so the local pose set below is exact under the new parent.
    /// </summary>
    void PlaceVisual(int i, Transform parent, Vector3 position)
    {
        visuals[i].SetParent(parent, false);
        visuals[i].localPosition = position;
        visuals[i].localRotation = Quaternion.identity;
    }
    /// <summary>
    /// Resets both timers on every transition, then notifies Changed with the new state.
    /// </summary>
    void SetState(BladeState state)
    {
        State = state;
        elapsed = 0;
        settled = 0;
        Changed?.Invoke(state);
    }
    static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
        !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    /// <summary>
    /// Running it twice does nothing more. Visuals go back under the handle, created objects are
    /// deactivated and destroyed, and native shapes are re-enabled. The handle's original settings
    /// are restored and event subscribers are dropped.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        for (int i = 0; i < Count; i++)
        {
            if (visuals[i] && owner) PlaceVisual(i, owner, Rest(i));
            if (Bodies[i])
            {
                // Deactivated first because Destroy only takes effect at the end of the frame.
                Bodies[i].gameObject.SetActive(false);
                DestroyOwned(Bodies[i].gameObject);
            }
            if (compound[i])
            {
                if (ownedCompound[i])
                {
                    compound[i].gameObject.SetActive(false);
                    DestroyOwned(compound[i].gameObject);
                }
                else
                {
                    // A pre-existing compound box is left in the state the rigid layout expects.
                    compound[i].enabled = nativeShapes.Length == 0;
                    compound[i].gameObject.layer = collisionLayer;
                }
            }
        }
        foreach (Collider shape in nativeShapes) if (shape) shape.enabled = true;
        if (Handle) original.Restore(Handle);
        Changed = null;
        CollisionsRestored = null;
    }
    /// <summary>
    /// Uses Destroy during play and DestroyImmediate in edit mode, where deferred Destroy is not
    /// allowed.
    /// </summary>
    static void DestroyOwned(GameObject obj)
    {
        if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
        else UnityEngine.Object.DestroyImmediate(obj);
    }
}
