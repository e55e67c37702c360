/*
 * Registers the DoppleTrain settings and checks every frame whether the living player holds the
 * DoppleTrain binding without the Doppleganger binding, logging one warning per such stretch.
 * DoppleTrainConfig.Init must run before IntervalSeconds, GapSeconds or MaxCopies are read, since
 * each stays null until then. The controller keeps only _warned between frames, and it resets when
 * the player is missing or dead or when the bindings no longer clash.
 */
using System.Collections;
using UnityEngine;

namespace ObbeVio
{
    internal static class DoppleTrainConfig
    {
        internal const string PerkId = "brokenshoes_doppletrain";
        internal static BepInEx.Configuration.ConfigEntry<float> IntervalSeconds;
        internal static BepInEx.Configuration.ConfigEntry<float> GapSeconds;
        internal static BepInEx.Configuration.ConfigEntry<int> MaxCopies;

        internal static void Init(BepInEx.Configuration.ConfigFile c)
        {
            IntervalSeconds = c.Bind("DoppleTrain", "IntervalSeconds", 60f,
                "time between new doppples joining the conga line");
            GapSeconds = c.Bind("DoppleTrain", "GapSeconds", 2.5f,
                "how delayed the new dopples are between eachother");
            // The field MaxCopies reads the key MaxExtraCopies. Its description gives 0 as
            // unlimited.
            MaxCopies = c.Bind("DoppleTrain", "MaxExtraCopies", 0,
                "maximum copies of all dopples. 0 = inf");
        }
    }

    /// <summary>Warns once when the DoppleTrain binding is picked without the Doppleganger binding.</summary>
    internal sealed class DoppleTrainController : MonoBehaviour
    {
        private bool _warned;

        private void Update()
        {
            ENT_Player player = null;
            // Any exception from the lookup is treated the same as having no player.
            try
            {
                player = ENT_Player.GetPlayer();
            }
            catch
            {
            }
            if (player == null || player.dead)
            {
                // Resetting here lets the warning fire again in the next life.
                _warned = false;
                return;
            }
            bool doppleTrain = false;
            bool doppleganger = false;
            IEnumerable perks = player.perks;
            if (perks == null)
            {
                // A null perk list skips the check and leaves _warned unchanged.
                return;
            }
            foreach (var o in perks)
            {
                var p = o as Perk;
                if (p == null)
                {
                    continue;
                }
                if (p.id == DoppleTrainConfig.PerkId)
                {
                    doppleTrain = true;
                }
                else if (p.id == "brokenshoes_doppleganger")
                {
                    doppleganger = true;
                }
            }
            // The warning fires once, then stays silent until one of the reset cases clears
            // _warned.
            if (doppleTrain && !doppleganger && !_warned)
            {
                _warned = true;
                AwfulBindingsPlugin.Log.LogWarning(
                    "DoppleTrain does nothing without the Doppleganger binding. Pick both.");
                return;
            }
            if (!doppleTrain || doppleganger)
            {
                _warned = false;
            }
        }
    }
}
