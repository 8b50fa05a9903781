using System.Collections;
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.AI;
using UnityEngine;

namespace Rentetor.ValleLia.TacticMap.Flow
{
    /// <summary>
    /// Runs the tactic map's turns; the host sets the current map.
    /// </summary>
    public class TacticMapFlowManager : ScriptableObject
    {
        public TacticMapGraph TacticMap { get; set; }
    }

    /// <summary>
    /// Runs after the AI turn and may take it over.
    /// </summary>
    public abstract class FlowPostProcessor : ScriptableObject
    {
        /// <summary>
        /// The flow's entry: true with the routine that replaces the turn.
        /// </summary>
        public bool TryPostProcess(out IEnumerator postProcess) => PostProcess(out postProcess);

        protected abstract bool PostProcess(out IEnumerator postProcess);
    }

    /// <summary>
    /// The AI the flow calls for each enemy and phase. The base bodies are the table for enemies
    /// without a sheet: no path, no attack, no delayed hits, nothing to wait for.
    /// </summary>
    public abstract class AbstractAiTable : ScriptableObject
    {
        public virtual IEnumerator InitEnemy(CharacterInstance enemy) => CoroutineHelper.NoWait;

        public virtual IEnumerator ComputePath(AiExecutionContext context)
        {
            context.path = null;
            return CoroutineHelper.NoWait;
        }

        public virtual IEnumerator ComputeAttack(AiExecutionContext context)
        {
            context.attack = null;
            return CoroutineHelper.NoWait;
        }

        public virtual bool TryGetDelayedHits(AiExecutionContext context) => false;

        public virtual bool AttackAfterDelayedHit(CharacterInstance enemy) => false;

        public virtual bool TryGetSpecialAction(AiExecutionContext context) => false;

        public virtual bool AttacksBeforeMoving(CharacterInstance enemy) => false;

        public virtual IEnumerator BeforeMove(AiExecutionContext context) => CoroutineHelper.NoWait;

        public virtual IEnumerator TurnEnd(AiExecutionContext context) => CoroutineHelper.NoWait;

        public virtual void Clear(AiExecutionContext context)
        {
        }
    }
}
