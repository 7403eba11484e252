/*
 * Starts the example host in this process and checks that it registers gear items with LethalLib
 * and applies Harmony patches.
 */
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using Xunit;

namespace CompanyItems.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersGearItemsAndAppliesPatches()
        {
            CompanyItems.Example.Host.Start();

            var registered = Items.scrapItems.Select(s => s.item.itemName).Concat(Items.plainItems.Select(p => p.item.itemName)).ToList();
            Assert.Contains("Fireball Wand", registered);
            Assert.Contains("Shrink Gum", registered);
            Assert.Contains("Scrap Drum", registered);
            Assert.Contains("Taped Scrap", registered);
            // Scrap and plain entries are counted together, so adding or removing any registered
            // item changes this total of 20.
            Assert.Equal(20, registered.Count);
            // GetAllPatchedMethods covers every Harmony instance in the process, and each entry is
            // written as type name dot method name.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Contains("GameNetworkManager.Start", patched);
            Assert.Contains("GrabbableObject.ItemActivate", patched);
        }
    }
}
