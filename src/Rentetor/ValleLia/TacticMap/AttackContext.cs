using System;
using System.Collections.Generic;
using Rentetor.Tools;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.Weapons;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap
{
    /// <summary>
    /// Builds attacks of the agent's equipped weapon.
    /// </summary>
    public class AttackFactory : ScriptableObject
    {
        /// <summary>
        /// Null when the pivot is missing. A pivot out of the weapon's range from origin still
        /// gives an attack, with its range, that covers nothing and cannot be validated.
        /// </summary>
        public AttackContext CreateAttack(TacticMapGraph tacticMap, CharacterInstance agent, Node origin, Node pivot)
        {
            if (pivot == null) return null;
            AttackContext attack = StaticPooler<AttackContext>.Get();
            attack.TryReset(tacticMap, agent, origin, pivot);
            return attack;
        }

        /// <summary>
        /// Reuses a range already computed from origin.
        /// </summary>
        public AttackContext CreateAttack(AttackRangeContext range, TacticMapGraph tacticMap, CharacterInstance agent, Node origin, Node pivot)
        {
            AttackContext attack = StaticPooler<AttackContext>.Get();
            attack.Reset(tacticMap, agent, origin, pivot, range.Nodes);
            return attack;
        }
    }

    /// <summary>
    /// One planned attack: where it is fired from, where it lands, the tiles it may aim at, the
    /// tiles it covers and what stands on them. Pooled; Dispose empties it and hands it back once.
    /// </summary>
    public class AttackContext : IPoolable, IDisposable
    {
        private bool _disposed;

        public Node Origin { get; private set; }
        public Node Pivot { get; private set; }
        public EDirection Direction { get; private set; }
        public WeaponInstance Weapon { get; private set; }
        public bool IsDummy { get; private set; }
        public bool InRange { get; private set; }
        public AttackAoeContext AoeContext { get; } = new AttackAoeContext();
        public AttackRangeContext RangeContext { get; } = new AttackRangeContext();
        public TargetsContext TargetsContext { get; } = new TargetsContext();

        public bool IsTarget(CharacterInstance character) => TargetsContext.HasTarget(character);

        /// <summary>
        /// The pivot is in range and the weapon can fire.
        /// </summary>
        public bool CanValidate() => !_disposed && InRange && Weapon != null && Weapon.CanFire();

        public void FillNodesInRange(List<Node> toFill) => toFill.AddRange(RangeContext.Nodes);

        /// <summary>
        /// Sets the attack up again; false when the pivot is out of the weapon's range, and then
        /// the attack covers nothing.
        /// </summary>
        public bool TryReset(TacticMapGraph tacticMap, CharacterInstance agent, Node origin, Node pivot)
        {
            List<Node> range = new List<Node>();
            WeaponSheet sheet = agent?.EquippedWeapon?.Sheet;
            if (sheet != null && origin != null)
            {
                foreach (Node node in tacticMap.Nodes)
                {
                    if (sheet.Range.IsInRange(origin.Distance(node))) range.Add(node);
                }
            }
            Reset(tacticMap, agent, origin, pivot, range);
            return InRange;
        }

        internal void Reset(TacticMapGraph tacticMap, CharacterInstance agent, Node origin, Node pivot, List<Node> range)
        {
            Empty();
            _disposed = false;
            Weapon = agent?.EquippedWeapon;
            Origin = origin;
            Pivot = pivot;
            Direction = origin == null || pivot == null || origin == pivot ? agent?.CurrentDirection ?? EDirection.None : origin.DirectionToNotAligned(pivot);
            RangeContext.Reset(origin, range);
            InRange = pivot != null && range.Contains(pivot);
            if (!InRange) return;
            tacticMap.FillAoeNodes(Weapon.Sheet.Area, pivot, Direction, AoeContext.Nodes);
            TargetsContext.Fill(tacticMap, agent, AoeContext.Nodes, Weapon.Sheet.Damage);
        }

        public void SetIsDummy(bool isDummy) => IsDummy = isDummy;

        public void Prepare() => _disposed = false;

        public void ResetElement() => Empty();

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            StaticPooler.Free(this);
        }

        private void Empty()
        {
            Origin = null;
            Pivot = null;
            Weapon = null;
            IsDummy = false;
            InRange = false;
            Direction = EDirection.None;
            AoeContext.Nodes.Clear();
            RangeContext.Reset(null, null);
            TargetsContext.Clear();
        }
    }

    /// <summary>
    /// What an attack's area hits, one target per thing: units (with the vehicle they sit in),
    /// miners, and vehicles nobody sits in.
    /// </summary>
    public class TargetsContext
    {
        public enum ETargetFilter
        {
            Any,
            OnlyUnits
        }

        private readonly List<Target> _targets = new List<Target>();

        public bool HasTarget(CharacterInstance character, ETargetFilter filter = ETargetFilter.Any)
        {
            return character != null && _targets.Exists(t => t.Character == character && Matches(t, filter));
        }

        public int GetTargetsCount(ETargetFilter filter) => _targets.FindAll(t => Matches(t, filter)).Count;

        public TargetList GetPoolableTargetList(ETargetFilter filter = ETargetFilter.Any)
        {
            TargetList list = StaticPooler<TargetList>.Get();
            list.Targets.AddRange(_targets.FindAll(t => Matches(t, filter)));
            return list;
        }

        internal void Fill(TacticMapGraph tacticMap, CharacterInstance agent, List<Node> area, int damage)
        {
            foreach (Node node in area)
            {
                VehicleInstance vehicle = null;
                if (tacticMap.TryFindCharacterOnNode(node, out CharacterInstance character))
                {
                    _targets.Add(new Target(node, damage, character == agent ? ETargetType.SelfMindControl : ETargetType.Unit, character, character.Vehicle));
                }
                if (tacticMap.TryFindMiner(node, out _))
                {
                    _targets.Add(new Target(node, damage, ETargetType.Miner, null, null));
                }
                if (tacticMap.TryFindVehicleOnNode(node, ref vehicle) && !vehicle.Occupied)
                {
                    _targets.Add(new Target(node, damage, ETargetType.Vehicle, null, vehicle));
                }
            }
        }

        internal void Clear() => _targets.Clear();

        private static bool Matches(Target target, ETargetFilter filter)
        {
            return filter == ETargetFilter.Any || target.TargetType != ETargetType.Miner;
        }
    }
}

namespace Rentetor.ValleLia.TacticMap.Attack.TargetsContext
{
}
