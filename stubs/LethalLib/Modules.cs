// Stand-in for LethalLib's Items and NetworkPrefabs modules: what a plugin registers is kept
// where the game's part (the example or a test) reads it.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public class ShopItem
        {
            public Item item;
            public int price;
        }

        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterShopItem(Item shopItem, int price)
        {
            shopItems.Add(new ShopItem { item = shopItem, price = price });
            Debug.Log("[LethalLib] Registered shop item " + shopItem.itemName + " for " + price + " credits.");
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> networkPrefabs = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!networkPrefabs.Contains(prefab))
            {
                networkPrefabs.Add(prefab);
            }
        }
    }
}
