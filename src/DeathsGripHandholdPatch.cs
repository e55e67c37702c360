using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    // =====================================================================
    //  WORKSHOP: DEATH'S GRIP
    //
    //  Normal grips become crumbling. When a level's grips are about to be
    //  made, a normal grip's own type is swapped for the game's crumbling
    //  grip, and the table is put back once they are made. Levels the game
    //  built before the toggle was switched on keep their grips until the
    //  next build.
    //
    //  A normal grip is told from a special one by what it does, not by
    //  what it is called: complex holds are recognised by the CL_Handhold
    //  subclass their prefab carries. Levels that need holds left alone
    //  exclude their own grips by name in the settings.
    //
    //  A grip whose type carries no visible model is kept when the settings
    //  ask for it, because it is an invisible grab.
    //
    //  With the toggle off, this patch changes nothing.
    // =====================================================================

    // The scene's grips are made by HandholdManager.LoadHandholds. This
    // rebuilds the type list before that, so the grips it makes are the game's
    // crumbling grips.
    [HarmonyPatch(typeof(HandholdManager), "LoadHandholds")]
    internal static class DeathsGripHandholdPatch
    {
        // Placeholder keys added to the game's table while the holds are
        // made, under names no level uses.
        private const string KeyCopy = "__deathsgrip_copy";
        private const string KeySpawn = "__deathsgrip_spawn";

        // Kept across calls so the diagnostic log shows the table and the
        // per-type verdicts once.
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static readonly Dictionary<HandholdManager.HandholdType, string> TypeVerdicts =
            new Dictionary<HandholdManager.HandholdType, string>();

        private static HandholdManager.HandholdType _source;        // crumbling type the clones are taken from
        private static HandholdManager.HandholdType _copyClone;     // crumbling type that COPIES onto the hold
        private static HandholdManager.HandholdType _spawnClone;    // crumbling type that spawns its OWN prefab

        private static bool _tableLogged;
        private static int _callLogs;

        /// <summary>
        /// Harmony passes __state from here to Finalizer. A null state means nothing was renamed or
        /// added, so Finalizer does nothing.
        /// </summary>
        private static void Prefix(HandholdManager __instance, GameObject g, out HoldSwapState __state)
        {
            // Set first, so every early return below leaves the hold table untouched.
            __state = null;
            try
            {
                if (__instance == null || g == null) return;

                // Checked here, not at mod load, so the toggle answers for
                // every build.
                if (!DeathsGripController.Refresh())
                {
                    // This shares the _callLogs counter with the cap of 40 below, so these
                    // messages use up part of that budget.
                    if (_callLogs < 6)
                    {
                        _callLogs++;
                        AwfulBindingsPlugin.Log.LogInfo(
                            "Death's Grip: holds were made for '" + g.name + "' while the binding was inactive");
                    }
                    return;
                }

                var list = __instance.handholdTypes;
                if (list == null) return;
                if (list.Count == 0) return;

                var td = Traverse.Create(__instance);
                // The dictionary is what the keys are looked up in, so the
                // placeholder keys have to be added to it. If it is empty
                // here, the game's own loader is run now.
                var dict = td.Field("handholdDict").GetValue<Dictionary<string, HandholdManager.HandholdType>>();
                if (dict == null) return;

                // The dictionary may not be filled yet when LoadHandholds runs. Calling the
                // private LoadHandholdTypes fills it so that keys can be resolved and placeholder
                // keys added.
                if (dict.Count == 0)
                {
                    td.Method("LoadHandholdTypes").GetValue();
                    dict = td.Field("handholdDict").GetValue<Dictionary<string, HandholdManager.HandholdType>>();
                    if (dict == null || dict.Count == 0) return;
                }

                if (!_tableLogged)
                {
                    _tableLogged = true;
                    LogTable(list, dict);
                }

                // With no crumbling prefab to be found, the build goes ahead unchanged.
                if (!EnsureClones(list)) return;

                var all = td.Method("TraverseHierarchy", g.transform).GetValue<List<Transform>>();
                if (all == null) return;

                var state = new HoldSwapState { Dict = dict };
                var kept = new Dictionary<string, int>();
                int swapped = 0;

                foreach (Transform t in all)
                {
                    if (t == null) continue;
                    // This match is case-sensitive, so a child named "Handhold" is not treated as
                    // a placeholder.
                    if (!t.name.Contains("handhold")) continue;

                    // Placeholders are named "handhold:key", the key ending at a dot.
                    string[] parts = t.name.Split(':');
                    // A name with no key, or a key the table lacks, falls back to the first type.
                    // Example: "handhold:crumble.001" looks up "crumble", while plain "handhold"
                    // gets list[0].
                    HandholdManager.HandholdType orig = list[0];
                    if (parts.Length > 1)
                    {
                        string key = parts[1].Split('.')[0];
                        if (dict.ContainsKey(key)) orig = dict[key];
                    }

                    string reason;
                    if (!IsNormalGrip(t, orig, out reason))
                    {
                        int n;
                        kept.TryGetValue(reason, out n);
                        kept[reason] = n + 1;
                        continue;
                    }

                    // The spawning type is used when there is no copying type, or when the grip's
                    // own type already spawned its prefab. Every other grip copies onto the
                    // placeholder.
                    bool findPrefab = (_copyClone == null) || orig.spawnPrefab;

                    if (findPrefab)
                    {
                        // A spawned crumbling prefab brings its own model, so
                        // the placeholder's model is noted to be hidden once
                        // the holds are made.
                        foreach (var rend in t.GetComponentsInChildren<Renderer>(true))
                        {
                            if (rend is MeshRenderer || rend is SkinnedMeshRenderer)
                                state.OldVisuals.Add(rend);
                        }
                    }

                    // The old name is recorded before the rename so Finalizer can put it back.
                    state.Renamed.Add(new KeyValuePair<Transform, string>(t, t.name));
                    // The new key has no dot, so the game's key parsing reads it whole.
                    t.name = "handhold:" + (findPrefab ? KeySpawn : KeyCopy);
                    swapped++;
                }

                // Keys are added only when some grip uses them. The flags make sure Finalizer
                // removes only what this call added.
                if (swapped > 0)
                {
                    if (_copyClone != null)
                    {
                        dict[KeyCopy] = _copyClone;
                        state.AddedCopy = true;
                    }
                    dict[KeySpawn] = _spawnClone;
                    state.AddedSpawn = true;
                }

                if (swapped > 0 || kept.Count > 0)
                {
                    if (_callLogs < 40)
                    {
                        _callLogs++;
                        var verdicts = new StringBuilder();
                        foreach (KeyValuePair<string, int> kv in kept)
                            verdicts.Append(kv.Value).Append("x ").Append(kv.Key).Append("; ");
                        AwfulBindingsPlugin.Log.LogInfo(
                            "Death's Grip: '" + g.name + "': " + swapped + " grip(s) now crumbling"
                            + (kept.Count > 0 ? ", kept: " + verdicts : ""));
                    }
                }

                __state = state;
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Death's Grip could not swap the holds: " + e);
                __state = null;
            }
        }

        /// <summary>
        /// As a Harmony finalizer, this runs even when LoadHandholds throws. Returning __exception
        /// lets the game's exception go on unchanged.
        /// </summary>
        private static Exception Finalizer(HoldSwapState __state, Exception __exception)
        {
            if (__state == null) return __exception;
            try
            {
                // Names are restored even after a failure, so the level is never left with the
                // placeholder keys.
                foreach (KeyValuePair<Transform, string> kv in __state.Renamed)
                    if (kv.Key != null) kv.Key.name = kv.Value;

                if (__state.AddedCopy) __state.Dict.Remove(KeyCopy);
                if (__state.AddedSpawn) __state.Dict.Remove(KeySpawn);

                // A grip that spawned the crumbling prefab would otherwise be
                // left with two models. Only done once the holds are known to
                // have been made.
                if (__exception == null)
                {
                    foreach (Renderer rend in __state.OldVisuals)
                        if (rend != null) rend.enabled = false;
                }
            }
            catch (Exception e)
            {
                AwfulBindingsPlugin.Log.LogWarning("Death's Grip could not restore the hold table: " + e);
            }
            return __exception;
        }

        // A normal grip is one whose type passes the verdict below and,
        // when the settings ask for it, has a visible model.
        private static bool IsNormalGrip(Transform placeholder, HandholdManager.HandholdType original, out string reason)
        {
            reason = "";
            // A grip whose type or prefab is missing is always kept.
            if (original == null || original.prefab == null) { reason = "no type"; return false; }

            string verdict = TypeVerdict(original);
            if (verdict != null)
            {
                reason = verdict;
                return false;
            }

            if (DeathsGripConfig.RequireVisibleModel.Value)
            {
                bool visible;
                // A grip that spawns its own prefab carries that prefab's model,
                // so that is what has to be there. Otherwise the placeholder's
                // own model has to be visible.
                if (original.spawnPrefab)
                    visible = original.prefab.GetComponentInChildren<Renderer>(true) != null;
                else
                    visible = HasVisibleRenderer(placeholder);

                if (!visible)
                {
                    reason = "no visible model (invisible grab)";
                    return false;
                }
            }
            return true;
        }

        private static bool HasVisibleRenderer(Transform t)
        {
            foreach (Renderer rend in t.GetComponentsInChildren<Renderer>(false))
            {
                if (rend == null || !rend.enabled) continue;
                if (rend is MeshRenderer || rend is SkinnedMeshRenderer) return true;
            }
            return false;
        }

        // Keyed on the HandholdType, so each type is judged and logged once.
        private static string TypeVerdict(HandholdManager.HandholdType t)
        {
            string cached;
            // An empty string stands for "normal". A type keeps its verdict for the whole session,
            // even if the name settings change later.
            if (TypeVerdicts.TryGetValue(t, out cached))
                return string.IsNullOrEmpty(cached) ? null : cached;

            string reason = Judge(t);
            TypeVerdicts[t] = reason ?? "";
            Note("type:" + t.name, "Death's Grip: handhold type '" + t.name + "' -> "
                + (reason == null ? "normal grip, REPLACED with crumbling" : "kept (" + reason + ")"));
            return reason;
        }

        // Null means normal. The class of the prefab's own CL_Handhold is
        // what says whether the hold is special.
        private static string Judge(HandholdManager.HandholdType t)
        {
            // The order matters: structural reasons come first, then ExcludeNames, then OnlyNames,
            // then the special-hold check. An excluded name wins even when it is also listed in
            // OnlyNames.
            CL_Handhold hold = GetHold(t);
            if (hold == null) return "no CL_Handhold on its prefab";
            if (hold is CL_Handhold_Breakable) return "already crumbles";
            if (hold is CL_Handhold_Rope) return "rope";

            string name = t.name != null ? t.name.ToLowerInvariant() : string.Empty;
            string prefab = t.prefab != null ? t.prefab.name.ToLowerInvariant() : string.Empty;

            // The type name and prefab name are both matched as lowercase substrings. Example:
            // with "Rope, Pipe", the type "PipeGrip" gives "excluded name 'pipe'".
            string hit = FirstMatch(name, DeathsGripConfig.ExcludeNames.Value);
            if (hit == null) hit = FirstMatch(prefab, DeathsGripConfig.ExcludeNames.Value);
            if (hit != null) return "excluded name '" + hit + "'";

            string keep = DeathsGripConfig.OnlyNames.Value;
            // A blank or whitespace-only OnlyNames means no restriction.
            if (!string.IsNullOrEmpty(keep) && keep.Trim().Length > 0
                && FirstMatch(name, keep) == null && FirstMatch(prefab, keep) == null)
                return "not in OnlyNames";

            // A subclass in the prefab is a special hold, kept unless the
            // settings ask for those to be replaced too.
            if (hold.GetType() != typeof(CL_Handhold)
                && !DeathsGripConfig.ReplaceSpecialHolds.Value)
                return "special hold (" + hold.GetType().Name + ")";
            return null;
        }

        private static string FirstMatch(string text, string csv)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(csv)) return null;
            // The caller has already lowered the text, so matching is case-insensitive. Empty
            // terms are skipped, and the first term in list order wins.
            foreach (string part in csv.ToLowerInvariant().Split(','))
            {
                string term = part.Trim();
                if (term.Length > 0 && text.Contains(term)) return term;
            }
            return null;
        }

        // The prefab's own CL_Handhold, on its root or else on a child.
        private static CL_Handhold GetHold(HandholdManager.HandholdType t)
        {
            if (t == null || t.prefab == null) return null;
            CL_Handhold c = t.prefab.GetComponent<CL_Handhold>();
            // The root is checked first, then any child, including inactive ones.
            return c != null ? c : t.prefab.GetComponentInChildren<CL_Handhold>(true);
        }

        // Picks the crumbling grip from the level's own types: one named for
        // crumbling when there is one, otherwise the first type that crumbles.
        private static bool EnsureClones(List<HandholdManager.HandholdType> types)
        {
            // The clones are built once and reused for later builds. Unity's null check treats a
            // destroyed prefab as null, which forces a rebuild.
            if (_spawnClone != null && _spawnClone.prefab != null) return true;

            HandholdManager.HandholdType crumble = null;
            foreach (HandholdManager.HandholdType ht in types)
            {
                if (ht == null) continue;
                if (!(GetHold(ht) is CL_Handhold_Breakable)) continue;
                // A breakable type named with "crumb" wins outright. Otherwise the first breakable
                // type in list order is used.
                if (ht.name != null && ht.name.ToLowerInvariant().Contains("crumb"))
                {
                    crumble = ht;
                    break;
                }
                if (crumble == null) crumble = ht;
            }

            GameObject prefab = crumble != null ? crumble.prefab : null;

            // No loaded hold type crumbles: a crumbling prefab that is loaded
            // but belongs to no scene is used instead.
            if (prefab == null)
            {
                // This also returns assets and inactive objects, which is what allows prefab
                // templates to be found.
                CL_Handhold_Breakable[] found = Resources.FindObjectsOfTypeAll<CL_Handhold_Breakable>();
                for (int i = 0; i < found.Length; i++)
                {
                    if (found[i] == null) continue;
                    if (found[i].gameObject.scene.IsValid()) continue; // a level's own object, not a template
                    prefab = found[i].gameObject;
                    break;
                }
            }

            if (prefab == null)
            {
                Note("nocrumble", "Death's Grip: no crumbling handhold found, nothing is replaced.");
                return false;
            }

            // Stays null when the prefab came from the fallback search.
            _source = crumble;

            // Two types are registered, because a prefab's components go
            // where the prefab itself carries them:
            //
            //  - A crumbling prefab whose CL_Handhold_Breakable is on the ROOT can
            //    be copied onto the level's own hold, which keeps its model.
            //
            //  - When the component is on a CHILD the root is an empty container,
            //    and copying that would leave a grip with NO MODEL. So those holds
            //    SPAWN the prefab instead.
            _spawnClone = new HandholdManager.HandholdType
            {
                name = "deathsgrip_spawn",
                prefab = prefab,
                spawnPrefab = true
            };
            bool rootIsCrumbling = prefab.GetComponent<CL_Handhold_Breakable>() != null;
            _copyClone = rootIsCrumbling ? new HandholdManager.HandholdType
            {
                name = "deathsgrip_copy",
                prefab = prefab,
                spawnPrefab = false
            } : null;

            Note("crumble", "Death's Grip: crumbling hold = prefab '" + prefab.name + "'"
                + (crumble != null ? " (handhold type '" + crumble.name + "', "
                    + (crumble.spawnPrefab ? "spawns prefab" : "copies components") + ")" : "")
                + "; components " + (rootIsCrumbling
                    ? "on the root, so holds keep their own model"
                    : "on a child, so the crumbling model is spawned instead"));
            return true;
        }

        private static void LogTable(
            List<HandholdManager.HandholdType> types,
            Dictionary<string, HandholdManager.HandholdType> dict)
        {
            // Runs before any placeholder key is added, so only the game's own keys are listed.
            var keys = new List<string>(dict.Keys);
            AwfulBindingsPlugin.Log.LogInfo(
                "Death's Grip: the game knows " + types.Count + " handhold type(s); placeholder keys: "
                + string.Join(", ", keys.ToArray())
                + "; default (no key) = '" + (types[0] != null ? types[0].name : "?") + "'");

            foreach (HandholdManager.HandholdType ht in types)
            {
                if (ht == null) continue;
                CL_Handhold h = GetHold(ht);
                bool hasModel = ht.prefab != null
                    && ht.prefab.GetComponentInChildren<Renderer>(true) != null;
                AwfulBindingsPlugin.Log.LogInfo(
                    "Handhold type: '" + ht.name + "' ["
                    + (h != null ? h.GetType().Name : "no CL_Handhold") + ", "
                    + (ht.spawnPrefab ? "spawns prefab" : "copies components")
                    + ", prefab " + (hasModel ? "has" : "has no") + " model]");
            }
        }

        private static void Note(string key, string message)
        {
            // HashSet.Add returns false for a key already seen, so each message is logged once.
            if (Logged.Add(key)) AwfulBindingsPlugin.Log.LogInfo(message);
        }
    }
}
