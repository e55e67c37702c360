/*
 * Declares the BepInEx config entries for the Viewers bar in drain, gain, empty-bar and HUD
 * groups, and binds them with defaults in Init. Init has to run before ViewersController reads any
 * Value.
 */
using BepInEx.Configuration;

namespace ObbeVio
{
    // Tunables for the Viewers life bar. Read at use time.
    internal static class ViewersConfig
    {
        // Draining
        internal static ConfigEntry<float> PassiveDrain;
        internal static ConfigEntry<float> StillDrain;
        internal static ConfigEntry<float> StillGrace;
        internal static ConfigEntry<float> FallDrain;
        internal static ConfigEntry<float> DamageDrainPerHp;
        internal static ConfigEntry<float> DamageDrainMin;

        // Gaining
        internal static ConfigEntry<float> FastGain;
        internal static ConfigEntry<float> FastSpeedOverride;
        internal static ConfigEntry<float> ClimbGain;
        internal static ConfigEntry<float> ClimbSpeed;
        internal static ConfigEntry<float> BoostGain;
        internal static ConfigEntry<float> MassGain;
        internal static ConfigEntry<float> GrabGain;
        internal static ConfigEntry<float> ThreatGain;
        internal static ConfigEntry<float> ThreatRange;
        internal static ConfigEntry<float> RoachGain;
        internal static ConfigEntry<float> RoachGainMax;
        internal static ConfigEntry<float> KillGain;

        // Empty
        internal static ConfigEntry<float> EmptyDamage;
        internal static ConfigEntry<float> EmptyDamageInterval;
        internal static ConfigEntry<float> DebuffRampSeconds;
        internal static ConfigEntry<float> DebuffMoveSpeed;
        internal static ConfigEntry<float> DebuffJump;

        // Hud
        internal static ConfigEntry<float> HudScale;

        internal static void Init(ConfigFile c)
        {
            // Rates are in points per second on a bar of 0 to 100. With the defaults, standing
            // still past the grace time loses 1.2 + 3 = 4.2 points a second, which empties a full
            // bar in about 24 seconds.
            PassiveDrain = c.Bind("Drain", "PassiveDrain", 1.2f, "Bar points lost per second just for existing.");
            StillDrain = c.Bind("Drain", "StillDrain", 3f, "Extra points lost per second while standing still (hanging still counts).");
            StillGrace = c.Bind("Drain", "StillGraceSeconds", 1f, "Seconds you can stand still before StillDrain starts.");
            FallDrain = c.Bind("Drain", "FallDrain", 5f, "Points lost per second while falling.");
            // Damage drain takes the larger of the two settings: 10 health of damage costs max(4,
            // 10 × 0.5) = 5 points, while 2 damage still costs 4.
            DamageDrainPerHp = c.Bind("Drain", "DamageDrainPerHealth", 0.5f, "Points lost per point of health damage taken.");
            DamageDrainMin = c.Bind("Drain", "DamageDrainMinimum", 4f, "Minimum points lost whenever you take damage.");

            // Fast and climb gains grow with how far past the threshold you go, up to twice the
            // base. At double the fast threshold that gives 14 points a second.
            FastGain = c.Bind("Gain", "FastGain", 7f, "Points gained per second while moving faster than the fast threshold (not while falling).");
            // With 0, the threshold is 1.05 × sprint speed, but never below 6 m/s, so a sprint
            // speed of 8 gives 8.4.
            FastSpeedOverride = c.Bind("Gain", "FastSpeedThreshold", 0f, "Speed (m/s) that counts as going fast. 0 = automatic (a bit above your sprint speed).");
            ClimbGain = c.Bind("Gain", "ClimbGain", 5f, "Points gained per second while climbing up faster than ClimbSpeed.");
            ClimbSpeed = c.Bind("Gain", "ClimbSpeed", 1.5f, "Upward speed (m/s) while hanging that counts as climbing fast.");
            BoostGain = c.Bind("Gain", "BoostGain", 10f, "Points gained per second for about a second after a jump boost.");
            MassGain = c.Bind("Gain", "MassGain", 12f, "Max points gained per second when right next to the mass (scales with closeness).");
            GrabGain = c.Bind("Gain", "GrabGain", 10f, "Points gained per second while grabbed by something (barnacle etc.).");
            ThreatGain = c.Bind("Gain", "ThreatGain", 5f, "Max points gained per second near living teeth or barnacles (scales with closeness).");
            ThreatRange = c.Bind("Gain", "ThreatRange", 15f, "Distance (m) at which teeth/barnacles start to count as risky.");
            // One payout is count × RoachGain, capped at RoachGainMax: 3 roaches give 18, and 5
            // roaches give 25 rather than 30.
            RoachGain = c.Bind("Gain", "RoachGain", 6f, "Points gained per roach banked.");
            RoachGainMax = c.Bind("Gain", "RoachGainMax", 25f, "Most points a single roach payout can give.");
            KillGain = c.Bind("Gain", "KillGain", 10f, "Points gained for each kill.");

            EmptyDamage = c.Bind("Empty", "EmptyDamage", 0.3f, "Health lost per tick while the bar is empty (same as the game's hunger meter by default).");
            // The controller floors this at 0.1 seconds.
            EmptyDamageInterval = c.Bind("Empty", "EmptyDamageIntervalSeconds", 1f, "Seconds between health ticks while empty.");
            // Severity rises by elapsed time divided by this value, floored at 1 second, so it
            // goes from 0 to full in 45 seconds of being empty. Once the bar has points again, it
            // falls from full to zero over 4 seconds.
            DebuffRampSeconds = c.Bind("Empty", "DebuffRampSeconds", 45f, "Seconds of staying empty for the debuffs to reach full strength.");
            // The sign is ignored, because the controller negates the absolute value of both
            // debuff settings.
            DebuffMoveSpeed = c.Bind("Empty", "DebuffMoveSpeed", 0.55f, "Move speed lost at full debuff (0.55 = 55% slower).");
            DebuffJump = c.Bind("Empty", "DebuffJump", 0.4f, "Jump lost at full debuff (0.40 = 40% less).");

            HudScale = c.Bind("Hud", "Scale", 1f, "Size of the ENTERTAINMENT bar.");
        }
    }
}
