/*
 * Stands in for the game's own Marrow assemblies (Il2CppSLZ.Marrow and its namespaces): pooled
 * objects, entities, interactable hosts and hands, grips, the native stab and slash component and
 * attack receivers, each doing its plain part on the UnityEngine stand-ins. There is no rig
 * physics, no VR input and no controller: the host sets hands, input and entity flags, a haptic
 * pulse and a received attack each write one line to standard output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Il2CppSLZ.Marrow
{
    public sealed class Hand : MonoBehaviour
    {
        /// <summary>
        /// What the hand holds; set by InteractableHost.AttachHand.
        /// </summary>
        public Component AttachedReceiver { get; internal set; }
        public RigManager manager;
        public Hand otherHand;
        public BaseController Controller;
        public Collider collider;
        public Il2CppReferenceArray<Collider> m_HandColliders;
        public PhysHand physHand;
        public Rigidbody rb;
        /// <summary>
        /// Input that the host sets for a frame.
        /// </summary>
        public bool IndexButtonDown { get; set; }
        public float IndexTriggerAxis { get; set; }
        public bool GetIndexButtonDown() => IndexButtonDown;
        public float GetIndexTriggerAxis() => IndexTriggerAxis;
    }

    public sealed class BaseController : MonoBehaviour
    {
        public void HapticAction(float secondsFromNow, float duration, float frequency, float amplitude) => Console.WriteLine($"[haptic] {name} {amplitude:0.00}");
    }

    public sealed class PhysHand : MonoBehaviour
    {
        public Collider handCol, fingersCol;
        public Rigidbody rbHand;
    }

    public sealed class PhysicsRig : MonoBehaviour
    {
        public Hand leftHand, rightHand;
    }

    public sealed class Avatar : MonoBehaviour { }

    public sealed class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Avatar avatar;
    }

    public sealed class Grip : MonoBehaviour
    {
        public bool IsInteractable { get; private set; } = true;
        public void EnableInteraction() => IsInteractable = true;
        public void DisableInteraction() => IsInteractable = false;
    }

    public sealed class VirtualController
    {
        public VirtualControllerSettings defaultSettings, Settings;
    }

    public sealed class StabSlash : MonoBehaviour
    {
        public sealed class HeldJoint { public Joint joint; }
        public sealed class StabPoint
        {
            public HeldJoint[] stabJoints = Array.Empty<HeldJoint>();
            /// <summary>
            /// Releases the joint and drops its entry, so later entries move down one index.
            /// </summary>
            public void UnStab(int index, bool immediate) => stabJoints = Release(stabJoints, index);
        }
        public sealed class SlashBlade
        {
            public HeldJoint[] bladeJoints = Array.Empty<HeldJoint>();
            public void UnSlash(int index, bool immediate) => bladeJoints = Release(bladeJoints, index);
        }
        public Il2CppReferenceArray<StabPoint> stabPoints;
        public Il2CppReferenceArray<SlashBlade> slashBlades;
        private static HeldJoint[] Release(HeldJoint[] joints, int index)
        {
            UnityEngine.Object.Destroy(joints[index].joint);
            return joints.Where((_, i) => i != index).ToArray();
        }
    }

    public static class MarrowCollisionManager
    {
        public static void ManagedIgnore(Collider a, Collider b, bool ignore) => Physics.IgnoreCollision(a, b, ignore);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class VirtualControllerSettings
    {
        public float lookRotationWeight, handTwistWeight, handSwingWeight, positionWeight, jointSwingLimit, jointTwistLimit;
        public bool autoTargetUpdatePrimary, dynamicHandDistanceWeights;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public sealed class MarrowBody : MonoBehaviour
    {
        public bool TryGetRigidbody(out Rigidbody body) { body = GetComponent<Rigidbody>(); return body; }
    }

    public sealed class MarrowEntity : MonoBehaviour
    {
        public bool IsDespawned, IsHidden, IsGhosting, IsHibernating;
        public MarrowBody AnchorBody;
        public bool DisableOnCullPrevented { get; private set; }
        public void PreventDisableOnCull(bool value) => DisableOnCullPrevented = value;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPoolSpawn() => IsDespawned = false;
    }

    public sealed class InteractableHost : MonoBehaviour
    {
        private readonly List<Hand> hands = new();
        public VirtualController VirtualController = new();
        public Component LastGrabbedProxy { get; private set; }
        public int HandCount() => hands.Count;
        public Hand GetHand(int index) => hands[index];
        /// <summary>
        /// The hand now holds this host, by the given grip or by the host itself; a grip whose
        /// interaction is off can't be taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttachHand(Hand hand, Grip grip = null)
        {
            if (grip && !grip.IsInteractable) return;
            hand.AttachedReceiver = grip ? grip : this;
            if (!hands.Contains(hand)) hands.Add(hand);
            LastGrabbedProxy = hand.manager;
        }
        /// <summary>
        /// The host's way to let go.
        /// </summary>
        public void DetachHand(Hand hand)
        {
            hands.Remove(hand);
            hand.AttachedReceiver = null;
        }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode
    {
        private readonly string id;
        public Barcode(string id) => this.id = id;
        public override string ToString() => id;
    }

    public sealed class SpawnableCrate : UnityEngine.Object
    {
        public Barcode Barcode;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : MonoBehaviour
    {
        public Warehouse.SpawnableCrate SpawnableCrate;
        public bool IsInPool = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn() { IsInPool = false; gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawnEvent() { IsInPool = false; gameObject.SetActive(true); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawnEvent() { IsInPool = true; gameObject.SetActive(false); }
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { None, Blunt, Slicing, Stabbing }

    public sealed class Attack
    {
        public float damage;
        public Vector3 origin, normal, direction;
        public Collider collider;
        public AttackType attackType;
        public Component proxy;
        public bool backFacing;
    }

    public interface IAttackReceiver : IEventSystemHandler
    {
        void ReceiveAttack(Attack attack);
    }

    /// <summary>
    /// Shared by the receivers below: each writes one line with the attack type and damage.
    /// </summary>
    public abstract class AttackReceiver : MonoBehaviour, IAttackReceiver
    {
        public void ReceiveAttack(Attack attack) => Console.WriteLine($"[attack] {GetType().Name} {name}: {attack.attackType} {attack.damage:0.###}");
    }

    public sealed class PlayerDamageReceiver : AttackReceiver { }
    public sealed class ObjectDestructible : AttackReceiver { }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public sealed class PuppetMaster : MonoBehaviour { }

    public sealed class MuscleCollisionBroadcaster : AttackReceiver
    {
        public PuppetMaster puppetMaster;
    }
}
