using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    /// <summary>
    /// Sheet for a unit that walks toward the first reachable target in priority order, but stays
    /// in place when any target can already be hit from its tile.
    /// </summary>
    [CreateAssetMenu( fileName = "Fanatic", menuName = "ValleLia/AI/Sheets/Fanatic" )]
    public class Fanatic : BaseAiSheet
    {
        [SerializeField] protected bool _targetLowestHP = true;
        [SerializeField] protected PathFactory _pathFactory;
        [SerializeField] protected AttackFactory _attackFactory;

        public override IEnumerator GetPath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            using( var pooledTargets = PoolTargets( context ) )
            {
                PathContext path = null;
                foreach( Node target in pooledTargets.List )
                {
                    using( var attack = tacticMap.ComputeAttack( agent, target, _attackFactory ) )
                    {
                        // if attack hit any player unit, do not move!
                        if( attack != null && attack.TargetsContext.GetTargetsCount( TargetsContext.ETargetFilter.OnlyUnits ) > 0 )
                        {
                            path = null;
                            break;
                        }
                    }

                    // The first target with a path is kept, and the later targets are still
                    // checked for a hit from this tile.
                    path ??= AiPathHelper.GetPathToAgent( tacticMap, _pathFactory, _unitsRangeCache, agent, target );
                }

                context.path = path;
                return null;
            }
        }

        public override IEnumerator GetAttack( AiExecutionContext context )
        {
            using( var pooledTargets = PoolTargets( context ) )
            {
                AttackContext attack = null;
                foreach( Node target in pooledTargets.List )
                {
                    // TryGetAttack leaves null in attack when it fails, so an unusable result
                    // never reaches the context.
                    if( AiAttackHelper.TryGetAttack( context, _attackFactory, target, out attack ) )
                        break;
                }

                context.attack = attack;
                return null;
            }
        }

        /// <summary>
        /// Get an ordered list of Nodes to target.
        /// The first one should be targeted, otherwise go to the next one.
        /// </summary>
        protected PoolableList<Node> PoolTargets( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            // The caller owns the returned pooled list and has to dispose it, as GetPath and
            // GetAttack do with using.
            PoolableList<Node> pooledNodes = context.playerNodes.Pool();
            FillTargets( context, pooledNodes.List );

            if( _targetLowestHP )
                AiAttackHelper.SortLowestHpAndClosestPrioritizeMiners( agent, tacticMap, _pathFactory, _unitsRangeCache, pooledNodes.List );
            else
                AiAttackHelper.SortClosestPrioritizeMiners( agent, tacticMap, _pathFactory, _unitsRangeCache, pooledNodes.List );

            return pooledNodes;
        }

        /// <summary>
        /// Hook for subclasses to add nodes beyond the player nodes; the base version adds nothing.
        /// </summary>
        protected virtual void FillTargets( AiExecutionContext context, List<Node> nodes )
        {
        }
    }
}
