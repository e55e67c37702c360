/*
 * Declares the Doppleganger's settings as BepInEx config entries, all under the "Doppleganger"
 * section, and binds them in Init. Every field stays null until Init runs, so Init has to be
 * called with a ConfigFile before anything reads a Value. Bind returns the stored value when the
 * key already exists in the file, and otherwise writes the given default and description. The
 * controller reads these values each frame and clamps several of them itself.
 */
using BepInEx.Configuration;

namespace ObbeVio
{
    internal static class DopplegangerConfig
    {
        internal static ConfigEntry<float> DelaySeconds;
        internal static ConfigEntry<float> TouchRadius;
        internal static ConfigEntry<float> DrainPerSecond;
        internal static ConfigEntry<float> TickSeconds;
        internal static ConfigEntry<float> MassSlow;
        internal static ConfigEntry<string> SubstructureNames;
        internal static ConfigEntry<float> ModelScale;
        internal static ConfigEntry<bool> LogLevels;
        internal static ConfigEntry<bool> Animate;
		internal static ConfigEntry<float> MaxArmStretch;
		internal static ConfigEntry<float> ArmReachSpeed;
		internal static ConfigEntry<float> GaitDegrees;
		internal static ConfigEntry<float> TextureScale;
		internal static ConfigEntry<bool> SmoothTexture;
        internal static ConfigEntry<bool> Dither;
        internal static ConfigEntry<int> DitherPixelSize;
        internal static ConfigEntry<int> DitherLevels;
        internal static ConfigEntry<float> DitherIntensity;

        /// <summary>
        /// The section and key strings, not the field names, identify each saved setting, so
        /// renaming a key makes players' saved values fall back to the default.
        /// </summary>
        internal static void Init(ConfigFile c)
        {
            // The controller uses at least 0.5 seconds whatever is stored here, so 0 or a negative
            // value behaves as 0.5.
            DelaySeconds = c.Bind("Doppleganger", "DelaySeconds", 5f,
                "How many seconds behind you the Doppleganger is (it forms this long after your first movement input).");
            TouchRadius = c.Bind("Doppleganger", "TouchRadius", 0.9f,
                "Horizontal distance (m) at which the Doppleganger counts as touching you.");
            DrainPerSecond = c.Bind("Doppleganger", "DrainPerSecond", 6f,
                "Health lost per second while touching the Doppleganger.");
            // The controller floors this at 0.05 and deals DrainPerSecond times the tick per hit,
            // so the defaults give 6 × 0.25 = 1.5 health every quarter second.
            TickSeconds = c.Bind("Doppleganger", "TickSeconds", 0.25f,
                "Seconds between damage ticks while touching.");
            // The key is "MassSlowInSubstructure" while the field is MassSlow. The controller
            // clamps the value to 0..0.95 and sets the speed multiplier to one minus it, so 0.15
            // gives 0.85.
            MassSlow = c.Bind("Doppleganger", "MassSlowInSubstructure", 0.15f,
                "How much slower the Mass is during Substructure (0.15 = 15% slower).");
            // The controller lowercases the list, splits it on commas, trims each part and skips
            // empty ones, then runs a substring test against the joined level, region and
            // subregion names.
            SubstructureNames = c.Bind("Doppleganger", "SubstructureNames", "substructure",
                "Comma-separated, case-insensitive. If the current level, region or subregion name contains one "
                + "of these, it counts as Substructure. The names the game uses are logged whenever you enter a "
                + "new level.");
            // The controller floors the scale at 0.1 before it multiplies the copy's width and
            // height by it.
            ModelScale = c.Bind("Doppleganger", "ModelScale", 1f,
                "Size of the Doppleganger relative to you (1 = same height).");
            LogLevels = c.Bind("Doppleganger", "LogLevels", true,
                "Log the level / region / subregion names and whether it's a safe area each time you enter a new level.");
            Animate = c.Bind("Doppleganger", "Animate", true,
                "Animate the legs (walking, jumping, dangling) and arms (reaching for the holds you grabbed). "
                + "Turn off to keep the copy in a stiff T-pose.");
			MaxArmStretch = c.Bind("Doppleganger", "MaxArmStretch", 4f,
				"How many times longer than normal its arms may stretch to reach a hold you grabbed (1 = no stretching).");
			ArmReachSpeed = c.Bind("Doppleganger", "ArmReachSpeed", 20f,
				"How fast its hands snap onto a hold (higher = snappier).");
			GaitDegrees = c.Bind("Doppleganger", "GaitDegrees", 38f,
				"How far its legs swing forward and back while running, in degrees.");
			TextureScale = c.Bind("Doppleganger", "TextureScale", 1f,
				"Size of the speckles on its body (BakedTexture.png). 1 = as baked, 2 = twice as many, "
				+ "finer speckles, 0.5 = bigger ones. Takes effect the next time the game starts.");
			SmoothTexture = c.Bind("Doppleganger", "SmoothTexture", false,
				"false = nearest-neighbour texture (hard, crisp speckles). true = smooth (trilinear + mipmaps), "
				+ "which blurs the speckles but doesn't shimmer at a distance. Takes effect the next time the game starts.");
            Dither = c.Bind("Doppleganger", "Dither", true,
                "Dither its body texture like the Dithering group in Doppleganger.blend's compositor (Bayer 8x8). "
                + "The following Dither options take effect the next time the game starts.");
            DitherPixelSize = c.Bind("Doppleganger", "DitherPixelSize", 6,
                "Size of one dither pixel, in texels of the body texture (the blend used 3 screen pixels, "
                + "about 6 texels at the model's size).");
            DitherLevels = c.Bind("Doppleganger", "DitherLevels", 21,
                "Colour levels per channel (Color Amount in the blend; 21 there).");
            DitherIntensity = c.Bind("Doppleganger", "DitherIntensity", 1f,
                "How strong the Bayer pattern is, 0..1 (1 in the blend). 0 = just the pixelation and colour levels, no pattern.");
        }
    }
}
