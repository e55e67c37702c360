using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // ------------------------------------------------------------------
    // Infinite Finite.
    //
    // While the perk is on you, a hand whose grip drops to EmptyAt (as a
    // share of its maximum) boosts the other hand's regrowth by RegenBonus.
    // The boost lasts until the spent hand climbs back to ResumeAt. Only
    // natural regrowth is boosted. A gain of a fifth of the maximum or more
    // in one frame is left alone.
    //
    // SetGripStrength and the grip values live on Player.Hand
    // (ENT_Player+Hand), not on the player itself.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
    internal static class InfiniteFinitePagePatch
    {
        // On unstable pages, Infinite Finite takes on the page's required
        // tags so that the page's tag filter lets it through.
        private static void Prefix(App_PerkPage __instance)
        {
            // Any failure here leaves the page to generate as it would without this prefix.
            try
            {
                if (InfiniteFiniteConfig.Enabled == null || !InfiniteFiniteConfig.Enabled.Value) return;
                // Tags are only borrowed when the perk is meant for the unstable pool, and only on
                // unstable pages (checked below).
                if (!InfiniteFinite.UsesUnstablePool) return;
                Perk perk = InfiniteFinite.Get();
                if (perk == null) return;
                // perkPageType is read by name through Traverse. Convert.ToInt32 turns the boxed
                // enum into an int that can be compared with the PerkPool values.
                int pageType = Convert.ToInt32(Traverse.Create(__instance).Field("perkPageType").GetValue());
                if (pageType != (int)Perk.PerkPool.Unstable) return;
                List<string> required = __instance.requiredPerkTags;
                if (required == null) return;
                // This runs on every GenerateCards call, so the perk picks up the required tags of
                // each unstable page it passes through.
                foreach (string tag in required) InfiniteFinite.AddTag(perk, tag);
            }
            catch
            {
                // offering it untagged is vanilla behaviour
            }
        }
    }

    // MonoBehaviour that applies the perk every frame while the local player
    // is alive and has it.
    internal sealed class InfiniteFiniteController : MonoBehaviour
    {
        private readonly bool[] _boost = new bool[2];   // boosted regrowth per hand
        private readonly float[] _last = new float[2];  // last known grip per hand
        private ENT_Player _player;
        private bool _active;

        private void LateUpdate()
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
            // On the first frame with this player, only the grips are recorded. Measuring a gain
            // needs a previous value from the same player.
            if (!_active || player != _player)
            {
                _active = true;
                _player = player;
                _boost[0] = _boost[1] = false;
                _last[0] = hands[0].gripStrength;
                _last[1] = hands[1].gripStrength;
                return;
            }
            if (Time.deltaTime <= 0f) return;

            float emptyNorm = Mathf.Clamp01(InfiniteFiniteConfig.EmptyAt.Value);
            float resumeNorm = Mathf.Clamp01(InfiniteFiniteConfig.ResumeAt.Value);
            for (int i = 0; i < 2; i++)
            {
                float max = hands[i].GetGripStrengthMax();
                if (max <= 0f) continue;
                float norm = hands[i].gripStrength / max;
                // a spent hand boosts the other hand's regrowth
                int other = 1 - i;
                // This is hysteresis. Between EmptyAt and ResumeAt the flag keeps its last state.
                // For example, with EmptyAt 0.05 and ResumeAt 0.9, a hand at 4% boosts the other
                // hand until it climbs back to 90%.
                if (norm <= emptyNorm) _boost[other] = true;       // spent: regrow faster
                else if (norm >= resumeNorm) _boost[other] = false; // topped up: vanilla again
            }

            float bonus = Mathf.Max(0f, InfiniteFiniteConfig.RegenBonus.Value);

            for (int i = 0; i < 2; i++)
            {
                ENT_Player.Hand hand = hands[i];
                float g = hand.gripStrength;
                float m = hand.GetGripStrengthMax();
                if (_boost[i] && bonus > 0f && m > 0f)
                {
                    // a small rise since the last frame is the game's own
                    // regrowth: add the bonus share of it on top
                    float gain = g - _last[i];
                    // Example: m = 100, bonus 0.5, last 40, now 42. The gain is 2, so grip is set
                    // to 43. A jump of 20 or more is not natural regrowth and is left as it is.
                    if (gain > 0f && gain < m * 0.2f)
                    {
                        hand.SetGripStrength(Mathf.Min(m, g + gain * bonus));
                        // Read back after the set so that the next frame measures its gain from
                        // the value the hand actually holds.
                        g = hand.gripStrength;
                    }
                }
                // _last is updated every frame, boosted or not. When a boost starts, its first
                // gain then covers only one frame.
                _last[i] = g;
            }
        }

        private static bool HasPerk(ENT_Player p)
        {
            IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == InfiniteFinite.PerkId) return true;
            }
            return false;
        }
    }
}
