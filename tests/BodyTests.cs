/*
 * Checks two body bindings: linked hands, which pool their grip strength, and tiny, which halves
 * the player's sizes, keeps them halved and puts the captured sizes back when the binding goes.
 */
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class BodyTests
    {
        /// <summary>
        /// Each call makes a new handhold on its own object.
        /// </summary>
        static CL_Handhold Hold() => new GameObject("Hold").AddComponent<CL_Handhold>();

        [Fact]
        public void LinkedHandsShareOnePoolSoOneHandsDrainShowsOnBoth()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_linked");
            Engine.Frame(0.02f);
            player.Grab(0, Hold());
            Engine.Run(1f);
            Assert.Equal(player.hands[0].gripStrength, player.hands[1].gripStrength, 3);
            // Only hand 0 holds, yet because the pool is shared, both hands end between 85 and 95.
            Assert.InRange(player.hands[1].gripStrength, 85f, 95f);
            // A rise of more than 5% of the pool in one hand is taken as it is.
            player.Release(0);
            player.hands[1].SetGripStrength(100f);
            // A frame this short drains almost nothing, so the 100 set on hand 1 shows on hand 0.
            Engine.Frame(0.0001f);
            Assert.Equal(100f, player.hands[0].gripStrength, 1);
        }

        [Fact]
        public void WithoutLinkedTheHandsStayApart()
        {
            ENT_Player player = Loaded.StartRun();
            player.Grab(0, Hold());
            Engine.Run(1f);
            // Without the binding, hand 0, which holds, ends more than 5 below the free hand 1.
            Assert.True(player.hands[1].gripStrength - player.hands[0].gripStrength > 5f);
        }

        [Fact]
        public void TinyHalvesTheBodyReassertsItAndRestoresItWhenTheBindingGoes()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_tiny");
            Engine.Frame(0.02f);
            Assert.Equal(0.9f, player.standingHeight, 3);
            Assert.Equal(0.45f, player.crouchHeight, 3);
            Assert.Equal(0.25f, player.cCon.radius, 3);
            Assert.Equal(0.15f, player.cCon.stepOffset, 3);
            // The height is set back to full size, and within 1.1 seconds it is halved again.
            player.standingHeight = 1.8f;
            Engine.Run(1.1f);
            Assert.Equal(0.9f, player.standingHeight, 3);
            Assert.Equal(0.9f, player.cCon.height, 3);
            // Clearing the perks drops the binding, and the next frame restores 1.8 and 0.5.
            player.perks.Clear();
            Engine.Frame(0.02f);
            Assert.Equal(1.8f, player.standingHeight, 3);
            Assert.Equal(0.5f, player.cCon.radius, 3);
        }

        [Fact]
        public void TinyCapturesANewPlayersOwnSizes()
        {
            Loaded.StartRun("brokenshoes_tiny");
            Engine.Frame(0.02f);
            // The second player starts at 2 and is halved to 1, not to the first player's size.
            ENT_Player next = Loaded.StartRun("brokenshoes_tiny");
            next.standingHeight = 2f;
            Engine.Frame(0.02f);
            Assert.Equal(1f, next.standingHeight, 3);
            next.Kill("fall");
            Engine.Frame(0.02f);
            Assert.Equal(2f, next.standingHeight, 3);
        }
    }
}
