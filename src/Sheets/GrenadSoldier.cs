/*
 * Attack-only sheet: GetAttack passes its serialized attack factory to
 * AiAttackHelper.Node_GetBestAttack and writes the result into context.attack, while movement is
 * left to the base sheet.
 */
using System.Collections;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "GrenadSoldier", menuName = "ValleLia/AI/Sheets/GrenadSoldier")]
    public class GrenadSoldier : BaseAiSheet
    {
        [SerializeField] private AttackFactory _attackFactory;

        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            context.attack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory);
            return null;
        }
    }
}
