/*
 * Checks that while the Mutagen Slime effect is on the local player, chat, walkie-talkie talk and
 * the voice unmute are all blocked. It then checks that all three work again once the effect has
 * run out. Chat drives HUDManager's private input handlers as a key press would, and Talk switches
 * the walkie on and reports player 0 speaking.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using static CompanyItems.Example.Host;

namespace CompanyItems.Tests
{
    public class SessionTests
    {
        [Fact]
        public void AMorphedPlayerCannotChatOrUseTheRadioAndStaysMutedUntilTheEffectEnds()
        {
            var round = StartRound(typeof(HoarderBugAI));
            Frames(2);
            var walkie = (WalkieTalkie)Grab(round.Local, Spawn(ItemNamed("Walkie-talkie"), Vector3.zero));
            Grab(round.Local, Spawn(ItemNamed("Mutagen Slime"), Vector3.zero));
            void Chat(string text)
            {
                // The handlers are private, so they are found through AccessTools and invoked with
                // an empty callback context.
                AccessTools.Method(typeof(HUDManager), "EnableChat_performed").Invoke(round.Hud, new object[] { default(UnityEngine.InputSystem.InputAction.CallbackContext) });
                round.Hud.chatTextField.text = text;
                AccessTools.Method(typeof(HUDManager), "SubmitChat_performed").Invoke(round.Hud, new object[] { default(UnityEngine.InputSystem.InputAction.CallbackContext) });
            }
            void Talk()
            {
                walkie.SwitchWalkieTalkieOn(true);
                walkie.SetPlayerSpeakingOnWalkieTalkieServerRpc(0);
            }
            // Using the slime starts the effect, and the test then switches to slot 0 before
            // trying to chat and talk.
            Use(round.Local);
            Frames(2);
            SwitchSlot(round.Local, 0);
            Chat("hello");
            Talk();
            // The unmute is done by hand just before a frame, so the assertion shows that the
            // effect mutes the player again within one frame.
            round.StartOfRound.voiceChatModule.IsMuted = false;
            Frames(1);
            Assert.Empty(round.Hud.ChatMessages);
            Assert.False(walkie.isBeingUsed || round.Local.speakingToWalkieTalkie);
            Assert.True(round.StartOfRound.voiceChatModule.IsMuted);

            // Sixty-one frames with a step of 1f run past the effect, and then the same three
            // actions must all succeed.
            Frames(61, 1f);
            Chat("hello");
            Talk();
            round.StartOfRound.voiceChatModule.IsMuted = false;
            Assert.Equal(new[] { "hello" }, round.Hud.ChatMessages);
            Assert.True(walkie.isBeingUsed && round.Local.speakingToWalkieTalkie);
            // With the effect over, the manual unmute now stays in place.
            Assert.False(round.StartOfRound.voiceChatModule.IsMuted);
        }
    }
}
