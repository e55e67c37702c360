/*
 * Registers a fixed list of bindings and trinkets with the trinket framework, and gives each one a
 * Perk built in code whose buffs hold marker ids. Awake binds every config section first, then
 * registers each BindingDef with its embedded icon and a perk factory, adds the behaviour
 * controllers, and applies each Harmony patch class separately. Perks are built on first request
 * and cached by id. A postfix on the asset manager's perk lookup falls back to TryGetPerk, so ids
 * the game does not know resolve to these cached perks. PistolPackItems finds the start handgun
 * and its ammo by scoring the asset database's item prefabs, retrying at most every two seconds
 * until both are found.
 */
using BepInEx;
using TrinketAndBindingFramework;
using HarmonyLib;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Configuration;
using System.IO;
using System;
using UnityEngine;
using System.Linq;

namespace ObbeVio
{
    // ------------------------------------------------------------
    // PistolPackItems: Pistol Pack's start items (the handgun + magazines).
    //
    // The gun is looked for among the game's own items. The ammo is looked for
    // by the gun's own ammo tag (HandItem_Shoot.ammoTag), falling back to its
    // name. Everything is resolved lazily from the loaded asset database and
    // cached. Nothing is harmed if a lookup fails.
    // ------------------------------------------------------------
    internal static class PistolPackItems
    {
        /// <summary>
        /// Cached prefab. It stays null until a lookup succeeds, and once both prefabs are set Find
        /// stops scanning for good.
        /// </summary>
        private static UnityEngine.GameObject _gun;
        private static UnityEngine.GameObject _ammo;
        /// <summary>
        /// Unscaled-time moment before which Find will not scan again. This limits database scans
        /// to one every 2 seconds while a prefab is still missing.
        /// </summary>
        private static float _nextTry;
        /// <summary>
        /// Makes the dump of every item prefab name happen once per session instead of on every
        /// failed retry.
        /// </summary>
        private static bool _loggedMissing;

        /// <summary>
        /// Each read calls Find first, so reading Gun or Ammo may trigger a database scan. They
        /// still return null until a lookup succeeds.
        /// </summary>
        internal static UnityEngine.GameObject Gun { get { Find(); return _gun; } }
        internal static UnityEngine.GameObject Ammo { get { Find(); return _ammo; } }

        /// <summary>Is this prefab one of our two items?</summary>
        internal static bool IsOurs(UnityEngine.GameObject go)
        {
            // Compares only against the cached fields and does not call Find. Before the lookup
            // has run it returns false for every non-null prefab.
            return go != null && (go == _gun || go == _ammo);
        }

        /// <summary>Start inventory: the HANDGUN itself plus the configured number of magazines.</summary>
        internal static List<Item_Object> StartItems()
        {
            // Always returns a list, never null. If the gun is missing the list is empty and no
            // ammo is added either.
            var list = new List<Item_Object>();
            var gun = Gun;

            if (gun == null)
            {
                AwfulBindingsPlugin.Log.LogError("Pistol Pack: could not find the game's handgun, so no items are granted.");
                return list;
            }

            var gunComp = gun.GetComponent<Item_Object>();
            // A gun prefab without Item_Object adds no gun entry, but the magazines below are
            // still granted.
            if (gunComp != null) list.Add(gunComp);

            var ammo = Ammo;
            // A negative config value is clamped to 0. With StartMags = 2 and both prefabs found,
            // the list is [gun, ammo, ammo], and the same ammo Item_Object reference appears
            // twice.
            int mags = Mathf.Max(0, PistolPackConfig.StartMags.Value);

            if (ammo != null)
            {
                var ammoComp = ammo.GetComponent<Item_Object>();
                // The loop also stops at once if the ammo prefab has no Item_Object, so in that
                // case no magazines are granted.
                for (int i = 0; i < mags && ammoComp != null; i++) list.Add(ammoComp);
            }
            else if (mags > 0)
                AwfulBindingsPlugin.Log.LogWarning("Pistol Pack: could not find the ammo item, so no starting mags are granted.");

            return list;
        }

        // ----- lookup -----

