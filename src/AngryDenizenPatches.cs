/*
 * Harmony hooks that feed AngryDoubler. Each listed spawn method is wrapped by an Enter prefix and
 * an Exit finalizer, and every denizen enabled inside such a call is collected for cloning. A
 * denizen enabled outside any wrapped call is ignored.
 */
using HarmonyLib;

namespace ObbeVio
{
    /// <summary>Doubling collector: every Denizen that activates while angry is queued for duplication.</summary>
    [HarmonyPatch(typeof(Denizen), "OnEnable")]
    internal static class AngryDenizenEnablePatch
    {
        /// <summary>
        /// Runs after the game's own OnEnable. Collect itself drops the instance unless a spawn
        /// call is in progress and the perk is active.
        /// </summary>
        private static void Postfix(Denizen __instance)
        {
            AngryDoubler.Collect(__instance);
        }
    }

    /// <summary>
    /// The type array selects the Spawn overload that takes one string.
    /// </summary>
    [HarmonyPatch(typeof(UT_SPT_Spawner), "Spawn", new System.Type[] { typeof(string) })]
    internal static class AngrySptSpawnerPatch
    {
        private static void Prefix() { AngryDoubler.Enter(); }
        // A finalizer runs even when Spawn throws, so the depth counter stays balanced. Returning
        // the exception unchanged lets it propagate as before.
        private static System.Exception Finalizer(System.Exception __exception) { AngryDoubler.Exit(); return __exception; }
    }

    [HarmonyPatch(typeof(UT_RadiusSpawner), "Spawn")]
    internal static class AngryRadiusSpawnerPatch
    {
        private static void Prefix() { AngryDoubler.Enter(); }
        private static System.Exception Finalizer(System.Exception __exception) { AngryDoubler.Exit(); return __exception; }
    }

    [HarmonyPatch(typeof(UT_TriggerSpawner), "Spawn")]
    internal static class AngryTriggerSpawnerPatch
    {
        private static void Prefix() { AngryDoubler.Enter(); }
        private static System.Exception Finalizer(System.Exception __exception) { AngryDoubler.Exit(); return __exception; }
    }

    [HarmonyPatch(typeof(UT_MeshFaceSpawner), "Spawn")]
    internal static class AngryMeshFaceSpawnerPatch
    {
        private static void Prefix() { AngryDoubler.Enter(); }
        private static System.Exception Finalizer(System.Exception __exception) { AngryDoubler.Exit(); return __exception; }
    }

    /// <summary>
    /// Wave zones spawn several denizens in one call, and all of them are cloned together at the
    /// outermost Exit.
    /// </summary>
    [HarmonyPatch(typeof(ENV_DenizenWaveZone), "SpawnDenizens")]
    internal static class AngryWaveZonePatch
    {
        private static void Prefix() { AngryDoubler.Enter(); }
        private static System.Exception Finalizer(System.Exception __exception) { AngryDoubler.Exit(); return __exception; }
    }
}
