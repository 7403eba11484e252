/*
 * Tests the Fireball Wand. Settings are changed by rewriting a line in the plug-in's config file
 * and reloading it. A round then checks that a release before the charge ends does nothing. It
 * also checks that a full charge blasts only what lies within the radius and that the wand breaks.
 * A separate test checks that a crewmate's fireball, driven by sent gear input messages, damages
 * the local player.
 */
using System.IO;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class WandTests
    {
        /// <summary>The player edits a setting in the plug-in's config file, and the file is read again.</summary>
        internal static void Setting(string key, string value)
        {
            var config = Start().Config;
            // The multiline pattern replaces the whole "key = value" line, and the key is put into
            // the regex as it stands.
            File.WriteAllText(config.ConfigFilePath, Regex.Replace(File.ReadAllText(config.ConfigFilePath), "(?m)^" + key + " = .*$", key + " = " + value));
            config.Reload();
        }

        [Fact]
        public void TheWandFiresAfterItsChargeAndItsBlastHitsWhatIsWithinTheRadiusFromTheSettings()
        {
            // The charge is set to 1 and the radius to 6, and a break chance of 1 makes the wand
            // spent after its one shot.
            Setting("CzasLadowania", "1");
            Setting("PromienWybuchu", "6");
            Setting("SzansaRozpadu", "1");
            var round = StartRound(typeof(HoarderBugAI));
            var near = Level.Enemy(round, new Vector3(0, 0, 12));
            var far = Level.Enemy(round, new Vector3(7, 0, 12));
            var landmine = Hazard<Landmine>(new Vector3(2, 0, 10));
            Frames(2);
            var wand = Grab(round.Local, Spawn(ItemNamed("Fireball Wand"), Vector3.zero));

            Use(round.Local);
            Frames(5);
            // The release comes after five frames, before the charge completes, so 40 more frames
            // must leave everything untouched.
            Use(round.Local, false);
            Frames(40);
            Assert.False(near.isEnemyDead || landmine.hasExploded || wand.GetComponent<PrzedmiotyKompanii.CrewGear>().IsSpent);

            Use(round.Local);
            Frames(40);
            Assert.True(near.isEnemyDead && landmine.hasExploded);
            // far is 7 units from near along x, beyond the radius of 6, so it survives while near
            // dies.
            Assert.False(far.isEnemyDead);
            Assert.True(wand.GetComponent<PrzedmiotyKompanii.CrewGear>().IsSpent);
            Assert.Equal(90, round.Local.health);
            // The three settings are put back to 5, 11 and 0.5, because the config file is shared
            // by later tests in the same folder.
            Setting("CzasLadowania", "5");
            Setting("PromienWybuchu", "11");
            Setting("SzansaRozpadu", "0.5");
        }
    

        [Fact]
        public void ACrewmatesFireballHurtsThePlayerWithinItsBlast()
        {
            var round = StartRound();
            // The wall on layer 8 spans x from 0 to 6 at z 8, with the local player placed at z 5.
            var wall = new GameObject("Wall") { layer = 8, transform = { position = new Vector3(3, 1, 8) } }.AddComponent<BoxCollider>();
            wall.size = new Vector3(6, 4, 1);
            round.Local.transform.position = new Vector3(0, 0, 5);
            Frames(2);
            var wand = Grab(round.Crewmate, Spawn(ItemNamed("Fireball Wand"), round.Crewmate.transform.position));
            // Two input messages for the crewmate's wand are sent 110 frames apart, the second
            // aimed along Vector3.forward.
            Crewmate.Send(round, 1, wand.NetworkObjectId, Vector3.zero, Crewmate.Input);
            Frames(110);
            Crewmate.Send(round, 3, wand.NetworkObjectId, Vector3.forward, Crewmate.Input);
            Frames(20);
            // The player starts at 100 and must end at 35 after the blast.
            Assert.Equal(100 - 65, round.Local.health);
        }
    }
}
