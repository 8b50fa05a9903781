using System;
using System.Collections.Generic;
using Rentetor.Tools;
using Rentetor.ValleLia.Pathfinding;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap
{
    /// <summary>
    /// Finds shortest walks on the map.
    /// </summary>
    public class PathFactory : ScriptableObject
    {
        /// <summary>
        /// Breadth-first shortest walk from the agent's tile to target, untrimmed; null when target
        /// cannot be reached. Not cached.
        /// </summary>
        public PathContext CreatePath(TacticMapGraph tacticMap, CharacterInstance agent, Node target)
        {
            Node start = agent.CurrentNode;
            if (target == null || start == null) return null;
            Dictionary<Node, Node> parents = new Dictionary<Node, Node>();
            tacticMap.Reach(start, int.MaxValue, parents);
            if (!parents.ContainsKey(target)) return null;

            PathContext path = StaticPooler<PathContext>.Get();
            path.Setup(tacticMap, agent);
            for (Node node = target; node != null; node = parents[node])
            {
                path.path.Nodes.Insert(0, node);
            }
            return path;
        }
    }

    /// <summary>
    /// A walk for one agent. Pooled.
    /// </summary>
    public class PathContext : IPoolable, IDisposable
    {
        public Pathfinding.Path path = new Pathfinding.Path();

        private CharacterInstance _agent;

        public TacticMapGraph Graph { get; private set; }

        /// <summary>
        /// Steps walked; 0 means no move.
        /// </summary>
        public int Distance => Math.Max(path.Nodes.Count - 1, 0);
        public int Cost => Distance;
        public Node Target => path.Nodes.Count > 0 ? path.Nodes[path.Nodes.Count - 1] : null;

        /// <summary>
        /// The facing taken once the walk is over; None keeps the walking facing.
        /// </summary>
        public EDirection FinalDirection { get; private set; }

        internal void Setup(TacticMapGraph graph, CharacterInstance agent)
        {
            Graph = graph;
            _agent = agent;
        }

        /// <summary>
        /// Cuts the walk to the agent's movement this turn.
        /// </summary>
        public void Trim()
        {
            int keep = _agent.MaxMovementPoints + 1;
            if (path.Nodes.Count > keep) path.Nodes.RemoveRange(keep, path.Nodes.Count - keep);
        }

        public void SetFinalDirection(EDirection direction) => FinalDirection = direction;

        public void Prepare()
        {
        }

        public void ResetElement()
        {
            path.Nodes.Clear();
            Graph = null;
            _agent = null;
            FinalDirection = EDirection.None;
        }

        public void Dispose() => StaticPooler.Free(this);
    }
}

namespace Rentetor.ValleLia.TacticMap.Path
{
}
