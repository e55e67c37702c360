/*
 * Checks the nope and angry bindings against spawn tables. SpawnMany drives a UT_SPT_Spawner over
 * a table and returns the names of what it spawned, reading SpawnTable.Spawned from the count
 * taken beforehand so that earlier spawns are ignored. Nope is expected to drop Plat and Ruby
 * roaches by name and keep other kinds; angry is expected to double denizens spawned by triggers
 * and wave zones and to turn some roaches red. NopeFilter and AngryRoaches are also called
 * directly to check their name rules.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class SpawnTests
    {
        static GameObject Prefab(string name) => new GameObject(name);

        static List<string> SpawnMany(SpawnTable table, int times)
        {
            // The count is taken before spawning, so only this call's entries are returned.
            int from = SpawnTable.Spawned.Count;
            UT_SPT_Spawner spawner = new GameObject("Spawner").AddComponent<UT_SPT_Spawner>();
            spawner.spawnTable = table;
            for (int i = 0; i < times; i++) spawner.Spawn("test");
            return SpawnTable.Spawned.Skip(from).Select(g => g.name).ToList();
        }

        // Kinds by name: a mixed entry keeps its roach entry but not its ruby prefab; an item with no roach word stays.
        static SpawnTable RoachTable()
        {
            SpawnTable table = SpawnTable.Of(Prefab("Roach"), Prefab("Roach_Gold"), Prefab("Roach_Plat"), Prefab("Gold_Plat_Bar"));
            table.spawnList.Add(new SpawnTable.SpawnTableAsset { name = "Mixed", prefabs = { Prefab("Roach_Red"), Prefab("Roach_Ruby") } });
            return table;
        }

        [Fact]
        public void NopeSpawnsOnlyNormalGoldAndRedRoaches()
        {
            Loaded.StartRun("brokenshoes_nope");
            Engine.Frame(0.02f);
            List<string> names = SpawnMany(RoachTable(), 300);
            // Gold_Plat_Bar contains Plat but no roach word, so it survives, while Roach_Plat and
            // Roach_Ruby do not.
            Assert.Equal(new[] { "Gold_Plat_Bar", "Roach", "Roach_Gold", "Roach_Red" }, names.Distinct().OrderBy(n => n));
            // A table whose every entry is blocked does not spawn at all.
            Assert.Empty(SpawnMany(SpawnTable.Of(Prefab("Roach_Plat"), Prefab("Ruby_Roach")), 10));
        }

        [Fact]
        public void WithoutNopeTheBlockedRoachesStillSpawn()
        {
            Loaded.StartRun();
            Engine.Frame(0.02f);
            List<string> names = SpawnMany(RoachTable(), 300);
            // 300 draws make it near certain that both blocked kinds appear when the filter is
            // off.
            Assert.Contains("Roach_Plat", names);
            Assert.Contains("Roach_Ruby", names);
        }

        [Fact]
        public void NopeFilterRulesAndASpawnWithNothingToFilter()
        {
            // The match ignores case and where the words sit in the name.
            Assert.True(NopeFilter.NameBlocked("Big_ROACH_plat"));
            Assert.False(NopeFilter.NameBlocked("Roach_Gold"));
            Assert.False(NopeFilter.NameBlocked("Gold_Plat_Bar"));
            // An entry with no prefabs goes by its name; a null prefab keeps an entry allowed.
            Assert.True(NopeFilter.AssetBlocked(new SpawnTable.SpawnTableAsset { name = "Roach_Ruby", prefabs = new List<GameObject>() }));
            Assert.False(NopeFilter.AssetBlocked(new SpawnTable.SpawnTableAsset { name = "Mixed", prefabs = { Prefab("Roach_Plat"), null } }));
            Loaded.StartRun("brokenshoes_nope", "brokenshoes_angry");
            Engine.Frame(0.02f);
            // An empty table does not count as all blocked, and spawning from it or from a null
            // table yields nothing and does not throw, even with both bindings active.
            Assert.False(NopeFilter.TableAllBlocked(ScriptableObject.CreateInstance<SpawnTable>()));
            Assert.Empty(SpawnMany(ScriptableObject.CreateInstance<SpawnTable>(), 3));
            Assert.Empty(SpawnMany(null, 3));
        }

        static int Live(string name) => Object.FindObjectsOfType<Denizen>().Count(d => d.gameObject.name == name);

        [Fact]
        public void AngryDoublesSpawnedDenizensButNotItsCopiesOrExcludedOnes()
        {
            // The prefabs are scene objects carrying denizen components, so each one already
            // counts once in Live.
            GameObject teeth = Prefab("AngryTeeth"), door = Prefab("AngryDoor");
            teeth.AddComponent<DEN_Teeth>();
            door.AddComponent<DEN_Barnacle>();
            Loaded.StartRun("brokenshoes_angry");
            Engine.Frame(0.02f);
            new GameObject("Trigger").AddComponent<UT_TriggerSpawner>().spawnTable = SpawnTable.Of(teeth);
            Object.FindObjectsOfType<UT_TriggerSpawner>().Last().Spawn();
            // The prefab counts once, and one trigger spawn doubled adds two: 1 + 2 = 3.
            Assert.Equal(3, Live("AngryTeeth"));
            ENV_DenizenWaveZone zone = new GameObject("Zone").AddComponent<ENV_DenizenWaveZone>();
            zone.spawnTable = SpawnTable.Of(teeth);
            zone.SpawnDenizens();
            // Under angry the zone call adds 4, where the same call without the binding adds 2 (7
            // to 9 below).
            Assert.Equal(7, Live("AngryTeeth"));
            zone.spawnTable = SpawnTable.Of(door);
            zone.SpawnDenizens();
            // The barnacle count is 1 + 2 = 3, the same as an undoubled zone call, so this
            // excluded kind is not doubled.
            Assert.Equal(3, Live("AngryDoor"));
            // Without the binding a spawn is single.
            Loaded.StartRun();
            Engine.Frame(0.02f);
            zone.spawnTable = SpawnTable.Of(teeth);
            zone.SpawnDenizens();
            Assert.Equal(9, Live("AngryTeeth"));
        }

        [Fact]
        public void AngryTurnsAboutHalfOfTheNormalAndGoldRoachesRed()
        {
            // Registers a red roach prefab in the entity database, the prefab that angry is
            // expected to swap in.
            CL_AssetManager.database.entityPrefabs.Add(Prefab("Roach_Red"));
            Loaded.StartRun("brokenshoes_angry");
            Engine.Frame(0.02f);
            // 800 draws over four kinds give about 200 of each; about half of the 400 Roach and
            // Roach_Gold draws turn red, while Roach_Plat and Giant_Roach stay.
            List<string> names = SpawnMany(SpawnTable.Of(Prefab("Roach"), Prefab("Roach_Gold"), Prefab("Roach_Plat"), Prefab("Giant_Roach")), 800);
            Assert.InRange(names.Count(n => n == "Roach_Red"), 150, 250);
            Assert.InRange(names.Count(n => n == "Roach_Plat"), 150, 250);
            Assert.InRange(names.Count(n => n == "Giant_Roach"), 150, 250);
            // Replaceable ignores case, and neither a red roach nor a name without the roach word
            // is replaced.
            Assert.True(AngryRoaches.Replaceable(Prefab("roach_gold")));
            Assert.False(AngryRoaches.Replaceable(Prefab("Roach_Red")));
            Assert.False(AngryRoaches.Replaceable(Prefab("Gold_Bar")));
        }
    }
}
