using System.Collections.Generic;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.Weapons;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Rentetor.ValleLia.TacticMap.Props
{
    /// <summary>
    /// Something placed on a tile; what it does comes from its modules.
    /// </summary>
    public class PropInstance
    {
        public PropInstance(Node node) => Node = node;

        public Node Node { get; }
        public List<object> Modules { get; } = new List<object>();

        public void AddModule(object module) => Modules.Add(module);
    }

    public class Obstacle
    {
        public Obstacle(bool isSemiObstacle) => IsSemiObstacle = isSemiObstacle;

        /// <summary>
        /// A semi-obstacle does not block a facing.
        /// </summary>
        public bool IsSemiObstacle { get; }
    }

    public class Tower
    {
    }

    public class LandMine
    {
        public LandMine(LandMineInstance instance, CharacterInstance owner)
        {
            Instance = instance;
            Owner = owner;
        }

        public LandMineInstance Instance { get; }
        public CharacterInstance Owner { get; }
    }

    /// <summary>
    /// The mine's scene object.
    /// </summary>
    public class LandMineInstance : MonoBehaviour
    {
        private AsyncOperationHandle<GameObject> _handle;

        public Node Node { get; private set; }
        public WeaponSheet WeaponSheet { get; private set; }

        /// <summary>
        /// Kept so the instance can be released with its load.
        /// </summary>
        public void SetPrefabInstantiateOperation(AsyncOperationHandle<GameObject> handle) => _handle = handle;

        public void Init(Node node, WeaponSheet weaponSheet)
        {
            Node = node;
            WeaponSheet = weaponSheet;
            Debug.Log($"[fx] mine appears at {node}");
        }
    }
}

namespace Rentetor.ValleLia.TacticMap
{
    using Rentetor.ValleLia.TacticMap.Props;

    public class TacticMapFactory : ScriptableObject
    {
        /// <summary>
        /// An empty prop on the node.
        /// </summary>
        public PropInstance SpawnProp(TacticMapGraph tacticMap, Node node, object view, object data)
        {
            PropInstance prop = new PropInstance(node);
            tacticMap.Props.Add(prop);
            return prop;
        }
    }
}
