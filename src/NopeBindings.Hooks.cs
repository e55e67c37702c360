using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // Holding the trinket keeps blocked roaches off the board. While the perk
    // is equipped, the game's spawn-table picks skip roach entries whose name
    // contains a blocked variant word (plat/ruby by default - see
    // NopeConfig). Only the normal, gold and red roaches ever spawn.
    [HarmonyPatch(typeof(SpawnTable), "GetRandomSpawnObject")]
    internal static class NopeTablePatch
    {
        // A blocked pick is redrawn from the table's allowed entries. It is
        // kept when the table has none.
        private static void Postfix(SpawnTable __instance, ref SpawnTable.SpawnTableAsset __result)
        {
            // Active is refreshed in NopeController.Update. Between refreshes the patches go by
            // the last value.
            if (!NopeController.Active || __result == null) return;
            if (!NopeFilter.AssetBlocked(__result)) return;
            SpawnTable.SpawnTableAsset redraw = NopeFilter.PickAllowed(__instance);
            if (redraw != null) __result = redraw;
        }
    }

    [HarmonyPatch(typeof(SpawnTable.SpawnTableAsset), "GetRandomPrefab")]
    internal static class NopePrefabPatch
    {
        // a blocked prefab is swapped for a random allowed prefab of the
        // same entry, if it has one
        private static void Postfix(SpawnTable.SpawnTableAsset __instance, ref GameObject __result)
        {
            if (!NopeController.Active || __result == null) return;
            if (!NopeFilter.PrefabBlocked(__result)) return;
            // This is logged on every blocked pick, and Note drops repeats.
            NopeFilter.Note("prefab", __result.name, true);
            if (__instance.prefabs == null) return;
            List<GameObject> allowed = new List<GameObject>();
            foreach (GameObject go in __instance.prefabs)
            {
                if (go != null && !NopeFilter.PrefabBlocked(go))
                    allowed.Add(go);
            }
            // With no allowed prefab in the entry, the blocked prefab is returned unchanged.
            if (allowed.Count > 0)
                __result = allowed[UnityEngine.Random.Range(0, allowed.Count)];
        }
    }

    // The spawners skip their Spawn outright when every entry of their table
    // is blocked.
    [HarmonyPatch(typeof(UT_SPT_Spawner), "Spawn", new[] { typeof(string) })]
    internal static class NopeSptSpawnerPatch
    {
        // Returning false skips the original Spawn. Tables that are only partly blocked still
        // spawn and rely on the pick patches above.
        private static bool Prefix(UT_SPT_Spawner __instance)
        {
            return !NopeController.Active || !NopeFilter.TableAllBlocked(__instance.spawnTable);
        }
    }

    [HarmonyPatch(typeof(UT_RadiusSpawner), "Spawn")]
    internal static class NopeRadiusSpawnerPatch
    {
        private static bool Prefix(UT_RadiusSpawner __instance)
        {
            return !NopeController.Active || !NopeFilter.TableAllBlocked(__instance.spawnTable);
        }
    }

    [HarmonyPatch(typeof(UT_TriggerSpawner), "Spawn")]
    internal static class NopeTriggerSpawnerPatch
    {
        private static bool Prefix(UT_TriggerSpawner __instance)
        {
            return !NopeController.Active || !NopeFilter.TableAllBlocked(__instance.spawnTable);
        }
    }

    [HarmonyPatch(typeof(UT_MeshFaceSpawner), "Spawn")]
    internal static class NopeMeshFaceSpawnerPatch
    {
        private static bool Prefix(UT_MeshFaceSpawner __instance)
        {
            return !NopeController.Active || !NopeFilter.TableAllBlocked(__instance.spawnTable);
        }
    }

    // MonoBehaviour that tracks whether the local player is alive and has
    // the Nope! perk. Active gates the patches above.
    internal sealed class NopeController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_nope";
        internal static bool Active;

        private void Update()
        {
            ENT_Player p = null;
            try { p = ENT_Player.GetPlayer(); }
            catch { }
            bool on = p != null && !p.dead && HasPerk(p);
            if (on != Active)
            {
                Active = on;
                AwfulBindingsPlugin.Log.LogInfo("Nope! " + (on ? "active" : "inactive"));
            }
        }

        private static bool HasPerk(ENT_Player p)
        {
            IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == PerkId) return true;
            }
            return false;
        }
    }

    // A name is blocked when it contains a roach word AND a blocked variant
    // word. The game's spawn tables mix roaches and other spawns, and the
    // roach word keeps non-roach entries containing e.g. "gold" spawning.
    internal static class NopeFilter
    {
        private static string[] _roach;
        private static string[] _blocked;
        // keys already logged, so each decision is logged once
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// The text is lowercased, split on commas and trimmed, and empty parts are dropped. For
        /// example, "Plat, ,Ruby" becomes ["plat", "ruby"].
        /// </summary>
        private static string[] Split(string s)
        {
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(s))
                foreach (string part in s.ToLowerInvariant().Split(','))
                {
                    string t = part.Trim();
                    if (t.Length > 0) list.Add(t);
                }
            return list.ToArray();
        }

        private static bool ContainsAny(string haystack, string[] needles)
        {
            foreach (string n in needles)
                if (haystack.Contains(n)) return true;
            return false;
        }

        internal static bool NameBlocked(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (_roach == null) _roach = Split(NopeConfig.RoachKeywords.Value);
            if (_blocked == null) _blocked = Split(NopeConfig.BlockedVariants.Value);
            string lower = name.ToLowerInvariant();
            // Both words must match. "Roach_Plat" is blocked, while "Gold_Plat_Bar" has no roach
            // word and is kept.
            return ContainsAny(lower, _roach) && ContainsAny(lower, _blocked);
        }

        internal static bool PrefabBlocked(GameObject go)
        {
            return go != null && NameBlocked(go.name);
        }

        // A table entry is blocked when its own name is blocked, or when it
        // has prefabs and every one of them is blocked.
        internal static bool AssetBlocked(SpawnTable.SpawnTableAsset asset)
        {
            if (asset == null) return false;
            bool blocked = NameBlocked(asset.name);
            // An entry with no prefabs is judged by its name alone. A null prefab counts as not
            // blocked, so it keeps the entry allowed.
            if (!blocked && asset.prefabs != null && asset.prefabs.Count > 0)
            {
                blocked = true;
                foreach (GameObject go in asset.prefabs)
                {
                    if (!PrefabBlocked(go)) { blocked = false; break; }
                }
            }
            if (blocked) Note("entry", asset.name, true);
            return blocked;
        }

        // every entry of the table is blocked: spawning from it can only
        // ever produce a blocked roach
        internal static bool TableAllBlocked(SpawnTable table)
        {
            // A missing or empty table is not treated as all blocked, so its spawner runs.
            if (table == null || table.spawnList == null || table.spawnList.Count == 0)
                return false;
            foreach (SpawnTable.SpawnTableAsset asset in table.spawnList)
            {
                // Null entries are skipped, so a table holding only nulls counts as all blocked.
                if (asset != null && !AssetBlocked(asset)) return false;
            }
            return true;
        }

        // One of the table's allowed entries, weighted by its effective
        // spawn chance. The pick is uniform when all chances are zero, and
        // null when no entry is allowed.
        internal static SpawnTable.SpawnTableAsset PickAllowed(SpawnTable table)
        {
            if (table == null || table.spawnList == null) return null;
            List<SpawnTable.SpawnTableAsset> list = new List<SpawnTable.SpawnTableAsset>();
            List<float> weights = new List<float>();
            float total = 0f;
            foreach (SpawnTable.SpawnTableAsset asset in table.spawnList)
            {
                if (asset == null || AssetBlocked(asset)) continue;
                // A negative chance counts as zero weight.
                float w = Mathf.Max(0f, asset.GetEffectiveSpawnChance());
                list.Add(asset);
                weights.Add(w);
                total += w;
            }
            if (list.Count == 0) return null;
            if (total <= 0f) return list[UnityEngine.Random.Range(0, list.Count)];
            // Example with weights 1 and 3: total is 4. For r = 2.5, subtracting 1 leaves 1.5 and
            // subtracting 3 leaves -1.5, so the second entry is picked.
            float r = UnityEngine.Random.value * total;
            for (int i = 0; i < list.Count; i++)
            {
                r -= weights[i];
                if (r <= 0f) return list[i];
            }
            // This is reached only when float rounding leaves r just above zero after the last
            // entry.
            return list[list.Count - 1];
        }

        internal static void Note(string kind, string name, bool blocked)
        {
            if (!NopeConfig.LogDecisions.Value) return;
            string key = kind + "|" + name + "|" + blocked;
            // The key includes kind and outcome. Once more than 300 keys are stored, logging stops
            // for the rest of the session.
            if (Logged.Count > 300 || !Logged.Add(key)) return;
            AwfulBindingsPlugin.Log.LogInfo("Nope! " + (blocked ? "blocks " : "keeps ") + kind + ": " + name);
        }
    }
}
