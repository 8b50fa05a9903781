/*
 * Maps enemy sheets to AI sheets and routes each AI phase for an agent to the sheet registered for
 * that agent's EnemySheet. When no sheet is found it falls back to the base table, except for
 * BeforeMove and TurnEnd, which return CoroutineHelper.NoWait, and InitEnemy, which yields
 * nothing. A null context, null agent or null EnemySheet counts as no entry. ComputePath,
 * ComputeAttack and Clear empty the shared AiPathHelper cache first, so each path or attack
 * computation starts from an empty cache whether or not a sheet handles it.
 */
using System.Collections;
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Flow;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace Rentetor.ValleLia.AI
{
    [CreateAssetMenu(fileName = "AiTable", menuName = "ValleLia/AI/AiTable")]
    public class AiTable : AbstractAiTable
    {
        /// <summary>
        /// Keyed by enemy sheet; SetAiSheet writes to it and every lookup in this class reads from
        /// it.
        /// </summary>
        [SerializeField] private SerializedEnemyAiDictionary _entries;

        public BaseAiSheet GetAiSheet(LevelBuilding.EnemySheet enemySheet)
        {
            // A null key returns null without touching the dictionary, and a missing key also
            // gives null.
            return enemySheet != null && _entries.TryGetValue(enemySheet, out BaseAiSheet sheet) ? sheet : null;
        }

        public void SetAiSheet(LevelBuilding.EnemySheet enemySheet, BaseAiSheet aiSheet)
        {
            // The indexer replaces any sheet already stored for the same enemy sheet instead of
            // adding a duplicate.
            _entries[enemySheet] = aiSheet;
            this.RentetorSetDirty();
        }

        public override IEnumerator ComputePath(AiExecutionContext context)
        {
            AiPathHelper.ClearCache();

            if (TryGetAiSheet(context, out BaseAiSheet sheet))
            {
                // Whatever the sheet returns is passed on, including null from BaseAiSheet's
                // default, with no fallback to base once a sheet exists.
                return sheet.GetPath(context);
            }

            return base.ComputePath(context);
        }

        public override IEnumerator ComputeAttack(AiExecutionContext context)
        {
            AiPathHelper.ClearCache();

            if (TryGetAiSheet(context, out BaseAiSheet sheet))
            {
                return sheet.GetAttack(context);
            }

            return base.ComputeAttack(context);
        }

        public override bool TryGetDelayedHits(AiExecutionContext context)
        {
            if (TryGetAiSheet(context, out BaseAiSheet sheet))
            {
                return sheet.TryGetDelayedHits(context);
            }

            return base.TryGetDelayedHits(context);
        }

        public override bool AttackAfterDelayedHit(CharacterInstance enemy)
        {
            if (TryGetAiSheet(enemy, out BaseAiSheet sheet))
            {
                // Reads the sheet's serialized flag directly instead of asking the base table.
                return sheet.AttackAfterDelayedHit;
            }

            return base.AttackAfterDelayedHit(enemy);
        }
        

        public override bool TryGetSpecialAction(AiExecutionContext context)
        {
            if (TryGetAiSheet(context, out BaseAiSheet sheet))
            {
                // The sheet's signature takes the map, agent and special action context
                // separately, so they are unpacked from the execution context.
                return sheet.TryGetSpecialAction(context.tacticMap, context.agent, context.specialActionContext);
            }

            return base.TryGetSpecialAction(context);
        }

        public override bool AttacksBeforeMoving(CharacterInstance enemy)
        {
            if (TryGetAiSheet(enemy, out BaseAiSheet sheet))
            {
                return sheet.AttacksBeforeMoving;
            }

            return base.AttacksBeforeMoving(enemy);
        }

        /// <summary>
        /// Written as an iterator, so the sheet's Init only runs when the caller enumerates this;
        /// with no sheet it finishes without yielding.
        /// </summary>
        public override IEnumerator InitEnemy(CharacterInstance enemy)
        {
            if (TryGetAiSheet(enemy, out BaseAiSheet sheet))
            {
                yield return sheet.Init(enemy);
            }
        }

        public override IEnumerator BeforeMove(AiExecutionContext context)
        {
            if (TryGetAiSheet(context, out BaseAiSheet sheet))
            {
                return sheet.BeforeMove(context);
            }

            // With no sheet, nothing needs to run before moving, so an empty wait is returned
            // instead of the base behaviour.
            return CoroutineHelper.NoWait;
        }

        public override IEnumerator TurnEnd(AiExecutionContext context)
        {
            if (TryGetAiSheet(context, out BaseAiSheet sheet))
            {
                return sheet.TurnEnd(context);
            }

            return CoroutineHelper.NoWait;
        }

        /// <summary>
        /// Only the path cache is reset; the context is not used.
        /// </summary>
        public override void Clear(AiExecutionContext context)
        {
            AiPathHelper.ClearCache();
        }

        #region Helpers

        //Proxies for easier reading
        private bool TryGetAiSheet(AiExecutionContext context, out BaseAiSheet sheet)
        {
            // A null context gives a null agent, which the overload below treats as no sheet.
            return TryGetAiSheet(context?.agent, out sheet);
        }

        private bool TryGetAiSheet(CharacterInstance enemy, out BaseAiSheet sheet)
        {
            // Without an enemy sheet there is no key to look up, so the out value is set to null
            // explicitly.
            if (enemy?.EnemySheet == null)
            {
                sheet = null;
                return false;
            }

            return _entries.TryGetValue(enemy.EnemySheet, out sheet);
        }

        #endregion

        /// <summary>
        /// A non-generic subclass that fixes the pair's type arguments, used as the entry type of
        /// the dictionary below.
        /// </summary>
        [System.Serializable]
        private class EnemyAi : Pair<LevelBuilding.EnemySheet, BaseAiSheet>
        {
        }

        /// <summary>
        /// A non-generic form of the generic dictionary, so the _entries field has a concrete type.
        /// </summary>
        [System.Serializable]
        private class SerializedEnemyAiDictionary : SerializedDictionary<LevelBuilding.EnemySheet, BaseAiSheet,
            EnemyAi>
        {
        }
    }
}
