/*
 * Points the whole test run at a new temporary game folder before any test runs. It turns off
 * parallel tests for the assembly, so rounds and saves do not collide. The round test checks that
 * starting a round registers the gear input message. It also checks that spawned gear owns its
 * parts rather than sharing them with the prefab.
 */
using System.Linq;
using PrzedmiotyKompanii;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CompanyItems.Tests
{
    internal static class FreshGameFolder
    {
        /// <summary>Each test run plays from a new game folder with its own settings and saves.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Use()
        {
            // The module initializer runs once at load, so the working directory and
            // persistentDataPath are the same temp folder for every test in the run.
            System.Environment.CurrentDirectory = System.IO.Directory.CreateTempSubdirectory("company-items-").FullName;
            Application.persistentDataPath = System.Environment.CurrentDirectory;
        }
    }

    public class RoundTests
    {
        [Fact]
        public void RoundBindsMessagesAndSpawnedGearOwnsItsParts()
        {
            var round = StartRound();
            // Two frames let the round finish starting before the registered message names are
            // read.
            Frames(2);
            Assert.Contains("galtavo.przedmiotykmp/7/gear-input", round.Network.CustomMessagingManager.RegisteredNames);

            var item = ItemNamed("Scrap Drum");
            var drum = Spawn(item, new Vector3(0, 0, 1));
            var gear = drum.GetComponent<CrewGear>();
            Assert.True(gear.Animated.IsChildOf(drum.transform));
            // Animated must be a part of the spawned drum, not of the prefab it was made from.
            Assert.False(gear.Animated.IsChildOf(item.spawnPrefab.transform));
            // Skip(1) leaves out the drum's own transform, which comes first; no child named
            // "(Clone)" means no part was instantiated separately.
            Assert.DoesNotContain(drum.GetComponentsInChildren<Transform>(true).Skip(1), part => part.name.EndsWith("(Clone)"));
            Assert.DoesNotContain(Object.FindObjectsOfType<CrewGear>(), found => found.transform.IsChildOf(item.spawnPrefab.transform));
        }
    }
}
