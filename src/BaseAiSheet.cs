/*
 * Base AI sheet holding serialized behaviour flags and the virtual hooks AiTable calls each phase.
 * By default, GetPath, GetAttack, BeforeMove and TurnEnd return null and the Try methods return
 * false; Init only applies the direction lock. Subclasses override just the hooks they need.
 */
using System.Collections;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Path;
using UnityEngine;

namespace Rentetor.ValleLia.AI
{
    public class BaseAiSheet : RentetorScriptableObject
    {
        [SerializeField] private bool _attacksBeforeMoving;
        [SerializeField] private bool _attackAfterDelayedHit;
        /// <summary>
        /// Passed to the agent in Init, which is the only place it is applied.
        /// </summary>
        [SerializeField] protected bool _lockDirection;

        /// <summary>
        /// Used by subclasses such as Rifleman to read an agent's cached move range.
        /// </summary>
        [SerializeField] protected UnitsRangeCache _unitsRangeCache;

        public bool AttacksBeforeMoving => _attacksBeforeMoving;
        public bool AttackAfterDelayedHit => _attackAfterDelayedHit;

        /// <summary>
        /// As an iterator, the lock is applied only when the caller enumerates this routine.
        /// </summary>
        public virtual IEnumerator Init(CharacterInstance agent)
        {
            agent.LockDirectionForTakeDamage(_lockDirection);
            yield break;
        }

        /// <summary>
        /// Null means no path routine; AiTable returns it unchanged.
        /// </summary>
        public virtual IEnumerator GetPath(AiExecutionContext context)
        {
            return null;
        }

        public virtual bool TryGetDelayedHits(AiExecutionContext context)
        {
            return false;
        }

        public virtual bool TryGetSpecialAction(TacticMapGraph tacticMap, CharacterInstance agent, SAContext context)
        {
            return false;
        }

        public virtual IEnumerator GetAttack(AiExecutionContext context)
        {
            return null;
        }

        public virtual IEnumerator BeforeMove(AiExecutionContext context)
        {
            return null;
        }

        public virtual IEnumerator TurnEnd(AiExecutionContext context)
        {
            return null;
        }
    }
}
