/*
 * Keeps both hands' stamina at one shared value while the player holds the linked perk. Each
 * LateUpdate it measures how far each hand moved from the shared value, picks a single change, and
 * writes the result to both hands.
 */
using System.Collections;
using UnityEngine;

namespace ObbeVio
{
    internal sealed class LinkedController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_linked";

        private bool _active;
        private ENT_Player _player;
        /// <summary>
        /// The stamina value both hands are set to, kept within 0 and the smaller of the two hand
        /// maximums.
        /// </summary>
        private float _shared;

        void LateUpdate()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }
            if (player == null || player.dead || !HasLinked(player))
            {
                _active = false;
                _player = null;
                return;
            }
            ENT_Player.Hand[] hands = player.hands;
            if (hands == null || hands.Length < 2 || hands[0] == null || hands[1] == null) return;
            ENT_Player.Hand h0 = hands[0], h1 = hands[1];
            float max = Mathf.Min(h0.GetGripStrengthMax(), h1.GetGripStrengthMax());
            if (max <= 0f) return;
            // On first activation, or with a new player object, both hands start full at the
            // smaller maximum.
            if (!_active || player != _player)
            {
                _active = true;
                _player = player;
                _shared = max;
                h0.SetGripStrength(max);
                h1.SetGripStrength(max);
                return;
            }
            if (Time.deltaTime <= 0f) return;
            float d0 = h0.gripStrength - _shared;
            float d1 = h1.gripStrength - _shared;
            // A rise larger than 5% of max is taken as it is; otherwise the smaller change wins,
            // so a drain in either hand drains both. With max 100 and shared 50: hands at 51 and
            // 45 give 45, both at 51 give 51, and one at 70 gives 70.
            float up = Mathf.Max(d0, d1);
            float delta = up > max * 0.05f ? up : Mathf.Min(d0, d1);
            _shared = Mathf.Clamp(_shared + delta, 0f, max);
            h0.SetGripStrength(_shared);
            h1.SetGripStrength(_shared);
        }

        private static bool HasLinked(ENT_Player p)
        {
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
