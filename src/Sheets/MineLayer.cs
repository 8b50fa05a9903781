/*
 * Drives an agent that lays land mines instead of attacking directly. GetPath computes the agent's
 * attack-only range and keeps the attack cells that can hold a mine and line up with another unit
 * from context.enemyNodes, which this code calls allies. It then searches ally by ally, in
 * widening distance bands around the chosen player, for a mine cell plus a reachable neighbouring
 * cell to stand on; if that fails, FallbackStrategy heads toward an ally instead. The results live
 * in _pathTarget and _attackTarget, so GetAttack must follow GetPath on the same sheet; it spawns
 * the mine and reports a dummy attack.
 */
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Path;
using Rentetor.ValleLia.TacticMap.Props;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.Collections;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "MineLayer", menuName = "ValleLia/AI/Sheets/MineLayer")]
    public class MineLayer : BaseAiSheet
    {
        /// <summary>
        /// Band for an ally's distance to the target player in the first search; the later bands in
        /// TryGetTargets are derived from it or replace it.
        /// </summary>
        [SerializeField] private Vector2Int _defaultDistanceToPlayersSearchRange = new Vector2Int(5, 7);
        /// <summary>
        /// Preferred distance band between a mine cell and its aligned ally; cells outside it are
        /// still used, but only after every cell inside it has been tried.
        /// </summary>
        [SerializeField] private Vector2Int _optimDistanceToAlly = new Vector2Int(2, 3);
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private TacticMapFactory _tacticmapFactory;
        [SerializeField] private AssetReferenceGameObject _minePrefabRef;

        /// <summary>
        /// Both targets are cleared and refilled by each GetPath; GetAttack only reads them.
        /// </summary>
        private Node _pathTarget;
        private Node _attackTarget;

        /// <summary>
        /// A cell accepts a mine when it has no LandMine or Obstacle prop module and no boss
        /// module; characters standing on it are not checked here.
        /// </summary>
        public bool CanSpawnMine(TacticMapGraph tacticMap, Node candidate)
        {
            if (tacticMap.HasPropModule<LandMine>(candidate) || tacticMap.HasPropModule<Obstacle>(candidate) || tacticMap.TryFindBossModuleOnNode(candidate, out BossModuleInstance _))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Yielding the Addressables handle suspends this coroutine until the prefab instance
        /// exists. When the mine component is present, it receives the handle and is initialised
        /// with the cell and the agent's equipped weapon sheet. A prop is then spawned on the same
        /// node and given a LandMine module that records the agent.
        /// </summary>
        public IEnumerator SpawnMine(TacticMapGraph tacticMap, CharacterInstance agent, Node node)
        {
            var handle = Addressables.InstantiateAsync(_minePrefabRef.RuntimeKey);
            yield return handle;

            LandMineInstance spawnedMine = handle.Result.GetComponent<LandMineInstance>();
            if (spawnedMine.IsNotNull())
            {
                spawnedMine.SetPrefabInstantiateOperation(handle);
                spawnedMine.Init(node, agent.EquippedWeapon.Sheet);
            }
            var prop = _tacticmapFactory.SpawnProp(tacticMap, node, null, null);
            LandMine mineModule = new LandMine(spawnedMine, agent);
            prop.AddModule(mineModule);
        }

        /// <summary>
        /// The range is computed before it is read; if it is still missing afterwards, both targets
        /// stay null, no path is set and the following GetAttack does nothing.
        /// </summary>
        public override IEnumerator GetPath(AiExecutionContext context)
        {
            _pathTarget = null;
            _attackTarget = null;
            yield return _unitsRangeCache.ComputeCacheAttackOnly(context.agent);
            if (!_unitsRangeCache.TryGetRange(context.agent, out var range))
            {
                yield break;
            }

            // The allies list is built from candidates, so the using statements must stay in this
            // order; both pooled lists are released once the targets are chosen.
            using (PoolAttackCandidates(context, range, out var candidates))
            using (PoolAlliesAlignedWithAnAttackCandidate(context, candidates, out var allies))
            {
                if (!TryGetTargets(context, candidates, allies, out _pathTarget, out _attackTarget))
                {
                    FallbackStrategy(context, range, allies, out _pathTarget, out _attackTarget);
                }
            }

            // A null path target, which FallbackStrategy can produce, leaves context.path unset.
            if (_pathTarget != null)
            {
                context.path = context.tacticMap.ComputePath(context.agent, _pathTarget, _pathFactory);
            }
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            // Nothing is spawned unless EquipWeapon(0) succeeds.
            if (_attackTarget == null || context.agent.EquipWeapon(0) == false)
            {
                yield break;
            }

            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            // The yield waits for SpawnMine to finish, so the mine exists before the attack is
            // built.
            yield return SpawnMine(context.tacticMap, context.agent, _attackTarget);
            // The attack describes the action from the agent's current node toward the mine cell
            // and is marked as a dummy, since the mine was already placed above.
            AttackContext attack = new AttackContext();
            attack.TryReset(tacticMap, agent, agent.CurrentNode, _attackTarget);
            attack.SetIsDummy(true);
            context.attack = attack;
        }

        /// <summary>
        /// Works on a pooled copy of the range's attack nodes and removes from the back, so
        /// removals never shift indices still to be visited; the caller owns the returned handle
        /// and must dispose it.
        /// </summary>
        private PoolableList<Node> PoolAttackCandidates(AiExecutionContext context, UnitRange range, out List<Node> candidates)
        {
            PoolableList<Node> pooledCandidates = range.attackNodes.Pool(out candidates);
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                if (IsValid(candidates[i], context) == false)
                {
                    candidates.RemoveAt(i);
                }
            }
            return pooledCandidates;
        }

        /// <summary>
        /// A candidate is valid when a mine can be spawned there and at least one
        /// context.enemyNodes entry, other than the agent's own node, lines up with it.
        /// </summary>
        private bool IsValid(Node candidate, AiExecutionContext context)
        {
            if (CanSpawnMine(context.tacticMap, candidate) == false)
            {
                return false;
            }

            foreach (var ally in context.enemyNodes)
            {
                if (ally != context.agent.CurrentNode && ally.IsAligned(candidate))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects occupied context.enemyNodes entries, other than the agent's node, that line up
        /// with at least one candidate. If none line up, every occupied entry is used instead, so
        /// the later searches still have allies to work with. The temporary enemies list goes back
        /// to its pool on return, while the allies handle passes to the caller.
        /// </summary>
        private PoolableList<Node> PoolAlliesAlignedWithAnAttackCandidate(AiExecutionContext context, List<Node> candidates, out List<Node> allies)
        {
            using (PoolableList<Node>.Pool(out List<Node> enemies))
            {
                PoolableList<Node> pooledAllies = PoolableList<Node>.Pool(out allies);
                foreach (var enemy in context.enemyNodes)
                {
                    if (enemy != context.agent.CurrentNode && context.tacticMap.TryFindCharacterOnNode(enemy, out _))
                    {
                        enemies.Add(enemy);
                        foreach (Node candidate in candidates)
                        {
                            if (candidate.IsAligned(enemy))
                            {
                                allies.Add(enemy);
                                break;
                            }
                        }
                    }
                }

                if (allies.IsNullOrEmpty())
                {
                    allies.AddRange(enemies);
                }

                return pooledAllies;
            }
        }

        /// <summary>
        /// Tries three ally-to-player bands in turn: the configured default, the default after
        /// SetX(1), and (1, 100). The first band that yields targets wins, and false means all
        /// three failed.
        /// </summary>
        private bool TryGetTargets(AiExecutionContext context, List<Node> candidates, List<Node> allies, out Node pathTarget, out Node attackTarget)
        {
            if (TryGetTargets(context, candidates, allies, _defaultDistanceToPlayersSearchRange, out pathTarget, out attackTarget) == false)
            {
                if (TryGetTargets(context, candidates, allies, _defaultDistanceToPlayersSearchRange.SetX(1), out pathTarget, out attackTarget) == false)
                {
                    if (TryGetTargets(context, candidates, allies, new Vector2Int(1, 100), out pathTarget, out attackTarget) == false)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Each call picks the player again and filters and sorts a fresh copy of the allies, so
        /// the caller's list keeps its order.
        /// </summary>
        private bool TryGetTargets(AiExecutionContext context, List<Node> candidates, List<Node> allies, Vector2Int distanceToPlayerRange, out Node pathTarget, out Node attackTarget)
        {
            Node playerNode = GetPlayerTargetNode(context);
            pathTarget = null;
            attackTarget = null;
            using (SortAllies(context, allies, distanceToPlayerRange, playerNode, out List<Node> alliesCopy))
            {
                if (alliesCopy.IsNullOrEmpty())
                {
                    return false;
                }

                foreach (Node ally in alliesCopy)
                {
                    if (TryGet(context, playerNode, ally, candidates, out pathTarget, out attackTarget))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts a pooled copy of context.playerNodes with the closest-sorting helper and takes its
        /// first entry, leaving context.playerNodes itself untouched.
        /// </summary>
        private Node GetPlayerTargetNode(AiExecutionContext context)
        {
            using (context.playerNodes.Pool(out List<Node> players))
            {
                AiAttackHelper.Node_SortClosest(context, _pathFactory, _unitsRangeCache, players);
                return players.SafeGet(0);
            }
        }

        private PoolableList<Node> SortAllies(AiExecutionContext context, List<Node> allies, Vector2Int distanceToPlayerRange, Node playerNode, out List<Node> alliesCopy)
        {
            // Allies whose distance to the player falls outside the band are dropped, and the rest
            // are ordered by Node_SortLowestHpAndClosest; callers try them in that order.
            PoolableList<Node> pooledAlliesCopy = allies.Pool(out alliesCopy);
            for (int i = alliesCopy.Count - 1; i >= 0; i--)
            {
                if (distanceToPlayerRange.IsInRange(alliesCopy[i].Distance(playerNode)) == false)
                {
                    alliesCopy.RemoveAt(i);
                }
            }

            AiAttackHelper.Node_SortLowestHpAndClosest(context, _pathFactory, _unitsRangeCache, alliesCopy);
            return pooledAlliesCopy;
        }

        /// <summary>
        /// Builds two filtered copies of the candidates: every cell aligned with the ally, and the
        /// aligned cells that are also within _optimDistanceToAlly of it. For example, with the
        /// default (2, 3), an aligned cell 4 away from the ally stays only in the first copy. The
        /// optimal copy is tried first, then all aligned cells.
        /// </summary>
        private bool TryGet(AiExecutionContext context, Node playerNode, Node ally, List<Node> candidates, out Node pathTarget, out Node attackTarget)
        {
            using (candidates.Pool(out List<Node> alignedCandidates))
            using (candidates.Pool(out List<Node> optimDistanceCandidates))
            {
                foreach (Node candidate in candidates)
                {
                    if (candidate.IsAligned(ally) == false)
                    {
                        alignedCandidates.Remove(candidate);
                        optimDistanceCandidates.Remove(candidate);
                    }
                    else if (_optimDistanceToAlly.IsInRange(ally.Distance(candidate)) == false)
                    {
                        optimDistanceCandidates.Remove(candidate);
                    }
                }

                SortFarthestToPlayer(playerNode, alignedCandidates);
                SortFarthestToPlayer(playerNode, optimDistanceCandidates);

                if (TryGet(context, playerNode, optimDistanceCandidates, out pathTarget, out attackTarget) == false)
                {
                    if (TryGet(context, playerNode, alignedCandidates, out pathTarget, out attackTarget) == false)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the attack candidates in order and stops at the first one that has a usable
        /// neighbouring cell to stand on. The range lookup's result is not checked here, because
        /// GetPath only gets this far after TryGetRange succeeded.
        /// </summary>
        private bool TryGet(AiExecutionContext context, Node playerNode, List<Node> attackCandidates, out Node pathTarget, out Node attackTarget)
        {
            _unitsRangeCache.TryGetRange(context.agent, out UnitRange range);
            using (PoolableList<Node>.Pool(out List<Node> neighbours))
            {
                foreach (Node attackCandidate in attackCandidates)
                {
                    // Cleared before every fill, so each candidate is judged only by its own
                    // neighbours.
                    neighbours.Clear();
                    context.tacticMap.FillNeighbours(attackCandidate, neighbours);
                    if (TryGet(context, range, playerNode, neighbours, attackCandidate, out pathTarget, out attackTarget))
                    {
                        return true;
                    }
                }
            }

            pathTarget = null;
            attackTarget = null;
            return false;
        }

        /// <summary>
        /// Filters pathCandidates in place: a cell survives only if it is the agent's current node
        /// or computedValidPaths marks it true, and cells missing from that map count as invalid.
        /// The first survivor after SortFarthestToPlayer becomes the standing cell, and
        /// attackCandidate becomes the mine cell.
        /// </summary>
        private bool TryGet(AiExecutionContext context, UnitRange range, Node playerNode, List<Node> pathCandidates, Node attackCandidate, out Node pathTarget, out Node attackTarget)
        {
            for (int i = pathCandidates.Count - 1; i >= 0; i--)
            {
                if (pathCandidates[i] != context.agent.CurrentNode)
                {
                    if (range.computedValidPaths.TryGetValue(pathCandidates[i], out bool isValid) == false || isValid == false)
                    {
                        pathCandidates.RemoveAt(i);
                    }
                }
            }

            if (pathCandidates.IsNullOrEmpty())
            {
                pathTarget = null;
                attackTarget = null;
                return false;
            }

            SortFarthestToPlayer(playerNode, pathCandidates);
            attackTarget = attackCandidate;
            pathTarget = pathCandidates.SafeGet(0);
            return true;
        }

        /// <summary>
        /// Sorts with the closest-to-node comparer, then reverses. For example, nodes at distances
        /// 1, 4 and 2 from the player end up as 4, 2, 1 if the comparer orders by ascending
        /// distance.
        /// </summary>
        private void SortFarthestToPlayer(Node playerNode, List<Node> pathCandidates)
        {
            System.Comparison<Node> comparer = AiPathHelper.GetClosestToNodeComparer(playerNode);
            pathCandidates.Sort(comparer);
            pathCandidates.Reverse();
        }

        /// <summary>
        /// Used when no band finds targets. It paths toward the first ally in the (1, 100) band. If
        /// there is no such ally or the path gives no mine cell, the agent stays put, drops the
        /// mine on a valid neighbour of its own node, and logs an error for each missing target.
        /// </summary>
        private void FallbackStrategy(AiExecutionContext context, UnitRange range, List<Node> allies, out Node pathTarget, out Node attackTarget)
        {
            Node playerNode = GetPlayerTargetNode(context);
            using (SortAllies(context, allies, new Vector2Int(1, 100), playerNode, out List<Node> alliesCopy))
            {
                if (!alliesCopy.IsNullOrEmpty())
                {
                    Node closestAlly = alliesCopy.SafeGet(0);
                    using (PathContext pathToAlly = AiPathHelper.GetPathToAgent(context.tacticMap, _pathFactory, _unitsRangeCache, context.agent, closestAlly))
                    {
                        // The node list is copied before Trim, so the node that follows the new
                        // Target along the untrimmed path can still be read.
                        using (pathToAlly.path.Nodes.Pool(out List<Node> pathNodesCopy))
                        {
                            // A single-node path has no next node to mine, so it goes straight to
                            // the stay-in-place case.
                            if (pathToAlly.path.Nodes.Count > 1)
                            {
                                pathToAlly.Trim();
                                // If Target is not in the copy, IndexOf gives -1 and index 0, the
                                // first path node, is read instead.
                                int currentNodeIndex = pathNodesCopy.IndexOf(pathToAlly.Target);
                                Node attackNodeCandidate = pathNodesCopy.SafeGet(currentNodeIndex + 1);
                                // The next path node is preferred as the mine cell; otherwise the
                                // first neighbour of the new Target that passes the
                                // elevation-aware check is used.
                                if (CanSpawnMine(pathToAlly.Target, context.tacticMap, attackNodeCandidate) || GetFirstNeighbourValidForMine(context, pathToAlly.Target, out attackNodeCandidate))
                                {
                                    pathTarget = pathToAlly.Target;
                                    attackTarget = attackNodeCandidate;
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            Debug.LogError(context.agent.name + " no path target", context.agent.gameObject);
            // With no path target, GetPath sets no path and the mine goes next to the agent's
            // current node.
            pathTarget = null;
            if (GetFirstNeighbourValidForMine(context, context.agent.CurrentNode, out attackTarget) == false)
            {
                Debug.LogError(context.agent.name + " no attack target", context.agent.gameObject);
                attackTarget = null;
            }
        }

        private bool GetFirstNeighbourValidForMine(AiExecutionContext context, Node node, out Node attackTarget)
        {
            using (PoolableList<Node>.Pool(out List<Node> neighbours))
            {
                context.tacticMap.FillNeighbours(node, neighbours);
                // Removing from the back keeps the indices of unvisited neighbours stable.
                for (int i = neighbours.Count - 1; i >= 0; i--)
                {
                    if (CanSpawnMine(node, context.tacticMap, neighbours[i]) == false)
                    {
                        neighbours.RemoveAt(i);
                    }
                }

                // The first valid neighbour is taken; null when none qualify.
                attackTarget = neighbours.SafeGet(0);
                return attackTarget != null;
            }
        }
        /// <summary>
        /// Stricter check for a cell next to where the agent will stand: the mine cell must differ
        /// from agentNode and share its elevation, besides passing the prop and boss checks.
        /// </summary>
        public bool CanSpawnMine(Node agentNode, TacticMapGraph tacticMap, Node candidate)
        {
            return agentNode != candidate && agentNode.HasSameElevation(candidate) && CanSpawnMine(tacticMap, candidate);
        }
    }
}
