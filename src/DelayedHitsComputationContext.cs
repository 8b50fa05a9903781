/*
 * Holds the per-search state used when an AI agent builds delayed hits. SetUp binds an execution
 * context, the hits already registered, an attack factory and the range and fallback settings,
 * then resets the forbidden-node list around the agent's current node. The derived properties read
 * through the execution context and give null when it is absent. HasHitsOnNode checks both
 * registered hits and hits still being filled. ResetElement and Dispose tie the instance to
 * StaticPooler.
 */
using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.AI
{
    public class DelayedHitsComputationContext : IPoolable, IDisposable
    {
        public AiExecutionContext executionContext;
        public CharacterParty playerParty;
        public DelayedHitsListValue delayedHits;
        public AttackFactory attackFactory;
        public Vector2Int offsetFromTargetMaxRange;
        public EDelayedHitFallbackStrategy fallbackStrategy;
        /// <summary>
        /// Pooled instances keep this list between uses, so SetUp clears it before adding the
        /// agent's node.
        /// </summary>
        public List<Node> forbidden = new List<Node>(10);

        public TacticMapGraph TacticMap => executionContext?.tacticMap;
        public CharacterInstance Agent => executionContext?.agent;
        public List<DelayedHit> ToFill => executionContext?.delayedHits;
        public CharacterInstance Provoker => executionContext?.provoker;

        public void SetUp(AiExecutionContext executionContext, Vector2Int offsetFromTargetMaxRange, EDelayedHitFallbackStrategy fallbackStrategy, DelayedHitsListValue delayedHits, AttackFactory attackFactory)
        {
            this.executionContext = executionContext;
            this.offsetFromTargetMaxRange = offsetFromTargetMaxRange;
            this.fallbackStrategy = fallbackStrategy;

            playerParty = executionContext?.playerParty;
            this.delayedHits = delayedHits;
            this.attackFactory = attackFactory;
            forbidden.Clear();
            forbidden.AddNotNullNoDuplicate(Agent?.CurrentNode);
        }

        public bool HasHitsOnNode(Node target)
        {
            // Registered hits are checked first, then pending hits in ToFill by matching pivot
            // node.
            if (delayedHits.HasHitsOnNode(target)) return true;
            foreach (DelayedHit dh in ToFill) if (dh.pivot == target) return true;
            return false;
        }

        // --- IPoolable ---
        public void Prepare() { }
        /// <summary>
        /// Reuses SetUp with nulls and defaults, so references are dropped and forbidden is
        /// cleared.
        /// </summary>
        public void ResetElement() => SetUp(null, default, EDelayedHitFallbackStrategy.Default, null, null);
        public void Dispose() => StaticPooler.Free(this);
    }
}
