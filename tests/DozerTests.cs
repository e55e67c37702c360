/*
 * Drives runs with the dozer binding through simulated frames and checks when the mouth appears,
 * when and how hard it bites, and how crouching, pausing or the lack of the binding change that.
 * The constructor pins the config so each visit follows a fixed schedule, and every time offset in
 * the tests is counted from it. Shown finds UI graphics by object name, so the tests check what is
 * drawn on screen rather than the controller's fields.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ObbeVio.Tests
{
    // The visit is set to 1 s away with 0.5 s of watching, so the mouth opens 1.5 s into the run.
    [Collection("game")]
    public class DozerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test; touching
        /// Loaded.Plugin first runs Loaded's static constructor, so the plug-in and its config
        /// exist before the values are written.
        /// </summary>
        public DozerTests()
        {
            _ = Loaded.Plugin;
            // Setting the minimum and maximum to the same value removes the randomness, so the
            // wait before a visit is exactly 1 s.
            DozerConfig.MinInterval.Value = DozerConfig.MaxInterval.Value = 1f;
            DozerConfig.MinWatchTime.Value = DozerConfig.MaxWatchTime.Value = 0.5f;
            DozerConfig.Damage.Value = 4.5f;
        }

        static bool Shown(string name) => Object.FindObjectsOfType<Graphic>().Any(g => g.gameObject.name == name);

        [Fact]
        public void AStandingPlayerIsBittenWhenTheMouthOpensAndItKeepsBitingTillHeDies()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_dozer");
            // 1.4 s is just before the mouth opens at 1.5 s, so the dozer is on screen but health
            // must still be full.
            Engine.Run(1.4f);
            Assert.True(Shown("Dozer"));
            Assert.Equal(100f, player.health);
            // This reaches 1.7 s, 0.2 s into the open mouth, so some bites have landed but not
            // enough to kill.
            Engine.Run(0.3f);
            Assert.InRange(player.health, 50f, 99f);
            Assert.False(player.dead);
            // Eight more hits 0.05 s apart, then his own Kill.
            Engine.Run(0.6f);
            Assert.True(player.dead);
            Assert.True(Shown("DozerDeath"));
            // The death image is expected to be gone within 2.5 s of the kill.
            Engine.Run(2.5f);
            Assert.False(Shown("DozerDeath"));
        }

        [Fact]
        public void ACrouchingStillPlayerIsSparedButMovingWhileCrouchedIsNot()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_dozer");
            player.crouching = true;
            var cells = new HashSet<(float, float)>();
            // The test steps one frame at a time so that every animation cell is caught; the
            // uvRect offset shows which cell of the mouth sheet is drawn.
            for (int i = 0; i < 108; i++)
            {
                Engine.Frame();
                RawImage mouth = Object.FindObjectsOfType<RawImage>().FirstOrDefault(g => g.gameObject.name == "Dozer");
                // The set is keyed on the uvRect position only, so repeated frames of the same
                // cell count once.
                if (mouth != null) cells.Add((mouth.uvRect.x, mouth.uvRect.y));
            }
            // The closed mouth, then the two open and the two stretched frames in turn.
            Assert.Equal(5, cells.Count);
            Assert.Equal(100f, player.health);
            Assert.False(Shown("Dozer"));
            Engine.Run(1.2f);
            // The player moves while still crouched, and the next 0.5 s must bring a bite.
            player.inputAxis = new Vector2(1f, 0f);
            Engine.Run(0.5f);
            Assert.True(player.health < 100f);
        }

        [Fact]
        public void NothingComesWithoutTheBindingOrWhilePaused()
        {
            ENT_Player player = Loaded.StartRun();
            Engine.Run(3f);
            Assert.False(Shown("Dozer"));
            player = Loaded.StartRun("brokenshoes_dozer");
            // One frame lets the run start before the pause is set, so the absent dozer is due to
            // the pause and not to a run that never began.
            Engine.Frame(0.02f);
            CL_GameManager.gMan.isPaused = true;
            Engine.Run(3f);
            Assert.False(Shown("Dozer"));
            Assert.Equal(100f, player.health);
            // The pause is cleared so the shared game manager is not left paused for the next
            // test.
            CL_GameManager.gMan.isPaused = false;
        }
    }
}
