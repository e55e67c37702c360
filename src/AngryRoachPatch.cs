using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>Post-fix on spawn-table rolls: while the angry perk is held, some
    /// (configurable, 50% default) roach rolls come out as red roaches.</summary>
    [HarmonyPatch(typeof(SpawnTable.SpawnTableAsset), "GetRandomPrefab")]
    internal static class AngryRoachPatch
    {
        private static void Postfix(SpawnTable.SpawnTableAsset __instance, ref GameObject __result)
        {
            if (!AngryController.Active || __result == null) return;
            if (!AngryRoaches.Replaceable(__result)) return;
            // A chance of 0 never swaps.
            if (Random.value >= Mathf.Clamp01(AngryConfig.RedRoachChance.Value)) return;

            GameObject red = AngryRoaches.FindRed(__instance);
            // Null means no red prefab is known yet. Same-prefab results are left alone and not
            // logged.
            if (red == null || red == __result) return;

            AngryNames.Note("swaps", __result.name + " -> " + red.name);
            __result = red;
        }
    }
}
