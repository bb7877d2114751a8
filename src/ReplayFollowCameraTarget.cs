/*
 * Picks the transform a replay camera should follow for a tracked entity. Each ReplayFollowSegment
 * checks its own hierarchy every time ActiveAnchor is read. It chooses between a moved death head,
 * the body visuals, the nearest active ancestor of Anchor, or Root. ReplayFollowTarget asks its
 * segments from last to first and takes the first answer that is not null. Nothing is cached, so
 * activation changes in the scene take effect on the next read.
 */
using UnityEngine;

namespace RepoReplay
{
    internal sealed class ReplayFollowSegment
    {
        internal int Id;
        internal float StartTime;
        internal float EndTime;
        internal Vector3 StartPoint;
        internal Vector3 EndPoint;
        internal Transform Root;
        internal Transform Anchor;
        internal Transform BodyVisuals;
        internal Transform DeathHead;
        internal Vector3 DisabledPhysicsPosition;

        /// <summary>
        /// Returns null only when Root is missing or inactive. Every other path yields some
        /// transform, with Root as the last resort.
        /// </summary>
        internal Transform ActiveAnchor
        {
            get
            {
                if (Root == null || !Root.gameObject.activeInHierarchy)
                {
                    return null;
                }

                // While the body visuals are hidden, follow the death head once
                // it has left its disabled physics position.
                if (BodyVisuals != null && !BodyVisuals.gameObject.activeInHierarchy &&
                    DeathHead != null && DeathHead.gameObject.activeInHierarchy &&
                    (DeathHead.position - DisabledPhysicsPosition).sqrMagnitude > 0.0001f)
                {
                    // The 0.0001 squared threshold means the head must be more than 0.01 units
                    // away from DisabledPhysicsPosition before it is followed.
                    return DeathHead;
                }

                if (Anchor != null && !Anchor.gameObject.activeInHierarchy &&
                    BodyVisuals != null && BodyVisuals.gameObject.activeInHierarchy)
                {
                    return BodyVisuals;
                }

                // Walks up from Anchor to the nearest active ancestor. It stops once Root has been
                // checked, so the search never leaves the segment's own hierarchy. A null Anchor
                // skips the loop.
                for (var anchor = Anchor; anchor != null; anchor = anchor.parent)
                {
                    if (anchor.gameObject.activeInHierarchy)
                    {
                        return anchor;
                    }

                    if (anchor == Root)
                    {
                        break;
                    }
                }
                return Anchor != null && Anchor.gameObject.activeInHierarchy
                    ? Anchor : Root;
            }
        }
    }

    // A logical follow target made of time segments; the latest segment with
    // an active anchor wins.
    internal sealed class ReplayFollowTarget
    {
        internal int Id;
        internal string Name, Key, Resource;
        internal EntityKind Kind;
        internal readonly System.Collections.Generic.List<ReplayFollowSegment> Segments =
            new System.Collections.Generic.List<ReplayFollowSegment>();

        internal Transform Anchor
        {
            get
            {
                // Later segments in the list take priority. An earlier segment is used only when
                // every later one has no active anchor, for example because its Root is inactive.
                for (var index = Segments.Count - 1; index >= 0; index--)
                {
                    var anchor = Segments[index].ActiveAnchor;
                    if (anchor != null)
                    {
                        return anchor;
                    }
                }
                return null;
            }
        }

        internal bool Available { get { return Anchor != null; } }
    }
}
