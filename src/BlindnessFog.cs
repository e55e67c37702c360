/*
 * Harmony patches that change the view only while BlindnessController.Active is true. The FXRender
 * prefix saves the shared fog values in a BlindnessFogState, passed through Harmony's __state, and
 * alters them for that render. The postfix writes them back, so the stored FX data stays unchanged
 * between frames. The hand patch scales the amount passed to SetStaminaInfo.
 */
using HarmonyLib;
using UnityEngine;

namespace ObbeVio;

internal sealed class BlindnessFogState
{
    public FXManager.FXData Data;
    public Color Fog;
    public Color FogTop;
    public float Mult;
}

// While blind, darkens the fog and raises its multiplier for the render, then restores it.
[HarmonyPatch(typeof(FXManager), "FXRender")]
internal static class BlindnessFogPatch
{
    static void Prefix(out BlindnessFogState __state)
    {
        __state = null;
        if (!BlindnessController.Active) return;

        FXManager.FXData d = FXManager.fxData;
        if (d == null) return;
        // the state is only created after both checks, so the postfix restores nothing on
        // untouched frames.
        __state = new BlindnessFogState { Data = d, Fog = d.fog, FogTop = d.fogTop, Mult = d.fogMultiplier };

        float darken = Mathf.Clamp01(BlindnessConfig.FogDarken.Value);
        // Example: with darken 0.85, a fog channel of 0.5 becomes 0.5 * 0.15 = 0.075.
        d.fog = Color.Lerp(d.fog, Color.black, darken);
        d.fogTop = Color.Lerp(d.fogTop, Color.black, darken);
        // Example: 0.02 * 2.5 = 0.05 stays, but 0.01 * 2.5 = 0.025 is raised to the FogMin of
        // 0.03.
        d.fogMultiplier = Mathf.Max(d.fogMultiplier * Mathf.Max(0f, BlindnessConfig.FogMultiplier.Value), Mathf.Max(0f, BlindnessConfig.FogMin.Value));
    }

    static void Postfix(BlindnessFogState __state)
    {
        if (__state == null || __state.Data == null) return;
        __state.Data.fog = __state.Fog;
        __state.Data.fogTop = __state.FogTop;
        __state.Data.fogMultiplier = __state.Mult;
    }
}

[HarmonyPatch(typeof(Hand_SpriteController), "SetStaminaInfo")]
internal static class BlindnessHandPatch
{
    static void Prefix(ref float amount)
    {
        if (!BlindnessController.Active) return;
        // Example: an amount of 1 with a scale of 0.1 is passed on as 0.1.
        amount *= Mathf.Clamp01(BlindnessConfig.HandColorScale.Value);
    }
}
