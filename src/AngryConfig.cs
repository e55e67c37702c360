/*
 * Binds the seven settings of the "Angry" section. Init must run before anything reads these
 * static fields, since they stay null until then. Readers use .Value on every access, so an edited
 * setting takes effect without a restart.
 */
using BepInEx.Configuration;

namespace ObbeVio
{
    /// <summary>
    /// Settings for the angry perk: it makes normal and gold roaches spawn as red roaches, and
    /// duplicates every denizen that appears while the player holds it.
    /// </summary>
    internal static class AngryConfig
    {
        /// <summary>
        /// The roach patch clamps this to 0..1 before rolling. For example, 1.5 acts as always and
        /// -0.2 as never.
        /// </summary>
        internal static ConfigEntry<float> RedRoachChance;
        /// <summary>
        /// AngryDoubler clamps this to 0..5 when cloning, and 0 turns duplication off.
        /// </summary>
        internal static ConfigEntry<int> ExtraCopies;
        /// <summary>
        /// AngryNames splits these four lists on commas, lowercases and trims each part, and
        /// re-splits only when the string changes.
        /// </summary>
        internal static ConfigEntry<string> RoachNames;
        internal static ConfigEntry<string> RedNames;
        internal static ConfigEntry<string> NeverSwap;
        internal static ConfigEntry<string> ExcludedDenizens;
        /// <summary>
        /// Logging stops adding new lines after about 300 distinct entries.
        /// </summary>
        internal static ConfigEntry<bool> LogDecisions;

        internal static void Init(ConfigFile c)
        {
            RedRoachChance = c.Bind("Angry", "RedRoachChance", 0.5f,
                "Chance (0 to 1) that a normal or gold roach spawn is replaced by a red roach.");
            ExtraCopies = c.Bind("Angry", "ExtraCopies", 1,
                "Extra copies of every denizen that spawns. 1 = spawns are doubled, 2 = tripled. Capped at 5.");
            RoachNames = c.Bind("Angry", "RoachNames", "roach",
                "Comma-separated, case-insensitive. Only prefabs whose name contains one of these are treated as roaches.");
            RedNames = c.Bind("Angry", "RedNames", "red",
                "Comma-separated, case-insensitive. A roach prefab whose name contains one of these is a red roach.");
            NeverSwap = c.Bind("Angry", "NeverSwap", "red,plat,ruby,giant",
                "Comma-separated, case-insensitive. Roaches whose name contains any of these are never replaced by a red roach (so only the normal and gold roaches are). The giant roach is its own enemy, not a roach pickup.");
            ExcludedDenizens = c.Bind("Angry", "ExcludedDenizens", "door,trap,deathwall,manager,ratking,mother",
                "Comma-separated, case-insensitive. Denizens whose prefab or class name contains any of these are not duplicated (doors, traps, bosses and other things that shouldn't have a twin).");
            LogDecisions = c.Bind("Angry", "LogDecisions", true,
                "Log each distinct roach swap and each denizen that gets duplicated (once per name) to BepInEx's log, so you can see the game's real names and adjust the lists above.");
        }
    }
}
