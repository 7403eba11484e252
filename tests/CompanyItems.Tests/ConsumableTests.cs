/*
 * Checks the single-use consumables on the host. Each test starts a round, spawns an item by its
 * display name, puts it in the local player's hand with Grab and triggers it with Use. It then
 * runs frames before checking the player, the on-screen text or the item's CrewGear.IsSpent flag.
 * Most tests then run 61 frames with a 1f step to reach the end of the effect and check that
 * scale, health, targeting, rendering or voice muting come back. The GeneralImprovements.Patches
 * class at the bottom holds the static max-health field that the Power Bean test seeds and reads.
 */
using System.Linq;
using PrzedmiotyKompanii;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class ConsumableTests
    {
        [Fact]
        public void ShrinkGumShrinksForAMinuteRefusesASecondGumAndLeavesALowCeilingForTheLastRoomySpot()
        {
            var round = StartRound();
            Frames(2);
            // This gum is grabbed first, so it takes slot 0 and stays unused for the refusal check
            // below; the gum grabbed next is the one in hand when Use runs.
            var second = Grab(round.Local, Spawn(ItemNamed("Shrink Gum"), round.Local.transform.position));
            var gum = Grab(round.Local, Spawn(ItemNamed("Shrink Gum"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);
            // Shrink Gum leaves the player at a fifth of full height; the last argument compares
            // to 3 decimal places.
            Assert.Equal(.2f, round.Local.transform.localScale.y, 3);
            Assert.True(gum.GetComponent<CrewGear>().IsSpent);
            Assert.Contains("SHRINK GUM", OnScreen);
            // While shrunk, the player's grab of a Metal sheet must leave it out of the item
            // slots.
            var loose = Grab(round.Local, Spawn(ItemNamed("Metal sheet"), round.Local.transform.position));
            Assert.DoesNotContain(loose, round.Local.ItemSlots);

            // Back on the first gum, a use while the effect runs is refused with a message and
            // does not spend the item.
            SwitchSlot(round.Local, 0);
            Use(round.Local);
            Frames(1);
            Assert.Contains("Wait for the current effect to end.", OnScreen);
            Assert.False(second.GetComponent<CrewGear>().IsSpent);

            // The box is centred at y 1.1 and is .2 tall, so its underside is at y 1.0, leaving 1
            // m of headroom over (0, 0, 6), where the shrunk player is then moved.
            var ceiling = new GameObject("LowCeiling") { layer = 8 }.AddComponent<BoxCollider>();
            ceiling.transform.position = new Vector3(0, 1.1f, 6);
            ceiling.size = new Vector3(2, .2f, 2);
            round.Local.transform.position = new Vector3(0, 0, 6);
            // The effect ends while the player is under the ceiling, where full height does not
            // fit, so the player must return to full scale at the origin instead.
            Frames(61, 1f);
            Assert.Equal(1f, round.Local.transform.localScale.y, 3);
            Assert.Equal(Vector3.zero, round.Local.transform.position);
        }

        [Fact]
        public void AShrunkPlayerIsIgnoredByEnemiesTurretsAndMinesUntilTheEffectEnds()
        {
            // The enemy is 8 m ahead, the turret 5 m behind at y .1, and the mine keeps Unity's
            // default position at the origin; all three exist before the gum so each can be
            // checked both during and after the effect.
            var round = StartRound(typeof(HoarderBugAI));
            var enemy = Level.Enemy(round, new Vector3(0, 0, 8));
            var turret = new GameObject("TurretScript").AddComponent<Turret>();
            turret.transform.position = new Vector3(0, .1f, -5);
            var mine = new GameObject("Landmine").AddComponent<Landmine>();
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Shrink Gum"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);

            // While the player is shrunk, the enemy reports them untargetable and will not move
            // towards them, the turret sees nobody, and stepping off the mine does not set it off.
            Assert.False(enemy.PlayerIsTargetable(round.Local));
            enemy.SetMovingTowardsTargetPlayer(round.Local);
            Assert.False(enemy.movingTowardsTargetPlayer);
            Assert.Null(turret.CheckForPlayersInLineOfSight());
            // StepOver invokes the mine's non-public OnTriggerExit through reflection, the call
            // the physics engine makes when a collider leaves the trigger.
            Level.StepOver(mine, round.Local);
            Assert.False(mine.hasExploded);

            // Once the effect is over, the same three checks find the player again.
            Frames(61, 1f);
            Assert.True(enemy.PlayerIsTargetable(round.Local));
            Assert.Same(round.Local, turret.CheckForPlayersInLineOfSight());
            Level.StepOver(mine, round.Local);
            Assert.True(mine.hasExploded);
        }

        [Fact]
        public void PowerBeanGivesAThousandHealthAndPowerShotsThatHurtAnEnemyThenLeavesTheLowerHealth()
        {
            var round = StartRound(typeof(HoarderBugAI));
            var enemy = Level.Enemy(round, new Vector3(0, 0, 8));
            Frames(2);
            // The field is static and outlives each test, so it is seeded with 100 before the bean
            // raises it.
            GeneralImprovements.Patches.PlayerControllerBPatch.CurrentMaxHealth = 100;
            Grab(round.Local, Spawn(ItemNamed("Power Bean"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);
            Assert.Equal(1000, round.Local.health);
            Assert.Equal(1000, GeneralImprovements.Patches.PlayerControllerBPatch.CurrentMaxHealth);
            Assert.Contains("POWER BEAN", OnScreen);
            Frames(20);
            // The button pressed to eat the bean has stayed down for 22 frames; on its release,
            // the enemy 8 m ahead must be left under 3 HP.
            Use(round.Local, false);
            Assert.True(enemy.enemyHP < 3);

            // 1000 − 150 leaves 850; when the effect ends the maximum returns to 100, which is
            // lower than 850, so health falls to 100 as well.
            round.Local.DamagePlayer(150);
            Assert.Equal(850, round.Local.health);
            Frames(61, 1f);
            Assert.Equal(100, round.Local.health);
            Assert.Equal(100, GeneralImprovements.Patches.PlayerControllerBPatch.CurrentMaxHealth);
        }

        [Fact]
        public void PowerBeanFlightLiftsThePlayerForwardAndAFastCrashIntoAWallKills()
        {
            var round = StartRound();
            // The wall's near face is at z 39.5 and it spans x −20 to 20 and y 0 to 100, so a
            // straight forward flight from the origin cannot miss it.
            var wall = new GameObject("Wall") { layer = 8 }.AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(0, 50, 40);
            wall.size = new Vector3(40, 100, 1);
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Power Bean"), round.Local.transform.position));
            // Use is pressed and released with no frame between; holding jump with forward
            // movement then carries the flight.
            Use(round.Local);
            Use(round.Local, false);
            round.Local.playerActions.Movement.Jump.control.Set(true);
            round.Local.playerActions.Movement.Move.value = new Vector2(0, 1);
            Frames(10);
            Assert.True(round.Local.transform.position.y > 1 && round.Local.transform.position.z > 1);
            Frames(40);
            Assert.True(round.Local.isPlayerDead);
            // Forty frames later the player is dead with a place of death past z 30, close to the
            // wall rather than near the start.
            Assert.True(round.Local.placeOfDeath.z > 30);
        }

        [Fact]
        public void ASpentItemIsSavedWithTheShipAndLoadsSpentAndTheSessionsEndRestoresEffects()
        {
            var round = StartRound();
            Frames(2);
            var gum = Grab(round.Local, Spawn(ItemNamed("Shrink Gum"), ShipFloor));
            Use(round.Local);
            Frames(2);
            // Saving writes the ship's items before the network shutdown ends the session; one
            // frame later the shrink must be undone.
            GameNetworkManager.Instance.SaveItemsInShip();
            round.Network.Shutdown();
            Frames(1);
            Assert.Equal(1f, round.Local.transform.localScale.y, 3);

            StartRound();
            // The new round loads the saved ship, so exactly one gum CrewGear exists, and it must
            // come back spent.
            var loaded = Object.FindObjectsOfType<CrewGear>().Single(gear => gear.Kind == Gear.Gum);
            Assert.True(loaded.IsSpent);
            // The spent state shows in the scan node header, while a newly spawned gum keeps the
            // plain name.
            Assert.Equal("Shrink Gum (spent)", loaded.GetComponentInChildren<ScanNodeProperties>().headerText);
            Assert.Equal("Shrink Gum", Spawn(ItemNamed("Shrink Gum"), Vector3.zero).GetComponentInChildren<ScanNodeProperties>().headerText);
            // The save file stays under persistentDataPath, so it is deleted here to keep a later
            // round from loading this spent gum.
            System.IO.File.Delete(System.IO.Path.Combine(Application.persistentDataPath, GameNetworkManager.Instance.currentSaveFileName));
        }

        [Fact]
        public void ScrapDrumPlaysItsComposedTrackAndMovesItsSticksWhilePlaying()
        {
            var round = StartRound();
            Frames(2);
            // The Scrap Drum's grabbable is a BoomboxItem, and its CrewGear.Animated transform is
            // the stick checked below.
            var drum = (BoomboxItem)Grab(round.Local, Spawn(ItemNamed("Scrap Drum"), round.Local.transform.position));
            var stick = drum.GetComponent<CrewGear>().Animated;
            // The drum carries one clip, and Use must start that exact clip on the boombox audio
            // source.
            Assert.Single(drum.musicAudios);
            Use(round.Local);
            Frames(3);
            Assert.True(drum.isPlayingMusic && drum.boomboxAudio.isPlaying);
            Assert.Same(drum.musicAudios[0], drum.boomboxAudio.clip);
            // Three more frames of playing must change the stick's local rotation.
            var before = stick.localRotation;
            Frames(3);
            Assert.NotEqual(before, stick.localRotation);
        }

        [Fact]
        public void UltraShrinkGumShrinksItsHolderUnderTheShrinkGumLineUntilTheEffectEnds()
        {
            var round = StartRound();
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Ultra Shrink Gum"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);
            Assert.Contains("SHRINK GUM", OnScreen);
            // Ultra Shrink Gum scales to .05, a quarter of Shrink Gum's .2, yet shows the same
            // SHRINK GUM line.
            Assert.Equal(.05f, round.Local.transform.localScale.y, 3);
            Frames(61, 1f);
            Assert.Equal(1f, round.Local.transform.localScale.y, 3);
            Assert.DoesNotContain("SHRINK GUM", OnScreen);
        }
    

        [Fact]
        public void MutagenSlimeDisguisesItsHolderAsTheLevelsCreatureWithItsSoundsUntilTheEffectEnds()
        {
            var round = StartRound(typeof(HoarderBugAI));
            Frames(2);
            var slime = Grab(round.Local, Spawn(ItemNamed("Mutagen Slime"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);
            // The disguise is a child named Mutagen morph whose Animator runs an
            // AnimatorOverrideController; the one clip it overrides must play a clip whose only
            // animation event is PlayAudio1.
            var morph = round.Local.transform.Find("Mutagen morph").GetComponentInChildren<Animator>();
            var walk = morph.runtimeAnimatorController.animationClips.Single();
            var played = ((AnimatorOverrideController)morph.runtimeAnimatorController)[walk];
            Assert.Equal(new[] { "PlayAudio1" }, played.events.Select(e => e.functionName));
            Assert.True(round.Local.thisPlayerModel.forceRenderingOff);
            Assert.True(round.StartOfRound.voiceChatModule.IsMuted);
            Assert.Contains("MUTAGEN SLIME", OnScreen);
            // A second Use plays the creature's call: the Chitter child's audio source must have
            // played a clip named Chitter.
            Use(round.Local);
            Frames(1);
            var call = round.Local.transform.Find("Mutagen morph/Chitter").GetComponent<AudioSource>();
            Assert.Equal("Chitter", call.lastOneShot.name);
            // The game drops everything the player holds (as its inverse teleporter does): the spent slime shows again.
            var slimeModel = slime.GetComponentsInChildren<Renderer>(true);
            Assert.All(slimeModel, part => Assert.True(part.forceRenderingOff));
            round.Local.DropAllHeldItemsAndSync(round.Local.transform.position, default, default, default, default);
            Frames(1);
            Assert.All(slimeModel, part => Assert.False(part.forceRenderingOff));

            // When the effect ends, the morph object is removed and the player's model and voice
            // come back.
            Frames(61, 1f);
            Assert.Null(round.Local.transform.Find("Mutagen morph"));
            Assert.False(round.Local.thisPlayerModel.forceRenderingOff);
            Assert.False(round.StartOfRound.voiceChatModule.IsMuted);
        }

        [Fact]
        public void MutagenSlimeWithNoCreatureFormIsRefusedAndNotSpent()
        {
            // With no enemy type passed to StartRound, the level offers no creature form, so the
            // slime is refused and stays unspent.
            var round = StartRound();
            Frames(2);
            var slime = Grab(round.Local, Spawn(ItemNamed("Mutagen Slime"), round.Local.transform.position));
            Use(round.Local);
            Frames(1);
            Assert.Contains("No creature form is available.", OnScreen);
            Assert.False(slime.GetComponent<CrewGear>().IsSpent);
        }
    }
}

namespace GeneralImprovements.Patches
{
    /// <summary>Another plug-in a player may have loaded: its max-health setting, which the plug-in raises while a Power Bean lasts.</summary>
    public static class PlayerControllerBPatch
    {
        public static int CurrentMaxHealth;
    }
}
