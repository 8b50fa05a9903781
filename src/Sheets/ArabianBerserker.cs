/*
 * Plans an AI turn in two calls on the same sheet. GetPath scores every pair of a reachable origin
 * and a desired target, keeps the best origin and attack pivot per agent, and returns a path to
 * that origin. GetAttack then removes that entry and builds the attack from it. When no attack
 * scores above 0, GetPath instead walks towards the first target in closest order that
 * GetPathToAgent can reach. In that case the entry holds no pivot, so GetAttack sets nothing.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Attacks;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.TacticMap.Path;
using Rentetor.Tools;
using UnityEngine;


namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "ArabianBerserker", menuName = "ValleLia/AI/Sheets/ArabianBerserker")]
    class ArabianBerserker : BaseAiSheet
    {
        [SerializeField] PathFactory _pathFactory;
        [SerializeField] AttackFactory _attackFactory;
        
        /// <summary>
        /// Per-agent hand-off from GetPath to GetAttack. PushCache overwrites and TryPopCache
        /// removes, so each GetPath result feeds at most one GetAttack.
        /// </summary>
        Dictionary<CharacterInstance, SCache> _targetsCache;
        Dictionary<CharacterInstance, SCache> TargetsCache => _targetsCache ??= new(10);

        struct SCache
        {
            public Pathfinding.Node pathTarget;
            public Pathfinding.Node attackTarget;
        }

        /// <summary>
        /// Does its work synchronously and returns null instead of an iterator; the result is left
        /// in context.path.
        /// </summary>
        public override IEnumerator GetPath(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph map = context.tacticMap;

            SCache cache = GetBestTarget(context);
            PushCache(agent, cache);
            PathContext path = null;
                
            if (cache.pathTarget != null)
            {
                // The path comes straight from the factory, not through the shared AiPathHelper
                // cache.
                path = _pathFactory.CreatePath(map, agent, cache.pathTarget);
            }
            else
            {
                // Tries targets in the pooled closest order and stops at the first that
                // GetPathToAgent reaches, with its defaults of same-altitude nodes and attack
                // origins included.
                using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> sortedTargetsInRange))
                {
                    foreach(Pathfinding.Node target in sortedTargetsInRange)
                    {
                        path = AiPathHelper.GetPathToAgent(map, _pathFactory, _unitsRangeCache, agent, target);
                        if (path != null)
                        {
                            break;
                        }
                    }    
                }
            }
            
            context.path = path;
            return null;
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph map = context.tacticMap;
            
            // A missing entry, or one with no pivot, leaves context.attack untouched.
            if(!TryPopCache(agent, out SCache cache) || cache.attackTarget == null)
            {
                return null;
            }
                
            // The attack is built from the agent's node at this call, while the pivot was scored
            // from the origin chosen in GetPath.
            context.attack = _attackFactory.CreateAttack(map, agent, agent.CurrentNode, cache.attackTarget);
            
            return null;
        }

        /// <summary>
        /// Searches every reachable node against every desired target; each candidate attack is
        /// disposed once its pivot has been copied out.
        /// </summary>
        SCache GetBestTarget(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            using (PoolableList<Pathfinding.Node> moveRange = PoolableList<Pathfinding.Node>.Pool())
            using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> desiredTargets))
            {
                _unitsRangeCache.FillReachableNodes(agent, moveRange.List);
                
                // Starting at 0 means only attacks scoring above 0 can be chosen.
                int bestScore = 0;
                Pathfinding.Node bestPathTarget = null;
                Pathfinding.Node bestAttackTarget = null;
                foreach (Pathfinding.Node origin in moveRange.List)
                {
                    foreach (Pathfinding.Node pivot in desiredTargets)
                    {
                        if (AiAttackHelper.TryGetBestAttack(context, _attackFactory, origin, pivot, out AttackContext attack))
                        {
                            using(attack)
                            {
                                // While a provoker is set, attacks that do not hit it are skipped;
                                // continue still disposes the attack through the using block.
                                if (context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget(context.provoker))
                                {
                                    continue;
                                }
                                
                                if (IsBetter(context, bestScore, bestPathTarget, bestAttackTarget, attack, pivot, origin, out int attackScore))
                                {
                                    bestScore = attackScore;
                                    bestPathTarget = origin;
                                    // Stores the attack's own pivot, which can differ from the
                                    // desired target it was searched for.
                                    bestAttackTarget = attack.Pivot;
                                }   
                            }
                        }
                    }
                }

                return new SCache
                {
                    pathTarget = bestPathTarget,
                    attackTarget = bestAttackTarget
                };
            }
        }
        
        bool IsBetter(AiExecutionContext context, int bestScore, Pathfinding.Node bestPathTarget, Pathfinding.Node bestAttackTarget, AttackContext attack, Pathfinding.Node targetForAttack, Pathfinding.Node candidate, out int score)
        {
            score = AiAttackHelper.Node_GetAttackScore(context, attack, targetForAttack);
            if (score > bestScore)
            {
                return true;
            }

            if (score < bestScore)
            {
                return false;
            }

            // On a score tie, the origin nearer the agent wins. A first score equal to 0 has no
            // best to tie with, so it is not chosen.
            if (bestPathTarget == null)
            {
                return false;
            }

            int bestCost = bestPathTarget.Distance(context.agent.CurrentNode);
            return candidate.Distance(context.agent.CurrentNode) < bestCost;
        }

        void PushCache(CharacterInstance agent, SCache cache)
        {
            TargetsCache[agent] = cache;
        }
        
        /// <summary>
        /// Removes the entry whether or not it was found, and returns whether it existed.
        /// </summary>
        bool TryPopCache(CharacterInstance agent, out SCache cache)
        {
            Dictionary<CharacterInstance, SCache> cacheContainer = TargetsCache;
            bool returnValue = cacheContainer.TryGetValue(agent, out cache);
            cacheContainer.Remove(agent);
            return returnValue;
        }
    }
}
