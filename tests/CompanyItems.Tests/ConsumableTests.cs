using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class ConsumableTests
    {
        [Fact]
        public void UltraShrinkGumShrinksItsHolderUnderTheShrinkGumLineUntilTheEffectEnds()
        {
            var round = StartRound();
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Ultra Shrink Gum"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);
            Assert.Contains("SHRINK GUM", GUI.Shown);
            Assert.Equal(.05f, round.Local.transform.localScale.y, 3);
            Frames(61, 1f);
            Assert.Equal(1f, round.Local.transform.localScale.y, 3);
            Assert.DoesNotContain("SHRINK GUM", GUI.Shown);
        }
    }
}
