/*
 * Drives the gear items end to end through the statically imported Host helpers. Each test starts
 * a round, waits two frames, spawns items by name, and has the local player grab, aim and use
 * them. It then checks world state and the texts in OnScreen. TapeThreeSheets is the shared taping
 * setup and returns the bundle it makes. The save test writes the ship's items, starts a fresh
 * round to load them and deletes the save file. The insurance test replays the messages sent to
 * client 1 into a crewmate round to check the receiving side.
 */
using System.IO;
using System.Linq;
using PrzedmiotyKompanii;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class CargoTests
    {
        /// <summary>Three metal sheets worth 40, 25 and 60 on the ship's floor ahead of the player, taped in turn; back moves the spot back.</summary>
        private static GrabbableObject TapeThreeSheets(Round round, float back = 0)
        {
            var at = ShipFloor + Vector3.back * back;
            // Sheets sit at x offsets -1, 0 and +1 from the spot, 0.2 up and 1.5 forward, each
            // with its value from the array, so the bundle should be worth 40 + 25 + 60 = 125.
            var sheets = new[] { 40, 25, 60 }.Select((value, i) => Spawn(ItemNamed("Metal sheet"), at + new Vector3(i - 1, .2f, 1.5f), value)).ToArray();
            round.Local.transform.position = at;
            var tape = Grab(round.Local, Spawn(ItemNamed("Cargo Tape"), at));
            // Each aim and use selects one sheet. The taping must finish within the single frame
            // that follows, consuming the sheets and spending the tape.
            foreach (var sheet in sheets) { Aim(round.Local, sheet.transform.position); Use(round.Local); }
            Frames(1);
            // A destroyed Unity object converts to false, so this checks that every sheet was
            // consumed.
            Assert.All(sheets, sheet => Assert.False(sheet));
            Assert.True(tape.GetComponent<CrewGear>().IsSpent);
            // This takes the last Bundle that FindObjectsOfType returns, since another bundle can
            // already exist, as after the save-and-load test's reload.
            return Object.FindObjectsOfType<CrewGear>().Last(gear => gear.Kind == Gear.Bundle).GetComponent<GrabbableObject>();
        }

        [Fact]
        public void CargoTapeSealsThreeSheetsIntoABundleAndRefusesRepeatsAndEmptyAims()
        {
            var round = StartRound();
            Frames(2);
            var sheet = Spawn(ItemNamed("Metal sheet"), new Vector3(0, .2f, 1.5f), 30);
            Grab(round.Local, Spawn(ItemNamed("Cargo Tape"), Vector3.zero));
            Aim(round.Local, sheet.transform.position);
            // The second use on the same sheet must give the repeat message.
            Use(round.Local);
            Use(round.Local);
            Frames(1);
            Assert.Contains("This item is already selected.", OnScreen);
            // This aims 10 units ahead and 1.6 up, where nothing was spawned, so the use must give
            // the empty-aim message.
            Aim(round.Local, new Vector3(0, 1.6f, 10));
            Use(round.Local);
            Frames(1);
            Assert.Contains("Aim at a one-handed piece of scrap on the ground.", OnScreen);
            Object.Destroy(sheet.gameObject);

            var bundle = TapeThreeSheets(round);
            Assert.Equal(125, bundle.scrapValue);
            Assert.Equal(1.6f, bundle.GetComponent<CrewGear>().PackedWeight, 3);
        }

        [Fact]
        public void TapedScrapWeighsItsPackAndIsSavedWithTheShipAndTheNumberingGoesOn()
        {
            var round = StartRound();
            Frames(2);
            var bundle = TapeThreeSheets(round);
            round.Local.DiscardHeldObject();
            // carryWeight is read with the bundle on the floor, so the rise when it is held is the
            // bundle's own share. The test expects 0.6, while PackedWeight reads 1.6.
            float before = round.Local.carryWeight;
            Grab(round.Local, bundle);
            Assert.Equal(before + .6f, round.Local.carryWeight, 3);
            round.Local.DiscardHeldObject();
            Assert.Equal(before, round.Local.carryWeight, 3);

            GameNetworkManager.Instance.SaveItemsInShip();
            // A new round is started after saving, and it must load the bundle from the save.
            round = StartRound();
            Frames(2);
            var loaded = Object.FindObjectsOfType<CrewGear>().Single(gear => gear.Kind == Gear.Bundle);
            Assert.Equal(125, loaded.GetComponent<GrabbableObject>().scrapValue);
            Assert.Equal(1.6f, loaded.PackedWeight, 3);
            // The loaded bundle's Display must hold one child per taped sheet.
            Assert.Equal(3, loaded.Display.transform.childCount);
            // A bundle taped after the reload, from a spot 3 back, must get SaveData 2, so
            // numbering carries on past the loaded bundle instead of restarting.
            Assert.Equal(2, TapeThreeSheets(round, 3).GetComponent<CrewGear>().SaveData);
            // The save file written by SaveItemsInShip is removed so it does not stay on disk.
            File.Delete(Path.Combine(Application.persistentDataPath, GameNetworkManager.Instance.currentSaveFileName));
        }
    

        [Fact]
        public void ReturnReceiptMarksAPointThenBringsThePlayerBackAfterItsCharge()
        {
            var round = StartRound();
            Frames(2);
            round.Local.transform.position = new Vector3(0, 5, 0);
            var receipt = Grab(round.Local, Spawn(ItemNamed("Return Receipt"), Vector3.zero));
            Use(round.Local);
            Frames(1);
            // At 5 units up, the use must refuse to mark a point.
            Assert.Contains("The return point is unavailable.", OnScreen);

            round.Local.transform.position = new Vector3(2, 0, 2);
            Use(round.Local);
            Frames(1);
            Assert.Contains("Return point marked.", OnScreen);
            round.Local.transform.position = new Vector3(10, 0, 10);
            Use(round.Local);
            Frames(2);
            round.Local.DiscardHeldObject();
            Frames(30);
            // The receipt was dropped two frames into its charge, and the player must still stand
            // where they were 30 frames later.
            Assert.Equal(new Vector3(10, 0, 10), round.Local.transform.position);

            Grab(round.Local, receipt);
            Use(round.Local);
            Frames(30);
            // Used again from (10,0,10), the receipt must bring the player to the marked (2,0,2)
            // within 30 frames and be spent.
            Assert.Equal(new Vector3(2, 0, 2), round.Local.transform.position);
            Assert.True(receipt.GetComponent<CrewGear>().IsSpent);
        }
    

        [Fact]
        public void ScrapInsuranceBringsItsScrapAboardWhenTheShipLeavesAndAllowsOnePolicyAnExpedition()
        {
            var round = StartRound();
            Frames(2);
            var sheet = Spawn(ItemNamed("Metal sheet"), new Vector3(0, .2f, 1.5f), 45);
            var second = Spawn(ItemNamed("Metal sheet"), new Vector3(1, .2f, 1.5f), 20);
            var spare = Grab(round.Local, Spawn(ItemNamed("Scrap Insurance"), Vector3.zero));
            // The second policy grabbed is the one used first. SwitchSlot 0 below selects the
            // spare.
            var policy = Grab(round.Local, Spawn(ItemNamed("Scrap Insurance"), Vector3.zero));
            Aim(round.Local, sheet.transform.position);
            Use(round.Local);
            Frames(1);
            Assert.True(policy.GetComponent<CrewGear>().IsSpent);
            SwitchSlot(round.Local, 0);
            Aim(round.Local, second.transform.position);
            Use(round.Local);
            // A second policy in the same expedition must be refused and stay unspent.
            Assert.False(spare.GetComponent<CrewGear>().IsSpent);

            round.Local.transform.position = ShipFloor;
            var sent = round.Network.CustomMessagingManager.SentToOthers;
            // Clearing first leaves only the messages sent from the departure onward to replay.
            sent.Clear();
            round.StartOfRound.ShipHasLeft();
            Frames(60);
            Assert.True(sheet.isInShipRoom && round.StartOfRound.shipInnerRoomBounds.bounds.Contains(sheet.transform.position));
            // Only the insured sheet's 45 counts; the uninsured 20 stays out.
            Assert.Equal(45, round.RoundManager.scrapCollectedInLevel);
            Assert.False(second.isInShipRoom);
            Assert.Contains("Insurance paid out.", OnScreen);

            // On a crewmate's machine the recovery arrives before the sheet does: the sheet is brought aboard, with its arrival sound, once it appears.
            var events = sent.Where(message => message.clientId == 1 && message.name == Crewmate.GearEvent).ToList();
            var crewmate = StartCrewmateRound();
            Frames(2);
            foreach (var message in events) crewmate.Network.CustomMessagingManager.Receive(message.name, 0, message.payload);
            // The copy matches the insured sheet's position and value, and it appears only after
            // the recovery messages arrived.
            var copy = Spawn(ItemNamed("Metal sheet"), new Vector3(0, .2f, 1.5f), 45);
            Frames(1);
            Assert.True(copy.isInShipRoom && crewmate.StartOfRound.shipInnerRoomBounds.bounds.Contains(copy.transform.position));
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), source => source.name == "Recovered Property delivery");
        }
    

        [Fact]
        public void OneBonusGearItemSpawnsWithAValueInItsRangeOncePerLevel()
        {
            var round = StartRound();
            Frames(2);
            // Bonus counts every CrewGear, so it holds only while this test spawns no other gear.
            GrabbableObject[] Bonus() => Object.FindObjectsOfType<CrewGear>().Select(gear => gear.GetComponent<GrabbableObject>()).ToArray();
            // This runs the scrap-sync coroutine with no scrap to sync, then waits two frames.
            void SyncScrap() { round.RoundManager.StartCoroutine(round.RoundManager.waitForScrapToSpawnToSync(new Unity.Netcode.NetworkObjectReference[0], new int[0])); Frames(2); }
            SyncScrap();
            var bonus = Assert.Single(Bonus());
            Assert.InRange(bonus.scrapValue, bonus.itemProperties.minValue, bonus.itemProperties.maxValue);
            SyncScrap();
            // A second sync on the same level must not add another bonus item.
            Assert.Single(Bonus());
            round.RoundManager.LoadNewLevel(7, round.StartOfRound.currentLevel);
            SyncScrap();
            // After the new level loads, one more bonus item appears beside the first, giving 2.
            Assert.Equal(2, Bonus().Length);
        }
    }
}
