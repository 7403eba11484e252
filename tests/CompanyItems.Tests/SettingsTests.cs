/*
 * Runs the example host as a separate dotnet process in a new game folder that holds a prepared
 * config file. It then inspects the host's output and the config file it leaves. The tests cover
 * two things. One is how old saved values are migrated or kept. The other is whether the session
 * end unbinds messages and closing removes patches. The last is how spawn weights come from the
 * file.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CompanyItems.Tests
{
    public class SettingsTests
    {
        /// <summary>Runs the README's example start in a fresh game folder holding this config file, then reads the file back.</summary>
        private static string StartWithConfig(string config) => RunExample(config).config;

        /// <summary>The example start's output and the config file it leaves.</summary>
        private static (string output, string config) RunExample(string config)
        {
            // Each run gets its own folder, so the host sees only this config at the
            // BepInEx/config path it reads.
            var game = Directory.CreateTempSubdirectory("company-items-").FullName;
            var file = Path.Combine(game, "BepInEx", "config", "galtavo.przedmiotykmp.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, config);
            var start = new ProcessStartInfo("dotnet", typeof(CompanyItems.Example.Host).Assembly.Location)
                { WorkingDirectory = game, RedirectStandardOutput = true, RedirectStandardError = true };
            using var host = Process.Start(start);
            // Standard output is read to the end before waiting, because otherwise a full pipe
            // could stall the child and the wait.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            // A failed start stops the test before the config is read back.
            Assert.Equal(0, host.ExitCode);
            return (output, File.ReadAllText(file));
        }

        [Fact]
        public void AnOldConfigsBlastRadiusIsRaisedOnStartAndAnyOtherValueIsKept()
        {
            const string old = "## Settings file was created by plugin Company Items v0.1.1\n\n[Fireball Wand]\n\nPromienWybuchu = {0}\n";
            // 5.5 in a v0.1.1 file is raised to 11, and 6 is kept. The same 5.5 under a v0.11.3
            // header is kept, so both the version and the value decide.
            Assert.Contains("PromienWybuchu = 11", StartWithConfig(string.Format(old, "5.5")));
            Assert.Contains("PromienWybuchu = 6", StartWithConfig(string.Format(old, "6")));
            Assert.Contains("PromienWybuchu = 5.5", StartWithConfig(string.Format(old.Replace("v0.1.1", "v0.11.3"), "5.5")));
        }
    

        [Fact]
        public void ALegacyBonusCountOfTwoIsLoweredToOneAndAChosenCountIsKept()
        {
            // The file's default line carries the version clue. A count of 2 with default 2 is
            // lowered to 1, but with default 1, the 2 counts as chosen and is kept.
            const string legacy = "[Scrap Spawning]\n\n# Setting type: Int32\n# Default value: {0}\n# Acceptable value range: From 0 to 10\nBonus Spawn Count = 2\n";
            Assert.Contains("Bonus Spawn Count = 1", StartWithConfig(string.Format(legacy, 2)));
            Assert.Contains("Bonus Spawn Count = 2", StartWithConfig(string.Format(legacy, 1)));
        }
    

        [Fact]
        public void TheSessionsEndUnbindsTheMessagesAndClosingTheGameRemovesEveryPatch()
        {
            // An empty config still runs the full start, session end and close, and each stage
            // prints a line that is checked here.
            string output = RunExample("").output;
            Assert.Contains("galtavo.przedmiotykmp/7/gear-input", output);
            Assert.Contains("bound messages left: 0", output);
            Assert.Contains("the plug-in's patches are removed", output);
        }
    

        [Fact]
        public void NaturalSpawnWeightsAreTheItemsWeightsFromTheFileScaledByThePercent()
        {
            // Shrink Gum's file weight of 30 at 50 percent gives 15, and an item left out of the
            // section reports 0.
            string output = RunExample("[Scrap Spawning]\n\nNatural Spawn Weight Percent = 50\n\n[Występowanie złomu]\n\nShrink Gum = 30\n").output;
            Assert.Contains("Shrink Gum (spawn weight 15)", output);
            Assert.Contains("Incident Recorder (spawn weight 0)", output);
        }
    }
}
