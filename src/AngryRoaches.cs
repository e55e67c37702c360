using System.Collections.Generic;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Finds red roach prefabs to swap in. The table's own roach entries are searched first; if
    /// none are red, the game's asset databases are searched for a prefab whose name looks like a
    /// red roach and that one is used instead.
    /// </summary>
    internal static class AngryRoaches
    {
        private static GameObject _red;
        private static float _nextSearch;

        internal static bool IsRed(GameObject go)
        {
            if (go == null) return false;
            string name = go.name.ToLowerInvariant();
            // A red roach needs both a roach token and a red token.
            return AngryNames.ContainsAny(name, AngryNames.Roach) && AngryNames.ContainsAny(name, AngryNames.Red);
        }

        internal static bool Replaceable(GameObject go)
        {
            if (go == null) return false;
            string name = go.name.ToLowerInvariant();
            // With the default NeverSwap, red roaches are never themselves swapped.
            return AngryNames.ContainsAny(name, AngryNames.Roach) && !AngryNames.ContainsAny(name, AngryNames.Never);
        }

        /// <summary>The red roach to swap in for a roach drawn from <paramref name="entry"/>, or null.</summary>
        internal static GameObject FindRed(SpawnTable.SpawnTableAsset entry)
        {
            if (entry != null && entry.prefabs != null)
            {
                List<GameObject> found = new List<GameObject>();
                foreach (GameObject g in entry.prefabs)
                    if (IsRed(g)) found.Add(g);
                // Several red entries in one table are chosen between at random.
                if (found.Count > 0) return found[Random.Range(0, found.Count)];
            }

            return GlobalRed();
        }

        private static GameObject GlobalRed()
        {
            // Once found, the global prefab is kept even if the name lists later change.
            if (_red != null) return _red;
            // A failed search is retried at most every 5 s of unscaled time, so it still retries
            // while timeScale is 0 and doesn't scan the databases on every roll.
            if (Time.unscaledTime < _nextSearch) return null;
            _nextSearch = Time.unscaledTime + 5f;
            try
            {
                WKAssetDatabase db = CL_AssetManager.GetFullCombinedAssetDatabase();
                if (db != null)
                {
                    // Denizens are searched before entities, and the first match in list order
                    // wins.
                    _red = Search(db.denizenPrefabs) ?? Search(db.entityPrefabs);
                    if (_red != null) AwfulBindingsPlugin.Log.LogInfo("Angry: red roach prefab = '" + _red.name + "'");
                    else AngryNames.Note("warning", "no red roach prefab found in the game's databases (check [Angry] RoachNames / RedNames)");
                }
            }
            catch (System.Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Angry: red roach search failed: " + e.Message);
            }
            return _red;
        }

        private static GameObject Search(List<GameObject> list)
        {
            if (list == null) return null;
            foreach (GameObject g in list)
                if (IsRed(g)) return g;
            return null;
        }
    }
}
