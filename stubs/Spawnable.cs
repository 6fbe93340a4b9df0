/*
 * A blank placeholder for the weapon's prefab, which lives in the mod's pallet (art that is not
 * here). It builds in code only what src/ looks up: the pooled root with its Marrow parts and the
 * named children, with no meshes, no clips' sound and no materials.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Pallet;

public static class Spawnable
{
    public const string Barcode = "Chainwright.Chainwright.Spawnable.Chainwright";
    private static readonly string[] Sounds = { "SafetyAudio", "BlockedAudio", "UnlockAudio", "AlignAudio", "LockAudio", "RigidSwingAudio", "ChainSwingAudio", "HingeAudio", "DropAudio", "ImpactLightAudio", "ImpactHeavyAudio" };

    /// <summary>
    /// Builds the weapon inactive and in its pool at the given position; Poolee.OnSpawn takes it
    /// out. The barcode can be swapped to build another spawnable of the same shape.
    /// </summary>
    public static Poolee Build(Vector3 position, string barcode = Barcode)
    {
        var root = new GameObject("Chainwright");
        root.SetActive(false);
        root.transform.position = position;
        var poolee = root.AddComponent<Poolee>();
        poolee.SpawnableCrate = new SpawnableCrate { name = "Chainwright", Barcode = new Barcode(barcode) };
        root.AddComponent<Rigidbody>();
        root.AddComponent<InteractableHost>();
        var entity = root.AddComponent<MarrowEntity>();
        entity.AnchorBody = root.AddComponent<MarrowBody>();
        var stabSlash = root.AddComponent<StabSlash>();
        stabSlash.stabPoints = new Il2CppReferenceArray<StabSlash.StabPoint>(1) { [0] = new() };
        stabSlash.slashBlades = new Il2CppReferenceArray<StabSlash.SlashBlade>(2) { [0] = new(), [1] = new() };
        for (int i = 0; i < 8; i++) Child(root, $"BladeSegment_{i + 1:00}", new Vector3(0, .23f + .1f * i, 0));
        Child(root, "SafetyLatch", new Vector3(0, .1f, .03f));
        Child(root, "SafetyGrip", new Vector3(0, .08f, .03f)).AddComponent<Grip>();
        Child(root, "ActivationLever", new Vector3(0, .05f, .03f));
        Child(root, "LockIndicator", new Vector3(0, .16f, -.02f));
        Child(root, "LockingPin_1", new Vector3(.02f, .17f, 0));
        Child(root, "LockingPin_-1", new Vector3(-.02f, .17f, 0));
        Child(root, "TensionLinks", Vector3.zero).AddComponent<Renderer>().enabled = false;
        for (int i = 0; i < 8; i++) Child(root, "TensionLink_" + i, Vector3.zero);
        Child(root, "HandleCollider", Vector3.zero).AddComponent<BoxCollider>().size = new Vector3(.045f, .25f, .045f);
        foreach (var sound in Sounds) Child(root, sound, Vector3.zero).AddComponent<AudioSource>().clip = new AudioClip { name = sound };
        return poolee;
    }

    private static GameObject Child(GameObject root, string name, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        child.transform.localPosition = position;
        return child;
    }
}
