using BepInEx.Configuration;

namespace ObbeVio
{
    /// <summary>
    /// Settings for The Cleaver trinket. PrefabName DEFAULTS to Item_Cleaver. Change it only if your
    /// game names it differently.
    /// </summary>
    internal static class CleaverConfig
    {
        internal static ConfigEntry<string> PrefabName;
        internal static ConfigEntry<int> Cost;
        internal static ConfigEntry<float> ScoreMultiplierBonus;

        internal static void Init(ConfigFile c)
        {
            PrefabName = c.Bind("Cleaver", "PrefabName", "Item_Cleaver",
                "DO NOT EDIT");
            Cost = c.Bind("Cleaver", "Cost", 0,
                "DO NOT EDIT");
            ScoreMultiplierBonus = c.Bind("Cleaver", "ScoreMultiplierBonus", 0f,
                "DO NOT EDIT");
        }
    }
}
