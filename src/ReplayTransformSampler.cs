/*
 * Captures a snapshot of a transform hierarchy and its animators' parameter values on each Sample
 * call, sharing unchanged pieces with the previous snapshot. Node states, the node list, the
 * animator value list and the entity state are each reused by reference when nothing in them
 * changed, so an unchanged frame returns the very same EntityState. The counters report
 * allocations against reuses. Animator parameters are flattened in animator order and compared by
 * position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RepoReplay
{
    internal sealed class ReplayTransformSampler
    {
        /// <summary>
        /// Shared empty list returned whenever no animator values exist or the entity is inactive;
        /// callers must not add to it.
        /// </summary>
        private static readonly List<AnimatorValue> EmptyAnimatorValues = new List<AnimatorValue>(0);
        /// <summary>
        /// Single shared state for a missing node: inactive, at the origin, with identity rotation
        /// and unit scale.
        /// </summary>
        private static readonly NodeState DisabledNode = new NodeState { Active = false, Position = Vec3.Zero, Rotation = Quat.Identity, Scale = Vec3.One };
        private sealed class Parameter
        {
            internal int Hash;
            internal AnimatorControllerParameterType Type;
        }
        /// <summary>
        /// Per-animator cache of readable parameters, rebuilt only when the animator's controller
        /// changes.
        /// </summary>
        private sealed class AnimatorCache
        {
            internal Animator Source;
            internal RuntimeAnimatorController Controller;
            internal string Path;
            internal Parameter[] Parameters = Array.Empty<Parameter>();
            internal bool Initialized;

            /// <summary>
            /// Rebuilds on the first call or when the controller reference differs; a missing
            /// animator or controller leaves an empty parameter set.
            /// </summary>
            internal void Refresh()
            {
                var controller = Source == null ? null : Source.runtimeAnimatorController;
                if (Initialized && controller == Controller) return;
                Initialized = true;
                Controller = controller;
                if (Source == null || controller == null)
                {
                    Parameters = Array.Empty<Parameter>();
                    return;
                }

                var sourceParameters = Source.parameters;
                var output = new List<Parameter>(sourceParameters.Length);
                foreach (var parameter in sourceParameters)
                {
                    // Only float, int and bool parameters are sampled; triggers and any other type
                    // are skipped.
                    if (parameter.type == AnimatorControllerParameterType.Float || parameter.type == AnimatorControllerParameterType.Int ||
                        parameter.type == AnimatorControllerParameterType.Bool)
                        output.Add(new Parameter { Hash = parameter.nameHash, Type = parameter.type });
                }
                Parameters = output.ToArray();
            }
        }
        private readonly Transform[] nodes;
        private readonly Transform root;
        private readonly AnimatorCache[] animators;
        /// <summary>
        /// Last returned snapshot; Sample compares against it and returns it again when nothing
        /// changed.
        /// </summary>
        private EntityState previous;
        internal long AllocatedNodeStates { get; private set; }
        internal long ReusedNodeStates { get; private set; }
        internal long AllocatedEntityStates { get; private set; }
        internal long ReusedEntityStates { get; private set; }

        internal ReplayTransformSampler(Transform[] nodes, Animator[] animators, Transform root)
        {
            if (nodes == null || nodes.Length == 0) throw new ArgumentException("A transform track requires at least its root.", "nodes");
            if (root == null) throw new ArgumentNullException("root");
            this.nodes = (Transform[])nodes.Clone();
            this.root = root;
            this.animators = new AnimatorCache[animators == null ? 0 : animators.Length];
            for (var i = 0; i < this.animators.Length; i++)
            {
                var animator = animators[i];
                // The path is the chain of sibling indices from the root to the animator, empty
                // for a null animator or the root itself.
                this.animators[i] = new AnimatorCache { Source = animator, Path = animator == null ? "" : Path(animator.transform, root) };
            }
        }

        internal EntityState Sample(int id)
        {
            // Entity liveness uses the root's activeInHierarchy, while child nodes record their
            // own activeSelf.
            var alive = root != null && root.gameObject.activeInHierarchy;
            // Reuse each node state unless its visible fields actually changed.
            List<NodeState> changedNodes = null;
            for (var nodeIndex = 0; nodeIndex < nodes.Length; nodeIndex++)
            {
                var node = nodes[nodeIndex];
                var old = previous == null ? null : previous.Nodes[nodeIndex];
                NodeState state;
                if (node == null)
                {
                    // A missing node keeps its previous state only if that already looked
                    // disabled; otherwise it takes the shared disabled state without counting an
                    // allocation.
                    if (Same(old, false, Vector3.zero, Quaternion.identity, Vector3.one))
                    {
                        state = old;
                        ReusedNodeStates++;
                    }
                    else state = DisabledNode;
                }
                else
                {
                    Vector3 position; Quaternion rotation;
                    // The root is sampled in world space, its children in local space.
                    if (nodeIndex == 0) node.GetPositionAndRotation(out position, out rotation);
                    else node.GetLocalPositionAndRotation(out position, out rotation);
                    var scale = nodeIndex == 0 ? node.lossyScale : node.localScale;
                    var nodeAlive = nodeIndex == 0 || node.gameObject.activeSelf;
                    // Comparison is exact float equality, so any tiny movement yields a new state.
                    if (Same(old, nodeAlive, position, rotation, scale))
                    {
                        state = old;
                        ReusedNodeStates++;
                    }
                    else
                    {
                        state = new NodeState {
                            Active = nodeAlive,
                            Position = new Vec3(position.x, position.y, position.z),
                            Rotation = new Quat(rotation.x, rotation.y, rotation.z, rotation.w),
                            Scale = new Vec3(scale.x, scale.y, scale.z)
                        };
                        AllocatedNodeStates++;
                    }
                }

                // At the first node that differs, a fresh list starts with the unchanged earlier
                // states copied from previous; on the first call previous is null, but the copy
                // loop runs zero times because the first node always differs.
                if (changedNodes == null && !ReferenceEquals(state, old))
                {
                    changedNodes = new List<NodeState>(nodes.Length);
                    for (var copy = 0; copy < nodeIndex; copy++) changedNodes.Add(previous.Nodes[copy]);
                }
                if (changedNodes != null) changedNodes.Add(state);
            }
            // With no differing node, previous exists because the first call always builds a list,
            // and its node list is shared as is.
            var nodeStates = changedNodes ?? previous.Nodes;
            // An inactive entity drops its animation values.
            var animatorValues = alive ? SampleAnimators(previous == null ? null : previous.AnimatorValues) : EmptyAnimatorValues;
            // Reusing the whole entity needs the same id, the same liveness and the very same list
            // references, which the sampling above keeps only when nothing changed.
            if (previous != null && previous.Id == id && previous.Active == alive && ReferenceEquals(previous.Nodes, nodeStates) && ReferenceEquals(previous.AnimatorValues, animatorValues))
            {
                ReusedEntityStates++;
                return previous;
            }
            // Any change makes a new entity state that becomes the baseline for the next Sample.
            previous = new EntityState { Id = id, Active = alive, Nodes = nodeStates, AnimatorValues = animatorValues };
            AllocatedEntityStates++;
            return previous;
        }

        /// <summary>
        /// Returns old itself when every value matches in position and content, so the caller's
        /// reference check sees no change.
        /// </summary>
        private List<AnimatorValue> SampleAnimators(List<AnimatorValue> old)
        {
            List<AnimatorValue> changed = null;
            var valueIndex = 0;
            foreach (var cache in animators)
            {
                cache.Refresh();
                // Animators that are missing, lack a controller or are not yet initialized
                // contribute no values, which shifts later values to earlier positions.
                if (cache.Source == null || cache.Controller == null || !cache.Source.isInitialized) continue;
                foreach (var parameter in cache.Parameters)
                {
                    float value;
                    switch (parameter.Type)
                    {
                        case AnimatorControllerParameterType.Float: value = cache.Source.GetFloat(parameter.Hash); break;
                        case AnimatorControllerParameterType.Int: value = cache.Source.GetInteger(parameter.Hash); break;
                        // Bools become 1 or 0, and ints are widened to float.
                        default: value = cache.Source.GetBool(parameter.Hash) ? 1 : 0; break;
                    }
                    var existing = old != null && valueIndex < old.Count ? old[valueIndex] : null;
                    // An entry matches only with the same hash, type, animator path and exact
                    // value at the same position.
                    var same = existing != null && existing.Hash == parameter.Hash && existing.Type == (int)parameter.Type && existing.Path == cache.Path && existing.Value == value;
                    if (!same && changed == null)
                    {
                        changed = new List<AnimatorValue>(Math.Max(valueIndex + 1, old == null ? 0 : old.Count));
                        for (var copy = 0; copy < valueIndex; copy++) changed.Add(old[copy]);
                    }
                    if (changed != null) changed.Add(same ? existing : new AnimatorValue { Path = cache.Path, Hash = parameter.Hash, Type = (int)parameter.Type, Value = value });
                    valueIndex++;
                }
            }
            if (changed != null) return changed;
            if (old != null && old.Count == valueIndex) return old;
            if (valueIndex == 0) return EmptyAnimatorValues;
            // Here old held more values than were sampled, say 5 against 3 with all 3 matching; a
            // truncated copy gives the shortened list a new reference.
            changed = new List<AnimatorValue>(valueIndex);
            for (var copy = 0; copy < valueIndex; copy++) changed.Add(old[copy]);
            return changed;
        }

        private static bool Same(NodeState old, bool active, Vector3 p, Quaternion q, Vector3 s)
        {
            return old != null && old.Active == active && old.Position.X == p.x && old.Position.Y == p.y && old.Position.Z == p.z &&
                old.Rotation.X == q.x && old.Rotation.Y == q.y && old.Rotation.Z == q.z && old.Rotation.W == q.w &&
                old.Scale.X == s.x && old.Scale.Y == s.y && old.Scale.Z == s.z;
        }

        /// <summary>
        /// Builds a path of sibling indices joined by '/', outermost first: a node at child 2 of
        /// child 0 of the root gives "0/2".
        /// </summary>
        private static string Path(Transform node, Transform root)
        {
            if (node == root) return "";
            var parts = new List<string>();
            // If the node is not under root, the walk continues to the scene top and includes
            // every ancestor.
            for (var cursor = node; cursor != null && cursor != root; cursor = cursor.parent)
                parts.Add(cursor.GetSiblingIndex().ToString(CultureInfo.InvariantCulture));
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}
