using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Characteristics;
using Rentetor.ValleLia.Characters;
using Rentetor.ValleLia.LevelBuilding;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.Weapons;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap
{
    /// <summary>
    /// Any unit on the map, of either side. AI-side units carry the EnemySheet they were spawned
    /// from.
    /// </summary>
    public class CharacterInstance : MonoBehaviour
    {
        private Node _node;
        private CharacterView _view;
        private readonly List<Status> _statuses = new List<Status>();

        /// <summary>
        /// The tile the unit stands on, or the simulated one while a SimulateAiNodeScope is open.
        /// </summary>
        public Node CurrentNode
        {
            get => SimulatedNode ?? _node;
            set
            {
                _node = value;
                value?.Map.Moved();
            }
        }

        internal Node SimulatedNode { get; set; }

        public EDirection CurrentDirection { get; set; } = EDirection.Down;
        public EnemySheet EnemySheet { get; set; }
        public CharacterSheet Sheet { get; set; }
        public CharacterView View => _view ??= new CharacterView(this);

        /// <summary>
        /// The characteristic that hp and max hp stand for.
        /// </summary>
        public Characteristic Health { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public bool IsDead => Hp <= 0;

        public int AttackPoints { get; set; }
        public int MaxMovementPoints { get; set; }
        public VehicleInstance Vehicle { get; set; }
        public bool DirectionLocked { get; private set; }

        public List<WeaponInstance> Weapons { get; } = new List<WeaponInstance>();
        public WeaponInstance EquippedWeapon { get; private set; }
        public int WeaponsCount => Weapons.Count;
        public Vector2Int AttackRange => EquippedWeapon?.Sheet.Range ?? default;

        public void LockDirectionForTakeDamage(bool locked) => DirectionLocked = locked;

        public bool CanWalk(PathContext path) => path != null && path.Distance <= MaxMovementPoints;

        public bool CanAttack() => AttackPoints > 0 && EquippedWeapon != null && EquippedWeapon.CanFire();

        public bool IsInVehicle() => Vehicle != null;

        public bool IsEnemy(EnemySheet sheet) => sheet != null && EnemySheet == sheet;

        public bool EquipWeapon(int index)
        {
            if (index < 0 || index >= Weapons.Count) return false;
            EquippedWeapon = Weapons[index];
            return true;
        }

        public void SetWeapon(WeaponInstance weapon) => EquippedWeapon = weapon;

        public void FillWeapons(List<WeaponInstance> toFill, EWeaponInstanceFilter filter) => toFill.AddRange(Weapons);

        /// <summary>
        /// Adds the status, or with add false removes it.
        /// </summary>
        public void AddStatus(CharacterInstance source, Status status, bool add = true)
        {
            if (!add) _statuses.Remove(status);
            else if (!_statuses.Contains(status)) _statuses.Add(status);
        }

        public void AddStatus(Status status, bool withFeedback)
        {
            AddStatus(this, status);
            if (withFeedback) Debug.Log($"[feedback] {name} shows {status?.name}");
        }

        public bool HasStatus(Status status) => _statuses.Contains(status);

        public IEnumerable<Status> Statuses => _statuses;

        /// <summary>
        /// Damage already taken on the given characteristic: max hp less hp for the health one.
        /// </summary>
        public int InflictedDamage(Characteristic characteristic)
        {
            return characteristic != null && characteristic == Health ? MaxHp - Hp : 0;
        }

        /// <summary>
        /// Dead at once; with skipDeathRoutine, the usual death routine is left to the caller.
        /// </summary>
        public void Kill(bool skipDeathRoutine)
        {
            Hp = 0;
            _node?.Map.Moved();
            if (!skipDeathRoutine) Helpers.Coroutines.CoroutineHelper.StartCoroutine(PlayDeath(CurrentDirection, null, ECanRevive.NotRevivable));
        }

        public IEnumerator PlayDeath(EDirection direction, string weapon, ECanRevive canRevive)
        {
            Debug.Log($"[anim] {name} plays death by {weapon} facing {direction} ({canRevive})");
            yield break;
        }
    }

    /// <summary>
    /// The unit's look. Nothing is drawn: each animation logs one line and ends at once.
    /// </summary>
    public class CharacterView
    {
        private readonly CharacterInstance _owner;

        public CharacterView(CharacterInstance owner) => _owner = owner;

        public Renderer Renderer { get; } = new Renderer();

        public IEnumerator PlayAnimRoutine(string anim, EDirection direction)
        {
            Debug.Log($"[anim] {_owner.name} plays {anim} facing {direction}");
            yield break;
        }

        public void PlayLoop(string anim, EDirection direction) => Debug.Log($"[anim] {_owner.name} loops {anim} facing {direction}");
    }

    /// <summary>
    /// One side's units.
    /// </summary>
    public class CharacterParty : ScriptableObject
    {
        public List<CharacterInstance> Instances { get; } = new List<CharacterInstance>();

        public Rentetor.Tools.PoolableList<CharacterInstance> PoolActualPlayerUnitsAlive(out List<CharacterInstance> units)
        {
            Rentetor.Tools.PoolableList<CharacterInstance> pooled = Rentetor.Tools.PoolableList<CharacterInstance>.Pool(out units);
            foreach (CharacterInstance unit in Instances)
            {
                if (!unit.IsDead) units.Add(unit);
            }
            return pooled;
        }

        public void FillNodes(List<Node> toFill)
        {
            foreach (CharacterInstance unit in Instances)
            {
                if (!unit.IsDead) toFill.Add(unit.CurrentNode);
            }
        }
    }

    public class MinerInstance
    {
        public Node CurrentNode { get; set; }
        public int Hp { get; set; }
    }

    /// <summary>
    /// A vehicle stands on its own tile, or under its occupant.
    /// </summary>
    public class VehicleInstance
    {
        private readonly Node _node;

        public VehicleInstance(Node node) => _node = node;

        public CharacterInstance Occupant { get; set; }
        public bool Occupied => Occupant != null;
        public Node CurrentNode => Occupant != null ? Occupant.CurrentNode : _node;
    }

    public class BossModuleInstance
    {
        public Node Node { get; set; }
    }

    public class Status : ScriptableObject
    {
    }

    public enum ECanRevive
    {
        NotRevivable
    }

    public enum ESpecialActionType
    {
        Attack,
        Mindcontrol,
        Hackvehicle
    }

    public class SpecialActionProxy
    {
        public ESpecialActionType Type { get; set; }
    }

    /// <summary>
    /// The special action being set up: who uses it, on what.
    /// </summary>
    public class SAContext
    {
        public TacticMapGraph tacticMap;
        public Node targetNode;
        public SpecialActionProxy selectedSpecialAction;
        public CharacterInstance characterTarget;
        public VehicleInstance vehicleTarget;

        public CharacterInstance User { get; private set; }

        public void SetUser(CharacterInstance user) => User = user;
    }
}

namespace Rentetor.ValleLia.TacticMap.Characters
{
}

namespace Rentetor.ValleLia.TacticMap.SpecialAction
{
}
