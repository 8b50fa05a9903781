using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.Tools;
using Rentetor.ValleLia.Characters;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.Weapons;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap.Attack
{
    /// <summary>
    /// An area pattern: offsets from the pivot.
    /// </summary>
    [Serializable]
    public class AoEPatron
    {
        public List<Vector2Int> offsets = new List<Vector2Int>();
    }

    public class AttackAoeContext
    {
        public List<Node> Nodes { get; } = new List<Node>();
        public bool Contains(Node node) => Nodes.Contains(node);
    }

    /// <summary>
    /// The tiles an attack may aim at from its origin.
    /// </summary>
    public class AttackRangeContext
    {
        private Node _origin;

        public List<Node> Nodes { get; } = new List<Node>();

        /// <summary>
        /// The tiles of the range that lie in the given facing from the origin.
        /// </summary>
        public void FillNodes(List<Node> toFill, EDirection direction)
        {
            foreach (Node node in Nodes)
            {
                if (node != null && _origin.DirectionToNotAligned(node) == direction) toFill.Add(node);
            }
        }

        internal void Reset(Node origin, List<Node> nodes)
        {
            _origin = origin;
            if (nodes == Nodes) return;
            Nodes.Clear();
            if (nodes != null) Nodes.AddRange(nodes);
        }
    }

    public enum ETargetType
    {
        Unit,
        Miner,
        Vehicle,
        SelfMindControl
    }

    public class Target
    {
        private readonly Node _node;
        private readonly VehicleInstance _vehicle;

        public Target(Node node, int damage, ETargetType type, CharacterInstance character, VehicleInstance vehicle)
        {
            _node = node;
            Damage = damage;
            TargetType = type;
            Character = character;
            _vehicle = vehicle;
        }

        public ETargetType TargetType { get; }
        public int Damage { get; }
        public CharacterInstance Character { get; }

        public Node GetNode() => _node;

        /// <summary>
        /// The vehicle hit: the target itself, or the one the unit sits in.
        /// </summary>
        public bool TryGetVehicleTarget(out VehicleInstance vehicle)
        {
            vehicle = _vehicle;
            return vehicle != null;
        }
    }

    public class TargetList : IPoolable, IDisposable, IEnumerable<Target>
    {
        internal List<Target> Targets { get; } = new List<Target>();

        public IEnumerator<Target> GetEnumerator() => Targets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Prepare() => Targets.Clear();
        public void ResetElement() => Targets.Clear();
        public void Dispose() => StaticPooler.Free(this);
    }

    /// <summary>
    /// A hit that lands later: on fixed tiles, or on whatever tile its locked target then stands on.
    /// </summary>
    public class DelayedHit
    {
        public Node pivot;
        public EDirection direction;
        public List<Node> nodes = new List<Node>();

        public CharacterInstance Agent { get; private set; }
        public CharacterInstance Target { get; private set; }
        public Node Origin { get; private set; }
        public WeaponInstance Weapon { get; private set; }

        public static DelayedHit Pool(CharacterInstance agent, CharacterInstance target)
        {
            DelayedHit hit = Pool(agent, null, null, EDirection.None, null, null);
            hit.Target = target;
            return hit;
        }

        /// <summary>
        /// Copies the area tiles, since the attack they come from is disposed next.
        /// </summary>
        public static DelayedHit Pool(CharacterInstance agent, Node origin, Node pivot, EDirection direction, List<Node> nodes, WeaponInstance weapon)
        {
            DelayedHit hit = StaticPooler<DelayedHit>.Get();
            hit.Agent = agent;
            hit.Target = null;
            hit.Origin = origin;
            hit.pivot = pivot;
            hit.direction = direction;
            hit.Weapon = weapon;
            hit.nodes.Clear();
            if (nodes != null) hit.nodes.AddRange(nodes);
            return hit;
        }
    }

    /// <summary>
    /// The delayed hits already queued, shared by every sheet.
    /// </summary>
    public class DelayedHitsListValue : ScriptableObject
    {
        public List<DelayedHit> Hits { get; } = new List<DelayedHit>();

        public bool HasHitsOnNode(Node node) => Hits.Exists(h => h.pivot == node);

        public bool HasHitsOnNodeFrom(Node node, CharacterSheet sheet)
        {
            return Hits.Exists(h => h.Agent != null && h.Agent.Sheet == sheet && h.nodes.Contains(node));
        }
    }
}
