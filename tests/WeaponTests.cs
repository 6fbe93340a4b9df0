/*
 * The weapon in the player's hands, from the Weapon the mod attaches to the placeholder: grip
 * settings, safety, transform requests, mechanism, player contacts, suspension, teleport, movement
 * sounds, hits and dispose.
 */
using System;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Chainwright.Tests;

/// <summary>
/// A receiver found only through the hierarchy event; it can be told to fail.
/// </summary>
public sealed class Receiver : MonoBehaviour, IAttackReceiver
{
    /// <summary>
    /// When set, ReceiveAttack throws before it logs anything. The failure test uses this to make a
    /// hit throw inside the weapon's contact handling.
    /// </summary>
    public bool Fail;
    public void ReceiveAttack(Attack attack)
    {
        if (Fail) throw new InvalidOperationException("Receiver failed.");
        // Tests count these "[attack] Receiver <name>: <type>" lines to see which object an attack
        // reached.
        Console.WriteLine($"[attack] Receiver {name}: {attack.attackType}");
    }
}

/// <summary>
/// Each test builds its own weapon through Attach, or spawns bare placeholders, and checks state
/// through asserts and through counts of logged sound, haptic, attack and error lines.
/// </summary>
public sealed class WeaponTests : Host
{
    private Poolee poolee;
    private InteractableHost host;
    private Rigidbody handle;
    private BladePhysics blade;
    private RigManager rig;
    private Hand left, right;
    /// <summary>
    /// The SafetyGrip child is looked up on every access, so asserts read the grip's current state
    /// rather than a cached copy.
    /// </summary>
    private Grip Latch => poolee.transform.Find("SafetyGrip").GetComponent<Grip>();

    /// <summary>
    /// The optional callback runs after the spawn but before any frame passes, so it sees the
    /// placeholder before the weapon has changed it. After 0.02 s of frames, the weapon is read
    /// from Weapons by instance id. The rig and both hands are built only afterwards.
    /// </summary>
    private void Attach(bool kinematic = true, Action before = null)
    {
        Start();
        poolee = Spawn(kinematic: kinematic);
        before?.Invoke();
        Frames(.02f);
        blade = Blade(Weapons[poolee.GetInstanceID()]);
        host = poolee.GetComponent<InteractableHost>();
        handle = poolee.GetComponent<Rigidbody>();
        rig = new GameObject("Rig").AddComponent<RigManager>();
        rig.transform.position = new Vector3(0, -5, 0);
        rig.physicsRig = rig.gameObject.AddComponent<PhysicsRig>();
        left = rig.physicsRig.leftHand = Hand("LeftHand");
        right = rig.physicsRig.rightHand = Hand("RightHand");
    }

    /// <summary>
    /// Each hand is parented under the rig, gets a box collider and a controller, and points back
    /// to the rig as its manager. Colliders under the rig are what the holder-collision test
    /// expects the weapon to handle.
    /// </summary>
    private Hand Hand(string name)
    {
        var hand = new GameObject(name).AddComponent<Hand>();
        hand.transform.SetParent(rig.transform, false);
        hand.collider = hand.gameObject.AddComponent<BoxCollider>();
        hand.Controller = hand.gameObject.AddComponent<BaseController>();
        hand.manager = rig;
        return hand;
    }

    /// <summary>
    /// Left hand on the grip, right hand on the latch (which releases the safety), then the
    /// trigger, and the blade is flexible.
    /// </summary>
    private void Flex()
    {
        host.AttachHand(left);
        Frames(.02f);
        host.AttachHand(right, Latch);
        Frames(.02f);
        // The trigger is pressed only after both hands hold on, because with the safety engaged
        // the press is refused. The following 0.2 s lets the blade settle into Flexible.
        Press(left);
        Frames(.2f);
        Assert.Equal(BladeState.Flexible, blade.State);
    }

