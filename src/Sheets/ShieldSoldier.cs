/*
 * Drives an AI unit that moves next to another unit and applies a status to itself. Each turn
 * GetPath runs ComputePath, which first looks for a unit of context.enemyParty standing one step
 * beyond the agent's reach, then for the first closest-ally node, and otherwise heads for the
 * first node from PoolAndSortClosest. ComputePath may record AttackTarget, which GetAttack
 * consumes after the move before it falls back to the helper's best attack, so GetPath must run
 * before GetAttack. The status is added with a false flag in BeforeMove and with a true flag in
 * TurnEnd and, optionally, in Init, with visual, audio and text feedback around the TurnEnd call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rentetor.ValleLia.Fx;
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.Weapons;
using Rentetor.Tools;
using Rentetor.Tools.Audio;
using Rentetor.Tools.Localization;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "ShieldSoldier", menuName = "ValleLia/AI/Sheets/ShieldSoldier")]
    public class ShieldSoldier : BaseAiSheet
    {
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private AttackFactory _attackFactory;
        [SerializeField] private WeaponSystem _gun;
        [Header("Protection")]
        [SerializeField] private Status _status;
        [SerializeField] private LocalizedStringHandler _feedback;
        [SerializeField] private FxHandle _protectionFx;
        [SerializeField] private Material _fxMaterial;
        [SerializeField] private AudioPlayer _audioPlayer;
        [SerializeField] private AudioEvent _sfx;
        [SerializeField] private string _applyProtectionAnim = "shock";
        [SerializeField] private bool _applyProtectionOnInit = true;
        
        
        /// <summary>
        /// Node chosen during path computation for the follow-up attack. GetPath clears it before
        /// computing, and GetAttack clears it on both of its exits, so a target is not reused by a
        /// later turn.
        /// </summary>
        private Node AttackTarget { get; set; }


        #region Behaviour
        /// <summary>
        /// Adds the configured status with false as second argument before moving; TurnEnd and Init
        /// add the same status with true.
        /// </summary>
        public override IEnumerator BeforeMove (AiExecutionContext context)
        {
            context.agent.AddStatus(_status, false);
            yield break;
        }
        
        public override IEnumerator GetPath (AiExecutionContext context)
        {
            AttackTarget = null;
            // Computed synchronously inside GetPath; ComputePath may also set AttackTarget, which
            // GetAttack reads afterwards.
            context.path = ComputePath(context);
            return null; //No Animation
        }

        public override IEnumerator GetAttack (AiExecutionContext context)
        {
            
            //Quick kill if possible
            if (AttackTarget != null)
            {
                CharacterInstance agent = context.agent;
                TacticMapGraph tacticMap = context.tacticMap;
                // The attack starts from the agent's current node, so it only holds when the
                // target can be hit from wherever the move ended.
                context.attack = _attackFactory.CreateAttack(tacticMap, agent, agent.CurrentNode, AttackTarget);
                
                // An attack that cannot validate is disposed before being dropped, and the
                // fallback attack below is built instead.
                if (!context.attack.CanValidate())
                {
                    context.attack.Dispose();
                    context.attack = null;
                }

                if (context.attack != null)
                {
                    AttackTarget = null;
                    yield break;
                }
            }

            //Fallback attack
            context.attack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory);

            // Also cleared on the fallback path, so the next GetAttack does not try a target
            // picked in this turn.
            AttackTarget = null;
            yield break;
        }

        public override IEnumerator TurnEnd(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            
            // The animation name gates the effect and sound as well: with an empty name neither
            // plays, but the status and text feedback below still happen.
            if (!_applyProtectionAnim.IsNullOrEmpty())
            {
                //Feedbacks
                int sortOrder           = agent.View.Renderer.sortingOrder + 1;
                // The effect is drawn on the agent renderer's sorting layer, one order above it:
                // an agent at order 5 gets the effect at 6, so it shows in front of the character.
                string sortingLayerName = agent.View.Renderer.sortingLayerName;
                // Started on its own coroutine and not awaited, so the effect plays alongside the
                // animation that follows.
                CoroutineHelper.StartCoroutine(FxPlayer.Play(_protectionFx.Get(agent.transform.position, false, sortOrder, sortingLayerName, _fxMaterial)));
                _audioPlayer.SafePlay(_sfx, agent.transform);

                
                //Anim
                yield return agent.View.PlayAnimRoutine(_applyProtectionAnim, agent.CurrentDirection);
            }
            
            // Applied only after the animation finishes; the localized feedback is then awaited
            // before the turn ends.
            agent.AddStatus(_status, true);
            yield return CharacterFeedback.Feedback(_feedback, agent);
        }
        #endregion



        #region Init
        public override IEnumerator Init(CharacterInstance agent)
        {
            // Base initialization runs first, then the gun's weapon is equipped, and the status is
            // added only when _applyProtectionOnInit is set.
            yield return base.Init(agent);

            AiAttackHelper.EquipWeaponOfSystem(agent, _gun);
            
            if (_applyProtectionOnInit)
                agent.AddStatus(_status, true);
        }
        #endregion
        


        #region Behaviour functions
        private PathContext ComputePath(AiExecutionContext context)
        {
            // Equipped again on every path computation, so the attack evaluations below run with
            // the gun's weapon.
            AiAttackHelper.EquipWeaponOfSystem(context.agent, _gun);
            
            // An ally target takes priority; the closest-node search below runs only when
            // TargetAlly finds no node.
            if (TargetAlly(context, out Node targetNode))
            {
                return PathToAlly(context, targetNode);
            }
            
            //Move toward closest node
            using (context.PoolAndSortClosest(_pathFactory, _unitsRangeCache, out var closest))
            {
                // The first entry becomes AttackTarget for GetAttack; the pooled list is released
                // only after the path to it is built.
                AttackTarget = closest.SafeGet(0);
                return AiPathHelper.GetPathToAgent(context.tacticMap, _pathFactory, _unitsRangeCache, context.agent, AttackTarget, false, true);
            }
        }

        /// <summary>
        /// Picks, among reachable nodes at a plus-one offset from the ally, the one whose best
        /// attack scores highest, and records that attack's pivot as AttackTarget. Without any such
        /// node it paths toward the ally itself; when no score beats int.MinValue it takes the
        /// first candidate.
        /// </summary>
        private PathContext PathToAlly(AiExecutionContext context, Node allyNode)
        {
            // Both pooled lists are returned when the using blocks end, including on the early
            // return below.
            using (_unitsRangeCache.PoolReachableNodes(context.agent, out List<Node> reach))
            using (PoolableList<Node>.Pool(out List<Node> valids))
            {
                //If no node to protect ally
                if (!CanReachNodeToProtectAlly(context, allyNode, reach, valids))
                    return AiPathHelper.GetPathToAgent(context.tacticMap, _pathFactory, _unitsRangeCache, context.agent, allyNode, false, true);
                
                //Evaluate the node to reach
                int bestAttackScore = int.MinValue;
                Node destination    = null;
                foreach (Node valid in valids)
                {
                    using (var attack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory, valid))
                    {
                        int weight = AiAttackHelper.Node_GetAttackScore(context, attack, null);
                        // The strict comparison keeps the first candidate among equal scores; for
                        // example, scores 3, 7, 7 pick the second node.
                        if (weight > bestAttackScore)
                        {
                            bestAttackScore   = weight;
                            destination       = valid;
                            // The pivot is read while the attack is still alive; the attack is
                            // disposed when its using block ends.
                            AttackTarget = attack.Pivot;
                        }
                    }
                }
                
                //Invalid, 1st element
                if (destination == null)
                    destination = valids.SafeGet(0);

                //Path
                return AiPathHelper.GetPath(context.tacticMap, _pathFactory, context.agent, destination);
            }
        }

        /// <summary>
        /// Returns the ally node to move toward: TryGetPlusOne's pick first, otherwise the first
        /// entry of the closest-allies list. Returns false only when that list yields no node.
        /// </summary>
        private bool TargetAlly(AiExecutionContext context, out Node targetNode)
        {
            //Lazy Check : similar to FAKER case
            if (TryGetPlusOne(context, out CharacterInstance plusOneAlly))
            {
                targetNode = plusOneAlly.CurrentNode;
                return true;
            }
            
            //Full search
            using (context.PoolAndSortClosestAllies(_pathFactory, _unitsRangeCache, out var closestAllyNodes))
            {
                targetNode = closestAllyNodes.SafeGet(0);
                return targetNode != null;
            }
        }

        /// <summary>
        /// Collects units of context.enemyParty that stand outside the agent's reachable nodes but
        /// at a plus-one offset from one of them, with a reachable node beside them. Among those it
        /// keeps the unit whose own path to its nearest player unit is shortest.
        /// </summary>
        private bool TryGetPlusOne(AiExecutionContext context, out CharacterInstance pick)
        {
            using (_unitsRangeCache.PoolReachableNodes(context.agent, out var agentReachingNodes))
            using (PoolableList<CharacterInstance>.Pool(out List<CharacterInstance> validAllies))
            {
                pick = null;
                
                //Search for all PlusOne ally
                foreach (CharacterInstance ally in context.enemyParty.Instances)
                {
                    //Already protected (not really taking an impact compared to the cost of computing paths
                    if (agentReachingNodes.Contains(ally.CurrentNode))
                        continue;
                    
                    // The cheap adjacency test runs first, so the costly path computations inside
                    // CanReachNodeToProtectAlly only happen for units that pass it.
                    if (IsAtRangePlusOne(ally.CurrentNode, agentReachingNodes) && CanReachNodeToProtectAlly(context, ally.CurrentNode, agentReachingNodes))
                        validAllies.Add(ally);
                }
                
                //No valid allies
                if (validAllies.IsNullOrEmpty())
                    return false;

                //Pick closest to player unit (to keep the more remote as a last protection
                pick = GetClosestToPlayerUnit(context, validAllies);
            }
            
            // pick is assigned inside the using block, so the result outlives the pooled lists
            // being released.
            return pick.IsNotNull();
        }

        private bool IsAtRangePlusOne(Node node, List<Node> range)
        {
            // Linear scan that is true as soon as any reachable node is at a plus-one offset; an
            // empty range gives false.
            foreach (Node inRange in range)
            {
                if (IsPlusOneDistance(node, inRange))
                    return true;
            }

            return false;
        }

        private bool IsPlusOneDistance(Node n, Node node)
        {
            // Only three exact offsets pass: (1,0,0), (0,1,0) and (1,1,1). For example, (1,1,0) or
            // (-1,0,0) fail, and the order of the two arguments decides which vector is tested.
            Vector3Int vector = node.Vector(n); //Local map is the coord
            
            if (vector == Vector3Int.right || vector == Vector3Int.up || vector == new Vector3Int(1, 1, 1))
                return true;

            return false;
        }

        /// <summary>
        /// Only checks for a single hit at PlusOne, not up to PlusTwo
        /// to confirm an attack can be landed, the path has to be untaken and
        /// approximated for a whole attack
        /// </summary>
        private bool CanReachNodeToProtectAlly(AiExecutionContext context, Node ally, List<Node> range)
        {
            TacticMapGraph tacticMap = context.tacticMap;
            CharacterInstance agent  = context.agent;
                    
            //We search for node we may attack from
            foreach (Node inRange in range)
            {
                //Not near ally
                if (!IsPlusOneDistance(ally, inRange))
                    continue;
                        
                // Returns at the first adjacent reachable node whose path exists and has a
                // distance above zero; a missing or zero-distance path does not count.
                PathContext path = AiPathHelper.GetPath(tacticMap, _pathFactory, agent, inRange);
                if (path != null && path.Distance > 0)
                    return true;
            }
                    
            //None found
            return false;
        }
        
        /// <summary>
        /// Only checks for a single hit at PlusOne, not up to PlusTwo
        /// to confirm an attack can be landed, the path has to be untaken and
        /// approximated for a whole attack
        /// </summary>
        private bool CanReachNodeToProtectAlly(AiExecutionContext context, Node ally, List<Node> range, List<Node> validDestinations)
        {
            TacticMapGraph tacticMap = context.tacticMap;
            CharacterInstance agent  = context.agent;
            bool result              = false;    
            
            //We search for node we may attack from
            foreach (Node inRange in range)
            {
                //Not near ally
                if (!IsPlusOneDistance(inRange, ally))
                    continue;
                        
                // Unlike the other overload, every node is checked and each qualifying one is
                // recorded. IsPlusOneDistance receives the candidate node first and the ally
                // second here, the reverse of the other overload's argument order.
                PathContext path = AiPathHelper.GetPath(tacticMap, _pathFactory, agent, inRange);
                if (path != null && path.Distance > 0)
                {
                    result = true;
                    // The recorded nodes form the candidate list that PathToAlly scores.
                    validDestinations.AddNotNullNoDuplicate (inRange);
                }
            }
                    
            return result;
        }

        /// <summary>
        /// Makes each ally the context agent in turn, so the closest-unit search and the path run
        /// from that ally's position, and restores the original agent after each iteration. The
        /// ally with the shortest path wins, ties keep the earlier ally, and an empty list returns
        /// null.
        /// </summary>
        private CharacterInstance GetClosestToPlayerUnit(AiExecutionContext context, List<CharacterInstance> validAllies)
        {
            CharacterInstance me = context.agent;
            int closestDistance         = int.MaxValue;
            CharacterInstance closest   = null;

            foreach (CharacterInstance ally in validAllies)
            {
                //Overwrite context.agent
                context.agent = ally;
                
                using (context.PoolAndSortClosest(_pathFactory, _unitsRangeCache, out var closestPlayers))
                {
                    //Path : Cost of allocations
                    var path = AiPathHelper.GetPathToAgent(context.tacticMap, _pathFactory, _unitsRangeCache, context.agent, closestPlayers[0], true, true);

                    //CompareDist
                    if (path.Distance < closestDistance)
                    {
                        closestDistance = path.Distance;
                        closest = ally;
                    }
                }
                
                //Restore
                context.agent = me;
            }
            
            return closest;
        }
        #endregion
    }
}
