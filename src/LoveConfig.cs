/*
 * Holds the Love perk's settings, bound under the "Love" section by Init. Init must run before
 * Love, the pool patch or LoveController read them, and both patches return early while Enabled is
 * still null.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ObbeVio
{
    internal static class LoveConfig
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Any value other than "standard" (trimmed, any case) selects the unstable pool, and that
        /// includes an empty value.
        /// </summary>
        internal static ConfigEntry<string> Pool;
        internal static ConfigEntry<string> SlotTags;
        internal static ConfigEntry<float> SpawnWeight;
        internal static ConfigEntry<int> Cost;
        internal static ConfigEntry<float> DurationSeconds;
        /// <summary>
        /// Comma-separated names that are lowercased and matched as substrings of denizen type
        /// names, so "hunter" matches any type whose name contains it.
        /// </summary>
        internal static ConfigEntry<string> MajorDenizens;
        /// <summary>
        /// Clamped to 0..0.95 when used, so 0.35 leaves matching denizens at 0.65 of their speed.
        /// </summary>
        internal static ConfigEntry<float> SlowAmount;

        internal static void Init(ConfigFile c)
        {
            Enabled = c.Bind("Love", "Enabled", true, "Add the Love perk to the perk machines.");
            Pool = c.Bind("Love", "Pool", "unstable",
                "Which perk machine pool it comes from: \"unstable\" (the experimental machines, default) or \"standard\".");
            SlotTags = c.Bind("Love", "UnstableSlotTags", "unstable-timed", "just dont change this");
            SpawnWeight = c.Bind("Love", "SpawnWeight", 1f, "rarity. 1 = yeah 0 = no. 0.5 = eh its rare");
            Cost = c.Bind("Love", "Cost", 0, "how many roaches it costs.");
            DurationSeconds = c.Bind("Love", "DurationSeconds", 600f, "perk duration. 600 is 10 minutes...");
            MajorDenizens = c.Bind("Love", "MajorDenizens",
                "hunter,phage,gasbag,mother,strider,tracker,ratking,pseudopod,giantroach,ravelin,drone",
                "i put some of the minor denizens here since its funny. i am not adding teeth or mass because fuck you");
            SlowAmount = c.Bind("Love", "MajorSlowAmount", 0.35f, "how much slower they are");
        }
    }
}
