/*
 * Manages a tank's delayed hits. Each successful call to TryGetDelayedHits marks one living player
 * unit with a status and queues a DelayedHit on that unit. Before moving, before attacking and
 * before choosing delayed hits, CleanStatuses strips the mark from units that no pending hit in
 * _delayedHits still names. This keeps the mark in step with the hits that are actually pending.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu( fileName = "BradleyTank", menuName = "ValleLia/AI/Sheets/BradleyTank" )]
    public class BradleyTank : BaseAiSheet
    {
        [SerializeField] private bool _noMultipleHitOnSameTarget = true;
        [SerializeField] private DelayedHitsListValue _delayedHits;
        [SerializeField] private CharacterParty _playerParty;
        [SerializeField] private Status _delayedHitTargetStatus;

        public override IEnumerator BeforeMove( AiExecutionContext context )
        {
            CleanStatuses( context );
            return base.BeforeMove( context );
        }

        public override IEnumerator GetAttack( AiExecutionContext context )
        {
            CleanStatuses( context );
            return base.GetAttack( context );
        }

        public override bool TryGetDelayedHits( AiExecutionContext context )
        {
            CleanStatuses( context );

            using( _playerParty.PoolActualPlayerUnitsAlive( out var pooledUnits ) )
            {
                // Do not target character already targeted since targeting is permanent.
                if( _noMultipleHitOnSameTarget )
                {
                    // The loop runs backwards so that RemoveAt never shifts an unvisited entry
                    // into an index already passed.
                    for( int i = pooledUnits.Count - 1; i >= 0; i-- )
                    {
                        CharacterInstance unit = pooledUnits[i];
                        if( unit.HasStatus( _delayedHitTargetStatus ) )
                            pooledUnits.RemoveAt( i );
                    }
                }

                // If no unit is alive, or every living unit is already marked, no hit is queued
                // and the method returns false.
                if( pooledUnits.IsNullOrEmpty() )
                    return false;

                // The provoker wins only if it is still among the candidates, meaning it is alive
                // and, when the option is on, not already marked. Otherwise a random candidate is
                // picked.
                CharacterInstance target;

                // Target provoker first.
                if( context.provoker != null && pooledUnits.Contains( context.provoker ) )
                    target = context.provoker;
                else
                    target = pooledUnits.Random();

                // The status is added when the hit is queued, so the next call filters this unit
                // out while the hit is pending.
                target.AddStatus( context.agent, _delayedHitTargetStatus );
                DelayedHit hit = DelayedHit.Pool( context.agent, target );
                context.delayedHits.Add( hit );
                return true;
            }
        }

        /// <summary>
        /// Collects the units that carry the target status and drops those still named by a hit in
        /// _delayedHits. It then calls AddStatus with false on the rest. If no unit carries the
        /// status, it returns right away.
        /// </summary>
        private void CleanStatuses( AiExecutionContext context )
        {
            using( PoolableList<CharacterInstance>.Pool( out var units ) )
            {
                context.tacticMap.FillUnitsWithStatus( _delayedHitTargetStatus, units );
                if( units.IsNullOrEmpty() )
                    return;

                // Do not clean current target since targeting is permanent.
                foreach( DelayedHit hit in _delayedHits.Hits )
                {
                    if( !hit.Target.IsNull() )
                        units.Remove( hit.Target );
                }

                // Clean status from everyone else.
                foreach( CharacterInstance unit in units )
                    unit.AddStatus( context.agent, _delayedHitTargetStatus, false );
            }
        }
    }
}
