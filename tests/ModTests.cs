/*
 * The mod as MelonLoader drives it: load, attach, scene scan, attach timeout, despawn, frame
 * driving, error reports and deinitialize.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Xunit;

namespace Chainwright.Tests;

/// <summary>
/// Runs the mod through Host as MelonLoader would, through its lifecycle callbacks and its
/// Harmony-patched Marrow methods, and checks the weapons dictionary and the log lines. Spawns
/// reach the mod through the patched pool and entity methods. They attach on a later frame, once
/// the entity is ready, and are then stepped in fixed update and controlled in update. Failures,
/// despawns and pooling remove entries, and deinitialize clears everything so a second initialize
/// starts fresh.
/// </summary>
public sealed class ModTests : Host
{
    [Fact]
    public void LoadRegistersTheRelayPatchesTheHooksAndLogs()
    {
        Start();
        // The init line is written once per load.
        Assert.Equal(1, Lines("[Chainwright] Chainwright 1.0.0 PrecisionContact6 initialized."));
        // Each of the five hooked methods lists the mod's Harmony id among its patch owners.
        foreach (MethodBase method in new[] { typeof(Poolee).GetMethod("OnSpawn"), typeof(Poolee).GetMethod("OnSpawnEvent"), typeof(Poolee).GetMethod("OnDespawnEvent"), typeof(MarrowEntity).GetMethod("OnPoolSpawn"), typeof(InteractableHost).GetMethod("AttachHand") })
            Assert.Contains(Mod.HarmonyInstance.Id, Harmony.GetPatchInfo(method).Owners);
        // The relay must be a type that can be added as a component.
        Assert.True(new GameObject("Relay").AddComponent<CollisionRelay>());
    }

    [Fact]
    public void SpawnAttachesOnARetryOnceReadyAndOtherBarcodesAreIgnored()
    {
        Start();
        // A poolee with another barcode is never attached.
        Spawn("Other.Barcode");
        var poolee = Spawn();
        var entity = poolee.GetComponent<MarrowEntity>();
        // The entity reports despawned on the first frame and ready after that: nothing is
        // attached .12 s after spawn and one weapon is there by .26 s.
        entity.IsDespawned = true;
        Frames(.02f);
        entity.IsDespawned = false;
        Frames(.1f);
        Assert.Empty(Weapons);
        Frames(.14f);
        Assert.Equal(poolee.GetInstanceID(), Assert.Single(Weapons).Key);
        // Logged once, not once per retry.
        Assert.Equal(1, Lines("PrecisionContact6: attached blade physics."));
    }

    [Fact]
    public void EntitySpawnAndGrabOfAHeldPooledObjectAlsoAttach()
    {
        Start();
        var spawned = Pallet.Spawnable.Build(Vector3.zero);
        // Built outside the spawn path, marked out of the pool and active, then reached through
        // OnPoolSpawn; the second object is reached only through AttachHand.
        spawned.IsInPool = false;
        spawned.gameObject.SetActive(true);
        spawned.GetComponent<MarrowEntity>().OnPoolSpawn();
        var held = Pallet.Spawnable.Build(Vector3.zero);
        held.gameObject.SetActive(true);
        held.GetComponent<InteractableHost>().AttachHand(new GameObject("Hand").AddComponent<Hand>());
        Frames(.02f);
        Assert.Equal(2, Weapons.Count);
    }

    [Fact]
    public void OnlyTheFirstTwelveAttachesAreLogged()
    {
        Start();
        // 13 spawns give 13 weapons but only 12 log lines, because the thirteenth attaches without
        // logging.
        for (int i = 0; i < 13; i++) Spawn();
        Frames(.02f);
        Assert.Equal(13, Weapons.Count);
        Assert.Equal(12, Lines("attached blade physics"));
    }

    [Fact]
    public void SceneScanAttachesActiveObjectsThreeSecondsAfterLoad()
    {
        Start();
        var poolee = Pallet.Spawnable.Build(Vector3.zero);
        poolee.IsInPool = false;
        poolee.gameObject.SetActive(true);
        // Physics is off since only timing matters: nothing is attached 2.9 s after the scene
        // call, and one weapon is by 3.1 s.
        Mod.OnSceneWasInitialized(1, "Scene");
        Frames(2.9f, physics: false);
        Assert.Empty(Weapons);
        Frames(.2f, physics: false);
        Assert.Single(Weapons);
    }

    [Fact]
    public void AttachTimeoutDropsTheObjectAndReportsOnlyAnActiveUnpooledOne()
    {
        Start();
        var active = Spawn();
        var pooled = Spawn();
        // One object stays despawned while active and the other is returned to the pool; after 5.1
        // s only the active one writes a timeout line.
        active.GetComponent<MarrowEntity>().IsDespawned = true;
        pooled.IsInPool = true;
        Frames(5.1f);
        Assert.Equal(1, Lines("Attach timed out; rigid fallback retained. Marrow entity has not finished spawning."));
        Assert.Equal(0, Lines("still pooled"));
        // Readying the entity after the timeout attaches nothing, so the timed-out object is
        // dropped rather than retried.
        active.GetComponent<MarrowEntity>().IsDespawned = false;
        Frames(.5f);
        Assert.Empty(Weapons);
    }

    [Fact]
    public void DespawnDisposesAtOnceAndRemovesOnTheNextUpdate()
    {
        Start();
        var poolee = Spawn();
        Frames(.02f);
        // Despawn disposes the blade at once and removes its link bodies, while the dictionary
        // entry stays until the next OnUpdate.
        poolee.OnDespawnEvent();
        Assert.False(poolee.transform.Find("LinkBody_0"));
        Assert.Single(Weapons);
        Mod.OnUpdate();
        Assert.Empty(Weapons);
    }

    [Fact]
    public void FramesDriveEveryLiveWeaponAndDropADeadOne()
    {
        Start();
        var a = Spawn();
        var b = Spawn();
        Frames(.02f);
        // Safety is released and the switch requested on each weapon; .2 s of frames then brings
        // both to Flexible.
        foreach (var weapon in Weapons.Values) { Blade(weapon).SafetyEngaged = false; Blade(weapon).RequestTransform(); }
        Frames(.2f);
        foreach (var poolee in new[] { a, b })
        {
            Assert.Equal(BladeState.Flexible, Blade(Weapons[poolee.GetInstanceID()]).State);
            // While flexible, the lock indicator stands 75 degrees from rest.
            Assert.Equal(75f, Quaternion.Angle(Quaternion.identity, poolee.transform.Find("LockIndicator").localRotation), 1);
            Assert.True(poolee.transform.Find("TensionLinks").GetComponent<Renderer>().enabled);
        }
        // Returning a to the pool removes it on the next frame and disposes its blade.
        a.IsInPool = true;
        Frames(.02f);
        Assert.Equal(b.GetInstanceID(), Assert.Single(Weapons).Key);
        Assert.False(a.transform.Find("LinkBody_0"));
    }

    /// <summary>
    /// Used as a Harmony prefix that throws on every call.
    /// </summary>
    private static void Fail() => throw new InvalidOperationException("Update failed.");

    [Fact]
    public void AFixedUpdateFailureRemovesTheWeaponAndAnUpdateFailurePausesOnlyItsControls()
    {
        Start();
        var a = Spawn();
        var b = Spawn();
        Frames(.02f);
        var blade = Blade(Weapons[a.GetInstanceID()]);
        blade.SafetyEngaged = false;
        blade.RequestTransform();
        Frames(.2f);
        // Destroying one link body of a's flexible blade makes its fixed step fail: one line is
        // logged and a is removed while b stays.
        UnityEngine.Object.Destroy(blade.Bodies[3].gameObject);
        Frames(.02f);
        Assert.Equal(1, Lines("Physics stopped; restoring rigid fallback."));
        Assert.Equal(b.GetInstanceID(), Assert.Single(Weapons).Key);

        var harmony = new Harmony("tests");
        // Every Weapon.Update throws for five frames, yet one line is logged and b keeps its
        // blade. After the patch is removed, b still steps to Flexible but its indicator stays at
        // rest, so the paused controls do not resume.
        harmony.Patch(typeof(Weapon).GetMethod("Update"), prefix: new(AccessTools.Method(typeof(ModTests), nameof(Fail))));
        try { Frames(.1f); } finally { harmony.UnpatchAll("tests"); }
        Assert.Equal(1, Lines("Controls paused; blade physics retained."));
        blade = Blade(Weapons[b.GetInstanceID()]);
        blade.SafetyEngaged = false;
        blade.RequestTransform();
        Frames(.2f);
        Assert.Equal(BladeState.Flexible, blade.State);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, b.transform.Find("LockIndicator").localRotation), 1);
    }

    [Fact]
    public void ReportsLogEachDistinctErrorOnceUpToTwentyThenOneWarning()
    {
        Start();
        for (int i = 0; i < 25; i++)
            for (int copy = 0; copy < 2; copy++) Mod.Report(new Exception("Fault.", new Exception(i.ToString())));
        Assert.Equal(20, Lines("[Error] PrecisionContact6: System.Exception: Fault."));
        Assert.Equal(1, Lines("[Warning] Further repeated runtime diagnostics are suppressed."));
    }

    [Fact]
    public void DeinitializeDisposesEveryWeaponAndResetsAllState()
    {
        Start();
        var attached = Spawn();
        Frames(.02f);
        // Leaves a spawn, a scene scan and one reported error pending, so the reinitialize below
        // shows that each was cleared.
        Spawn();
        Mod.OnSceneWasInitialized(1, "Scene");
        Mod.Report(new Exception("Once."));
        Mod.OnDeinitializeMelon();
        Assert.False(attached.transform.Find("LinkBody_0"));
        Assert.Empty(Weapons);
        Mod.OnInitializeMelon();
        // 3.1 s of frames after reinitialize attach nothing, so the pending spawn and scan were
        // dropped; the same error is logged again, so the record of seen errors was reset.
        Frames(3.1f, physics: false);
        Assert.Empty(Weapons);
        Mod.Report(new Exception("Once."));
        Assert.Equal(2, Lines("Once."));
    }
}
