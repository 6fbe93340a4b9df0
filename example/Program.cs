/*
 * Plays the host's part for one run of the mod on the stand-ins: loads Chainwright.dll, finds the
 * mod through its MelonInfo and starts it as MelonLoader would, spawns the placeholder weapon
 * through its pool, and runs frames in Unity's order (fixed step, physics, update, late update).
 * A rig's two hands take the weapon, release the safety, unlock the blade, strike a target with a
 * link and lock it again; then the weapon is despawned and the mod deinitialized. The stand-in
 * solves no hand joints, so the handle is held still as a kinematic body.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Chainwright;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Chainwright.dll"));
var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
Console.WriteLine($"[host] loaded {info.Name} {info.Version}");
mod.OnInitializeMelon();
mod.OnSceneWasInitialized(0, "Example");

var poolee = Pallet.Spawnable.Build(new Vector3(0, 1, 0));
var weaponHost = poolee.GetComponent<InteractableHost>();
poolee.GetComponent<Rigidbody>().isKinematic = true;
Console.WriteLine("[host] spawn");
poolee.OnSpawn();

var rig = new GameObject("Rig").AddComponent<RigManager>();
rig.physicsRig = rig.gameObject.AddComponent<PhysicsRig>();
Hand MakeHand(string name, float x)
{
    var hand = new GameObject(name).AddComponent<Hand>();
    hand.transform.SetParent(rig.transform, false);
    hand.transform.position = new Vector3(x, 1, 0);
    hand.collider = hand.gameObject.AddComponent<BoxCollider>();
    hand.Controller = hand.gameObject.AddComponent<BaseController>();
    hand.manager = rig;
    return hand;
}
var left = rig.physicsRig.leftHand = MakeHand("LeftHand", -.1f);
var right = rig.physicsRig.rightHand = MakeHand("RightHand", .1f);
left.otherHand = right; right.otherHand = left;

var target = new GameObject("Target");
target.transform.position = new Vector3(2, 1, 0);
var targetCollider = target.AddComponent<BoxCollider>();
target.AddComponent<ObjectDestructible>();

var weapons = (IDictionary)typeof(Mod).GetField("weapons", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
var bladeField = typeof(Weapon).GetField("blade", BindingFlags.NonPublic | BindingFlags.Instance);
string state = "none";
bool safety = true;
void Frames(float seconds)
{
    for (float t = 0; t < seconds; t += Time.fixedDeltaTime)
    {
        Time.time += Time.fixedDeltaTime; Time.unscaledTime += Time.fixedDeltaTime;
        mod.OnFixedUpdate();
        Physics.Simulate(Time.fixedDeltaTime);
        mod.OnUpdate();
        mod.OnLateUpdate();
        left.IndexButtonDown = false;
        string now = "none";
        bool safe = safety;
        foreach (Weapon weapon in weapons.Values) { var blade = (BladePhysics)bladeField.GetValue(weapon); now = blade.State.ToString(); safe = blade.SafetyEngaged; }
        if (now != state) Console.WriteLine($"[blade] {state} -> {now}");
        if (safe != safety) Console.WriteLine($"[blade] safety {(safe ? "on" : "off")}");
        state = now; safety = safe;
    }
}

Frames(.1f);
Console.WriteLine("[host] left hand takes the grip, right hand the safety latch");
weaponHost.AttachHand(left);
Frames(.1f);
weaponHost.AttachHand(right, poolee.transform.Find("SafetyGrip").GetComponent<Grip>());
Frames(.1f);
Console.WriteLine("[host] trigger");
left.IndexButtonDown = true;
Frames(.5f);

var link = poolee.transform.Find("LinkBody_7");
Console.WriteLine("[host] link 7 strikes the target at 6 m/s");
link.GetComponent<CollisionRelay>().OnCollisionEnter(new Collision(targetCollider, new Vector3(6, 0, 0),
    new ContactPoint(link.GetComponent<BoxCollider>(), link.position, -Vector3.right)));
Frames(.5f);

Console.WriteLine("[host] trigger");
left.IndexButtonDown = true;
Frames(4f);

Console.WriteLine("[host] hands let go; despawn");
weaponHost.DetachHand(left);
weaponHost.DetachHand(right);
poolee.OnDespawnEvent();
Frames(.1f);
Console.WriteLine($"[host] weapons live: {weapons.Count}");
mod.OnDeinitializeMelon();
mod.HarmonyInstance.UnpatchAll(mod.HarmonyInstance.Id);
Console.WriteLine("[host] deinitialized");
