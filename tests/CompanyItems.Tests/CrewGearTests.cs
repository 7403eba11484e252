/*
 * Checks gear that acts on other players or on enemies. Each test drives the host's local player
 * with Grab, Use, Aim, Interact and SwitchSlot. It drives the crewmate through Crewmate.Send,
 * which hands a message to the host's CustomMessagingManager as if client 1 had sent it.
 * Assertions read the on-screen text, player state and the CrewGear.IsSpent flag, and several
 * tests run 61 frames at a 1f step to see an effect end.
 */
using System.Linq;
using PrzedmiotyKompanii;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class CrewGearTests
    {
        [Fact]
        public void SplitEyeOpensAViewThatFollowsItsAimFiresOnceAndClosesAfterAMinute()
        {
            var round = StartRound(typeof(HoarderBugAI));
            var enemy = Level.Enemy(round, new Vector3(0, 0, 10));
            Frames(2);
            // This first eye sits in slot 0 and is used while StartOfRound has no active camera,
            // so it is refused and kept for the busy check later.
            var second = Grab(round.Local, Spawn(ItemNamed("Split Eye"), Vector3.zero));
            round.StartOfRound.activeCamera = null;
            Use(round.Local);
            Frames(1);
            Assert.Contains("The split view is unavailable.", OnScreen);
            round.StartOfRound.activeCamera = round.Local.gameplayCamera;
            var eye = Grab(round.Local, Spawn(ItemNamed("Split Eye"), Vector3.zero));
            Use(round.Local);
            Frames(2);
            Assert.True(eye.GetComponent<CrewGear>().IsSpent);
            var view = GameObject.Find("Split Eye camera").transform;
            Aim(round.Local, new Vector3(0, 1, 10));
            Frames(10);
            // The view must point within 2 degrees of the line from (0, 1.6, 0) to the aim point
            // (0, 1, 10), that is, along (0, −0.6, 10).
            Assert.True(Vector3.Angle(view.forward, new Vector3(0, 1, 10) - new Vector3(0, 1.6f, 0)) < 2f);
            // Holding F3 for two frames fires the view's one shot, which must kill the enemy 10 m
            // ahead.
            Keyboard.current[Key.F3].Set(true);
            Frames(2);
            Keyboard.current[Key.F3].Set(false);
            Assert.True(enemy.isEnemyDead);

            SwitchSlot(round.Local, 0);
            Use(round.Local);
            Frames(1);
            // While the view is open, the kept eye is refused with the wait message and stays
            // unspent.
            Assert.Contains("Wait for the current effect to end.", OnScreen);
            Assert.False(second.GetComponent<CrewGear>().IsSpent);
            Frames(61, 1f);
            Assert.Null(GameObject.Find("Split Eye camera"));
        }
    

        [Fact]
        public void HoldingTheBrainJarMakesAZombieTiedToItUntilACrewmateReturnsTheBrain()
        {
            var round = StartRound();
            Frames(2);
            var jar = Grab(round.Local, Spawn(ItemNamed("Brain Jar"), Vector3.zero));
            round.StartOfRound.inShipPhase = true;
            Use(round.Local);
            Frames(1);
            Assert.Contains("You can use this after landing.", OnScreen);
            // The button is released before the ship phase is cleared, so the next Use is a fresh
            // press.
            Use(round.Local, false);
            round.StartOfRound.inShipPhase = false;
            // A 20-frame hold is too short: 60 frames after release there is still no zombie.
            Use(round.Local);
            Frames(20);
            Use(round.Local, false);
            Frames(60);
            Assert.DoesNotContain("ZOMBIE", OnScreen);

            // A 70-frame hold makes the holder a zombie: the jar is spent, its grab tooltip names
            // the holder, voice chat is muted and a Metal sheet cannot be picked up.
            Use(round.Local);
            Frames(70);
            Use(round.Local, false);
            Frames(1);
            Assert.Contains("YOU ARE A ZOMBIE", OnScreen);
            Assert.True(jar.GetComponent<CrewGear>().IsSpent);
            Assert.Contains("Host", jar.customGrabTooltip);
            Assert.True(round.StartOfRound.voiceChatModule.IsMuted);
            var sheet = Grab(round.Local, Spawn(ItemNamed("Metal sheet"), Vector3.zero));
            Assert.DoesNotContain(sheet, round.Local.ItemSlots);

            // The zombie drops the jar, and the crewmate 1.5 m away picks it up and sends
            // ZombieInteract for the local player, aimed from its eye towards (0, 1, 0); this
            // returns the brain and ends the zombie state.
            round.Local.DiscardHeldObject();
            round.Crewmate.transform.position = new Vector3(1.5f, 0, 0);
            Grab(round.Crewmate, jar);
            Crewmate.Send(round, Crewmate.ZombieInteract, round.Local.OwnerClientId, (Vector3.up - round.Crewmate.playerEye.position).normalized);
            Frames(2);
            Assert.DoesNotContain("ZOMBIE", OnScreen);
            Assert.False(round.StartOfRound.voiceChatModule.IsMuted);
        }
    

        [Fact]
        public void StrangeSyringeMakesAnInfectiousZombieWhoseHeldBiteTurnsACrewmateUntilTheShipLeaves()
        {
            var round = StartRound();
            // The crewmate stands 1.5 m ahead, close enough for the bite below.
            round.Crewmate.transform.position = new Vector3(0, 0, 1.5f);
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Strange Syringe"), Vector3.zero));
            Use(round.Local);
            Frames(20);
            Assert.Contains("INFECTIOUS ZOMBIE", OnScreen);
            round.Local.DiscardHeldObject();
            // A crewmate holding a Metal sheet sends ZombieInteract at the zombie, and this puts
            // the sheet in the zombie's hands.
            var sheet = Grab(round.Crewmate, Spawn(ItemNamed("Metal sheet"), Vector3.zero, 20));
            Crewmate.Send(round, Crewmate.ZombieInteract, round.Local.OwnerClientId, (Vector3.up - round.Crewmate.playerEye.position).normalized);
            Frames(2);
            Assert.Same(sheet, round.Local.currentlyHeldObjectServer);

            // Holding Interact for 60 frames while aimed at the crewmate is the held bite; it
            // leaves a Brain Jar naming the crewmate within 1.5 m of them.
            Aim(round.Local, round.Crewmate.transform.position + Vector3.up);
            Interact(round.Local);
            Frames(60);
            Interact(round.Local, false);
            var jar = Object.FindObjectsOfType<CrewGear>().Single(gear => gear.Kind == Gear.BrainJar);
            Assert.Contains("Crewmate", jar.GetComponent<GrabbableObject>().customGrabTooltip);
            Assert.True((jar.transform.position - round.Crewmate.transform.position).magnitude < 1.5f);


            round.StartOfRound.ShipHasLeft();
            Frames(2);
            Assert.DoesNotContain("ZOMBIE", OnScreen);
        }

        [Fact]
        public void FriendSpawnerRevivesADeadCrewmateAheadOfTheCaller()
        {
            var round = StartRound();
            Frames(2);
            // The crewmate is client 1, so this kills it on the host.
            round.Crewmate.KillPlayerServerRpc(1, true, Vector3.zero, (int)CauseOfDeath.Mauling, 0, Vector3.zero);
            var spawner = Grab(round.Local, Spawn(ItemNamed("Friend Spawner"), Vector3.zero));
            Use(round.Local);
            Frames(2);
            // The crewmate is revived with 50 health and placed past z .5, in front of the caller
            // at the origin.
            Assert.False(round.Crewmate.isPlayerDead);
            Assert.Equal(50, round.Crewmate.health);
            Assert.True(round.Crewmate.transform.position.z > .5f);
            Assert.True(spawner.GetComponent<CrewGear>().IsSpent);

            // In the reverse case, the crewmate's spawner, used through a Use message carrying its
            // network id, revives the local player with the same 50 health and a rescue notice.
            round.Local.KillPlayer(Vector3.zero);
            var crewSpawner = Grab(round.Crewmate, Spawn(ItemNamed("Friend Spawner"), round.Crewmate.transform.position));
            Crewmate.Send(round, Crewmate.Use, crewSpawner.NetworkObjectId, Vector3.forward);
            Frames(2);
            Assert.Equal(50, round.Local.health);
            Assert.Contains("You have been rescued.", OnScreen);
            // A message to client 1 must also go out; it is picked out by its first byte and the
            // 32-bit integer at offset 17.
            Assert.Contains(round.Network.CustomMessagingManager.SentToOthers, sent => sent.clientId == 1 && sent.payload[0] == 2 && System.BitConverter.ToInt32(sent.payload, 17) == 28);
        }

        [Fact]
        public void FriendSpawnerWithNobodyDeadBringsAMaskedOnlyWhereTheLevelHasOne()
        {
            var round = StartRound();
            Frames(2);
            var spawner = Grab(round.Local, Spawn(ItemNamed("Friend Spawner"), Vector3.zero));
            Use(round.Local);
            Frames(2);
            // Nobody is dead and the level has no masked enemy type, so the spawner does nothing
            // and is not spent.
            Assert.False(spawner.GetComponent<CrewGear>().IsSpent);

            // Here the level has the masked enemy type, so exactly one masked enemy must spawn,
            // targeting the caller.
            round = StartRound(typeof(MaskedPlayerEnemy));
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Friend Spawner"), Vector3.zero));
            Use(round.Local);
            Frames(2);
            var mimic = Assert.Single(Object.FindObjectsOfType<MaskedPlayerEnemy>());
            Assert.Same(round.Local, mimic.targetPlayer);
        }

        [Fact]
        public void ASmiledEnemyCannotHurtPlayersForAMinuteAndASmiledPlayerWearsItBriefly()
        {
            var round = StartRound(typeof(HoarderBugAI));
            var enemy = Level.Enemy(round, new Vector3(0, 0, 8));
            round.Crewmate.transform.position = new Vector3(3, 0, 4);
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Smile Cannon"), Vector3.zero));
            Grab(round.Local, Spawn(ItemNamed("Smile Cannon"), Vector3.zero));
            Grab(round.Crewmate, Spawn(ItemNamed("Smile Cannon"), new Vector3(3, 0, 4)));
            // Grabbing must not have moved either player, because the aims below are computed from
            // these positions.
            Frames(3);
            Assert.Equal(Vector3.zero, round.Local.transform.position);
            Assert.Equal(new Vector3(3, 0, 4), round.Crewmate.transform.position);
            // The cannon in hand shoots the enemy; the player then switches to the slot 0 cannon
            // and shoots the crewmate.
            Aim(round.Local, new Vector3(0, 1, 8));
            Use(round.Local);
            SwitchSlot(round.Local, 0);
            Aim(round.Local, round.Crewmate.transform.position + Vector3.up);
            Use(round.Local);
            Frames(20);
            // The smiled enemy's collision leaves health at 100, and the crewmate carries a
            // sticker child.
            enemy.OnCollideWithPlayer(round.Local.thisController);
            Assert.Equal(100, round.Local.health);
            Assert.NotNull(round.Crewmate.GetComponentsInChildren<Transform>(true).FirstOrDefault(part => part.name == "Smile Cannon sticker"));

            // After the effect the sticker is gone, and the same collision costs 20 health.
            Frames(61, 1f);
            Assert.Null(round.Crewmate.GetComponentsInChildren<Transform>(true).FirstOrDefault(part => part.name == "Smile Cannon sticker"));
            enemy.OnCollideWithPlayer(round.Local.thisController);
            Assert.Equal(80, round.Local.health);
        }
    }
}
