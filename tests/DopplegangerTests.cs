using System.Linq;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class DopplegangerTests
    {
        static GameObject Copy() => Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == "Doppleganger" && g.activeInHierarchy);

        static M_Level Level(string name, bool safe)
        {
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
            Engine.Run(4f);
            Assert.Null(Copy());
            Engine.Run(0.7f);
            // Five seconds behind: a fifth of a second into the walk.
            Assert.InRange(Copy().transform.position.x, 0.6f, 1.0f);
            Assert.Equal(100f, player.health);
            Engine.Run(1f);
            Assert.Equal(player.transform.position.x, Copy().transform.position.x, 2);
            float health = player.health;
            Engine.Run(1f);
            Assert.Equal(health - 6f, player.health, 0);
            player.transform.position += Vector3.right * 3f;
            health = player.health;
            Engine.Run(1f);
            Assert.Equal(health, player.health);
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
            Engine.Run(4.5f);
            Assert.Null(Copy());
            Assert.Equal(0.85f, mass.speedMultiplier, 3);
            // Harmless while it was away.
            Assert.Equal(health, player.health);
            Engine.Run(1f);
            Assert.NotNull(Copy());
        }
    }
}
