/*
 * Checks the custom perks on the game's perk page: Hoarder's Delight and its climb bonus, the
 * Infinite Finite grip boost, the config switches that take perks out of the pool, and how the
 * page recovers when a draw fails. Page builds a bare App_PerkPage with a fixed card count and
 * required tags, so GenerateCards draws a known number of cards. Each test then takes a card,
 * changes the player's items or grip, and steps the engine to read the effect. Traverse reads
 * private state, and a Harmony prefix injects a failure into the page's perk draw.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class PerkPageTests
    {
        static App_PerkPage Page(App_PerkPage.PerkPageType type, int cards, params string[] tags)
        {
            App_PerkPage page = new GameObject("Perk Page").AddComponent<App_PerkPage>();
            page.perkPageType = type;
            // Setting the minimum and maximum to the same value fixes how many cards are drawn.
            page.minCards = page.maxCards = cards;
            page.requiredPerkTags.AddRange(tags);
            // The page needs a root it can switch on when no perk fits.
            page.outOfPerksRoot = new GameObject("Out of perks");
            return page;
        }

        static Item_Object Food() => UnityEngine.Object.Instantiate(CL_AssetManager.GetAssetGameObject("Item_Food", "")).GetComponent<Item_Object>();

        [Fact]
        public void HoardersDelightIsOfferedAndItsClimbBuffFollowsTheItemsAndStacks()
        {
            ENT_Player player = Loaded.StartRun();
            App_PerkPage page = Page(App_PerkPage.PerkPageType.Standard, 3);
            page.GenerateCards(false);
            // FindIndex gives -1 when Hoarder's Delight is missing from the three cards, and the
            // next assertion rejects that.
            int card = page.cards.FindIndex(c => c.perk.id == HoardersDelight.PerkId);
            Assert.True(card >= 0);
            page.TakeCard(card);
            player.handItems.Add(Food());
            player.pouchItems.Add(Food());
            Engine.Frame(0.02f);
            // There are two items, one in hand and one in the pouch, at 0.055 each on a base climb
            // speed of 1: 1 × (1 + 0.11) = 1.11, which the description shows as +11%.
            Assert.Equal(1f * (1f + 2 * 0.055f), player.GetClimbSpeed(), 4);
            Assert.Contains("Currently: +11% Climbing Speed (2 items)", player.GetPerk(HoardersDelight.PerkId).GetDescription(false));
            // Adding the perk again makes two stacks and raises the per-item rate from 0.055 to
            // 0.075: 1 + 2 × 0.075 = 1.15.
            player.AddPerk(CL_AssetManager.GetPerkAsset(HoardersDelight.PerkId), 1, true);
            Engine.Frame(0.02f);
            Assert.Equal(1f + 2 * 0.075f, player.GetClimbSpeed(), 4);
        }

        [Fact]
        public void EachStackAddsItsBonusAndPastTheFourthAShrinkingShare()
        {
            Assert.Equal(0f, HoardersDelight.PerItemBonus(0));
            // Three items are expected to sum to 0.095.
            Assert.Equal(0.095f, HoardersDelight.PerItemBonus(3), 5);
            // Five items give 0.11 plus 0.9 of 0.015 = 0.1235; six give 0.11 + 0.015 × (0.9 +
            // 0.81), about 0.1357, as each further item's share shrinks by a factor of 0.9.
            Assert.Equal(0.11f + 0.015f * 0.9f, HoardersDelight.PerItemBonus(5), 5);
            Assert.Equal(0.11f + 0.015f * 0.9f * (1f - 0.81f) / 0.1f, HoardersDelight.PerItemBonus(6), 5);
            // Two stacks scale the bonus by the ratio of their per-item rates, 0.075 / 0.055 ≈
            // 1.3636.
            Assert.Equal(0.075f / 0.055f, HoardersDelight.StackFactor(2), 4);
        }

        [Fact]
        public void DisabledPerksAreNotInThePoolOrOnThePage()
        {
            Loaded.StartRun();
            // Both perks are switched off only for this test and switched back on in finally,
            // because every test shares the config.
            HoardersDelightConfig.Enabled.Value = InfiniteFiniteConfig.Enabled.Value = false;
            try
            {
                // The full combined database is the pool the page draws from.
                var pool = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Select(p => p.id).ToList();
                Assert.DoesNotContain(HoardersDelight.PerkId, pool);
                Assert.DoesNotContain("calrotro_infinite_finite", pool);
                App_PerkPage page = Page(App_PerkPage.PerkPageType.Standard, 3);
                page.GenerateCards(false);
                Assert.DoesNotContain(page.cards, c => c.perk.id == HoardersDelight.PerkId);
            }
            finally { HoardersDelightConfig.Enabled.Value = InfiniteFiniteConfig.Enabled.Value = true; }
        }

        /// <summary>
        /// Reads the controller's private per-hand boost flags from the component on the plug-in's
        /// object.
        /// </summary>
        static bool[] Boost() => Traverse.Create(Loaded.Plugin.GetComponent<InfiniteFiniteController>()).Field("_boost").GetValue<bool[]>();

        [Fact]
        public void InfiniteFiniteSpeedsTheOtherHandUntilTheSpentOneIsBackAtHalf()
        {
            ENT_Player player = Loaded.StartRun();
            // A single unstable card with the "unstable-timed" tag is expected to be Infinite
            // Finite.
            App_PerkPage page = Page(App_PerkPage.PerkPageType.Unstable, 1, "unstable-timed");
            page.GenerateCards(false);
            Assert.Equal("calrotro_infinite_finite", page.cards.Single().perk.id);
            page.TakeCard(0);
            player.hands[0].SetGripStrength(30f);
            player.hands[1].SetGripStrength(40f);
            // Neither hand has been spent yet, so hand 1 gets no boost.
            Engine.Run(0.1f);
            Assert.False(Boost()[1]);
            // Dropping hand 0 to a grip of 1 counts as spending it.
            player.hands[0].SetGripStrength(1f);
            Engine.Frame(0.02f);
            // The gain is measured from after the frame in which the boost starts.
            float from = player.hands[1].gripStrength;
            Engine.Run(1f);
            // The game's 20 a second, and a quarter more on top.
            Assert.Equal(25f, player.hands[1].gripStrength - from, 0);
            // Hand 0 must have recovered from 1 but still be below 50.
            Assert.InRange(player.hands[0].gripStrength, 10f, 49f);
            Assert.True(Boost()[1]);
            // Another 1.6 s lets hand 0 recover far enough for the boost to end.
            Engine.Run(1.6f);
            Assert.False(Boost()[1]);
        }

        [Fact]
        public void AnEmptyPageRetriesWithoutTheCustomPerksThenShowsOutOfPerks()
        {
            Loaded.StartRun();
            // A tag that no perk carries leaves the draw empty, so the page shows its out-of-perks
            // root.
            App_PerkPage page = Page(App_PerkPage.PerkPageType.Standard, 1, "no-perk-has-this");
            page.GenerateCards(false);
            Assert.Empty(page.cards);
            Assert.True(page.outOfPerksRoot.activeSelf);
            var harmony = new Harmony("obbevio.tests.brokenpage");
            // With Priority.First this prefix runs before any other prefix on GetRandomPerk, so it
            // throws whenever the candidate list holds Hoarder's Delight.
            harmony.Patch(AccessTools.Method(typeof(App_PerkPage), "GetRandomPerk"), new HarmonyMethod(typeof(PerkPageTests), nameof(BreaksOnHoarders)) { priority = Priority.First });
            try
            {
                page = Page(App_PerkPage.PerkPageType.Standard, 3);
                // With true, the page is expected to catch the exception, retry without the custom
                // perks and still fill all three cards.
                page.GenerateCards(true);
                Assert.Equal(3, page.cards.Count);
                Assert.DoesNotContain(page.cards, c => c.perk.id == HoardersDelight.PerkId);
            }
            finally { harmony.UnpatchAll("obbevio.tests.brokenpage"); }
        }

        static void BreaksOnHoarders(System.Collections.Generic.List<Perk> perks)
        {
            // It throws only when Hoarder's Delight is a candidate, so lists without it reach the
            // draw unchanged.
            if (perks.Any(p => p.id == HoardersDelight.PerkId)) throw new ArgumentOutOfRangeException("index");
        }
    }
}
