/*
 * Builds the Love perk at runtime and adds it to the game's combined perk asset list each time
 * that list is assembled, so perk machines can offer it. Love.Get is the single entry point: it
 * builds the perk once, keeps retrying the card-frame copy until other perks are loaded, and
 * returns the perk only once its spawn settings exist. On the unstable pool, the page patch copies
 * each page's required tags onto the perk before cards are generated. LoveController applies the
 * effect: while the perk is held it forces the no-target flag and scales down speed fields on
 * matching denizens, then restores both when the perk is gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio
{
    /// <summary>
    /// Love: while held, denizens will never target you and the major ones
    /// move slower. A removal timer takes it away again after the configured
    /// duration.
    /// </summary>
    internal static class Love
    {
        /// <summary>
        /// Matched against each held perk's id in LoveController.HasPerk, and skipped by
        /// CopyVisuals when it looks for a frame to copy.
        /// </summary>
        internal const string PerkId = "calrotro_love";
        internal const string Description =
            "+ Denizens no longer target you.\n+ Major Denizens are slower.\n- Lasts Ten Minutes.";

        /// <summary>
        /// Cached after the first successful build, so later config changes to pool, cost, duration
        /// or weight don't alter this instance.
        /// </summary>
        private static Perk _perk;
        /// <summary>
        /// Stays false while CopyVisuals reports that no other perks are loaded, so Get retries the
        /// copy on every call.
        /// </summary>
        private static bool _visualsDone;
        /// <summary>
        /// Keeps the waiting warning to a single log line.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// When true, LovePoolPatch leaves the asset list untouched.
        /// </summary>
        internal static bool SuppressPool;

        internal static bool UsesUnstablePool
        {
            get
            {
                // An empty or null value trims to "", which is not "standard", so it counts as
                // unstable. " Standard " trims and matches, so it selects the standard pool.
                return !string.Equals((LoveConfig.Pool.Value ?? "").Trim(), "standard",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns null rather than a half-made perk. A build that throws is logged, and because
        /// _perk stays null it is retried on the next call. After that, the perk is held back until
        /// CopyVisuals succeeds and SafeForPool sees spawn settings.
        /// </summary>
        internal static Perk Get()
        {
            if (_perk == null)
            {
                try { _perk = Build(); _visualsDone = false; }
                catch (Exception e)
                {
                    AwfulBindingsPlugin.Log.LogError("Failed to build Love: " + e);
                    return null;
                }
            }
            if (!_visualsDone)
                _visualsDone = CopyVisuals(_perk);
            if (_visualsDone && SafeForPool(_perk))
                return _perk;
            if (!_warned)
            {
                _warned = true;
                AwfulBindingsPlugin.Log.LogWarning(
                    "Love: waiting for vanilla perks to copy the card frame from.");
            }
            return null;
        }

        private static Perk Build()
        {
            // Read once, so that type, pool and tags all agree within this build.
            bool unstable = UsesUnstablePool;
            Perk p = ScriptableObject.CreateInstance<Perk>();
            p.name = PerkId;
            p.id = PerkId;
            p.title = "Love";
            p.description = Description;
            p.flavorText = "";
            // Unstable gives Timed and standard gives Scavenger. CopyVisuals looks for this same
            // type when picking a frame.
            p.perkType = unstable ? Perk.PerkType.Timed : Perk.PerkType.Scavenger;
            p.spawnPool = unstable ? Perk.PerkPool.Unstable : Perk.PerkPool.Standard;
            p.competitive = false;
            p.removeOnCleanse = false;
            // A negative configured cost becomes 0.
            p.cost = Mathf.Max(0, LoveConfig.Cost.Value);
            p.spawnInEndless = true;
            p.canStack = false;
            p.stackMax = 1;
            // A flat curve of value 1 across 0..1.
            p.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);
            p.useBuff = false;
            p.buff = new BuffContainer { id = "", desc = "", buffs = new List<BuffContainer.Buff>() };
            p.useBaseBuff = false;
            p.baseBuff = null;
            p.buffMultiplier = 1f;
            p.unlockProgressionID = "";
            p.unlockXP = 0;
            p.icon = AwfulBindingsPlugin.LoadSprite("love_icon.png");
            p.perkCard = AwfulBindingsPlugin.LoadSprite("love_card.png");

            // Any public List<> field still null on the new instance gets an empty list of its own
            // type. Fields that already hold a list are left as they are.
            foreach (FieldInfo f in typeof(Perk).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (f.FieldType.IsGenericType
                    && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)
                    && f.GetValue(p) == null)
                    f.SetValue(p, Activator.CreateInstance(f.FieldType));
            }
            if (p.tags == null) p.tags = new List<string>();
            // Unstable adds "unstable" plus each comma-separated UnstableSlotTags entry, trimmed,
            // with blanks dropped. With the default this gives "unstable" and "unstable-timed".
            // AddTag keeps each tag only once.
            if (unstable)
            {
                AddTag(p, "unstable");
                foreach (string tag in (LoveConfig.SlotTags.Value ?? "")
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (tag.Trim().Length > 0) AddTag(p, tag.Trim());
            }
            else
            {
                AddTag(p, "standard");
            }

            // the timer itself
            p.modules.Add(new PerkModule_RemovalTimer
            {
                removeTime = Mathf.Max(1f, LoveConfig.DurationSeconds.Value)
            });

            // Must run before the perk is handed out, because SafeForPool refuses the perk while
            // spawnSettings is null. The removal timer above is floored at 1 second, so a
            // DurationSeconds of 0 gives 1.
            MakeSpawnSettings(p);
            // The instance comes from CreateInstance rather than a loaded asset, so these flags
            // keep it alive through scene loads and unused-asset unloads.
            p.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(p);
            AwfulBindingsPlugin.Log.LogInfo("Built perk '" + PerkId + "' ("
                + (unstable ? "unstable" : "standard") + " pool, tags: "
                + string.Join(", ", p.tags.ToArray()) + ", "
                + LoveConfig.DurationSeconds.Value.ToString("0") + "s)");
            return p;
        }

        /// <summary>
        /// Creates the tag list if it is missing and adds the tag only if absent. LovePagePatch
        /// also uses this.
        /// </summary>
        internal static void AddTag(Perk perk, string tag)
        {
            if (perk.tags == null) perk.tags = new List<string>();
            if (!perk.tags.Contains(tag)) perk.tags.Add(tag);
        }

        /// <summary>
        /// Returns false only when no loaded perk other than Love and the two other skipped ids
        /// exists, which makes Get try again later. Otherwise it takes the first framed perk of the
        /// wanted type, or failing that the first framed perk that is neither Cursed nor Temporary.
        /// It copies iconMat and perkFrame only where Love's own field is still null. Finding no
        /// framed perk still returns true, so the copy is not retried and the card stays frameless.
        /// </summary>
        private static bool CopyVisuals(Perk perk)
        {
            Perk matchType = null, any = null;
            bool sawAny = false;
            Perk.PerkType want = UsesUnstablePool ? Perk.PerkType.Timed : Perk.PerkType.Scavenger;
            foreach (Perk o in Resources.FindObjectsOfTypeAll<Perk>())
            {
                if (o == null || o == perk) continue;
                if (o.id == PerkId || o.id == "calrotro_hoarders_delight" || o.id == "calrotro_infinite_finite") continue;
                sawAny = true;
                if (o.perkFrame == null) continue;
                if (o.perkType == want) { matchType = o; break; }
                if (any == null && o.perkType != Perk.PerkType.Cursed && o.perkType != Perk.PerkType.Temporary)
                    any = o;
            }
            if (!sawAny) return false;
            Perk src = matchType ?? any;
            if (src == null)
            {
                AwfulBindingsPlugin.Log.LogWarning("Love: no vanilla perk with a card frame found; the card will have no frame.");
                return true;
            }
            foreach (string name in new[] { "iconMat", "perkFrame" })
            {
                FieldInfo f = typeof(Perk).GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (f != null && f.GetValue(perk) == null) f.SetValue(perk, f.GetValue(src));
            }
            AwfulBindingsPlugin.Log.LogInfo("Love: card frame copied from '" + src.id + "'");
            return true;
        }

        /// <summary>
        /// Creates spawnSettings through reflection when it is absent; the true argument permits a
        /// non-public constructor. It then sets spawnChance to SpawnWeight floored at 0, so -2
        /// gives 0, and sets chanceMultiplier to 1. If Perk has no public spawnSettings field,
        /// nothing is set and SafeForPool keeps Get returning null.
        /// </summary>
        private static void MakeSpawnSettings(Perk perk)
        {
            FieldInfo sf = typeof(Perk).GetField("spawnSettings", BindingFlags.Public | BindingFlags.Instance);
            if (sf == null) return;
            object settings = sf.GetValue(perk);
            if (settings == null)
            {
                settings = Activator.CreateInstance(sf.FieldType, true);
                sf.SetValue(perk, settings);
            }
            SetFloat(settings, "spawnChance", Mathf.Max(0f, LoveConfig.SpawnWeight.Value));
            SetFloat(settings, "chanceMultiplier", 1f);
        }

        /// <summary>
        /// Writes only when the named field exists and is a float, and skips silently otherwise.
        /// </summary>
        private static void SetFloat(object target, string name, float value)
        {
            FieldInfo f = target.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(float)) f.SetValue(target, value);
        }

        /// <summary>
        /// True only when Perk has a spawnSettings field and that field is set on this perk.
        /// </summary>
        private static bool SafeForPool(Perk perk)
        {
            FieldInfo sf = typeof(Perk).GetField("spawnSettings", BindingFlags.Public | BindingFlags.Instance);
            return perk != null && sf != null && sf.GetValue(perk) != null;
        }
    }

    /// <summary>Puts Love into the machine pool the chosen option lives in (either or).</summary>
    [HarmonyPatch(typeof(CL_AssetManager), "GetFullCombinedAssetDatabase")]
    internal static class LovePoolPatch
    {
        /// <summary>
        /// Counts insertions only so that the first one can be logged.
        /// </summary>
        private static int _added;

        /// <summary>
        /// Runs after the game assembles its combined asset database. Love is inserted at index 0,
        /// and the Contains check prevents a second copy when the same list is returned again. It
        /// does nothing while disabled, while suppressed, or while Get still returns null.
        /// </summary>
        static void Postfix(ref WKAssetDatabase __result)
        {
            if (LoveConfig.Enabled == null || !LoveConfig.Enabled.Value) return;
            if (__result == null || __result.perkAssets == null || Love.SuppressPool) return;
            Perk p = Love.Get();
            if (p == null || __result.perkAssets.Contains(p)) return;
            __result.perkAssets.Insert(0, p);
            if (++_added == 1)
                AwfulBindingsPlugin.Log.LogInfo("Love: added to the perk pool (it can now show up in perk machines).");
        }
    }

    [HarmonyPatch(typeof(App_PerkPage), "GenerateCards")]
    internal static class LovePagePatch
    {
        /// <summary>
        /// Before cards are generated, this adds every tag the page requires to Love. It runs only
        /// on unstable-pool setups and only on pages whose perkPageType converts to 1. Added tags
        /// are never removed, so they build up across pages. Any exception is swallowed so that
        /// card generation still runs.
        /// </summary>
        static void Prefix(App_PerkPage __instance)
        {
            try
            {
                if (LoveConfig.Enabled == null || !LoveConfig.Enabled.Value || !Love.UsesUnstablePool) return;
                Perk p = Love.Get();
                if (p == null) return;
                if (Convert.ToInt32(Traverse.Create(__instance).Field("perkPageType").GetValue()) != 1) return;
                List<string> required = __instance.requiredPerkTags;
                if (required == null) return;
                foreach (string tag in required) Love.AddTag(p, tag);
            }
            catch { }
        }
    }

    /// <summary>
    /// The whole effect: while Love is held, the game's no-target flag is set
    /// and the major denizens get their speed fields scaled down, which is
    /// undone when Love ends.
    /// </summary>
    internal sealed class LoveController : MonoBehaviour
    {
        /// <summary>
        /// Float fields tried by name on the denizen and on its movement objects. Names that are
        /// missing, or that aren't floats, are skipped.
        /// </summary>
        private static readonly string[] SpeedFields = new[]
        {
            "speed", "moveSpeedMax", "maxSpeed", "flySpeed", "flySpeedClamp",
            "crawlSpeed", "wanderSpeed", "startSpeed", "lurchSpeed", "handSpeed"
        };

        /// <summary>
        /// True from the first frame the perk is seen held until the frame it is gone. While true,
        /// the saved no-target value still needs restoring.
        /// </summary>
        private bool _active;
        private bool _previousNoTarget;
        /// <summary>
        /// Counts down in unscaled time, so ScanDenizens runs at most once a second, even while the
        /// time scale is 0.
        /// </summary>
        private float _scanTimer;

        /// <summary>
        /// A failed player lookup counts as not holding the perk. On the first held frame the
        /// current no-target value is saved, and the flag is then written true on every held frame.
        /// Losing the perk, dying or the player disappearing restores the saved value and every
        /// slowed speed.
        /// </summary>
        void Update()
        {
            ENT_Player player = null;
            try { player = ENT_Player.GetPlayer(); } catch { }
            bool holding = player != null && !player.dead && HasPerk(player);

            if (holding)
            {
                if (!_active)
                {
                    _active = true;
                    _previousNoTarget = CL_GameManager.noTarget;
                    AwfulBindingsPlugin.Log.LogInfo("Love active: denizens won't target you");
                }
                CL_GameManager.noTarget = true;
                _scanTimer -= Time.unscaledDeltaTime;
                if (_scanTimer <= 0f) { _scanTimer = 1f; ScanDenizens(); }
            }
            else if (_active)
            {
                _active = false;
                CL_GameManager.noTarget = _previousNoTarget;
                RestoreAll();
                AwfulBindingsPlugin.Log.LogInfo("Love ended");
            }
        }

        /// <summary>
        /// If the controller is destroyed mid-effect, the flag and the recorded speeds are restored
        /// as well.
        /// </summary>
        void OnDestroy()
        {
            if (_active) CL_GameManager.noTarget = _previousNoTarget;
            RestoreAll();
        }

        private void ScanDenizens()
        {
            // With SlowAmount 0.35 the factor is 0.65. Values above 0.95 still leave 5% of speed,
            // and negative values give a factor of 1, meaning no slowing.
            float factor = 1f - Mathf.Clamp(LoveConfig.SlowAmount.Value, 0f, 0.95f);
            string[] majors = Split(LoveConfig.MajorDenizens.Value);

            // forget denizens that despawned
            List<int> gone = new List<int>();
            // Owner == null is true once the Unity object is destroyed, so records for denizens
            // gone since the last scan are dropped without restoring. Their keys are gathered
            // first because the dictionary can't change while it is being enumerated.
            foreach (KeyValuePair<int, Slowed> kv in _slowed)
                if (kv.Value.Owner == null) gone.Add(kv.Key);
            foreach (int id in gone) _slowed.Remove(id);

            // Denizens slowed before an InvalidOperationException are already stored in _slowed,
            // so the remaining ones are picked up on the next scan.
            try
            {
                IEnumerable entities = GameEntity.entities;
                if (entities == null) return;
                foreach (object o in entities)
                {
                    Denizen d = o as Denizen;
                    // A dead denizen is skipped, but one that was slowed earlier and has since
                    // died keeps its record.
                    if (d == null || d.dead) continue;
                    string type = d.GetType().Name;
                    if (!IsMajor(type, majors)) continue;
                    int id = d.GetInstanceID();
                    // Each instance is slowed only once. Repeating the scale every second would
                    // compound it, for example 10, then 6.5, then 4.2.
                    if (_slowed.ContainsKey(id)) continue;
                    _slowed[id] = Slow(d, factor, type);
                }
            }
            catch (InvalidOperationException) { }    // the list changed while scanning
        }

        /// <summary>
        /// Scales speed fields on the denizen, on its movement module, and on baseMovementModule
        /// when that is a different object, recording every original value. The first denizen of
        /// each type name logs which fields changed, or that none were found.
        /// </summary>
        private Slowed Slow(Denizen d, float factor, string typeName)
        {
            Slowed record = new Slowed { Owner = d };
            Collect(d, factor, record.Entries);
            object movement = null;
            try { movement = d.GetMovementModule(); } catch { }
            if (movement != null) Collect(movement, factor, record.Entries);
            FieldInfo bf = d.GetType().GetField("baseMovementModule",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (bf != null)
            {
                object baseComponent = bf.GetValue(d);
                // This reference check prevents the same module from being scaled twice.
                if (baseComponent != null && baseComponent != movement)
                    Collect(baseComponent, factor, record.Entries);
            }
            if (_logged.Add(typeName))
            {
                List<string> names = new List<string>();
                foreach (Entry e in record.Entries) names.Add(e.Target.GetType().Name + "." + e.Field.Name);
                AwfulBindingsPlugin.Log.LogInfo("Love: slowing " + typeName + " ("
                    + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "no speed fields found, can't slow it") + ")");
            }
            return record;
        }

        /// <summary>
        /// Only positive float fields are changed. Each original value is stored before the field
        /// is set to value times factor, so speed 10 becomes 6.5 at factor 0.65.
        /// </summary>
        private static void Collect(object target, float factor, List<Entry> entries)
        {
            foreach (string name in SpeedFields)
            {
                FieldInfo f = target.GetType().GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null || f.FieldType != typeof(float)) continue;
                float v = (float)f.GetValue(target);
                if (v <= 0f) continue;
                entries.Add(new Entry { Target = target, Field = f, Original = v });
                f.SetValue(target, v * factor);
            }
        }

        /// <summary>
        /// Writes back each recorded original value rather than dividing the current value by the
        /// factor. Records whose denizen was destroyed are skipped, and each write is guarded so
        /// one failure doesn't stop the rest. Clearing the records means the next activation slows
        /// everything from scratch.
        /// </summary>
        private void RestoreAll()
        {
            foreach (Slowed record in _slowed.Values)
            {
                if (record.Owner == null) continue;
                foreach (Entry e in record.Entries)
                {
                    try { e.Field.SetValue(e.Target, e.Original); } catch { }
                }
            }
            _slowed.Clear();
        }

        private sealed class Entry
        {
            public object Target;
            public FieldInfo Field;
            public float Original;
        }

        private sealed class Slowed
        {
            public Denizen Owner;
            public List<Entry> Entries = new List<Entry>();
        }

        /// <summary>
        /// Keyed by Unity instance ID, giving one record per denizen.
        /// </summary>
        private readonly Dictionary<int, Slowed> _slowed = new Dictionary<int, Slowed>();
        /// <summary>
        /// Type names that Slow has already logged.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>
        /// Lowercases the text, splits on commas, trims each part and drops blanks. Null or empty
        /// input gives an empty array, so no denizen counts as major.
        /// </summary>
        private static string[] Split(string csv)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(csv))
                foreach (string p in csv.ToLowerInvariant()
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (p.Trim().Length > 0) parts.Add(p.Trim());
            return parts.ToArray();
        }

        /// <summary>
        /// A substring test on the lowercased type name against each entry.
        /// </summary>
        private static bool IsMajor(string typeName, string[] majors)
        {
            string t = typeName.ToLowerInvariant();
            foreach (string m in majors) if (t.Contains(m)) return true;
            return false;
        }

        /// <summary>
        /// A null perk list counts as not holding the perk.
        /// </summary>
        private static bool HasPerk(ENT_Player p)
        {
            IEnumerable list = p.perks;
            if (list == null) return false;
            foreach (object o in list)
            {
                Perk perk = o as Perk;
                if (perk != null && perk.id == Love.PerkId) return true;
            }
            return false;
        }
    }
}
