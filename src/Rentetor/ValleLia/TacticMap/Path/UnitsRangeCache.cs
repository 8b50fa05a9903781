/*
 * Caches, for each unit, the tiles it can walk to this turn and the tiles its equipped weapon can
 * reach from any of them. It also answers which reachable tiles would let an attack's area cover a
 * given tile. UnitsRangeCache hands out one UnitRange per unit. It rebuilds that range when the
 * unit's tile, its weapon or the map's Revision has changed since the range was built, and
 * Revision goes up on each move or death. UnitRange does all its work in its constructor, using
 * the map's walking reach and the weapon sheet's range and area.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Tools;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.Weapons;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap.Path
{
    /// <summary>
    /// One unit's range this turn, from one tile with one weapon.
    /// </summary>
    public class UnitRange
    {
        public List<Node> moveNodes = new List<Node>();
        public List<Node> attackNodes = new List<Node>();
        public Dictionary<Node, bool> computedValidPaths = new Dictionary<Node, bool>();

        internal Node origin;
        internal WeaponInstance weapon;
        internal int revision;

        /// <summary>
        /// The agent must stand on a tile, since the map is read through it. Every reachable tile,
        /// the agent's own included, is marked as having a valid path.
        /// </summary>
        internal UnitRange(CharacterInstance agent)
        {
            origin = agent.CurrentNode;
            weapon = agent.EquippedWeapon;
            revision = origin.Map.Revision;
            origin.Map.FillNodesInRange(agent, moveNodes);
            foreach (Node node in moveNodes)
            {
                computedValidPaths[node] = true;
            }
            // Without a weapon, attackNodes stays empty. Otherwise a tile counts as attackable
            // when it is in weapon range of at least one reachable tile.
            if (weapon == null) return;
            foreach (Node node in origin.Map.Nodes)
            {
                if (moveNodes.Exists(m => InWeaponRange(m, node))) attackNodes.Add(node);
            }
        }

        /// <summary>
        /// The reachable tiles from which some attack's area covers target.
        /// </summary>
        public void FillOriginsAttackTargetInAoe(Node target, List<Node> toFill)
        {
            if (weapon == null || target == null) return;
            foreach (Node move in moveNodes)
            {
                foreach (Vector2Int offset in weapon.Sheet.Area.offsets)
                {
                    // This inverts the area: FillAoeNodes covers pivot plus offset, so the pivot
                    // that puts target under this offset is target minus offset. With target (5,3)
                    // and offset (1,0), the pivot is (4,3).
                    Node pivot = target.Map.GetNode(target.x - offset.x, target.y - offset.y);
                    if (pivot != null && InWeaponRange(move, pivot))
                    {
                        toFill.Add(move);
                        // One fitting pivot is enough, so each reachable tile is added at most
                        // once.
                        break;
                    }
                }
            }
        }

        public PoolableList<Node> PoolOriginsAttackTargetInAoe(Node target, out List<Node> origins)
        {
            PoolableList<Node> pooled = PoolableList<Node>.Pool(out origins);
            FillOriginsAttackTargetInAoe(target, origins);
            return pooled;
        }

        private bool InWeaponRange(Node from, Node pivot) => weapon.Sheet.Range.IsInRange(from.Distance(pivot));
    }

    /// <summary>
    /// Keeps each unit's range; a range is computed when the unit has none for its current tile
    /// and weapon since the last move on the map.
    /// </summary>
    public class UnitsRangeCache : ScriptableObject
    {
        private readonly Dictionary<CharacterInstance, UnitRange> _ranges = new Dictionary<CharacterInstance, UnitRange>();

        public bool TryGetRange(CharacterInstance agent, out UnitRange range)
        {
            range = null;
            // Past this check the call always returns true, building a new range now if the cached
            // one is missing or stale.
            if (agent == null || agent.CurrentNode == null) return false;
            if (!_ranges.TryGetValue(agent, out range) || range.origin != agent.CurrentNode || range.weapon != agent.EquippedWeapon
                || range.revision != agent.CurrentNode.Map.Revision)
            {
                _ranges[agent] = range = new UnitRange(agent);
            }
            return true;
        }

        public IEnumerator ComputeCacheAttackOnly(CharacterInstance agent)
        {
            // Rebuilds unconditionally, whether the cached range is stale or not, and finishes in
            // one step.
            _ranges[agent] = new UnitRange(agent);
            yield break;
        }

        public void FillReachableNodes(CharacterInstance agent, List<Node> toFill)
        {
            if (TryGetRange(agent, out UnitRange range)) toFill.AddRange(range.moveNodes);
        }

        public PoolableList<Node> PoolReachableNodes(CharacterInstance agent, out List<Node> nodes)
        {
            PoolableList<Node> pooled = PoolableList<Node>.Pool(out nodes);
            FillReachableNodes(agent, nodes);
            return pooled;
        }
    }
}
