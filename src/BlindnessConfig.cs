/*
 * Binds the five blindness settings in the Blindness config section; Init must run before anything
 * reads them, as they are null until then.
 */
using BepInEx.Configuration;

namespace ObbeVio;

// settings for the blindness binding.
internal static class BlindnessConfig
{
    /// <summary>
    /// readers clamp the alpha, darken and hand scale to 0..1 and floor the other two at 0.
    /// </summary>
    internal static ConfigEntry<float> OverlayAlpha, FogMultiplier, FogMin, FogDarken, HandColorScale;

    internal static void Init(ConfigFile c)
    {
        OverlayAlpha = c.Bind("Blindness", "OverlayAlpha", 0.55f, "how bad that overlay is");
        FogMultiplier = c.Bind("Blindness", "FogMultiplier", 2.5f, "fog muliplier");
        FogMin = c.Bind("Blindness", "FogMin", 0.03f, "minimum fog distance");
        FogDarken = c.Bind("Blindness", "FogDarken", 0.85f, "how dark fog is");
        HandColorScale = c.Bind("Blindness", "HandColorScale", 0.1f, "how much the hand color changes");
    }
}
