using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack.TargetsContext;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Serialization;

namespace Rentetor.ValleLia.AI.Sheets
{
    // menu Unity pour creer un asset de type NativeSpear
    [CreateAssetMenu(fileName = "NativeSpear.ai.asset", menuName="ValleLia/AI/Sheets/NativeSpear")]
    // herite de BaseAiSheet : on implemente IEnumerator GetPath et GetAttack
    public class NativeSpear : BaseAiSheet
    {
        //on stocke dans le cache, le noeud cible et la node de l attaque.
        struct SCache
        {
            public Pathfinding.Node pathTarget;//le noeud ou se rendre pour attaquer
            public Pathfinding.Node attackTarget;//le noeud qu il va attaquer.
            
        }
        //des factory pour creer les chemins et les attaques.
        [SerializeField] PathFactory  _pathFactory;
        [SerializeField] AttackFactory _attackFactory;
        //dictionnaire pour chaque caractère on a le cache de chacuns
        Dictionary<CharacterInstance, SCache> _targetsCache;
        //on cree dico la premiere fois qu on l utilise.
        Dictionary<CharacterInstance, SCache> TargetsCache => _targetsCache ??= new Dictionary<CharacterInstance, SCache>(10);
        
        // Celle qu’il peut attaquer à l’endroit où il se trouve ou se déplacer vers une unité pour pouvoir l’attaquer 
        public override IEnumerator GetPath(AiExecutionContext context)
        {//Méthode coroutine qui calcule le chemin de l’ennemi jusqu’à la cible qu’il a choisie.
            CharacterInstance agent = context.agent;//l’ennemi IA (le soldat natif a la lance)
            TacticMapGraph tacticMap = context.tacticMap;//la grille de la carte tactique
            SCache cache = GetBestTarget(context);//trouve la meilleure cible selon logique IA
            PushCache(agent, cache);//met le cache dans le dico
            PathContext path = null;
            if (cache.pathTarget != null)
            {//si le cache a une node cible, on calcule le chemin vers cette node.
                path = _pathFactory.CreatePath(tacticMap, agent, cache.pathTarget);
            }
            else
            {//sinon si pas de pathtarget
                using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> players))
                {//on récupère toutes les unités joueurs.
                    //on teste le chemin vers chaque joueur en partant du plus proche.
                    foreach (Pathfinding.Node player in players)
                    {
                        path = AiPathHelper.GetPathToAgent(tacticMap, _pathFactory, _unitsRangeCache, agent, player);
                        //si on trouve un chemin valide, on arrête la boucle.
                        if (path != null) break;
                    }
                }
            }
            context.path = path;//on met le chemin trouvé dans le contexte IA pour que le système sache où l’unité doit aller.
            return null;
        }

        public override IEnumerator GetAttack(AiExecutionContext context)
        {//Méthode coroutine appelée après le déplacement pour définir l’attaque éventuelle de l’unité.
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            Pathfinding.Node end = agent.CurrentNode;//position où l’unité s’arrête
            //Compute attack at current end Node:
            if (TryPopCache(agent, out SCache cache) && cache.attackTarget != null)
            {//si on avait déjà calculé ou anticipé une cible d’attaque, on la prend .
                // A cached pivot is used without checking that it is still in range from the
                // current node.
                context.attack = _attackFactory.CreateAttack(tacticMap, agent, end, cache.attackTarget);
                return null;
            }
            
            //si iel n’avait pas de cible prévue pour l’attaque dans le cache, il va calculer l’attaque en fonction de l’endroit où il s’arrête.
            int highestScore = 0;
            AttackContext bestAttack = null;
            using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> players))
            {
                foreach (Pathfinding.Node enemy in players)
                {
                    if (!AiAttackHelper.TryGetBestAttack(context, _attackFactory, end, enemy, out AttackContext attack))
                        continue;
                    
                    if (context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget(context.provoker))
                    {//provocation : l'attaque ne touche pas le provocateur, on l'annule et on continue vers autres cibles.
                        attack.Dispose();
                        continue;
                    }
                    int score = AiAttackHelper.Node_GetAttackScore(context, attack, enemy);
                    if (score > highestScore)
                    {
                        // Only the current best attack is kept alive; each one that is replaced or
                        // rejected is disposed right away so pooled contexts are returned.
                        bestAttack?.Dispose();
                        highestScore = score;
                        bestAttack = attack;
                    }
                    else
                    {
                        attack.Dispose();
                    }
                }
            }
            context.attack = bestAttack;
            return null;
        }

        SCache GetBestTarget(AiExecutionContext context)
        {
            CharacterInstance agent = context.agent;
            
            using PoolableList<Pathfinding.Node> reachable = PoolableList<Pathfinding.Node>.Pool();
            
            using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Pathfinding.Node> players))
            {
                _unitsRangeCache.FillReachableNodes(agent, reachable.List);
                SScore bestScore = new SScore();
                Pathfinding.Node bestTarget = null;
                Pathfinding.Node attackTarget = null;
                
                //on prend le joueur le plus proche
                Pathfinding.Node fallbackEnemy = players.SafeGet(0);
                foreach (Pathfinding.Node pathTarget in reachable.List)
                {
                    // Tiles that have no attack on the closest player are skipped, so with no
                    // players bestTarget stays null and GetPath falls back to walking.
                    if (!AiAttackHelper.TryGetBestAttack(context, _attackFactory, pathTarget, fallbackEnemy, out var attack))
                        continue;
                    // The attack is disposed after its pivot is copied; only the node reference is
                    // kept.
                    using (attack)
                        if (IsBetter(context, fallbackEnemy, attack, bestScore, out var newScore))
                        {//soit le node actuel a un attaque vers 1 joueur, on a pas de node donc SafeGet renvoie null.
                         //soit on a le node mais pas d'attaque (node trop loin), on a pas d'attaque non plus -> filtré par IsBetter
                            bestScore = newScore;
                            bestTarget = pathTarget;
                            attackTarget = attack.Pivot;
                        }
                }
                
                return new SCache
                {
                    pathTarget = bestTarget,
                    attackTarget = attackTarget
                };
            }
        }

        /// <summary>
        /// Ordering for candidate tiles: higher attack score first, then closer to the target, then
        /// closer to the agent's start. Example: scores 5 and 5, target distances 2 and 3, so the
        /// first wins.
        /// </summary>
        struct SScore
        {
            public int attackScore;
            public int distanceToAttackTarget;
            public int distanceToAgentOrigin;
            
            public SScore(AiExecutionContext context, Pathfinding.Node mainTarget, AttackContext attack)
            {
                attackScore = AiAttackHelper.Node_GetAttackScore(context, attack, mainTarget);
                distanceToAttackTarget = attack.Origin.Distance(mainTarget);
                distanceToAgentOrigin = attack.Origin.Distance(context.agent.CurrentNode);
            }

            public static bool operator >(SScore a, SScore b)
            {
                if (a.attackScore > b.attackScore) return true;
                if (a.attackScore < b.attackScore) return false;
                if (a.distanceToAttackTarget == b.distanceToAttackTarget)
                    return a.distanceToAgentOrigin < b.distanceToAgentOrigin;
                return a.distanceToAttackTarget < b.distanceToAttackTarget;
            }
            /// <summary>
            /// Defined through &gt; so the two operators can never disagree; equal scores are
            /// neither greater nor less.
            /// </summary>
            public static bool operator <(SScore a, SScore b) => b > a;
        }
        
        bool IsBetter(AiExecutionContext context, Pathfinding.Node mainTarget, AttackContext attack, SScore bestScore, out SScore newScore)
        {
            newScore = default;
            
            // The main target has to be inside the area of effect itself; hitting only other units
            // does not count.
            if (!attack.AoeContext.Nodes.Contains(mainTarget)) return false; //mainTarget isn't hit
            if (context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget(context.provoker)) return false; //invalid provoker attack
            
            newScore = new SScore(context, mainTarget, attack);
            // The first valid attack only has to beat a default SScore (score 0, distances 0), so
            // it needs a positive attack score or a negative distance.
            return newScore > bestScore;
        }

        void PushCache(CharacterInstance agent, SCache cache) => 
            TargetsCache[agent] = cache;
        
        bool TryPopCache(CharacterInstance agent, out SCache cache)
        {
            bool success = TargetsCache.TryGetValue(agent, out cache);
            TargetsCache.Remove(agent);
            return success;
        }
    }
}
