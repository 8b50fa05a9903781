/*
 * AI sheet that stays in place when it can already attack from its node; otherwise it scans its
 * cached move range for nodes offering an attack and sets context.path toward one of them.
 * GetAttack stores the best attack from the current node in context.attack. Both hooks return
 * null, so their results travel only through the context.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.LevelBuilding;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Path;
using UnityEngine;

namespace Rentetor.ValleLia.AI
{
    [CreateAssetMenu(
        fileName = "Rifleman",
        menuName = "ValleLia/AI/Sheets/Rifleman")]
    public class Rifleman : BaseAiSheet
    {
        [SerializeField] private PathFactory _pathFactory;
        [SerializeField] private AttackFactory _attackFactory;

        public override IEnumerator GetPath(AiExecutionContext context)
        {
            //If an enemy is in your range, do nothing; your AI will either attack (if provoked) or do nothing
            //(if not provoked)
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;

            // The attack context is disposed when this block ends; it serves only to test whether
            // an attack exists.
            using (AttackContext attack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory))
            {
                // Also returns when the agent has no cached range, leaving context.path untouched.
                if (attack != null || !_unitsRangeCache.TryGetRange(agent, out UnitRange actualRange))
                {
                    return null;
                }

                foreach (Node node in actualRange.moveNodes)
                {
                    // The current node was already tested above.
                    if (node == agent.CurrentNode) continue;
                    using (AttackContext nodeAttack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory, node))
                    {
                        if (nodeAttack == null) continue;
                        // There is no break, so each later node with an attack overwrites the
                        // path: if nodes A then B both allow an attack, the path leads to B.
                        context.path = tacticMap.ComputePath(agent, node, _pathFactory);
                    }
                }
            }

            return null;
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            using (context.playerNodes.Pool(out List<Node> playerNodes))
            {
                // Unlike in GetPath, this attack is kept in the context rather than disposed here.
                context.attack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory);
                return null;
            }
        }
    }
}
