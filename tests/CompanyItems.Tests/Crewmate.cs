using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    /// <summary>What the crewmate's plug-in sends the host: a gear input (or wand input) message of a code, an item id and an aim.</summary>
    internal static class Crewmate
    {
        internal const byte Use = 0, Snapshot = 2, ZombieInteract = 7, BiteHeld = 8, AcceptSwap = 12;
        internal const string Input = "galtavo.przedmiotykmp/3/input", Effect = "galtavo.przedmiotykmp/3/effect";
        internal const string GearInput = "galtavo.przedmiotykmp/7/gear-input", GearEvent = "galtavo.przedmiotykmp/7/gear-event";

        internal static void Send(Round round, byte code, ulong item, Vector3 aim, string message = GearInput)
        {
            using var writer = new FastBufferWriter(21, Allocator.Temp);
            writer.WriteValueSafe(code);
            writer.WriteValueSafe(item);
            writer.WriteValueSafe(aim);
            round.Network.CustomMessagingManager.Receive(message, 1, writer.ToArray());
        }
    }

    /// <summary>The level's first inside creature, spawned by the round manager as the game spawns enemies, facing the player.</summary>
    internal static class Level
    {
        internal static EnemyAI Enemy(Round round, Vector3 position) =>
            ((NetworkObject)round.RoundManager.SpawnEnemyGameObject(position, 180, 0, round.StartOfRound.currentLevel.Enemies[0].enemyType)).GetComponent<EnemyAI>();

        /// <summary>A player steps over the mine: the physics engine reports the player's collider leaving its trigger.</summary>
        internal static void StepOver(Landmine mine, GameNetcodeStuff.PlayerControllerB player) =>
            typeof(Landmine).GetMethod("OnTriggerExit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(mine, new object[] { player.thisController });
    }
}
