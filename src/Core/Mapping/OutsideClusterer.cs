using System;
using System.Collections.Generic;

namespace LCDrone.Core.Mapping
{
    // One outside point: its number, anchored at its first node in the caller's order,
    // and every node that merged into it.
    public sealed class OutsideCluster
    {
        public int Number { get; private set; }

        public Vec3 Anchor { get; private set; }

        // Indices of every node merged here, in the caller's order.
        public IReadOnlyList<int> NodeIndices { get; private set; }

        /// <summary>
        /// Never fails: every cluster is created holding its anchor's index first.
        /// </summary>
        public int AnchorIndex
        {
            get { return NodeIndices[0]; }
        }

        public OutsideCluster(int number, Vec3 anchor, IReadOnlyList<int> nodeIndices)
        {
            Number = number;
            Anchor = anchor;
            NodeIndices = nodeIndices;
        }
    }

    // Merges nodes into outside points. Greedy, in the caller's order: a node joins the
    // first point whose anchor lies within the radius.
    public static class OutsideClusterer
    {
        public static IReadOnlyList<OutsideCluster> Cluster(
            IReadOnlyList<Vec3> nodes,
            float mergeRadius)
        {
            // An empty list gives an empty result.
            if (nodes == null)
            {
                throw new ArgumentNullException("nodes");
            }
            // A zero or negative radius merges only nodes at exactly the same spot.
            float radiusSquared = mergeRadius > 0f ? mergeRadius * mergeRadius : 0f;
            var first = new List<Vec3>();
            var members = new List<List<int>>();
            for (int i = 0; i < nodes.Count; i++)
            {
                int into = -1;
                for (int c = 0; c < first.Count; c++)
                {
                    // Distance is measured to the anchor, not the nearest member. With radius 8,
                    // nodes at 0, 5 and 10 make two points: 5 joins the point anchored at 0, and
                    // 10 starts a new one.
                    if (Vec3.DistanceSquared(first[c], nodes[i]) <= radiusSquared)
                    {
                        into = c;
                        break;
                    }
                }
                if (into < 0)
                {
                    first.Add(nodes[i]);
                    members.Add(new List<int> { i });
                }
                else
                {
                    members[into].Add(i);
                }
            }
            var clusters = new OutsideCluster[first.Count];
            for (int c = 0; c < first.Count; c++)
            {
                int[] indices = members[c].ToArray();
                // Numbers start at 1, in the order points first appear.
                clusters[c] = new OutsideCluster(c + 1, first[c], indices);
            }
            return clusters;
        }
    }
}
