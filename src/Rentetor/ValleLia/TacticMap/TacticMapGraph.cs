using System;
using System.Collections.Generic;
using Rentetor.Tools;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.TacticMap.Props;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap
{
    /// <summary>
    /// The current map: a rectangle of tiles and everything standing on it. Lookups scan what the
    /// map holds, so a moved or simulated unit is found where it now is; dead units are off the
    /// map.
    /// </summary>
    public class TacticMapGraph
    {
        private readonly Node[,] _nodes;

        public TacticMapGraph(int width, int height)
        {
            Width = width;
            Height = height;
            _nodes = new Node[width, height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    _nodes[x, y] = new Node(this, x, y);
                    Nodes.Add(_nodes[x, y]);
                }
            }
        }

        public int Width { get; }
        public int Height { get; }
        public List<Node> Nodes { get; } = new List<Node>();
        public List<CharacterInstance> Characters { get; } = new List<CharacterInstance>();
        public List<MinerInstance> Miners { get; } = new List<MinerInstance>();
        public List<VehicleInstance> Vehicles { get; } = new List<VehicleInstance>();
        public List<BossModuleInstance> Bosses { get; } = new List<BossModuleInstance>();
        public List<PropInstance> Props { get; } = new List<PropInstance>();

        /// <summary>
        /// Counts the moves and deaths on the map, so a range computed before one is known stale.
        /// </summary>
        internal int Revision { get; private set; }

        internal void Moved() => Revision++;

        public Node GetNode(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height ? _nodes[x, y] : null;

        #region Walking

        public PathContext ComputePath(CharacterInstance agent, Node target, PathFactory pathFactory)
        {
            return pathFactory.CreatePath(this, agent, target);
        }

        /// <summary>
        /// The equipped weapon's attack from the agent's tile at pivot.
        /// </summary>
        public AttackContext ComputeAttack(CharacterInstance agent, Node pivot, AttackFactory attackFactory)
        {
            return attackFactory.CreateAttack(this, agent, agent.CurrentNode, pivot);
        }

        /// <summary>
        /// The tiles the agent can walk to this turn, its own tile first.
        /// </summary>
        public void FillNodesInRange(CharacterInstance agent, List<Node> toFill)
        {
            toFill.AddRange(Reach(agent.CurrentNode, agent.MaxMovementPoints, new Dictionary<Node, Node>()));
        }

        /// <summary>
        /// The tiles from range.x to range.y tiles away from the agent; with freeOnly, only those
        /// nobody stands on.
        /// </summary>
        public void FillNodesInRange(CharacterInstance agent, Vector2Int range, bool freeOnly, List<Node> toFill)
        {
            foreach (Node node in Nodes)
            {
                if (range.IsInRange(node.Distance(agent.CurrentNode)) && (!freeOnly || !IsOccupied(node)))
                {
                    toFill.Add(node);
                }
            }
        }

        /// <summary>
        /// Breadth-first walk from start, at most maxSteps steps; parents receives the tile each
        /// reached tile was entered from. A step goes to a neighbour that is not blocked and
        /// differs in altitude by at most one.
        /// </summary>
        internal List<Node> Reach(Node start, int maxSteps, Dictionary<Node, Node> parents)
        {
            List<Node> reached = new List<Node> { start };
            Dictionary<Node, int> steps = new Dictionary<Node, int> { [start] = 0 };
            parents[start] = null;
            List<Node> neighbours = new List<Node>(4);
            for (int i = 0; i < reached.Count; i++)
            {
                Node node = reached[i];
                if (steps[node] >= maxSteps) continue;
                neighbours.Clear();
                FillNeighbours(node, neighbours);
                foreach (Node next in neighbours)
                {
                    if (parents.ContainsKey(next) || next.Blocked || Math.Abs(next.Altitude - node.Altitude) > 1) continue;
                    parents[next] = node;
                    steps[next] = steps[node] + 1;
                    reached.Add(next);
                }
            }
            return reached;
        }

        #endregion

        #region Geometry

        private static readonly EDirection[] NeighbourOrder = { EDirection.Up, EDirection.Right, EDirection.Down, EDirection.Left };

        public void FillNeighbours(Node node, List<Node> toFill)
        {
            foreach (EDirection direction in NeighbourOrder)
            {
                Node neighbour = Neighbour(node, direction);
                if (neighbour != null) toFill.Add(neighbour);
            }
        }

        public Node Neighbour(Node node, EDirection direction)
        {
            if (node == null) return null;
            return direction switch
            {
                EDirection.Up => GetNode(node.x, node.y + 1),
                EDirection.Right => GetNode(node.x + 1, node.y),
                EDirection.Down => GetNode(node.x, node.y - 1),
                EDirection.Left => GetNode(node.x - 1, node.y),
                _ => null
            };
        }

        public void FillAndSort(Predicate<Node> predicate, Comparison<Node> comparison, List<Node> toFill)
        {
            foreach (Node node in Nodes)
            {
                if (predicate == null || predicate(node)) toFill.Add(node);
            }
            if (comparison != null) toFill.Sort(comparison);
        }

        /// <summary>
        /// The pivot plus each offset of the pattern, where it lies on the map.
        /// </summary>
        public void FillAoeNodes(AoEPatron patron, Node pivot, EDirection direction, List<Node> toFill)
        {
            if (pivot == null) return;
            foreach (Vector2Int offset in patron.offsets)
            {
                Node node = GetNode(pivot.x + offset.x, pivot.y + offset.y);
                if (node != null && !toFill.Contains(node)) toFill.Add(node);
            }
        }

        public Node Barycentre(Node a, Node b) => GetNode((a.x + b.x) / 2, (a.y + b.y) / 2);

        #endregion

        #region Lookups

        public bool TryFindCharacterOnNode(Node node, out CharacterInstance character)
        {
            character = node == null ? null : Characters.Find(c => !c.IsDead && c.CurrentNode == node);
            return character != null;
        }

        /// <summary>
        /// An AI-side unit, spawned from an enemy sheet.
        /// </summary>
        public bool TryFindEnemyOnNode(Node node, out CharacterInstance enemy)
        {
            if (TryFindCharacterOnNode(node, out enemy) && enemy.EnemySheet != null) return true;
            enemy = null;
            return false;
        }

        public bool TryFindVehicleOnNode(Node node, ref VehicleInstance vehicle)
        {
            VehicleInstance found = node == null ? null : Vehicles.Find(v => v.CurrentNode == node);
            if (found == null) return false;
            vehicle = found;
            return true;
        }

        public bool TryFindMiner(Node node, out MinerInstance miner)
        {
            miner = node == null ? null : Miners.Find(m => m.Hp > 0 && m.CurrentNode == node);
            return miner != null;
        }

        public bool TryFindBossModuleOnNode(Node node, out BossModuleInstance module)
        {
            module = node == null ? null : Bosses.Find(b => b.Node == node);
            return module != null;
        }

        public bool TryFindPropModule<T>(Node node, out T module)
        {
            module = default;
            if (node == null) return false;
            foreach (PropInstance prop in Props)
            {
                if (prop.Node != node) continue;
                foreach (object candidate in prop.Modules)
                {
                    if (candidate is T found)
                    {
                        module = found;
                        return true;
                    }
                }
            }
            return false;
        }

        public bool HasPropModule<T>(Node node) => TryFindPropModule(node, out T _);

        public bool TryGetUnitOrMinerHp(Node node, out int hp)
        {
            hp = 0;
            if (TryFindCharacterOnNode(node, out CharacterInstance character)) hp = character.Hp;
            else if (TryFindMiner(node, out MinerInstance miner)) hp = miner.Hp;
            else return false;
            return true;
        }

        /// <summary>
        /// Hp of whatever entity stands on the node; units and miners are the entities with hp.
        /// </summary>
        public bool TryGetEntityHp(Node node, out int hp) => TryGetUnitOrMinerHp(node, out hp);

        public void FillUnitsWithStatus(Status status, List<CharacterInstance> toFill)
        {
            foreach (CharacterInstance character in Characters)
            {
                if (!character.IsDead && character.HasStatus(status)) toFill.Add(character);
            }
        }

        public void FillMinersAlive(List<MinerInstance> toFill)
        {
            foreach (MinerInstance miner in Miners)
            {
                if (miner.Hp > 0) toFill.Add(miner);
            }
        }

        public bool HasBoss() => Bosses.Count > 0;

        /// <summary>
        /// A unit, miner, vehicle or boss stands on the node.
        /// </summary>
        internal bool IsOccupied(Node node)
        {
            VehicleInstance vehicle = null;
            return TryFindCharacterOnNode(node, out _) || TryFindMiner(node, out _) || TryFindVehicleOnNode(node, ref vehicle)
                   || TryFindBossModuleOnNode(node, out _);
        }

        /// <summary>
        /// An obstacle or tower prop, or anything standing on the node.
        /// </summary>
        internal bool IsBlocked(Node node)
        {
            return HasPropModule<Obstacle>(node) || HasPropModule<Tower>(node) || IsOccupied(node);
        }

        #endregion
    }
}