    /// <summary>
    /// The button is down for one 0.02 s step and then released, giving a single press.
    /// </summary>
    private void Press(Hand hand)
    {
        hand.IndexButtonDown = true;
        Frames(.02f);
        hand.IndexButtonDown = false;
    }

    /// <summary>
    /// The target sits at x = 5 with a T component and a box collider. The collider is returned
    /// because Strike needs a Collider to hit.
    /// </summary>
    private static Collider Target<T>(string name) where T : Component
    {
        var target = new GameObject(name);
        target.transform.position = new Vector3(5, 0, 0);
        target.AddComponent<T>();
        return target.AddComponent<BoxCollider>();
    }

    /// <summary>
    /// Strike calls the relay's OnCollisionEnter directly, so no physics step is needed. It
    /// defaults to the collider of link 7, moves along +x, and hits at the striking collider's own
    /// position. The contact normal points against the direction of motion. The relative velocity
    /// is speed times direction; for example, a speed of 6 gives (6, 0, 0).
    /// </summary>
    private void Strike(Collider target, float speed, Collider own = null, Vector3? along = null, Vector3? at = null)
    {
        own ??= blade.Bodies[7].GetComponent<Collider>();
        var direction = along ?? Vector3.right;
        own.GetComponentInParent<CollisionRelay>().OnCollisionEnter(new Collision(target, speed * direction, new ContactPoint(own, at ?? own.transform.position, -direction)));
    }

    /// <summary>
    /// Returns degrees away from the identity local rotation; the axis is ignored.
    /// </summary>
    private static float Angle(Transform part) => Quaternion.Angle(Quaternion.identity, part.localRotation);

    [Fact]
    public void AttachSetsSeparateDefaultAndLiveGripSettings()
    {
        Attach();
        var controller = host.VirtualController;
        // The default and live settings must be separate objects, yet both must start with the
        // same values.
        Assert.NotSame(controller.defaultSettings, controller.Settings);
        foreach (var settings in new[] { controller.defaultSettings, controller.Settings })
            Assert.True(settings.lookRotationWeight == 1f && settings.positionWeight == .5f && settings.jointSwingLimit == 90f && settings.dynamicHandDistanceWeights && !settings.autoTargetUpdatePrimary);
    }

    [Fact]
    public void AttachRefusesAMissingControllerOrNativeBladeLayout()
    {
        // Each of the three spawns breaks one precondition of the Weapon constructor: no virtual
        // controller, a slash-blade list of length 1, or no StabSlash. Each is expected to throw
        // with its own message.
        var noController = Spawn();
        noController.GetComponent<InteractableHost>().VirtualController = null;
        Assert.Contains("grip controller is not ready", Assert.Throws<InvalidOperationException>(() => new Weapon(noController)).Message);
        var oneEdge = Spawn();
        oneEdge.GetComponent<StabSlash>().slashBlades = new(1);
        Assert.Contains("incomplete", Assert.Throws<InvalidOperationException>(() => new Weapon(oneEdge)).Message);
        var none = Spawn();
        UnityEngine.Object.Destroy(none.GetComponent<StabSlash>());
        Assert.Contains("component is missing", Assert.Throws<InvalidOperationException>(() => new Weapon(none)).Message);
    }

    [Fact]
    public void TheLatchHandTogglesTheSafetyAtMostOncePerThreeTenths()
    {
        Attach();
        // Grabbing the latch before the handle is held is refused, so the hand count stays 0.
        host.AttachHand(right, Latch);
        Assert.Equal(0, host.HandCount());
        host.AttachHand(left);
        Frames(.02f);
        host.AttachHand(right, Latch);
        Frames(.02f);
        Assert.False(blade.SafetyEngaged);
        Assert.Equal(1, Lines("[sound] SafetyAudio 0.45"));
        Assert.Equal(38f, Angle(poolee.transform.Find("SafetyLatch")), 2);
        // This press falls within 0.3 s of the latch grab that released the safety, so it is
        // ignored.
        Press(right);
        Assert.False(blade.SafetyEngaged);
        // After 0.3 s a press toggles again, and the latch returns from 38° to 0°.
        Frames(.3f);
        Press(right);
        Assert.True(blade.SafetyEngaged);
        Assert.Equal(0f, Angle(poolee.transform.Find("SafetyLatch")), 2);
        host.DetachHand(left);
        host.DetachHand(right);
        Frames(.02f);
        // With both hands gone, the latch grip stops being interactable.
        Assert.False(Latch.IsInteractable);
    }

