/*
 * Holds the Masochist settings, bound under the "Masochist" section by Init. The controller and
 * the patches read each value at the moment they apply it.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ObbeVio
{
    internal static class MasochistConfig
    {
        /// <summary>
        /// Compared with each held perk's id to decide whether Masochist is active.
        /// </summary>
        internal const string PerkId = "taldavan_masochist";
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> DebuffChance;
        internal static ConfigEntry<float> DebuffSeconds;
        /// <summary>
        /// Added to 1 to give the mass speed factor, so 0.15 gives 1.15. Negative values count as
        /// 0.
        /// </summary>
        internal static ConfigEntry<float> MassSpeedUp;
        /// <summary>
        /// The extra piton decay uses this value minus 1. The default 5 removes an extra 0.115
        /// times 4, or 0.46, of secureAmount per second.
        /// </summary>
        internal static ConfigEntry<float> PitonFallFactor;
        internal static ConfigEntry<bool> BlockPitonHammering;
        internal static ConfigEntry<float> FoodStaminaFactor;
        internal static ConfigEntry<bool> FoodGivesNoBuff;
        internal static ConfigEntry<bool> BlockPockets;

        internal static void Init(ConfigFile c)
        {
            DamageMultiplier = c.Bind("Masochist", "DamageMultiplier", 2f, "damage multiplier to you");
            DebuffChance = c.Bind("Masochist", "DebuffChance", 0.40f, "chance for a debuff");
            DebuffSeconds = c.Bind("Masochist", "DebuffSeconds", 10f, "debuff length");
            MassSpeedUp = c.Bind("Masochist", "MassSpeedUp", 0.15f, "mass rising speed");
            PitonFallFactor = c.Bind("Masochist", "PitonFallFactor", 5f, "look at the name god damn it");
            BlockPitonHammering = c.Bind("Masochist", "BlockPitonHammering", true,
                "Pitons can't be hammered in (so they never become secure im so evil and fucked up)");
            // Multiplies the food's gripAmountAdded, so 0.5 turns 40 into 20.
            FoodStaminaFactor = c.Bind("Masochist", "FoodStaminaFactor", 0.5f, "Food only gives this share of its stamina");
            FoodGivesNoBuff = c.Bind("Masochist", "FoodGivesNoBuff", true, "Food items don't give their buff.");
            BlockPockets = c.Bind("Masochist", "BlockPockets", true, "You can't pull items from your Q and E pockets.");
        }
    }
}
