/*
 * Builds, scores and picks attacks for an AI-controlled agent on the tactic map. It also plans
 * delayed hits, switches weapons and orders candidate target nodes. Attack factories create
 * AttackContext objects, and Node_Score rates them with the context's own scorer or with the
 * default tally. The score-based selection loops keep a candidate only when it strictly beats the
 * current best, and they dispose the losers, so whoever receives a returned attack must dispose
 * it. Delayed-hit planning runs TargetPlayers and then TargetBarycentres; both share one counter
 * capped by the agent's AttackPoints and add DelayedHit entries to the context's ToFill list.
 */
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.TacticMap.Characters;
using Rentetor.ValleLia.TacticMap.Path;
using Rentetor.ValleLia.Weapons;
using Rentetor.Tools;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.AI
{
    public static class AiAttackHelper
    {
        /// <summary>
        /// Sentinel lowest score. Selection loops start from it and replace only on a strictly
        /// higher score, so any real score, even a negative one, displaces it. Node_GetAttackScore
        /// also returns it for a null attack.
        /// </summary>
        public const int SkipScore = int.MinValue;

        #region Try Get Attack

        /// <summary>
        /// Shorthand that uses the agent's current node as the simulated position, so the attack is
        /// evaluated from where the agent already stands.
        /// </summary>
        public static bool TryGetAttack(AiExecutionContext context, AttackFactory attackFactory, Node node, out AttackContext attack)
        {
            return TryGetAttack(context, attackFactory, context.agent.CurrentNode, node, out attack);
        }

        /// <summary>
        /// On success the caller owns the returned attack. On failure it has already been disposed
        /// and the out value is null.
        /// </summary>
        public static bool TryGetAttack(AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition, Node node, out AttackContext attack)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            // The attack is built and scored while the simulation scope for simulatedPosition is
            // open. The using disposes the scope on every return path, including the early return
            // when the factory yields null.
            using (SimulateAiNodeScope.Pool(context, simulatedPosition))
            {
                attack = attackFactory.CreateAttack(tacticMap, agent, simulatedPosition, node);
                if (attack == null) return false;
                // Success needs a strictly positive score against node. With the default scorer,
                // an attack whose area covers node starts at 2 before target bonuses and maluses.
                // A provoked agent whose attack misses the provoker gets -1 and fails.
                bool canAttack = context.Node_Score(attack, node) > 0;
                if (!canAttack)
                {
                    attack.Dispose();
                    attack = null;
                }
                return canAttack;
            }
        }

        /// <summary>
        /// Feasibility probe only: the attack produced on success is disposed at once, so nothing
        /// is handed to the caller.
        /// </summary>
        public static bool CanAttack(AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition, Node node)
        {
            if (TryGetAttack(context, attackFactory, simulatedPosition, node, out AttackContext attack))
            {
                attack.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Direction-agnostic shorthand; EDirection.None accepts an attack facing any way.
        /// </summary>
        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, Node targetNode, out AttackContext result)
        {
            return TryGetBestAttack(context, attackFactory, targetNode, EDirection.None, out result);
        }

        /// <summary>
        /// First tries a direct attack on targetNode, then falls back to scanning every node in
        /// attack range for the best-scored attack. With EDirection.None any direction is accepted;
        /// otherwise an attack is kept only when its Direction equals requiredDirection. On success
        /// the caller owns result.
        /// </summary>
        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, Node targetNode, EDirection requiredDirection, out AttackContext result)
        {
            if (targetNode == null)
            {
                result = null;
                return false;
            }

            // if we're directly in range of the node attack it
            if (TryGetAttack(context, attackFactory, targetNode, out AttackContext attack))
            {
                // Example: a direct attack with Direction East while North is required is rejected
                // here and disposed below, and the range scan then filters its candidates by
                // North.
                if (requiredDirection == EDirection.None || requiredDirection == attack.Direction)
                {
                    result = attack;
                    return true;
                }
            }
            // Reached both when the direct attack failed, where attack is already null, and when
            // it succeeded facing the wrong way, where it must be released before the scan.
            attack?.Dispose();

            using (PoolableList<Node>.Pool(out List<Node> nodesInRange))
            {
                // The range is computed from the agent's current node aimed at targetNode.
                // GetBestAttack then scores each candidate against targetNode, so covering it
                // earns the node bonus.
                FillAttackRange(context, attackFactory, context.agent.CurrentNode, nodesInRange, targetNode);
                result = GetBestAttack(context, attackFactory, targetNode, requiredDirection, nodesInRange);
                return result != null;
            }
        }

        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition, Node targetNode, out AttackContext result)
        {
            return TryGetBestAttack(context, attackFactory, simulatedPosition, targetNode, EDirection.None, out result);
        }

        /// <summary>
        /// Same search as the overload above, but run with the agent simulated at
        /// simulatedPosition. The scope closes before returning, while the out attack stays with
        /// the caller.
        /// </summary>
        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition, Node targetNode, EDirection requiredDirection, out AttackContext attack)
        {
            bool result;
            using (SimulateAiNodeScope.Pool(context, simulatedPosition))
            {
                result = TryGetBestAttack(context, attackFactory, targetNode, requiredDirection, out attack);
            }
            return result;
        }

        /// <summary>
        /// Builds an attack toward each node in nodesInRange and drops those that don't face
        /// requiredDirection. It keeps the single highest-scored attack and disposes every other;
        /// on ties the earliest node wins. The winner is returned only when its score is above
        /// zero; otherwise it is disposed and null is returned.
        /// </summary>
        public static AttackContext GetBestAttack(AiExecutionContext context, AttackFactory attackFactory, Node targetNode, EDirection requiredDirection, List<Node> nodesInRange)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            AttackContext bestAttack = null;
            int bestScore = SkipScore;
            foreach (Node node in nodesInRange)
            {
                AttackContext attack = tacticMap.ComputeAttack(agent, node, attackFactory);
                if (requiredDirection != EDirection.None && attack.Direction != requiredDirection)
                {
                    attack.Dispose();
                    continue;
                }
                int score = context.Node_Score(attack, targetNode);
                if (score > bestScore)
                {
                    bestAttack?.Dispose();
                    bestScore = score;
                    bestAttack = attack;
                }
                else
                {
                    attack.Dispose();
                }
            }
            // Example: scores -1, 0, 0 first replace SkipScore with -1, then with 0, and the
            // second 0 is not higher. The final 0 fails this test, so that attack is disposed and
            // null is returned.
            if (bestScore > 0)
            {
                return bestAttack;
            }
            bestAttack?.Dispose();
            return null;
        }

        /// <summary>
        /// Adds the nodes covered by attackFactory's range into attackRange, using a throwaway
        /// attack built inside the simulation scope. When no simulatedTarget is given, it aims at
        /// the agent's own current node.
        /// </summary>
        public static void FillAttackRange(AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition, List<Node> attackRange, Node simulatedTarget = null)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            simulatedTarget ??= agent.CurrentNode;
            // The two usings close in reverse order: the temporary attack is disposed first, then
            // the simulation scope.
            using (SimulateAiNodeScope.Pool(context, simulatedPosition))
            using (AttackContext attack = attackFactory.CreateAttack(tacticMap, agent, agent.CurrentNode, simulatedTarget))
            {
                attack.FillNodesInRange(attackRange);
            }
        }

        /// <summary>
        /// Reduces the best attack across moveNodes to its Origin and Pivot. Both are read inside
        /// the using before the attack is disposed, so the caller receives only the nodes and owns
        /// nothing.
        /// </summary>
        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, AttackScorer scorer, List<Node> moveNodes, out Node bestOrigin, out Node bestPivot)
        {
            bool found = TryGetBestAttack(context, attackFactory, scorer, moveNodes, out AttackContext bestAttack, out _);
            if (!found)
            {
                bestOrigin = null;
                bestPivot = null;
                return false;
            }
            using (bestAttack)
            {
                bestOrigin = bestAttack.Origin;
                bestPivot = bestAttack.Pivot;
                return true;
            }
        }

        /// <summary>
        /// Takes the best attack from each candidate move node and keeps the overall winner.
        /// Replacement needs a strictly higher score, so on ties the earliest move node wins. On
        /// true the caller owns bestAttack; when nothing is found, bestAttackScore stays at
        /// SkipScore.
        /// </summary>
        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, AttackScorer scorer, List<Node> moveNodes, out AttackContext bestAttack, out int bestAttackScore)
        {
            bestAttackScore = AiAttackHelper.SkipScore;
            bestAttack = null;
            foreach (Node moveNode in moveNodes)
            {
                bool found = TryGetBestAttack(context, attackFactory, scorer, moveNode, out AttackContext attack, out int score);
                if (!found)
                {
                    attack?.Dispose();
                    continue;
                }
                if (bestAttackScore >= score)
                {
                    attack?.Dispose();
                    continue;
                }
                bestAttackScore = score;

                bestAttack?.Dispose();
                bestAttack = attack;
            }
            return bestAttack != null;
        }

        /// <summary>
        /// Scans every node in attack range from simulatedPosition and scores each through
        /// Node_TryGetAttack, using scorer or Node_Score when scorer is null. Only positive scores
        /// count as found; the strictly highest is kept and all others are disposed. Example:
        /// pivots scoring 3, 5, 5 keep the second pivot, with bestAttackScore 5.
        /// </summary>
        public static bool TryGetBestAttack(AiExecutionContext context, AttackFactory attackFactory, AttackScorer scorer, Node simulatedPosition, out AttackContext bestAttack, out int bestAttackScore)
        {
            bestAttackScore = AiAttackHelper.SkipScore;
            bestAttack = null;
            using (PoolableList<Node>.Pool(out List<Node> nodesInRange))
            {
                FillAttackRange(context, attackFactory, simulatedPosition, nodesInRange);
                foreach (Node node in nodesInRange)
                {
                    // Node_TryGetAttack hands back its attack even when it reports failure, so
                    // both rejection branches below must dispose it.
                    bool found = Node_TryGetAttack(context, attackFactory, simulatedPosition, node, scorer, out AttackContext attack, out int score);
                    if (!found)
                    {
                        attack?.Dispose();
                        continue;
                    }
                    if (bestAttackScore >= score)
                    {
                        attack?.Dispose();
                        continue;
                    }
                    bestAttackScore = score;

                    bestAttack?.Dispose();
                    bestAttack = attack;
                }
            }
            return bestAttack != null;
        }
        #endregion Try Get Attack

        #region Try Get Attack - DelayedHits

        //fill ToFill, with attacks targetting valid target
        public static bool TryGetDelayedHits(AiExecutionContext executionContext, DelayedHitsComputationContext context)
        {
            // Both passes share one counter capped by the agent's AttackPoints, and players are
            // tried before fallback nodes. Example: with 3 attack points and 2 hits planned by
            // TargetPlayers, the second pass stops as soon as its first extra hit brings the count
            // to 3.
            int attackCount = TargetPlayers(executionContext, context);
            attackCount = TargetBarycentres(context, attackCount);
            return attackCount > 0;
        }

        /// <summary>
        /// Walks the player party in its stored order. When a provoker is set, every other player
        /// is skipped.
        /// </summary>
        private static int TargetPlayers(AiExecutionContext executionContext, DelayedHitsComputationContext context)
        {
            int attackCount = 0;
            CharacterParty playerParty = context.playerParty;
            for (int playerIndex = 0, maxPlayerIndex = playerParty.Instances.Count; playerIndex < maxPlayerIndex; playerIndex++)
            {
                CharacterInstance player = playerParty.Instances[playerIndex];
                if (GameObjectExtension.IsNotNull(context.Provoker) && player != context.Provoker)
                {
                    continue;
                }
                // A hit is planned on the player only when the best attack toward its node lists
                // the player among its targets; covering the node alone is not enough.
                if (TryGetBestAttack(executionContext, context.attackFactory, player.CurrentNode, out AttackContext attack) && attack.TargetsContext.HasTarget(player))
                {
                    CharacterInstance agent = context.Agent;
                    // The delayed hit takes the agent's current node, direction and equipped
                    // weapon, together with the attack's pivot and area nodes. The attack is
                    // disposed right after, since only these values are passed on.
                    DelayedHit delayedHit = DelayedHit.Pool(agent, agent.CurrentNode, attack.Pivot, agent.CurrentDirection, attack.AoeContext.Nodes, agent.EquippedWeapon);
                    context.ToFill.Add(delayedHit);
                    attackCount++;
                    attack.Dispose();
                }
                else
                {
                    // Covers both a failed search, where attack is null, and a found attack that
                    // misses the player.
                    attack?.Dispose();

                    // Then try to get best attack of a neighbour of this player to be "safe"
                    using (PoolableList<Node>.Pool(out List<Node> neighboursToAttack))
                    {
                        // Fallback: neighbours of the player's node are tried in the order
                        // FillNeighbours gives. The break means at most one neighbour hit is
                        // planned per player.
                        context.TacticMap.FillNeighbours(player.CurrentNode, neighboursToAttack);
                        foreach (Node neighbour in neighboursToAttack)
                        {
                            if (TryAttack(context, neighbour))
                            {
                                attackCount++;
                                break;
                            }
                        }
                    }
                }
                //exit if we reach max
                if (attackCount >= context.Agent.AttackPoints)
                {
                    break;
                }
            }
            return attackCount;
        }

        /// <summary>
        /// Second pass. Players are taken closest first, and each is aimed at a fallback node from
        /// GetTarget rather than its own node. It returns at once when the first pass already used
        /// every attack point.
        /// </summary>
        private static int TargetBarycentres(DelayedHitsComputationContext context, int attackCount)
        {
            CharacterInstance agent = context.Agent;
            if (attackCount >= agent.AttackPoints)
            {
                return attackCount;
            }

            using (PoolableList<CharacterInstance> pooledPlayers = PoolableList<CharacterInstance>.Pool(context.playerParty.Instances))
            {
                List<CharacterInstance> sortedPlayers = pooledPlayers.List;
                // GetClosest puts a player standing on the agent's node first, then nearer
                // players. Null is passed for the path factory and the range cache.
                SortClosest(agent, context.TacticMap, null, null, sortedPlayers);

                for (int playerIndex = 0, maxPlayerIndex = sortedPlayers.Count; playerIndex < maxPlayerIndex; playerIndex++)
                {
                    CharacterInstance player = sortedPlayers[playerIndex];
                    if (GameObjectExtension.IsNotNull(context.Provoker) && player != context.Provoker)
                    {
                        continue;
                    }
                    // GetTarget can return null, for example with strategy None. TryAttack rejects
                    // null, and the neighbour fallback below is skipped as well.
                    Node target = GetTarget(context, agent.CurrentNode, player);
                    if (TryAttack(context, target))
                    {
                        attackCount++;
                    }
                    else if (target != null)
                    {
                        // Then try to get best attack of a neighbour of this player to be "safe"
                        using (PoolableList<Node>.Pool(out List<Node> neighboursToAttack))
                        {
                            context.TacticMap.FillNeighbours(target, neighboursToAttack);
                            foreach (Node neighbour in neighboursToAttack)
                            {
                                if (TryAttack(context, neighbour))
                                {
                                    attackCount++;
                                    break;
                                }
                            }
                        }
                    }

                    //exit if we reach max
                    if (attackCount >= agent.AttackPoints)
                    {
                        break;
                    }
                }
                return attackCount;
            }
        }

        /// <summary>
        /// Chooses the node to aim a delayed hit at when the player itself was not hit. Barycentre
        /// and OffsetFromMaxRange force one method and None disables the fallback. Any other value
        /// decides by comparing grid distance with the player's MaxMovementPoints.
        /// </summary>
        private static Node GetTarget(DelayedHitsComputationContext context, Node agent, CharacterInstance player)
        {
            int dist = player.CurrentNode.Distance(agent);
            // Example for the default arm: with a player 4 nodes away and 5 movement points, the
            // barycentre is used. At distance 7 the result comes from GetTargetOffsetFromMaxRange.
            return context.fallbackStrategy switch
            {
                EDelayedHitFallbackStrategy.Barycentre => context.TacticMap.Barycentre(agent, player.CurrentNode),
                EDelayedHitFallbackStrategy.OffsetFromMaxRange => GetTargetOffsetFromMaxRange(context, agent, player),
                EDelayedHitFallbackStrategy.None => null,
                _ => (dist <= player.MaxMovementPoints) ? context.TacticMap.Barycentre(agent, player.CurrentNode) : GetTargetOffsetFromMaxRange(context, agent, player),
            };
        }

        /// <summary>
        /// Returns the first candidate after filtering and sorting. SafeGet(0) covers the case
        /// where no node passed IsValidTarget.
        /// </summary>
        private static Node GetTargetOffsetFromMaxRange(DelayedHitsComputationContext context, Node agent, CharacterInstance player)
        {
            using (PoolableList<Node>.Pool(out List<Node> candidates))
            {
                GetDelayedHitsCandidates(context, agent, player, candidates);
                return candidates.SafeGet(0);
            }
        }

        /// <summary>
        /// The local functions capture agent and player, so the map's FillAndSort can filter nodes
        /// with IsValidTarget and order the survivors with CompareTargets.
        /// </summary>
        private static void GetDelayedHitsCandidates(DelayedHitsComputationContext context, Node agent, CharacterInstance player, List<Node> toFill)
        {
            bool predicate(Node n) => IsValidTarget(n, context, agent, player);
            int comparison(Node a, Node b) => CompareTargets(a, b, context, agent, player);
            context.TacticMap.FillAndSort(predicate, comparison, toFill);
        }

        /// <summary>
        /// A node qualifies only if all of these hold: it has no planned hit yet, it lies close to
        /// the straight agent-to-player line, it sits in the distance band around the player's
        /// movement reach, and a delayed-hit attack can be built onto it.
        /// </summary>
        private static bool IsValidTarget(Node n, DelayedHitsComputationContext context, Node agent, CharacterInstance player)
        {
            if (context.HasHitsOnNode(n))
            {
                return false;
            }

            int agentDist = n.Distance(agent);
            int playerDist = n.Distance(player.CurrentNode);
            int agentPlayerDist = agent.Distance(player.CurrentNode);

            // Detour limit: the distance from the agent to n plus the distance from n to the
            // player may be at most 1.5 times the direct distance. Example: a direct distance of 6
            // allows a sum of 9, so a node 4 from the agent and 6 from the player (sum 10) is
            // dropped.
            if (agentDist + playerDist > agentPlayerDist * 1.5f)
            {
                return false;
            }

            // The band is set relative to the player's reach. Example: with MaxMovementPoints 3
            // and offset (1, 2), playerDist must pass InRange for 4 and 5.
            int minDist = player.MaxMovementPoints + context.offsetFromTargetMaxRange.x;
            int maxDist = player.MaxMovementPoints + context.offsetFromTargetMaxRange.y;
            if (!playerDist.InRange(minDist, maxDist))
            {
                return false;
            }

            // This check also rejects nodes whose area is empty or touches forbidden nodes. The
            // probe attack is disposed because only the yes/no answer is needed.
            if (!TryGetAttack(context, n, out AttackContext attack))
            {
                return false;
            }

            attack.Dispose();
            return true;
        }

        /// <summary>
        /// Orders candidates by three keys, each used only when the previous one ties. First comes
        /// the smaller grid detour through the node. Next comes the distance from the player
        /// closest to its MaxMovementPoints, then the smaller world-space detour. A negative result
        /// means a comes first.
        /// </summary>
        private static int CompareTargets(Node a, Node b, DelayedHitsComputationContext context, Node agent, CharacterInstance player)
        {
            //compare on total distance
            int distA = a.Distance(agent) + a.Distance(player.CurrentNode);
            int distB = b.Distance(agent) + b.Distance(player.CurrentNode);
            // Example: a with 3 + 4 = 7 against b with 2 + 6 = 8 gives -1, so a sorts first
            // regardless of the later keys.
            if (distA < distB)
            {
                return -1;
            }
            else if (distA > distB)
            {
                return 1;
            }

            //compare on total distance from max target distance
            int targetDistA = Mathf.Abs(a.Distance(player.CurrentNode) - player.MaxMovementPoints);
            // Example with MaxMovementPoints 4: a node 5 from the player yields 1 and a node 2
            // away yields 2, so the first sorts earlier.
            int targetDistB = Mathf.Abs(b.Distance(player.CurrentNode) - player.MaxMovementPoints);
            if (targetDistA < targetDistB)
            {
                return -1;
            }
            else if (targetDistA > targetDistB)
            {
                return 1;
            }

            //compare on actual position relative to agent/player
            float distVectorA = Vector3.Distance(a.Position, agent.Position) + Vector3.Distance(a.Position, player.CurrentNode.Position);
            // World positions break ties among nodes whose integer grid distances are equal.
            float distVectorB = Vector3.Distance(b.Position, agent.Position) + Vector3.Distance(b.Position, player.CurrentNode.Position);
            if (distVectorA < distVectorB)
            {
                return -1;
            }
            else if (distVectorA > distVectorB)
            {
                return 1;
            }
            
            //equal
            return 0;
        }

        /// <summary>
        /// Plans one delayed hit on target when the delayed-hit checks pass, built the same way as
        /// in TargetPlayers. The using disposes the attack after its pivot and area nodes are
        /// passed to DelayedHit.Pool.
        /// </summary>
        private static bool TryAttack(DelayedHitsComputationContext context, Node target)
        {
            if (!TryGetAttack(context, target, out AttackContext attack))
            {
                return false;
            }
            using (attack)
            {
                CharacterInstance agent = context.Agent;
                DelayedHit delayedHit = DelayedHit.Pool(agent, agent.CurrentNode, attack.Pivot, agent.CurrentDirection, attack.AoeContext.Nodes, agent.EquippedWeapon);
                context.ToFill.Add(delayedHit);
                return true;
            }
        }

        /// <summary>
        /// Delayed-hit variant: it always aims from the agent's current node, opens no simulation
        /// scope and does no scoring. On true the caller owns the attack; on false anything created
        /// has already been disposed.
        /// </summary>
        private static bool TryGetAttack(DelayedHitsComputationContext context, Node target, out AttackContext attack)
        {
            attack = null;
            // A node that HasHitsOnNode reports as already hit is refused, so no second hit is
            // planned onto it.
            if (target == null || context.HasHitsOnNode(target))
            {
                return false;
            }
            CharacterInstance agent = context.Agent;
            attack = context.attackFactory.CreateAttack(context.TacticMap, agent, agent.CurrentNode, target);
            if (attack == null || attack.AoeContext.Nodes.IsNullOrEmpty() || attack.AoeContext.Nodes.ContainsAny(context.forbidden))
            {
                attack?.Dispose();
                return false;
            }
            return true;
        }
        #endregion Try Get Attack - DelayedHits

        /// <summary>
        /// Fills saContext with the map, the user, the target node and the chosen action, then
        /// checks whether the action can apply to targetNode. Types other than the three handled
        /// cases return true.
        /// </summary>
        public static bool TrySetSpecialAction(AiExecutionContext context, SpecialActionProxy specialAction, Node targetNode, SAContext saContext, AttackFactory attackFactory = null)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            saContext.tacticMap = tacticMap;
            saContext.SetUser(agent);
            saContext.targetNode = targetNode;
            saContext.selectedSpecialAction = specialAction;

            switch (specialAction.Type)
            {
                case ESpecialActionType.Attack:
                    // With no attack factory the check passes outright. Otherwise the attack must
                    // score positively on targetNode and the agent must be able to attack; &&
                    // binds tighter than ||, so both conditions belong to the second branch.
                    return !attackFactory || TryGetAttack(context, attackFactory, targetNode, out _) && agent.CanAttack();
                case ESpecialActionType.Mindcontrol:
                    // On success, saContext.characterTarget holds the character found on the node.
                    return tacticMap.TryFindCharacterOnNode(targetNode, out saContext.characterTarget);
                case ESpecialActionType.Hackvehicle:
                    // vehicleTarget is passed by ref, so the map lookup works directly on the
                    // field of saContext.
                    return tacticMap.TryFindVehicleOnNode(targetNode, ref saContext.vehicleTarget);
            }
            return true;
        }

        //Boolean check if we should change weapon, selection is not done by AiAttackHelper
        public static bool EquipWeaponOfSystem(this CharacterInstance agent, WeaponSystem requestedSystem)
        {
            // Returns false without changes when either argument is null or the equipped weapon
            // already belongs to requestedSystem. True therefore means the weapon was actually
            // switched.
            if (agent == null || requestedSystem == null || agent.EquippedWeapon?.Sheet?.System == requestedSystem)
            {
                return false;
            }
            using (PoolableList<WeaponInstance>.Pool(out List<WeaponInstance> weapons))
            {
                agent.FillWeapons(weapons, EWeaponInstanceFilter.None);
                bool found = false;
                // The first weapon of the requested system that can fire gets equipped. If every
                // weapon of that system fails CanFire, the equipped weapon stays as it is and the
                // method returns false.
                foreach (WeaponInstance weapon in weapons)
                {
                    if (weapon.Sheet.System == requestedSystem && weapon.CanFire())
                    {
                        agent.SetWeapon(weapon);
                        found = true;
                        break;
                    }
                }

                return found;
            }
        }

        /// <summary>
        /// Keeps the current weapon when it can fire. Otherwise it equips the first weapon in
        /// FillWeapons order that can, and changes nothing when none can.
        /// </summary>
        public static void EnsureCanFire(CharacterInstance agent)
        {
            if (agent == null || agent.EquippedWeapon.CanFire())
            {
                return;
            }
            using (PoolableList<WeaponInstance>.Pool(out List<WeaponInstance> weapons))
            {
                agent.FillWeapons(weapons, EWeaponInstanceFilter.None);
                foreach (WeaponInstance weapon in weapons)
                {
                    if (weapon.CanFire())
                    {
                        agent.SetWeapon(weapon);
                        return;
                    }
                }
            }
        }

        #region Sort Closest

        /// <summary>
        /// Sorts targets in place by comparing their current nodes with GetClosest; null or empty
        /// lists are left untouched.
        /// </summary>
        public static void SortClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<CharacterInstance> targets)
        {
            if (targets.IsNullOrEmpty()) return;
            targets.Sort((a, b) => GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, a, b));
        }

        public static int GetClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, CharacterInstance target1, CharacterInstance target2, bool allowDifferentAltitude = false)
        {
            return GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, target1.CurrentNode, target2.CurrentNode, allowDifferentAltitude);
        }

        /// <summary>
        /// Comparator chain for two target nodes, where a negative result means target1 ranks
        /// first. Equal nodes tie. A node the agent stands on comes first, then the shorter path,
        /// then the fallback, or plain grid distance when paths tie.
        /// </summary>
        public static int GetClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2, bool allowDifferentAltitude = false, System.Comparison<Node> fallback = null)
        {
            // if targets are the same, obviously they are equidistant
            if (target1 == target2)
            {
                return 0;
            }
            // prio targets on same node
            Node agentCurrentNode = agent.CurrentNode;
            // bool.CompareTo ranks false before true, so a target on the agent's node (false here)
            // sorts first. Example: when target1 is the agent's node and target2 is not,
            // false.CompareTo(true) gives -1.
            int cmp = (agentCurrentNode != target1).CompareTo(agentCurrentNode != target2);
            if (cmp != 0)
            {
                return cmp;
            }
            // custom comparison
            int pathComparison = ComparePathDistance(agent, tacticMap, pathFactory, unitsRangeCache, target1, target2, allowDifferentAltitude);
            // Zero can come from equal path lengths or from equal grid distances in
            // ComparePathDistance's grid-distance branches; either way the fallback decides when
            // supplied.
            if (pathComparison == 0)
            {
                // default comparison
                if (fallback != null)
                {
                    return fallback(target1, target2);
                }
                return CompareNodeDistance(agentCurrentNode, target1, target2);
            }
            return pathComparison;
        }

        /// <summary>
        /// Compares path lengths from the agent to each target. Without a path factory, grid
        /// distance decides. A target with a path ranks before one without, and when neither has a
        /// path, grid distance decides again.
        /// </summary>
        private static int ComparePathDistance(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2, bool allowDifferentAltitude)
        {
            Node agentCurrentNode = agent.CurrentNode;
            if (pathFactory.IsNull())
            {
                return CompareNodeDistance(agentCurrentNode, target1, target2);
            }

            PathContext t1Path = AiPathHelper.GetPathToAgent(tacticMap, pathFactory, unitsRangeCache, agent, target1, allowDifferentAltitude, true);
            PathContext t2Path = AiPathHelper.GetPathToAgent(tacticMap, pathFactory, unitsRangeCache, agent, target2, allowDifferentAltitude, true);
            // Compare(object, object) only checks nullness: a null path sorts after a non-null
            // one, and two non-null paths give 0.
            int nullnessCmp = Compare(t1Path, t2Path);
            if (nullnessCmp != 0)
            {
                return nullnessCmp;
            }
            if (t1Path == null)
            {
                return CompareNodeDistance(agentCurrentNode, target1, target2);
            }
            else
            {
                return Compare(t1Path.Distance, t2Path.Distance);
            }
        }

        private static int CompareNodeDistance(Node currentNode, Node target1, Node target2)
        {
            int dist1 = currentNode.Distance(target1);
            int dist2 = currentNode.Distance(target2);

            return Compare(dist1, dist2);
        }

        /// <summary>
        /// Maps true to 1 and false to 0 and subtracts, so false ranks before true; callers negate
        /// the result to put true first.
        /// </summary>
        public static int Compare(bool i, bool j)
        {
            return (i ? 1 : 0) - (j ? 1 : 0);
        }

        public static int Compare(int i, int j)
        {
            if (i < j)
            {
                return -1;
            }
            if (i > j)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Nullness-only comparison: null goes last, and any two non-null values compare equal,
        /// whatever they contain.
        /// </summary>
        public static int Compare(object a, object b)
        {
            if (a == null && b == null)
            {
                return 0;
            }
            else if (a == null)
            {
                return 1;
            }
            else if (b == null)
            {
                return -1;
            }
            return 0;
        }
        #endregion Sort Closest

        #region Node Targetting

        public static void SortLowestHpAndClosestPrioritizeMiners(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<Node> targets)
        {
            if (targets.IsNullOrEmpty()) return;
            targets.Sort((a, b) => GetLowestHpAndClosestPrioritizeMiners(agent, tacticMap, pathFactory, unitsRangeCache, a, b));
        }

        public static int GetLowestHpAndClosestPrioritizeMiners(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2)
        {
            // Nodes where TryGetUnitOrMinerHp finds nothing keep int.MaxValue, so they sort after
            // nodes with a known HP. Example: HP 12 against nothing gives -1, putting the 12
            // first.
            int hp1 = int.MaxValue;
            int hp2 = int.MaxValue;
            if (tacticMap.TryGetUnitOrMinerHp(target1, out int foundHp1))
            {
                hp1 = foundHp1;
            }
            if (tacticMap.TryGetUnitOrMinerHp(target2, out int foundHp2))
            {
                hp2 = foundHp2;
            }
            int propertyComparison = Compare(hp1, hp2);
            if (propertyComparison == 0)
            {
                return GetClosestPrioritizeMiners(agent, tacticMap, pathFactory, unitsRangeCache, target1, target2);
            }
            return propertyComparison;
        }

        public static void SortClosestPrioritizeMiners(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<Node> targets)
        {
            if (targets.IsNullOrEmpty()) return;
            targets.Sort((a, b) => GetClosestPrioritizeMiners(agent, tacticMap, pathFactory, unitsRangeCache, a, b));
        }

        /// <summary>
        /// Ranks the closer target first. allowDifferentAltitude is passed through to the path
        /// lookups, and only exact distance ties reach the miner check.
        /// </summary>
        public static int GetClosestPrioritizeMiners(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2, bool allowDifferentAltitude = false)
        {
            //prio closest
            int closest = GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, target1, target2, allowDifferentAltitude);
            if (closest == 0)
            {
                //prio miners
                bool miner1 = tacticMap.TryFindMiner(target1, out _);
                bool miner2 = tacticMap.TryFindMiner(target2, out _);
                // Miner nodes come first: the result is -1 when only target1 holds a miner, since
                // false.CompareTo(true) is -1.
                return miner2.CompareTo(miner1);
            }
            return closest;
        }

        /// <summary>
        /// Gets a PoolableList from context.playerNodes, sorted closest first. The caller owns the
        /// returned PoolableList and disposes it; the out list discarded here is the list it hands
        /// out.
        /// </summary>
        public static PoolableList<Node> PoolAndSortClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache)
        {
            return PoolAndSortClosest(context, pathFactory, unitsRangeCache, out _);
        }

        public static PoolableList<Node> PoolAndSortClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, out List<Node> targets)
        {
            PoolableList<Node> poolableTargets = context.playerNodes.Pool(out targets);
            context.Node_SortClosest(pathFactory, unitsRangeCache, targets);
            return poolableTargets;
        }

        public static PoolableList<Node> PoolAndSortLowestHpClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache)
        {
            return PoolAndSortLowestHpClosest(context, pathFactory, unitsRangeCache, out _);
        }

        public static PoolableList<Node> PoolAndSortLowestHpClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, out List<Node> targets)
        {
            // Same pattern as PoolAndSortClosest but with Node_SortLowestHpAndClosest, which puts
            // nodes lacking entity HP before the rest.
            PoolableList<Node> poolableTargets = context.playerNodes.Pool(out targets);
            Node_SortLowestHpAndClosest(context, pathFactory, unitsRangeCache, targets);
            return poolableTargets;
        }

        public static PoolableList<Node> PoolAndSortHighestHpClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, out List<Node> targets)
        {
            PoolableList<Node> poolableTargets = context.playerNodes.Pool(out targets);
            // Nodes with known entity HP come first, higher HP first, and GetClosest breaks ties.
            Node_SortHighestHpAndClosest(context.agent, context.tacticMap, pathFactory, unitsRangeCache, targets);
            return poolableTargets;
        }

        public static PoolableList<Node> PoolVehicleOccupantAndClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, out List<Node> targets)
        {
            PoolableList<Node> poolableTargets = context.playerNodes.Pool(out targets);
            // Nodes holding a character inside a vehicle come first, then the closest.
            Node_SortVehicleOccupantAndClosest(context.agent, context.tacticMap, pathFactory, unitsRangeCache, targets);
            return poolableTargets;
        }

        public static PoolableList<Node> PoolAndSortClosestAllies(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache)
        {
            return PoolAndSortClosestAllies(context, pathFactory, unitsRangeCache, out _);
        }

        public static PoolableList<Node> PoolAndSortClosestAllies(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, out List<Node> targets)
        {
            // Draws from enemyNodes instead of playerNodes, and removes the agent's own node so it
            // does not rank itself. List.Remove drops only the first occurrence.
            PoolableList<Node> poolableTargets = context.enemyNodes.Pool(out targets);
            targets.Remove(context.agent.CurrentNode);
            context.Node_SortClosest(pathFactory, unitsRangeCache, targets);
            return poolableTargets;
        }

        #endregion Node Targetting

        #region Node - AI SPECIFIC

        /// <summary>
        /// Sorts in place with GetClosest; fallback breaks ties that remain after the same-node and
        /// path checks.
        /// </summary>
        public static void Node_SortClosest(this AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<Node> targets, System.Comparison<Node> fallback = null)
        {
            if (targets.IsNullOrEmpty()) return;

            targets.Sort((a, b) => GetClosest(context.agent, context.tacticMap, pathFactory, unitsRangeCache, a, b, fallback: fallback));
        }

        /// <summary>
        /// Scoring hook used by the selection methods. A context-supplied attackScorer replaces the
        /// default scoring entirely and receives only the attack, so targetNode counts only on the
        /// default path.
        /// </summary>
        public static int Node_Score(this AiExecutionContext context, AttackContext attack, Node targetNode = null)
        {
            if(context.attackScorer == null)
            {
                return Node_GetAttackScore(context, attack, targetNode);
            }

            return context.attackScorer(attack);
        }

        /// <summary>
        /// Default score: a null attack gives SkipScore, and a provoked agent whose attack misses
        /// the provoker gets -1; otherwise bonuses and maluses are summed. Example: an area
        /// covering targetNode (+2) that hits two players (+2) and damages one ally (-1) scores 3.
        /// </summary>
        public static int Node_GetAttackScore(this AiExecutionContext context, AttackContext attack, Node targetNode = null)
        {
            if (attack == null)
            {
                return AiAttackHelper.SkipScore;
            }
            if (context.IsProvoked && !attack.IsTarget(context.provoker))
            {
                return -1;
            }
            using (TargetList targets = attack.TargetsContext.GetPoolableTargetList())
            {
                int score = 0;

                // add score if target node is in attack
                if (targetNode != null && attack.AoeContext.Contains(targetNode))
                {
                    score += 2;
                }

                foreach (Target target in targets)
                {
                    // malus for mindcontrol
                    if (target.TargetType == ETargetType.SelfMindControl && !context.mindControlled)
                    {
                        // One such target cancels thirty player bonuses; the malus does not apply
                        // when the agent is already mind-controlled.
                        score -= 30;
                    }
                    // malus/bonus for ally/enemy target
                    Node node = target.GetNode();
                    if (context.IsAlly(node))
                    {
                        // Allies hit without damage cost nothing, and a node that is neither ally
                        // nor player adds nothing.
                        if (target.Damage > 0)
                        {
                            score--;
                        }
                    }
                    else if (context.IsPlayer(node))
                    {
                        score++;
                    }
                }

                return score;
            }
        }

        /// <summary>
        /// List variant. Instead of a flat +2, the earliest-listed node that the area covers earns
        /// (count − index) × prioWeight, and the break means only that one node counts. Example:
        /// with 3 nodes, prioWeight 2 and the first covered node at index 1, the bonus is (3 − 1) ×
        /// 2 = 4. attack must be non-null here.
        /// </summary>
        public static int Node_GetAttackScore(this AiExecutionContext context, AttackContext attack, List<Node> targetNodes, int prioWeight = 2)
        {
            if (context.IsProvoked && !attack.IsTarget(context.provoker))
            {
                return -1;
            }
            int nbTargetNodes = targetNodes.Count;
            using (TargetList targets = attack.TargetsContext.GetPoolableTargetList())
            {
                int score = 0;

                // add score if target node is in attack, take array index into account
                for (int i = 0; i < nbTargetNodes; i++)
                {
                    Node target = targetNodes[i];
                    if (attack.AoeContext.Contains(target))
                    {
                        score += (nbTargetNodes - i) * prioWeight;
                        break;
                    }
                }

                foreach (Target target in targets)
                {
                    // malus for mindcontrol
                    if (target.TargetType == ETargetType.SelfMindControl && !context.mindControlled)
                    {
                        score -= 30;
                    }
                    // malus/bonus for ally/enemy target
                    Node node = target.GetNode();
                    if (context.IsAlly(node))
                    {
                        if (target.Damage > 0)
                        {
                            score--;
                        }
                    }
                    else if (context.IsPlayer(node))
                    {
                        score++;
                    }
                }

                return score;
            }
        }

        /// <summary>
        /// Sorts in place with Node_GetLowestHpAndClosest.
        /// </summary>
        public static void Node_SortLowestHpAndClosest(AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<Node> targets)
        {
            if (targets.IsNullOrEmpty()) return;
            targets.Sort((a, b) => Node_GetLowestHpAndClosest(context, pathFactory, unitsRangeCache, a, b));
        }

        /// <summary>
        /// Nodes where TryGetEntityHp fails sort before nodes where it succeeds
        /// (false.CompareTo(true) is -1), and two failing nodes tie. Among known HP, lower comes
        /// first, and equal HP falls back to GetClosest.
        /// </summary>
        public static int Node_GetLowestHpAndClosest(AiExecutionContext context, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            bool b1 = tacticMap.TryGetEntityHp(target1, out int hp1);
            bool b2 = tacticMap.TryGetEntityHp(target2, out int hp2);
            if (b1 != b2)
            {
                return b1.CompareTo(b2);
            }
            if (!b1)
            {
                return 0;
            }
            int propertyComparison = Compare(hp1, hp2);
            if (propertyComparison == 0)
            {
                return GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, target1, target2);
            }
            return propertyComparison;
        }

        public static void Node_SortHighestHpAndClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<Node> targets)
        {
            if (targets.IsNullOrEmpty()) return;
            targets.Sort((a, b) => Node_GetHighestHpAndClosest(agent, tacticMap, pathFactory, unitsRangeCache, a, b));
        }

        /// <summary>
        /// Mirror of Node_GetLowestHpAndClosest with both results negated: nodes with known HP come
        /// first, higher HP first, and equal HP falls back to GetClosest. Example: HP 20 against 15
        /// gives -1, so 20 sorts first.
        /// </summary>
        public static int Node_GetHighestHpAndClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2)
        {
            bool b1 = tacticMap.TryGetEntityHp(target1, out int hp1);
            bool b2 = tacticMap.TryGetEntityHp(target2, out int hp2);
            if (b1 != b2)
            {
                return -b1.CompareTo(b2);
            }
            if (!b1)
            {
                return 0;
            }
            int propertyComparison = -Compare(hp1, hp2);
            if (propertyComparison == 0)
            {
                return GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, target1, target2);
            }
            return propertyComparison;
        }

        /// <summary>
        /// For each target, tries weapons by index until one can attack it, and keeps whichever
        /// attack's pivot is closest to the agent, comparing with allowDifferentAltitude set. A new
        /// attack replaces the kept one only on a negative comparison, so earlier targets win ties.
        /// On true the caller owns the attack.
        /// </summary>
        public static bool Node_TryGetAttackClosestInRange(this AiExecutionContext context, AttackFactory attackFactory, List<Node> targets, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, out AttackContext attack)
        {
            attack = null;
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            foreach (Node target in targets)
            {
                //equip agent weapon until selected node is in range
                for (int i = 0, nbWeapons = agent.WeaponsCount; i <= nbWeapons; i++)
                {
                    // Indices 0 through WeaponsCount are offered to EquipWeapon, and only those it
                    // accepts are probed. Each branch below breaks after the first weapon that can
                    // attack this target. The agent is left with whatever the last accepted
                    // EquipWeapon call selected.
                    if (agent.EquipWeapon(i))
                    {
                        if (TryGetAttack(context, attackFactory, target, out AttackContext newAttack))
                        {
                            if (attack == null)
                            {
                                attack = newAttack;
                                break;
                            }
                            int comparison = GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, newAttack.Pivot, attack.Pivot, true);
                            if (comparison < 0)
                            {
                                attack?.Dispose();
                                attack = newAttack;
                                break;
                            }
                            else
                            {
                                newAttack.Dispose();
                                break;
                            }
                        }
                    }
                }
            }
            return attack != null;
        }

        public static void Node_SortVehicleOccupantAndClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, List<Node> targets)
        {
            if (targets.IsNullOrEmpty()) return;
            targets.Sort((a, b) => Node_GetVehicleOccupantAndClosest(agent, tacticMap, pathFactory, unitsRangeCache, a, b));
        }

        /// <summary>
        /// Characters inside a vehicle sort first through the negated bool comparison; otherwise
        /// GetClosest decides. An empty node counts the same as a character outside a vehicle.
        /// </summary>
        public static int Node_GetVehicleOccupantAndClosest(CharacterInstance agent, TacticMapGraph tacticMap, PathFactory pathFactory, UnitsRangeCache unitsRangeCache, Node target1, Node target2)
        {
            bool b1 = tacticMap.TryFindCharacterOnNode(target1, out CharacterInstance inst1) && inst1.IsInVehicle();
            bool b2 = tacticMap.TryFindCharacterOnNode(target2, out CharacterInstance inst2) && inst2.IsInVehicle();

            int propertyComparison = -Compare(b1, b2);
            if (propertyComparison != 0)
            {
                return propertyComparison;
            }
            return GetClosest(agent, tacticMap, pathFactory, unitsRangeCache, target1, target2);
        }

        /// <summary>
        /// Builds an attack on pivot from simulatedPosition inside the simulation scope, and scores
        /// it with scorer or with Node_Score given no target node. The attack is handed back
        /// whatever the score, so the caller disposes it on both outcomes; success means a score
        /// above zero.
        /// </summary>
        public static bool Node_TryGetAttack(this AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition, Node pivot, AttackScorer scorer, out AttackContext attack, out int score)
        {
            using (SimulateAiNodeScope.Pool(context, simulatedPosition))
            {
                TacticMapGraph tacticMap = context.tacticMap;
                CharacterInstance agent = context.agent;
                attack = attackFactory.CreateAttack(tacticMap, agent, simulatedPosition, pivot);
                score = scorer != null ? scorer(attack) : context.Node_Score(attack);
                return score > 0;
            }
        }

        public static AttackContext Node_GetBestAttack(this AiExecutionContext context, AttackFactory attackFactory)
        {
            return Node_GetBestAttackInDirection(context, attackFactory, EDirection.None);
        }

        /// <summary>
        /// Same as Node_GetBestAttack, with the agent simulated at simulatedPosition while the
        /// search runs.
        /// </summary>
        public static AttackContext Node_GetBestAttack(this AiExecutionContext context, AttackFactory attackFactory, Node simulatedPosition)
        {
            using (SimulateAiNodeScope.Pool(context, simulatedPosition))
            {
                return Node_GetBestAttackInDirection(context, attackFactory, EDirection.None);
            }
        }

        /// <summary>
        /// Uses a random player node only to get an AttackRangeContext from a probe attack, then
        /// searches that range. Returns null when there is no player node.
        /// </summary>
        public static AttackContext Node_GetBestAttackInDirection(this AiExecutionContext context, AttackFactory attackFactory, EDirection direction)
        {
            Node playerNode = context.playerNodes.Random();
            if (playerNode == null)
            {
                return null;
            }
            using (AttackContext orientationCheck = context.tacticMap.ComputeAttack(context.agent, playerNode, attackFactory))
            using (PoolableList<Node>.Pool())
            {
                AttackRangeContext attackRangeContext = orientationCheck.RangeContext;
                // The search runs inside the using, so rangeContext is used before
                // orientationCheck is disposed.
                return context.Node_GetBestAttackInDirection(attackFactory, attackRangeContext, direction);
            }
        }

        /// <summary>
        /// With EDirection.None, every distinct non-null node of the range is tried; otherwise only
        /// the nodes FillNodes gives for direction. Each candidate is scored without a target node.
        /// The strictly best is kept, ties favour the earlier node, and it is returned only when
        /// its score is positive.
        /// </summary>
        public static AttackContext Node_GetBestAttackInDirection(this AiExecutionContext context, AttackFactory attackFactory, AttackRangeContext rangeContext, EDirection direction)
        {
            AttackContext attack = null;
            int attackScore = AiAttackHelper.SkipScore;
            TacticMapGraph tacticMap = context.tacticMap;
            CharacterInstance agent = context.agent;
            using (PoolableList<Node>.Pool(out List<Node> nodesInRange))
            {
                if (direction == EDirection.None)
                {
                    nodesInRange.AddRangeNotNullNoDuplicate(rangeContext.Nodes);
                }
                else
                {
                    rangeContext.FillNodes(nodesInRange, direction);
                }
                foreach (Node node in nodesInRange)
                {
                    AttackContext compAttack = attackFactory.CreateAttack(rangeContext, tacticMap, agent, agent.CurrentNode, node);
                    int compScore = context.Node_Score(compAttack);
                    if (compScore > attackScore)
                    {
                        attack?.Dispose();
                        attackScore = compScore;
                        attack = compAttack;
                    }
                    else
                    {
                        compAttack.Dispose();
                    }

                }
            }
            if (attackScore > 0)
            {
                return attack;
            }
            attack?.Dispose();
            return null;
        }

        /// <summary>
        /// Returns the first attack, in players order, whose area covers any node in players, and
        /// the caller owns it. Attacks covering none are disposed, and null means no player could
        /// be reached this way.
        /// </summary>
        public static AttackContext Node_AttackAnyInRange(this AiExecutionContext context, AttackFactory attackFactory, List<Node> players)
        {
            TacticMapGraph tacticMap = context.tacticMap;
            CharacterInstance agent = context.agent;
            foreach (Node player in players)
            {
                AttackContext playerAttack = tacticMap.ComputeAttack(agent, player, attackFactory);
                if (playerAttack != null)
                {
                    //we don't need to get the best attack, just to be able to attack any player
                    if (playerAttack.AoeContext.Nodes.ContainsAny(players))
                    {
                        return playerAttack;
                    }
                    playerAttack.Dispose();
                }
            }
            return null;
        }
        #endregion
    }
}
