/*
 * Watches spawn, grab and despawn hooks for the one barcode and queues add or remove events by
 * instance id. OnUpdate applies those events and runs a one-time scene scan after each scene load.
 * It retries each pending object every 0.2 seconds until it is ready and gets a Weapon, or drops
 * it after 5 seconds. Each frame, Tick drives every live Weapon's Update and FixedUpdate, and
 * OnLateUpdate calls its LateUpdate. A physics failure removes a weapon, and an update failure
 * pauses only its controls. Report logs at most 20 distinct errors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(Chainwright.Mod), "Chainwright", "1.0.0", "Chainwright developers")]

namespace Chainwright;

/// Chainwright spawns natively and attaches from bounded Marrow entity callbacks.
public sealed class Mod : MelonMod
{
    public const string Barcode = "Chainwright.Chainwright.Spawnable.Chainwright";
    public const string Revision = "PrecisionContact6";

    /// <summary>
    /// Keyed by the Poolee instance id, which is also the key in pending, events and
    /// pausedControls.
    /// </summary>
    private static readonly Dictionary<int, Weapon> weapons = new();
    private static readonly Dictionary<int, Pending> pending = new();
    /// <summary>
    /// Add is true for spawn or grab and false for despawn; At becomes the pending entry's start
    /// time.
    /// </summary>
    private static readonly Queue<(int Id, Poolee Source, bool Add, float At)> events = new();
    /// <summary>
    /// Scratch list shared by OnUpdate and Tick; each clears it before use.
    /// </summary>
    private static readonly List<int> removed = new();
    private static readonly HashSet<int> pausedControls = new();
    private static readonly HashSet<string> reported = new();
    private static Mod instance;
    /// <summary>
    /// Only the first 12 successful attaches are logged.
    /// </summary>
    private static int attachLogs;
    /// <summary>
    /// Infinity means no scan is scheduled.
    /// </summary>
    private static float scanAt = float.PositiveInfinity;

    private sealed class Pending
    {
        public Poolee Source;
        public float Added, NextAttempt;
        public string Reason = "Entity is not ready.";
    }

    public override void OnInitializeMelon()
    {
        instance = this;
        ClassInjector.RegisterTypeInIl2Cpp<CollisionRelay>();
        // Several hooks feed the same Spawned postfix, and duplicates only overwrite one pending
        // entry.
        HarmonyInstance.Patch(typeof(Poolee).GetMethod("OnSpawn"), postfix: new(typeof(Mod).GetMethod(nameof(Spawned))));
        HarmonyInstance.Patch(typeof(Poolee).GetMethod("OnSpawnEvent"), postfix: new(typeof(Mod).GetMethod(nameof(Spawned))));
        HarmonyInstance.Patch(typeof(MarrowEntity).GetMethod("OnPoolSpawn"), postfix: new(typeof(Mod).GetMethod(nameof(EntitySpawned))));
        HarmonyInstance.Patch(typeof(InteractableHost).GetMethod("AttachHand"), postfix: new(typeof(Mod).GetMethod(nameof(Grabbed))));
        // Runs as a prefix so the weapon is disposed before the native despawn proceeds.
        HarmonyInstance.Patch(typeof(Poolee).GetMethod("OnDespawnEvent"), prefix: new(typeof(Mod).GetMethod(nameof(Despawned))));
        LoggerInstance.Msg($"Chainwright 1.0.0 {Revision} initialized.");
    }

    /// <summary>
    /// Schedules a scan 3 seconds later for objects already present: a load at 10 scans on the
    /// first Update at or after 13.
    /// </summary>
    public override void OnSceneWasInitialized(int buildIndex, string sceneName) => scanAt = Time.unscaledTime + 3f;

    private static bool IsChainwright(Poolee source)
    {
        if (!source) return false;
        var crate = source.SpawnableCrate;
        return crate && crate.Barcode.ToString() == Barcode;
    }

    public static void Spawned(Poolee __instance)
    {
        if (!__instance) return;
        try
        {
            if (!IsChainwright(__instance)) return;
            // Only the id and source are queued; OnUpdate does the real work.
            var id = __instance.GetInstanceID();
            events.Enqueue((id, __instance, true, Time.unscaledTime));
        }
        catch (Exception error) { Report(error); }
    }

    public static void Grabbed(InteractableHost __instance)
    {
        // The Poolee is searched upward, so a grab re-queues the object; OnUpdate ignores it if it
        // is already a weapon.
        if (__instance) Spawned(__instance.GetComponentInParent<Poolee>());
    }

    public static void EntitySpawned(MarrowEntity __instance)
    {
        if (__instance) Spawned(__instance.GetComponent<Poolee>());
    }

    public static void Despawned(Poolee __instance)
    {
        if (!__instance) return;
        try
        {
            if (!IsChainwright(__instance)) return;
            var id = __instance.GetInstanceID();
            events.Enqueue((id, __instance, false, Time.unscaledTime));
            // The weapon is disposed at once; the queued event removes it from the dictionary
            // later.
            if (weapons.TryGetValue(id, out var weapon)) weapon.Dispose();
        }
        catch (Exception error) { Report(error); }
    }

    public override void OnUpdate()
    {
        // Count is read once, so only events queued before this drain are handled now.
        for (int i = events.Count; i-- > 0;)
        {
            var item = events.Dequeue();
            if (item.Add)
            { if (!weapons.ContainsKey(item.Id)) pending[item.Id] = new() { Source = item.Source, Added = item.At }; }
            else { Remove(item.Id); pending.Remove(item.Id); }
        }
        if (Time.unscaledTime >= scanAt)
        {
            // Cleared first, so the scan runs once per scene load.
            scanAt = float.PositiveInfinity;
            try
            {
                foreach (var source in UnityEngine.Object.FindObjectsOfType<Poolee>())
                    if (IsChainwright(source) && source.gameObject.activeInHierarchy)
                    {
                        int id = source.GetInstanceID();
                        if (!weapons.ContainsKey(id) && !pending.ContainsKey(id))
                            pending[id] = new() { Source = source, Added = Time.unscaledTime };
                    }
            }
            catch (Exception error) { Report(error); }
        }
        removed.Clear();
        // Removals go through the removed list because the dictionary cannot change while it is
        // enumerated.
        foreach (var item in pending)
        {
            var work = item.Value;
            var source = work.Source;
            if (!source) { removed.Add(item.Key); continue; }
            float now = Time.unscaledTime;
            // After 5 seconds the entry is dropped, but it is reported only if the object is
            // active and out of the pool.
            if (now - work.Added > 5f)
            {
                if (source.gameObject.activeInHierarchy && !source.IsInPool)
                    Report(new InvalidOperationException("Attach timed out; rigid fallback retained. " + work.Reason));
                removed.Add(item.Key); continue;
            }
            if (now < work.NextAttempt) continue;
            // At most one attempt per 0.2 seconds, about 25 in the window.
            work.NextAttempt = now + .2f;
            try
            {
                if (!IsChainwright(source)) { removed.Add(item.Key); continue; }
                // Ready writes the reason the timeout message will show.
                if (!Ready(source, out work.Reason)) continue;
                weapons[item.Key] = new(source);
                if (attachLogs++ < 12) instance?.LoggerInstance.Msg($"{Revision}: attached blade physics.");
                removed.Add(item.Key);
            }
            catch (Exception error) { work.Reason = error.GetType().Name + ": " + error.Message; }
        }
        foreach (var id in removed) pending.Remove(id);
        // Runs after attaching, so a weapon created this frame gets its first Update now.
        Tick(false);
    }

    public override void OnFixedUpdate() => Tick(true);

    public override void OnLateUpdate()
    {
        // Presentation follows after Marrow has evaluated its own rig/hand state.
        foreach (var weapon in weapons.Values)
            try { if (weapon.IsAlive) weapon.LateUpdate(); }
            catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Each reason is set just before its check, so a false result carries the reason of the first
    /// failed check.
    /// </summary>
    private static bool Ready(Poolee source, out string reason)
    {
        reason = "Object is inactive.";
        if (!source.gameObject.activeInHierarchy) return false;
        var body = source.GetComponent<Rigidbody>();
        var host = source.GetComponent<InteractableHost>();
        var entity = source.GetComponent<MarrowEntity>();
        reason = "Root Rigidbody, InteractableHost or MarrowEntity is missing.";
        if (!body || !host || !entity) return false;
        reason = "Object is still pooled.";
        // A pooled object is only accepted while it is held in a hand.
        if (source.IsInPool && host.HandCount() == 0) return false;
        reason = "Marrow entity has not finished spawning.";
        if (entity.IsDespawned || !entity.AnchorBody) return false;
        reason = "Marrow anchor Rigidbody does not match the handle.";
        // Succeeds only when the entity's anchor resolves to this root Rigidbody.
        return entity.AnchorBody.TryGetRigidbody(out var anchor) && anchor == body;
    }

    private static void Tick(bool physics)
    {
        removed.Clear();
        foreach (var pair in weapons)
        {
            try
            {
                if (!pair.Value.IsAlive) { removed.Add(pair.Key); continue; }
                if (physics) pair.Value.FixedUpdate();
                // Paused controls skip only Update; the Weapon continues simulating.
                else if (!pausedControls.Contains(pair.Key)) pair.Value.Update();
            }
            catch (Exception error)
            {
                // A physics failure drops the weapon after the loop, and the others still advance
                // this step.
                if (physics)
                {
                    // Advance every weapon before release; one stale entity
                    // must not stop remaining fixed updates.
                    Report(new InvalidOperationException("Physics stopped; restoring rigid fallback.", error));
                    removed.Add(pair.Key);
                }
                else if (pausedControls.Add(pair.Key))
                    Report(new InvalidOperationException(
                        "Controls paused; blade physics retained.", error));
            }
        }
        foreach (var id in removed) Remove(id);
    }

    /// <summary>
    /// The pause flag is cleared even when no weapon exists for the id.
    /// </summary>
    private static void Remove(int id)
    {
        pausedControls.Remove(id);
        if (!weapons.Remove(id, out var weapon)) return;
        try { weapon.Dispose(); } catch (Exception error) { Report(error); }
    }

    public static void Report(Exception error)
    {
        // The inner message is part of the key so distinct causes are reported.
        var text = $"{error.GetType().Name}: {error.Message}: {error.InnerException?.Message}";
        // Duplicate keys, and every key after the twentieth, are dropped without logging.
        if (reported.Count >= 20 || !reported.Add(text)) return;
        instance?.LoggerInstance.Error($"{Revision}: {error}");
        if (reported.Count == 20) instance?.LoggerInstance.Warning("Further repeated runtime diagnostics are suppressed.");
    }

    public override void OnDeinitializeMelon()
    {
        foreach (var weapon in weapons.Values)
            try { weapon.Dispose(); } catch (Exception error) { Report(error); }
        // Everything is reset, so a later initialize starts with empty state and fresh report
        // limits.
        weapons.Clear(); pending.Clear(); events.Clear(); pausedControls.Clear(); reported.Clear();
        scanAt = float.PositiveInfinity;
        attachLogs = 0;
        instance = null;
    }
}

/// Forwards Unity collisions to the Weapon that owns this object.
public sealed class CollisionRelay : MonoBehaviour
{
    /// <summary>
    /// Il2Cpp-injected types need this pointer constructor; the type is registered in
    /// OnInitializeMelon.
    /// </summary>
    public CollisionRelay(IntPtr pointer) : base(pointer) { }
    /// <summary>
    /// Weapon is a managed type, so it is kept out of the Il2Cpp signature.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    public Weapon Owner { get; set; }
    public void OnCollisionEnter(Collision collision)
    {
        // If Hit throws, the error is reported and damage is disabled on that weapon.
        try { Owner?.Hit(collision); }
        catch (Exception error) { Mod.Report(error); Owner?.DisableDamage(); }
    }
}
