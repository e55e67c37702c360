/*
 * Binds the chaos binding's settings in the Chaos config section and holds the perk id that marks
 * the binding. Init must run before any entry is read, as they are null until then. Nothing here
 * checks ranges or parses the three list strings.
 */
using BepInEx.Configuration;

namespace ObbeVio;

internal static class ChaosConfig
{
    /// <summary>
    /// the id a player's perk is compared against to recognise this binding.
    /// </summary>
    internal const string PerkId = "brokenshoes_chaos";

    internal static ConfigEntry<float> MinSeconds, MaxSeconds, ClimbPenalty, MovePenalty,
        MassSpeedUp, JumpPenalty, StaminaDrainIncrease, StaminaPenalty, TimedSeconds;
    internal static ConfigEntry<int> CapacityLoss;
    internal static ConfigEntry<string> DisabledDebuffs, ProtectedItemNames, NeverDisablePerks;

    internal static void Init(ConfigFile c)
    {
        // With the defaults, the debuff interval runs from 60 to 120 seconds; no check here keeps
        // MinSeconds below MaxSeconds.
        MinSeconds = c.Bind("Chaos", "MinSeconds", 60f, "shortest time between debuffs");
        MaxSeconds = c.Bind("Chaos", "MaxSeconds", 120f, "longest time between debuffs");
        ClimbPenalty = c.Bind("Chaos", "ClimbPenalty", 0.1f, "less climbing speed");
        MovePenalty = c.Bind("Chaos", "MovePenalty", 0.1f, "less move speed");
        MassSpeedUp = c.Bind("Chaos", "MassSpeedUp", 0.1f, "mass rising speed");
        JumpPenalty = c.Bind("Chaos", "JumpPenalty", 0.1f, "less jump height");
        StaminaDrainIncrease = c.Bind("Chaos", "StaminaDrainIncrease", 0.1f, "stamina drain speed");
        StaminaPenalty = c.Bind("Chaos", "StaminaPenalty", 0.1f, "less max stamina");
        // the only integer setting, a whole count with a default of 2.
        CapacityLoss = c.Bind("Chaos", "CapacityLoss", 2, "less encumbrance limit");
        TimedSeconds = c.Bind("Chaos", "TimedSeconds", 300f, "debuff length for the encumbrance and perk debuffs");
        // the description lists the debuff names that are accepted in this list.
        DisabledDebuffs = c.Bind("Chaos", "DisabledDebuffs", "",
            "debuffs that never get picked, comma separated (Climb, Move, MassSpeed, Jump, " +
            "LoseItem, StaminaDrain, Stamina, Encumbrance, DisablePerk)");
        // by default only prefab names containing hammer are protected.
        ProtectedItemNames = c.Bind("Chaos", "ProtectedItemNames", "hammer",
            "items with one of these words in their prefab name are never taken, comma separated");
        NeverDisablePerks = c.Bind("Chaos", "NeverDisablePerks", "",
            "perk ids that never get disabled, comma separated");
    }
}
