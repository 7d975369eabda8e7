// Stand-in for LethalLib (LethalLib.Modules): network prefabs kept out of the scene and
// registered for spawning, and the items that join each lobby's item list.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { isPrefab = true };
            prefab.AddComponent<NetworkObject>().prefabName = name;
            NetworkManager.prefabs[name] = prefab;
            return prefab;
        }
    }

    public static class Items
    {
        // Added by example/ to the item list of every lobby.
        public static readonly List<Item> RegisteredItems = new List<Item>();

        public static void RegisterItem(Item plainItem) => RegisteredItems.Add(plainItem);
    }
}
