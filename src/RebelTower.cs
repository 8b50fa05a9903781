/*
 * AI sheet that does no movement or direct attack of its own and instead marks living player units
 * with a status and queues delayed hits on them. TryGetDelayedHits picks the provoker if it is
 * among the living units, otherwise up to _maxTargets random living units. Before BeforeMove,
 * GetAttack and TryGetDelayedHits, CleanStatuses finds units carrying the marking status that are
 * no longer the target of any hit in the shared _delayedHits list and calls AddStatus on them with
 * false. The zone helpers try random pivots up to _maxRandomIterations times and accept an area
 * only if it lies in the zone, touches no Tower prop and overlaps no delayed hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.LevelBuilding;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.Weapons;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI
{
    [CreateAssetMenu(
        fileName = "RebelTower",
        menuName = "ValleLia/AI/Sheets/RebelTower")]
    public class RebelTower : BaseAiSheet
    {
        [SerializeField] private AttackFactory _attackFactory;
        [SerializeField] private DelayedHitsListValue _delayedHits;
        [SerializeField] private CharacterParty _playerParty;
        [SerializeField] private Status _delayedHitTargetStatus;

        /// <summary>
        /// Caps random targets: with 5 living units and a cap of 3, three are picked; with 2 living
        /// units, both are picked.
        /// </summary>
        [SerializeField] private int _maxTargets = 3;

        [SerializeField] private List<AttackZone> _attackZones;
        [Header("Obsolete")]
        [SerializeField] private int _maxRandomIterations = 100;

        public override IEnumerator BeforeMove(AiExecutionContext context)
        {
            CleanStatuses(context);
            return base.BeforeMove(context);
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            CleanStatuses(context);
            return base.GetAttack(context);
        }

        public override bool TryGetDelayedHits(AiExecutionContext context)
        {
            CleanStatuses(context);

            // Both pooled lists are returned when the using block ends, including on the early
            // false return.
            using (_playerParty.PoolActualPlayerUnitsAlive(out List<CharacterInstance> units))
            using (PoolableList<CharacterInstance>
                       .Pool(out List<CharacterInstance> targets))
            {
                if (units.IsNullOrEmpty()) return false;

                // Taking the minimum keeps the request within the number of living units, e.g. 2
                // living with a cap of 3 gives 2.
                int targetCount = Mathf.Min(units.Count, _maxTargets);
                //If somehow the Tower is targeted, we need to lock it to that target
                if (context.provoker != null && units.Contains(context.provoker))
                {
                    // A provoker becomes the only target, whatever the target count is.
                    targets.Add(context.provoker);
                }
                else
                {
                    units.FillRandoms(targetCount, targets);
                }

                foreach (CharacterInstance target in targets)
                {
                    // Each target is marked, then gets a pooled hit facing the tower's current
                    // direction, added to the context's list.
                    target.AddStatus(context.agent, _delayedHitTargetStatus);
                    DelayedHit hit = DelayedHit.Pool(context.agent, target);
                    hit.direction = context.agent.CurrentDirection;

                    context.delayedHits.Add(hit);
                }

                // Reports whether any hit was queued this call.
                return targets.Count > 0;
            }
        }


        /// <summary>
        /// The caller owns the returned pooled list and must dispose it; nodes are gathered around
        /// the agent's node with no direction.
        /// </summary>
        private PoolableList<Node> PoolNodes(AiExecutionContext context, AoEPatron zone)
        {
            var pooled = PoolableList<Node>.Pool();
            context.tacticMap.FillAoeNodes(zone, context.agent.CurrentNode, EDirection.Unspecified,
                pooled.List);
            return pooled;
        }

        private bool GetHit(AiExecutionContext context, AttackRangeContext range, List<Node> nodesInZone,
            List<Node> validPivots)
        {
            // Each try draws a fresh random pivot; the first valid one stops the loop, and if the
            // limit is 0 the result is false at once.
            for (int i = 0; i < _maxRandomIterations; i++)
            {
                if (GetRandomHit(context, range, nodesInZone, validPivots)) return true;
            }

            return false;
        }

        private bool GetRandomHit(AiExecutionContext context, AttackRangeContext range,
            List<Node> nodesInZone, List<Node> validPivots)
        {
            CharacterInstance agent = context.agent;
            Node pivot = validPivots.Random();

            // The attack context is disposed when the block ends, after the hit has been built
            // from its pivot and nodes.
            using (AttackContext attack = _attackFactory.CreateAttack(range,
                       context.tacticMap, agent, agent.CurrentNode, pivot))
            {
                bool isValid = IsValid(context, nodesInZone, attack);

                if (isValid)
                {
                    // A hit is queued only for a valid area, so a failed try leaves the context's
                    // hits unchanged.
                    DelayedHit hit = DelayedHit.Pool(agent, agent.CurrentNode,
                        attack.Pivot, agent.CurrentDirection, attack.AoeContext.Nodes,
                        agent.EquippedWeapon);
                    context.delayedHits.Add(hit);
                }

                return isValid;
            }
        }

        private bool IsValid(AiExecutionContext context, List<Node> nodesInZone, AttackContext attack)
        {
            // The area as a whole must pass the zone check before any per-node test runs.
            if (!nodesInZone.Contains(attack.AoeContext.Nodes)) return false;

            foreach (Node node in attack.AoeContext.Nodes)
            {
                // Rejects the area if any node holds a Tower prop, already has a pending hit from
                // this agent's sheet, or is covered by a hit queued earlier in this same turn.
                if (context.tacticMap.TryFindPropModule(node, out TacticMap.Props.Tower _)) return false;
                if (_delayedHits.HasHitsOnNodeFrom(node, context.agent.Sheet)) return false;

                foreach (DelayedHit hit in context.delayedHits)
                {
                    if (hit.nodes.Contains(node)) return false;
                }
            }

            return true;
        }

        private void CleanStatuses(AiExecutionContext context)
        {
            using (PoolableList<CharacterInstance>
                       .Pool(out List<CharacterInstance> validTargets))
            {
                context.tacticMap.FillUnitsWithStatus(_delayedHitTargetStatus, validTargets);
                // If no unit carries the status, there is nothing to clean.
                if (validTargets.IsNullOrEmpty()) return;

                foreach (DelayedHit hit in _delayedHits.Hits)
                {
                    // Hits without a target cannot keep anyone marked.
                    if (hit.Target.IsNull()) continue;

                    // Units still targeted by a pending hit keep their status; only the rest reach
                    // the loop below.
                    validTargets.Remove(hit.Target);
                }

                foreach (CharacterInstance target in validTargets)
                {
                    target.AddStatus(context.agent, _delayedHitTargetStatus, false);
                }
            }
        }

        [Serializable]
        private class AttackZone
        {
            /// <summary>
            /// Label for the entry; the other fields set the hit count, the zone area and the area
            /// pivots are drawn from.
            /// </summary>
            public string name;
            public int hits;
            public AoEPatron zone;
            public AoEPatron pivots;
        }
    }
}
