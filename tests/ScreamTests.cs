/*
 * Checks the shutup binding's looping scream: it plays at the configured volume, clamps higher
 * settings, follows the game's pause unless the setting turns that off, stops when the perk goes,
 * and logs an error and stays silent when its audio file cannot be decoded. Scream reads the
 * controller's private AudioSource through Traverse. Each config value a test changes is put back
 * in finally, because the config is shared across tests.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ObbeVio.Tests
{
    [Collection("game")]
    public class ScreamTests
    {
        static AudioSource Scream(ScreamController controller) => Traverse.Create(controller).Field("_src").GetValue<AudioSource>();

        [Fact]
        public void TheScreamLoopsAtItsVolumeAndStopsWhenTheBindingGoes()
        {
            ENT_Player player = Loaded.StartRun("brokenshoes_shutup");
            // A short run gives the controller time to load the clip and start it.
            Engine.Run(0.1f);
            AudioSource src = Scream(Loaded.Plugin.GetComponent<ScreamController>());
            Assert.True(src.isPlaying);
            Assert.True(src.loop);
            Assert.Equal("shutup_scream", src.clip.name);
            Assert.Equal(ScreamConfig.Volume.Value, src.volume);
            // A volume of 3 is expected to be clamped to 1, the top of AudioSource's volume range.
            ScreamConfig.Volume.Value = 3f;
            try { Engine.Frame(0.02f); Assert.Equal(1f, src.volume); }
            finally { ScreamConfig.Volume.Value = 0.6f; }
            // Clearing the perks removes the binding, so one frame later the scream must have
            // stopped.
            player.perks.Clear();
            Engine.Frame(0.02f);
            Assert.False(src.isPlaying);
        }

        [Fact]
        public void PausingTheGamePausesTheScreamUnlessTheSettingSaysNo()
        {
            Loaded.StartRun("brokenshoes_shutup");
            Engine.Run(0.1f);
            AudioSource src = Scream(Loaded.Plugin.GetComponent<ScreamController>());
            CL_GameManager.gMan.isPaused = true;
            Engine.Frame(0.02f);
            Assert.True(src.isPaused);
            CL_GameManager.gMan.isPaused = false;
            Engine.Frame(0.02f);
            Assert.True(src.isPlaying);
            // With the setting off, a paused game leaves the scream playing.
            ScreamConfig.PauseWithGame.Value = false;
            CL_GameManager.gMan.isPaused = true;
            try { Engine.Frame(0.02f); Assert.True(src.isPlaying); }
            finally { ScreamConfig.PauseWithGame.Value = true; CL_GameManager.gMan.isPaused = false; }
        }

        [Fact]
        public void AnUnreadableClipIsLoggedAndLeavesTheBindingSilent()
        {
            Loaded.StartRun("brokenshoes_shutup");
            Engine.Run(0.1f);
            // A file of the resource's length is reused as it is, so a damaged one stays.
            string path = Path.Combine(Application.temporaryCachePath, "ObbeVio", "scream.mp3");
            // The cached file is overwritten with zero bytes of the same length, so it is reused
            // but cannot be decoded.
            File.WriteAllBytes(path, new byte[new FileInfo(path).Length]);
            var lines = new List<string>();
            void Keep(string line) => lines.Add(line);
            // Log output is captured so the decode error can be found.
            ManualLogSource.Written += Keep;
            GameObject second = new GameObject("Second");
            try
            {
                // A second controller loads the damaged file and is expected to log the failure
                // and add no AudioSource.
                second.AddComponent<ScreamController>();
                Engine.Run(0.1f);
                Assert.Contains(lines, l => l.Contains("Could not load scream audio: Unable to decode audio"));
                Assert.Null(second.GetComponent<AudioSource>());
            }
            finally { ManualLogSource.Written -= Keep; File.Delete(path); Object.Destroy(second); }
        }
    }
}
