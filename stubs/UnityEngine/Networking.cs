// Stand-in for the Unity engine: networking (server flag, spawn and destroy) and Addressables (assets by key,
// registered by the game stand-in). Written from the plug-ins' calls; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public partial class NetworkIdentity : Behaviour
    {
        public bool isSpawned;
    }

    public static partial class NetworkServer
    {
        /// <summary>True while the host runs the game as server (set by the game stand-in).</summary>
        public static bool active;

        public static void Spawn(GameObject obj)
        {
            if (obj == null) return;
            NetworkIdentity id = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            id.isSpawned = true;
        }

        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle<TObject>
    {
        private readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }

        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static partial class Addressables
    {
        private static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();

        /// <summary>Host side: the game stand-in registers its assets under their keys.</summary>
        public static void Register(string key, Object asset) => registry[key] = asset;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            registry.TryGetValue(key?.ToString() ?? "", out Object asset);
            return new AsyncOperationHandle<T>(asset is T t ? t : default);
        }
    }
}
