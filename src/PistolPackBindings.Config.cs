/*
 * Binds the Pistol Pack settings under the PistolPack section of the BepInEx config file, and Init
 * must run before any other code reads the entries.
 */
using BepInEx.Configuration;

namespace ObbeVio
{
    internal static class PistolPackConfig
    {
        internal static ConfigEntry<int> Cost;
        internal static ConfigEntry<float> ScoreMultiplier;
        internal static ConfigEntry<int> StartMags;
        internal static ConfigEntry<float> AmmoSpawnChance;
        internal static ConfigEntry<float> CrateSpawnChance;
        internal static ConfigEntry<int> CrateMinAmmo;
        internal static ConfigEntry<int> CrateMaxAmmo;
        internal static ConfigEntry<string> GunName;
        internal static ConfigEntry<string> AmmoName;

        internal static void Init(ConfigFile c)
        {
            Cost = c.Bind(
                "PistolPack", "TrinketCost", 3,
                "Trinket cost in the picker (needs a restart). The game's own trinkets show you the scale.");
            ScoreMultiplier = c.Bind(
                "PistolPack", "ScoreMultiplier", -0.1f,
                "Score multiplier bonus of the trinket (needs a restart). Helpful trinkets use negative numbers, so -0.10 = -10%. Set 0 for none.");
            StartMags = c.Bind(
                "PistolPack", "StartingMags", 2,
                "How many ammo items you start with.");
            // The spawn patch clamps both chances to 0..1 and tests them against one shared roll,
            // ammo first. So at the defaults, a roll below 0.05 gives ammo, a roll from 0.05 up to
            // 0.08 gives a crate, and about 8% of item spawns are swapped.
            AmmoSpawnChance = c.Bind(
                "PistolPack", "AmmoSpawnChance", 0.05f,
                "Chance (0-1) that an item spawn becomes an ammo item instead. 0.05 = 5%.");
            CrateSpawnChance = c.Bind(
                "PistolPack", "CrateSpawnChance", 0.03f,
                "Chance (0-1) that an item spawn becomes an ammo crate instead.");
            CrateMinAmmo = c.Bind(
                "PistolPack", "CrateMinAmmo", 1,
                "Fewest ammo items an ammo crate drops.");
            CrateMaxAmmo = c.Bind(
                "PistolPack", "CrateMaxAmmo", 3,
                "Most ammo items an ammo crate drops.");
            GunName = c.Bind(
                "PistolPack", "GunName", "",
                "Leave empty to auto-detect the game's handgun. Otherwise part of the gun item's name (see the log for the names).");
            AmmoName = c.Bind(
                "PistolPack", "AmmoName", "",
                "Leave empty to auto-detect the ammo item (the item that has the gun's ammo tag). Otherwise part of its name.");
        }
    }
}
