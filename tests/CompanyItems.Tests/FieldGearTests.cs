/*
 * Checks gear placed on the level: the Pocket Bridge across the gap that Chasm builds, the Fuse
 * Clamp, the Employee of the Month decoy, the Incident Recorder and Shift Swap. Each test drives
 * the host's local player directly and the crewmate through Crewmate.Send. It then checks refusal
 * messages, player and hazard state, and whether a used item is spent or destroyed. A destroyed
 * item is detected with Assert.False on the Unity object, which converts to false once the object
 * is destroyed.
 */
using System.Linq;
using PrzedmiotyKompanii;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class FieldGearTests
    {
        /// <summary>A ledge the player stands on and a far ledge 2 m away, 10 m above the floor.</summary>
        private static void Chasm()
        {
            // Each ledge is 8 m deep and 1 m thick, centred at y 9.5 so its top is at y 10; the
            // near one spans z −6 to 2 and the far one z 4 to 12, leaving a 2 m gap between z 2
            // and 4.
            foreach (var (z, depth) in new[] { (-2f, 8f), (8f, 8f) })
            {
                var ledge = new GameObject("Ledge") { layer = 8 }.AddComponent<BoxCollider>();
                ledge.transform.position = new Vector3(0, 9.5f, z);
                ledge.size = new Vector3(6, 1, depth);
            }
        }

        [Fact]
        public void TheDialLengthensAHeldBridgeAndTheNextSpanHasThatLength()
        {
            var round = StartRound();
            Chasm();
            round.Local.transform.position = new Vector3(0, 10, 0);
            Frames(2);
            var kit = Grab(round.Local, Spawn(ItemNamed("Pocket Bridge"), round.Local.transform.position));
            // One press of R turns the held kit's dial, giving 5 m.
            Keyboard.current[Key.R].Set(true);
            Frames(1);
            Keyboard.current[Key.R].Set(false);
            Frames(1);
            Assert.Equal(5, kit.GetComponent<CrewGear>().BridgeMeters);

            Use(round.Local);
            Frames(40);
            // After 40 frames the span lies 5 m long, compared to one decimal, with its collider
            // enabled; the kit is destroyed and the hands are empty.
            var deck = GameObject.Find("Swinging bridge span").GetComponent<BoxCollider>();
            Assert.Equal(5f, deck.size.z, 1);
            Assert.True(deck.enabled);
            Assert.False(kit);
            Assert.True(round.Local.currentlyHeldObjectServer is null && !round.Local.isHoldingObject);
        }
    

        [Fact]
        public void ABridgeOverUnbrokenFloorOrInsideTheShipIsRefusedAndTheKitKept()
        {
            var round = StartRound();
            Frames(2);
            var kit = Grab(round.Local, Spawn(ItemNamed("Pocket Bridge"), Vector3.zero));
            // Over plain floor there is no gap to bridge, so the player is told to adjust the
            // dial.
            Use(round.Local);
            Frames(1);
            Assert.Contains("Adjust the dial", OnScreen);
            // Inside the ship the kit is refused as well, and in both cases it stays in hand.
            round.Local.isInHangarShipRoom = true;
            Use(round.Local);
            Frames(1);
            Assert.Contains("Use this equipment on a moon, outside the ship.", OnScreen);
            Assert.Same(kit, round.Local.currentlyHeldObjectServer);
        }

        [Fact]
        public void ABridgeTheCrewmateLaysCrushesThePlayerUnderItsFall()
        {
            var round = StartRound();
            Chasm();
            // The crewmate stands at the near ledge's centre and the local player 1.5 m ahead,
            // half a metre from the edge and in the span's path.
            round.Crewmate.transform.position = new Vector3(0, 10, 0);
            round.Local.transform.position = new Vector3(0, 10, 1.5f);
            Frames(2);
            var kit = Grab(round.Crewmate, Spawn(ItemNamed("Pocket Bridge"), round.Crewmate.transform.position));
            // The crewmate lays the bridge with a Use message aimed forward, and within 40 frames
            // the falling span kills the local player.
            Crewmate.Send(round, Crewmate.Use, kit.NetworkObjectId, Vector3.forward);
            Frames(40);
            Assert.True(round.Local.isPlayerDead);
        }

        [Fact]
        public void AFuseClampKeepsItsMineAndTurretOffUntilTheShipIsBackInOrbit()
        {
            var round = StartRound();
            // The clamped mine and the turret are each 1.5 m from the player; the loose mine at
            // (3, 0, 6) gets no clamp and serves as the control.
            var clamped = Hazard<Landmine>(new Vector3(0, 0, 1.5f));
            var loose = Hazard<Landmine>(new Vector3(3, 0, 6));
            var turret = Hazard<Turret>(new Vector3(-1.5f, 0, 1.5f));
            Frames(2);
            // This clamp takes slot 0; the one grabbed next is the one fitted to the mine.
            var second = Grab(round.Local, Spawn(ItemNamed("Fuse Clamp"), Vector3.zero));
            Grab(round.Local, Spawn(ItemNamed("Fuse Clamp"), Vector3.zero));
            // Aims go 0.1 m above a hazard's base so they land on its casing.
            Aim(round.Local, clamped.transform.position + Vector3.up * .1f);
            Use(round.Local);
            Frames(2);
            SwitchSlot(round.Local, 0);
            Use(round.Local);
            Frames(1);
            Assert.Contains("That hazard already has a clamp fitted.", OnScreen);
            Aim(round.Local, new Vector3(0, 0, 1));
            Use(round.Local);
            Frames(1);
            Assert.Contains("Aim at the casing of a nearby turret or landmine.", OnScreen);
            Aim(round.Local, turret.transform.position + Vector3.up * .1f);
            Use(round.Local);
            Frames(2);
            // The kept clamp, once fitted to the turret, is destroyed.
            Assert.False(second);

            // Stepping off the clamped mine, calling its explode RPC and enabling the turret all
            // have no effect, while the loose mine goes off.
            Level.StepOver(clamped, round.Crewmate);
            clamped.ExplodeMineServerRpc();
            turret.ToggleTurretEnabled(true);
            Assert.False(clamped.hasExploded || turret.turretActive);
            Level.StepOver(loose, round.Crewmate);
            Assert.True(loose.hasExploded);

            // Once the ship has left, the clamped mine can be activated again.
            round.StartOfRound.ShipHasLeft();
            Frames(2);
            clamped.ToggleMine(true);
            Assert.True(clamped.mineActivated);
        }

        [Fact]
        public void EmployeeOfTheMonthDrawsAChasingEnemyUntilItDeflatesAndIsRefusedInTheShip()
        {
            var round = StartRound(typeof(HoarderBugAI));
            var enemy = Level.Enemy(round, new Vector3(0, 0, 8));
            enemy.SetMovingTowardsTargetPlayer(round.Local);
            Frames(2);
            var decoy = Grab(round.Local, Spawn(ItemNamed("Employee of the Month"), Vector3.zero));
            // Inside the ship the decoy is refused and not spent.
            round.Local.isInHangarShipRoom = true;
            Use(round.Local);
            Frames(1);
            Assert.False(decoy.GetComponent<CrewGear>().IsSpent);
            round.Local.isInHangarShipRoom = false;
            Use(round.Local);
            Frames(20);
            // Twenty frames after the decoy is used outside, the enemy has stopped chasing and
            // heads for a point within .6 m of it.
            Assert.False(enemy.movingTowardsTargetPlayer);
            Assert.True((enemy.destination - GameObject.Find("Employee of the Month").transform.position).magnitude < .6f);

            // Sixteen frames at a 1f step later, the decoy has deflated and is gone, and the chase
            // resumes.
            Frames(16, 1f);
            Assert.True(enemy.movingTowardsTargetPlayer);
            Assert.Null(GameObject.Find("Employee of the Month"));
        }

        [Fact]
        public void AnIncidentRecorderMarksItsHoldersPlaceOfDeathForTheCrew()
        {
            var round = StartRound();
            round.Crewmate.transform.position = new Vector3(0, 0, 12);
            Frames(2);
            var recorder = Grab(round.Crewmate, Spawn(ItemNamed("Incident Recorder"), round.Crewmate.transform.position));
            // The crewmate sends Use twice, and at least one reply must go to client 1.
            Crewmate.Send(round, Crewmate.Use, recorder.NetworkObjectId, Vector3.forward);
            Crewmate.Send(round, Crewmate.Use, recorder.NetworkObjectId, Vector3.forward);
            Assert.Contains(round.Network.CustomMessagingManager.SentToOthers, sent => sent.clientId == 1);
            // Killing the crewmate, 12 m from the local player, spends its recorder and shows a
            // signal object and a RECORDER line giving 12 m.
            round.Crewmate.KillPlayerServerRpc(1, true, Vector3.zero, (int)CauseOfDeath.Blast, 0, Vector3.zero);
            Frames(2);
            Assert.True(recorder.GetComponent<CrewGear>().IsSpent);
            Assert.NotNull(GameObject.Find("Incident Recorder signal"));
            Assert.Contains("RECORDER", OnScreen);
            Assert.Contains("12 m", OnScreen);
            Frames(61, 1f);
            Assert.DoesNotContain("RECORDER", OnScreen);
        }

        [Fact]
        public void ShiftSwapTradesPlacesWhenTheCrewmateAcceptsAndRefusesAnEmptyAim()
        {
            var round = StartRound();
            round.Crewmate.transform.position = new Vector3(0, 0, 6);
            Frames(2);
            var device = Grab(round.Local, Spawn(ItemNamed("Shift Swap"), Vector3.zero));
            // Nobody stands at (8, 1.6, 0), so the swap is refused.
            Aim(round.Local, new Vector3(8, 1.6f, 0));
            Use(round.Local);
            Frames(1);
            Assert.Contains("Aim at a crewmate within 25 m", OnScreen);
            // Aiming 1.25 m above the crewmate's feet sends the request, and the crewmate's
            // AcceptSwap message completes it: the local player ends at (0, 0, 6) and the device
            // is spent.
            Aim(round.Local, round.Crewmate.transform.position + Vector3.up * 1.25f);
            Use(round.Local);
            Frames(1);
            Assert.Contains("Swap requested. Waiting for your crewmate.", OnScreen);
            Crewmate.Send(round, Crewmate.AcceptSwap, 1, Vector3.zero);
            Frames(2);
            Assert.True((round.Local.transform.position - new Vector3(0, 0, 6)).magnitude < .1f);
            Assert.True(device.GetComponent<CrewGear>().IsSpent);
        }
    

        [Fact]
        public void ACrewmatesSwapOfferIsAcceptedWithTheKeyFromTheSettingsOrExpires()
        {
            // The accept key is read from the settings and set to G here; the last line sets F4
            // again.
            WandTests.Setting("Accept Key", "G");
            var round = StartRound();
            round.Crewmate.transform.position = new Vector3(0, 0, 6);
            Frames(2);
            var device = Grab(round.Crewmate, Spawn(ItemNamed("Shift Swap"), round.Crewmate.transform.position));
            // Offer sends the crewmate's Use aimed from its eye to 1.25 m above the local player.
            void Offer() => Crewmate.Send(round, Crewmate.Use, device.NetworkObjectId, (round.Local.transform.position + Vector3.up * 1.25f - round.Crewmate.playerEye.position).normalized);
            Offer();
            // Ten frames at a 1f step let the first offer expire, so the G press leaves the local
            // player at the origin.
            Frames(10, 1f);
            Keyboard.current[Key.G].Set(true);
            Frames(1);
            Keyboard.current[Key.G].Set(false);
            Assert.Equal(Vector3.zero, round.Local.transform.position);

            // A fresh offer shows [G] Accept, and a G press within two frames completes the swap.
            Offer();
            Frames(2);
            Assert.Contains("[G] Accept", OnScreen);
            Keyboard.current[Key.G].Set(true);
            Frames(2);
            Keyboard.current[Key.G].Set(false);
            Assert.True((round.Local.transform.position - new Vector3(0, 0, 6)).magnitude < .1f);
            WandTests.Setting("Accept Key", "F4");
        }
    

        [Fact]
        public void ARecorderArmsOnceAndADroppedOneRecordsNothing()
        {
            var round = StartRound();
            Frames(2);
            var recorder = Grab(round.Local, Spawn(ItemNamed("Incident Recorder"), Vector3.zero));
            Use(round.Local);
            Frames(1);
            Assert.Contains("Recorder armed. Keep it in your inventory.", OnScreen);
            Use(round.Local);
            Frames(1);
            Assert.Contains("You already have an armed recorder.", OnScreen);
            // The recorder is dropped before the holder dies, so no signal appears and it stays
            // unspent.
            round.Local.DiscardHeldObject();
            Frames(10);
            round.Local.KillPlayer(Vector3.zero);
            Frames(2);
            Assert.Null(GameObject.Find("Incident Recorder signal"));
            Assert.False(recorder.GetComponent<CrewGear>().IsSpent);
        }
    }
}
