/*
 * Picks a reachable node and an enemy to attack from it, then turns that choice into a move and an
 * attack. GetPath scores each pair of reachable node and target, stores the best one for the
 * agent, and paths to the chosen node. GetAttack must run after GetPath for the same agent. It
 * takes the stored choice and builds the attack from where the agent now stands.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.TacticMap;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "NativeAxe.ai.asset", menuName="ValleLia/AI/Sheets/NativeAxe")]
    public class NativeAxe : BaseAiSheet
    {
        /// <summary>
        /// Null fields mean no pair scored above zero.
        /// </summary>
        struct SCache
        {
            public Pathfinding.Node pathTarget;
            public Pathfinding.Node attackTarget;
        }
        
        [SerializeField] PathFactory  _pathFactory;
        [SerializeField] AttackFactory _attackFactory;
        
        Dictionary<CharacterInstance, SCache> _targetsCache;
        /// <summary>
        /// Keyed by agent so one asset can keep a pending choice for several agents between GetPath
        /// and GetAttack.
        /// </summary>
        Dictionary<CharacterInstance, SCache> TargetsCache => _targetsCache ??= new Dictionary<CharacterInstance, SCache>(10);
        
        // Celle qu’il peut attaquer à l’endroit où il se trouve ou se déplacer vers une unité pour pouvoir l’attaquer 
        public override IEnumerator GetPath(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            SCache cache = GetBestTarget(context);
            PushCache(agent, cache);
            PathContext path = null;
            if (cache.pathTarget != null)
            {
                path = _pathFactory.CreatePath(tacticMap, agent, cache.pathTarget);
            }
            else
            {
                // No scored pair, so walk toward targets in sorted order and keep the first path
                // found; path stays null if none is reachable.
                using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> targets))
                {
                    foreach (Pathfinding.Node target in targets)
                    {
                        path = AiPathHelper.GetPathToAgent(tacticMap, _pathFactory, _unitsRangeCache, agent, target);
                        if (path != null) break;
                    }
                }
            }
            context.path = path;
            return null;
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            
            //Compute attack at current end Node:
            if (!TryPopCache(agent, out SCache cache) || cache.attackTarget == null)
                return null;
            
            // The attack starts from the node the agent ended on, which is the chosen node only if
            // the move got there. With no stored entry or pivot, context.attack is left untouched.
            context.attack = _attackFactory.CreateAttack(tacticMap, agent, agent.CurrentNode, cache.attackTarget);
            return null;
        }

        SCache GetBestTarget(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            
            using PoolableList<Pathfinding.Node> reachable = PoolableList<Pathfinding.Node>.Pool();
            
            using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> targets))
            {
                AiAttackHelper.Node_SortClosest(context, _pathFactory, _unitsRangeCache, targets);
                _unitsRangeCache.FillReachableNodes(agent, reachable.List);
                // Starting at zero means only positive scores are kept.
                int highestScore = 0;
                Pathfinding.Node bestTarget = null;
                Pathfinding.Node attackTarget = null;
                foreach (Pathfinding.Node pathTarget in reachable.List)
                {
                    foreach (Pathfinding.Node enemy in targets)
                    { //Attack score:
                        if (!AiAttackHelper.TryGetBestAttack(context, _attackFactory, pathTarget, enemy, out AttackContext attack))
                            continue;

                        using (attack)
                        {
                            // While a provoker is set, attacks that miss it are skipped.
                            if (context.provoker.IsNotNull() && 
                                !attack.TargetsContext.HasTarget(context.provoker))
                                continue;
                            
                            int score = AiAttackHelper.Node_GetAttackScore(context, attack, enemy);
                            // The strict comparison keeps the first pair on ties. For scores 5, 5,
                            // 3, the first 5 wins: the earlier reachable node, then the earlier
                            // target.
                            if (score <= highestScore)
                                continue;
                            
                            highestScore = score;
                            bestTarget = pathTarget;
                            // Only the pivot node is kept, because the attack itself is disposed
                            // when the using block ends.
                            attackTarget = attack.Pivot;
                        }
                    }
                }
                return new SCache
                {
                    pathTarget = bestTarget,
                    attackTarget = attackTarget
                };
            }
        }

        void PushCache(CharacterInstance agent, SCache cache) => 
            TargetsCache[agent] = cache;
        
        /// <summary>
        /// The entry is removed even when found, so a second GetAttack without a new GetPath sees
        /// nothing.
        /// </summary>
        bool TryPopCache(CharacterInstance agent, out SCache cache)
        {
            bool success = TargetsCache.TryGetValue(agent, out cache);
            TargetsCache.Remove(agent);
            return success;
        }
    }
}
