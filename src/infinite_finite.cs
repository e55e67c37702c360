/*
 * Speeds up stamina recovery in one hand while the other hand has run empty, for players who hold
 * this perk. The page patch copies an unstable perk page's required tags onto the perk before its
 * cards are generated. The controller runs in LateUpdate and keeps each hand's stamina from the
 * previous frame. It switches a boost flag for each hand from the other hand's fill ratio, then
 * adds the bonus on top of each small rise in a boosted hand.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
    internal static class InfiniteFinitePagePatch
    {
        /// <summary>
        /// Follows the same steps as LovePagePatch: only on unstable-pool setups and on pages whose
        /// perkPageType converts to 1, each required tag is added to the perk once. Errors are
        /// swallowed so that card generation continues.
        /// </summary>
        static void Prefix(App_PerkPage __instance)
        {
            try
            {
                if (InfiniteFiniteConfig.Enabled == null || !InfiniteFiniteConfig.Enabled.Value || !InfiniteFinite.UsesUnstablePool) return;
                Perk p = InfiniteFinite.Get();
                if (p == null) return;
                if (Convert.ToInt32(Traverse.Create(__instance).Field("perkPageType").GetValue()) != 1) return;
                List<string> required = __instance.requiredPerkTags;
                if (required == null) return;
                foreach (string tag in required)
                {
                    InfiniteFinite.AddTag(p, tag);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// The effect: once a hand's stamina empties (down to a few percent of
    /// the bar), boost mode turns on for the other hand, and every rise in
    /// that hand's stamina gets the bonus on top until the first hand is
    /// full again.
    /// </summary>
    internal sealed class InfiniteFiniteController : MonoBehaviour
    {
        /// <summary>
        /// Indexed by hand: whether that hand's stamina rises get the bonus.
        /// </summary>
        private readonly bool[] _boost = new bool[2];
        /// <summary>
        /// Each hand's stamina after the last processed frame, which the next rise is measured
        /// from.
        /// </summary>
        private readonly float[] _last = new float[2];
        private ENT_Player _player;
        private bool _active;

        /// <summary>
        /// On the first held frame, or with a new player object, this only records stamina and
        /// clears both boosts, so no rise is measured from stale values. A hand's boost turns on
        /// when the other hand's ratio is at or below EmptyAt, and off at or above ResumeAt; in
        /// between it keeps its state.
        /// </summary>
        void LateUpdate()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }
            if (player == null || player.dead || !HasPerk(player))
            {
                _active = false;
                _player = null;
                _boost[0] = _boost[1] = false;
                return;
            }
            ENT_Player.Hand[] hands = player.hands;
            if (hands == null || hands.Length < 2 || hands[0] == null || hands[1] == null) return;
            if (!_active || player != _player)
            {
                _active = true;
                _player = player;
                _boost[0] = _boost[1] = false;
                _last[0] = hands[0].gripStrength;
                _last[1] = hands[1].gripStrength;
                return;
            }
            // Frames with zero delta time skip all work and keep the old baseline.
            if (Time.deltaTime <= 0f) return;
            float empty = Mathf.Clamp01(InfiniteFiniteConfig.EmptyAt.Value);
            float full = Mathf.Clamp01(InfiniteFiniteConfig.ResumeAt.Value);
            for (int i = 0; i < 2; i++)
            {
                float max = hands[i].GetGripStrengthMax();
                if (max <= 0f) continue;
                // a hand running empty switches boost on for the other hand
                float ratio = hands[i].gripStrength / max;
                int feeding = 1 - i;
                if (ratio <= empty) _boost[feeding] = true;
                else if (ratio >= full) _boost[feeding] = false;
            }
            // a boosted hand gets each rise in stamina multiplied by the bonus
            // on top; jumps of a fifth of the bar or more are left alone
            float maxBonus = Mathf.Max(0f, InfiniteFiniteConfig.RegenBonus.Value);
            for (int i = 0; i < 2; i++)
            {
                ENT_Player.Hand h = hands[i];
                float now = h.gripStrength;
                float max = h.GetGripStrengthMax();
                if (_boost[i] && maxBonus > 0f && max > 0f)
                {
                    // With bonus 1.5, max 100 and stamina going from 40 to 42, delta is 2, so the
                    // hand is set to 45, capped at max. A rise of 20 or more is left unboosted.
                    float delta = now - _last[i];
                    if (delta > 0f && delta < max * 0.2f)
                    {
                        h.SetGripStrength(Mathf.Min(max, now + (delta * maxBonus)));
                        now = h.gripStrength;
                    }
                }
                // Saved after the boost, so the added bonus isn't counted as a rise on the next
                // frame.
                _last[i] = now;
            }
        }

        private static bool HasPerk(ENT_Player p)
        {
            System.Collections.IEnumerable list = p.perks;
            if (list == null) return false;
            foreach (object o in list)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == "calrotro_infinite_finite") return true;
            }
            return false;
        }
    }
}
