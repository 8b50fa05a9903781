/*
 * Narrows a Fanatic's targets to living miners: a mind-controlled agent gets no targets added, and
 * otherwise each living miner's current node is added.
 */
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "Mummy", menuName = "ValleLia/AI/Sheets/Mummy")]
    public class Mummy : Fanatic
    {
        protected override void FillTargets(AiExecutionContext context, List<Node> nodes)
        {
            if (context.mindControlled)
            {
                return;
            }

            using (PoolableList<MinerInstance> miners = PoolableList<MinerInstance>.Pool())
            {
                context.tacticMap.FillMinersAlive(miners.List);
                foreach (var miner in miners.List)
                {
                    // Null nodes and nodes already in the list are skipped, and entries already in
                    // the list are left as they are.
                    nodes.AddNotNullNoDuplicate(miner.CurrentNode);
                }
            }
        }
    }
}
