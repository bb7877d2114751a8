/*
 * Accumulates, over a stream of recorded entity states, the first and latest active pose, plus
 * per-node measures of how far each node moved and turned from where it was first seen. Observe is
 * called once per frame in order, and inactive states are ignored entirely.
 */
using System;

namespace RepoReplay
{
    // Tracks an entity across recorded frames. First* holds the first active
    // observation; Last* holds the most recent one.
    public sealed class ReplayObservation
    {
        public int FirstFrame = -1, LastFrame, FirstActive = -1;
        public int LastActive;
        public float FirstTime, LastTime;
        public EntityState FirstPose, LastPose;
        public NodeState[] First;
        public float[] Travel, Turn;

        public void Observe(EntityState state, int index, float time)
        {
            if (!state.Active) return;
            if (FirstFrame < 0)
            {
                FirstFrame = index;
                FirstTime = time;
                FirstPose = state;
                // Array sizes come from the first active state. Nodes beyond that count in later
                // states are never tracked.
                First = new NodeState[state.Nodes.Count];
                Travel = new float[First.Length];
                Turn = new float[First.Length];
            }
            LastFrame = index;
            LastTime = time;
            LastPose = state;
            for (int nodeIndex = 0; nodeIndex < state.Nodes.Count && nodeIndex < First.Length; nodeIndex++)
            {
                NodeState node = state.Nodes[nodeIndex];
                if (!node.Active) continue;
                if (First[nodeIndex] == null)
                {
                    First[nodeIndex] = node;
                    continue;
                }
                NodeState first = First[nodeIndex];
                float dx = node.Position.X - first.Position.X;
                float dy = node.Position.Y - first.Position.Y;
                float dz = node.Position.Z - first.Position.Z;
                // Travel is the largest squared distance from the node's first active position: an
                // offset of (3, 4, 0) stores 25.
                Travel[nodeIndex] = Math.Max(
                    Travel[nodeIndex], dx * dx + dy * dy + dz * dz);
                // Turn stops updating once it reaches 0.01, so it works as a threshold flag rather
                // than a true maximum. Taking the absolute dot product treats q and -q as the same
                // orientation, so identical rotations give 0.
                if (Turn[nodeIndex] < 0.01f)
                {
                    Quat r0 = first.Rotation;
                    Quat r1 = node.Rotation;
                    float dot = Math.Abs(
                        r0.X * r1.X + r0.Y * r1.Y + r0.Z * r1.Z + r0.W * r1.W);
                    Turn[nodeIndex] = Math.Max(
                        Turn[nodeIndex], 1f - Math.Min(1f, dot));
                }
            }
        }
    }
}
