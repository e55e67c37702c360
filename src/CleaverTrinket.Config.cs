/*
 * Binds the Cleaver's three settings (prefab name, cost and score multiplier bonus) under the
 * "Cleaver" section. The static fields stay null until Init has run with the plugin's ConfigFile.
 * After that, readers get live values through each entry's Value.
 */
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

        /// <summary>
        /// Binding the same section and key again returns the entry already bound, so repeat calls
        /// do not duplicate settings.
        /// </summary>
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
    internal static partial class CleaverTrinket
    {
    }
}
