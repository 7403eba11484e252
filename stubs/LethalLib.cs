// Stand-in for LethalLib (the content-registration library the host's plug-ins share): Items keeps the
// registered scrap and shop items, Levels names the moons, NetworkPrefabs clones and registers prefabs
// (a clone is a prefab, out of the scene).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 1 << 0, ExperimentationLevel = 1 << 2, AssuranceLevel = 1 << 3, VowLevel = 1 << 4, OffenseLevel = 1 << 5,
            MarchLevel = 1 << 6, RendLevel = 1 << 7, DineLevel = 1 << 8, TitanLevel = 1 << 9, Vanilla = 1020, Modded = 1 << 10, All = ~0
        }
    }

    public static class Items
    {
        public class ScrapItem
        {
            public Item item;
            public Dictionary<Levels.LevelTypes, int> leveltypeRarity = new Dictionary<Levels.LevelTypes, int>();
            public Dictionary<string, int> customLevelRarities = new Dictionary<string, int>();
        }

        public class ShopItem
        {
            public Item item;
            public int price;
        }

        public class PlainItem
        {
            public Item item;
        }

        public static List<ScrapItem> scrapItems = new List<ScrapItem>();
        public static List<ShopItem> shopItems = new List<ShopItem>();
        public static List<PlainItem> plainItems = new List<PlainItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            var entry = new ScrapItem { item = spawnableItem };
            entry.leveltypeRarity[levelFlags] = rarity;
            scrapItems.Add(entry);
            NetworkPrefabs.RegisterNetworkPrefab(spawnableItem.spawnPrefab);
        }

        public static void RegisterScrap(Item spawnableItem, Dictionary<Levels.LevelTypes, int> levelRarities, Dictionary<string, int> customLevelRarities)
        {
            scrapItems.Add(new ScrapItem { item = spawnableItem, leveltypeRarity = levelRarities, customLevelRarities = customLevelRarities });
            NetworkPrefabs.RegisterNetworkPrefab(spawnableItem.spawnPrefab);
        }

        public static void RegisterItem(Item plainItem)
        {
            plainItems.Add(new PlainItem { item = plainItem });
            NetworkPrefabs.RegisterNetworkPrefab(plainItem.spawnPrefab);
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Registered = new List<GameObject>();

        /// <summary>
        /// In this stub the prefab only joins this list and never reaches the NetworkManager;
        /// LethalLib itself adds its registered prefabs to the NetworkManager's prefab list when
        /// the game starts.
        /// </summary>
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !Registered.Contains(prefab)) Registered.Add(prefab);
        }

        public static GameObject CloneNetworkPrefab(GameObject prefabToClone, string newName = null)
        {
            var clone = UnityEngine.Object.Instantiate(prefabToClone);
            clone.name = newName ?? prefabToClone.name;
            clone.MarkAsPrefab();
            RegisterNetworkPrefab(clone);
            return clone;
        }
    }
}

// src/ opens LethalLib.Extras but names nothing in it; this keeps the namespace present.
namespace LethalLib.Extras
{
    internal static class NamespaceMarker { }
}
