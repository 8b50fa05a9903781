/*
 * Flow post-processor that, when the map has no boss and every enemy party member is the
 * mine-layer enemy, makes each of them lay mines nearby and then die. The out-parameter
 * PostProcess makes that check and hands back the coroutine. The coroutine first picks spawn nodes
 * for all mine layers in turn, sharing one list of picks so no node is chosen twice, then starts
 * one Suicide routine per mine layer and waits for all of them together. An empty enemy party
 * passes the check, and the routine then does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rentetor.Helpers.Coroutines;
using Rentetor.ValleLia.AI.Sheets;
using Rentetor.ValleLia.LevelBuilding;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap.Flow;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Rentetor.ValleLia.TacticMap.Flow
{
    [SafeInitializeOnLoad]
    [CreateAssetMenu(
        fileName = "MineLayerSuicideFlowPostProcessor",
        menuName = "ValleLia/TacticMap/FlowPostProcess/MineLayerSuicideFlowPostProcessor")]
    internal class MineLayerSuicideFlowPostProcessor : FlowPostProcessor
    {
        [SerializeField] private CharacterParty _enemyParty;
        [SerializeField] private TacticMapFlowManager _flow;
        [SerializeField] private EnemySheet _mineLayerSheet;
        [SerializeField] private MineLayer _mineLayer;

        [SerializeField] private string _saluteAnim = "shock";
        [SerializeField] private string _suicideWeapon = "grenade";
        /// <summary>
        /// Range given to RandomRange(true) to choose how many mines each mine layer tries to lay.
        /// </summary>
        [SerializeField] private Vector2Int _minesToSpawnCount = new Vector2Int(3, 3);
        /// <summary>
        /// Upper bound of the node range searched around each mine layer; the lower bound passed is
        /// 1.
        /// </summary>
        [SerializeField] private int _minesRange = 3;
        /// <summary>
        /// Random delay in seconds before each mine spawn and once more before the death.
        /// </summary>
        [SerializeField] private Vector2 _randomDelayBetweenSpawns = new Vector2(0, 0.3f);

        protected override bool PostProcess(out IEnumerator postProcess)
        {
            //Boss or any enemy that isn't a mine layer? Don't mess with the enemies
            if (_flow.TacticMap.HasBoss() || _enemyParty.Instances.Any(c => !c.IsEnemy(_mineLayerSheet)))
            {
                postProcess = null;
                return false;
            }

            postProcess = PostProcess();
            return true;
        }

        private IEnumerator PostProcess()
        {
            using (PoolableList<WaitForRentetorCoroutine>
                       .Pool(out List<WaitForRentetorCoroutine> routines))
            using (PoolableList<Node>
                       .Pool(out List<Node> allPicks))
            using (_enemyParty.Instances.Pool(out List<CharacterInstance> mineLayers))
            using (PoolableDictionary<CharacterInstance, PoolableList<Node>>
                       .Pool(out Dictionary<CharacterInstance, PoolableList<Node>> picksByMineLayer))
            {
                // All picks are made before any routine starts, because each mine layer's picks
                // shrink the choices of the ones after it.
                foreach (CharacterInstance mineLayer in mineLayers)
                {
                    PoolableList<Node> pooledPicks = PoolableList<Node>
                        .Pool(out List<Node> mineLayerPicks);

                    // The dictionary owns each pooled list, so they can all be freed together once
                    // the routines finish.
                    picksByMineLayer[mineLayer] = pooledPicks;

                    PickSpawns(mineLayer, allPicks, mineLayerPicks);
                }

                foreach (CharacterInstance mineLayer in mineLayers)
                {
                    List<Node> mineLayerPicks = picksByMineLayer[mineLayer].List;

                    // Routines start one after another but run concurrently; each uses only its
                    // own picks.
                    CoroutineHelper.StartAndAddRoutine(Suicide(mineLayer, mineLayerPicks), routines);
                }

                yield return routines.WaitForRoutines();

                // Reached only after every Suicide routine has completed, so no routine still
                // reads a freed list.
                picksByMineLayer.FreeValuesAndClear();
            }
        }

        private void PickSpawns(CharacterInstance mineLayer, List<Node> allPicks, List<Node> mineLayerPicks)
        {
            using (PoolableList<Node>
                       .Pool(out List<Node> validNodes))
            {
                _flow.TacticMap.FillNodesInRange(mineLayer, new Vector2Int(1, _minesRange), true, validNodes);
                // Iterates backward so RemoveAt never shifts entries that have not been checked
                // yet.
                for (var i = validNodes.Count - 1; i >= 0; i--)
                {
                    //Avoid duplicates
                    if (allPicks.Contains(validNodes[i]) ||
                        //Verify if the node is in fact valid to spawn a mine
                        !_mineLayer.CanSpawnMine(_flow.TacticMap, validNodes[i]))
                    {
                        validNodes.RemoveAt(i);
                    }
                }

                int minesToSpawn = _minesToSpawnCount.RandomRange(true);
                // Picks are added to the shared list so later mine layers skip these nodes.
                validNodes.FillRandoms(minesToSpawn, mineLayerPicks);
                allPicks.AddRange(mineLayerPicks);
            }
        }

        private IEnumerator Suicide(CharacterInstance mineLayer, List<Node> spawnNodes)
        {
            // The looping animation plays through all spawns until the death animation replaces
            // it.
            mineLayer.View.PlayLoop(_saluteAnim, mineLayer.CurrentDirection);
            foreach (Node spawn in spawnNodes)
            {
                yield return new RentetorWaitForSeconds(_randomDelayBetweenSpawns.RandomRange());
                // Each spawn is awaited before the next delay starts, so this mine layer's mines
                // appear one at a time.
                yield return _mineLayer.SpawnMine(_flow.TacticMap, mineLayer, spawn);
            }

            yield return new RentetorWaitForSeconds(_randomDelayBetweenSpawns.RandomRange());

            //Block the death from running anything else
            mineLayer.Kill(true);

            // Uses the suicide weapon name for the death and marks it not revivable.
            yield return mineLayer.PlayDeath(mineLayer.CurrentDirection, _suicideWeapon, ECanRevive.NotRevivable);
        }
    }
}
