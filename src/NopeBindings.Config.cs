using BepInEx.Configuration;

namespace ObbeVio
{
    // "Nope!" - while the trinket's perk is on the player, the game's spawn
    // picks skip roaches whose name contains a blocked variant word. Only
    // the normal, gold and red roaches show up. See NopeBindings.Hooks.cs.
    internal static class NopeConfig
    {
        /// <summary>
        /// NopeFilter splits and caches these on first use. A change to them later in the session
        /// has no effect.
        /// </summary>
        internal static ConfigEntry<string> RoachKeywords;
        internal static ConfigEntry<string> BlockedVariants;
        internal static ConfigEntry<bool> LogDecisions;

        internal static void Init(ConfigFile c)
        {
            RoachKeywords = c.Bind(
                "Nope", "RoachNames", "roach",
                "Comma-separated, case-insensitive. Only spawn entries/prefabs whose name contains one of these are treated as roaches.");
            // An empty list matches nothing, so no roach is blocked.
            BlockedVariants = c.Bind(
                "Nope", "BlockedVariants", "plat,ruby",
                "Comma-separated, case-insensitive. A roach whose name contains any of these never spawns while Nope! is active (default blocks the platinum and ruby roaches, so only normal, gold and red roaches show up).");
            LogDecisions = c.Bind(
                "Nope", "LogDecisions", true,
                "Log each distinct roach spawn entry the binding blocks or keeps (once per name) to BepInEx's log, so you can see the game's real names and add more to BlockedVariants.");
        }
    }
}
