/*
 * Checks that loading ship items repairs an older save whose scrap-value and save-data arrays are
 * shorter than its item list, and that a save written by the current code loads back unchanged.
 * The first test writes three catalog indices but only two scrap values and no item data. It
 * loads, then saves and loads again to compare the arrays. The second test checks that the wand
 * sits directly after the other registered scrap once a terminal exists.
 */
using System.IO;
using System.Linq;
using PrzedmiotyKompanii;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class OldSaveTests
    {
        [Fact]
        public void AnOlderShipSaveIsRepairedOnLoadAndACurrentOneIsLeftAlone()
        {
            var round = StartRound();
            var catalog = round.StartOfRound.allItemsList.itemsList;
            var wand = ItemNamed("Fireball Wand");
            string slot = GameNetworkManager.Instance.currentSaveFileName;
            // Item IDs are positions in the catalog, so they follow registration order; the wand
            // is third and has no stored scrap value.
            ES3.Save("shipGrabbableItemIDs", new[] { catalog.IndexOf(ItemNamed("Metal sheet")), catalog.IndexOf(ItemNamed("Shrink Gum")), catalog.IndexOf(wand) }, slot);
            ES3.Save("shipScrapValues", new[] { 40, 30 }, slot);
            ES3.Save("shipItemSaveData", new int[0], slot);
            round.StartOfRound.LoadShipGrabbableItems();
            // The stored values 40 and 30 are kept, and the missing third is filled from the item,
            // so [40, 30] becomes [40, 30, wand.minValue].
            Assert.Equal(new[] { 40, 30, wand.minValue }, ES3.Load<int[]>("shipScrapValues", slot));
            Assert.Equal(new[] { 0, 0 }, ES3.Load<int[]>("shipItemSaveData", slot));
            // The gum was loaded with no saved data of its own, and it must not come back spent.
            Assert.False(Object.FindObjectsOfType<CrewGear>().Single(gear => gear.Kind == Gear.Gum).IsSpent);

            // This is a round trip: whatever the current save writes must load without being
            // changed again.
            GameNetworkManager.Instance.SaveItemsInShip();
            var saved = ES3.Load<int[]>("shipScrapValues", slot);
            round.StartOfRound.LoadShipGrabbableItems();
            Assert.Equal(saved, ES3.Load<int[]>("shipScrapValues", slot));
            // The save sits under persistentDataPath, the shared temp folder, so deleting it keeps
            // later tests from loading it.
            File.Delete(Path.Combine(Application.persistentDataPath, slot));
        }

        [Fact]
        public void TheTerminalPutsTheWandRightAfterTheOtherRegisteredScrap()
        {
            var round = StartRound();
            var catalog = round.StartOfRound.allItemsList.itemsList;
            var wand = ItemNamed("Fireball Wand");
            new GameObject("Terminal").AddComponent<Terminal>();
            // This is the highest catalog index among the other registered scrap; if they end at
            // 70, the wand must be at 71.
            int last = LethalLib.Modules.Items.scrapItems.Where(entry => entry.item != wand).Max(entry => catalog.IndexOf(entry.item));
            Assert.Equal(last + 1, catalog.IndexOf(wand));
        }
    }
}
