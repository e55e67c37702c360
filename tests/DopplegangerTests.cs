/*
 * Checks the doppleganger binding. After the player first moves, a copy follows the recorded path
 * five seconds behind and drains health on contact. A model resource of another format gives no
 * copy. A safe area removes the copy, and the next level starts the delay again.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class DopplegangerTests
    {
        /// <summary>
        /// A copy counts only while it is active.
        /// </summary>
        static GameObject Copy() => Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == "Doppleganger" && g.activeInHierarchy);

        static M_Level Level(string name, bool safe)
        {
            // Reuses the existing loader or makes a new one, then sets the new level as the
            // current one.
            WorldLoader loader = WorldLoader.instance ?? new GameObject("World").AddComponent<WorldLoader>();
            M_Level level = new GameObject(name).AddComponent<M_Level>();
            level.levelName = name;
            level.safeArea = safe;
            loader.current = new WorldLoader.LevelInfo { level = level };
            return level;
        }

        // Walks for half a second from the start, then stands still.
        static ENT_Player Walked()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_doppleganger");
            Level("Silos", false);
            Engine.Run(1f);
            Assert.Null(Copy());
            player.inputAxis = new Vector2(1f, 0f);
            Engine.Run(0.5f);
            player.inputAxis = Vector2.zero;
            return player;
        }

        [Fact]
        public void TheCopyFormsFiveSecondsAfterTheFirstMoveAtTheRecordedSpotAndDrainsOnTouch()
        {
            ENT_Player player = Walked();
            // This is 4.5 seconds after the first move, so the copy has not formed yet; 0.7
            // seconds more brings it to 5.2.
            Engine.Run(4f);
            Assert.Null(Copy());
            Engine.Run(0.7f);
            // Five seconds behind: a fifth of a second into the walk.
            Assert.InRange(Copy().transform.position.x, 0.6f, 1.0f);
            Assert.Equal(100f, player.health);
            Engine.Run(1f);
            // One second later, the copy stands where the player stopped.
            Assert.Equal(player.transform.position.x, Copy().transform.position.x, 2);
            float health = player.health;
            Engine.Run(1f);
            // One second of contact costs about 6 health.
            Assert.Equal(health - 6f, player.health, 0);
            player.transform.position += Vector3.right * 3f;
            health = player.health;
            Engine.Run(1f);
            Assert.Equal(health, player.health);
        }

        // The embedded model is swapped for a file of another format while the reader runs.
        static bool NotAModel(string name, ref System.IO.Stream __result)
        {
            // Returning true lets the real read go ahead for any other name; returning false makes
            // Harmony return the replaced stream instead.
            if (name != "doppleganger.bin") return true;
            __result = new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes("PK\u0003\u0004 not a model"));
            return false;
        }

        [Fact]
        public void AFileOfAnotherFormatIsRefusedAndNoCopyForms()
        {
            // The cached mesh is saved here and cleared below, so that Create has to read the
            // patched stream.
            var model = HarmonyLib.Traverse.Create(typeof(DopplegangerModel));
            object mesh = model.Field("_mesh").GetValue();
            var harmony = new HarmonyLib.Harmony("obbevio.tests.notamodel");
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(System.Reflection.Assembly).Assembly.GetType("System.Reflection.RuntimeAssembly"), "GetManifestResourceStream", new[] { typeof(string) }),
                new HarmonyLib.HarmonyMethod(typeof(DopplegangerTests), nameof(NotAModel)));
            model.Field("_mesh").SetValue(null);
            try
            {
                Assert.Null(DopplegangerModel.Create());
                Walked();
                Engine.Run(6f);
                Assert.Null(Copy());
            }
            finally
            {
                // Undoing the patch and restoring the mesh and both failure flags lets later tests
                // build the copy again.
                harmony.UnpatchAll("obbevio.tests.notamodel");
                model.Field("_mesh").SetValue(mesh);
                model.Field("_failed").SetValue(false);
                HarmonyLib.Traverse.Create(DopplegangerController.Instance).Field("_doppelFailed").SetValue(false);
            }
        }

        [Fact]
        public void ASafeAreaPausesItAndTheNextAreaRestartsItFiveSecondsBehind()
        {
            ENT_Player player = Walked();
            Engine.Run(6f);
            Assert.NotNull(Copy());
            Level("Safe Room", true);
            Engine.Run(2f);
            Assert.Null(Copy());
            float health = player.health;
            Level("Substructure", false);
            DEN_DeathFloor mass = new GameObject("Mass").AddComponent<DEN_DeathFloor>();
            // At 4.5 seconds into the new area, the five-second delay has not yet run out.
            Engine.Run(4.5f);
            Assert.Null(Copy());
            Assert.Equal(0.85f, mass.speedMultiplier, 3);
            // Harmless while it was away.
            Assert.Equal(health, player.health);
            // At 5.5 seconds, the copy forms again.
            Engine.Run(1f);
            Assert.NotNull(Copy());
        }
    }
}
