/*
 * Binds the Dozer settings, all under the Dozer section, to static ConfigEntry fields whose Value
 * gives the current setting. Init must run once with the plugin's ConfigFile before any field is
 * read, because each field stays null until then. Bind loads a saved value when the key already
 * exists in the file, so the defaults below apply only to missing keys.
 */
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Configurable values for the 'Dozer' event.
    /// </summary>
    internal static class DozerConfig
    {
        /// <summary>
        /// The interval pair gives a range of 25 to 70 by default.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> MinInterval;
        internal static BepInEx.Configuration.ConfigEntry<float> MaxInterval;
        internal static BepInEx.Configuration.ConfigEntry<float> MinWatchTime;
        /// <summary>
        /// The watch-time pair shares the default 3, so the range collapses to a single value
        /// unless the file changes one of them.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> MaxWatchTime;
        internal static BepInEx.Configuration.ConfigEntry<float> OpenFrameTime;
        internal static BepInEx.Configuration.ConfigEntry<float> AttackFrameTime;
        /// <summary>
        /// The stillness setting is paired with StillSpeed, the speed value bound just below.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> RequireStill;
        internal static BepInEx.Configuration.ConfigEntry<float> StillSpeed;
        internal static BepInEx.Configuration.ConfigEntry<float> TickInterval;
        internal static BepInEx.Configuration.ConfigEntry<float> TickSway;
        internal static BepInEx.Configuration.ConfigEntry<float> TickShift;
        internal static BepInEx.Configuration.ConfigEntry<float> Damage;
        internal static BepInEx.Configuration.ConfigEntry<float> Size;
        internal static BepInEx.Configuration.ConfigEntry<float> OffsetY;
        internal static BepInEx.Configuration.ConfigEntry<float> Volume;

        /// <summary>
        /// Call once per ConfigFile before reading any field. Each call rebinds all fifteen
        /// entries.
        /// </summary>
        internal static void Init(BepInEx.Configuration.ConfigFile c)
        {
            MinInterval = c.Bind("Dozer", "MinInterval", 25f,
                "minimum time between dozer spawns");
            MaxInterval = c.Bind("Dozer", "MaxInterval", 70f,
                "maximum time between dozer spawns");
            MinWatchTime = c.Bind("Dozer", "MinWatchTime", 3f,
                "minimum time to watch for dozer");
            MaxWatchTime = c.Bind("Dozer", "MaxWatchTime", 3f,
                "maximum time to watch for dozer");
            OpenFrameTime = c.Bind("Dozer", "OpenFrameTime", 0.04f,
                "time for dozer to open its frame");
            AttackFrameTime = c.Bind("Dozer", "AttackFrameTime", 0.03f,
                "time for dozer to attack");
            RequireStill = c.Bind("Dozer", "RequireStill", true,
                "whether dozer requires the player to be still");
            StillSpeed = c.Bind("Dozer", "StillSpeed", 0.35f,
                "speed at which the player must be still");
            TickInterval = c.Bind("Dozer", "TickInterval", 0.1f,
                "interval between ticks");
            TickSway = c.Bind("Dozer", "TickSway", 4f,
                "sway amount for ticks");
            TickShift = c.Bind("Dozer", "TickShift", 0f,
                "shift amount for ticks");
            Damage = c.Bind("Dozer", "Damage", 100f,
                "damage dealt by dozer");
            Size = c.Bind("Dozer", "Size", 440f,
                "size of dozer");
            OffsetY = c.Bind("Dozer", "OffsetY", 0f,
                "offset in the y-direction");
            Volume = c.Bind("Dozer", "Volume", 0.7f,
                "volume of dozer's sound");
        }
    }
}