    [Fact]
    public void ARefusedTriggerPlaysTheSafetyOrBlockedSoundAndPulsesTheHand()
    {
        Attach();
        host.AttachHand(left);
        Frames(.02f);
        // With the safety engaged, the trigger leaves the blade Rigid and plays the safety sound
        // at 0.50. A second refusal comes later, and each refusal pulses the left hand, giving two
        // 0.20 pulses.
        Press(left);
        Assert.Equal(BladeState.Rigid, blade.State);
        Assert.Equal(1, Lines("[sound] SafetyAudio 0.50"));
        host.AttachHand(right, Latch);
        Frames(.02f);
        Press(left);
        Assert.Equal(BladeState.Unlocking, blade.State);
        // A press while the blade is Unlocking is refused with the blocked sound.
        Press(left);
        Assert.Equal(1, Lines("[sound] BlockedAudio 0.50"));
        Assert.Equal(2, Lines("[haptic] LeftHand 0.20"));
    }

    [Fact]
    public void UnlockingDropsTheNativeContactsAndLockingGivesThemBack()
    {
        Attach();
        var stabSlash = poolee.GetComponent<StabSlash>();
        var points = stabSlash.stabPoints;
        var edges = stabSlash.slashBlades;
        // Three joints are split between the stab points and the slash blades: two on
        // stabPoints[0] and one on slashBlades[1].
        var held = Enumerable.Range(0, 3).Select(_ => new StabSlash.HeldJoint { joint = new GameObject("Stuck").AddComponent<ConfigurableJoint>() }).ToArray();
        points[0].stabJoints = held[..2];
        edges[1].bladeJoints = held[2..];
        Flex();
        Assert.Equal(1, Lines("[sound] UnlockAudio 0.80"));
        Assert.True(stabSlash.stabPoints.Length == 0 && stabSlash.slashBlades.Length == 0);
        Assert.True(points[0].stabJoints.Length == 0 && edges[1].bladeJoints.Length == 0);
        // A destroyed Unity object compares as false, so every held joint must have been destroyed
        // by unlocking.
        Assert.All(held, entry => Assert.False(entry.joint));
        Press(left);
        Assert.Equal(1, Lines("[sound] AlignAudio 0.70"));
        // The loop waits at most 250 × 0.02 s = 5 s for the blade to lock again.
        for (int i = 0; i < 250 && blade.State != BladeState.Rigid; i++) Frames(.02f);
        // Locking puts back the very same arrays that unlocking removed, not copies of them.
        Assert.Same(points, stabSlash.stabPoints);
        Assert.Same(edges, stabSlash.slashBlades);
        Assert.Equal(1, Lines("[sound] LockAudio 0.90"));
        Assert.Equal(1, Lines("[haptic] LeftHand 0.30"));
        Assert.Equal(1, Lines("[haptic] RightHand 0.30"));
    }

    [Fact]
    public void PinsIndicatorAndLeverFollowTheSwitchAndTheTrigger()
    {
        Attach();
        // At half trigger, the expected values are ±0.002 on the pins' z, 75° on the indicator and
        // 7.5° on the lever.
        left.IndexTriggerAxis = .5f;
        Flex();
        Assert.Equal(.002f, poolee.transform.Find("LockingPin_1").localPosition.z, 5);
        Assert.Equal(-.002f, poolee.transform.Find("LockingPin_-1").localPosition.z, 5);
        Assert.Equal(75f, Angle(poolee.transform.Find("LockIndicator")), 1);
        Assert.Equal(7.5f, Angle(poolee.transform.Find("ActivationLever")), 1);
    }

