using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;

using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack.TargetsContext;

using Rentetor.ValleLia.Characteristics;
using Rentetor.Tools;
using Rentetor.ValleLia.TacticMap.Path;
using UnityEngine;
using UnityEngine.Serialization;
using Rentetor.ValleLia.TacticMap.Props;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "NativeTorch.ai.asset", menuName="ValleLia/AI/Sheets/NativeTorch")]
    public class NativeTorch : BaseAiSheet
    {
        [SerializeField] PathFactory  _pathFactory;//pour calculer les chemins
        [SerializeField] AttackFactory _attackFactory;//pour calculer les attaques
        [SerializeField] Characteristic _health;//stat de vie pour comparer les dégâts subis par les cibles.

        /// <summary>
        /// A single field on the shared asset, not per agent: GetPath and GetAttack for one agent
        /// must run back to back, or another agent overwrites it.
        /// </summary>
        Pathfinding.Node _cachedAttackPivot;//pivot d'attaque calculé dans GetPath et réutilisé dans GetAttack.

        public override IEnumerator GetPath(AiExecutionContext context)
        {
            TacticMapGraph tacticMap = context.tacticMap;//grille de la carte
            // The pivot is written even when no tile is found, which clears a stale pivot from an
            // earlier agent.
            Pathfinding.Node bestPathTarget = GetBestPathTarget(context, out _cachedAttackPivot);//trouve la meilleure case pour attaquer
            PathContext path = null;
            if (bestPathTarget != null)
            {
                path = AiPathHelper.GetPath(tacticMap, _pathFactory, context.agent, bestPathTarget);
            }
            else
            {
                using (PoolTargets(context, out List<Pathfinding.Node> targets))
                {
                    foreach (Pathfinding.Node target in targets)
                    {//s il ne trouve pas, recupere liste alliés et ennemi et prend le 1er chemin atteignable.
                        path = AiPathHelper.GetPathToAgent(tacticMap, _pathFactory, _unitsRangeCache, context.agent, target);
                        if (path != null) break;

                    }
                }
            }
            context.path = path;
            return null;
        }
        
        public override IEnumerator GetAttack(AiExecutionContext context)
        {//structuré comme dans NativeSpear, on calcul ici si GetPath n'a rien calculé..
            Pathfinding.Node pivot = _cachedAttackPivot;
            // The attack is rebuilt from the agent's current node toward the cached pivot; if that
            // fails, every candidate is scored from here instead.
            if (pivot != null && AiAttackHelper.TryGetAttack(context, _attackFactory, pivot, out AttackContext attack))
            {//on a une node:
                context.attack = attack;
                return null;
            }

            using (PoolTargets(context, out List<Pathfinding.Node> attackCandidates))
            {
                // The scorer lambda captures the pooled list, so it is only valid inside this
                // using block, where Node_GetBestAttack runs.
                context.attackScorer = scoredAttack => GetAttackScore(context, scoredAttack, attackCandidates);
                
                context.attack = AiAttackHelper.Node_GetBestAttack(context, _attackFactory);
                return null;
            }
        }

        PoolableList<Pathfinding.Node> PoolTargets(AiExecutionContext context, out List<Pathfinding.Node> targets)
        {//recupere liste des players et alliés pour totalité des target possibles pour ia.
            PoolableList<Pathfinding.Node> pooledTargets = PoolableList<Pathfinding.Node>.Pool(out targets);
            // The two temporary lists are released on return; only their contents, copied into
            // targets, survive. Allies come first, so on a tie the ranking in GetAttackScore
            // favours them.
            using (PoolAllies(context, out List<Pathfinding.Node> alliesTarget))
            {
                using (PoolPlayers(context, out List<Pathfinding.Node> playersTargets))
                {
                    targets.AddRange(alliesTarget);//ajoute totalité des nodes alliés.
                    targets.AddRange(playersTargets);//totalité des nodes des players
                    return pooledTargets;
                }
            }
        }
        
        PoolableList<Pathfinding.Node> PoolAllies(AiExecutionContext context, out List<Pathfinding.Node> targets)//que les alliés
        {
            // context.enemyParty is the agent's own side, so these candidates are its allies.
            return PoolParty(context, context.enemyParty, out targets);
        }
        
        PoolableList<Pathfinding.Node> PoolPlayers(AiExecutionContext context, out List<Pathfinding.Node> targets)//que les joueurs
        {
            return PoolParty(context, context.playerParty, out targets);
        }

        PoolableList<Pathfinding.Node> PoolParty(AiExecutionContext context, CharacterParty party, out List<Pathfinding.Node> targets)
        {//recupere les units de la party:
            PoolableList<Pathfinding.Node> pooledTargets = PoolableList<Pathfinding.Node>.Pool(out targets);
            party.FillNodes(targets);
            //et enlève la node de l'agent
            targets.Remove(context.agent.CurrentNode);
            
            //Ici, on supprime les ennemis hors portée 
            if (_unitsRangeCache.TryGetRange(context.agent, out UnitRange range))
            {
                //de manière à retirer les ennemis que l'agent ne peut pas atteindre
                for (int i = targets.Count-1; i>=0; i--)
                    if (!range.attackNodes.Contains(targets[i]))
                        targets.RemoveAt(i);
            }

            //trie les cibles par proximité, avec une comparaison de secours sur les dégâts subis:
            System.Comparison<Pathfinding.Node> pathComparisonFallback = (p1, p2) => 
                PathComparisonFallback(context, p1, p2);
            // Nearest first, with the comparison of damage already taken used as the fallback;
            // list order becomes the priority used by GetAttackScore.
            AiAttackHelper.Node_SortClosest(context, _pathFactory, _unitsRangeCache, targets, pathComparisonFallback);
            return pooledTargets;
        }
        
        int PathComparisonFallback(AiExecutionContext context, Pathfinding.Node target1, Pathfinding.Node target2)
        {
            context.tacticMap.TryFindEnemyOnNode(target1, out CharacterInstance enemy1);
            context.tacticMap.TryFindEnemyOnNode(target2, out CharacterInstance enemy2);
            // If either node has no enemy the two compare as equal, leaving their order to the
            // distance sort.
            if (enemy1.IsNull() || enemy2.IsNull())
                return 0;
            int dmg1 = enemy1.InflictedDamage(_health);
            int dmg2 = enemy2.InflictedDamage(_health);
            // Ascending: the less-damaged unit sorts first when distances tie.
            return dmg1.CompareTo(dmg2);
        }
        
        Pathfinding.Node GetBestPathTarget(AiExecutionContext context, out Pathfinding.Node bestPivotTarget)
        {
            CharacterInstance agent = context.agent;

            using (PoolableList<Pathfinding.Node>.Pool(out List<Pathfinding.Node> reachable))
            {
                using (PoolTargets(context, out List<Pathfinding.Node> attackCandidates))//toutes les cibles possibles
                {//sur chaque player ou allié à atteindre sur range
                    _unitsRangeCache.FillReachableNodes(agent, reachable);//nodes atteignables par l agent

                    AttackScorer scorer = attack => GetAttackScore(context, attack, attackCandidates);//score selon l'ordre des cibles touchées.

                    if (AiAttackHelper.TryGetBestAttack(context, _attackFactory, scorer, reachable, out Pathfinding.Node best, out bestPivotTarget))
                        //trouve la meilleur attaque sur node du target.
                        return best;//node d'où lancer l'attaque.
                    
                    return null;
                }
            }
        }
        
        int GetAttackScore(AiExecutionContext context, AttackContext attack, List<Pathfinding.Node> attackCandidates)
        {
            // A taunt makes every attack that misses the provoker rank below any other, even a
            // score of 0.
            if (context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget(context.provoker))
                return int.MinValue;
            
            // The first candidate in the area decides the score, 2*(count-index), plus 1 if it is
            // the pivot. Example: 4 candidates, index 1 in the area and pivot gives 2*3+1=7.
            for (int count = attackCandidates.Count, i = 0; i < count; i++)
            {
                Pathfinding.Node node = attackCandidates[i];
                if (attack.AoeContext.Contains(node))//target qui subit les dommage de l'aoe
                {
                    int score = 2 * (count - i);
                    if (attack.Pivot == node)//target qui subit les dommages de l'attaque
                        score++;
                    return score;
                }
            }
            return 0;
        }
    }
}
