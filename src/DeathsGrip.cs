/*
 * Holds the Death's Grip settings, a per-frame check of whether the living player has the perk,
 * and a record of what a handhold swap changed. Init must run before the config fields are read.
 * DeathsGripController.Update calls Refresh each frame, which writes the shared static Active flag
 * and logs only when it flips. Refresh is static, so other code can call it directly for a fresh
 * answer instead of waiting for the next Update. HoldSwapState keeps the pieces a swap touched so
 * they can be put back.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // Tunables for the Death's Grip perk. Read live: no restart needed.
    internal static class DeathsGripConfig
    {
        internal static ConfigEntry<bool> ReplaceSpecialHolds;
        internal static ConfigEntry<string> ExcludeNames;
        internal static ConfigEntry<string> OnlyNames;
        internal static ConfigEntry<bool> RequireVisibleModel;

        internal static void Init(ConfigFile c)
        {
            ReplaceSpecialHolds = c.Bind("DeathsGrip", "ReplaceSpecialHolds", false,
                "Normal handholds always become crumbling holds. Set this to true to also replace the special ones (icy, damaging...). Ropes and holds that already crumble are never replaced.");
            ExcludeNames = c.Bind("DeathsGrip", "ExcludeNames",
                "rebar,rope,pipe,ladder,env,pole,beam,vine,chain,cable,lever,button,wheel,terrain,ground,wall,floor,cliff,ledge,structure",
                "Comma-separated, case-insensitive. A handhold type whose name (or prefab name) contains any of these is never replaced (rebar, ropes, environmental grabs...). Every handhold type, and whether it was replaced and why, is written to the BepInEx log the first time Death's Grip is active, so you can add names here.");
            OnlyNames = c.Bind("DeathsGrip", "OnlyNames", "",
                "Optional, comma-separated. If you fill this in, ONLY handhold types whose name contains one of these are replaced (ExcludeNames still applies). Leave empty to replace every normal grip.");
            RequireVisibleModel = c.Bind("DeathsGrip", "RequireVisibleModel", true,
                "Only replace holds that have a visible model in the level. Invisible grabs (environmental grab zones) are skipped. Turn this off if nothing gets replaced.");
        }
    }

    // Marks whether the player in the level has the Death's Grip perk.
    internal sealed class DeathsGripController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_deathsgrip";
        internal static bool Active;

        private void Update() { Refresh(); }

        internal static bool Refresh()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); }
            catch { }
            // A dead player, a missing player or a missing perk all count as inactive.
            bool on = player != null && !player.dead && HasPerk(player);
            // Logging only on change keeps the per-frame call from flooding the log.
            if (on != Active)
            {
                Active = on;
                AwfulBindingsPlugin.Log.LogInfo("Death's Grip " + (on ? "active" : "inactive"));
            }
            return Active;
        }

        private static bool HasPerk(ENT_Player p)
        {
            IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk pk = o as Perk;
                if (pk != null && pk.id == PerkId) return true;
            }
            return false;
        }

    }

    // What a handhold swap changed, so it can be undone.
    internal sealed class HoldSwapState
    {
        /// <summary>
        /// The name-to-type dictionary involved in the swap.
        /// </summary>
        public Dictionary<string, HandholdManager.HandholdType> Dict;
        /// <summary>
        /// Each changed Transform paired with a name, kept so the rename can be reverted.
        /// </summary>
        public readonly List<KeyValuePair<Transform, string>> Renamed = new List<KeyValuePair<Transform, string>>();
        // Renderers hidden by the swap, so they can be shown again.
        public readonly List<Renderer> OldVisuals = new List<Renderer>();
        /// <summary>
        /// These flags record whether the swap itself added a copy or a spawn entry, so undoing
        /// removes only what it added.
        /// </summary>
        public bool AddedCopy;
        public bool AddedSpawn;
    }
}
