using System.Collections;
using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Path;
using Rentetor.ValleLia.TacticMap.Attack.TargetsContext;
using Rentetor.ValleLia.TacticMap.Props;
using Rentetor.Tools;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.AI.Sheets
{
    [CreateAssetMenu(fileName = "SarubiaTank", menuName="ValleLia/AI/Sheets/SarubiaTank")]
    public class SarubiaTank : BaseAiSheet
    {
        /// <summary>
        /// Passed as the weight for proximity in the shared attack score; the default is 100.
        /// </summary>
        [SerializeField] IntValueRef _closestWeight = new IntValueRef(100);
        [SerializeField] PathFactory _pathFactory;
        [SerializeField] AttackFactory _attackFactory;
        
        public override IEnumerator GetAttack(AiExecutionContext context)
        {
            EDirection orientation = context.agent.CurrentDirection;
            // The tank only attacks in the direction it already faces; turning is planned in
            // GetPath, not here.
            context.attackScorer = attack => GetAttackScore(context, attack);
            
            //meilleure attaque dans l'orientation actuelle du tank:
            context.attack = AiAttackHelper.Node_GetBestAttackInDirection(context, _attackFactory, orientation);
            return null;
        }

        public override IEnumerator GetPath(AiExecutionContext context)
        {
            // If an attack was already chosen this turn the tank does not move, so GetAttack has
            // to run before GetPath for this sheet.
            if (context.attack != null) yield break;
            
            CharacterInstance agent = context.agent;
            TacticMapGraph tacticMap = context.tacticMap;
            using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Node> players))
            {//on créer des chemins en vérifiant si on peut faire pivot vers le joueur de notre path.
                PathContext path = null;
                foreach (Node player in players)
                {//on crée le chemin et si c'est ok, on le prépare
                    path = ComputePath(context, tacticMap, agent, player);
                    if (path == null) continue;//pas de chemin vers ce joueur -> essaye avec un autre.

                    SetupPath(path, player, players);
                    break;
                }
                context.path = path;
            }
        }
        
        PathContext ComputePath(AiExecutionContext context, TacticMapGraph tacticMap, CharacterInstance agent, Node target)
        {
            //toutes nodes de la range de portée de l'agent:
            if (!_unitsRangeCache.TryGetRange(agent, out UnitRange unitRange))
                return null;

            using (PoolableList<Node>.Pool(out List<Node> nodeTargets))
            {//ici nodeTargets est le pool de la range de l'agent autour du target.
                unitRange.FillOriginsAttackTargetInAoe(target, nodeTargets);//nodes d'où une attaque touche le target.
                Node start = agent.CurrentNode;
                //on essaie d'abord les nodes les plus proches de l'agent.
                nodeTargets.Sort(AiPathHelper.GetClosestToNodeComparer(start));
                foreach (Node pathTarget in nodeTargets)
                {
                    PathContext path = tacticMap.ComputePath(agent, pathTarget, _pathFactory);
                    // A path to the agent's own node is accepted even when it is not walkable, so
                    // a tank already on a firing tile stays put.
                    if (path.Target == start || agent.CanWalk(path))
                        return path;
                    
                    // Rejected paths go back to the pool; only the returned path stays with the
                    // caller.
                    StaticPooler.Free(path);
                }
                // No firing tile is walkable, so the tank falls back to approaching the target
                // itself.
                return AiPathHelper.GetPathToAgent(tacticMap, _pathFactory, _unitsRangeCache, agent, target);
            }
        }

        void SetupPath(PathContext path, Node targetPlayer, List<Node> players)
        {//arrive a la node voulu:
            // Trimmed first so the end tile used for the facing is the one the tank really stops
            // on.
            path.Trim();
            
            EDirection postRotation = GetPostPathDirection(path, targetPlayer, players);
            if (postRotation == EDirection.None) return;
            
            path.SetFinalDirection(postRotation);//on se tourne vers le joueur pour lequel on arrive au bout du path
            path.Trim();//refait 1 fois car peut ajouter des opérations.
        }
        
        EDirection GetPostPathDirection(PathContext path, Node targetPlayer, List<Node> players)
        {//le path se termine par targetPlayer.
            if (TryGetDirectionToTarget(path, targetPlayer, out EDirection targetPostRotationDir)) 
                return targetPostRotationDir;
            
            // Other players are tried in closest-first order; if none works the tank keeps its
            // current facing.
            foreach (Node player in players)//si on ne voit pas targetPlayer, on en choisi un autre.
            {
                if (player == targetPlayer) continue;
                if (TryGetDirectionToTarget(path, player, out EDirection otherPostRotationDir))
                    return otherPostRotationDir;
            }
            
            return EDirection.None;
        }

        bool TryGetDirectionToTarget(PathContext path, Node targetPlayer, out EDirection direction)
        {
            direction = path.Target.DirectionToNotAligned(targetPlayer);
            // A facing is refused only when a full obstacle sits on the adjacent tile; an empty
            // tile or a semi-obstacle is allowed.
            return IsValid(path.Graph, path.Target, direction);
        }
        
        bool IsValid(TacticMapGraph graph, Node target, EDirection direction)
        {//target -> direction check:
            Node node = graph.Neighbour(target, direction);//case voisine de target dans la direction
            if (!graph.TryFindPropModule(node, out Obstacle obstacle))//si pas d obstacle sur node cible
                return true;//pas d obs donc on renvoie true
            return obstacle.IsSemiObstacle;
        }

        int GetAttackScore(AiExecutionContext context, AttackContext attack)
        {
            if (context.provoker.IsNotNull() && !attack.TargetsContext.HasTarget(context.provoker))
                return int.MinValue;

            // The candidates are re-pooled and sorted on every score call, so the cost grows with
            // the number of attacks evaluated.
            using (AiAttackHelper.PoolAndSortClosest(context, _pathFactory, _unitsRangeCache, out List<Node> targetCandidates))
            {
                return AiAttackHelper.Node_GetAttackScore(context, attack, targetCandidates, (int)_closestWeight);
            }
        }
    }
}
