/*
 * Creates the "Infinite Finite" perk at runtime and puts it into the perk machines' pool.
 * InfiniteFiniteConfig.Init binds the settings and must run before anything reads them.
 * InfiniteFinite.Get builds the perk once from those settings, then keeps returning null until a
 * loaded game perk has given it a card frame and its spawnSettings exist. The Harmony postfix
 * calls Get each time the combined asset database is fetched and inserts the finished perk at the
 * front of its perk list, once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    internal static class InfiniteFiniteConfig
    {
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<string> Pool;
        internal static BepInEx.Configuration.ConfigEntry<string> SlotTags;
        internal static BepInEx.Configuration.ConfigEntry<float> SpawnWeight;
        internal static BepInEx.Configuration.ConfigEntry<int> Cost;
        internal static BepInEx.Configuration.ConfigEntry<float> RegenBonus;
        internal static BepInEx.Configuration.ConfigEntry<float> EmptyAt;
        internal static BepInEx.Configuration.ConfigEntry<float> ResumeAt;

        /// <summary>
        /// Each entry is a "InfiniteFinite" section key with a default value. The perk is built
        /// from Pool, SlotTags, SpawnWeight and Cost, read only when the perk is first built.
        /// </summary>
        internal static void Init(BepInEx.Configuration.ConfigFile c)
        {
            Enabled = c.Bind("InfiniteFinite", "Enabled", true,
                "Add the Infinite Finite perk to the perk machines.");
            Pool = c.Bind("InfiniteFinite", "Pool", "unstable",
                "Which perk machine pool it comes from: \"unstable\" (the experimental machines, default) or "
              + "\"standard\" (regular machines).");
            SlotTags = c.Bind("InfiniteFinite", "UnstableSlotTags", "unstable-mixed",
                "Only used for the unstable pool. Unstable machines fill their 1st/2nd/3rd card from perks "
              + "tagged unstable-item / unstable-timed / unstable-mixed. Comma-separated; list more than one "
              + "to let it show up in more slots.");
            SpawnWeight = c.Bind("InfiniteFinite", "SpawnWeight", 1f,
                "How likely the machine is to pick it, relative to the other perks (1 = like most).");
            Cost = c.Bind("InfiniteFinite", "Cost", 0,
                "Perk machine cost. 0 = a normal card.");
            RegenBonus = c.Bind("InfiniteFinite", "RegenBonus", 0.25f,
                "How much faster the other hand regenerates stamina while one hand is out (0.25 = 25% faster).");
            EmptyAt = c.Bind("InfiniteFinite", "EmptyAtFraction", 0.02f,
                "A hand counts as out of stamina when it is at or below this fraction of its maximum.");
            ResumeAt = c.Bind("InfiniteFinite", "ResumeAtFraction", 0.5f,
                "The boost on the other hand ends once the empty hand is back to this fraction of its maximum "
              + "(0.5 = 50%).");
        }
    }

    /// <summary>
    /// Builds the "Infinite Finite" perk.
    ///
    /// The perk card art is loaded from infinitefinite_icon.png and infinitefinite_card.png.
    /// </summary>
    internal static class InfiniteFinite
    {
        internal const string PerkId = "calrotro_infinite_finite";
        internal const string Description =
            "When your left hand runs out of stamina, your right hand will regenerate stamina 25% faster until the other hand hits 50% stamina, and vice versa.";

        /// <summary>
        /// Built once and then reused for every pool request; stays null while building fails, so
        /// the next Get tries again.
        /// </summary>
        private static Perk _perk;
        private static bool _visualsDone;
        private static bool _warned;
        /// <summary>
        /// While true, the pool postfix returns before Get is called, so the perk is neither built
        /// nor added.
        /// </summary>
        internal static bool SuppressPool;

        internal static bool UsesUnstablePool
        {
            get
            {
                // Anything other than "standard" selects the unstable pool, after trimming and
                // ignoring case, including an empty or null value and typos. " Standard " gives
                // the standard pool; "std" gives unstable.
                return !string.Equals((InfiniteFiniteConfig.Pool.Value ?? "").Trim(), "standard",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns null in three cases: while building throws, until CopyVisuals finds another
        /// loaded perk, and while spawnSettings is missing. The pool postfix simply skips those
        /// calls.
        /// </summary>
        internal static Perk Get()
        {
            if (_perk == null)
            {
                try
                {
                    _perk = Build();
                    // A freshly built perk has not had its frame copied yet.
                    _visualsDone = false;
                }
                catch (Exception ex)
                {
                    AwfulBindingsPlugin.Log.LogError("Failed to build Infinite Finite: " + ex);
                    return null;
                }
            }

            if (!_visualsDone)
                _visualsDone = CopyVisuals(_perk);

            if (_visualsDone && SafeForPool(_perk))
                return _perk;

            // The waiting warning is logged only on the first null return, not on every pool
            // request.
            if (!_warned)
            {
                _warned = true;
                AwfulBindingsPlugin.Log.LogWarning("Infinite Finite: waiting for vanilla perks to copy the card frame from.");
            }
            return null;
        }

        private static Perk Build()
        {
            // Read once here so the type, pool and tags all follow the same setting, even if the
            // config changes during the build.
            bool unstable = UsesUnstablePool;
            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = PerkId;
            perk.id = PerkId;

            perk.title = "Infinite Finite";
            perk.description = Description;
            perk.flavorText = "";

            // The unstable choice sets both perkType and spawnPool. CopyVisuals picks its
            // preferred frame donor from the same perkType.
            perk.perkType = unstable ? Perk.PerkType.CurseeOnly : Perk.PerkType.Standard;
            perk.spawnPool = unstable ? Perk.PerkPool.Unstable : Perk.PerkPool.Standard;
            perk.competitive = false;
            perk.removeOnCleanse = false;
            perk.cost = Mathf.Max(0, InfiniteFiniteConfig.Cost.Value);
            perk.spawnInEndless = true;

            // The perk does not stack: a single copy with a flat multiplier curve.
            perk.canStack = false;
            perk.stackMax = 1;
            perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);

            perk.useBuff = false;
            perk.buff = new BuffContainer { id = "", desc = "", buffs = new List<BuffContainer.Buff>() };
            perk.useBaseBuff = false;
            perk.baseBuff = null;
            perk.buffMultiplier = 1f;

            perk.unlockProgressionID = "";
            perk.unlockXP = 0;

            perk.icon = AwfulBindingsPlugin.LoadSprite("infinitefinite_icon.png");
            perk.perkCard = AwfulBindingsPlugin.LoadSprite("infinitefinite_card.png");

            // Every public List<> field of Perk that is still null gets an empty list, so code
            // iterating the perk's lists does not meet null.
            foreach (FieldInfo f in typeof(Perk).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!f.FieldType.IsGenericType) continue;
                if (f.FieldType.GetGenericTypeDefinition() != typeof(List<>)) continue;
                if (f.GetValue(perk) != null) continue;
                f.SetValue(perk, Activator.CreateInstance(f.FieldType));
            }

            if (perk.tags == null) perk.tags = new List<string>();
            if (unstable)
            {
                AddTag(perk, "unstable");
                // Blank entries are skipped and AddTag drops repeats. "unstable-item,
                // ,unstable-mixed" gives the tags unstable, unstable-item and unstable-mixed.
                foreach (string tag in (InfiniteFiniteConfig.SlotTags.Value ?? "").Split(','))
                    if (tag.Trim().Length > 0) AddTag(perk, tag.Trim());
            }
            else
            {
                AddTag(perk, "standard");
            }

            MakeSpawnSettings(perk);

            // The runtime perk is kept alive across scene loads and through unused-asset
            // unloading, so the cached _perk stays valid.
            perk.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(perk);

            AwfulBindingsPlugin.Log.LogInfo("Built perk '" + PerkId + "' (" + (unstable ? "unstable" : "standard")
                + " pool, tags: " + string.Join(", ", perk.tags.ToArray()) + ")");
            return perk;
        }

        /// <summary>
        /// Adds a tag only once, creating the tag list if it is null.
        /// </summary>
        internal static void AddTag(Perk perk, string tag)
        {
            if (perk.tags == null) perk.tags = new List<string>();
            if (!perk.tags.Contains(tag)) perk.tags.Add(tag);
        }

        private static bool CopyVisuals(Perk perk)
        {
            Perk preferred = null;
            Perk fallback = null;
            bool anyOtherPerk = false;
            // The donor search prefers a perk of the same type this perk was given in Build.
            Perk.PerkType preferredType = UsesUnstablePool ? Perk.PerkType.CurseeOnly : Perk.PerkType.Standard;

            foreach (Perk other in Resources.FindObjectsOfTypeAll<Perk>())
            {
                // Both runtime-built perks of this plugin are excluded, so the frame always comes
                // from some other loaded perk.
                if (other == null || other == perk || other.id == PerkId || other.id == HoardersDelight.PerkId) continue;
                anyOtherPerk = true;
                if (other.perkFrame == null) continue;
                // The first frame-bearing perk of the preferred type ends the search. Otherwise
                // the first framed perk that is neither Mystery nor CurseTimedOnly becomes the
                // fallback.
                if (other.perkType == preferredType) { preferred = other; break; }
                if (fallback == null && other.perkType != Perk.PerkType.Mystery
                    && other.perkType != Perk.PerkType.CurseTimedOnly)
                    fallback = other;
            }
            // No other perks are loaded yet, so Get will call again on a later pool request.
            if (!anyOtherPerk) return false;

            Perk donor = preferred ?? fallback;
            if (donor == null)
            {
                AwfulBindingsPlugin.Log.LogWarning("Infinite Finite: no vanilla perk with a card frame found; the card will have no frame.");
                // Returns true even without a donor, so Get stops retrying and the card stays
                // frameless.
                return true;
            }

            // perkCard is not copied because Build already loaded its own card sprite. Only fields
            // that are still null are filled.
            foreach (string fieldName in new[] { "iconMat", "perkFrame" })
            {
                FieldInfo f = typeof(Perk).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public);
                if (f == null) continue;
                if (f.GetValue(perk) != null) continue;
                f.SetValue(perk, f.GetValue(donor));
            }

            AwfulBindingsPlugin.Log.LogInfo("Infinite Finite: card frame copied from '" + donor.id + "'");
            return true;
        }

        private static void MakeSpawnSettings(Perk perk)
        {
            FieldInfo settingsField = typeof(Perk).GetField("spawnSettings", BindingFlags.Instance | BindingFlags.Public);
            if (settingsField == null) return;
            object settings = settingsField.GetValue(perk);
            if (settings == null)
            {
                // A spawnSettings object is created when the field is null; passing true allows a
                // non-public constructor.
                settings = Activator.CreateInstance(settingsField.FieldType, true);
                settingsField.SetValue(perk, settings);
            }
            // A negative configured weight is clamped to 0. The chance multiplier is fixed at 1.
            SetFloat(settings, "spawnChance", Mathf.Max(0f, InfiniteFiniteConfig.SpawnWeight.Value));
            SetFloat(settings, "chanceMultiplier", 1f);
        }

        private static void SetFloat(object target, string name, float value)
        {
            // Missing fields and fields that are not float are skipped without any error.
            FieldInfo f = target.GetType().GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f != null && f.FieldType == typeof(float)) f.SetValue(target, value);
        }

        /// <summary>
        /// spawnSettings must be non-null before the perk may enter the pool; MakeSpawnSettings
        /// normally ensures this.
        /// </summary>
        private static bool SafeForPool(Perk perk)
        {
            FieldInfo settingsField = typeof(Perk).GetField("spawnSettings", BindingFlags.Instance | BindingFlags.Public);
            return perk != null && settingsField != null && settingsField.GetValue(perk) != null;
        }
    }

    /// <summary>
    /// Offers Infinite Finite in the perk machines' candidate pools: Postfix on
    /// CL_AssetManager.GetFullCombinedAssetDatabase that inserts the perk into the returned perk
    /// asset list (the pool perk machines roll from).
    /// </summary>
    [HarmonyPatch(typeof(CL_AssetManager), "GetFullCombinedAssetDatabase")]
    internal static class InfiniteFinitePoolPatch
    {
        /// <summary>
        /// Counts insertions, only so the first one gets a log line.
        /// </summary>
        private static int _added;

        private static void Postfix(ref WKAssetDatabase __result)
        {
            if (InfiniteFiniteConfig.Enabled == null || !InfiniteFiniteConfig.Enabled.Value) return;
            // Returns early when the feature is off, the database has no perk list, or pool
            // suppression is on.
            if (__result == null || __result.perkAssets == null || InfiniteFinite.SuppressPool) return;

            Perk perk = InfiniteFinite.Get();
            // The Contains check keeps repeated database requests from adding the perk twice.
            if (perk == null || __result.perkAssets.Contains(perk)) return;

            // Insert at index 0 puts the perk ahead of the other perk assets.
            __result.perkAssets.Insert(0, perk);
            if (++_added == 1)
                AwfulBindingsPlugin.Log.LogInfo("Infinite Finite: added to the perk pool (it can now show up in perk machines).");
        }
    }
}
