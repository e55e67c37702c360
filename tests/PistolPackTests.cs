/*
 * Checks the pistol pack trinket and the cleaver: the items a run starts with, the console
 * commands, how item spawn tables are turned into ammo or crates, and how an ammo crate pays out.
 * Item fetches a prefab from the asset manager, and Count tallies live instances by their
 * "(Clone)" name, so ammo is measured as objects in the scene. The spawn-table checks draw many
 * times and accept a range, because the picks are random.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class PistolPackTests
    {
        static GameObject Item(string name) => CL_AssetManager.GetAssetGameObject(name, "");
        /// <summary>
        /// Instantiate adds "(Clone)" to the name, so only spawned copies are counted and the
        /// prefab itself is not.
        /// </summary>
        static int Count(string name) => Object.FindObjectsOfType<Item_Object>().Count(i => i.gameObject.name == name + "(Clone)");

        [Fact]
        public void EachTrinketHandsOverItsStartItems()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_pistolpack");
            // Order matters here: the gun comes first, then two ammo items.
            Assert.Equal(new[] { "Item_Handgun", "Item_10mm_Ammo", "Item_10mm_Ammo" }, player.handItems.Select(i => i.itemData.prefabName));
            player = Loaded.StartRun("calrotro_cleaver");
            Assert.Equal("Item_Cleaver", Assert.Single(player.handItems).itemData.prefabName);
        }

        [Fact]
        public void TheConsoleCommandsAnswerAndABadArgumentSpawnsOne()
        {
            // Every console line is collected through the Logged event so the replies can be
            // checked; the handler is removed in finally so it does not carry into other tests.
            var said = new List<string>();
            void Keep(string line) => said.Add(line);
            CommandConsole.Logged += Keep;
            try
            {
                Loaded.StartRun("brokenshoes_pistolpack");
                Engine.Frame(0.02f);
                // Registered again when a level loads.
                UnityEngine.SceneManagement.SceneManager.LoadScene("Level");
                // The count is taken before the command so that only the ammo it adds is measured.
                int ammo = Count("Item_10mm_Ammo");
                Assert.True(CommandConsole.Execute("calrotro_ammo 50"));
                // Asking for 50 is expected to produce 20 more ammo objects.
                Assert.Equal(ammo + 20, Count("Item_10mm_Ammo"));
                // An argument that is not a number still spawns one crate.
                CommandConsole.Execute("calrotro_crate lots");
                Assert.Contains("Spawned 1 ammo crate(s).", said);
                CommandConsole.Execute("calrotro_status");
                Assert.Contains(said, l => l.StartsWith("Pistol Pack active: True"));
                Assert.Contains("Gun: Item_Handgun   Ammo item: Item_10mm_Ammo", said);
                // Run twice: the second call must report that the perk is already held and must
                // not add a second copy.
                CommandConsole.Execute("calrotro_hoarders");
                CommandConsole.Execute("calrotro_hoarders");
                Assert.Contains("You already have Hoarder's Delight.", said);
                Assert.Single(ENT_Player.GetPlayer().perks, p => p.id == HoardersDelight.PerkId);
            }
            finally { CommandConsole.Logged -= Keep; }
        }

        [Fact]
        public void ItemSpawnsBecomeAmmoOrCratesByTheirChancesAndNothingElseDoes()
        {
            Loaded.StartRun("brokenshoes_pistolpack");
            Engine.Frame(0.02f);
            var food = new SpawnTable.SpawnTableAsset { prefabs = { Item("Item_Food") } };
            // 4000 draws from a food-only table; the ranges below leave room for chance.
            var picks = Enumerable.Range(0, 4000).Select(_ => food.GetRandomPrefab()).ToList();
            Assert.InRange(picks.Count(p => p == Item("Item_10mm_Ammo")), 140, 260);
            Assert.InRange(picks.Count(p => p == AmmoCrate.Template), 70, 170);
            // On each of 300 draws, a non-item prefab and the ammo prefab come back unchanged.
            var rock = new SpawnTable.SpawnTableAsset { prefabs = { new GameObject("Rock") } };
            var ammo = new SpawnTable.SpawnTableAsset { prefabs = { Item("Item_10mm_Ammo") } };
            for (int i = 0; i < 300; i++)
            {
                Assert.Equal("Rock", rock.GetRandomPrefab().name);
                Assert.Equal("Item_10mm_Ammo", ammo.GetRandomPrefab().name);
            }
            // Without the binding, the food table returns only food.
            Loaded.StartRun();
            Engine.Frame(0.02f);
            Assert.All(Enumerable.Range(0, 300), _ => Assert.Equal("Item_Food", food.GetRandomPrefab().name));
        }

        [Fact]
        public void ACrateDropsOneToThreeAmmoOnceAndIsGone()
        {
            Loaded.StartRun("brokenshoes_pistolpack");
            var drops = new HashSet<int>();
            for (int i = 0; i < 40; i++)
            {
                GameObject crate = Object.Instantiate(AmmoCrate.Template, Vector3.zero, Quaternion.identity);
                var clickable = crate.GetComponent<AmmoCrate>();
                int before = Count("Item_10mm_Ammo");
                // Interacting twice must drop ammo only once, so the change in count is the size
                // of that one drop.
                clickable.Interact(new Clickable.InteractionInfo());
                clickable.Interact(new Clickable.InteractionInfo());
                drops.Add(Count("Item_10mm_Ammo") - before);
                Assert.False(clickable.CanInteract(new Clickable.InteractionInfo()));
            }
            // Over 40 crates each of 1, 2 and 3 has to appear, and no drop size outside them may.
            Assert.Equal(new[] { 1, 2, 3 }, drops.OrderBy(n => n));
        }
    }
}