    [Fact]
    public void TheHoldersCollidersIgnoreTheWeaponExceptAFreeHandAgainstTheLinks()
    {
        Attach();
        host.AttachHand(left);
        Frames(.02f);
        var grip = poolee.transform.Find("HandleCollider").GetComponent<Collider>();
        var link = blade.Bodies[0].GetComponent<Collider>();
        // The holding hand ignores both the grip and the links. The free hand ignores only the
        // grip, so it can still push the links.
        Assert.True(Physics.GetIgnoreCollision(left.collider, grip) && Physics.GetIgnoreCollision(left.collider, link) && Physics.GetIgnoreCollision(right.collider, grip));
        Assert.False(Physics.GetIgnoreCollision(right.collider, link));
        var body = new GameObject("Body").AddComponent<BoxCollider>();
        body.transform.SetParent(rig.transform, false);
        // A collider added under the rig is still not ignored after 0.3 s, but is ignored after
        // 0.6 s.
        Frames(.3f);
        Assert.False(Physics.GetIgnoreCollision(body, grip));
        Frames(.3f);
        Assert.True(Physics.GetIgnoreCollision(body, grip));
        host.AttachHand(right, Latch);
        Frames(.02f);
        Assert.True(Physics.GetIgnoreCollision(right.collider, link));
        // The ignore is cleared by hand here to show that pressing the trigger applies it again.
        Physics.IgnoreCollision(left.collider, link, false);
        Press(left);
        Frames(.2f);
        Assert.True(Physics.GetIgnoreCollision(left.collider, link));
        host.DetachHand(left);
        host.DetachHand(right);
        Frames(.02f);
        // Releasing both hands clears the ignores for the hands and for the added body collider
        // alike.
        Assert.False(Physics.GetIgnoreCollision(left.collider, grip) || Physics.GetIgnoreCollision(body, link));
    }

    [Fact]
    public void HidingFreezesTheLinksWithoutCollidersHibernatingOnlyFreezesAndResumingRestores()
    {
        Attach();
        Flex();
        var entity = poolee.GetComponent<MarrowEntity>();
        var link = blade.Bodies[2];
        var collider = link.GetComponent<Collider>();
        var velocity = link.velocity;
        // Hidden means kinematic with colliders off. Hibernating means kinematic only. Resuming
        // restores the vertical velocity saved before.
        entity.IsHidden = true;
        Mod.OnFixedUpdate();
        Assert.True(link.isKinematic && !collider.enabled);
        entity.IsHidden = false;
        entity.IsHibernating = true;
        Mod.OnFixedUpdate();
        Assert.True(link.isKinematic && collider.enabled);
        entity.IsHibernating = false;
        Mod.OnFixedUpdate();
        Assert.False(link.isKinematic);
        Assert.Equal(velocity.y, link.velocity.y, 5);
    }

    [Fact]
    public void AHandleJumpOverTwoAndAHalfMetresCarriesTheLinks()
    {
        Attach(kinematic: false);
        Flex();
        handle.angularVelocity = Vector3.zero;
        Mod.OnFixedUpdate();
        var offsets = blade.Bodies.Select(body => body.position - handle.position).ToArray();
        // At 500 m/s over a 0.02 s step, the handle moves 10 m. Every link must keep its offset
        // from the handle to within 1 mm.
        handle.velocity = new Vector3(500, 0, 0);
        Physics.Simulate(.02f);
        Mod.OnFixedUpdate();
        for (int i = 0; i < 8; i++) Assert.Equal(0f, Vector3.Distance(blade.Bodies[i].position - handle.position, offsets[i]), 3);
    }

