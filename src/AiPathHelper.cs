/*
 * Chooses movement paths and target nodes for AI agents on the tactic map. GetPath keeps one
 * computed path per agent and target node in a shared static list. GetPathToAgent builds on
 * GetPath: it tries the target's neighbours first, then attack origins and move nodes from a
 * UnitsRangeCache. The GetTarget overloads pick one node either by filtering and sorting or by the
 * highest score, and the Comparison builders and Compare methods supply the orderings they sort
 * by. A cached path stays in the list until ClearCache, so repeated calls for the same agent and
 * target return the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rentetor.ValleLia.Attacks;
using Rentetor.ValleLia.Graphs.Data;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.Pathfinding.Data;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.TacticMap.Path;
using Rentetor.ValleLia.TacticMap.SpecialAction;
using Rentetor.Tools;
using UnityEngine;
using Object = UnityEngine.Object;


namespace Rentetor.ValleLia.AI
{
    public static class AiPathHelper
    {
        /// <summary>
        /// Lowest possible int. The scorer overload of GetTarget starts from it and needs a
        /// strictly higher score, so a node scored SkipScore is never picked.
        /// </summary>
        public const int SkipScore = int.MinValue;

        /// <summary>
        /// Pairs an agent and a target node with the path computed for them.
        /// </summary>
        private class PathCacheEntry : IPoolable
        {
            public CharacterInstance agent;
            public Node target;
            public PathContext path;

            public PathCacheEntry()
            {
            }

            public PathCacheEntry(CharacterInstance agent, Node target, PathContext path)
            {
                this.agent = agent;
                this.target = target;
                this.path = path;
            }

            public bool Matches(CharacterInstance agent, Node target)
            {
                return this.agent == agent && this.target == target;
            }

            public void Prepare()
            {
            }

            /// <summary>
            /// Hands the held path back to StaticPooler, so a path once returned from the cache
            /// belongs to the pooler after its entry is reset.
            /// </summary>
            public void ResetElement()
            {
                agent = null;
                target = null;
                StaticPooler.Free(path);
                path = null;
            }

            public override string ToString()
            {
                return "Target: " + target + " | Path: " + path;
            }
        }

        static List<PathCacheEntry> _cache;
        
        /// <summary>
        /// Created on first use with room for 100 entries; that is only the starting capacity, and
        /// the list grows past it.
        /// </summary>
        static List<PathCacheEntry> Cache => _cache ??= new(100);
        
        /// <summary>
        /// Entries are removed only here; without this call a cached path is returned for the same
        /// agent and target however the agent or map have changed since.
        /// </summary>
        public static void ClearCache()
        {
            Cache.FreeAndClear();
        }

        /// <summary>
        /// Linear search by agent and target node. The map and factory are not part of the key, so
        /// a hit returns the path built with the arguments of the first call. A null result from
        /// ComputePath is cached too, so an unreachable target is not recomputed.
        /// </summary>
        public static PathContext GetPath(TacticMapGraph tacticMap, PathFactory pathFactory, CharacterInstance agent, Node target)
        {
            foreach(PathCacheEntry cache in Cache)
            {
                if(cache.Matches(agent, target))
                {
                    return cache.path;
                }
            }

            PathContext path = tacticMap.ComputePath(agent, target, pathFactory);
            PathCacheEntry entry = new (agent, target, path);
            Cache.Add(entry);
            return path;
        }
        
        /// <summary>
        /// Looks for a path ending next to the target agent's node, falling back on the agent's
        /// UnitRange when no neighbour gives one.
        /// </summary>
        public static PathContext GetPathToAgent(TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, CharacterInstance agent, Node targetAgentNode, bool allowDifferentAltitude = false, bool includeValidAttackOrigins = true)
        {
            PathContext bestPath = null;
            using (PoolableList<Node>.Pool(out List<Node> neighboursNodes))
            {
                tacticMap.FillNeighbours(targetAgentNode, neighboursNodes);
                // Unless allowed, drops neighbours on another altitude than the target; the loop
                // runs backwards so RemoveAt does not shift indices still to be visited.
                if (!allowDifferentAltitude)
                {
                    int altitude = targetAgentNode.GetAltitude();
                    for (int i = neighboursNodes.Count - 1; i >= 0; i--)
                    {
                        if (neighboursNodes[i].GetAltitude() != altitude)
                        {
                            neighboursNodes.RemoveAt(i);
                        }
                    }    
                }
                
                // An agent already beside the target gets the cached path to its own node rather
                // than a move.
                if(neighboursNodes.Contains(agent.CurrentNode))
                {
                    return GetPath(tacticMap, pathFactory, agent, agent.CurrentNode);
                }

                foreach(Node node in neighboursNodes)
                {
                    PathContext newPath = GetPath(tacticMap, pathFactory, agent, node);
                    // Zero-distance paths are skipped, and strict < keeps the first of equally
                    // short neighbours in FillNeighbours order.
                    if(newPath != null && newPath.Distance != 0 && (bestPath == null || newPath.Distance < bestPath.Distance))
                    {
                        bestPath = newPath;
                    }
                }
            }
            
            // The fallback runs only when no neighbour gave a path and a range is cached for the
            // agent.
            if(bestPath == null && unitsRangeCache != null && unitsRangeCache.TryGetRange(agent, out UnitRange range))
            {
                if (includeValidAttackOrigins)
                {
                    // The pooled list of attack origins for the target node is released when the
                    // block ends, including on the early returns.
                    using (range.PoolOriginsAttackTargetInAoe(targetAgentNode, out List<Node> attackOrigins))
                    {

                        if (attackOrigins.Contains(agent.CurrentNode))
                        {
                            return GetPath(tacticMap, pathFactory, agent, agent.CurrentNode);
                        }

                        if (!allowDifferentAltitude)
                        {
                            for (int i = attackOrigins.Count - 1; i >= 0; i--)
                            {
                                if (attackOrigins[i].GetAltitude() != targetAgentNode.GetAltitude())
                                {
                                    attackOrigins.RemoveAt(i);
                                }
                            }
                        }

                        // Tries origins in the order GetClosestInRange picks them, removing each
                        // so the loop ends; origins with no path or a path the agent cannot walk
                        // are skipped.
                        while (!attackOrigins.IsNullOrEmpty())
                        {
                            Node closestOrigin = agent.CurrentNode.GetClosestInRange(agent.CurrentNode, attackOrigins);
                            attackOrigins.Remove(closestOrigin);
                            
                            PathContext newPath = GetPath(tacticMap, pathFactory, agent, closestOrigin);
                            if (newPath != null && agent.CanWalk(newPath))
                            {
                                return newPath;
                            }
                        }
                    }
                }

                // With no non-null move node there is nothing to approach, so the method gives up
                // with null.
                if (!range.moveNodes.HasElementNotNull())
                {
                    return null;
                }
                
                // Otherwise moves towards the target through the move node GetClosestInRange picks
                // for the target node. That node is kept only on the same altitude unless another
                // altitude is allowed, and only if the agent can walk the path.
                Node targetNode = agent.CurrentNode.GetClosestInRange(targetAgentNode, range.moveNodes);
                if (allowDifferentAltitude || targetNode.GetAltitude() == targetAgentNode.GetAltitude())
                {
                    PathContext newPath = GetPath(tacticMap, pathFactory, agent, targetNode);

                    if (newPath != null && agent.CanWalk(newPath))
                    {
                        return newPath;
                    }
                }
            }

            // Non-null only when a neighbour path was found, since the fallback runs only when
            // bestPath is null; that neighbour path has had no CanWalk check.
            return bestPath;
        }

        /// <summary>
        /// Picks random nodes in the movement range, removing each after one try, until one yields
        /// a path, and returns null if none does. These paths come from ComputePath directly and
        /// are not added to the cache.
        /// </summary>
        public static PathContext GetRandomPathInMovementRange(TacticMapGraph tacticMap, PathFactory pathFactory, CharacterInstance agent)
        {
            using(PoolableList<Node> nodes = PoolableList<Node>.Pool())
            {
                tacticMap.FillNodesInRange(agent, nodes.List);
                PathContext path = null;
                while(path == null && !nodes.List.IsNullOrEmpty())
                {
                    Node node = nodes.List.Random();
                    nodes.List.Remove(node);
                    path = tacticMap.ComputePath(agent, node, pathFactory);
                }

                return path;
            }
        }

        public static Node GetTarget(TacticMapGraph tacticMap, Predicate<Node> predicate, Comparison<Node> comparison)
        {
            using (PoolableList<Node>.Pool(out List<Node> candidates))
            {
                tacticMap.FillAndSort(predicate, comparison, candidates);
                return candidates.SafeGet(0);
            }
        }
        
        /// <summary>
        /// A null predicate keeps every node, and a null comparison keeps list order. List.Sort is
        /// not stable, so among nodes the comparison rates equal, which one comes first is not
        /// fixed.
        /// </summary>
        public static Node GetTarget(List<Node> nodes, Predicate<Node> predicate, Comparison<Node> comparison)
        {
            using (PoolableList<Node>.Pool(out List<Node> candidates))
            {
                if (predicate == null)
                {
                    candidates.AddRange(nodes);   
                }
                else
                {
                    foreach(Node node in nodes)
                    {
                        if(predicate(node))
                        {
                            candidates.Add(node);
                        }
                    }    
                }
                if(comparison != null)
                {
                    candidates.Sort(comparison);
                }
                return candidates.SafeGet(0);
            }
        }

        public static Comparison<T> CombineComparison<T>(this Comparison<T> mainComparison, Comparison<T> comparison)
        {
            return (a, b) => mainComparison.CombineCompare(a, b, comparison);
        }
        
        /// <summary>
        /// Main order first; on a tie, trueComparison when the predicate holds for both items, else
        /// falseComparison.
        /// </summary>
        public static Comparison<T> CombineBranchComparison<T>(this Comparison<T> mainComparison, Predicate<T> predicate, Comparison<T> trueComparison, Comparison<T> falseComparison)
        {
            return (a, b) => mainComparison.CombineBranchCompare(a, b, predicate, trueComparison, falseComparison);
        }
        
        public static Comparison<T> BranchComparison<T>(this Comparison<T> mainComparison, Predicate<T> predicate, Comparison<T> trueComparison)
        {
            return (a, b) => mainComparison.BranchCompare(a, b, predicate, trueComparison);
        }

        /// <summary>
        /// Each builder captures its arguments in a closure; the compared values, such as an
        /// agent's CurrentNode or the dictionary's paths, are read when the comparison runs.
        /// </summary>
        public static Comparison<Node> GetClosestToNodeComparer(Node agent)
        {
            return (n1, n2) => CompareClosestToNode(agent, n1, n2);
        }
        
        public static Comparison<Node> GetClosestToTargetAndAgent(CharacterInstance agent, Node target)
        {
            return (n1, n2) => CompareClosestToTargetAndAgent(agent, target, n1, n2);
        }
        
        public static Comparison<Node> GetFarthestToTargetCloseToAttacker(Node attacker, Node target)
        {
            return (n1, n2) => CompareFarthestToTargetCloseToAttacker(attacker, target, n1, n2);
        }
        
        public static Comparison<Node> GetShortestPath(Node agentNode, Dictionary<Node, PathContext> paths)
        {
            return (n1, n2) => CompareShorterPath(agentNode, paths, n1, n2);
        }
        
        public static Comparison<Node> GetAligned(Node agentNode)
        {
            return (n1, n2) => CompareIsAligned(agentNode, n1, n2);
        }
        
        public static Comparison<Node> GetIsInRange(HashSet<Node> range)
        {
            return (n1, n2) => CompareIsInRange(range, n1, n2);
        }

        
        /// <summary>
        /// A null comparison counts as a tie, so a null mainComparison hands every pair to
        /// comparison and two nulls give 0.
        /// </summary>
        public static int CombineCompare<T>(this Comparison<T> mainComparison, T a, T b, Comparison<T> comparison)
        {
            int comparisonResult = mainComparison?.Invoke(a, b) ?? 0;
            if (comparisonResult != 0)
            {
                return comparisonResult;
            }

            return comparison?.Invoke(a, b) ?? 0;
        }
        
        /// <summary>
        /// Unlike CombineCompare, only mainComparison is null-checked here; the predicate and both
        /// branch comparisons are invoked directly.
        /// </summary>
        public static int CombineBranchCompare<T>(this Comparison<T> mainComparison, T a, T b, Predicate<T> predicate, Comparison<T> trueComparison, Comparison<T> falseComparison)
        {
            int comparisonResult = mainComparison?.Invoke(a, b) ?? 0;
            if (comparisonResult != 0)
            {
                return comparisonResult;
            }
            
            return falseComparison.BranchCompare(a, b, predicate, trueComparison);
        }
        
        public static int BranchCompare<T>(this Comparison<T> mainComparison, T a, T b, Predicate<T> predicate, Comparison<T> trueComparison)
        {
            // Both items must pass for trueComparison to apply; a mixed pair uses mainComparison.
            if (predicate(a) && predicate(b))
            {
                return trueComparison(a, b);
            }
            
            return mainComparison(a, b);
        }

        public static int CompareClosestToNode(Node agent, Node n1, Node n2)
        {
            float d1 = n1.Distance(agent);
            float d2 = n2.Distance(agent);
            if (d1 < d2)
            {
                return -1;
            }

            if (d1 > d2)
            {
                return 1;
            }

            return 0;
        }
        
        /// <summary>
        /// Nearest to target first; equal target distances are broken by distance to the agent's
        /// current node.
        /// </summary>
        public static int CompareClosestToTargetAndAgent(CharacterInstance agent, Node target, Node n1, Node n2)
        {
            float d1 = n1.Distance(target);
            float d2 = n2.Distance(target);
            if (d1 < d2)
            {
                return -1;
            }

            if (d1 > d2)
            {
                return 1;
            }

            return GetClosestToNodeComparer(agent.CurrentNode).Invoke(n1, n2);
        }
        
        /// <summary>
        /// Higher score first, where the score is distance to target minus half the distance to
        /// attacker, floored at 0. A node 6 from the target and 4 from the attacker scores 4, and
        /// one 3 and 2 away scores 2, so the first comes first. A node 1 from the target and 4 from
        /// the attacker scores 0, tying with every other floored node.
        /// </summary>
        public static int CompareFarthestToTargetCloseToAttacker(Node attacker, Node target, Node n1, Node n2)
        {
            float nd1 = n1.Distance(target);
            float nd2 = n2.Distance(target);
            
            float ad1 = n1.Distance(attacker);
            float ad2 = n2.Distance(attacker);

            float c1 = Mathf.Max(nd1 - (0.5f * ad1), 0f);
            float c2 = Mathf.Max(nd2 - (0.5f * ad2), 0f);
            
            if (c1 > c2)
            {
                return -1;
            }

            if (c1 < c2)
            {
                return 1;
            }

            return 0;
        }
        
        public static int CompareShorterPath(Node agentNode, Dictionary<Node, PathContext> paths, Node n1, Node n2)
        {
            // A missing entry and a cached null path (an unreachable node) both count as
            // int.MaxValue, so they sort last.
            int c1 = paths.TryGetValue(n1, out PathContext p1) ? p1?.Distance ?? int.MaxValue : int.MaxValue;
            int c2 = paths.TryGetValue(n2, out PathContext p2) ? p2?.Distance ?? int.MaxValue : int.MaxValue;
            if (c1 < c2)
            {
                return -1;
            }

            if (c1 > c2)
            {
                return 1;
            }

            return GetClosestToNodeComparer(agentNode).Invoke(n1, n2);
        }
        
        /// <summary>
        /// The CompareTo operands are swapped so true sorts before false: with n1 aligned and n2
        /// not, false.CompareTo(true) is -1 and n1 comes first.
        /// </summary>
        public static int CompareIsAligned(Node agentNode, Node n1, Node n2)
        {
            return agentNode.IsAligned(n2).CompareTo(agentNode.IsAligned(n1));
        }
        
        /// <summary>
        /// Same swapped CompareTo as CompareIsAligned, putting nodes inside the range first.
        /// </summary>
        public static int CompareIsInRange(HashSet<Node> range, Node n1, Node n2)
        {
            return range.Contains(n2).CompareTo(range.Contains(n1));
        }

        /// <summary>
        /// Returns the highest-scoring node. Strict &gt; keeps the first of equal scores, and an
        /// empty list, or one where every node scores SkipScore, gives null.
        /// </summary>
        public static Node GetTarget(List<Node> nodes, NodeScorer scorer)
        {
            int bestScore = SkipScore;
            Node bestNode = null;

            foreach (Node node in nodes)
            {
                int score = scorer(node);
                if (bestScore < score)
                {
                    bestNode = node;
                    bestScore = score;
                }
            }

            return bestNode;
        }
    }
}
