/*
 * Makes the game harsher while the player holds the Masochist perk. The controller checks for the
 * perk every frame and keeps the static Active flag current, and each Harmony patch here reads
 * that flag before acting. While active, hits deal more damage and may add a short debuff,
 * hammerable pitons refuse to be hammered in, and unsecured pitons in use lose hold faster. Food
 * is weakened once per item, and a mass speed entry keyed "masochist" is set or cleared.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Tracks whether Masochist is held and, while it is, makes the mass rise
    /// faster.
    /// </summary>
    internal sealed class MasochistController : MonoBehaviour
    {
        /// <summary>
        /// Written only by Refresh, and false until the controller's first Update.
        /// </summary>
        internal static bool Active;

        void Update() { Refresh(); }

        /// <summary>
        /// Logs only when the state changes, but calls MassSpeed every frame. While on, it calls
        /// Set with 1 plus MassSpeedUp (floored at 0), for example 1.15. Otherwise it calls Clear
        /// for the "masochist" key.
        /// </summary>
        internal static bool Refresh()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }
            bool on = player != null && !player.dead && HasPerk(player);
            if (on != Active)
            {
                Active = on;
                AwfulBindingsPlugin.Log.LogInfo("Masochist " + (on ? "active" : "inactive"));
            }
            if (on)
                MassSpeed.Set("masochist", 1f + Mathf.Max(0f, MasochistConfig.MassSpeedUp.Value));
            else
                MassSpeed.Clear("masochist");
            return Active;
        }

        private static bool HasPerk(ENT_Player p)
        {
            System.Collections.IEnumerable list = p.perks;
            if (list == null) return false;
            foreach (object o in list)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == MasochistConfig.PerkId) return true;
            }
            return false;
        }
    }

    /// <summary>Damage multiplier, and the occasional debuff on every hit.</summary>
    [HarmonyPatch(typeof(ENT_Player), "Damage")]
    internal static class MasochistDamagePatch
    {
        private static readonly string[] DebuffNames =
            { "masochist_winded", "masochist_shaky", "masochist_heavy" };

        /// <summary>
        /// Scales the hit before the original Damage runs, so 10 becomes 20 at the default
        /// multiplier of 2. Zero or negative amounts are left alone, and a negative multiplier
        /// counts as 0.
        /// </summary>
        static void Prefix(Damageable.DamageInfo info)
        {
            if (!MasochistController.Active || info == null || info.amount <= 0f) return;
            info.amount *= Mathf.Max(0f, MasochistConfig.DamageMultiplier.Value);
        }

        /// <summary>
        /// Sees the already-scaled amount, so a hit reduced to 0 by a multiplier of 0 rolls no
        /// debuff. With a chance of 0.40, a Random.value below 0.40 (about 40% of hits) picks one
        /// of the three debuffs at random.
        /// </summary>
        static void Postfix(ENT_Player __instance, Damageable.DamageInfo info)
        {
            if (!MasochistController.Active || __instance == null || info == null || info.amount <= 0f) return;
            if (Random.value >= Mathf.Clamp01(MasochistConfig.DebuffChance.Value)) return;
            // A failed debuff is only logged as a warning, and the damage itself still stands.
            try
            {
                int i = Random.Range(0, DebuffNames.Length);
                string name = DebuffNames[i];
                BuffContainer active = __instance.curBuffs.GetBuffContainer(name);
                // A debuff of the same name that is already running gets its buffTime set to 1
                // instead of a second copy being added.
                if (active != null)
                {
                    active.buffTime = 1f;
                    return;
                }
                // Floored at 1 second. loseRate is 1 divided by seconds, so the default 10 gives
                // 0.1.
                float seconds = Mathf.Max(1f, MasochistConfig.DebuffSeconds.Value);
                // The index picks both the stat and the amount: 0 is speed at -0.30, 1 is stamina
                // at -0.30, and 2 is jump at -0.25.
                string buffId = i == 0 ? "addSpeed" : (i == 1 ? "addStamina" : "addJump");
                float amount = i == 0 ? -0.30f : (i == 1 ? -0.30f : -0.25f);
                BuffContainer buff = new BuffContainer
                {
                    id = name,
                    desc = "Masochist",
                    buffs = new List<BuffContainer.Buff>
                    {
                        new BuffContainer.Buff { id = buffId, amount = amount, maxAmount = amount }
                    },
                    loseOverTime = true,
                    unscaledTime = false,
                    loseRate = 1f / seconds,
                    loseRateEffectedByPerks = false
                };
                buff.Initialize();
                __instance.curBuffs.AddBuff(buff);
            }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Masochist debuff failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Pitons refuse to be hammered in while Masochist is held.
    /// </summary>
    [HarmonyPatch(typeof(CL_Handhold), "HammerIn")]
    internal static class MasochistHammerPatch
    {
        /// <summary>
        /// Returning false skips the original HammerIn. While active with blocking on, a handhold
        /// with canHammer set is never hammered in. One without canHammer still runs the original,
        /// as every handhold does when Masochist is inactive.
        /// </summary>
        static bool Prefix(CL_Handhold __instance)
        {
            if (!MasochistController.Active || !MasochistConfig.BlockPitonHammering.Value) return true;
            return __instance == null || !__instance.canHammer;
        }
    }

    /// <summary>
    /// Pitons in use that aren't secure lose hold faster while Masochist is
    /// held: an extra 0.115 * (factor - 1) of secureAmount per second.
    /// </summary>
    [HarmonyPatch(typeof(CL_Handhold), "FixedUpdate")]
    internal static class MasochistPitonDecayPatch
    {
        /// <summary>
        /// Looked up once. If the field isn't found, the extra decay never applies.
        /// </summary>
        private static readonly FieldInfo InUse =
            typeof(CL_Handhold).GetField("inUse", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Acts only on hammerable, unsecured handholds that are in use. Each physics step
        /// subtracts fixedDeltaTime times 0.115 times (factor - 1), which is 0.0092 for factor 5
        /// and a 0.02 s step. Factors of 1 or less add nothing.
        /// </summary>
        static void Postfix(CL_Handhold __instance)
        {
            if (!MasochistController.Active || __instance == null || !__instance.canHammer || __instance.secure) return;
            if (InUse == null || !(bool)InUse.GetValue(__instance)) return;
            float factor = Mathf.Max(0f, MasochistConfig.PitonFallFactor.Value - 1f);
            __instance.secureAmount -= Time.fixedDeltaTime * 0.115f * factor;
        }
    }

    /// <summary>
    /// Food gets weaker and does not give its buff while Masochist is held.
    /// Each food item is changed only once.
    /// </summary>
    [HarmonyPatch(typeof(Item), "InitializeInHand")]
    internal static class MasochistFoodPatch
    {
        /// <summary>
        /// Instance IDs of food objects already changed. The set is never cleared, so food
        /// initialized in hand again isn't weakened twice, which would otherwise go 40, then 20,
        /// then 10.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();

        /// <summary>
        /// Reads the item's handItem through Traverse and changes it only if it is a HandItem_Food.
        /// The change stays on the object after Masochist ends. Food initialized while Masochist is
        /// inactive isn't recorded, so it can still be changed later.
        /// </summary>
        static void Postfix(Item __instance)
        {
            if (!MasochistController.Active || __instance == null) return;
            try
            {
                HandItem_Food food = Traverse.Create(__instance).Field("handItem").GetValue() as HandItem_Food;
                if (food == null || !Done.Add(food.GetInstanceID())) return;
                if (MasochistConfig.FoodGivesNoBuff.Value) food.useBuff = false;
                // A negative factor counts as 0, leaving the food with no stamina gain.
                food.gripAmountAdded *= Mathf.Max(0f, MasochistConfig.FoodStaminaFactor.Value);
            }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Masochist food change failed: " + e.Message);
            }
        }
    }
}
