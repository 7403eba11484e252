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
    

        [Fact]
        public void MutagenSlimeDisguisesItsHolderAsTheLevelsCreatureWithItsSoundsUntilTheEffectEnds()
        {
            var round = StartRound(typeof(HoarderBugAI));
            Frames(2);
            Grab(round.Local, Spawn(ItemNamed("Mutagen Slime"), round.Local.transform.position));
            Use(round.Local);
            Frames(2);
            var morph = round.Local.transform.Find("Mutagen morph").GetComponentInChildren<Animator>();
            var walk = morph.runtimeAnimatorController.animationClips.Single();
            var played = ((AnimatorOverrideController)morph.runtimeAnimatorController)[walk];
            Assert.Equal(new[] { "PlayAudio1" }, played.events.Select(e => e.functionName));
            Assert.True(round.Local.thisPlayerModel.forceRenderingOff);
            Assert.True(round.StartOfRound.voiceChatModule.IsMuted);
            Assert.Contains("MUTAGEN SLIME", GUI.Shown);

            Frames(61, 1f);
            Assert.Null(round.Local.transform.Find("Mutagen morph"));
            Assert.False(round.Local.thisPlayerModel.forceRenderingOff);
            Assert.False(round.StartOfRound.voiceChatModule.IsMuted);
        }

        [Fact]
        public void MutagenSlimeWithNoCreatureFormIsRefusedAndNotSpent()
        {
            var round = StartRound();
            Frames(2);
            var slime = Grab(round.Local, Spawn(ItemNamed("Mutagen Slime"), round.Local.transform.position));
            Use(round.Local);
            Frames(1);
            Assert.Contains("No creature form is available.", GUI.Shown);
            Assert.False(slime.GetComponent<CrewGear>().IsSpent);
        }
    }
}
