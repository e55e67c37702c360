/*
 * Keeps a perk machine page usable when GenerateCards throws an ArgumentOutOfRangeException and
 * leaves the page with no cards. A Harmony finalizer sees the exception and logs a diagnostic
 * report for the first few failures. It then calls GenerateCards once more with the same reroll
 * argument while the Hoarder's Delight and Infinite Finite pool flags are set. If the retry fills
 * the page, the exception is dropped. Otherwise the page shows its out-of-perks root, and the
 * exception is still dropped. Any other exception passes through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // A perk machine page can fail with an index error and end up with no
    // cards. When that happens, the guard first retries once without the
    // custom perks in the pool. If that still gives no cards, the page shows
    // its "out of perks" state instead of failing.
    [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
    internal static class PerkPageGuardPatch
    {
        /// <summary>
        /// Counts every handled failure. Only the first eight are reported: the post-increment lets
        /// the values 0 to 7 through, and counting goes on silently after that.
        /// </summary>
        private static int _reports;
        /// <summary>
        /// Set while the retry runs. The nested GenerateCards call runs this same finalizer, and
        /// the flag sends it straight to the out-of-perks handling instead of starting a second
        /// retry.
        /// </summary>
        private static bool _retrying;

        /// <summary>
        /// In Harmony, a finalizer that returns null swallows the exception and one that returns it
        /// rethrows it, so each return below decides which happens.
        /// </summary>
        private static Exception Finalizer(App_PerkPage __instance, object[] __args, Exception __exception)
        {
            if (__exception == null) return null;
            try
            {
                // The card list is read by reflection because the page does not expose it here.
                IList cards = Traverse.Create(__instance).Field("cards").GetValue() as IList;
                if (!(__exception is ArgumentOutOfRangeException) || cards == null || cards.Count != 0)
                    return __exception;
                // The first argument is the reroll flag. It is taken as false when it is missing
                // or is not a bool.
                bool reroll = __args != null && __args.Length != 0 && __args[0] is bool && (bool)__args[0];
                if (_reports++ < 8) Report(__instance, reroll);
                if (!_retrying)
                {
                    _retrying = true;
                    // Both flags are cleared in the finally block, so they are set for the length
                    // of the retry only, even if the retry throws.
                    HoardersDelight.SuppressPool = true;
                    InfiniteFinite.SuppressPool = true;
                    try
                    {
                        try
                        {
                            Traverse.Create(__instance).Method("GenerateCards", new object[] { reroll }).GetValue();
                        }
                        catch
                        {
                            // a failed retry falls through to the out-of-perks state
                        }
                    }
                    finally
                    {
                        HoardersDelight.SuppressPool = false;
                        InfiniteFinite.SuppressPool = false;
                        _retrying = false;
                    }
                    // The card list is read again, since the retry refills the same page instance.
                    IList retried = Traverse.Create(__instance).Field("cards").GetValue() as IList;
                    if (retried != null && retried.Count > 0)
                    {
                        AwfulBindingsPlugin.Log.LogWarning("Perk machine page: retried without the custom perks and got " + retried.Count + " card(s).");
                        return null;
                    }
                }
                // This point is reached by a nested call during the retry, or after a retry that
                // gave no cards.
                if (__instance.outOfPerksRoot != null) __instance.outOfPerksRoot.SetActive(true);
                if (__instance.reloadSettingsRoot != null) __instance.reloadSettingsRoot.SetActive(false);
                return null;
            }
            catch
            {
                // If the handling itself fails, the original exception is passed on rather than
                // hidden.
                return __exception;
            }
        }

        // logs how the page's filters narrowed the perk pool down to nothing
        private static void Report(App_PerkPage page, bool reroll)
        {
            try
            {
                // The page type is compared as an int against the PerkPool values below.
                int pageType = Convert.ToInt32(Traverse.Create(page).Field("perkPageType").GetValue());
                List<string> required = page.requiredPerkTags;
                bool hasRequired = required != null && required.Count > 0;
                string requiredText = hasRequired ? string.Join(",", required.ToArray()) : "none";
                List<Perk> perks = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets;
                int total = 0;
                int inRightPool = 0;
                int withTags = 0;
                string hoarders = "not in the pool";
                foreach (Perk p in perks)
                {
                    if (p == null) continue;
                    total++;
                    bool isHoarders = p.id == HoardersDelight.PerkId;
                    if (isHoarders) hoarders = "in the pool";
                    bool rightPool;
                    switch (pageType)
                    {
                        case (int)Perk.PerkPool.Unstable:
                            // Unstable and Standard pages keep only perks of their own spawn pool.
                            // Any other page type keeps every perk.
                            rightPool = p.spawnPool == Perk.PerkPool.Unstable;
                            break;
                        case (int)Perk.PerkPool.Standard:
                            rightPool = p.spawnPool == Perk.PerkPool.Standard;
                            break;
                        default:
                            rightPool = true;
                            break;
                    }
                    if (!rightPool)
                    {
                        if (isHoarders) hoarders = "removed by the page's perk pool filter";
                        continue;
                    }
                    inRightPool++;
                    // With no required tags, every perk passes. Otherwise a perk passes if it has
                    // any one of the tags, and a perk with null tags fails.
                    bool tagged = !hasRequired;
                    if (hasRequired && p.tags != null)
                    {
                        foreach (string tag in required)
                        {
                            if (p.tags.Contains(tag))
                            {
                                tagged = true;
                                break;
                            }
                        }
                    }
                    if (!tagged)
                    {
                        if (isHoarders) hoarders = "removed by the required tags (" + requiredText + ")";
                        continue;
                    }
                    withTags++;
                    // Hoarder's Delight gets its final status from CanSpawn only if it survives
                    // both filters; each earlier stage overwrites the text.
                    if (isHoarders) hoarders = p.CanSpawn() ? "eligible" : "can't spawn right now";
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("Perk machine page produced no cards (reroll=").Append(reroll)
                  .Append(", page type ").Append(pageType)
                  .Append(", ").Append(page.minCards).Append('-').Append(page.maxCards)
                  .Append(" cards, required tags: ").Append(requiredText)
                  .Append("). Perks in the pool: ").Append(total)
                  .Append(" -> right pool ").Append(inRightPool)
                  .Append(" -> required tags ").Append(withTags)
                  .Append(". Hoarder's Delight: ").Append(hoarders).Append('.');
                AwfulBindingsPlugin.Log.LogWarning(sb.ToString());
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Perk machine page produced no cards (could not work out why: " + e.Message + ").");
            }
        }
    }
}
