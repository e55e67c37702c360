using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Builds the "Hoarder's Delight" standard perk.
    ///   Hoarder's Delight [standard]: "For every item in your inventory, you gain +X% Climbing Speed."
    ///
    /// Uses the game's own "Buff from inventory" perk module: it counts the items in your inventory
    /// and scales a climbing-speed buff by that count.
    /// </summary>
    internal static class HoardersDelight
    {
        /// <summary>
        /// Every patch and lookup recognises the perk by this id string, not by object reference,
        /// so it must stay unique among all loaded perks.
        /// </summary>
        internal const string PerkId = "calrotro_hoarders_delight";

        private static Perk _perk;
        private static bool _visualsDone;
        private static bool _warned;

        // Offer and pool bookkeeping:
        internal static bool OfferedThisPage;          // set from App_PerkPage.GenerateCards, read by the offer patch
        internal static bool SuppressPool;             // keeps the perk out of the pool while set
        internal static int PagesGenerated;
        internal static int PagesOffered;              // pages that showed the perk
        internal static int ForcedOffers;              // cards where the offer patch picked the perk
        internal static int PerksGiven;
        internal static int PoolCalls;
        internal static int PoolAdded;
        internal static int PoolWaiting;

        /// <summary>
        /// Returns null until the perk is built, its card visuals are settled and its spawn
        /// settings exist. The pool patch calls this on every database request, so a failed step is
        /// simply retried later.
        /// </summary>
        internal static Perk Get()
        {
            if (_perk == null)
            {
                try
                {
                    _perk = Build();
                    _visualsDone = false; // the card/frame still needs copying
                }
                catch (Exception ex)
                {
                    AwfulBindingsPlugin.Log.LogError("Failed to build Hoarder's Delight: " + ex);
                    return null;
                }
            }

            if (!_visualsDone)
                _visualsDone = CopyVisualsFromVanillaStandardPerk(_perk);

            if (_visualsDone && SafeForPool(_perk))
                return _perk;

            // Logged once only, because the pool patch calls Get repeatedly while waiting.
            if (!_warned)
            {
                _warned = true;
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight: waiting for a vanilla standard perk to copy the card frame from.");
            }
            return null;
        }

        // ---------------------------------------------------------------- the "for each item" bonus
        // The game's PerkModule_BuffFromInventory counts the inventory items (itemTag "" matches every
        // item; includeHands/includePouches pick the slots) and scales the buff by that count.
        // Each perk stack changes the per-item bonus: PerItemBonus(stacks) uses Bonus1..Bonus4 for 1-4
        // stacks and then approaches a limit through StackDecay. GetStackEvaluationMultiplier is patched
        // to StackFactor so the stack count reaches the buff.

        // The PerkModule_BuffFromInventory's private buff copy (tooltip display only).
        private static readonly FieldInfo CurrentBuffField =
            typeof(PerkModule_BuffFromInventory).GetField("currentBuff",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>"0.##" style percent text for a 0-1 fraction.</summary>
        private static string Percent(float v)
        {
            return (v * 100f).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The 4 configured bonus values, clamped at 0 (negative config values mean "no extra").</summary>
        private static float[] Bonuses()
        {
            return new[]
            {
                Mathf.Max(0f, HoardersDelightConfig.Bonus1.Value),
                Mathf.Max(0f, HoardersDelightConfig.Bonus2.Value),
                Mathf.Max(0f, HoardersDelightConfig.Bonus3.Value),
                Mathf.Max(0f, HoardersDelightConfig.Bonus4.Value)
            };
        }

        /// <summary>
        /// Climbing-speed bonus (fraction, e.g. 0.015 = +1.5%) per item at <paramref name="stacks"/> perk stacks:
        ///
        ///   stacks 1..4 -> Bonus1..Bonus4
        ///   stacks >4   -> Bonus4 + (Bonus4 - Bonus3) * decay * (1 - decay^(stacks-4)) / (1 - decay)
        ///
        /// so every stack past the fourth adds a smaller share than the one before.
        /// </summary>
        internal static float PerItemBonus(int stacks)
        {
            // Zero or negative stacks give no bonus. Stacks 1 to 4 index the array directly, so
            // b[stacks - 1] is always in range.
            if (stacks <= 0) return 0f;
            var b = Bonuses();
            if (stacks <= 4) return b[stacks - 1];
            // beyond 4 stacks: geometrically shrinking shares of the Bonus3 -> Bonus4 step.
            float tailStep = Mathf.Max(0f, b[3] - b[2]);
            // Capping below 1 keeps (1 - decay) from reaching zero in the division. A decay of 0
            // leaves every stack past the fourth at Bonus4.
            float decay = Mathf.Clamp(HoardersDelightConfig.StackDecay.Value, 0f, 0.9999f);
            int k = stacks - 4;
            return b[3] + (decay <= 0f
                ? 0f
                : (tailStep * decay * (1f - Mathf.Pow(decay, k)) / (1f - decay)));
        }

        /// <summary>
        /// Stack multiplier for the climb buff: the per-item bonus at this stack count relative to one
        /// stack, never below 1.
        /// </summary>
        internal static float StackFactor(int stacks)
        {
            // Example: Bonus1 = 0.01 and a per-item bonus of 0.013 at 5 stacks give a factor of
            // 1.3. A first-stack bonus at or below 0.0001 gives 1, so nothing is divided by a
            // near-zero value.
            float first = PerItemBonus(1);
            if (first <= 0.0001f) return 1f;
            return Mathf.Max(1f, PerItemBonus(Mathf.Max(1, stacks)) / first);
        }

        /// <summary>Perk card / inventory tooltip text (shows the static rule, not the live item count).</summary>
        private static string DescriptionText()
        {
            var b = Bonuses();
            return "For every item in your inventory, you gain +" + Percent(b[0])
                 + "% Climbing Speed. Stacks without limit, with smaller gains each time.";
        }

        /// <summary>
        /// The game's "Buff from Inventory" module: a climbing-speed buff of the first stack's per-item
        /// bonus, which the module scales by the counted items in hands and pouches.
        /// </summary>
        private static PerkModule_BuffFromInventory MakeModule()
        {
            // Floored at 0.0001, so the buff amount is never zero or negative even when Bonus1 is
            // configured that way. Multiplied by StackFactor, this amount gives
            // PerItemBonus(stacks).
            float b0 = Mathf.Max(0.0001f, Bonuses()[0]);

            // One climbing-speed buff that is never lost over time.
            var buff = new BuffContainer
            {
                id = "calrotro_hoarders_delight_buff",
                desc = DescriptionText(),
                buffs = new List<BuffContainer.Buff>
                {
                    new BuffContainer.Buff { id = "addClimb", amount = b0, maxAmount = b0 }
                },
                loseOverTime = false,
                unscaledTime = false,
                loseRate = 0f,
                loseRateEffectedByPerks = false
            };
            buff.Initialize();

            // Optional cap on the counted items: a linear curve up to MaxItemsCounted; 0 = no cap.
            int curveMax = Mathf.Max(0, HoardersDelightConfig.MaxItemsCounted.Value);

            return new PerkModule_BuffFromInventory
            {
                itemTag = "",
                buff = buff,
                buffMultiplier = 1f,
                useCurve = curveMax > 0,
                curveMax = curveMax > 0 ? curveMax : 1,
                itemCurve = AnimationCurve.Linear(0f, 0f, 1f, curveMax > 0 ? curveMax : 1f),
                includeHands = HoardersDelightConfig.IncludeHands.Value,
                includePouches = HoardersDelightConfig.IncludePouches.Value,
                useCounterText = HoardersDelightConfig.ShowCounter.Value,
                counterPrepend = "x"
            };
        }

        /// <summary>"Currently: ..." line for the perk tooltip. Null when not in a run.</summary>
        internal static string CurrentBuffText()
        {
            ENT_Player player = null;
            // GetPlayer can throw outside a level; that case is treated like having no player.
            try { player = ENT_Player.GetPlayer(); } catch { /* not in a level */ }
            if (player == null) return null;
            Perk perk = player.GetPerk(PerkId);
            if (perk == null || perk.modules == null) return null;

            PerkModule_BuffFromInventory module = null;
            foreach (var m in perk.modules) { module = m as PerkModule_BuffFromInventory; if (module != null) break; }
            if (module == null) return null;

            // GetItemCount returns a float, so it is rounded for the item count shown.
            int items = Mathf.RoundToInt(module.GetItemCount());
            // At least one stack, so the text always uses at least the first stack's bonus.
            int stacks = Mathf.Max(1, perk.stackAmount);
            float perItem = PerItemBonus(stacks);
            // Example: 3 items at 0.015 give 0.045, shown as "+4.5%".
            float total = items * perItem;

            // Prefer the module's own buff values (current stack multiplier included) when alive.
            try
            {
                // The reflected field can be missing (null FieldInfo). The formula value is
                // replaced only when the live container exists and its maxAmount sum is above
                // zero.
                var bc = CurrentBuffField != null
                    ? CurrentBuffField.GetValue(module) as BuffContainer
                    : null;
                if (bc != null && bc.buffs != null)
                {
                    float sum = 0f;
                    foreach (var bf in bc.buffs) sum += bf.maxAmount;
                    if (sum > 0f) total = sum * bc.multiplier;
                }
            }
            catch { /* fall back to the formula above */ }

            // Example output: "Currently: +4.5% Climbing Speed (3 items, 2 stacks)". The stack
            // count is shown only above one.
            return "Currently: +" + Percent(total) + "% Climbing Speed ("
                 + (items <= 0 ? "no items" : items + (items == 1 ? " item" : " items"))
                 + (stacks > 1 ? ", " + stacks + " stacks" : "") + ")";
        }

        /// <summary>Builds the perk (RUNTIME Perk, never an asset) with the inventory-count buff.</summary>
        private static Perk Build()
        {
            var bonuses = Bonuses();
            string desc = DescriptionText();

            // Created at runtime, not loaded as an asset, so every field the game reads has to be
            // filled in below.
            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = PerkId;
            perk.id = PerkId;

            // ---- identity / card text ----
            perk.title = "Hoarder's Delight";
            perk.description = desc;
            perk.flavorText = "";

            // ---- spawn behaviour ----
            perk.perkType = Perk.PerkType.Standard;
            perk.spawnPool = Perk.PerkPool.Standard;
            perk.competitive = false;
            perk.removeOnCleanse = false;
            perk.cost = Mathf.Max(0, HoardersDelightConfig.Cost.Value);
            perk.spawnInEndless = true;

            // ---- stacking ----
            // Stacks practically without limit; StackFactor turns the stack count into the buff multiplier.
            perk.canStack = true;
            // The cap is high enough to act as no limit.
            perk.stackMax = 100000;
            // A flat curve of 1. Stack scaling comes from StackFactor through
            // HoardersDelightStackPatch.
            perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);

            // ---- built-in perk buff (Perk.useBuff == false) ----
            perk.useBuff = false;
            // An empty container rather than null, even though useBuff is false.
            perk.buff = new BuffContainer { id = "", desc = "", buffs = new List<BuffContainer.Buff>() };
            perk.useBaseBuff = false;
            perk.baseBuff = null;
            perk.buffMultiplier = 1f;

            // ---- progression ----
            perk.unlockProgressionID = "";
            perk.unlockXP = 0;

            // ---- visuals ----
            perk.icon = AwfulBindingsPlugin.LoadSprite("hoarders_icon.png");
            perk.perkCard = AwfulBindingsPlugin.LoadSprite("hoarders_card.png");

            // ---- empty lists for every public List field that is still null, so code reading the
            // perk never meets a null list.
            foreach (FieldInfo f in typeof(Perk).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!f.FieldType.IsGenericType) continue;
                if (f.FieldType.GetGenericTypeDefinition() != typeof(List<>)) continue;
                if (f.GetValue(perk) != null) continue;
                f.SetValue(perk, Activator.CreateInstance(f.FieldType));
            }

            // ---- tags ("standard": lets other mods treat it like a base-game standard perk) ----
            if (perk.tags == null) perk.tags = new List<string>();
            // The guard keeps "standard" in the list only once.
            if (!perk.tags.Contains("standard")) perk.tags.Add("standard");

            // ---- the "Buff from inventory" module: +X% climbing speed per item in the inventory ----
            perk.modules.Add(MakeModule());

            // ---- spawn settings, so the perk machines can weigh the perk ----
            MakeSpawnSettings(perk);

            // Keep the runtime perk alive across scene loads.
            perk.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(perk);

            AwfulBindingsPlugin.Log.LogInfo("Built perk '" + PerkId + "' (standard pool, climb bonus " + Percent(bonuses[0]) + "/" + Percent(bonuses[1]) + "/" + Percent(bonuses[2]) + "/" + Percent(bonuses[3]) + "% per item for 1-4 stacks, then diminishing without limit)");
            return perk;
        }

        /// <summary>
        /// Copies the vanilla standard perk's card visuals (iconMat/perkFrame/perkCard) onto our runtime
        /// perk where they are still empty. Returns true once done; false while no other perks are loaded yet.
        /// </summary>
        private static bool CopyVisualsFromVanillaStandardPerk(Perk perk)
        {
            Perk frameFromStandard = null; // preferred: another PerkType.Standard perk (any frame)
            Perk frameFromAny = null;      // fallback: any perk with a frame
            bool anyOtherPerk = false;

            // Every loaded Perk object.
            foreach (Perk other in Resources.FindObjectsOfTypeAll<Perk>())
            {
                if (other == null || other == perk || other.id == PerkId) continue;
                // Any other perk counts here, even one without a frame, because this only detects
                // whether the game's perks are loaded yet.
                anyOtherPerk = true;
                if (other.perkFrame == null) continue;
                // The first Standard perk with a frame wins outright. Otherwise the first framed
                // perk that is neither Mystery nor CurseTimedOnly is kept as the fallback.
                if (other.perkType == Perk.PerkType.Standard) { frameFromStandard = other; break; }
                if (frameFromAny == null && other.perkType != Perk.PerkType.Mystery && other.perkType != Perk.PerkType.CurseTimedOnly)
                    frameFromAny = other;
            }

            if (!anyOtherPerk)
                return false; // perks not loaded yet -> retry later

            Perk donor = frameFromStandard ?? frameFromAny;
            if (donor == null)
            {
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight: no vanilla perk with a card frame found; the card will have no frame.");
                // Returns true even without a donor, so Get stops retrying and the perk enters the
                // pool without a frame.
                return true;
            }

            string[] visualFields = new[] { "iconMat", "perkFrame", "perkCard" };
            foreach (string fieldName in visualFields)
            {
                FieldInfo f = typeof(Perk).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
                if (f == null) continue;
                // Only empty fields are filled. perkCard already holds the loaded sprite, so it is
                // taken from the donor only if it is still null.
                if (f.GetValue(perk) != null) continue;
                f.SetValue(perk, f.GetValue(donor));
            }

            AwfulBindingsPlugin.Log.LogInfo("Hoarder's Delight: card frame copied from '" + donor.id + "'");
            return true;
        }

        /// <summary>
        /// Gives the perk a plain, non-negative spawn weight for the perk machines
        /// (spawnSettings.spawnChance, chanceMultiplier 1) and logs the resulting effective weight.
        /// </summary>
        private static void MakeSpawnSettings(Perk perk)
        {
            FieldInfo settingsField = typeof(Perk).GetField("spawnSettings", BindingFlags.Instance | BindingFlags.Public);
            if (settingsField == null)
            {
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight: Perk.spawnSettings not found.");
                return;
            }
            object settings = settingsField.GetValue(perk);
            if (settings == null)
            {
                // The true argument lets a non-public constructor be used.
                settings = Activator.CreateInstance(settingsField.FieldType, true);
                settingsField.SetValue(perk, settings);
            }

            // A negative configured weight becomes 0.
            SetFloat(settings, "spawnChance", Mathf.Max(0f, HoardersDelightConfig.SpawnWeight.Value));
            SetFloat(settings, "chanceMultiplier", 1f);

            try
            {
                MethodInfo m = settingsField.FieldType.GetMethod("GetEffectiveSpawnChance",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // If the method is missing, m is null and the call ends in the catch below, so
                // only a warning is logged.
                object w = m.Invoke(settings, null);
                AwfulBindingsPlugin.Log.LogInfo("Hoarder's Delight: perk machine spawn weight = " + w);
            }
            catch (Exception ex)
            {
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight: spawn weight check failed: " + ex.Message);
            }
        }

        private static void SetFloat(object target, string name, float value)
        {
            FieldInfo f = target.GetType().GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // A field that is missing or not a float is skipped without any message.
            if (f != null && f.FieldType == typeof(float)) f.SetValue(target, value);
        }

        /// <summary>True once the runtime Perk has everything the perk machines will read from it.</summary>
        private static bool SafeForPool(Perk perk)
        {
            FieldInfo settingsField = typeof(Perk).GetField("spawnSettings", BindingFlags.Instance | BindingFlags.Public);
            // Only the presence of spawnSettings is checked; the visuals are checked separately by
            // Get.
            return perk != null && settingsField != null && settingsField.GetValue(perk) != null;
        }

        /// <summary>
        /// Makes sure Hoarder's Delight still carries a usable inventory module and a stack curve;
        /// rebuilds the module when it is missing or broken.
        /// </summary>
        internal static void EnsureModule(Perk perk)
        {
            // This is called for every perk's Initialize, so other perks return here untouched.
            if (perk == null || perk.id != PerkId) return;
            if (perk.modules == null) perk.modules = new List<PerkModule>();

            bool intact = false;
            foreach (PerkModule m in perk.modules)
            {
                var module = m as PerkModule_BuffFromInventory;
                // A module counts as usable only with a non-empty buff list and an item curve.
                if (module != null && module.buff != null && module.buff.buffs != null
                    && module.buff.buffs.Count > 0 && module.itemCurve != null)
                {
                    intact = true;
                    break;
                }
            }

            if (!intact)
            {
                // All inventory modules are removed before the new one is added, so the perk never
                // holds two of them.
                perk.modules.RemoveAll(m => m is PerkModule_BuffFromInventory);
                perk.modules.Add(MakeModule());
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight: the perk had lost its module; rebuilt it.");
            }

            if (perk.multiplierCurve == null || perk.multiplierCurve.length == 0)
                perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);
        }

        /// <summary>Short reason text for the page log when the perk was not offered.</summary>
        internal static string WhyNotAvailable()
        {
            // The checks run in the order Get depends on. SuppressPool and the spawn settings are
            // not reported here.
            if (HoardersDelightConfig.Enabled == null || !HoardersDelightConfig.Enabled.Value)
                return "disabled in the config";
            if (_perk == null)
                return "not built yet";
            if (!_visualsDone)
                return "waiting for the vanilla perks to load (card frame)";
            return "available";
        }

        internal static bool IsBuilt
        {
            get { return _perk != null; }
        }
    }

    /// <summary>
    /// Adds Hoarder's Delight to the perk asset database returned by
    /// CL_AssetManager.GetFullCombinedAssetDatabase, the pool the perk machines roll from.
    /// </summary>
    [HarmonyPatch(typeof(CL_AssetManager), "GetFullCombinedAssetDatabase")]
    internal static class HoardersDelightPoolPatch
    {
        private static void Postfix(ref WKAssetDatabase __result)
        {
            if (HoardersDelightConfig.Enabled == null || !HoardersDelightConfig.Enabled.Value) return;
            if (__result == null || __result.perkAssets == null) return;

            // The perk is built and its visuals retried on every database request, even while
            // SuppressPool is set.
            HoardersDelight.PoolCalls++;
            Perk perk = HoardersDelight.Get();
            if (perk == null)
            {
                HoardersDelight.PoolWaiting++;
                return;
            }
            if (HoardersDelight.SuppressPool) return;
            // This keeps the perk in the list at most once, even if the same list comes back
            // repeatedly.
            if (__result.perkAssets.Contains(perk)) return;

            __result.perkAssets.Insert(0, perk);
            // Only the first insertion is logged.
            if (++HoardersDelight.PoolAdded == 1)
                AwfulBindingsPlugin.Log.LogInfo("Hoarder's Delight: added to the perk pool (it can now show up in perk machines).");
        }
    }

    /// <summary>
    /// Resets the per-page offer flag before a perk page generates its cards, and afterwards logs
    /// whether Hoarder's Delight is among the finished cards (and why not, if it is missing).
    /// </summary>
    [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
    internal static class HoardersDelightPagePatch
    {
        private static void Prefix()
        {
            // Reset once per page so the offer patch can force the perk onto at most one card of
            // this page.
            HoardersDelight.OfferedThisPage = false;
        }

        private static void Postfix(App_PerkPage __instance)
        {
            try
            {
                HoardersDelight.PagesGenerated++;

                // The cards are read by reflection. If the field is missing, the page simply logs
                // zero cards.
                var cardsField = typeof(App_PerkPage).GetField("cards",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                List<string> seen = new List<string>();
                bool offered = false;
                var cards = cardsField != null
                    ? cardsField.GetValue(__instance) as System.Collections.IEnumerable
                    : null;
                if (cards != null)
                {
                    foreach (var o in cards)
                    {
                        App_PerkPage_Card card = o as App_PerkPage_Card;
                        if (card == null || card.perk == null) continue;
                        seen.Add(card.perk.id);
                        if (card.perk.id == HoardersDelight.PerkId) offered = true;
                    }
                }

                if (offered)
                    HoardersDelight.PagesOffered++;

                string why = "";
                if (!offered)
                {
                    ENT_Player player = ENT_Player.GetPlayer();
                    if (player != null && player.HasPerk(HoardersDelight.PerkId))
                        why = " (you already have it)";
                    else
                        why = " (perk " + HoardersDelight.WhyNotAvailable() + ")";
                }
                AwfulBindingsPlugin.Log.LogInfo("Perk machine page: " + seen.Count + " card(s); Hoarder's Delight "
                    + (offered ? "is offered" : "is NOT offered" + why));
            }
            catch (Exception ex)
            {
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight page check failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Prefix on App_PerkPage.GetRandomPerk: when the candidate list (the first argument) contains
    /// Hoarder's Delight and no card of this page has offered it yet, returns it as this card's perk.
    /// </summary>
    [HarmonyPatch(typeof(App_PerkPage), "GetRandomPerk")]
    internal static class HoardersDelightOfferPatch
    {
        private static bool Prefix(object[] __args, ref Perk __result)
        {
            try
            {
                if (HoardersDelightConfig.Enabled == null || !HoardersDelightConfig.Enabled.Value) return true;
                if (HoardersDelightConfig.AlwaysOffer == null || !HoardersDelightConfig.AlwaysOffer.Value) return true;
                // Once a card on this page has taken the perk, later cards roll normally.
                if (HoardersDelight.OfferedThisPage) return true; // one of the cards is already the offer

                // Only an IList first argument is searched; anything else falls through to the
                // original GetRandomPerk.
                System.Collections.IList list = __args != null && __args.Length > 0 ? __args[0] as System.Collections.IList : null;
                if (list == null) return true;

                foreach (var o in list)
                {
                    Perk p = o as Perk;
                    if (p == null || p.id != HoardersDelight.PerkId) continue;

                    HoardersDelight.OfferedThisPage = true;
                    HoardersDelight.ForcedOffers++;
                    __result = p; // the machine card shows this perk; the player picks it normally
                    // Returning false skips the original GetRandomPerk, so __result is used as
                    // this card's perk.
                    return false;
                }
            }
            catch (Exception ex)
            {
                AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight offer patch failed: " + ex.Message);
            }
            return true;
        }
    }

    /// <summary>
    /// Appends the CURRENT climbing bonus to the perk's description whenever a run is active:
    ///   "Currently: +1% Climbing Speed (2 items)".
    /// Outside a run the description keeps just the card text rule (DescriptionText).
    /// </summary>
    [HarmonyPatch(typeof(Perk), "GetDescription")]
    internal static class HoardersDelightDescriptionPatch
    {
        private static void Postfix(Perk __instance, ref string __result, bool includeColorTags)
        {
            try
            {
                if (__instance == null || __instance.id != HoardersDelight.PerkId) return;
                if (HoardersDelightConfig.ShowCurrentBuff == null || !HoardersDelightConfig.ShowCurrentBuff.Value) return;
                string current = HoardersDelight.CurrentBuffText();
                if (string.IsNullOrEmpty(current)) return;
                // Colour tags are added only when the caller asked for them, so plain-text callers
                // get no markup.
                __result = __result + "\n" + (includeColorTags ? "<color=#9EE07A>" + current + "</color>" : current);
            }
            catch { /* cosmetic only */ }
        }
    }

    /// <summary>
    /// Replaces the stacking multiplier of Hoarder's Delight (Perk.GetStackEvaluationMultiplier)
    /// with HoardersDelight.StackFactor.
    /// </summary>
    [HarmonyPatch(typeof(Perk), "GetStackEvaluationMultiplier")]
    internal static class HoardersDelightStackPatch
    {
        private static bool Prefix(Perk __instance, ref float __result)
        {
            // Other perks keep the game's own stack multiplier.
            if (__instance == null || __instance.id != HoardersDelight.PerkId) return true; // some other perk
            __result = HoardersDelight.StackFactor(__instance.stackAmount);
            return false;
        }
    }

    /// <summary>
    /// Before Perk.Initialize, makes sure Hoarder's Delight still has its inventory-count module.
    /// The Postfix logs when the perk actually lands on the player.
    /// </summary>
    [HarmonyPatch(typeof(Perk), "Initialize")]
    internal static class HoardersDelightInitPatch
    {
        private static void Prefix(Perk __instance)
        {
            // Runs for every perk; EnsureModule itself ignores perks with other ids.
            try { HoardersDelight.EnsureModule(__instance); }
            catch (Exception ex) { AwfulBindingsPlugin.Log.LogWarning("Hoarder's Delight module check failed: " + ex.Message); }
        }

        private static void Postfix(Perk __instance)
        {
            if (__instance != null && __instance.id == HoardersDelight.PerkId)
            {
                HoardersDelight.PerksGiven++;
                AwfulBindingsPlugin.Log.LogInfo("Hoarder's Delight is now on the player (climbing bonus follows the items in your inventory).");
            }
        }
    }
}
