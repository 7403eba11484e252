// The example start: the host's part of loading the plug-in, as the game and BepInEx would do it.
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LethalLib.Modules;
using PrzedmiotyKompanii;
using UnityEngine;

namespace CompanyItems.Example
{
    public static class Host
    {
        /// <summary>
        /// Sets up the vanilla metal sheet and boombox the items are cloned from, loads the plug-in (its Awake
        /// runs) and starts the game's network manager, where the plug-in registers its items.
        /// </summary>
        public static CompanyItemsPlugin Start()
        {
            var sheet = ScriptableObject.CreateInstance<Item>();
            sheet.name = "MetalSheet";
            sheet.itemName = "Metal sheet";
            var prop = new GameObject("MetalSheet");
            prop.AddComponent<PhysicsProp>();
            sheet.spawnPrefab = prop;
            var boombox = ScriptableObject.CreateInstance<Item>();
            boombox.name = "Boombox";
            boombox.itemName = "Boombox";
            boombox.spawnPrefab = new GameObject("Boombox");
            boombox.spawnPrefab.AddComponent<BoomboxItem>();

            var plugin = new GameObject("BepInEx_Manager").AddComponent<CompanyItemsPlugin>();
            var manager = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            typeof(GameNetworkManager).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            return plugin;
        }

        public static void Main()
        {
            Start();
            Console.WriteLine("Scrap items:");
            foreach (var scrap in Items.scrapItems) Console.WriteLine("  " + scrap.item.itemName);
            Console.WriteLine("Shop items:");
            foreach (var shop in Items.shopItems) Console.WriteLine("  " + shop.item.itemName + " (" + shop.price + ")");
            Console.WriteLine("Plain items:");
            foreach (var plain in Items.plainItems) Console.WriteLine("  " + plain.item.itemName);
            Console.WriteLine("Network prefabs: " + NetworkPrefabs.Registered.Count);
            Console.WriteLine("Patched methods:");
            foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name + "." + m.Name))
                Console.WriteLine("  " + method.DeclaringType?.Name + "." + method.Name);
        }
    }
}
