/*
 * The blade's own jobs on the stand-in engine: unlock, lock, blocked, cancel, tension links and
 * rigid colliders, through BladePhysics, BladeLinks and BladeContacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace Chainwright.Tests;

public sealed class BladeTests : Host
{
    /// <summary>
    /// Returns the spawned rigidbody with the segments found by name, BladeSegment_01 through
    /// BladeSegment_08, in that order; passing false leaves the handle non-kinematic so it can
    /// carry velocity.
    /// </summary>
    private static (Rigidbody Handle, Transform[] Segments) Handle(bool kinematic = true)
    {
        var root = Spawn(kinematic: kinematic).transform;
        return (root.GetComponent<Rigidbody>(), Enumerable.Range(1, 8).Select(i => root.Find($"BladeSegment_{i:00}")).ToArray());
    }

    private static BladePhysics Flexible(Rigidbody handle, Transform[] segments) => Flexible(new BladePhysics(handle, segments));

    /// <summary>
    /// Pins the unlock timing: the blade is still Unlocking after .1 s and Flexible by .17 s, so
    /// any unlock duration outside that window fails every test built on this helper.
    /// </summary>
    private static BladePhysics Flexible(BladePhysics blade)
    {
        blade.RequestTransform();
        blade.Step(.1f);
        Assert.Equal(BladeState.Unlocking, blade.State);
        blade.Step(.07f);
        Assert.Equal(BladeState.Flexible, blade.State);
        return blade;
    }

    /// <summary>
    /// Flexible for half a second, so the links, held by no joint here, have fallen away.
    /// </summary>
    private static BladePhysics Fallen(Rigidbody handle, Transform[] segments)
    {
        var blade = Flexible(handle, segments);
        // 25 steps of .02 s make the half second; Physics.Simulate runs after each Step so the
        // freed links move between steps.
        for (int i = 0; i < 25; i++) { blade.Step(.02f); Physics.Simulate(.02f); }
        return blade;
    }

    private static void RunUntil(BladePhysics blade, BladeState state)
    {
        // Caps the wait at 500 steps, ten simulated seconds, so a state that is never reached
        // fails the assert instead of looping forever.
        for (int i = 0; i < 500 && blade.State != state; i++) { blade.Step(.02f); Physics.Simulate(.02f); }
        Assert.Equal(state, blade.State);
    }

    private static Collider Wall(Vector3 position)
    {
        // A 2 cm cube; callers place it on one link's rest-pose point relative to the handle.
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = position;
        wall.size = new Vector3(.02f, .02f, .02f);
        return wall;
    }

    [Fact]
    public void SafetyRefusesTheSwitchUntilReleased()
    {
        var (handle, segments) = Handle();
        // The object initializer engages the safety before any request is made.
        var blade = new BladePhysics(handle, segments) { SafetyEngaged = true };
        Assert.False(blade.RequestTransform());
        blade.SafetyEngaged = false;
        Assert.True(blade.RequestTransform());
        Assert.Equal(BladeState.Unlocking, blade.State);
        // A second request while the switch is under way is refused, not restarted.
        Assert.False(blade.RequestTransform());
    }

    [Fact]
    public void UnlockReleasesTheLinksWithTheBladesVelocityField()
    {
        var (handle, segments) = Handle(kinematic: false);
        var blade = new BladePhysics(handle, segments);
        // The handle moves and spins before the unlock; center is its rigid center of mass, the
        // pivot of the velocity field v + ω × (r − center).
        Vector3 velocity = new(1, 0, 0), spin = new(0, 0, 2), center = handle.worldCenterOfMass;
        handle.velocity = velocity;
        handle.angularVelocity = spin;
        Flexible(blade);
        // The flexible mass .92 is the handle alone; against the rigid mass 1.8 from the lock
        // test, the eight links carry .88, which is .11 each.
        Assert.Equal(.92f, handle.mass, 5);
        // The handle's center of mass shifts once the links leave it, so its new velocity must
        // match the field at the new center rather than keep the old value.
        Assert.Equal(0f, (handle.velocity - velocity - Vector3.Cross(spin, handle.worldCenterOfMass - center)).magnitude, 4);
        foreach (var i in Enumerable.Range(0, 8))
        {
            var link = handle.transform.Find("LinkBody_" + i).GetComponent<Rigidbody>();
            Assert.False(link.isKinematic);
            Assert.True(link.GetComponent<BoxCollider>().enabled);
            Assert.False(handle.transform.Find("RigidCollider_" + i).GetComponent<BoxCollider>().enabled);
            // Each link starts at its rest pose, BladePhysics.Rest(i) rotated and moved by the
            // handle.
            Assert.Equal(0f, Vector3.Distance(link.position, handle.position + handle.rotation * BladePhysics.Rest(i)), 4);
            Assert.Equal(0f, (link.velocity - velocity - Vector3.Cross(spin, link.worldCenterOfMass - center)).magnitude, 4);
        }
    }

    [Fact]
    public void TheGapOpensTowardsItsFlexibleWidth()
    {
        var (handle, segments) = Handle();
        var blade = Flexible(handle, segments);
        blade.Step(.1f);
        // After .1 s of flexible stepping the gap is .006; a further second brings it to exactly
        // FlexibleGap, so it is clamped there rather than overshooting.
        Assert.Equal(.006f, blade.Gap, 5);
        for (int i = 0; i < 10; i++) blade.Step(.1f);
        Assert.Equal(BladePhysics.FlexibleGap, blade.Gap);
    }

    [Fact]
    public void LockAlignsTheLinksAndFoldsTheirMomentumIntoTheHandle()
    {
        var (handle, segments) = Handle();
        var blade = Fallen(handle, segments);
        var states = new List<BladeState>();
        blade.Changed += states.Add;
        Assert.True(blade.RequestTransform());
        RunUntil(blade, BladeState.Locking);
        Assert.False(blade.RequestTransform());
        // Every link gets .1 m/s along x and no spin just before the lock completes, so the
        // handle's speed afterwards shows how that momentum was folded in.
        foreach (var body in blade.Bodies) { body.velocity = new Vector3(.1f, 0, 0); body.angularVelocity = Vector3.zero; }
        blade.Step(.12f);
        // Changed fires once for each transition, in order: Aligning, Locking, Rigid.
        Assert.Equal(new[] { BladeState.Aligning, BladeState.Locking, BladeState.Rigid }, states);
        Assert.Equal(1.8f, handle.mass, 5);
        // Worked number: eight links of .11 at .1 m/s carry .088 of momentum, and dividing by the
        // rigid mass 1.8 gives about .0489 m/s.
        Assert.Equal(8 * .11f * .1f / 1.8f, handle.velocity.x, 5);
        // Once rigid, the links are kinematic with their colliders off, and the rigid collider for
        // each segment takes over; index 3 is checked here.
        Assert.All(blade.Bodies, body => Assert.True(body.isKinematic && !body.GetComponent<BoxCollider>().enabled));
        Assert.True(handle.transform.Find("RigidCollider_3").GetComponent<BoxCollider>().enabled);
    }

    [Fact]
    public void AColliderAcrossARestPoseBlocksAligningAndLockingUntilFlexibleAgain()
    {
        var (handle, segments) = Handle();
        var blade = Flexible(handle, segments);
        // Sits on link 3's rest point, so aligning toward that pose is obstructed.
        var wall = Wall(handle.position + BladePhysics.Rest(3));
        blade.RequestTransform();
        // The first .02 s step already finds the obstruction and enters Blocked, and requests are
        // refused while blocked.
        blade.Step(.02f);
        Assert.Equal(BladeState.Blocked, blade.State);
        Assert.False(blade.RequestTransform());
        // Blocked still holds after .46 s of stepping in all and gives way to Flexible by .48 s,
        // which pins the hold between the two.
        blade.Step(.44f);
        Assert.Equal(BladeState.Blocked, blade.State);
        blade.Step(.02f);
        Assert.Equal(BladeState.Flexible, blade.State);

        // The wall is switched off so the blade can reach Locking, then switched back on to show
        // the obstruction check also runs during Locking.
        wall.enabled = false;
        blade.RequestTransform();
        RunUntil(blade, BladeState.Locking);
        wall.enabled = true;
        blade.Step(.02f);
        Assert.Equal(BladeState.Blocked, blade.State);
    }

    [Fact]
    public void ObstructionSkipsTriggersIgnoredLayersAndIgnoredPairs()
    {
        var (handle, segments) = Handle();
        var blade = Flexible(handle, segments);
        var wall = Wall(handle.position + BladePhysics.Rest(5));
        // Each setting below is undone before the next, so each assert shows one exemption on its
        // own.
        Assert.True(blade.IsObstructed());
        wall.isTrigger = true;
        Assert.False(blade.IsObstructed());
        wall.isTrigger = false;
        wall.gameObject.layer = 9;
        Physics.IgnoreLayerCollision(0, 9);
        Assert.False(blade.IsObstructed());
        wall.gameObject.layer = 0;
        // A pair ignore with link 5's own collider, the link whose rest point the wall sits on, is
        // enough to clear the obstruction.
        Physics.IgnoreCollision(blade.Bodies[5].GetComponent<Collider>(), wall);
        Assert.False(blade.IsObstructed());
    }

    [Fact]
    public void ARequestWhileAligningCancelsOnlyAfterThreeTenthsOfASecond()
    {
        var (handle, segments) = Handle();
        var blade = Fallen(handle, segments);
        blade.RequestTransform();
        // A request after .2 s of aligning is refused and leaves the state alone; at .3 s the same
        // request is accepted and returns the blade straight to Flexible.
        blade.Step(.2f);
        Assert.False(blade.RequestTransform());
        Assert.Equal(BladeState.Aligning, blade.State);
        blade.Step(.1f);
        Assert.True(blade.RequestTransform());
        Assert.Equal(BladeState.Flexible, blade.State);
    }

    [Fact]
    public void TensionLinksSpanTheSegmentsAndHideWhenInactive()
    {
        var (handle, segments) = Handle();
        var root = handle.transform;
        // Segment 3 is raised 5 cm, so link 3 spans a gap that is longer than at rest.
        segments[3].position += new Vector3(0, .05f, 0);
        var links = new BladeLinks(root, segments);
        links.Update(true);
        // Link 3 runs from the top of segment 2, .044 above its center, to the bottom of segment
        // 3, .044 below its center.
        Vector3 a = segments[2].TransformPoint(new Vector3(0, .044f, 0)), b = segments[3].TransformPoint(new Vector3(0, -.044f, 0));
        var link = root.Find("TensionLink_3");
        Assert.Equal(0f, Vector3.Distance((a + b) * .5f, link.position), 5);
        // The y scale is the span divided by .04, the link length at unit scale as this test pins
        // it.
        Assert.Equal(Vector3.Distance(a, b) / .04f, link.localScale.y, 4);
        // Link 0 starts on the handle, .174 above the root, instead of at a previous segment.
        Assert.Equal(0f, Vector3.Distance(root.Find("TensionLink_0").position, (root.TransformPoint(new Vector3(0, .174f, 0)) + segments[0].TransformPoint(new Vector3(0, -.044f, 0))) * .5f), 5);
        Assert.True(root.Find("TensionLinks").GetComponent<Renderer>().enabled);
        links.Update(false);
        Assert.False(root.Find("TensionLinks").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void ABladeBuiltAfterCreateRigidCollidersUsesTheCapsules()
    {
        var (handle, segments) = Handle();
        // Capsules made before the blade are used in place of RigidCollider_ objects: none of
        // those is created, the capsules are off while flexible, and Dispose turns them back on.
        var capsules = BladePhysics.CreateRigidColliders(handle.transform, 0);
        var blade = Flexible(handle, segments);
        Assert.False(handle.transform.Find("RigidCollider_0"));
        Assert.All(capsules, capsule => Assert.False(capsule.enabled));
        blade.Dispose();
        Assert.All(capsules, capsule => Assert.True(capsule.enabled));
    }

    [Fact]
    public void DisposeRestoresTheHandleAndDestroysWhatItMade()
    {
        var (handle, segments) = Handle();
        // Non-default mass and drag show that Dispose restores the handle's own earlier values,
        // not fixed defaults.
        handle.mass = 3f;
        handle.drag = .5f;
        var blade = Flexible(handle, segments);
        Assert.True(handle.transform.Find("RigidCollider_0"));
        blade.Dispose();
        // After Dispose the blade refuses every request.
        Assert.False(blade.RequestTransform());
        Assert.Equal(3f, handle.mass);
        Assert.Equal(.5f, handle.drag);
        Assert.False(handle.transform.Find("RigidCollider_0") || handle.transform.Find("LinkBody_0"));
        // Each segment is parented to the handle again and set back to its rest height.
        for (int i = 0; i < 8; i++) Assert.True(segments[i].parent == handle.transform && segments[i].localPosition.y == BladePhysics.Rest(i).y);
    }

    [Fact]
    public void ContactsReleaseStalePairsAndLeaveFreeHandsAbleToHitTheLinks()
    {
        Collider Shape(string name) => new GameObject(name).AddComponent<BoxCollider>();
        // rigid and link stand for the blade's two collider groups; body, hand and trigger stand
        // for other colliders.
        Collider rigid = Shape("Rigid"), link = Shape("Link"), body = Shape("Body"), hand = Shape("Hand"), trigger = Shape("Trigger");
        trigger.isTrigger = true;
        var contacts = new BladeContacts(new[] { rigid }, new[] { link }, MarrowCollisionManager.ManagedIgnore);
        // hand is in the free set: the rigid collider ignores it but the link collider can still
        // hit it, and neither group ignores the trigger.
        contacts.Rebuild(new[] { body, hand, trigger }, new HashSet<int> { hand.GetInstanceID() });
        Assert.True(Physics.GetIgnoreCollision(rigid, body) && Physics.GetIgnoreCollision(link, body) && Physics.GetIgnoreCollision(rigid, hand));
        Assert.False(Physics.GetIgnoreCollision(link, hand) || Physics.GetIgnoreCollision(rigid, trigger));
        // A rebuild releases pairs that are no longer listed, so body is freed; hand is no longer
        // in the free set, so the link ignores it too.
        contacts.Rebuild(new[] { hand }, new HashSet<int>());
        Assert.False(Physics.GetIgnoreCollision(rigid, body) || Physics.GetIgnoreCollision(link, body));
        Assert.True(Physics.GetIgnoreCollision(link, hand));
        // An ignore cleared from outside is put back by Refresh.
        Physics.IgnoreCollision(link, hand, false);
        contacts.Refresh();
        Assert.True(Physics.GetIgnoreCollision(link, hand));
        // Dispose releases every pair, and a Rebuild afterwards ignores nothing.
        contacts.Dispose();
        Assert.False(Physics.GetIgnoreCollision(link, hand) || Physics.GetIgnoreCollision(rigid, hand));
        contacts.Rebuild(new[] { body }, new HashSet<int>());
        Assert.False(Physics.GetIgnoreCollision(rigid, body));
    }
}
