/*
 * Keeps the static Active flag in step with whether the current living player has the
 * brokenshoes_deathsgrip perk, rechecking every frame through Update.
 */
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Watches for Death's Grip: Active is true while the living player carries the perk.
    /// </summary>
    internal sealed class DeathsGripController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_deathsgrip";

        internal static bool Active;

        private void Update()
        {
            Refresh();
        }

        /// <summary>
        /// Callable from elsewhere for a fresh answer without waiting for the next frame; logs only
        /// when the value flips, and a player lookup that throws counts as no player.
        /// </summary>
        internal static bool Refresh()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }

            bool active = player != null && !player.dead && HasPerk(player);
            if (active != Active)
            {
                Active = active;
                AwfulBindingsPlugin.Log.LogInfo("Death's Grip " + (active ? "active" : "inactive"));
            }
            return Active;
        }

        private static bool HasPerk(ENT_Player p)
        {
            System.Collections.IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == PerkId) return true;
            }
            return false;
        }
    }
}
