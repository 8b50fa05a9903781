/*
 * Chooses where a soldier moves and whom it shoots, even when its weapon is on cooldown. GetPath
 * goes through the players in the order the sorting helper returns them. For the first player it
 * can handle, it finds either a move node from which that player can be attacked or the end of a
 * path toward that player, and stores that player in _cachedTarget. GetAttack tries that stored
 * player first, then falls back to scanning every player, so GetPath should run first in a turn.
 */
using System.Collections;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "GatlingSoldier", menuName = "ValleLia/AI/Sheets/GatlingSoldier")]
    public class GatlingSoldier : BaseAiSheet
    {
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private AttackFactory _attackFactory;
        /// <summary>
        /// When false, an agent whose equipped weapon cannot fire gets no path at all that turn.
        /// </summary>
        [SerializeField] private bool _canMoveInCooldown;

        /// <summary>
        /// Reset at the start of every GetPath, so a target from an earlier turn is never reused
        /// when no new one is found.
        /// </summary>
        private Node _cachedTarget;

        public override IEnumerator GetPath(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            _cachedTarget = null;
            if (!agent.EquippedWeapon.CanFire() && !_canMoveInCooldown)
            {
                return null;
            }

            using (PoolableList<Node> players = SortPlayers(context))
            {
                if (!TryGetPathTarget(context, tacticMap, agent, players, out Node pathTarget))
                {
                    return null;
                }

                context.path = _pathFactory.CreatePath(tacticMap, agent, pathTarget);
                return null;
            }
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            // If the attack on the cached player fails, the full scan below runs and checks that
            // player again along with the rest.
            if (_cachedTarget != null)
            {
                if (AiAttackHelper.TryGetAttack(context, _attackFactory, _cachedTarget, out var attackContext))
                {
                    context.attack = attackContext;
                    return null;
                }
            }

            using (PoolableList<Node> players = SortPlayers(context))
            {
                foreach (Node player in players.List)
                {
                    if (AiAttackHelper.TryGetAttack(context, _attackFactory, player, out var attackContext))
                    {
                        context.attack = attackContext;
                        break;
                    }
                }
            }

            return null;
        }

        private PoolableList<Node> SortPlayers(AiExecutionContext context)
        {
            return AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache);
        }

        /// <summary>
        /// Returns false at once when there are no players or the agent has no cached range.
        /// Otherwise each player in order is tried with move nodes first, then with a path toward
        /// it, and the first success wins.
        /// </summary>
        private bool TryGetPathTarget(AiExecutionContext context, TacticMapGraph tacticMap, CharacterInstance agent, PoolableList<Node> players, out Node pathTarget)
        {
            pathTarget = null;
            if (players.List.IsNullOrEmpty() || !_unitsRangeCache.TryGetRange(agent, out var range))
            {
                return false;
            }

            foreach (var player in players.List)
            {
                using (PoolableList<Node> validMoveNodes = PoolableList<Node>.Pool())
                {
                    foreach (Node moveTarget in range.moveNodes)
                    {
                        if (AiAttackHelper.CanAttack(context, _attackFactory, moveTarget, player))
                        {
                            validMoveNodes.List.Add(moveTarget);
                        }
                    }

                    if (validMoveNodes.List.IsNullOrEmpty() == false)
                    {
                        // The last element after this sort is the valid node that the
                        // closest-to-player comparer ranks at the end. That keeps the soldier as
                        // far away as its attack allows, provided the comparer puts nearer nodes
                        // first.
                        validMoveNodes.List.Sort(AiPathHelper.GetClosestToNodeComparer(player));
                        pathTarget = validMoveNodes.List.Last();
                        _cachedTarget = player;
                        return true;
                    }
                }

                // Used only when no move node in range can attack this player; a null path or a
                // path without a target moves on to the next player.
                PathContext fallbackPath = AiPathHelper.GetPathToAgent(tacticMap, _pathFactory, _unitsRangeCache, agent, player);
                if (fallbackPath != null && fallbackPath.Target != null)
                {
                    pathTarget = fallbackPath.Target;
                    _cachedTarget = player;
                    return true;
                }
            }

            return false;
        }
    }
}
