/*
 * Plays the host's part for the tests, as the example does: starts the mod found through its
 * MelonInfo, spawns the placeholder through its pool, runs frames in Unity's order and reads the
 * lines the mod and the stand-ins write. Each test starts from a clean scene and stops the mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Chainwright;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chainwright.Tests;

public abstract class Host : IDisposable
{
    private readonly TextWriter console = Console.Out;
    protected readonly StringWriter Output = new();
    protected Mod Mod;

    protected Host()
    {
        Console.SetOut(Output);
        Time.time = Time.unscaledTime = 100f;
        Time.fixedDeltaTime = .02f;
    }

    protected void Start()
    {
        var info = typeof(Mod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        Mod = (Mod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
    }

    /// <summary>
    /// Each frame: one fixed step (the mod, then physics), then Update and LateUpdate.
    /// </summary>
    protected void Frames(float seconds, bool physics = true)
    {
        for (float t = 0; t < seconds - 1e-4f; t += Time.fixedDeltaTime)
        {
            Time.time += Time.fixedDeltaTime; Time.unscaledTime += Time.fixedDeltaTime;
            Mod?.OnFixedUpdate();
            if (physics) Physics.Simulate(Time.fixedDeltaTime);
            Mod?.OnUpdate();
            Mod?.OnLateUpdate();
        }
    }

    protected static Poolee Spawn(string barcode = Pallet.Spawnable.Barcode, bool kinematic = true)
    {
        var poolee = Pallet.Spawnable.Build(new Vector3(0, 1, 0), barcode);
        poolee.GetComponent<Rigidbody>().isKinematic = kinematic;
        poolee.OnSpawn();
        return poolee;
    }

    protected static Dictionary<int, Weapon> Weapons => (Dictionary<int, Weapon>)typeof(Mod).GetField("weapons", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    protected static BladePhysics Blade(Weapon weapon) => (BladePhysics)typeof(Weapon).GetField("blade", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(weapon);
    protected int Lines(string text) => Output.ToString().Split('\n').Count(line => line.Contains(text));

    public void Dispose()
    {
        if (Mod != null) { Mod.OnDeinitializeMelon(); Mod.HarmonyInstance.UnpatchAll(Mod.HarmonyInstance.Id); }
        foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>()) if (transform.parent == null) UnityEngine.Object.Destroy(transform.gameObject);
        Console.SetOut(console);
    }
}
