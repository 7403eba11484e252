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
            Keyboard.current[Key.R].Set(true);
            Frames(1);
            Keyboard.current[Key.R].Set(false);
            Frames(1);
            Assert.Equal(5, kit.GetComponent<CrewGear>().BridgeMeters);

            Use(round.Local);
            Frames(40);
            var deck = GameObject.Find("Swinging bridge span").GetComponent<BoxCollider>();
            Assert.Equal(5f, deck.size.z, 1);
            Assert.True(deck.enabled);
            Assert.False(kit);
        }
    }
}
