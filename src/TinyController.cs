/*
 * Shrinks the player while they are alive and hold the brokenshoes_tiny perk, and puts the saved
 * sizes back when that ends. Apply records the standing height, crouch height, controller radius
 * and step offset. Shrink then sets each one to its saved value times the factor and resizes the
 * player through a reflected ChangeHeight call. Because scaling always starts from the saved
 * originals, repeated shrinks never compound. A different player object forces the originals to be
 * recorded again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace ObbeVio
{
    // Backs the "Pray to get small" binding. While you have the perk, you run around at a fraction of your size
    // (the body, crouch height and camera all shrink), and everything else about being tiny is done by the
    // binding's own buffs: slower speed and a weaker jump. The original values are put back the moment the
    // perk is gone.
    internal sealed class TinyController : MonoBehaviour
    {
        internal const string PerkId = "brokenshoes_tiny";

        private ENT_Player _player;
        private bool _applied;
        private float _origStanding, _origCrouch, _origRadius, _origStep;
        private float _checkTimer;

        private void Update()
        {
            ENT_Player p = null;
            try { p = ENT_Player.GetPlayer(); } catch { }
            bool active = p != null && !p.dead && HasPerk(p);

            if (!active)
            {
                // Restoring happens only if sizes were changed and a player was recorded. When the
                // player dies, the dead player object is the one restored.
                if (_applied && _player != null) Restore(_player);
                _applied = false;
                _player = null;
                return;
            }

            if (p != _player) { _player = p; _applied = false; }

            if (!_applied)
            {
                Apply(p);
                return;
            }

            // Re-assert while shrunk, in case something else changed the body.
            _checkTimer -= Time.unscaledDeltaTime;
            // The check runs once per unscaled second, so it keeps ticking when time is slowed. If
            // height or radius drifts more than 0.001 from the expected value, the player is
            // shrunk again. This also picks up a new Scale: with an original height of 2, going
            // from 0.5 to 0.3 changes the target from 1 to 0.6.
            if (_checkTimer <= 0f)
            {
                _checkTimer = 1f;
                float k = Factor();
                CharacterController cc = p.cCon;
                if (Mathf.Abs(p.standingHeight - _origStanding * k) > 0.001f ||
                    (cc != null && Mathf.Abs(cc.radius - _origRadius * k) > 0.001f))
                {
                    Shrink(p, k);
                }
            }
        }

        private static float Factor()
        {
            // Out-of-range settings are clamped, so 0.1 becomes 0.2 and 1.5 becomes 1, which is
            // normal size.
            return Mathf.Clamp(TinyConfig.Scale.Value, 0.2f, 1f);
        }

        private void Apply(ENT_Player p)
        {
            CharacterController cc = p.cCon;
            _origStanding = p.standingHeight;
            _origCrouch = p.crouchHeight;
            // Without a CharacterController, the radius and step are saved as 0 and Shrink leaves
            // the controller alone.
            _origRadius = cc != null ? cc.radius : 0f;
            _origStep = cc != null ? cc.stepOffset : 0f;

            Shrink(p, Factor());
            _applied = true;
            _checkTimer = 1f;
            AwfulBindingsPlugin.Log.LogInfo("Tiny active (" + (Factor() * 100f).ToString("0") + "% size)");
        }

        private void Shrink(ENT_Player p, float k)
        {
            p.standingHeight = _origStanding * k;
            p.crouchHeight = _origCrouch * k;
            CharacterController cc = p.cCon;
            if (cc != null)
            {
                cc.radius = _origRadius * k;
                cc.stepOffset = _origStep * k;
            }
            RefreshHeight(p);
        }

        private void Restore(ENT_Player p)
        {
            try
            {
                p.standingHeight = _origStanding;
                p.crouchHeight = _origCrouch;
                CharacterController cc = p.cCon;
                if (cc != null) { cc.radius = _origRadius; cc.stepOffset = _origStep; }
                RefreshHeight(p);
                AwfulBindingsPlugin.Log.LogInfo("Tiny removed");
            }
            catch { }
        }

        private static void RefreshHeight(ENT_Player p)
        {
            try
            {
                // The private crouching flag decides which new height to apply, so a crouched
                // player goes to crouch height. If ChangeHeight cannot be found, nothing is
                // resized right away. If it returns an IEnumerator, that is run as a coroutine on
                // the player.
                float h = Priv.Get<bool>(p, "crouching", false) ? p.crouchHeight : p.standingHeight;
                MethodInfo m = typeof(ENT_Player).GetMethod("ChangeHeight",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (m == null) return;
                IEnumerator routine = m.Invoke(p, new object[] { h }) as IEnumerator;
                if (routine != null) p.StartCoroutine(routine);
            }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Tiny could not resize the player: " + e.Message);
            }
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
