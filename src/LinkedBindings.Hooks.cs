using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // MonoBehaviour that keeps both hands' grip at one shared level every
    // frame while the local player is alive and has the Linked perk.
    internal sealed class LinkedController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_linked";

        private bool _active;
        private ENT_Player _player;
        private float _shared;

        private void LateUpdate()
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
            ENT_Player.Hand a = hands[0];
            ENT_Player.Hand b = hands[1];
            // The smaller maximum is used so that one shared level fits both hands.
            float max = Mathf.Min(a.GetGripStrengthMax(), b.GetGripStrengthMax());
            if (max <= 0f) return; // nothing to link yet
            if (!_active || player != _player)
            {
                // entering play (or switching players): start from one level
                _active = true;
                _player = player;
                // Both hands start full at the shared level.
                _shared = max;
                a.SetGripStrength(max);
                b.SetGripStrength(max);
                return;
            }
            if (Time.deltaTime <= 0f) return; // frozen frame: nothing changed this update
            // Each hand's change since last frame is measured against the shared level, not
            // against its own previous value.
            float da = a.gripStrength - _shared;
            float db = b.gripStrength - _shared;
            // A rise of more than 5% of the maximum in either hand counts as a
            // whole; otherwise the smaller change wins, so that a spend in
            // one hand drains both.
            float rise = Mathf.Max(da, db);
            // Example with max 100 and shared 50: a spend to a = 40, b = 51 gives a rise of 1, so
            // the smaller change, -10, wins. A pickup to a = 60 gives a rise of 10, above 5, so
            // +10 counts. Regrowth in one hand alone gives min(2, 0) = 0.
            float delta = rise > max * 0.05f ? rise : Mathf.Min(da, db);
            _shared = Mathf.Clamp(_shared + delta, 0f, max);
            a.SetGripStrength(_shared);
            b.SetGripStrength(_shared);
        }

        private static bool HasLinked(ENT_Player p)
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
}
