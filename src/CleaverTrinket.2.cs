using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // Configuration for the Cleaver trinket: its bindable equipped weapon.
    internal static class CleaverConfig
    {
        internal static ConfigEntry<string> PrefabName;
        internal static ConfigEntry<int> Cost;
        internal static ConfigEntry<float> ScoreMultiplierBonus;

        internal static void Init(ConfigFile c)
        {
            PrefabName = c.Bind("Cleaver", "PrefabName", "Item_Cleaver",
                "Prefab name of the Cleaver item. The trinket can only hand out the equipped weapon if it can find this item prefab, so if the mod has no image set the correct name here. The item prefabs that were found are listed in the log when the trinket gives nothing.");
            Cost = c.Bind("Cleaver", "Cost", 0,
                "Run currency the Cleaver itself is worth (0 = free). Only matters once the item is entered into the trinket shop; the pool already sells it separately.");
            ScoreMultiplierBonus = c.Bind("Cleaver", "ScoreMultiplierBonus", 0f,
                "Extra active score multiplier while the Cleaver is bound (0 = none). Positive values add, so 1.0 doubles your run score multiplier, negative values reduce it.");
        }
    }

    // A trinket that hands its wearer the Cleaver as their weapon.
    internal static class CleaverTrinket
    {
        internal const string TrinketId = "calrotro_cleaver";

        /// <summary>
        /// A found item is reused. A miss is not cached, so every call searches again.
        /// </summary>
        private static Item_Object _cached;
        /// <summary>
        /// Limits the not-found warning to one per session.
        /// </summary>
        private static bool _loggedMissing;

        // The Cleaver, or nothing if it cannot be found.
        internal static List<Item_Object> GrantItems()
        {
            List<Item_Object> list = new List<Item_Object>();
            Item_Object io = FindCleaver();
            // Callers get an empty list, never null, when nothing is found.
            if (io != null) list.Add(io);
            return list;
        }

        // Find the Item_Object for the Cleaver: by prefab name first, then by
        // scanning the item database for anything that reads as the cleaver.
        private static Item_Object FindCleaver()
        {
            // Unity's null check also treats a destroyed object as null, which forces a fresh
            // search.
            if (_cached != null) return _cached;

            List<string> names = new List<string>();
            string configured = CleaverConfig.PrefabName.Value;
            // The configured name is tried first. Contains keeps the defaults from being looked up
            // twice (exact, case-sensitive match).
            if (!string.IsNullOrWhiteSpace(configured)) names.Add(configured.Trim());
            if (!names.Contains("Item_Cleaver")) names.Add("Item_Cleaver");
            if (!names.Contains("Cleaver")) names.Add("Cleaver");

            foreach (string candidate in names)
            {
                Item_Object io = ItemOf(GetPrefab(candidate));
                if (io != null) return Found(io, "prefab name '" + candidate + "'");
            }

            StringBuilder sb = new StringBuilder();
            try
            {
                WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase();
                if (db != null && db.itemPrefabs != null)
                {
                    foreach (GameObject go in db.itemPrefabs)
                    {
                        if (go == null) continue;
                        // Every visited prefab is listed, so the warning shows what the search
                        // covered.
                        sb.Append(go.name).Append(", ");
                        Item_Object io = go.GetComponent<Item_Object>();
                        if (io == null) continue;
                        Item d = io.itemData;
                        // The first entry in database order whose object name, item name or prefab
                        // name contains the word wins.
                        if (IsCleaver(go.name) || (d != null && (IsCleaver(d.itemName) || IsCleaver(d.prefabName))))
                            return Found(io, "item database entry '" + go.name + "'");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed scan falls through to the warning with whatever names were collected.
                AwfulBindingsPlugin.Log.LogWarning("[Cleaver] Item database search failed: " + ex.Message);
            }

            if (!_loggedMissing)
            {
                _loggedMissing = true;
                AwfulBindingsPlugin.Log.LogWarning("[Cleaver] Could not find the Cleaver item, so the trinket gives nothing. Set [Cleaver] PrefabName in the config to the right prefab name. Item prefabs found: " + sb);
            }
            return null;
        }

        private static Item_Object Found(Item_Object io, string how)
        {
            _cached = io;
            AwfulBindingsPlugin.Log.LogInfo("[Cleaver] Found the Cleaver via " + how);
            return io;
        }

        private static GameObject GetPrefab(string name)
        {
            // A failed lookup is treated as a missing prefab.
            try { return CL_AssetManager.GetAssetGameObject(name, ""); }
            catch { return null; }
        }

        private static Item_Object ItemOf(GameObject go)
        {
            return go != null ? go.GetComponent<Item_Object>() : null;
        }

        private static bool IsCleaver(string s)
        {
            // Case-insensitive substring match, so any name containing the word counts.
            return !string.IsNullOrEmpty(s) && s.IndexOf("cleaver", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