    [Fact]
    public void SwingAndHingeSoundsFollowTheTipSpeedAndTheLinkSpin()
    {
        Attach();
        // A 10 rad/s spin of the rigid handle plays a swing sound. Later, a 7 rad/s spin on link 4
        // of the flexible blade plays the hinge sound at 0.20.
        handle.angularVelocity = new Vector3(0, 0, 10);
        Mod.OnFixedUpdate();
        Assert.Equal(1, Lines("[sound] RigidSwingAudio"));
        handle.angularVelocity = Vector3.zero;
        Flex();
        blade.Bodies[4].angularVelocity = new Vector3(7, 0, 0);
        Mod.OnFixedUpdate();
        Assert.Equal(1, Lines("[sound] HingeAudio 0.20"));
    }

    [Fact]
    public void ALinkHitSlicesOncePerCooldown()
    {
        Attach();
        Flex();
        var crate = Target<ObjectDestructible>("Crate");
        Strike(crate, 6);
        // A second hit in the same frame is dropped. After 0.2 s, the same hit counts again.
        Strike(crate, 6);
        Assert.Equal(1, Lines("[attack] ObjectDestructible Crate: Slicing 5.544"));
        Frames(.2f);
        Strike(crate, 6);
        Assert.Equal(2, Lines("[attack] ObjectDestructible Crate: Slicing 5.544"));
    }

    [Fact]
    public void AnotherColliderOfALinkBodyHitsBluntAndBothAreCapped()
    {
        Attach();
        Flex();
        var spike = new GameObject("Spike").AddComponent<BoxCollider>();
        spike.transform.SetParent(blade.Bodies[2].transform, false);
        Strike(Target<ObjectDestructible>("A"), 30);
        // The spike is a second collider on the body of link 2, so its hits are blunt. Speeds of
        // 30 give 65 slicing and 20 blunt, the two caps named by this test.
        Strike(Target<ObjectDestructible>("B"), 6, spike);
        Strike(Target<ObjectDestructible>("C"), 30, spike);
        Assert.Equal(1, Lines("A: Slicing 65"));
        Assert.Equal(1, Lines("B: Blunt 1.584"));
        Assert.Equal(1, Lines("C: Blunt 20"));
    }

    [Fact]
    public void AttacksGoToTheMuscleThenTheDestructibleThenTheHierarchyAndNeverThePlayer()
    {
        Attach();
        Flex();
        var muscle = Target<MuscleCollisionBroadcaster>("Muscle");
        muscle.GetComponent<MuscleCollisionBroadcaster>().puppetMaster = new GameObject("Puppet").AddComponent<PuppetMaster>();
        muscle.gameObject.AddComponent<ObjectDestructible>();
        var part = Target<BoxCollider>("Part");
        part.transform.SetParent(new GameObject("Owner").AddComponent<Receiver>().transform, false);
        // The muscle target also carries an ObjectDestructible, yet only the muscle receives the
        // attack. The part, which has no receiver of its own, passes it to the Receiver on its
        // parent. The player target receives nothing, so exactly two attack lines appear.
        Strike(muscle, 6);
        Strike(part, 6);
        Strike(Target<PlayerDamageReceiver>("Player"), 6);
        Assert.Equal(1, Lines("[attack] MuscleCollisionBroadcaster Muscle: Slicing"));
        Assert.Equal(1, Lines("[attack] Receiver Owner: Slicing"));
        Assert.Equal(2, Lines("[attack]"));
    }

