using System.Collections.Generic;

namespace ObbeVio
{
    /// <summary>
    /// Case-insensitive substring matching on prefab and class names, for telling roaches (and red
    /// roaches, and never-swap kinds) apart without hard-coding the game's prefab names. Lists are
    /// comma-separated and read live from the Angry config entries.
    /// </summary>
    internal static class AngryNames
    {
        private static string _roachSrc, _redSrc, _neverSrc, _exclSrc;
        private static string[] _roach, _red, _never, _excl;

        private static string[] Split(string s)
        {
            List<string> l = new List<string>();
            // Needles are lowercased here. Callers must lowercase haystacks too, since Contains
            // compares case-sensitively.
            if (!string.IsNullOrEmpty(s))
                foreach (string part in s.ToLowerInvariant().Split(','))
                {
                    string t = part.Trim();
                    // Blank entries, as from "a,,b" or a trailing comma, are dropped because an
                    // empty needle would match every name.
                    if (t.Length > 0) l.Add(t);
                }
            return l.ToArray();
        }

        private static string[] Cached(ref string src, ref string[] cache, string current)
        {
            // Each list is re-split only when its config string changes.
            if (cache == null || src != current)
            {
                src = current;
                cache = Split(current);
            }
            return cache;
        }

        internal static bool ContainsAny(string haystack, string[] needles)
        {
            // An empty list matches nothing.
            foreach (string n in needles) if (haystack.Contains(n)) return true;
            return false;
        }

        internal static string[] Roach { get { return Cached(ref _roachSrc, ref _roach, AngryConfig.RoachNames.Value); } }
        internal static string[] Red { get { return Cached(ref _redSrc, ref _red, AngryConfig.RedNames.Value); } }
        internal static string[] Never { get { return Cached(ref _neverSrc, ref _never, AngryConfig.NeverSwap.Value); } }
        internal static string[] Excluded { get { return Cached(ref _exclSrc, ref _excl, AngryConfig.ExcludedDenizens.Value); } }

        // Decisions already logged, so each is written once.
        private static readonly HashSet<string> Logged = new HashSet<string>();

        internal static void Note(string kind, string text)
        {
            if (!AngryConfig.LogDecisions.Value) return;
            string key = kind + "|" + text;
            // At most about 300 distinct keys are kept. Past that, new decisions go unlogged.
            if (Logged.Count > 300 || !Logged.Add(key)) return;
            AwfulBindingsPlugin.Log.LogInfo("Angry " + kind + ": " + text);
        }
    }
}
