/*
 * Finds the cleaver Item_Object that the calrotro_cleaver trinket grants and caches it once found.
 * GrantItems wraps FindCleaver, which tries exact prefab names through the asset manager, then
 * scans every item prefab in the combined asset database for "cleaver" in any of three names. A
 * miss returns an empty list and logs the prefab names once; it is not cached, so later calls
 * search again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Decides which item the Cleaver trinket hands over. Checked in order, first hit wins: the
    /// configured PrefabName, then the known cleaver prefab names, then a sweep of every Item
    /// prefab (name, itemName and prefabName containing "cleaver"). When nothing matches it logs every
    /// item prefab it did find, and gives nothing.
    /// </summary>
    internal static partial class CleaverTrinket
    {
        internal const string TrinketId = "calrotro_cleaver";

        /// <summary>
        /// Set only on success and never cleared, so the first cleaver found is reused for the
        /// session.
        /// </summary>
        private static Item_Object _cached;
        /// <summary>
        /// Keeps the not-found warning to one log line however often the search repeats.
        /// </summary>
        private static bool _loggedMissing;

        internal static List<Item_Object> GrantItems()
        {
            // Zero or one item; a missing cleaver yields an empty list, not null.
            List<Item_Object> items = new List<Item_Object>();
            Item_Object cleaver = FindCleaver();
            if (cleaver != null) items.Add(cleaver);
            return items;
        }

        private static Item_Object FindCleaver()
        {
            if (_cached != null) return _cached;

            List<string> candidates = new List<string>();
            string configured = CleaverConfig.PrefabName.Value;
            // Order sets priority: the trimmed configured name first, then the two built-in names
            // unless already present. E.g. " Blade " gives Blade, Item_Cleaver, Cleaver; the check
            // is case-sensitive, so "item_cleaver" still lets Item_Cleaver be added.
            if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured.Trim());
            if (!candidates.Contains("Item_Cleaver")) candidates.Add("Item_Cleaver");
            if (!candidates.Contains("Cleaver")) candidates.Add("Cleaver");

            foreach (string c in candidates)
            {
                Item_Object io = ItemOf(GetPrefab(c));
                if (io != null) return Found(io, "prefab name '" + c + "'");
            }

            // Fallback sweep, so the trinket still works even if the prefab has another name. The item's
            // own name, itemName and prefabName count.
            StringBuilder names = new StringBuilder();
            try
            {
                WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase();
                if (db != null && db.itemPrefabs != null)
                {
                    foreach (GameObject prefab in db.itemPrefabs)
                    {
                        if (prefab == null) continue;
                        // Every non-null prefab is logged before the match test, including ones
                        // without an Item_Object.
                        names.Append(prefab.name).Append(", ");

                        Item_Object io = prefab.GetComponent<Item_Object>();
                        if (io == null) continue;
                        Item item = io.itemData;

                        // Matches the GameObject name or, when item data exists, its itemName or
                        // prefabName; the first prefab in database order wins.
                        if (IsCleaver(prefab.name) || (item != null && (IsCleaver(item.itemName) || IsCleaver(item.prefabName))))
                            return Found(io, "item database entry '" + prefab.name + "'");
                    }
                }
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("[Cleaver] Item database search failed: " + e.Message);
            }

            // Diagnostic: tell the player exactly which item prefabs this game version has, so the
            // right name can be put in PrefabName if the guesses above missed it.
            if (!_loggedMissing)
            {
                _loggedMissing = true;
                AwfulBindingsPlugin.Log.LogWarning("[Cleaver] Could not find the Cleaver item, so the trinket gives nothing. "
                    + "Set [Cleaver] PrefabName in the config to the right prefab name. Item prefabs found: " + names);
            }
            return null;
        }

        private static Item_Object Found(Item_Object io, string how)
        {
            _cached = io;
            AwfulBindingsPlugin.Log.LogInfo("[Cleaver] Found the Cleaver via " + how);
            return io;
        }

        /// <summary>GetAssetGameObject throws instead of returning null for a missing name, so guard it.</summary>
        private static GameObject GetPrefab(string name)
        {
            try { return CL_AssetManager.GetAssetGameObject(name, ""); }
            catch { return null; }
        }

        private static Item_Object ItemOf(GameObject go)
        {
            return go != null ? go.GetComponent<Item_Object>() : null;
        }

        private static bool IsCleaver(string s)
        {
            // Case-insensitive substring, so e.g. "MeatCleaver_Large" matches; null or empty never
            // does.
            return !string.IsNullOrEmpty(s) && s.IndexOf("cleaver", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
