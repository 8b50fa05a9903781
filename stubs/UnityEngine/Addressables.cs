// Stand-in for Unity's Addressables and its async handle: a reference holds a placeholder prefab,
// and instantiating it finishes at once with a new GameObject carrying fresh components of the
// prefab's component types.
using System;

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    [Serializable]
    public class AssetReferenceGameObject
    {
        public AssetReferenceGameObject()
        {
        }

        public AssetReferenceGameObject(GameObject prefab) => RuntimeKey = prefab;

        public object RuntimeKey { get; private set; }
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key)
        {
            GameObject prefab = (GameObject)key;
            GameObject instance = new GameObject(prefab.name);
            foreach (Component component in prefab.Components)
            {
                if (component is Transform) continue;
                instance.AddComponent(component.GetType());
            }
            return new AsyncOperationHandle<GameObject>(instance);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result)
        {
            Result = result;
        }

        public TObject Result { get; }
    }
}
