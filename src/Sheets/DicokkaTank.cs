/*
 * Plans a tank turn that prefers attacking from where it stands. GetPath first runs GetAttack from
 * the current tile and computes a path only when no attack was stored in the context. The target
 * node is the provoker's tile when there is a provoker, otherwise the closest enemy node. That
 * node is cached in _cachedAttackTarget for scoring.
 */
using System.Collections;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu( fileName = "DicokkaTank", menuName = "ValleLia/AI/Sheets/DicokkaTank" )]
    public class DicokkaTank : BaseAiSheet
    {
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private AttackFactory _attackFactory;

        private Node _cachedAttackTarget;

        #region BaseAiSheet

        /// <summary>
        /// This method is an iterator, so nothing in it runs until the caller advances the
        /// enumerator, not even the cache reset. GetAttack returns null, so the yield hands the
        /// caller a null step once the attack search is done.
        /// </summary>
        public override IEnumerator GetPath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            _cachedAttackTarget = null;

            AiAttackHelper.EnsureCanFire( agent );

            // Try attack first.
            yield return GetAttack( context );

            // If has an attack, do not look for a path
            if( context.attack != null )
                yield break;

            // Reached only when no attack was found. ComputePath refreshes the cached target
            // before it paths.
            context.path = ComputePath( context );
        }

        public override IEnumerator GetAttack( AiExecutionContext context )
        {
            // An attack already in the context, such as one stored during GetPath, is kept, so a
            // later call neither replaces nor recomputes it.
            if( context.attack != null )
                return null;

            CharacterInstance agent = context.agent;

            // GetPath clears the cache first, so the search started from GetPath always picks a
            // fresh target here.
            if( _cachedAttackTarget == null )
                _cachedAttackTarget = GetAttackTargetNode( context );

            AttackContext attack;
            AttackScorer scorer = new AttackScorer( attack => GetAttackScore( context, attack ) );
            if( !AiAttackHelper.TryGetBestAttack( context, _attackFactory, scorer, agent.CurrentNode, out attack, out _ ) || attack == null )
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

        private PathContext ComputePath( AiExecutionContext context )
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            Node target = _cachedAttackTarget = GetAttackTargetNode( context );

            // Heads for the target through GetPathToAgent, without searching for a separate firing
            // tile.
            return AiPathHelper.GetPathToAgent( tacticMap, _pathFactory, _unitsRangeCache, agent, target );
        }

        #endregion // Get Path

        #region Get Attack

        private Node GetAttackTargetNode( AiExecutionContext context )
        {
            if( context.provoker.IsNotNull() )
                return context.provoker.CurrentNode;

            using( AiAttackHelper.PoolAndSortClosest( context, _pathFactory, _unitsRangeCache, out var pooledNodes ) )
                return pooledNodes.SafeGet( 0 );
        }

        private int GetAttackScore( AiExecutionContext context, AttackContext attack )
        {
            // Avoid not targeting the right character!
            if( context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget( context.provoker, TargetsContext.ETargetFilter.Any ) )
                return int.MinValue;

            int score = AiAttackHelper.Node_GetAttackScore( context, attack, _cachedAttackTarget );
            int distanceToTarget = attack.Pivot.Distance( _cachedAttackTarget );
            // Example: a node score of 4 with the pivot 3 tiles away gives 37, while a score of 3
            // at distance 0 gives only 30.
            return score * 10 - distanceToTarget;
        }

        #endregion // Get Attack
    }
}
