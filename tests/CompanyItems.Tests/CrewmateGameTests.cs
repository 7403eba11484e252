/*
 * Runs the plug-in as a crewmate's Netcode client. A host round first records the exact payloads
 * the server sends to client 1. StartCrewmateRound then starts a client round, and those payloads
 * are fed into it with sender 0, the server. The tests check what the client sends to clientId 0
 * and that it changes state only when the server's messages arrive.
 */
using System.Linq;
using PrzedmiotyKompanii;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    /// <summary>The plug-in on a crewmate's machine, a Netcode client, and a crewmate joining a round in progress.</summary>
    public class CrewmateGameTests
    {
        private const string Input = Crewmate.Input, Effect = Crewmate.Effect, GearInput = Crewmate.GearInput, GearEvent = Crewmate.GearEvent;

        [Fact]
        public void ACrewmatesPlugInSendsItsInputToTheServerAndAppliesOnlyWhatTheServerSends()
        {
            // The host's round: what it sends client 1 when the host chews Shrink Gum and the crewmate starts a wand's charge.
            var host = StartRound();
            Frames(2);
            Grab(host.Local, Spawn(ItemNamed("Shrink Gum"), Vector3.zero));
            var hostWand = Grab(host.Crewmate, Spawn(ItemNamed("Fireball Wand"), host.Crewmate.transform.position));
            Use(host.Local);
            Crewmate.Send(host, 1, hostWand.NetworkObjectId, Vector3.zero, Input);
            var sent = host.Network.CustomMessagingManager.SentToOthers;
            // The shrink is the first gear event to client 1 whose first byte is 0, and the charge
            // is the first effect message whose first byte is 1.
            var shrunk = sent.First(message => message.name == GearEvent && message.clientId == 1 && message.payload[0] == 0).payload;
            var charge = sent.First(message => message.name == Effect && message.clientId == 1 && message.payload[0] == 1).payload;

            var round = StartCrewmateRound();
            var messages = round.Network.CustomMessagingManager;
            var outbox = messages.SentToOthers;
            // The wand is grabbed first, so it sits in slot 0.
            var wand = Grab(round.Local, Spawn(ItemNamed("Fireball Wand"), round.Local.transform.position));
            var gum = Grab(round.Local, Spawn(ItemNamed("Shrink Gum"), round.Local.transform.position));
            Frames(1);
            // After one frame the client has handlers for only the two names the server sends on.
            Assert.Equal(new[] { Effect, GearEvent }, messages.RegisteredNames.OrderBy(name => name));
            // Nothing goes out for the first 19 frames; by frame 22 a snapshot request has been
            // sent to the server.
            Frames(18);
            Assert.Empty(outbox);
            Frames(3);
            Assert.Contains(outbox, message => message.name == GearInput && message.clientId == 0 && message.payload[0] == Crewmate.Snapshot);

            Use(round.Local);
            Use(round.Local, false);
            // The use carries the gum's network id in the 8 bytes after the code byte, and the gum
            // stays unspent until the server answers.
            Assert.Contains(outbox, message => message.name == GearInput && message.clientId == 0 && message.payload[0] == Crewmate.Use &&
                System.BitConverter.ToUInt64(message.payload, 1) == gum.NetworkObjectId);
            Assert.False(gum.GetComponent<CrewGear>().IsSpent);
            // The same shrink payload is ignored from client 1 and applied from sender 0; it names
            // the host's player, which on this machine is round.Crewmate.
            messages.Receive(GearEvent, 1, shrunk);
            Assert.Equal(1f, round.Crewmate.transform.localScale.y, 3);
            messages.Receive(GearEvent, 0, shrunk);
            Assert.Equal(.2f, round.Crewmate.transform.localScale.y, 3);

            SwitchSlot(round.Local, 0);
            Use(round.Local);
            Assert.Contains(outbox, message => message.name == Input && message.clientId == 0 && message.payload[0] == 1 &&
                System.BitConverter.ToUInt64(message.payload, 1) == wand.NetworkObjectId);
            // After the server's charge arrives, the follow-up input with first byte 3 goes out
            // only between 90 and 110 frames later.
            messages.Receive(Effect, 0, charge);
            Frames(90);
            Assert.DoesNotContain(outbox, message => message.name == Input && message.payload[0] == 3);
            Frames(20);
            Assert.Contains(outbox, message => message.name == Input && message.clientId == 0 && message.payload[0] == 3);
        }

        [Fact]
        public void ACrewmateJoiningARoundGetsItsRunningEffectsAndSpentItems()
        {
            var round = StartRound();
            // Spawned first, the gum has the same id on the crewmate's machine.
            var gum = Spawn(ItemNamed("Shrink Gum"), Vector3.zero);
            Frames(2);
            Grab(round.Local, gum);
            Use(round.Local);
            Frames(2);
            var sent = round.Network.CustomMessagingManager.SentToOthers;
            sent.Clear();
            // The host answers a snapshot request from client 1, and only its replies to client 1
            // are kept for replay.
            Crewmate.Send(round, Crewmate.Snapshot, 0, Vector3.zero);
            var snapshot = sent.Where(message => message.clientId == 1).ToList();
            Assert.NotEmpty(snapshot);

            var crewmate = StartCrewmateRound();
            // The copy is spawned before any frame, like the original, so the replayed messages
            // refer to it.
            var copy = Spawn(ItemNamed("Shrink Gum"), Vector3.zero);
            Frames(2);
            foreach (var message in snapshot) crewmate.Network.CustomMessagingManager.Receive(message.name, 0, message.payload);
            Frames(2);
            Assert.Equal(.2f, crewmate.Crewmate.transform.localScale.y, 3);
            Assert.True(copy.GetComponent<CrewGear>().IsSpent);
        }
    }
}
