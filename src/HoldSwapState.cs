/*
 * Plain record with no logic of its own: a handhold-type dictionary, two flags, renamed transforms
 * paired with strings, and renderers, filled and read by other code.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>What one replacement did, so the renaming can be undone when the perk goes away.</summary>
    internal sealed class HoldSwapState
    {
        public Dictionary<string, HandholdManager.HandholdType> Dict;
        public bool AddedCopy;
        public bool AddedSpawn;
        public readonly List<KeyValuePair<Transform, string>> Renamed = new List<KeyValuePair<Transform, string>>();
        public readonly List<Renderer> OldVisuals = new List<Renderer>();
    }
}
