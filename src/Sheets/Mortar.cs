/*
 * Delegates delayed-hit planning: TryGetDelayedHits fills a pooled computation context with the
 * sheet's attack factory, delayed-hit list, maximum offset from the target and fallback strategy,
 * then returns what AiAttackHelper.TryGetDelayedHits reports.
 */
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "Mortar", menuName = "ValleLia/AI/Sheets/Mortar")]
    public class Mortar : BaseAiSheet
    {
        [SerializeField] private AttackFactory _attackFactory;
        [SerializeField] private DelayedHitsListValue _delayedHits;
        [SerializeField] private Vector2Int _offsetFromTargetMaxRange;
        [SerializeField] private EDelayedHitFallbackStrategy _fallback;

        public override bool TryGetDelayedHits(AiExecutionContext executionContext)
        {
            // The pooled context is disposed when the using block ends, after the helper has
            // produced its result.
            using (DelayedHitsComputationContext context = StaticPooler<DelayedHitsComputationContext>.Get())
            {
                context.SetUp(executionContext, _offsetFromTargetMaxRange, _fallback, _delayedHits, _attackFactory);
                return AiAttackHelper.TryGetDelayedHits(executionContext, context);
            }
        }
    }
}
