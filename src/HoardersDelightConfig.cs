/*
 * Declares every Hoarder's Delight setting as a static BepInEx config entry and binds each one,
 * with its default and description, under the "HoardersDelight" section. Init must run with a
 * ConfigFile before any entry is read, because each field stays null until it is bound.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ObbeVio
{
    // Settings for the Hoarder's Delight perk: +move speed (while climbing)
    // for each item you're carrying -- the more you carry, the faster you go.
    internal static class HoardersDelightConfig
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Holds one per-item bonus for each stack count from 1 to 4; past four, StackDecay carries
        /// the gain on.
        /// </summary>
        internal static ConfigEntry<float> Bonus1, Bonus2, Bonus3, Bonus4;
        internal static ConfigEntry<float> StackDecay;
        /// <summary>
        /// Both treat 0 as special: MaxItemsCounted reads it as no limit rather than a cap of zero
        /// items, and Cost reads it as a normal card.
        /// </summary>
        internal static ConfigEntry<int> MaxItemsCounted, Cost;
        internal static ConfigEntry<float> SpawnWeight;
        internal static ConfigEntry<bool> AlwaysOffer;
        internal static ConfigEntry<bool> IncludeHands, IncludePouches, ShowCounter, ShowCurrentBuff;

        /// <summary>
        /// BepInEx keys each entry by its section and key strings, so renaming either one leaves a
        /// player's saved value under the old key and starts the new one at its default.
        /// </summary>
        internal static void Init(ConfigFile c)
        {
            Enabled = c.Bind("HoardersDelight", "Enabled", true,
                "Add the Hoarder's Delight perk to the normal perk pool.");
            Bonus1 = c.Bind("HoardersDelight", "PerItemBonusStack1", 0.055f,
                "Climbing speed bonus per item with 1 stack of the perk (0.055 = +5.5% per item).");
            Bonus2 = c.Bind("HoardersDelight", "PerItemBonusStack2", 0.075f,
                "Climbing speed bonus per item with 2 stacks.");
            Bonus3 = c.Bind("HoardersDelight", "PerItemBonusStack3", 0.095f,
                "Climbing speed bonus per item with 3 stacks.");
            Bonus4 = c.Bind("HoardersDelight", "PerItemBonusStack4", 0.11f,
                "Climbing speed bonus per item with 4 stacks.");
            // By the rule in this description, with the defaults the 4th stack adds 0.11 - 0.095 =
            // 0.015, and a 5th adds 0.015 × 0.9 = 0.0135, for 0.1235 per item.
            StackDecay = c.Bind("HoardersDelight", "StackDecay", 0.9f,
                "Past 4 stacks the perk keeps stacking forever, but each new stack adds this "
                + "fraction of what the previous one added (the 4th stack adds Stack4 - Stack3). "
                + "0.9 = each stack adds 90% of the last one's gain; lower = flatter, 1 = never "
                + "shrinks (not recommended).");
            MaxItemsCounted = c.Bind("HoardersDelight", "MaxItemsCounted", 0,
                "Most items that count towards the bonus. 0 = no limit (every item counts).");
            IncludeHands = c.Bind("HoardersDelight", "IncludeHands", true,
                "Count items held in your hands.");
            IncludePouches = c.Bind("HoardersDelight", "IncludePouches", true,
                "Count items stored in pouches.");
            ShowCounter = c.Bind("HoardersDelight", "ShowCounter", true,
                "Show the item count on the perk icon.");
            SpawnWeight = c.Bind("HoardersDelight", "SpawnWeight", 1f,
                "How likely the perk machine is to pick it, relative to the other perks (they use "
                + "their own values; 1 is the default). 0 = never offered.");
            // As the two descriptions put it, SpawnWeight only decides how often the perk shows up
            // once AlwaysOffer is off.
            AlwaysOffer = c.Bind("HoardersDelight", "AlwaysOffer", true,
                "Guarantee that every regular perk machine offers Hoarder's Delight as one of its "
                + "cards (it stacks, so it is offered even if you already have it), instead of "
                + "leaving it to chance. Turn this off once you've seen it work and want it to "
                + "compete with the other perks (then SpawnWeight decides how often it shows up).");
            ShowCurrentBuff = c.Bind("HoardersDelight", "ShowCurrentBuff", true,
                "Hovering over the perk's icon shows the climbing speed bonus you have right now.");
            Cost = c.Bind("HoardersDelight", "Cost", 0,
                "Perk page cost. 0 = a normal card; above 0 = one of the pricier cards.");
        }
    }
}