        private static string Norm(string s)
        {
            // Lowercases and keeps only letters and digits, so "Item_Handgun" becomes
            // "itemhandgun". Null or empty input gives "".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var ch in s.ToLowerInvariant())
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        private static bool ContainsAny(string text, params string[] words)
        {
            // Plain substring test. The text is expected to be normalised already and the words
            // lowercase, and "mag" also matches inside "magazine".
            foreach (var w in words) if (text.Contains(w)) return true;
            return false;
        }

        /// <summary>An item's identifying name, normalised for matching.</summary>
        private static string NameOf(UnityEngine.GameObject go, Item item)
        {
            // Joins the item's prefab name, display name and GameObject name. Norm removes the
            // spaces, so a match can span the boundary between two names.
            return Norm(item.prefabName + " " + item.itemName + " " + go.name);
        }

        private static void Find()
        {
            // Returns at once only when both prefabs are cached. A found gun with missing ammo
            // still lets FindAmmo retry.
            if (_gun != null && _ammo != null) return;
            // Unscaled time keeps the throttle running while the game is paused with timeScale 0.
            if (Time.unscaledTime < _nextTry) return;
            // The next retry time is set before fetching the database, so a failed or empty fetch
            // also waits 2 seconds.
            _nextTry = Time.unscaledTime + 2.0f;

            WKAssetDatabase db = null;
            // Any exception is swallowed and treated the same as a database that has not loaded
            // yet.
            try { db = CL_AssetManager.GetFullCombinedAssetDatabase(); } catch { }
            if (db == null || db.itemPrefabs == null || db.itemPrefabs.Count == 0) return;

            // Ammo is searched only after the gun is known, because FindAmmo uses the ammo tag
            // learned from the gun and skips the gun prefab itself.
            if (_gun == null) FindGun(db);
            if (_gun != null && _ammo == null) FindAmmo(db);

            if (_gun == null || _ammo == null)
            {
                if (!_loggedMissing)
                {
                    _loggedMissing = true;
                    var names = new List<string>();
                    foreach (var p in db.itemPrefabs)
                    {
                        if (p == null) continue;
                        var ci = p.GetComponent<Item_Object>();
                        // Uses the item data's prefab name when there is one, otherwise the
                        // GameObject name, so the logged list matches what the name checks compare
                        // against.
                        names.Add(ci != null && ci.itemData != null ? ci.itemData.prefabName : p.name);
                    }
                    AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: item prefabs in the game: " + string.Join(", ", names.ToArray()));
                }
            }
        }

        /// <summary>
        /// Written only by FindGun. While it is empty, FindAmmo cannot use tags and falls back to
        /// matching ammo-like names.
        /// </summary>
        private static string _ammoTag = "";     // the ammo item's tag, learned from the gun

        private static void FindGun(WKAssetDatabase db)
        {
            // Explicit config value first.
            string configured = PistolPackConfig.GunName.Value;
            // An empty or null config value normalises to "", and the defaults below are then
            // used.
            string gunKey = Norm(configured);

            // "itemhandgun" is the game's own handgun item id, so it's a safe default to prefer.
            string wanted = gunKey.Length > 0 ? gunKey : "itemhandgun";
            string loose = gunKey.Length > 0 ? gunKey : "handgun";

            // best starts at -1, and equal scores are skipped, so a candidate scoring -1 can never
            // be picked.
            int best = -1;
            HandItem_Shoot bestHand = null;

            foreach (var prefab in db.itemPrefabs)
            {
                if (prefab == null) continue;
                var comp = prefab.GetComponent<Item_Object>();
                if (comp == null || comp.itemData == null) continue;
                var it = comp.itemData;

                var shoot = it.handItemAsset as HandItem_Shoot;
                bool isGunHand = shoot != null;
                // Counts as ammo-using only when the shoot asset has useAmmo on and a non-empty
                // ammo tag.
                bool usesAmmo = isGunHand && shoot.useAmmo && !string.IsNullOrEmpty(shoot.ammoTag);

                string n = NameOf(prefab, it);
                // The exact match is tried against both the item's prefab name and the GameObject
                // name, each normalised.
                bool exactPrefabName = Norm(it.prefabName) == wanted || Norm(prefab.name) == wanted;
                bool nameLike = n.Contains(loose);

                // Example with the default config: "Item_Handgun" normalises to "itemhandgun" and
                // scores 120. A shooter named "Item_Flaregun" that uses ammo misses both name
                // checks, has no "pistol", contains "flare" and scores 0. Any other ammo-using
                // shooter scores 10. With a gun name set in config, only exact or name-like
                // shooters score above -1.
                int score;
                if (exactPrefabName) score = 120;                       // the game's own "itemhandgun"
                else if (nameLike && isGunHand) score = usesAmmo ? 100 : 90;
                else if (gunKey.Length > 0 || !usesAmmo) score = -1;    // ammo-less gun, or nothing useful
                else if (ContainsAny(n, "pistol")) score = 95;          // a pistol by name
                // never grant something that happens to shoot — those are secondary abilities
                else if (ContainsAny(n, "flare", "cryo", "spear", "grapple", "harpoon", "rebar", "piton", "crossbow")) score = 0;
                else score = 10;                                         // some other gun
                // Log what the search turned up so a miss is easy to diagnose.
                if (exactPrefabName || nameLike || usesAmmo)
                    AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: gun candidate '" + it.prefabName + "' ('" + it.itemName + "'), HandItem_Shoot=" + (shoot != null) +
                        ", useAmmo=" + (shoot != null && shoot.useAmmo) + ", ammo tag '" + (shoot != null ? shoot.ammoTag : "") + "', score " + score);

                // Ties keep the earlier prefab, so among equal scores the first one in database
                // order wins.
                if (score <= best) continue;
                best = score;
                _gun = prefab;
                bestHand = shoot;
            }

            // Fall back to a direct prefab-name lookup if nothing scored.
            if (_gun == null || best < 10)
            {
                _gun = null;
                // The configured name is trimmed but not normalised here, because it is passed as
                // a prefab name as typed. The default is "Item_Handgun".
                string[] guns = string.IsNullOrWhiteSpace(configured) ? new[] { "Item_Handgun" } : new[] { configured.Trim() };
                foreach (var g in guns)
                {
                    try
                    {
                        // Lookup failures throw or return null, and either way the next name is
                        // tried.
                        var found = CL_AssetManager.GetAssetGameObject(g, "");
                        var comp = found != null ? found.GetComponent<Item_Object>() : null;
                        if (comp != null) { _gun = found; bestHand = comp.itemData != null ? comp.itemData.handItemAsset as HandItem_Shoot : null; AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: found '" + g + "' by prefab name"); break; }
                    }
                    catch { }
                }
                // Leaves _gun null and _ammoTag unchanged, so Find will try the whole search again
                // after its 2 second wait.
                if (_gun == null) return;
            }

            // A gun found without a HandItem_Shoot gets an empty tag, which sends FindAmmo to name
            // matching.
            _ammoTag = bestHand != null && bestHand.ammoTag != null ? bestHand.ammoTag : "";
            AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: gun = '" + _gun.GetComponent<Item_Object>().itemData.prefabName + "', ammo tag '" + _ammoTag + "'");

            if (_ammoTag.Length == 0)
                AwfulBindingsPlugin.Log.LogWarning("Pistol Pack: the gun reports no ammo tag, so the ammo item is matched by name instead.");
        }

        private static void FindAmmo(WKAssetDatabase db)
        {
            // Same shape as FindGun. A configured name overrides the default exact match and also
            // turns off tag scoring.
            string configured = PistolPackConfig.AmmoName.Value;
            string ammoKey = Norm(configured);
            string wanted = ammoKey.Length > 0 ? ammoKey : "item10mmammo";     // the game's own ammo item

            // Starts at -1 so that only candidates scoring 0 or more can replace it.
            int best = -1;

            foreach (var prefab in db.itemPrefabs)
            {
                // Skipping the gun stops a gun that carries its own ammo tag from being chosen as
                // its ammo.
                if (prefab == null || prefab == _gun) continue;
                var comp = prefab.GetComponent<Item_Object>();
                if (comp == null || comp.itemData == null) continue;
                var it = comp.itemData;

                string n = NameOf(prefab, it);
                bool exactPrefabName = Norm(it.prefabName) == wanted || Norm(prefab.name) == wanted;
                // The tag is checked in three places: the item's tag list, its single itemTag, and
                // an attached tagger component. All three count only when a tag was learned.
                bool tagged = _ammoTag.Length > 0 && (it.HasTag(_ammoTag) || it.itemTag == _ammoTag ||
                              (comp.tagger != null && comp.tagger.HasTag(_ammoTag)));

                // Example with the tag known and no config: a tagged "Item_Ammo_Box" normalises to
                // "itemammobox", contains "ammo" and scores 100. A tagged item with no ammo-like
                // name scores 50. An untagged item scores -1 whatever its name, because the last
                // branch needs the tag to be unknown.
                int score = -1;
                if (exactPrefabName) score = 120;               // the game's own "item10mmammo"
                else if (ammoKey.Length > 0) score = n.Contains(ammoKey) ? 100 : -1;
                // carries the gun's ammo tag: best when it is also named like ammo
                else if (tagged) score = ContainsAny(n, "ammo", "mag", "clip", "bullet") ? 100 : 50;
                else if (_ammoTag.Length == 0 && ContainsAny(n, "ammo", "clip", "bullet", "magazine")) score = 20;

                // Ties keep the first candidate found, the same as in FindGun.
                if (score <= best) continue;
                best = score;
                _ammo = prefab;
            }

            // Fall back to a direct prefab-name lookup.
            if (_ammo == null)
            {
                // Without a configured name, both listed spellings are tried in order, and the
                // first one that has an Item_Object wins.
                string[] ammos = string.IsNullOrWhiteSpace(configured) ? new[] { "Item_10mm_ammo", "Item_10mm_Ammo" } : new[] { configured.Trim() };
                foreach (var a in ammos)
                {
                    try
                    {
                        var found = CL_AssetManager.GetAssetGameObject(a, "");
                        if (found != null && found.GetComponent<Item_Object>() != null) { _ammo = found; AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: found ammo '" + a + "' by prefab name"); break; }
                    }
                    catch { }
                }
            }

            // If this is still null, Find calls FindAmmo again on a later retry, because the gun
            // stays cached and the ammo does not.
            if (_ammo != null) AwfulBindingsPlugin.Log.LogInfo("Pistol Pack: ammo = '" + _ammo.GetComponent<Item_Object>().itemData.prefabName + "'");
        }
    }

    // ------------------------------------------------------------
    // BindingDef: describes one binding.
    // A binding is a Perk (with its buffs) + a prefab list for the
    // "items" column + a score multiplier.
    // ------------------------------------------------------------
    internal sealed class BindingDef
    {
        /// <summary>
        /// The key for Icons and Perks, the perk's id and the registered id. It must be unique,
        /// because TryGetPerk returns the first definition whose Id matches.
        /// </summary>
        public string Id;
        public string Title;
        public string Description;
        public string Flavor;
        public string IconResource;
        /// <summary>
        /// Used only when ScoreFn is null, which in this list means only the non-trinket entries.
        /// </summary>
        public float ScoreMultiplierBonus;
        /// <summary>
        /// Each entry becomes one buff whose amount and maxAmount both equal the value. The 0
        /// entries are markers, not stat changes.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, float> Buffs;

        /// <summary>Registered as a trinket rather than a binding.</summary>
        public bool IsTrinket;
        /// <summary>Cost if IsTrinket — read lazily so config is loaded first.</summary>
        public Func<int> CostFn;
        /// <summary>Score multiplier if IsTrinket — read lazily so config is loaded first.</summary>
        public Func<float> ScoreFn;
        /// <summary>Items granted at run start. Null means none.</summary>
        public Func<System.Collections.Generic.List<Item_Object>> ItemsFn;
    }

    // ============================================================
    // AwfulBindingsPlugin: registers the bindings and trinkets.
    // ============================================================
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.cicismods.trinketandbindingframework")]
    public class AwfulBindingsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the patches are applied in Awake.
        /// </summary>
        public const string GUID = "calrotro.awfulbindings";
        public const string NAME = "ObbeVio";
        public const string VERSION = "1.13.0";

        /// <summary>
        /// Assigned first thing in Awake. PistolPackItems and the registration code log through it,
        /// so they must not run before Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        // Every binding/trinket this mod adds, in the order they should appear.
        private static readonly System.Collections.Generic.List<BindingDef> Defs = new System.Collections.Generic.List<BindingDef>
        {
            new BindingDef
            {
                // Definitions are registered in list order, and trinket entries supply CostFn,
                // ScoreFn and ItemsFn in place of a fixed score.
                Id = "brokenshoes_broken_shoes",
                Title = "Broken Shoes",
                Description = "10% Less Move Speed, 16.5% Less Jump Height",
                Flavor = "\"aw man im gonna need to tape these back together\"",
                IconResource = "broken_shoes.png",
                ScoreMultiplierBonus = 0.1f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    { "addSpeed", -0.1f },
                    { "addJump", -0.165f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_viewers",
                Title = "Viewers",
                Description = "You now have an ENTERTAINMENT bar at the bottom of the screen. Keep it full to stay alive: if it empties you slowly lose health and get heavily debuffed over time.\n\nGoes UP when you: take risks (close to the mass, near teeth, grabbed by a barnacle), go fast (boosting, climbing fast), bank roaches, and more.\n\nGoes DOWN: over time, when taking damage, standing still, and falling.",
                Flavor = "\"ENTERTAIN US!\"",
                IconResource = "viewers.png",
                ScoreMultiplierBonus = 0.45f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in ViewersController, driven by this flag.
                    { "viewersMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_linked",
                Title = "Linked",
                Description = "Your hands stamina bars are linked but have more stamina. (25%)",
                Flavor = "\"A Cosmic Force is watching you\"",
                IconResource = "linked.png",
                ScoreMultiplierBonus = 0.25f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    { "addStamina", 0.25f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_shutup",
                Title = "jesus christ shut the fuck up",
                Description = "Large scream sound plays on loop",
                Flavor = "\"WILL YOU SHUT THE FUCK UP\"",
                IconResource = "shutup.png",
                ScoreMultiplierBonus = 0.015f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in ScreamController, driven by this flag.
                    { "shutUpMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_nope",
                Title = "Nope!",
                Description = "Only Gold Roaches, Normal Roaches and Red Roaches spawn.",
                Flavor = "\"Welp, this stinks.\"",
                IconResource = "nope.png",
                ScoreMultiplierBonus = 0.25f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in the spawn patches, driven by this flag.
                    { "nopeMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_doppleganger",
                Title = "Doppleganger",
                Description = "At the start of the run, a copy of you follows you, copying your exact moves. It forms 5 seconds after your first movement input. Touching it will drain your health greatly over time, but during Substructure the Mass is slowed by 15%.\n\nIn Safe Areas (Break Room, Interlude, etc.) the Doppleganger pauses and is harmless until you go to the next area, where it goes to 5 seconds away.",
                Flavor = "\"IMJUSTLIKEYOU!\"",
                IconResource = "doppleganger.png",
                ScoreMultiplierBonus = 0.2f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in DopplegangerController, driven by this flag.
                    { "dopplegangerMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_tiny",
                Title = "Tiny",
                Description = "You're now 50% your regular size, you jump a little lower and move slower, but can fit in most gaps.",
                Flavor = "\"wawa wawa!\"",
                IconResource = "tiny.png",
                ScoreMultiplierBonus = 0.25f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    { "addSpeed", -0.15f },
                    { "addJump", -0.1f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_deathsgrip",
                Title = "Death's Grip",
                Description = "All normal handholds are replaced with crumbling holds: hang on for too long and they break.",
                Flavor = "\"We both die tonight, one of us sooner then the other.\"",
                IconResource = "deathsgrip.png",
                ScoreMultiplierBonus = 0.2f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in DeathsGripController and its handhold patch.
                    { "deathsGripMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_dozer",
                Title = "Dozer",
                Description = "Every now and then Dozer will show up on your screen. You must crouch when they open their eyes to survive, or else you take 4.5 damage (you only have 5 max HP in the game, hit F5 to see). They will open their eyes faster if you crouch faster.",
                Flavor = "\"haha guys grace refrence im so funny\"",
                IconResource = "dozer.png",
                ScoreMultiplierBonus = 0.45f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in DozerController, driven by this flag.
                    { "dozerMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_pistolpack",
                Title = "Pistol Pack",
                Description = "You start with a gun and 2 mags. Some item spawns have a 5% chance to be more ammo, and you can sometimes find ammo crates that drop 1-3 ammo when interacted with.",
                Flavor = "\"got these off a dead guy in nest, pretty cool right? it even works as a tv remote!\"",
                IconResource = "pistolpack.png",
                IsTrinket = true,
                CostFn = () => PistolPackConfig.Cost.Value,
                ScoreFn = () => PistolPackConfig.ScoreMultiplier.Value,
                ItemsFn = PistolPackItems.StartItems,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic (ammo finds) lives in the Pistol Pack patches, driven by this flag.
                    { "pistolPackMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "calrotro_cleaver",
                Title = "Cleaver",
                Description = "Start the run with a cleaver.",
                Flavor = "\"Looks sharp. Don't run with it.\"",
                IconResource = "cleaver.png",
                IsTrinket = true,
                CostFn = () => CleaverConfig.Cost.Value,
                ScoreFn = () => CleaverConfig.ScoreMultiplierBonus.Value,
                ItemsFn = CleaverTrinket.GrantItems,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    { "cleaverMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_blindness",
                Title = "Blindness",
                Description = "Your hands now barely change colour with stamina and you have constant fog and a black overlay.",
                Flavor = "\"Climber forgot their glasses.\"",
                IconResource = "blindness.png",
                ScoreMultiplierBonus = 0.15f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in BlindnessController, driven by this flag.
                    { "blindnessMarker", 0f }
                }
            },
            new BindingDef
            {
                Id = "brokenshoes_angry",
                Title = "Angry",
                Description = "Denizen Spawns are doubled, Red Roaches have a 50% chance to replace any normal or gold roach.",
                Flavor = "\"theyre mad and they want you dead\"",
                IconResource = "angry.png",
                ScoreMultiplierBonus = 0.3f,
                Buffs = new System.Collections.Generic.Dictionary<string, float>
                {
                    // The actual mechanic lives in the Angry spawn patches, driven by this flag.
                    { "angryMarker", 0f }
                }
            },
        };

        // Icon sprite per binding id, loaded from embedded resources at registration.
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> Icons = new System.Collections.Generic.Dictionary<string, Sprite>();
        // One shared Perk asset per binding id, built on demand.
        private static readonly System.Collections.Generic.Dictionary<string, Perk> Perks = new System.Collections.Generic.Dictionary<string, Perk>();

        /// <summary>
        /// Every config Init must run before registration, because RegisterBinding calls CostFn and
        /// ScoreFn right away and those read config values.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            ViewersConfig.Init(Config);
            ScreamConfig.Init(Config);
            PistolPackConfig.Init(Config);
            CleaverConfig.Init(Config);
            BlindnessConfig.Init(Config);
            AngryConfig.Init(Config);
            HoardersDelightConfig.Init(Config);
            InfiniteFiniteConfig.Init(Config);
            NopeConfig.Init(Config);
            DopplegangerConfig.Init(Config);
            TinyConfig.Init(Config);
            DeathsGripConfig.Init(Config);
            DozerConfig.Init(Config);

            // Each registration is wrapped on its own, so one bad icon or framework call skips
            // only that binding.
            foreach (var def in Defs)
            {
                try { RegisterBinding(def); }
                catch (Exception e) { Log.LogError("Failed to register '" + def.Title + "': " + e); }
            }
            // One controller per behaviour binding.
            gameObject.AddComponent<ViewersController>();
            // The controllers are added to the plugin's own GameObject, so they share its
            // lifetime.
            gameObject.AddComponent<LinkedController>();
            gameObject.AddComponent<ScreamController>();
            gameObject.AddComponent<NopeController>();
            gameObject.AddComponent<DopplegangerController>();
            gameObject.AddComponent<TinyController>();
            gameObject.AddComponent<DeathsGripController>();
            gameObject.AddComponent<DozerController>();
            gameObject.AddComponent<PistolPackController>();
            gameObject.AddComponent<InfiniteFiniteController>();
            gameObject.AddComponent<BlindnessController>();
            gameObject.AddComponent<AngryController>();

            // Each patch class is applied on its own, so one that fails
            // doesn't stop the rest.
            var harmony = new Harmony(GUID);
            // Each type here carries its own HarmonyPatch attributes. A type missing from this
            // array is never patched.
            foreach (var t in new[] { typeof(PerkAssetLookupPatch), typeof(ViewersRoachPatch), typeof(ViewersDamagePatch), typeof(ViewersKillPatch), typeof(NopeTablePatch), typeof(NopePrefabPatch), typeof(NopeSptSpawnerPatch), typeof(NopeRadiusSpawnerPatch), typeof(NopeTriggerSpawnerPatch), typeof(NopeMeshFaceSpawnerPatch), typeof(DopplegangerOffsetPatch), typeof(PistolPackSpawnPatch), typeof(DeathsGripHandholdPatch), typeof(BlindnessFogPatch), typeof(BlindnessHandPatch), typeof(HoardersDelightPoolPatch), typeof(HoardersDelightPagePatch), typeof(HoardersDelightOfferPatch), typeof(HoardersDelightDescriptionPatch), typeof(HoardersDelightInitPatch), typeof(HoardersDelightStackPatch), typeof(InfiniteFinitePoolPatch), typeof(InfiniteFinitePagePatch), typeof(PerkPageGuardPatch), typeof(AngryRoachPatch), typeof(AngryDenizenEnablePatch), typeof(AngrySptSpawnerPatch), typeof(AngryRadiusSpawnerPatch), typeof(AngryTriggerSpawnerPatch), typeof(AngryMeshFaceSpawnerPatch), typeof(AngryWaveZonePatch) })
            {
                // Processes only this class's patch attributes, so a target that cannot be found
                // only produces a warning for this type.
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (System.Exception ex) { Log.LogWarning("Patch " + t.Name + " failed: " + ex.Message); }
            }
            // The count reported is the size of Defs, including the trinkets, not only the
            // registrations that succeeded.
            Log.LogInfo("ObbeVio " + VERSION + " loaded (" + Defs.Count + " binding(s))");
        }

        private static void RegisterBinding(BindingDef def)
        {
            // Stored even when null, and before any perk is built, because BuildPerk looks the
            // icon up here.
            Icons[def.Id] = LoadSprite(def.IconResource);

            // A definition without ItemsFn gets a factory that returns a new empty list each time.
            var items = def.ItemsFn ?? (() => new System.Collections.Generic.List<Item_Object>());
            // The score is read once at registration, so later changes to the config value do not
            // change what was registered.
            float score = def.ScoreFn != null ? def.ScoreFn() : def.ScoreMultiplierBonus;

            if (def.IsTrinket)
            {
                // Trinket cost comes from CostFn when it is set, otherwise 1. The perk factory
                // goes through GetPerk, so every call returns the same cached instance.
                TrinketRegistry.RegisterTrinket(
                    def.Id,
                    def.Title,
                    def.Description,
                    def.Flavor,
                    def.CostFn != null ? def.CostFn() : 1,
                    score,
                    0f,
                    Icons[def.Id],
                    items,
                    () => new System.Collections.Generic.List<Perk> { GetPerk(def) },
                    0);
                return;
            }

            // Bindings are registered with a cost of 0, and use the same shared-perk factory as
            // trinkets.
            TrinketRegistry.RegisterBinding(
                def.Id,
                def.Title,
                def.Description,
                def.Flavor,
                0,
                score,
                0f,
                Icons[def.Id],
                items,
                () => new System.Collections.Generic.List<Perk> { GetPerk(def) },
                0);
        }

        /// <summary>
        /// Resolves one of this mod's perk ids; used by the game's perk lookup patch.
        /// </summary>
        internal static bool TryGetPerk(string id, out Perk perk)
        {
            // The two special ids are checked before Defs. When their feature is disabled in
            // config, the lookup reports no perk.
            perk = null;
            // Hoarder's Delight and Infinite Finite build their own perks.
            if (id == HoardersDelight.PerkId)
            {
                if (!HoardersDelightConfig.Enabled.Value) return false;
                perk = HoardersDelight.Get();
                return perk != null;
            }
            if (id == InfiniteFinite.PerkId)
            {
                if (!InfiniteFiniteConfig.Enabled.Value) return false;
                perk = InfiniteFinite.Get();
                return perk != null;
            }
            // A linear search of the definition list; an unknown id returns false and leaves perk
            // null.
            var def = Defs.FirstOrDefault(d => d.Id == id);
            if (def == null) return false;
            perk = GetPerk(def);
            return perk != null;
        }

        /// <summary>
        /// One Perk per binding, built in code on first use and cached.
        /// </summary>
        private static Perk GetPerk(BindingDef def)
        {
            // A cached entry that is null is rebuilt rather than returned.
            Perk existing;
            if (Perks.TryGetValue(def.Id, out existing) && existing != null) return existing;
            var built = BuildPerk(def);
            Perks[def.Id] = built;
            return built;
        }

        private static Perk BuildPerk(BindingDef def)
        {
            // The buff never decays, because loseOverTime is off and the lose rate is 0.
            var buffContainer = new BuffContainer
            {
                id = def.Id + "_buff",
                desc = def.Description,
                buffs = new System.Collections.Generic.List<BuffContainer.Buff>(),
                loseOverTime = false,
                unscaledTime = false,
                loseRate = 0.0f,
                loseRateEffectedByPerks = false
            };

            // Buff order follows the order of entries in the Buffs dictionary.
            foreach (var kvp in def.Buffs)
            {
                buffContainer.buffs.Add(new BuffContainer.Buff
                {
                    id = kvp.Key,
                    amount = kvp.Value,
                    maxAmount = kvp.Value
                });
            }
            // Called only after the buff list is complete, so Initialize sees every entry.
            buffContainer.Initialize();

            // Created at runtime, not loaded from an asset, which is why every field is set
            // explicitly below.
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = def.Id;
            perk.id = def.Id;
            perk.title = def.Title;
            perk.description = def.Description;
            perk.flavorText = def.Flavor;
            // This is also the type that CopyVisualsFromVanillaPerk prefers when it picks a donor.
            perk.perkType = Perk.PerkType.EndRound_SlowMotion_On_Hit;
            perk.sortingCategory = 0;
            perk.competitive = false;
            perk.removeOnCleanse = false;
            perk.cost = 0;
            perk.spawnInEndless = false;
            // Not stackable: one copy at most, with a constant multiplier of 1 over the whole 0 to
            // 1 range.
            perk.canStack = false;
            perk.stackMax = 1;
            perk.multiplierCurve = AnimationCurve.Constant(0f, 1f, 1f);
            perk.useBuff = true;
            perk.buff = buffContainer;
            perk.useBaseBuff = false;
            perk.baseBuff = null;
            perk.buffMultiplier = 1f;
            perk.unlockProgressionID = "";
            perk.unlockXP = 0;

            // The binding's own icon, if it loaded.
            Sprite sprite;
            // If the icon failed to load, the icon field is left at whatever CreateInstance gave
            // it.
            if (Icons.TryGetValue(def.Id, out sprite) && sprite != null) perk.icon = sprite;

            // Only public instance fields whose type is a constructed List<> are filled, and only
            // when they are null, so lists set above are kept.
            foreach (var f in typeof(Perk).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Every public List field gets an empty list, so code iterating it doesn't hit a null.
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)
                    && f.GetValue(perk) == null)
                    f.SetValue(perk, Activator.CreateInstance(f.FieldType));
            }

            // Runs after the fields above are set, so it only fills art fields that are still
            // null.
            CopyVisualsFromVanillaPerk(perk);
            // Marks the perk so unused-asset unloading and scene loads do not destroy the shared
            // cached instance.
            perk.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            UnityEngine.Object.DontDestroyOnLoad(perk);
            Log.LogInfo("Built perk '" + def.Id + "' with " + def.Buffs.Count + " buff(s)");
            return perk;
        }

        /// <summary>Shared art and decorator assets from a real vanilla perk.</summary>
        private static void CopyVisualsFromVanillaPerk(Perk perk)
        {
            // The perk being built is not yet in Perks, which is why it is excluded by reference
            // as well as by the ContainsValue check.
            Perk donor = null;
            foreach (var p in Resources.FindObjectsOfTypeAll<Perk>())
            {
                if (p == null || p == perk || Perks.ContainsValue(p)) continue;
                // Takes the first vanilla perk of the same type. Failing that, it keeps the first
                // other vanilla perk it saw. If none are loaded, nothing is copied.
                if (p.perkType == Perk.PerkType.EndRound_SlowMotion_On_Hit) { donor = p; break; }
                if (donor == null) donor = p;
            }
            if (donor == null) return;

            // Each named field is looked up by reflection. A name that is not a public field is
            // skipped, and a value already set on the new perk is kept.
            foreach (var name in new[] { "iconMat", "perkCard", "perkFrame", "spawnSettings" })
            {
                var field = typeof(Perk).GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (field != null && field.GetValue(perk) == null)
                    field.SetValue(perk, field.GetValue(donor));
            }
        }

        /// <summary>Loads an embedded PNG as a Sprite.</summary>
        internal static Sprite LoadSprite(string resourceName)
        {
            // The resource is found by its exact manifest name, such as "viewers.png" as given in
            // the definitions. A missing resource returns null rather than throwing.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (s == null) { Log.LogWarning("Embedded icon not found: " + resourceName); return null; }
                byte[] bytes;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
                // The 2x2 size is only a starting size; LoadImage resizes the texture to match the
                // decoded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    Log.LogWarning("Could not decode icon: " + resourceName);
                    return null;
                }
                // Point filtering and clamped edges keep the small icon sharp and stop its edges
                // from bleeding when scaled.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                // Uses the full texture with a centre pivot at 100 pixels per unit.
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f);
                // The sprite is named after the file without its extension, so "viewers.png"
                // becomes "viewers".
                sprite.name = Path.GetFileNameWithoutExtension(resourceName);
                sprite.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
        }
    }

    // ------------------------------------------------------------
    // PerkAssetLookupPatch: when the game's perk lookup finds nothing,
    // try this mod's own perks.
    // ------------------------------------------------------------
    [HarmonyPatch(typeof(CL_AssetManager), "GetPerkAsset")]
    internal static class PerkAssetLookupPatch
    {
        /// <summary>
        /// Runs after the original lookup and only fills in a result when the game found nothing,
        /// so a vanilla perk with the same id always takes priority.
        /// </summary>
        static void Postfix(string id, ref Perk __result)
        {
            if (__result != null || string.IsNullOrEmpty(id)) return;
            Perk perk;
            if (AwfulBindingsPlugin.TryGetPerk(id, out perk)) __result = perk;
        }
    }

    // ------------------------------------------------------------
    // ScreamConfig: settings for the looping scream binding.
    // ------------------------------------------------------------
    internal static class ScreamConfig
    {
        /// <summary>
        /// Bound in the "ShutUp" section. It stays null until Init runs, which Awake does before
        /// any controller is added.
        /// </summary>
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> PauseWithGame;

        internal static void Init(ConfigFile config)
        {
            Volume = config.Bind("ShutUp", "Volume", 0.6f, "Volume of the scream, 0 to 1. It's a very loud track, so this starts below max. It also follows the game's own sound volume when that can be found.");
            PauseWithGame = config.Bind("ShutUp", "PauseWithGame", true, "Pause the scream while the game is paused.");
        }
    }
}
