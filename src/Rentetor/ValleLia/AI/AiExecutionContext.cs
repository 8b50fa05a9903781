using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;

namespace Rentetor.ValleLia.AI
{
    /// <summary>
    /// Scores an attack; a higher value means a better attack.
    /// </summary>
    public delegate int AttackScorer(AttackContext attack);

    /// <summary>
    /// One agent's planning state; the host fills the inputs, the sheets write path, attack and
    /// delayed hits.
    /// </summary>
    public class AiExecutionContext
    {
        public CharacterInstance agent;
        public TacticMapGraph tacticMap;
        public CharacterParty playerParty;
        public CharacterParty enemyParty;
        public List<Node> playerNodes;
        public List<Node> enemyNodes;
        public CharacterInstance provoker;
        public bool mindControlled;
        public List<DelayedHit> delayedHits;
        public SAContext specialActionContext;
        public PathContext path;
        public AttackContext attack;
        public AttackScorer attackScorer;

        /// <summary>
        /// A living provoker taunts the agent.
        /// </summary>
        public bool IsProvoked => provoker != null && !provoker.IsDead;

        /// <summary>
        /// An AI-side unit stands on the node.
        /// </summary>
        public bool IsAlly(Node node) => tacticMap.TryFindCharacterOnNode(node, out CharacterInstance unit) && unit.EnemySheet != null;

        /// <summary>
        /// A player unit stands on the node.
        /// </summary>
        public bool IsPlayer(Node node) => tacticMap.TryFindCharacterOnNode(node, out CharacterInstance unit) && unit.EnemySheet == null;
    }

    /// <summary>
    /// While open, the agent stands on the simulated tile; Dispose puts it back. Scopes nest.
    /// </summary>
    public class SimulateAiNodeScope : IDisposable
    {
        private CharacterInstance _agent;
        private Node _previous;

        public static SimulateAiNodeScope Pool(AiExecutionContext context, Node simulatedPosition)
        {
            SimulateAiNodeScope scope = new SimulateAiNodeScope { _agent = context.agent, _previous = context.agent.SimulatedNode };
            context.agent.SimulatedNode = simulatedPosition ?? context.agent.CurrentNode;
            return scope;
        }

        public void Dispose()
        {
            if (_agent == null) return;
            _agent.SimulatedNode = _previous;
            _agent = null;
        }
    }
}
