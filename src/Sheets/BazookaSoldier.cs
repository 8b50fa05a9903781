/*
 * Plans a turn for a soldier that carries a missile launcher and a handgun. GetPath equips the
 * launcher and stops early when Skip holds. Otherwise it caches the enemy node and walks toward
 * the nearest tile from which the launcher's area reaches that node. If that yields no path and
 * the fallback is enabled, it equips the handgun and plans again. GetAttack reuses the cached
 * node, scores attacks from the current tile and, if none is found, tries the handgun. Hits on
 * occupied vehicles earn twice the bonus of hits on empty ones.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.Weapons;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu( fileName = "BazookaSoldier", menuName = "ValleLia/AI/Sheets/BazookaSoldier" )]
    public partial class BazookaSoldier : BaseAiSheet
    {
        [SerializeField] private bool _inactiveWhenBazookaInCooldown = true;
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private AttackFactory _attackFactory;
        [SerializeField] private WeaponSystem _missileLauncherSystem;
        [SerializeField] private WeaponSystem _handgunSystem;
        [SerializeField] private bool _cooldownOnlyIfAmmoLeft;
        [SerializeField] private bool _handgunFallbackAttack;

        private Node _cachedAttackTarget;

        #region BaseAiSheet

        public override IEnumerator GetPath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            _cachedAttackTarget = null;

            // The launcher is equipped again at the start of every turn, so a handgun chosen as
            // fallback in an earlier turn does not carry over into this plan.
            AiAttackHelper.EquipWeaponOfSystem( agent, _missileLauncherSystem );
            // While Skip holds, no path is set and the cached target stays null.
            if( Skip( agent ) )
                return null;

            AiAttackHelper.EnsureCanFire( agent );

            // Try the best path (missile launcher).
            PathContext path = ComputePath( context );

            // if no path, try handgun and recompute the path
            if( path == null && _handgunFallbackAttack && AiAttackHelper.EquipWeaponOfSystem( agent, _handgunSystem ) )
                path = ComputePath( context );

            // If the fallback equipped the handgun, it stays in hand. GetAttack then scores
            // handgun attacks, and Skip no longer applies because the launcher is not equipped.
            context.path = path;
            return null;
        }

        public override IEnumerator GetAttack( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            if( Skip( agent ) )
                return null;

            AttackContext attack;
            AttackScorer scorer = new AttackScorer( attack => GetAttackScore( context, attack ) );
            if( _cachedAttackTarget == null ) _cachedAttackTarget = GetAttackTargetNode( context );
            // The handgun fallback runs only when TryGetBestAttack reports failure. A reported
            // success that still yields a null attack ends at the null check below.
            if( !AiAttackHelper.TryGetBestAttack( context, _attackFactory, scorer, agent.CurrentNode, out attack, out _ ) && _handgunFallbackAttack )
                attack = FallbackHandgunAttack( context, tacticMap, agent, _cachedAttackTarget );
            if( attack == null )
                return null;

            if( attack.TargetsContext.GetTargetsCount( TargetsContext.ETargetFilter.Any ) == 0 )
            {
                attack.Dispose();
                return null;
            }

            if( context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget( context.provoker, TargetsContext.ETargetFilter.Any ) )
            {
                attack.Dispose();
                return null;
            }

            context.attack = attack;
            return null;
        }

        #endregion // BaseAiSheet

        #region Get Path

        /// <summary>
        /// Finds a walk to a tile from which the equipped weapon's area can reach target. Candidate
        /// origins are sorted by distance from the agent and tried in that order. The first path
        /// that either ends on the current tile or can be walked by the agent is returned. If the
        /// agent has no cached range, the result is null. If no origin qualifies, GetPathToAgent
        /// toward the target is used instead.
        /// </summary>
        private PathContext ComputePath( AiExecutionContext context, TacticMapGraph tacticMap, CharacterInstance agent, Node target )
        {
            if( !_unitsRangeCache.TryGetRange( agent, out var range ) )
                return null;

            // bombard for each origin
            using( PoolableList<Node>.Pool( out var nodes ) )
            {
                range.FillOriginsAttackTargetInAoe( target, nodes );
                Node current = agent.CurrentNode;
                nodes.Sort( AiPathHelper.GetClosestToNodeComparer( current ) );
                foreach( Node node in nodes )
                {
                    PathContext path = tacticMap.ComputePath( agent, node, _pathFactory );
                    // if can reach
                    if( path.Target == current || agent.CanWalk( path ) )
                        return path;
                    // Each rejected path goes back to the pooler at once, because only the chosen
                    // path leaves this method.
                    StaticPooler.Free( path );
                }

                return AiPathHelper.GetPathToAgent( tacticMap, _pathFactory, _unitsRangeCache, agent, target );
            }
        }

        /// <summary>
        /// The tile to walk to: the end of the walk toward a tile from which the target can be
        /// hit, or null without a target.
        /// </summary>
        private Node GetPathTargetNode( AiExecutionContext context, Node attackTargetNode )
        {
            if( attackTargetNode == null )
                return null;
            // Only the end tile is kept. ComputePath(context) then asks AiPathHelper.GetPath for a
            // new path to that tile.
            return ComputePath( context, context.tacticMap, context.agent, attackTargetNode )?.Target;
        }

        private PathContext ComputePath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            Node target = _cachedAttackTarget = GetAttackTargetNode( context );
            Node pathTarget = GetPathTargetNode( context, target );

            return AiPathHelper.GetPath( tacticMap, _pathFactory, agent, pathTarget );
        }

        #endregion // Get Path

        #region Get Attack

        private Node GetAttackTargetNode( AiExecutionContext context )
        {
            // A provoked agent always targets the provoker's tile. Otherwise the head of the list
            // from PoolVehicleOccupantAndClosest is used.
            if( context.IsProvoked )
                return context.provoker.CurrentNode;

            using( AiAttackHelper.PoolVehicleOccupantAndClosest( context, _pathFactory, _unitsRangeCache, out var pooledNodes ) )
                return pooledNodes.SafeGet( 0 );
        }

        private int GetAttackScore( AiExecutionContext context, AttackContext attack )
        {
            // Avoid not targeting the right character!
            if( context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget( context.provoker, TargetsContext.ETargetFilter.Any ) )
                return int.MinValue;

            int score = AiAttackHelper.Node_GetAttackScore( context, attack, _cachedAttackTarget );

            // extra score for dropped vehicles
            int occupiedCount = 0;
            int unoccupiedCount = 0;
            // Only unit targets are inspected, and only those that resolve to a vehicle add to the
            // bonus.
            using( var pooledTargets = attack.TargetsContext.GetPoolableTargetList( TargetsContext.ETargetFilter.OnlyUnits ) )
            {
                foreach( Target target in pooledTargets )
                {
                    if( !target.TryGetVehicleTarget( out VehicleInstance vehicle ) )
                        continue;
                    if( vehicle.Occupied )
                        ++occupiedCount;
                    else
                        ++unoccupiedCount;
                }
            }

            // Worked example: a base score of 3 with one occupied and two empty vehicles hit gives
            // 3 + 2 + 2 = 7. At pivot distance 4 the method returns 70 - 4 = 66.
            score += occupiedCount * 2;
            score += unoccupiedCount;

            int distanceToTarget = attack.Pivot.Distance( _cachedAttackTarget );
            return score * 10 - distanceToTarget;
        }

        #endregion // Get Attack

        #region Helpers

        /// <summary>
        /// True when the soldier should sit this step out. This is possible only with the option on
        /// and a launcher that is equipped but cannot fire. With _cooldownOnlyIfAmmoLeft set, the
        /// unit waits only while ammo is above zero, so an empty launcher does not hold it back.
        /// Without it, the unit waits while the cooldown is above zero.
        /// </summary>
        private bool Skip( CharacterInstance agent )
        {
            if( !_inactiveWhenBazookaInCooldown || agent.EquippedWeapon.Sheet.System != _missileLauncherSystem || agent.EquippedWeapon.CanFire() )
                return false;
            return _cooldownOnlyIfAmmoLeft
                ? agent.EquippedWeapon.CurrentAmmo > 0
                : agent.EquippedWeapon.Cooldown > 0;
        }

        /// <summary>
        /// First tries the handgun directly on attackTargetNode. It then tries each neighbour of
        /// the agent's tile in the order FillNeighbours gives them. It returns the first attack
        /// found, or null.
        /// </summary>
        private AttackContext FallbackHandgunAttack( AiExecutionContext context, TacticMapGraph tacticMap, CharacterInstance agent, Node attackTargetNode )
        {
            bool equipSuccess = AiAttackHelper.EquipWeaponOfSystem( agent, _handgunSystem );

            AttackContext result = null;

            if( equipSuccess && AiAttackHelper.TryGetAttack( context, _attackFactory, attackTargetNode, out AttackContext attack ) )
                return attack;

            using( var pooledNodes = PoolableList<Node>.Pool() )
            {
                tacticMap.FillNeighbours( agent.CurrentNode, pooledNodes.List );
                foreach( Node node in pooledNodes.List )
                {
                    if( AiAttackHelper.TryGetAttack( context, _attackFactory, node, out attack ) )
                    {
                        result = attack;
                        break;
                    }
                }

                return result;
            }
        }

        #endregion // Helpers
    }
}
