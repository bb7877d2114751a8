/*
 * Checks ReplayTransformSampler against a two-node fixture: a scaled and rotated root with one
 * child, sampled under entity ID 7. It throws InvalidOperationException on the first unmet
 * expectation. The steps run in a fixed order: exact first poses, reuse of one snapshot while
 * nothing moves, and copy-on-change that leaves older frames intact. Then come child deactivation,
 * child destruction, root deactivation and an ID change. Each step depends on the state left by
 * the one before, and the finally block destroys whatever fixture objects remain.
 */
using System;
using UnityEngine;

namespace RepoReplay {
internal static class TransformSamplerSelfTest {
 internal static void Assert() {
  var fixture=new GameObject("RepoReplay.SamplerFixture");var child=new GameObject("Tracked child");
  try{
   fixture.transform.position=new Vector3(8,2,4);fixture.transform.rotation=Quaternion.Euler(0,20,0);fixture.transform.localScale=new Vector3(2,2,2);
   child.transform.SetParent(fixture.transform,false);child.transform.localPosition=new Vector3(.25f,.5f,1);child.transform.localScale=new Vector3(3,3,3);
   var sampler=new ReplayTransformSampler(new[]{fixture.transform,child.transform},Array.Empty<Animator>(),fixture.transform);
   // Flags are cleared here so a later check can tell whether sampling itself alters them; the
   // test expects the sampler to leave hasChanged untouched.
   fixture.transform.hasChanged=false;child.transform.hasChanged=false;
   var first=sampler.Sample(7);
   // The root is expected in world space: x of 8 is its world position and 2 its lossy scale.
   Require(first.Nodes[0].Position.X==8 && first.Nodes[0].Scale.X==2,"Root must use world position/lossy scale");
   // The child is expected in its parent's local space, .25 and 3, not the world values the 2x
   // rotated root would give.
   Require(first.Nodes[1].Position.X==.25f && first.Nodes[1].Scale.X==3,"Child must use local pose/scale");
   for(int i=0;i<100;i++) Require(ReferenceEquals(first,sampler.Sample(7)),"Static entity snapshot was allocated again");
   // The first sample allocates two node states; each of the 100 repeat samples reuses both,
   // giving 100 × 2 = 200 reuses.
   Require(sampler.AllocatedNodeStates==2 && sampler.ReusedNodeStates==200,"Unchanged node allocation/reuse counters differ");
   Require(!fixture.transform.hasChanged && !child.transform.hasChanged,"Sampler changed source hasChanged flags");
   // Moving only the child must give a new snapshot and list, while node 0, still unchanged, stays
   // shared with the earlier frame.
   child.transform.localPosition=new Vector3(.75f,.5f,1);var changed=sampler.Sample(7);
   Require(!ReferenceEquals(first,changed) && !ReferenceEquals(first.Nodes,changed.Nodes),"Changed snapshot did not copy its list");
   Require(ReferenceEquals(first.Nodes[0],changed.Nodes[0]) && !ReferenceEquals(first.Nodes[1],changed.Nodes[1]),"Changed node sharing is incorrect");
   Require(first.Nodes[1].Position.X==.25f && changed.Nodes[1].Position.X==.75f,"A previous frame was mutated");
   Require(child.transform.hasChanged,"Sampler reset the source change flag");
   Require(ReferenceEquals(changed,sampler.Sample(7)),"Changed pose did not stabilize to a reusable snapshot");
   child.SetActive(false);var inactive=sampler.Sample(7);
   Require(!inactive.Nodes[1].Active && changed.Nodes[1].Active,"Activity change mutated a prior frame");
   // child is set to null after the immediate destroy so the finally block does not destroy it a
   // second time.
   UnityEngine.Object.DestroyImmediate(child);child=null;var destroyed=sampler.Sample(7);
   // A destroyed node is expected to be inactive with an identity pose: zero position, rotation w
   // of 1 and unit scale.
   Require(!destroyed.Nodes[1].Active && destroyed.Nodes[1].Position.X==0 && destroyed.Nodes[1].Rotation.W==1 && destroyed.Nodes[1].Scale.X==1,"Destroyed node was reactivated or malformed");
   Require(ReferenceEquals(destroyed,sampler.Sample(7)),"Destroyed node did not stabilize");
   fixture.SetActive(false);var parentInactive=sampler.Sample(7);
   Require(!parentInactive.Active && destroyed.Active,"Root activity changed a previous frame");
   // A new ID is expected to give a new snapshot object that still shares the node list, since no
   // pose changed.
   var renamedId=sampler.Sample(8);Require(renamedId.Id==8 && parentInactive.Id==7 && ReferenceEquals(renamedId.Nodes,parentInactive.Nodes),"Changing entity ID modified old identity");
   UnityEngine.Debug.Log("REPO Replay transform sampler PASS: immutable snapshots, exact poses, destroyed nodes and static allocation reuse");
  } finally { if(child!=null)UnityEngine.Object.DestroyImmediate(child);UnityEngine.Object.DestroyImmediate(fixture); }
 }
 /// <summary>
 /// Throws on the first false condition, so later checks only run once every earlier one has
 /// passed.
 /// </summary>
 static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
}
}
