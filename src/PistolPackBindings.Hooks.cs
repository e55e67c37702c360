/*
 * Tracks, once per frame, whether the living local player has the Pistol Pack perk. The result
 * sits in a static flag that a GetRandomPrefab postfix reads, and while it is set some picked
 * items become ammo items or ammo crates. Awake also hooks up the console commands.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // MonoBehaviour that tracks whether the local player is alive and has
    // the Pistol Pack perk. Active gates the spawn patch below.
    internal sealed class PistolPackController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_pistolpack";
        internal static bool Active;

        private void Awake()
        {
            PistolPackCommands.Hook();
        }

        private void Update()
        {
            Refresh();
        }

        /// <summary>
        /// The method is static and returns the current state, so it can be called outside Update.
        /// It logs only when the state flips.
        /// </summary>
        internal static bool Refresh()
        {
            ENT_Player p = null;
            try { p = ENT_Player.GetPlayer(); }
            catch { }
            // A dead player counts as inactive even while the perk is still listed.
            bool on = p != null && !p.dead && HasPerk(p);
            if (on != Active)
            {
                Active = on;
                AwfulBindingsPlugin.Log.LogInfo("Pistol Pack " + (on ? "active" : "inactive"));
            }
            return Active;
        }

        private static bool HasPerk(ENT_Player p)
        {
            IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == PerkId) return true;
            }
            return false;
        }
    }

    // While the pack is worn, item spawns sometimes become ammo items or
    // ammo crates, by the configured chances.
    [HarmonyPatch(typeof(SpawnTable.SpawnTableAsset), "GetRandomPrefab")]
    internal static class PistolPackSpawnPatch
    {
        private static void Postfix(ref GameObject __result)
        {
            PistolPackCommands.PatchCalls++;
            if (!PistolPackController.Active || __result == null) return;
            PistolPackCommands.ActiveCalls++;
            if (__result.GetComponent<Item_Object>() == null) return;
            PistolPackCommands.ItemCalls++;
            // Items for which PistolPackItems.IsOurs is true are left as they are and never
            // rolled.
            if (PistolPackItems.IsOurs(__result)) return;

            // One roll drives both swaps. A roll in [0, ammo) gives ammo and a roll in [ammo, ammo
            // + crate) gives a crate. With 0.05 and 0.03, a roll of 0.06 becomes a crate and a
            // roll of 0.09 keeps the original item.
            float roll = UnityEngine.Random.value;
            float ammoChance = Mathf.Clamp01(PistolPackConfig.AmmoSpawnChance.Value);
            float crateChance = Mathf.Clamp01(PistolPackConfig.CrateSpawnChance.Value);
            if (roll < ammoChance)
            {
                GameObject ammo = PistolPackItems.Ammo;
                if (ammo != null)
                {
                    AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: swapped item spawn '" + __result.name + "' for ammo");
                    __result = ammo;
                    PistolPackCommands.AmmoSwaps++;
                    return;
                }
                // When no ammo item exists, a roll in the ammo band ends here and does not fall
                // through to the crate.
                PistolPackCommands.NoAmmo++;
                return;
            }
            if (roll < ammoChance + crateChance)
            {
                GameObject crate = AmmoCrate.Template;
                if (crate != null)
                {
                    AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: swapped item spawn '" + __result.name + "' for an ammo crate");
                    __result = crate;
                    PistolPackCommands.CrateSwaps++;
                    return;
                }
                PistolPackCommands.NoCrate++;
            }
        }
    }
}
