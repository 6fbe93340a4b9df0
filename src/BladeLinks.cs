/*
 * Positions eight tension-link transforms between the blade segments each frame, and separately
 * tracks which weapon/player collider pairs have their collisions ignored. BladeLinks only reads
 * and writes transforms. BladeContacts keys each pair by both instance IDs and sets ignores
 * through the supplied callback during Rebuild. It releases pairs that drop out of the desired
 * set, and all pairs on Clear or Dispose.
 */
using UnityEngine;
namespace Chainwright {
// Visual tension links between blade segments. No gameplay colliders.
public sealed class BladeLinks {
readonly Transform owner;
readonly Transform[] links=new Transform[BladePhysics.Count];
readonly Transform[] segments;
readonly Renderer renderer;
public BladeLinks(Transform root,Transform[] visuals){owner=root;segments=visuals;Transform group=root.Find("TensionLinks");if(group)renderer=group.GetComponent<Renderer>();for(int i=0;i<links.Length;i++)links[i]=root.Find("TensionLink_"+i);}
/// <summary>
/// Link i spans from the top of segment i-1 (or a fixed point on the owner for link 0) to the
/// bottom of segment i. A near-zero span falls back to the owner's rotation, because FromToRotation
/// has no direction to use. The Y scale is the span divided by 0.04, so a 0.08 span gives a scale
/// of 2.
/// </summary>
public void Update(bool active){if(!renderer)return;renderer.enabled=active;if(!active)return;for(int i=0;i<links.Length;i++){if(!links[i]||!segments[i])continue;Vector3 a=i==0?owner.TransformPoint(new Vector3(0,.174f,0)):segments[i-1].TransformPoint(new Vector3(0,.044f,0));Vector3 b=segments[i].TransformPoint(new Vector3(0,-.044f,0));Vector3 d=b-a;links[i].SetPositionAndRotation((a+b)*.5f,d.sqrMagnitude>1e-8f?Quaternion.FromToRotation(Vector3.up,d):owner.rotation);links[i].localScale=new Vector3(1,d.magnitude/.04f,1);}}}

// Owns the ignored collisions between player and weapon colliders.
public sealed class BladeContacts:System.IDisposable{
readonly System.Collections.Generic.Dictionary<ulong,Pair> owned=new();
readonly System.Collections.Generic.HashSet<ulong> desired=new();
readonly System.Collections.Generic.List<ulong> removed=new();
readonly Collider[] rigidShapes,flexibleShapes;
readonly System.Action<Collider,Collider,bool> manageIgnore;
bool disposed;

readonly struct Pair{public readonly Collider Weapon,Player;public Pair(Collider weapon,Collider player){Weapon=weapon;Player=player;}}

public BladeContacts(Collider[] rigidShapes,Collider[] flexibleShapes,System.Action<Collider,Collider,bool> manageIgnore){
this.rigidShapes=rigidShapes??throw new System.ArgumentNullException(nameof(rigidShapes));
this.flexibleShapes=flexibleShapes??throw new System.ArgumentNullException(nameof(flexibleShapes));
this.manageIgnore=manageIgnore??throw new System.ArgumentNullException(nameof(manageIgnore));
}

// Destination-set rebuild. Added pairs are acquired first; stale pairs are
// released after the new set is complete.
public void Rebuild(System.Collections.Generic.IReadOnlyList<Collider> playerShapes,System.Collections.Generic.ISet<int> freeHandIds){
// Add refills desired on every call, and anything owned but not added again is released below.
if(disposed)return;if(playerShapes==null)throw new System.ArgumentNullException(nameof(playerShapes));if(freeHandIds==null)throw new System.ArgumentNullException(nameof(freeHandIds));desired.Clear();
foreach(Collider player in playerShapes){
if(!player||player.isTrigger)continue;
foreach(Collider weapon in rigidShapes)Add(weapon,player);
if(!freeHandIds.Contains(player.GetInstanceID()))foreach(Collider weapon in flexibleShapes)Add(weapon,player);
}
removed.Clear();
// Keys are gathered first because owned cannot be modified while it is being enumerated.
foreach(var kv in owned)if(!desired.Contains(kv.Key))removed.Add(kv.Key);
foreach(ulong key in removed){Release(owned[key]);owned.Remove(key);}
}

void Add(Collider weapon,Collider player){
// The weapon ID fills the high 32 bits and the player ID the low 32. The uint cast stops a
// negative player ID from sign-extending over the weapon half, so IDs 3 and -2 give
// 0x00000003FFFFFFFE.
if(!weapon||weapon==player)return;ulong key=((ulong)(uint)weapon.GetInstanceID()<<32)|(uint)player.GetInstanceID();desired.Add(key);
if(owned.ContainsKey(key))return;manageIgnore(weapon,player,true);owned.Add(key,new Pair(weapon,player));
}
void Release(Pair pair){if(pair.Weapon&&pair.Player)manageIgnore(pair.Weapon,pair.Player,false);}

// Re-asserts only the weapon/player pairs owned by this object.
public void Refresh(){if(disposed)return;foreach(var pair in owned.Values)if(pair.Weapon&&pair.Player)Physics.IgnoreCollision(pair.Weapon,pair.Player,true);}
public void Clear(){foreach(var pair in owned.Values)Release(pair);owned.Clear();desired.Clear();removed.Clear();}
/// <summary>
/// Clear leaves the object usable, while Dispose also makes later Rebuild and Refresh calls return
/// early.
/// </summary>
public void Dispose(){if(disposed)return;Clear();disposed=true;}
}
}
