/*
 * Builds small levels of handhold placeholders through the game's HandholdManager and checks the
 * deathsgrip binding: normal holds become breakable ones, other types and bare placeholders stay
 * as they are, and the swap stops once the binding is gone. Type makes a prefab for a handhold
 * type, Manager registers the normal and crumble types plus any extras, and Level names each
 * placeholder "handhold:<key>.001" so that LoadHandholds matches it to the type with that key. The
 * grip tests then grab a swapped hold and step the engine to see whether it breaks.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class GripTests
    {
        /// <summary>
        /// The MeshRenderer stands for the prefab's model; pass model as false to get a type whose
        /// prefab has none.
        /// </summary>
        static HandholdManager.HandholdType Type<T>(string name, bool model = true) where T : CL_Handhold
        {
            GameObject prefab = new GameObject(name + "_prefab");
            prefab.AddComponent<T>();
            if (model) prefab.AddComponent<MeshRenderer>();
            return new HandholdManager.HandholdType { name = name, prefab = prefab };
        }

        // A level of one placeholder per key, each with its own model unless told otherwise, built by the game's manager.
        static Dictionary<string, Transform> Level(HandholdManager manager, params string[] keys)
        {
            GameObject level = new GameObject("Level");
            var holds = new Dictionary<string, Transform>();
            foreach (string key in keys)
            {
                GameObject hold = new GameObject("handhold:" + key + ".001");
                hold.transform.SetParent(level.transform);
                // The key "bare" gets no MeshRenderer, which gives a placeholder with no model of
                // its own.
                if (key != "bare") hold.AddComponent<MeshRenderer>();
                holds[key] = hold.transform;
            }
            // The manager receives the level only after every placeholder is parented under it, so
            // it finds all of them in one load.
            manager.LoadHandholds(level);
            return holds;
        }

        static HandholdManager Manager(params HandholdManager.HandholdType[] extra)
        {
            HandholdManager manager = new GameObject("Handholds").AddComponent<HandholdManager>();
            // The crumble type is registered next to normal, and a swapped hold is expected to
            // carry CL_Handhold_Breakable.
            manager.handholdTypes.Add(Type<CL_Handhold>("normal"));
            manager.handholdTypes.Add(Type<CL_Handhold_Breakable>("crumble"));
            manager.handholdTypes.AddRange(extra);
            return manager;
        }

        [Fact]
        public void ANormalHoldGrippedPastItsLimitCrumblesAndTheHandLetsGo()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_deathsgrip");
            Transform hold = Level(Manager(), "normal")["normal"];
            // The placeholder keeps its name after loading; the breakable component is then looked
            // for on that same transform.
            Assert.Equal("handhold:normal.001", hold.name);
            var crumbling = hold.GetComponent<CL_Handhold_Breakable>();
            Assert.NotNull(crumbling);
            // Hand 0 grabs and keeps holding, and after 2 s the hold is expected to be broken and
            // the hand empty.
            player.Grab(0, crumbling);
            Engine.Run(2f);
            Assert.True(crumbling.broken);
            Assert.Null(player.hands[0].holding);
        }

        [Fact]
        public void OnlyVisibleNormalHoldsAreSwappedAndNotOnceTheBindingIsGone()
        {
            Loaded.StartRun("brokenshoes_deathsgrip");
            Engine.Frame(0.02f);
            // pipegrip uses the plain CL_Handhold component just as normal does, so only the
            // type's key decides whether a hold is swapped; Hook is the empty subclass declared at
            // the end of this class.
            HandholdManager manager = Manager(Type<CL_Handhold_Rope>("rope"), Type<CL_Handhold>("pipegrip"), Type<Hook>("hook"));
            var holds = Level(manager, "normal", "rope", "pipegrip", "hook", "bare");
            Assert.NotNull(holds["normal"].GetComponent<CL_Handhold_Breakable>());
            foreach (string kept in new[] { "rope", "pipegrip", "hook", "bare" })
                Assert.Null(holds[kept].GetComponent<CL_Handhold_Breakable>());
            // The game's own table is left as it was.
            Assert.Equal(5, HarmonyLib.Traverse.Create(manager).Field("handholdDict").GetValue<Dictionary<string, HandholdManager.HandholdType>>().Count);
            // A run started with nothing picked drops the binding, and the same manager then loads
            // a plain normal hold.
            Loaded.StartRun();
            holds = Level(manager, "normal");
            Assert.Null(holds["normal"].GetComponent<CL_Handhold_Breakable>());
            Assert.NotNull(holds["normal"].GetComponent<CL_Handhold>());
        }

        [Fact]
        public void AShortGripReleasedInTimeLeavesTheHoldWhole()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_deathsgrip");
            var crumbling = Level(Manager(), "normal")["normal"].GetComponent<CL_Handhold_Breakable>();
            // Hand 1 holds for 1 s and then lets go, and another second passes with no grip, so
            // the hold must still be whole and active.
            player.Grab(1, crumbling);
            Engine.Run(1f);
            player.Release(1);
            Engine.Run(1f);
            Assert.False(crumbling.broken);
            Assert.True(crumbling.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// An empty subclass gives the hook type a component class of its own.
        /// </summary>
        class Hook : CL_Handhold { }
    }
}
