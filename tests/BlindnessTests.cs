/*
 * Starts runs with and without the blindness binding and compares the rendered fog, the black
 * overlay and the hand colours against the game's own values.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ObbeVio.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters because they share
    /// the static engine state.
    /// </summary>
    [Collection("game")]
    public class BlindnessTests
    {
        static Image Overlay() => Object.FindObjectsOfType<Image>().FirstOrDefault(i => i.gameObject.name == "Black");

        [Fact]
        public void BlindnessThickensAndDarkensTheFogShowsTheOverlayAndDullsTheHands()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_blindness");
            Engine.Run(0.1f);
            // 0.24 × 2.5 = 0.6: the game's multiplier is scaled for rendering only.
            Assert.Equal(0.24f * 2.5f, FXManager.renderedFogMultiplier, 4);
            Assert.Equal(0.5f * 0.15f, FXManager.renderedFog.r, 4);
            // The game's own fog is left as it was between renders.
            Assert.Equal(0.24f, FXManager.fxData.fogMultiplier);
            Assert.Equal(0.55f, Overlay().color.a, 4);
            player.hands[0].SetGripStrength(0f);
            Engine.Frame(0.02f);
            // A spent hand is a tenth of the way from its rested colour to its tired one.
            Assert.Equal(1f - 0.8f * 0.1f, player.handSprites[0].color.g, 2);
            player.Kill("test");
            Engine.Frame(0.02f);
            // A frame after the player dies, the overlay is gone.
            Assert.Null(Overlay());
        }

        [Fact]
        public void WithoutBlindnessTheFogAndHandsAreTheGamesOwn()
        {
            ENT_Player player = Loaded.StartRun();
            Engine.Run(0.1f);
            Assert.Equal(0.24f, FXManager.renderedFogMultiplier);
            Assert.Equal(Color.gray.r, FXManager.renderedFog.r);
            Assert.Null(Overlay());
            player.handSprites[0].SetStaminaInfo(0.5f);
            Assert.Equal(0.6f, player.handSprites[0].color.g, 4);
        }
    }
}