    [Fact]
    public void TheRigidBladeStabsWithItsTipSlicesWithItsEdgesAndOnlyTheDropSoundMarksALanding()
    {
        Attach();
        host.AttachHand(left);
        Frames(.02f);
        Collider Part(string name) => poolee.transform.Find(name).GetComponent<Collider>();
        var up = handle.transform.up;
        // The tip point lies 0.97 along the handle's local y axis. Striking there along up stabs,
        // while the same point struck sideways slices, both for 58.24 at speed 8.
        var tip = handle.transform.TransformPoint(new Vector3(0, .97f, 0));
        Strike(Target<ObjectDestructible>("Edge"), 6, Part("RigidCollider_3"));
        Strike(Target<ObjectDestructible>("Tip"), 8, Part("RigidCollider_7"), up, tip);
        Strike(Target<ObjectDestructible>("Side"), 8, Part("RigidCollider_7"), handle.transform.rotation * Vector3.right, tip);
        Assert.Equal(1, Lines("Edge: Slicing 32.76"));
        Assert.Equal(1, Lines("Tip: Stabbing 58.24"));
        Assert.Equal(1, Lines("Side: Slicing 58.24"));
        // Three hits while held produce a single heavy impact sound.
        Assert.Equal(1, Lines("ImpactHeavyAudio"));
        host.DetachHand(left);
        Frames(.1f);
        // After release, the handle landing is blunt for 6.5 and plays the drop sound at 0.63.
        // Since "Impact" still counts 1, the landing adds no impact sound.
        Strike(Target<ObjectDestructible>("Floor"), 5, Part("HandleCollider"));
        Assert.Equal(1, Lines("Floor: Blunt 6.5"));
        Assert.Equal(1, Lines("[sound] DropAudio 0.63"));
        Assert.Equal(1, Lines("Impact"));
    }

    [Fact]
    public void AHitFailureIsReportedAndTurnsDamageOff()
    {
        Attach();
        Flex();
        var failing = Target<Receiver>("Failing");
        failing.GetComponent<Receiver>().Fail = true;
        Strike(failing, 6);
        Strike(Target<ObjectDestructible>("Crate"), 6);
        // A throw from a receiver is logged once as an error. Afterwards damage is off, so even
        // the crate hit logs no attack.
        Assert.Equal(1, Lines("[Error] PrecisionContact6: System.InvalidOperationException: Receiver failed."));
        Assert.Equal(0, Lines("[attack]"));
    }

    /// <summary>
    /// The snapshot holds each transform's name, parent, local position to four decimals, angle and
    /// renderer state. TensionLink_ transforms are left out. The lines are sorted so that child
    /// order does not affect the comparison.
    /// </summary>
    private string Pose() => string.Join("\n", poolee.GetComponentsInChildren<Transform>(true).Where(t => !t.name.StartsWith("TensionLink_"))
        .Select(t => $"{t.name} {t.parent?.name} {t.localPosition.x:F4} {t.localPosition.y:F4} {t.localPosition.z:F4} {Angle(t):F1} {t.GetComponent<Renderer>()?.enabled}").Order());

    [Fact]
    public void DisposeLeavesTheSpawnableAsItWasBeforeAttach()
    {
        string before = null;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<StabSlash.StabPoint> stabPoints = null;
        // Both the pose and the stab-point array are captured inside Attach, before any frame lets
        // the weapon change the placeholder.
        Attach(before: () => { before = Pose(); stabPoints = poolee.GetComponent<StabSlash>().stabPoints; });
        var root = poolee.transform;
        Flex();
        // The trigger is left fully down and the blade is dropped, so Dispose must also undo a
        // held trigger, an unlocked blade and a landing.
        left.IndexTriggerAxis = 1f;
        host.DetachHand(left);
        host.DetachHand(right);
        Frames(.02f);
        Strike(Target<ObjectDestructible>("Floor"), 6, root.Find("RigidCollider_7").GetComponent<Collider>());
        var weapon = Weapons[poolee.GetInstanceID()];
        weapon.Dispose();
        Assert.Equal(before, Pose());
        Assert.Equal(1f, handle.mass);
        // Dispose returns the original stab-point array and restores the handle mass to 1. It also
        // makes the latch interactable again, clears cull prevention and the relay owner, and
        // removes the hand-grip ignore.
        Assert.Same(stabPoints, poolee.GetComponent<StabSlash>().stabPoints);
        Assert.True(Latch.IsInteractable);
        Assert.False(poolee.GetComponent<MarrowEntity>().DisableOnCullPrevented);
        Assert.Null(root.GetComponent<CollisionRelay>().Owner);
        Assert.False(Physics.GetIgnoreCollision(left.collider, root.Find("HandleCollider").GetComponent<Collider>()));
    }
}
