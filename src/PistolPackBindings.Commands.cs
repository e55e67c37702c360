/*
 * Registers four console commands for spawning ammo items or crates, printing status and granting
 * Hoarder's Delight. It also holds the counters that PistolPackSpawnPatch increments and that the
 * status command prints. PistolPackController.Awake calls Hook. Hook registers the commands at
 * once and again on every scene load, and TryAdd swallows the errors a repeated registration can
 * raise.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ObbeVio
{
    // Console commands for trying out the Pistol Pack and Hoarder's Delight,
    // plus the spawn patch's counters that the status command reports.
    internal static class PistolPackCommands
    {
        /// <summary>
        /// Each counter is a subset of the one before it: PatchCalls counts every postfix call,
        /// ActiveCalls those made while the pack is active, and ItemCalls those whose result is an
        /// item. The last four split how those item rolls ended.
        /// </summary>
        internal static int PatchCalls;
        internal static int ActiveCalls;
        internal static int ItemCalls;
        internal static int AmmoSwaps;
        internal static int CrateSwaps;
        internal static int NoAmmo;
        internal static int NoCrate;

        /// <summary>
        /// Keeps the sceneLoaded handler from being added twice; a second handler would register
        /// every command twice per load.
        /// </summary>
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Register();
            // registered again on every scene load
            SceneManager.sceneLoaded += (scene, mode) => Register();
        }

        private static void Register()
        {
            TryAdd("calrotro_crate", args => SpawnThing(args, true), true);
            TryAdd("calrotro_ammo", args => SpawnThing(args, false), true);
            TryAdd("calrotro_status", args => Status(), false);
            TryAdd("calrotro_hoarders", args => GiveHoarders(), true);
        }

        private static void TryAdd(string name, Action<string[]> callback, bool cheat)
        {
            try
            {
                CommandConsole.AddCommand(name, callback, cheat);
            }
            catch (Exception)
            {
                // already registered or no console yet
            }
        }

        /// <summary>
        /// The message always goes to the BepInEx log. The console write is attempted and skipped
        /// if it fails.
        /// </summary>
        private static void Say(string msg)
        {
            AwfulBindingsPlugin.Log.LogInfo("[console] " + msg);
            try { CommandConsole.Log(msg); } catch { }
        }

        // a point 1.5 units in front of the camera (or the player), pulled
        // back from anything it would end up inside
        private static bool TryGetSpawnPoint(out Vector3 pos)
        {
            // The position stays at zero when the method returns false, and callers must not use
            // it then.
            pos = Vector3.zero;
            Transform from = null;
            Camera cam = Camera.main;
            if (cam != null) from = cam.transform;
            if (from == null)
            {
                try
                {
                    ENT_Player player = ENT_Player.GetPlayer();
                    if (player != null) from = player.transform;
                }
                catch { }
            }
            if (from == null) return false;
            pos = from.position + from.forward * 1.5f;
            RaycastHit hit;
            // If something lies within the 1.5 units, the point is moved back 0.25 from the hit.
            // For example, with a wall 1 unit ahead the point ends up 0.75 ahead instead of 1.5.
            if (Physics.Raycast(from.position, from.forward, out hit, 1.5f))
                pos = hit.point - from.forward * 0.25f;
            return true;
        }

        private static void SpawnThing(string[] args, bool crate)
        {
            // The first argument that parses as an integer sets the count, clamped to 1..20: "50"
            // gives 20 and "0" gives 1. Text that is not a number is ignored, and the default is
            // 1.
            int count = 1;
            if (args != null)
            {
                foreach (string arg in args)
                {
                    int n;
                    if (int.TryParse(arg, out n))
                    {
                        count = Mathf.Clamp(n, 1, 20);
                        break;
                    }
                }
            }
            Vector3 at;
            if (!TryGetSpawnPoint(out at))
            {
                Say("No player/camera found, load into a run first.");
                return;
            }
            GameObject prefab = crate ? AmmoCrate.Template : PistolPackItems.Ammo;
            if (prefab == null)
            {
                Say(crate
                    ? "Could not build the ammo crate (see the BepInEx log)."
                    : "Could not find the ammo item (see the log lines starting with 'Pistol Pack:').");
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // Copies are stacked 0.3 units apart with a small random jitter, so the fourth
                // copy (i = 3) sits about 0.9 above the spawn point.
                Vector3 p = at + Vector3.up * (0.3f * i) + UnityEngine.Random.insideUnitSphere * 0.1f;
                UnityEngine.Object.Instantiate(prefab, p, UnityEngine.Random.rotation);
            }
            Say("Spawned " + count + " " + (crate ? "ammo crate(s)" : "ammo item(s)") + ".");
        }

        private static void GiveHoarders()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }
            if (player == null)
            {
                Say("No player yet.");
                return;
            }
            // The perk is not given twice.
            if (player.HasPerk(HoardersDelight.PerkId))
            {
                Say("You already have Hoarder's Delight.");
                return;
            }
            Perk perk = HoardersDelight.Get();
            if (perk == null)
            {
                Say("Hoarder's Delight isn't available: " + HoardersDelight.WhyNotAvailable());
                return;
            }
            player.AddPerk(perk, 1, true);
            Say("Gave you Hoarder's Delight. Hover its icon to see the current bonus.");
        }

        private static void Status()
        {
            GameObject gun = PistolPackItems.Gun;
            GameObject ammo = PistolPackItems.Ammo;
            Say("Pistol Pack active: " + PistolPackController.Active + "  (the trinket's perk must be on you)");
            Say("Gun: " + Name(gun) + "   Ammo item: " + Name(ammo));
            Say("Chances: ammo " + PistolPackConfig.AmmoSpawnChance.Value + ", crate " + PistolPackConfig.CrateSpawnChance.Value);
            Say("Hoarder's Delight: enabled=" + HoardersDelightConfig.Enabled.Value
                + ", built=" + HoardersDelight.IsBuilt
                + "; perk pool lookups " + HoardersDelight.PoolCalls
                + ", added " + HoardersDelight.PoolAdded
                + ", skipped while waiting for the vanilla perks " + HoardersDelight.PoolWaiting);
            Say("Hoarder's Delight: " + HoardersDelight.WhyNotAvailable()
                + "; perk machine pages " + HoardersDelight.PagesGenerated
                + ", offered on " + HoardersDelight.PagesOffered
                + " (forced " + HoardersDelight.ForcedOffers
                + "); given to the player " + HoardersDelight.PerksGiven
                + " time(s); AlwaysOffer=" + HoardersDelightConfig.AlwaysOffer.Value);
            Say("Spawn patch: " + PatchCalls + " spawn picks seen, " + ActiveCalls + " while active, "
                + ItemCalls + " of those were items; " + AmmoSwaps + " became ammo, " + CrateSwaps
                + " became crates (" + NoAmmo + " skipped: no ammo item, " + NoCrate + " skipped: no crate).");
        }

        /// <summary>
        /// Shows the item's prefabName when the object carries item data, and falls back to the
        /// GameObject name otherwise.
        /// </summary>
        private static string Name(GameObject go)
        {
            if (go == null) return "NOT FOUND";
            Item_Object item = go.GetComponent<Item_Object>();
            if (item == null || item.itemData == null) return go.name;
            return item.itemData.prefabName;
        }
    }
}
