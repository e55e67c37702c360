/*
 * Binds the single Tiny.Scale float, default 0.5, which TinyController reads on use and clamps to
 * the range 0.2 to 1.
 */
using BepInEx.Configuration;

namespace ObbeVio
{
    // Tunables for the "Pray to get small" binding.
    internal static class TinyConfig
    {
        internal static ConfigEntry<float> Scale;     // 0.5 = half size

        internal static void Init(ConfigFile c)
        {
            Scale = c.Bind("Tiny", "Scale", 0.5f,
                "How big you are compared to normal (0.5 = half size). Changes the body, crouch height and camera " +
                "height; the slower speed and lower jump come from the binding's own buffs.");
        }
    }
}
