/*
 * Wraps one pooled weapon object: the constructor finds named child parts, audio sources and
 * colliders, then builds the blade physics, combat, link-drawing and contact helpers around them.
 * Update reads which hands hold the host, toggles the safety, requests transforms and poses the
 * lever, latch, pins and indicator. FixedUpdate freezes the link bodies while the entity is
 * hidden, ghosting or hibernating, carries the links along when the handle jumps, steps the blade
 * and plays movement sounds. Hit turns collisions into scaled attacks with per-target cooldowns,
 * and Dispose puts every touched part back to its rest state.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.EventSystems;
using MarrowHand = Il2CppSLZ.Marrow.Hand;

namespace Chainwright;
public sealed class Weapon : IDisposable {
    /// <summary>
    /// Holds a locking pin's rest local position and the direction it slides. The sign comes from
    /// the rest z when it is not near zero, otherwise from a "_-1" name suffix, otherwise +1; for
    /// example Rest.z = -0.003 gives Sign -1.
    /// </summary>
    private sealed class Pin { public readonly Transform Transform; public readonly Vector3 Rest; public readonly float Sign;
        public Pin(Transform transform) { Transform = transform; Rest = transform.localPosition; Sign = Mathf.Abs(Rest.z) > 0.0001f ? Mathf.Sign(Rest.z) : transform.name.EndsWith("_-1", StringComparison.Ordinal) ? -1f : 1f; } }
    /// <summary>
    /// Caches, per hit collider, whether it belongs to the player and which muscle broadcaster or
    /// destructible should receive attacks, so the parent lookups run once per collider.
    /// </summary>
    private sealed class Target { public readonly GameObject Object; public readonly int Id; public readonly bool Player; public readonly MuscleCollisionBroadcaster Muscle; public readonly ObjectDestructible Destructible;
        public Target(Collider collider) {
            Object = collider.gameObject; Player = collider.GetComponentInParent<PlayerDamageReceiver>() != null; Muscle = collider.GetComponentInParent<MuscleCollisionBroadcaster>(); Destructible = collider.GetComponentInParent<ObjectDestructible>(); var body = collider.attachedRigidbody; var entity = collider.GetComponentInParent<MarrowEntity>();
            // Picks the broadest owner id so that every collider of one puppet, destructible,
            // entity or body shares a single hit cooldown; a lone collider falls back to its own
            // id.
            Id = Muscle != null && Muscle.puppetMaster != null ? Muscle.puppetMaster.GetInstanceID() : Destructible != null ? Destructible.GetInstanceID() : entity != null ? entity.GetInstanceID() : body != null ? body.GetInstanceID() : collider.GetInstanceID();
        }
    }
    private readonly Poolee poolee;
    private readonly InteractableHost host;
    private readonly MarrowEntity entity;
    private readonly Rigidbody handle;
    /// <summary>
    /// Slot i holds the child named BladeSegment_0(i+1), for example index 0 matches
    /// "BladeSegment_01"; unmatched slots stay null.
    /// </summary>
    private readonly Transform[] visuals = new Transform[BladePhysics.Count];
    /// <summary>
    /// Converted once into an Il2Cpp delegate; it reads the attack field when called, so attack
    /// must be assigned before ExecuteHierarchy runs.
    /// </summary>
    private readonly ExecuteEvents.EventFunction<IAttackReceiver> deliver;
    private readonly Collider[] runtimeColliders;
    private readonly BladePhysics blade;
    private readonly BladeCombat combat;
    private readonly BladeLinks links;
    private readonly List<CollisionRelay> relays = new();
    private readonly List<Pin> pins = new();
    private readonly BladeContacts contacts;
    private readonly List<Collider> playerColliders = new();
    /// <summary>
    /// Instance ids of colliders on the holder's hands that are not gripping this weapon.
    /// </summary>
    private readonly HashSet<int> freeHandColliders = new();
    private readonly Dictionary<string, AudioSource> audio = new(StringComparer.Ordinal);
    /// <summary>
    /// Original local positions of every audio source, because PlayAt moves sources and Dispose
    /// must move them back.
    /// </summary>
    private readonly List<(AudioSource Source, Vector3 Position)> audioPositions = new();
    private readonly Transform safetyLatch, lever, indicator;
    private readonly Grip safetyGrip;
    private readonly Quaternion safetyRest, leverRest, indicatorRest;
    /// <summary>
    /// Maps collider instance id to its cached Target; entries whose object was destroyed are
    /// rebuilt on the next hit.
    /// </summary>
    private readonly Dictionary<int, Target> targets = new();
    /// <summary>
    /// Maps Target.Id to the time before which that target takes no more damage.
    /// </summary>
    private readonly Dictionary<int, float> nextHit = new();
    /// <summary>
    /// Scratch list, so expired keys can be removed after enumerating nextHit rather than during
    /// it.
    /// </summary>
    private readonly List<int> expiredHits = new();
    /// <summary>
    /// These per-link arrays are indexed by blade.Bodies, which must not hold more than eight
    /// bodies.
    /// </summary>
    private readonly Vector3[] savedVelocity = new Vector3[BladePhysics.Count];
    private readonly Vector3[] savedSpin = new Vector3[BladePhysics.Count];
    private readonly bool[] savedKinematic = new bool[BladePhysics.Count];
    private readonly Vector3[] lastLinkPosition = new Vector3[BladePhysics.Count];
    private readonly Quaternion[] lastLinkRotation = new Quaternion[BladePhysics.Count];
    private Attack attack;
    /// <summary>
    /// Snapshot of the last holder setup used by SetHolder to skip rebuilds; attachedHands is a bit
    /// mask with 1 for the left hand and 2 for the right hand.
    /// </summary>
    private int rigId, avatarId, leftHandId, rightHandId, attachedHands;
    private float nextContactScan;
    /// <summary>
    /// delivering blocks a nested Hit call while an attack is being handed to a receiver.
    /// </summary>
    private bool disposed, suspended, suppressCollisions, delivering, latchEnabled, damageEnabled = true, swingArmed = true;
    /// <summary>
    /// dropUntil ends the window, opened when the last hand lets go, in which a landing impact
    /// plays the drop sound.
    /// </summary>
    private float nextImpactSound, nextSafety, lastCleanup, nextSwing, nextHinge, dropUntil;
    private int previousHands, previousLatchHand;
    private BladeState previousState;
    private Vector3 lastSwingDirection;
    private Vector3 lastHandlePosition;
    private Quaternion lastHandleRotation;
    /// <summary>
    /// False after Dispose, or once the object is back in the pool and no hand holds it.
    /// </summary>
    public bool IsAlive => !disposed && poolee != null && handle != null && (!poolee.IsInPool || host.HandCount() > 0);
    public Weapon(Poolee source) {
        poolee = source; handle = source.GetComponent<Rigidbody>(); host = source.GetComponent<InteractableHost>(); entity = source.GetComponent<MarrowEntity>();
        // These checks run before the try block, so a throw here leaves nothing to undo.
        if (handle == null || host == null || entity == null) throw new InvalidOperationException("Chainwright requires a root Rigidbody, InteractableHost and MarrowEntity.");
        // The same settings object is built twice so that the defaults and the live settings are
        // separate instances.
        var controller = host.VirtualController; if (controller is null) throw new InvalidOperationException("Chainwright's grip controller is not ready."); controller.defaultSettings = GripSettings(); controller.Settings = GripSettings();
        foreach (var transform in source.GetComponentsInChildren<Transform>(true)) {
            // Children are matched by exact name; a later child with the same name replaces an
            // earlier one.
            for (var i = 0; i < visuals.Length; i++) if (transform.name == $"BladeSegment_{i + 1:00}") visuals[i] = transform;
            if (transform.name == "SafetyLatch") safetyLatch = transform;
            if (transform.name == "ActivationLever") lever = transform;
            if (transform.name == "LockIndicator") indicator = transform;
            if (transform.name == "SafetyGrip") safetyGrip = transform.GetComponent<Grip>();
            if (transform.name.StartsWith("LockingPin_", StringComparison.Ordinal)) pins.Add(new Pin(transform));
        }
        // Sources are keyed by name, so duplicates keep only the last in the dictionary, but every
        // source is recorded for restoring in Dispose.
        foreach (var audioSource in source.GetComponentsInChildren<AudioSource>(true)) { audioSource.playOnAwake = false; audioSource.spatialBlend = 1f; audio[audioSource.name] = audioSource; audioPositions.Add((audioSource, audioSource.transform.localPosition)); }
        // Rest rotations are captured before anything moves these parts; UpdateMechanisms and
        // Dispose compose offsets onto them.
        safetyRest = safetyLatch != null ? safetyLatch.localRotation : Quaternion.identity; leverRest = lever != null ? lever.localRotation : Quaternion.identity; indicatorRest = indicator != null ? indicator.localRotation : Quaternion.identity;
        deliver = DelegateSupport.ConvertDelegate<ExecuteEvents.EventFunction<IAttackReceiver>>((Action<IAttackReceiver, BaseEventData>)((receiver, _) => receiver.ReceiveAttack(attack)));
        // The blade starts with the safety engaged.
        combat = new BladeCombat(source.GetComponent<StabSlash>()); blade = new BladePhysics(handle, visuals) { SafetyEngaged = true }; links = new BladeLinks(source.transform, visuals);
        try {
            var runtime = new List<Collider>();
            foreach (var collider in source.GetComponentsInChildren<Collider>(true)) {
                // These colliders are the ones switched off while the entity is hidden or
                // ghosting.
                if (collider.name.StartsWith("LinkBody_", StringComparison.Ordinal) || collider.name.StartsWith("RigidCollider_", StringComparison.Ordinal) || collider.name.StartsWith("RigidBlade", StringComparison.Ordinal)) runtime.Add(collider);
            }
            runtimeColliders = runtime.ToArray();
            var selfColliders = new List<Collider>();
            var linkColliders = new List<Collider>();
            foreach (var collider in source.GetComponentsInChildren<Collider>(true)) {
                if (collider == null || collider.isTrigger) continue;
                // Non-trigger colliders on the handle body count as self colliders, and
                // non-trigger LinkBody_ colliders on other bodies count as link colliders.
                if (collider.attachedRigidbody == handle) selfColliders.Add(collider);
                else if (collider.name.StartsWith("LinkBody_", StringComparison.Ordinal)) linkColliders.Add(collider);
            }
            contacts = new BladeContacts(selfColliders.ToArray(), linkColliders.ToArray(), (a, b, ignore) => MarrowCollisionManager.ManagedIgnore(a, b, ignore));
            AddRelay(handle.gameObject); foreach (var link in blade.Bodies) AddRelay(link.gameObject);
            entity.PreventDisableOnCull(true);
            // Handle and link poses are cached now so that the first teleport check in FixedUpdate
            // compares against real positions.
            blade.Changed += Changed; blade.CollisionsRestored += RefreshIgnores; lastHandlePosition = handle.position; lastHandleRotation = handle.rotation; CacheLinkPoses();
            // The latch grip stays disabled until a hand holds the weapon; Update enables it.
            if (safetyGrip != null) safetyGrip.DisableInteraction();
            // Poses the mechanism parts for the starting state with the lever at rest.
            UpdateMechanisms(null);
        } catch { Dispose(); throw; }
    }
    private static VirtualControllerSettings GripSettings() => new() {
        lookRotationWeight = 1f, handTwistWeight = 0f, handSwingWeight = 0f, positionWeight = 0.5f,
        jointSwingLimit = 90f, jointTwistLimit = 90f, autoTargetUpdatePrimary = false, dynamicHandDistanceWeights = true,
    };
    /// <summary>
    /// Reuses an existing relay, so constructing again on the same object does not stack
    /// components.
    /// </summary>
    private void AddRelay(GameObject target) { var relay = target.GetComponent<CollisionRelay>(); if (relay == null) relay = target.AddComponent<CollisionRelay>(); relay.Owner = this; relays.Add(relay); }
    public void Update() {
        if (suspended || !poolee.gameObject.activeInHierarchy) return;
        MarrowHand gripped = null, latched = null;
        var holders = host.HandCount();
        // The drop window opens only on the step where the hand count falls to zero and lasts five
        // seconds; any hold clears it.
        if (holders == 0 && previousHands > 0) dropUntil = Time.time + 5f;
        else if (holders > 0) dropUntil = 0f;
        previousHands = holders;
        for (var i = 0; i < holders; i++) {
            var hand = host.GetHand(i); if (hand == null || hand.AttachedReceiver == null) continue;
            // A hand on SafetyGrip becomes the latch hand and the first other hand becomes the
            // main grip; any further hand is ignored.
            if (hand.AttachedReceiver.name == "SafetyGrip") latched = hand; else if (gripped == null) gripped = hand;
        }
        // The main grip is preferred as the holder, and the latch hand is used only when it is the
        // sole holder.
        SetHolder(gripped != null ? gripped : latched);
        var grabbed = gripped != null || latched != null;
        if (safetyGrip != null && grabbed != latchEnabled) { if (grabbed) safetyGrip.EnableInteraction(); else safetyGrip.DisableInteraction(); latchEnabled = grabbed; }
        var latchId = latched != null ? latched.GetInstanceID() : 0;
        // Toggling needs both hands, plus either a newly grabbed latch (its hand id changed) or a
        // trigger press on the latch hand, and at most one toggle per 0.3 s. For example, grabbing
        // at 10.0 s toggles, a press at 10.2 s is ignored and one at 10.35 s toggles.
        if (gripped != null && latched != null && Time.time >= nextSafety && (latchId != previousLatchHand || latched.GetIndexButtonDown())) {
            blade.SafetyEngaged = !blade.SafetyEngaged; nextSafety = Time.time + 0.3f; Play("SafetyAudio", 0.45f);
        }
        previousLatchHand = latchId;
        // When the blade refuses the transform request, the hand gets the safety sound if the
        // safety is on, the blocked sound otherwise, and a short haptic pulse.
        if (gripped != null && gripped.GetIndexButtonDown() && !blade.RequestTransform()) {
            Play(blade.SafetyEngaged ? "SafetyAudio" : "BlockedAudio", 0.5f); if (gripped.Controller) gripped.Controller.HapticAction(0f, 0.06f, 100f, 0.2f);
        }
        UpdateMechanisms(gripped);
    }
    public void FixedUpdate() {
        // Hidden or ghosting entities lose their colliders as well as their motion, while
        // hibernation only freezes the bodies.
        var wantsSuspend = !poolee.gameObject.activeInHierarchy || entity.IsHidden || entity.IsGhosting;
        var wantsFreeze = wantsSuspend || entity.IsHibernating;
        if (wantsFreeze != suspended) SetSuspended(wantsFreeze);
        if (wantsSuspend != suppressCollisions) {
            suppressCollisions = wantsSuspend;
            // Re-enabling goes through the blade so that only the colliders right for the current
            // state come back on.
            if (wantsSuspend) { foreach (var collider in runtimeColliders) if (collider) collider.enabled = false; }
            else blade.RefreshCollisionState();
        }
        if (suspended) return;
        // A handle move over 2.5 m in one step (6.25 compared squared) is treated as a teleport.
        // Each link keeps its offset from the handle, rotated by the handle's rotation change;
        // with no rotation and a 10 m jump, every link shifts by the same 10 m.
        if ((handle.position - lastHandlePosition).sqrMagnitude > 2.5f * 2.5f) {
            var delta = handle.rotation * Quaternion.Inverse(lastHandleRotation);
            for (var i = 0; i < blade.Bodies.Length; i++) {
                var body = blade.Bodies[i];
                body.position = handle.position + delta * (lastLinkPosition[i] - lastHandlePosition);
                body.rotation = delta * lastLinkRotation[i];
                // Velocities are rotated only on dynamic bodies, so a link keeps moving in the
                // same direction relative to the handle.
                if (!body.isKinematic) { body.velocity = delta * body.velocity; body.angularVelocity = delta * body.angularVelocity; }
            }
        }
        // Poses are cached after the step so that the next teleport check compares against this
        // step's result.
        blade.Step(Time.fixedDeltaTime); MovementAudio(); lastHandlePosition = handle.position; lastHandleRotation = handle.rotation; CacheLinkPoses();
        // Every five seconds, cooldowns that have passed are pruned so that nextHit stays below
        // its cap.
        if (Time.time - lastCleanup > 5f) { expiredHits.Clear(); foreach (var item in nextHit) if (Time.time >= item.Value) expiredHits.Add(item.Key); foreach (var id in expiredHits) nextHit.Remove(id); lastCleanup = Time.time; }
    }
    /// <summary>
    /// Links are drawn only while running and while more than one body is active.
    /// </summary>
    public void LateUpdate() => links.Update(!suspended && blade.ActiveBodies > 1);
    /// <summary>
    /// Plays swing and hinge sounds from the tip speed and the joint spin, each with its own time
    /// gate.
    /// </summary>
    private void MovementAudio() {
        // In rigid and unlocking states the tip is the point BladePhysics.Rest(7) on the handle;
        // otherwise it is the last link's centre of mass.
        var tip = blade.State == BladeState.Rigid || blade.State == BladeState.Unlocking ? handle : blade.Bodies[^1];
        var point = blade.State == BladeState.Rigid || blade.State == BladeState.Unlocking ? handle.transform.TransformPoint(BladePhysics.Rest(7)) : tip.worldCenterOfMass;
        var velocity = tip.GetPointVelocity(point);
        var speed = velocity.magnitude;
        // The swing sound rearms below 1.5 m/s and fires above 3.5 m/s, or sooner on a direction
        // change with dot below 0.25, at most every 0.4 s. Volume is speed/14 clamped to 0.15–0.8,
        // so 7 m/s gives 0.5.
        if (speed < 1.5f) swingArmed = true;
        if (speed > 3.5f && Time.time >= nextSwing && (swingArmed || Vector3.Dot(velocity.normalized, lastSwingDirection) < 0.25f)) {
            Play(blade.ActiveBodies == 1 ? "RigidSwingAudio" : "ChainSwingAudio", Mathf.Clamp(speed / 14f, 0.15f, 0.8f));
            swingArmed = false; lastSwingDirection = velocity.normalized; nextSwing = Time.time + 0.4f;
        }
        if (blade.ActiveBodies <= 1 || Time.time < nextHinge) return;
        // Takes the largest angular speed of any link relative to its parent, using the handle for
        // the first link. Above 2 rad/s it plays at hinge/35 clamped to 0.06–0.35, so 7 rad/s
        // gives 0.2.
        var hinge = 0f;
        for (var i = 0; i < blade.Bodies.Length; i++) {
            var parent = i == 0 ? handle.angularVelocity : blade.Bodies[i - 1].angularVelocity;
            hinge = Mathf.Max(hinge, (blade.Bodies[i].angularVelocity - parent).magnitude);
        }
        if (hinge > 2f) { Play("HingeAudio", Mathf.Clamp(hinge / 35f, 0.06f, 0.35f)); nextHinge = Time.time + 0.35f; }
    }
    private void CacheLinkPoses() { for (var i = 0; i < blade.Bodies.Length; i++) { lastLinkPosition[i] = blade.Bodies[i].position; lastLinkRotation[i] = blade.Bodies[i].rotation; } }
    /// <summary>
    /// Freezing saves each body's kinematic flag and velocities before making it kinematic.
    /// Resuming restores them, setting velocities only on bodies that are dynamic again, then
    /// restores collisions and ignore pairs.
    /// </summary>
    private void SetSuspended(bool value) {
        suspended = value;
        for (var i = 0; i < blade.Bodies.Length; i++) {
            var body = blade.Bodies[i];
            if (value) { savedKinematic[i] = body.isKinematic; savedVelocity[i] = body.velocity; savedSpin[i] = body.angularVelocity; body.isKinematic = true; }
            else { body.isKinematic = savedKinematic[i]; if (!body.isKinematic) { body.velocity = savedVelocity[i]; body.angularVelocity = savedSpin[i]; } }
        }
        if (!value) { blade.RefreshCollisionState(); blade.RestoreCollisionIgnores(); RefreshIgnores(); }
    }
    private void SetHolder(MarrowHand hand) {
        var rig = hand != null ? hand.manager : null;
        var id = rig != null ? rig.GetInstanceID() : 0;
        // Without a holder the snapshot resets, and contacts are cleared only if a rig had been
        // set.
        if (rig == null) { if (rigId != 0) contacts.Clear(); rigId = avatarId = leftHandId = rightHandId = attachedHands = 0; nextContactScan = 0f; return; }
        var controller = rig.physicsRig;
        // Without a physics rig, the given hand and its other hand stand in for left and right.
        var left = controller != null ? controller.leftHand : hand;
        var right = controller != null ? controller.rightHand : hand.otherHand;
        var leftId = left != null ? left.GetInstanceID() : 0;
        var rightId = right != null ? right.GetInstanceID() : 0;
        var avatarIdValue = rig.avatar != null ? rig.avatar.GetInstanceID() : 0;
        var gripMask = (IsHolding(left) ? 1 : 0) | (IsHolding(right) ? 2 : 0);
        // The rebuild is skipped only when nothing changed and less than 0.5 s of unscaled time
        // has passed, so while held it runs at least every half second.
        if (id == rigId && avatarIdValue == avatarId && leftId == leftHandId && rightId == rightHandId && gripMask == attachedHands && Time.unscaledTime < nextContactScan) return;
        rigId = id; avatarId = avatarIdValue; leftHandId = leftId; rightHandId = rightId; attachedHands = gripMask; nextContactScan = Time.unscaledTime + 0.5f;
        playerColliders.Clear();
        // Player colliders exclude triggers and anything parented under this weapon.
        foreach (var collider in rig.GetComponentsInChildren<Collider>(true)) if (collider != null && !collider.isTrigger && !collider.transform.IsChildOf(poolee.transform)) playerColliders.Add(collider);
        freeHandColliders.Clear();
        // Only hands that are not holding the weapon contribute colliders to freeHandColliders.
        if ((gripMask & 1) == 0) AddHandColliders(left);
        if ((gripMask & 2) == 0) AddHandColliders(right);
        contacts.Rebuild(playerColliders, freeHandColliders);
    }
    /// <summary>
    /// Linear search over the host's current hands.
    /// </summary>
    private bool IsHolding(MarrowHand hand) {
        if (hand == null) return false;
        for (var i = 0; i < host.HandCount(); i++) if (host.GetHand(i) == hand) return true;
        return false;
    }
    private void AddHandColliders(MarrowHand hand) {
        if (hand == null) return;
        AddHandCollider(hand.collider);
        if (hand.m_HandColliders != null) foreach (var collider in hand.m_HandColliders) AddHandCollider(collider);
        var physHand = hand.physHand;
        if (physHand != null) { AddHandCollider(physHand.handCol); AddHandCollider(physHand.fingersCol); }
        var body = hand.rb; var handBody = physHand != null ? physHand.rbHand : null;
        // Also catches player colliders attached to the hand's body or its physics hand body,
        // which the hand's own lists may miss.
        foreach (var collider in playerColliders) { var owner = collider.attachedRigidbody; if (owner != null && ((body != null && owner == body) || (handBody != null && owner == handBody))) AddHandCollider(collider); }
    }
    private void AddHandCollider(Collider collider) { if (collider != null && !collider.isTrigger && !collider.transform.IsChildOf(poolee.transform)) freeHandColliders.Add(collider.GetInstanceID()); }
    private void RefreshIgnores() => contacts?.Refresh();
    private void UpdateMechanisms(MarrowHand primary) {
        // target is 0 when rigid and 1 when flexible, ramping with transition progress. For
        // example, Unlocking at 0.4 gives 0.4, which moves pins by 0.8 mm and turns the indicator
        // 30 degrees.
        var target = blade.State switch { BladeState.Rigid => 0f, BladeState.Unlocking => blade.TransitionProgress, BladeState.Locking => 1f - blade.TransitionProgress, _ => 1f };
        foreach (var pin in pins) if (pin.Transform != null) pin.Transform.localPosition = pin.Rest + Vector3.forward * (pin.Sign * 0.002f * target);
        // The latch turns 38 degrees when the safety is off, and the lever tilts up to 15 degrees
        // with the trigger axis.
        if (safetyLatch != null) safetyLatch.localRotation = safetyRest * Quaternion.Euler(0f, 0f, blade.SafetyEngaged ? 0f : 38f);
        if (lever != null) lever.localRotation = leverRest * Quaternion.Euler(primary != null ? primary.GetIndexTriggerAxis() * 15f : 0f, 0f, 0f);
        if (indicator != null) indicator.localRotation = indicatorRest * Quaternion.Euler(0f, 0f, target * 75f);
    }
    /// <summary>
    /// Reacts to blade state changes with sounds, combat activation, refreshed ignore pairs and
    /// haptics.
    /// </summary>
    private void Changed(BladeState state) {
        var previous = previousState; previousState = state;
        // The looping align sound keeps playing only through the Aligning and Locking states.
        if (state != BladeState.Aligning && state != BladeState.Locking && audio.TryGetValue("AlignAudio", out AudioSource align) && align != null) align.Stop();
        combat.SetActive(state == BladeState.Rigid);
        if (state is BladeState.Rigid or BladeState.Flexible) RefreshIgnores();
        switch (state) {
            case BladeState.Unlocking: Play("UnlockAudio", 0.8f); break;
            // Returning from Locking to Aligning does not restart the align sound.
            case BladeState.Aligning: if (previous != BladeState.Locking) Play("AlignAudio", 0.7f); break;
            case BladeState.Rigid: Play("LockAudio", 0.9f); break;
            case BladeState.Blocked: Play("BlockedAudio", 0.75f); break;
        }
        // Every holding hand gets a pulse, stronger on locking (0.3) than on a block (0.12).
        if (state is BladeState.Rigid or BladeState.Blocked) for (var i = 0; i < host.HandCount(); i++) { var hand = host.GetHand(i); if (hand != null && hand.Controller) hand.Controller.HapticAction(0f, 0.045f, 100f, state == BladeState.Rigid ? 0.3f : 0.12f); }
    }
    private void Play(string name, float volume) { if (audio.TryGetValue(name, out AudioSource source) && source != null && source.clip != null) source.PlayOneShot(source.clip, volume); }
    /// <summary>
    /// Moves the source to the contact point before playing; Dispose restores its local position.
    /// </summary>
    private void PlayAt(string name, float volume, Vector3 position) {
        if (!audio.TryGetValue(name, out AudioSource source) || source == null || source.clip == null) return;
        source.transform.position = position; source.PlayOneShot(source.clip, volume);
    }
    public void DisableDamage() => damageEnabled = false;
    public void Hit(Collision collision) {
        if (!damageEnabled || delivering || !IsAlive || suspended || collision.contactCount == 0) return;
        var collider = collision.collider;
        if (collider == null || collider.transform.IsChildOf(poolee.transform)) return;
        var contact = collision.GetContact(0);
        // Own speed is the contact collider's body velocity at the point, minus the other body's
        // velocity there. The larger of that and the relative velocity is used, so 6 m/s against a
        // body moving 1 m/s the same way gives 5 unless the relative velocity is larger.
        var owner = contact.thisCollider != null ? contact.thisCollider.attachedRigidbody : null;
        var velocity = owner != null ? owner.GetPointVelocity(contact.point) : Vector3.zero;
        if (collision.rigidbody != null) velocity -= collision.rigidbody.GetPointVelocity(contact.point);
        var impactSpeed = Mathf.Max(collision.relativeVelocity.magnitude, velocity.magnitude);
        if (!float.IsFinite(impactSpeed)) return;
        // The drop sound plays once per window for impacts above 0.7 m/s, and then the window
        // closes.
        var dropped = Time.time < dropUntil && impactSpeed > 0.7f;
        if (dropped) { PlayAt("DropAudio", Mathf.Clamp(impactSpeed / 8f, 0.15f, 0.85f), contact.point); dropUntil = 0f; }
        if (impactSpeed < 1.6f) return;
        // Impact sounds are spaced at least 0.08 s apart; the timer advances even when a drop
        // sound took this hit's place.
        if (Time.time >= nextImpactSound) { if (!dropped) PlayAt(impactSpeed > 5f ? "ImpactHeavyAudio" : "ImpactLightAudio", Mathf.Clamp01(impactSpeed / 10f), contact.point); nextImpactSound = Time.time + 0.08f; }
        var colliderId = collider.GetInstanceID();
        // The cache is wiped whole when it reaches 256 entries.
        if (!targets.TryGetValue(colliderId, out Target target) || target.Object == null) { target = new Target(collider); if (targets.Count >= 256) targets.Clear(); targets[colliderId] = target; }
        if (target.Player || target.Object == null) return;
        if (nextHit.TryGetValue(target.Id, out var cooldown) && Time.time < cooldown) return;
        // While 256 targets are cooling down, a target not yet tracked takes no damage until
        // pruning frees room.
        if (nextHit.Count >= 256 && !nextHit.ContainsKey(target.Id)) return;
        nextHit[target.Id] = Time.time + 0.18f;
        // Contacts on LinkBody_ or RigidCollider_ colliders count as edge hits; any other collider
        // is blunt.
        var edge = contact.thisCollider != null && (contact.thisCollider.name.StartsWith("LinkBody_", StringComparison.Ordinal) || contact.thisCollider.name.StartsWith("RigidCollider_", StringComparison.Ordinal));
        var direction = velocity.sqrMagnitude > 0.01f ? velocity.normalized : -contact.normal;
        // A stab needs the rigid blade, contact on RigidCollider_7 at local height 0.025 below the
        // 0.98 tip or more (0.98f - 0.025f rounds to 0.95500004f), and motion within about 49
        // degrees of the handle's up axis (cos 0.65).
        var rigidTip = blade.ActiveBodies == 1 && contact.thisCollider != null && contact.thisCollider.name == "RigidCollider_7"
            && handle.transform.InverseTransformPoint(contact.point).y >= 0.95500004f && Vector3.Dot(direction, handle.transform.up) > 0.65f;
        var velocityFactor = blade.ActiveBodies == 1 ? 0.65f : 0.11f;
        // Damage is 0.5 × factor × speed², then ×2.8 capped at 65 for edge hits or ×0.8 capped at
        // 20 otherwise. A rigid edge hit at 6 m/s gives 11.7 × 2.8 = 32.76; at 10 m/s it reaches
        // 91 and is capped at 65. A chain edge at 6 m/s gives 5.544.
        var kineticDamage = 0.5f * velocityFactor * impactSpeed * impactSpeed;
        attack = new Attack {
            damage = Mathf.Clamp(kineticDamage * (edge ? 2.8f : 0.8f), 0f, edge ? 65f : 20f),
            origin = contact.point, normal = contact.normal,
            direction = direction,
            collider = collider,
            attackType = rigidTip ? AttackType.Stabbing : edge ? AttackType.Slicing : AttackType.Blunt,
            proxy = host.LastGrabbedProxy, backFacing = false,
        };
        delivering = true;
        try {
            // Delivery goes to the muscle broadcaster first, then the destructible, then the
            // hierarchy event that reads the attack field.
            if (target.Muscle != null) target.Muscle.ReceiveAttack(attack);
            else if (target.Destructible != null) target.Destructible.ReceiveAttack(attack);
            else ExecuteEvents.ExecuteHierarchy(collider.gameObject, null, deliver);
        } finally { delivering = false; }
    }
    public void Dispose() {
        // Repeated calls do nothing, and the method also undoes a constructor that failed partway.
        if (disposed) return; disposed = true;
        contacts?.Dispose();
        foreach (var relay in relays) if (relay != null) relay.Owner = null;
        if (entity != null) entity.PreventDisableOnCull(false);
        if (safetyGrip != null) safetyGrip.EnableInteraction();
        if (blade != null) { blade.Changed -= Changed; blade.CollisionsRestored -= RefreshIgnores; blade.Dispose(); }
        combat?.Dispose(); links?.Update(false);
        // Segments snap back to their rest local poses, but only while the handle still exists.
        for (var i = 0; i < visuals.Length; i++) if (visuals[i] != null && handle != null) { visuals[i].localPosition = BladePhysics.Rest(i); visuals[i].localRotation = Quaternion.identity; }
        if (safetyLatch != null) safetyLatch.localRotation = safetyRest;
        if (lever != null) lever.localRotation = leverRest;
        if (indicator != null) indicator.localRotation = indicatorRest;
        foreach (var item in pins) if (item.Transform != null) item.Transform.localPosition = item.Rest;
        foreach (var item in audioPositions) if (item.Source != null) { item.Source.Stop(); item.Source.transform.localPosition = item.Position; }
    }
}
