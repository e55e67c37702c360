/*
 * Runs a timed random-debuff cycle on the local player while they hold the taldavan_chaos perk,
 * all driven from Update. Each frame Update checks the player and advances three separate
 * countdowns: the roll cycle, the timed encumbrance and the disabled perk. When the cycle reaches
 * zero, Roll filters the Debuff values by config and current state and passes one to Apply. Stat
 * and mass debuffs share one slot that is cleared before every roll, while encumbrance and perk
 * removal run on their own timers and can overlap it. Reset undoes everything and clears all
 * fields when the perk, the player or the component goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// THE CHAOS TRINKET's brain. Every random interval one random debuff is picked. Stat debuffs go out
    /// as Buffs (removed and re-added each time); mass/inventory/perk debuffs have no buff-stat effect
    /// and are handled directly. Everything is reverted when the trinket is unequipped or the wearer dies.
    /// </summary>
    internal sealed class ChaosController : MonoBehaviour
    {
        /// <summary>
        /// Value names double as the tokens matched, case-insensitively, in the DisabledDebuffs
        /// config list, so renaming a value changes which config entry turns it off.
        /// </summary>
        private enum Debuff
        {
            Climb,
            Move,
            MassSpeed,
            Jump,
            LoseItem,
            StaminaDrain,
            Stamina,
            Encumbrance,
            DisablePerk
        }

        /// <summary>
        /// Static so other code can see whether the cycle is running; set when a player with the
        /// perk is picked up and cleared only by Reset.
        /// </summary>
        internal static bool Active;

        private const string StatBuffId = "chaos_stat";
        private const string CapacityBuffId = "chaos_capacity";
        private const string MassSource = "chaos";

        private ENT_Player _player;
        private float _cycleLeft;
        /// <summary>
        /// Which debuff occupies the shared stat/mass slot; null when none is up.
        /// </summary>
        private Debuff? _statDebuff;
        /// <summary>
        /// Previous pick, kept so Roll can avoid repeating it back to back.
        /// </summary>
        private Debuff? _last;

        /// <summary>
        /// Seconds left on the encumbrance debuff; above zero means it is running and makes
        /// Encumbrance ineligible.
        /// </summary>
        private float _capacityLeft;

        /// <summary>
        /// Perk taken off by DisablePerk, with its id and stack count, so RestorePerk can give the
        /// same thing back; non-null blocks a second removal.
        /// </summary>
        private Perk _disabledPerk;
        private string _disabledId;
        private int _disabledStacks;
        private float _perkLeft;

        private void Update()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }

            // Losing the player, death or removal of the perk all lead to a full Reset that tries
            // to return a disabled perk.
            if (player == null || player.dead || !HasPerk(player))
            {
                // Guarded so Reset runs once on the transition rather than every frame while
                // nothing is active.
                if (_player != null || Active) Reset(_player, restorePerk: true);
                return;
            }

            // A new player object gets a fresh cycle; the old one is reset without trying to
            // return a perk to it.
            if (player != _player)
            {
                if (_player != null) Reset(_player, restorePerk: false);
                _player = player;
                _cycleLeft = NextInterval();
                Active = true;
                AwfulBindingsPlugin.Log.LogInfo("Chaos active, first debuff in " + _cycleLeft.ToString("0") + "s");
            }

            CL_GameManager gm = CL_GameManager.gMan;
            // Zero delta time or a paused game freezes all three countdowns.
            if (Time.deltaTime <= 0f || (gm != null && gm.isPaused)) return;
            float dt = Time.deltaTime;

            // The timers run independently, so an encumbrance or perk removal can end in the same
            // frame a new debuff is rolled.
            if (_capacityLeft > 0f)
            {
                _capacityLeft -= dt;
                if (_capacityLeft <= 0f) EndCapacity(player);
            }

            if (_disabledPerk != null)
            {
                _perkLeft -= dt;
                if (_perkLeft <= 0f) RestorePerk(player);
            }

            _cycleLeft -= dt;
            // At most one roll per frame; overshoot is dropped because the cycle is set to a new
            // interval rather than added to.
            if (_cycleLeft <= 0f)
            {
                _cycleLeft = NextInterval();
                Roll(player);
            }
        }

        /// <summary>
        /// Reset also runs when the component is disabled or destroyed, trying to return any
        /// disabled perk.
        /// </summary>
        private void OnDisable()
        {
            Reset(_player, restorePerk: true);
        }

        private static float NextInterval()
        {
            // Bounds are sanitised: min is at least 1 s and max never below min, e.g. Min 0.5 and
            // Max 0 give 1 and 1, so a roll every second.
            float min = Mathf.Max(1f, ChaosConfig.MinSeconds.Value);
            float max = Mathf.Max(min, ChaosConfig.MaxSeconds.Value);
            return UnityEngine.Random.Range(min, max);
        }

        private void Roll(ENT_Player player)
        {
            List<Debuff> eligible = new List<Debuff>();
            // every enum value, computed, not a hardcoded count
            foreach (Debuff d in Enum.GetValues(typeof(Debuff)))
            {
                if (IsEnabled(d) && IsEligible(player, d)) eligible.Add(d);
            }
            // The last pick is dropped only when something else remains, so a lone eligible debuff
            // may repeat.
            if (_last.HasValue && eligible.Count > 1) eligible.Remove(_last.Value);
            // With nothing eligible the roll is skipped without clearing, so a running stat debuff
            // stays until a later roll.
            if (eligible.Count == 0) return;

            Debuff pick = eligible[UnityEngine.Random.Range(0, eligible.Count)];
            _last = pick;

            // Clearing before Apply keeps at most one stat or mass debuff up, even when the new
            // pick is an item, encumbrance or perk debuff; if Apply throws, the slot stays empty.
            ClearStatDebuff(player);
            try
            {
                Apply(player, pick);
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Chaos debuff " + pick + " failed: " + e);
            }
        }

        private static bool IsEnabled(Debuff d)
        {
            string list = ChaosConfig.DisabledDebuffs.Value;
            if (string.IsNullOrEmpty(list)) return true;
            // Tokens are trimmed and compared case-insensitively to the enum name, e.g. "move,
            // jump" turns off Move and Jump.
            foreach (string part in list.Split(','))
            {
                if (string.Equals(part.Trim(), d.ToString(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        private bool IsEligible(ENT_Player player, Debuff d)
        {
            switch (d)
            {
                // Mass speed-up is offered only while the death floor is running.
                case Debuff.MassSpeed: return MassActive();
                case Debuff.LoseItem: return PickItemToTake(player) != null;                  // never if there is nothing to take
                case Debuff.Encumbrance: return _capacityLeft <= 0f;                          // already encumbered - it would stack
                // Only one perk can be off at a time, and some perk must pass the filters in
                // PickPerkToDisable.
                case Debuff.DisablePerk: return _disabledPerk == null && PickPerkToDisable(player) != null;
                default: return true;
            }
        }

        private void Apply(ENT_Player player, Debuff d)
        {
            switch (d)
            {
                case Debuff.Climb:
                    // Penalties are clamped to 0..1 and negated, e.g. ClimbPenalty 0.3 gives
                    // addClimb -0.3 and 1.5 gives -1.
                    SetStat(player, d, "addClimb", -Frac(ChaosConfig.ClimbPenalty.Value));
                    break;
                case Debuff.Move:
                    SetStat(player, d, "addSpeed", -Frac(ChaosConfig.MovePenalty.Value));
                    break;
                case Debuff.Jump:
                    SetStat(player, d, "addJump", -Frac(ChaosConfig.JumpPenalty.Value));
                    break;
                case Debuff.Stamina:
                    SetStat(player, d, "addStamina", -Frac(ChaosConfig.StaminaPenalty.Value));
                    break;
                case Debuff.StaminaDrain:
                {
                    float inc = Mathf.Max(0f, ChaosConfig.StaminaDrainIncrease.Value);
                    // Turns an increase into a negative grip-strength amount: 0.5 gives 1/1.5 - 1
                    // = -0.333, 1 gives -0.5, and 0 or a negative value gives 0.
                    float amount = (1f / (1f + inc)) - 1f;
                    SetStat(player, d, "addGripStrength", amount);
                    break;
                }
                case Debuff.MassSpeed:
                    _statDebuff = d;
                    // Negative config values are floored so the factor is at least 1, e.g. 0.25
                    // gives 1.25; the log line shows the raw config value.
                    MassSpeed.Set(MassSource, 1f + Mathf.Max(0f, ChaosConfig.MassSpeedUp.Value));
                    Log(d, "Mass +" + (ChaosConfig.MassSpeedUp.Value * 100f).ToString("0") + "%");
                    break;
                case Debuff.LoseItem:
                    TakeItem(player);
                    break;
                case Debuff.Encumbrance:
                    StartCapacity(player);
                    break;
                case Debuff.DisablePerk:
                    DisablePerk(player);
                    break;
            }
        }

        private static float Frac(float v)
        {
            return Mathf.Clamp01(v);
        }

        private static void Log(Debuff d, string detail)
        {
            AwfulBindingsPlugin.Log.LogInfo("Chaos: " + d + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
        }

        private void SetStat(ENT_Player player, Debuff d, string buffId, float amount)
        {
            // The container with the same id is removed first, so only one chaos stat buff sits on
            // the player.
            player.curBuffs.RemoveBuffContainer(StatBuffId);
            // Fixed amount with no decay (loseOverTime off, loseRate 0), so it lasts until
            // ClearStatDebuff or the next SetStat removes it.
            BuffContainer bc = new BuffContainer
            {
                id = StatBuffId,
                desc = "Chaos",
                buffs = new List<BuffContainer.Buff> { new BuffContainer.Buff { id = buffId, amount = amount, maxAmount = amount } },
                loseOverTime = false,
                unscaledTime = false,
                loseRate = 0f,
                loseRateEffectedByPerks = false
            };
            bc.Initialize();
            player.curBuffs.AddBuff(bc);
            _statDebuff = d;
            Log(d, buffId + " " + amount.ToString("0.###"));
        }

        private void ClearStatDebuff(ENT_Player player)
        {
            try
            {
                if (player != null && player.curBuffs.HasBuffContainer(StatBuffId)) player.curBuffs.RemoveBuffContainer(StatBuffId);
            }
            catch (Exception e) { AwfulBindingsPlugin.Log.LogWarning("Chaos: clearing stat debuff failed: " + e.Message); }
            // Outside the try, so the mass factor is cleared even if the buff removal throws.
            MassSpeed.Clear(MassSource);
            _statDebuff = null;
        }

        // -------------------------------------------------------------------------------- mass

        private static bool MassActive()
        {
            try
            {
                // True only when the death floor exists, its object is active in the hierarchy and
                // its private active flag reads true; any exception counts as inactive.
                DEN_DeathFloor f = DEN_DeathFloor.instance;
                return f != null && f.gameObject.activeInHierarchy
                    && Priv.Get<bool>(f, "active", true);
            }
            catch { return false; }
        }

        // -------------------------------------------------------------------------------- encumbrance

        private static Inventory GetInventory()
        {
            try { return Inventory.instance; } catch { return null; }
        }

        private static void Recalc()
        {
            try { Inventory inv = GetInventory(); if (inv != null) inv.CalculateEncumberance(true); } catch { }
        }

        /// <summary>An item is protected when its prefab name contains one of the listed names. An empty
        /// list means no item is ever protected.</summary>
        private static bool IsProtected(Item item)
        {
            // A null prefab name is treated as empty, so no token can match it.
            string id = item.prefabName ?? "";
            string list = ChaosConfig.ProtectedItemNames.Value;
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string part in list.Split(','))
            {
                string needle = part.Trim();
                // Case-insensitive substring match with blank tokens skipped, e.g. token "key"
                // protects "Item_KeyCard".
                if (needle.Length > 0 && id.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static Item PickItemToTake(ENT_Player player)
        {
            try
            {
                Inventory inv = GetInventory();
                if (inv == null) return null;
                List<Item> all = inv.GetItems(true, true, true);
                if (all == null) return null;
                List<Item> candidates = new List<Item>();
                foreach (Item it in all)
                {
                    if (it == null || it.hasBeenDestroyed) continue;
                    if (IsProtected(it)) continue;
                    // Duplicates from the inventory query are collapsed so each item has equal
                    // odds.
                    if (!candidates.Contains(it)) candidates.Add(it);
                }
                // A null here also makes LoseItem ineligible in IsEligible.
                return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Chaos: item lookup failed: " + e.Message);
                return null;
            }
        }

        private void TakeItem(ENT_Player player)
        {
            // Picks again, so the item taken may differ from the one that made LoseItem eligible;
            // null means nothing is taken.
            Item pick = PickItemToTake(player);
            if (pick == null) return;
            // The name is read before Destroy so the log can still show it.
            string id = pick.prefabName;
            pick.Destroy(true);
            Recalc();
            Log(Debuff.LoseItem, "took " + id);
        }

        private void StartCapacity(ENT_Player player)
        {
            // Falls back to 4 unencumbered slots when the inventory can't be read.
            int cap = 4;
            try { Inventory inv = GetInventory(); if (inv != null) cap = inv.unencumberedItems; } catch { }
            // Loss is capped one below the slot count, e.g. CapacityLoss 5 with 4 slots takes 3,
            // and with 1 slot takes 0.
            float amount = Mathf.Min(Mathf.Max(0, ChaosConfig.CapacityLoss.Value), Mathf.Max(0, cap - 1));

            player.curBuffs.RemoveBuffContainer(CapacityBuffId);
            BuffContainer bc = new BuffContainer
            {
                id = CapacityBuffId,
                desc = "Chaos",
                buffs = new List<BuffContainer.Buff> { new BuffContainer.Buff { id = "addCapacity", amount = -amount, maxAmount = -amount } },
                loseOverTime = false,
                unscaledTime = false,
                loseRate = 0f,
                loseRateEffectedByPerks = false
            };
            bc.Initialize();
            player.curBuffs.AddBuff(bc);
            // Duration is at least 1 s; Update counts it down and calls EndCapacity at zero.
            _capacityLeft = Mathf.Max(1f, ChaosConfig.TimedSeconds.Value);
            Recalc();
            Log(Debuff.Encumbrance, "-" + amount.ToString("0") + " items for " + _capacityLeft.ToString("0") + "s");
        }

        private void EndCapacity(ENT_Player player)
        {
            // Zeroed first so Update stops counting down even if the removal below throws.
            _capacityLeft = 0f;
            try
            {
                if (player != null && player.curBuffs.HasBuffContainer(CapacityBuffId)) player.curBuffs.RemoveBuffContainer(CapacityBuffId);
                Recalc();
            }
            catch (Exception e) { AwfulBindingsPlugin.Log.LogWarning("Chaos: ending capacity debuff failed: " + e.Message); }
            AwfulBindingsPlugin.Log.LogInfo("Chaos: encumbrance debuff over");
        }

        // -------------------------------------------------------------------------------- perk

        private static Perk PickPerkToDisable(ENT_Player player)
        {
            System.Collections.IEnumerable perks = player.perks;
            if (perks == null) return null;

            // tokens: exact perk ids
            string protectedList = ChaosConfig.NeverDisablePerks.Value ?? "";

            List<Perk> candidates = new List<Perk>();
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk == null) continue;
                if (perk.id == "taldavan_chaos") continue;                                 // never the trinket off its own wearer
                // Difficulty and FridayTheThirteenth perks are never chosen.
                if (perk.perkType == Perk.PerkType.Difficulty) continue;
                if (perk.perkType == Perk.PerkType.FridayTheThirteenth) continue;
                bool isProtected = false;
                // The null fallback above makes an unset list protect nothing; matches are whole
                // ids, case-insensitive, unlike the substring match for items.
                foreach (string part in protectedList.Split(','))
                {
                    string token = part.Trim();
                    if (token.Length > 0 && string.Equals(token, perk.id, StringComparison.OrdinalIgnoreCase))
                    {
                        isProtected = true;
                        break;
                    }
                }
                if (isProtected) continue;
                candidates.Add(perk);
            }
            return candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
        }

        private void DisablePerk(ENT_Player player)
        {
            Perk pick = PickPerkToDisable(player);
            if (pick == null) return;
            _disabledPerk = pick;
            _disabledId = pick.id;
            // Stored with a floor of 1, so RestorePerk adds at least one stack.
            _disabledStacks = Mathf.Max(1, pick.stackAmount);
            // Timed like encumbrance: at least 1 s, counted down in Update.
            _perkLeft = Mathf.Max(1f, ChaosConfig.TimedSeconds.Value);
            // removeAllStacks = true, so every stack goes and comes back together.
            player.RemovePerk(pick, true);
            Log(Debuff.DisablePerk, pick.id + " x" + _disabledStacks + " off for " + _perkLeft.ToString("0") + "s");
        }

        private void RestorePerk(ENT_Player player)
        {
            Perk perk = _disabledPerk;
            string id = _disabledId;
            int stacks = _disabledStacks;
            // State is cleared before anything can fail, so a throwing AddPerk is logged once
            // instead of retried every frame.
            _disabledPerk = null;
            _disabledId = null;
            _disabledStacks = 0;
            _perkLeft = 0f;

            // A dead or missing player gets nothing back, and the record is already gone.
            if (perk == null || player == null || player.dead) return;
            try
            {
                // Skipped when the player already has the id again, so stacks are not added twice.
                if (!player.HasPerk(id))
                {
                    player.AddPerk(perk, stacks, false);
                }
                AwfulBindingsPlugin.Log.LogInfo("Chaos: perk " + id + " is back");
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Chaos: could not give " + id + " back: " + e);
            }
        }

        private void Reset(ENT_Player player, bool restorePerk)
        {
            // With no player only the fields and mass factor are cleared; no buff container is
            // touched.
            if (player != null)
            {
                // Each undo step is caught on its own so one failure doesn't stop the rest.
                try { ClearStatDebuff(player); } catch { }
                if (_capacityLeft > 0f) { try { EndCapacity(player); } catch { } }
                if (restorePerk && _disabledPerk != null) RestorePerk(player);
            }

            // Repeated outside the player check so the mass factor is dropped even without a
            // player.
            MassSpeed.Clear(MassSource);
            _statDebuff = null;
            _capacityLeft = 0f;
            _disabledPerk = null;
            _disabledId = null;
            _disabledStacks = 0;
            _perkLeft = 0f;
            // Clearing the last pick lets the next activation roll any debuff.
            _last = null;
            _player = null;
            Active = false;
        }

        /// <summary>
        /// Linear scan of the player's perks for the taldavan_chaos id; a null perk list counts as
        /// not having it.
        /// </summary>
        private static bool HasPerk(ENT_Player p)
        {
            System.Collections.IEnumerable perks = p.perks;
            if (perks == null) return false;
            foreach (object o in perks)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == "taldavan_chaos") return true;
            }
            return false;
        }
    }
}
