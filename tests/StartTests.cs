/*
 * Holds the shared start-up for the game tests and checks what the plug-in does when it loads.
 * Loaded's static constructor points the next plug-in config at a fresh temporary file and adds
 * the plug-in and a game manager; it runs once, the first time any test touches Loaded. StartRun
 * ends any current run and starts a new one with the picked trinkets and bindings, and the other
 * test classes use it to set up their state. StartTests checks registration, patches, perk lookup
 * and the effects of two bindings.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ObbeVio;
using TrinketAndBindingFramework;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    // The plug-in loads once per test process, as BepInEx loads it once per game.
    public sealed class Loaded
    {
        /// <summary>
        /// Tests read this field just to make sure the static constructor has run.
        /// </summary>
        internal static readonly AwfulBindingsPlugin Plugin;
        static Loaded()
        {
            // The GUID in the file name keeps each test process's config file separate, so
            // settings from one run do not carry into the next.
            BaseUnityPlugin.NextConfig = new ConfigFile(Path.Combine(Path.GetTempPath(), "obbevio-tests-" + Guid.NewGuid() + ".cfg"), true);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<AwfulBindingsPlugin>();
            new GameObject("GameManager").AddComponent<CL_GameManager>();
        }
        // Ends the run before (the previous player is destroyed and a frame lets the controllers see it).
        internal static ENT_Player StartRun(params string[] picked)
        {
            _ = Plugin;
            // Unity destroys objects at the end of the frame, so the frame stepped below is what
            // lets the controllers see that the player is gone.
            if (ENT_Player.GetPlayer() != null) UnityEngine.Object.Destroy(ENT_Player.GetPlayer().gameObject);
            // The pause is cleared so that a test which paused the game cannot stall the next run.
            CL_GameManager.gMan.isPaused = false;
            Engine.Frame(0.02f);
            ENT_Player player = new GameObject("Player").AddComponent<ENT_Player>();
            // An empty picked list starts a run with no trinkets or bindings.
            TrinketRegistry.StartRun(player, picked);
            return player;
        }
    }

    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void AwakeRegistersEveryDefinitionAndAppliesEveryPatch()
        {
            _ = Loaded.Plugin;
            // 13 definitions are expected; the cleaver is marked as a trinket, and viewers has an
            // icon.
            Assert.Equal(13, TrinketRegistry.Registered.Count);
            Assert.True(TrinketRegistry.Registered["calrotro_cleaver"].trinket);
            Assert.NotNull(TrinketRegistry.Registered["brokenshoes_viewers"].icon);
            // The list holds every method Harmony has patched in the process, and four of the
            // plug-in's targets must be among them.
            var patched = Harmony.GetAllPatchedMethods().ToList();
            Assert.Contains(AccessTools.Method(typeof(CL_AssetManager), "GetPerkAsset"), patched);
            Assert.Contains(AccessTools.Method(typeof(HandholdManager), "LoadHandholds"), patched);
            Assert.Contains(AccessTools.Method(typeof(ENV_DenizenWaveZone), "SpawnDenizens"), patched);
            Assert.Contains(AccessTools.Method(typeof(ENT_Player), "Damage"), patched);
        }

        [Fact]
        public void PerkLookupAnswersPluginIdsAndLeavesVanillaOnes()
        {
            _ = Loaded.Plugin;
            Perk vanilla = ScriptableObject.CreateInstance<Perk>();
            vanilla.id = "vanilla_perk";
            CL_AssetManager.database.perkAssets.Add(vanilla);
            // A vanilla id comes back as the very object that the database holds.
            Assert.Same(vanilla, CL_AssetManager.GetPerkAsset("vanilla_perk"));
            Perk tiny = CL_AssetManager.GetPerkAsset("brokenshoes_tiny");
            Assert.Equal("brokenshoes_tiny", tiny.id);
            Assert.NotNull(tiny.icon);
            // With the config off the id resolves to null, and the switch is restored in finally
            // for the tests that follow.
            HoardersDelightConfig.Enabled.Value = false;
            try { Assert.Null(CL_AssetManager.GetPerkAsset(HoardersDelight.PerkId)); }
            finally { HoardersDelightConfig.Enabled.Value = true; }
            Assert.Equal(HoardersDelight.PerkId, CL_AssetManager.GetPerkAsset(HoardersDelight.PerkId).id);
        }

        [Fact]
        public void BrokenShoesBuffsReachThePlayersMovement()
        {
            _ = Loaded.Plugin;
            ENT_Player player = Loaded.StartRun("brokenshoes_broken_shoes");
            // A base move speed of 4 × 0.9 gives 3.6, and a base jump of 5 × (1 − 0.165) gives
            // 4.175.
            Assert.Equal(4f * 0.9f, player.GetMoveSpeed(), 3);
            Assert.Equal(5f * (1f - 0.165f), player.GetJumpPower(), 3);
            UnityEngine.Object.Destroy(player.gameObject);
        }

        [Fact]
        public void ViewersPickedMakesItsControllerActive()
        {
            _ = Loaded.Plugin;
            ENT_Player player = Loaded.StartRun("brokenshoes_viewers");
            Engine.Run(0.5f);
            Assert.True(Traverse.Create(ViewersController.Instance).Field("_active").GetValue<bool>());
            // The player is destroyed and the engine runs on, so the controller can wind down
            // before the next test.
            UnityEngine.Object.Destroy(player.gameObject);
            Engine.Run(0.1f);
        }
    }
}
