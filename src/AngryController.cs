using System.Collections;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Watches whether the player holds the angry perk and exposes that to the roach and
    /// denizen patches. Checked once per frame.
    /// </summary>
    internal sealed class AngryController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_angry";

        /// <summary>True while the local player has the angry perk. Safe to read every frame.</summary>
        internal static bool Active;

        private void Update()
        {
            ENT_Player p = null;
            // Any exception is treated as no player.
            try { p = ENT_Player.GetPlayer(); } catch { }
            // A dead player counts as inactive, so pending copies are dropped after death.
            bool now = p != null && !p.dead && HasPerk(p);
            // Logs only on a change, not every frame.
            if (now != Active)
            {
                Active = now;
                AwfulBindingsPlugin.Log.LogInfo("Angry " + (now ? "active" : "inactive"));
            }
        }

        private static bool HasPerk(ENT_Player p)
        {
            // Read as a non-generic sequence. Entries that aren't a Perk are skipped.
            IEnumerable list = p.perks;
            if (list == null) return false;
            foreach (object o in list)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == PerkId) return true;
            }
            return false;
        }
    }
}
