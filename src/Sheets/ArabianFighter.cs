/*
 * Runs one AI turn for this fighter. GetPath resets the cache, picks the closest enemy node and
 * stores it in _cachedAttackTarget. It then asks AiPathHelper for a path to the map tile that
 * passes IsValidTarget and lies closest to the agent. GetAttack reuses the cached node to score
 * attacks made from the agent's current tile. GetAttack therefore expects GetPath to have run
 * first in the turn; if it has not, GetAttack looks up the closest enemy on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu( fileName = "ArabianFighter", menuName = "ValleLia/AI/Sheets/ArabianFighter" )]
    internal class ArabianFighter : BaseAiSheet
    {
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private AttackFactory _attackFactory;

        /// <summary>
        /// Read by GetAttack and GetAttackScore. GetPath clears it at the start, so a node from an
        /// earlier turn is never reused.
        /// </summary>
        private Node _cachedAttackTarget;

        #region BaseAiSheet

        public override IEnumerator GetPath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            _cachedAttackTarget = null;

            AiAttackHelper.EnsureCanFire( agent );
            context.path = ComputePath( context );
            return null;
        }

        public override IEnumerator GetAttack( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;

            // A fresh lookup fills the cache when GetPath found no enemy. If there is still none,
            // no attack is proposed.
            if( _cachedAttackTarget == null )
                _cachedAttackTarget = GetAttackTargetNode( context );
            if( _cachedAttackTarget == null )
                return null;

            AttackContext attack;
            AttackScorer scorer = new AttackScorer( attack => GetAttackScore( context, attack ) );
            // The scorer ranks each candidate attack from the current tile. If the search fails or
            // returns a null attack, context.attack is left untouched.
            if( !AiAttackHelper.TryGetBestAttack( context, _attackFactory, scorer, agent.CurrentNode, out attack, out _ ) || attack == null )
                return null;

            // An attack that hits nothing is released with Dispose before returning, because it is
            // never handed to the context.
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

        private PathContext ComputePath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            // The same assignment refreshes the cache, so GetAttack later aims at the enemy this
            // path was planned for.
            Node target = _cachedAttackTarget = GetAttackTargetNode( context );
            Node pathTarget = GetPathTargetNode( context, target );

            return AiPathHelper.GetPath( tacticMap, _pathFactory, agent, pathTarget );
        }

        #endregion // Get Path

        #region Get Attack

        private Node GetAttackTargetNode( AiExecutionContext context )
        {
            // SafeGet(0) reads the head of the list that PoolAndSortClosest sorted by closeness.
            // The using block returns the pooled list after that read.
            using( AiAttackHelper.PoolAndSortClosest( context, _pathFactory, _unitsRangeCache, out var pooledNodes ) )
                return pooledNodes.SafeGet( 0 );
        }

        #endregion // Get Attack

        #region Helpers

        /// <summary>
        /// GetPathTargetNode uses this as a predicate on each map node. The checks run from
        /// cheapest to costliest, so a path is only computed for tiles that are unblocked, aligned
        /// and in range. CanAttack gives the final answer. The agent's own tile skips both the
        /// blocked check and the path check.
        /// </summary>
        private bool IsValidTarget( AiExecutionContext context, Node attackTargetNode, Node pathTarget )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            // Avoid blocked tiles.
            if( pathTarget != agent.CurrentNode && pathTarget.Blocked )
                return false;
            // Aligned and in attack range.
            if( !pathTarget.IsAligned( attackTargetNode ) || !agent.AttackRange.IsInRange( pathTarget.Distance( attackTargetNode ) ) )
                return false;
            // if moving, the agent must be able to reach the tile.
            if( pathTarget != agent.CurrentNode )
            {
                PathContext path = AiPathHelper.GetPath( tacticMap, _pathFactory, agent, pathTarget );
                // For any tile other than the agent's own, a null path or a zero-cost path counts
                // as unreachable.
                if( path == null || path.Cost == 0 )
                    return false;
            }

            return AiAttackHelper.CanAttack( context, _attackFactory, pathTarget, attackTargetNode );
        }

        private Node GetPathTargetNode( AiExecutionContext context, Node attackTargetNode )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            Predicate<Node> isValid = n => IsValidTarget( context, attackTargetNode, n );
            Comparison<Node> comparer = AiPathHelper.GetClosestToNodeComparer( agent.CurrentNode );

            return AiPathHelper.GetTarget( tacticMap, isValid, comparer );
        }

        private int GetAttackScore( AiExecutionContext context, AttackContext attack )
        {
            // Avoid not targeting the right character!
            if( context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget( context.provoker, TargetsContext.ETargetFilter.Any ) )
                return Int32.MinValue;

            int score = AiAttackHelper.Node_GetAttackScore( context, attack, _cachedAttackTarget );
            int distanceToTarget = attack.Pivot.Distance( _cachedAttackTarget );
            // Multiplying by 10 lets one score point outweigh up to nine tiles of distance. For
            // example, score 3 at distance 2 gives 28, which beats score 2 at distance 0, which
            // gives 20.
            return score * 10 - distanceToTarget;
        }

        #endregion // Helpers
    }
}
