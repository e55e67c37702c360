// Plays BepInEx's part: hands the plug-in a config file, creates its GameObject so that Awake runs,
// starts a run in the stand-in game with the bindings and trinkets named on the command line, drives
// the frames and passes each line of standard input to the game's console. A few words stand for what a
// player does in the game (see Act); each line is followed by one second of frames.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ObbeVio;
using TrinketAndBindingFramework;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        // BaseUnityPlugin's constructor takes NextConfig when it is set, so this must be assigned
        // before the plug-in component is added below. The file lives in the temp folder; because
        // saveOnInit is true, it is written out at once if it does not exist yet.
        BaseUnityPlugin.NextConfig = new ConfigFile(Path.Combine(Path.GetTempPath(), "calrotro.awfulbindings.cfg"), true);
        new GameObject("BepInEx_Manager").AddComponent<AwfulBindingsPlugin>();

        // The game manager comes before the player: the player's Update skips frames while gMan
        // reports a pause, and the "pause", "resume" and "roach" actions dereference gMan.
        new GameObject("GameManager").AddComponent<CL_GameManager>();
        ENT_Player player = new GameObject("Player").AddComponent<ENT_Player>();
        // StartRun throws KeyNotFoundException for any argument that is not a registered id.
        // Nothing here catches it, so a mistyped name ends the program before any input is read.
        TrinketRegistry.StartRun(player, args);
        Console.WriteLine("Run started with: " + string.Join(", ", args) + "; move speed " + player.GetMoveSpeed() + ", jump " + player.GetJumpPower()
            + "; holding " + string.Join(", ", System.Linq.Enumerable.Select(player.handItems, i => i.itemData.prefabName)));

        // The level's spawners and handholds exist before the first second of frames runs, so
        // every later line sees them.
        BuildLevel();
        Engine.Run(1f);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // RemoveEmptyEntries lets words be separated by several spaces. A blank line gives no
            // words, so nothing is acted on, but it still advances one second and prints the
            // status.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Act gets the first try, and only a line it does not recognise goes to the console.
            // An exception from either path is logged and the loop goes on, for example from an
            // unparsable number, a hand index other than 0 or 1, or "take" before "page".
            try { if (words.Length > 0 && !Act(player, words)) CommandConsole.Execute(line.Trim()); }
            catch (Exception e) { Debug.LogError(e.ToString()); }
            // Each line gets this second, "wait" included, so "wait 2" advances three seconds in
            // all.
            Engine.Run(1f);
            Console.WriteLine("Health " + player.health + ", move speed " + player.GetMoveSpeed() + ", climb " + player.GetClimbSpeed() + ", at " + player.transform.position
                + ", grip " + player.hands[0].gripStrength.ToString("0.0") + "/" + player.hands[1].gripStrength.ToString("0.0") + ", height " + player.standingHeight
                + ", fog " + FXManager.renderedFog + " x" + FXManager.renderedFogMultiplier + ", hand colour " + player.handSprites[0].color);
            // A filled image is treated as a bar and named after its grandparent. For the
            // ENTERTAINMENT bar, the fill's parent is the frame and the frame's parent is the
            // ViewersHud root, so it prints as "ViewersHud bar". Any other image is reported by
            // its own name and alpha.
            foreach (UnityEngine.UI.Image bar in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>())
                if (bar.type == UnityEngine.UI.Image.Type.Filled) Console.WriteLine("On screen: " + bar.transform.parent.parent.name + " bar " + bar.fillAmount.ToString("0.00"));
                else Console.WriteLine("On screen: " + bar.gameObject.name + " panel at alpha " + bar.color.a.ToString("0.00"));
            // The copy is found by name, and only while it is active in the hierarchy.
            foreach (GameObject copy in UnityEngine.Object.FindObjectsOfType<GameObject>())
                if (copy.name == "Doppleganger" && copy.activeInHierarchy) Console.WriteLine("Doppleganger at " + copy.transform.position);
            foreach (UnityEngine.UI.RawImage img in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.RawImage>())
                if (img.texture != null) Console.WriteLine("On screen: " + img.transform.parent.name + "/" + img.gameObject.name);
            // Only sources that have a clip are listed. A source that is neither playing nor
            // paused is reported as stopped.
            foreach (AudioSource sound in UnityEngine.Object.FindObjectsOfType<AudioSource>())
                if (sound.clip != null) Console.WriteLine("Sound " + sound.clip.name + (sound.isPlaying ? " playing" : sound.isPaused ? " paused" : " stopped") + (sound.loop ? " on loop" : "") + " at volume " + sound.volume);
        }
        // Reached when standard input ends; that is the only way out of the loop.
        Console.WriteLine("Health " + player.health + ", dead " + player.dead);
        return 0;
    }

    /// <summary>
    /// Set by "page" and read by "take". Each "page" replaces it, so "take" always picks from the
    /// most recently dealt cards.
    /// </summary>
    private static App_PerkPage _page;

    /// <summary>
    /// Reads the second word with the invariant culture, so "0.5" parses the same in every locale.
    /// With no second word the fallback is used: "wait" gives 1 and "wait 2.5" gives 2.5. An
    /// unparsable word throws FormatException, which Main's loop logs.
    /// </summary>
    private static float Number(string[] words, float fallback) => words.Length > 1 ? float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture) : fallback;

    /// <summary>The player's own actions; false for a line that is meant for the game's console.</summary>
    private static bool Act(ENT_Player player, string[] words)
    {
        // The match is case-sensitive. Any first word not listed returns false, and the caller
        // hands the whole line to the console.
        switch (words[0])
        {
            // The frames for the given seconds run now, before the second that Main adds after
            // every line.
            case "wait": Engine.Run(Number(words, 1f)); return true;
            // "move" alone gives (1, 0); "move 0 1" gives (0, 1). The player normalises any input
            // longer than 1 each frame, so "move 1 1" moves at the same speed as "move 1".
            case "move": player.inputAxis = new Vector2(Number(words, 1f), words.Length > 2 ? float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture) : 0f); return true;
            case "stop": player.inputAxis = Vector2.zero; return true;
            case "crouch": player.crouching = true; return true;
            case "stand": player.crouching = false; return true;
            case "pause": CL_GameManager.gMan.isPaused = true; return true;
            case "resume": CL_GameManager.gMan.isPaused = false; return true;
            // The damage goes through ENT_Player.Damage, which the plug-in's damage postfix
            // observes; the type is always "example".
            case "damage": player.Damage(Damageable.DamageInfo.CreateDamageInfo(Number(words, 10f), "example")); return true;
            // The cast truncates, so "roach 2.7" banks 2.
            case "roach": CL_GameManager.gMan.AddRoaches((int)Number(words, 1f)); return true;
            // A fresh Teeth denizen is killed with type "player". This runs Denizen.Kill, which
            // the kill postfix counts, and it ends the new denizen, not the player.
            case "kill": new GameObject("Teeth").AddComponent<DEN_Teeth>().Kill("player"); return true;
            // Hold() prefers a handhold on the wall. The grip then drains by 10 per second until
            // the hold lets go or the grip reaches 0.
            case "grab": player.Grab((int)Number(words, 0f), Hold()); return true;
            case "release": player.Release((int)Number(words, 0f)); return true;
            case "spawn": Spawn(); return true;
            // "area Name safe" creates a level called Name and marks it safe; with no name the
            // level is called "Level". The existing WorldLoader is reused when there is one, so
            // only the current level changes.
            case "area":
                M_Level level = new GameObject(words.Length > 1 ? words[1] : "Level").AddComponent<M_Level>();
                level.levelName = level.name;
                level.safeArea = words.Length > 2 && words[2] == "safe";
                (WorldLoader.instance ?? new GameObject("World").AddComponent<WorldLoader>()).current = new WorldLoader.LevelInfo { level = level };
                return true;
            case "page":
                _page = new GameObject("Perk Page").AddComponent<App_PerkPage>();
                _page.outOfPerksRoot = new GameObject("Out of perks");
                // An unstable page draws from the Unstable pool, deals exactly one card, and
                // accepts only perks tagged "unstable-mixed".
                if (words.Length > 1 && words[1] == "unstable") { _page.perkPageType = App_PerkPage.PerkPageType.Unstable; _page.minCards = _page.maxCards = 1; _page.requiredPerkTags.Add("unstable-mixed"); }
                // GenerateCards throws when the filtered pool has fewer perks than cards to deal.
                // The loop catches that, and nothing about the cards is printed.
                _page.GenerateCards(false);
                // A new GameObject starts active and GenerateCards deactivates outOfPerksRoot when
                // it finishes, so this reports whether the object was left active.
                Console.WriteLine(_page.outOfPerksRoot.activeSelf ? "Out of perks" : "Cards: " + string.Join(", ", System.Linq.Enumerable.Select(_page.cards, c => c.perk.id)));
                return true;
            // Taking a perk the player already has raises its stack instead of adding a copy,
            // which the printed "xN" shows.
            case "take": _page.TakeCard((int)Number(words, 0f)); Console.WriteLine("Perks: " + string.Join(", ", System.Linq.Enumerable.Select(player.perks, p => p.id + " x" + p.stackAmount))); return true;
            // Only the first Clickable that accepts the interaction is used. If none accepts, the
            // line prints nothing.
            case "use":
                var info = new Clickable.InteractionInfo { player = player };
                foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
                    if (b is Clickable c && c.CanInteract(info)) { Console.Write("Used " + b.name + ". "); Appeared(() => c.Interact(info)); break; }
                return true;
        }
        return false;
    }

    /// <summary>The level's spawners: roaches from two of them, denizens from the others and a wave zone.</summary>
    private static void BuildLevel()
    {
        // Each template sits at y = -100. Spawned copies are placed at their spawner's position
        // instead.
        GameObject Prefab(string name) { GameObject go = new GameObject(name); go.transform.position = Vector3.down * 100f; return go; }
        GameObject[] roaches = { Prefab("Roach"), Prefab("Roach_Gold"), Prefab("Roach_Red"), Prefab("Roach_Plat"), Prefab("Roach_Ruby") };
        GameObject teeth = Prefab("Teeth"), door = Prefab("Door");
        teeth.AddComponent<DEN_Teeth>();
        door.AddComponent<DEN_Barnacle>();
        // Registering the templates lets lookups by name, such as GetAssetGameObject, find them
        // alongside the database's items.
        CL_AssetManager.database.entityPrefabs.AddRange(roaches);
        CL_AssetManager.database.denizenPrefabs.AddRange(new[] { teeth, door });
        // Of gives each prefab weight 1, so each roach kind is picked with chance 1 in 5, and
        // Teeth and Door with 1 in 2 each.
        SpawnTable roachTable = SpawnTable.Of(roaches), denizenTable = SpawnTable.Of(teeth, door);
        new GameObject("SPT Spawner").AddComponent<UT_SPT_Spawner>().spawnTable = roachTable;
        // Item_Food comes from the asset database. GetAssetGameObject throws KeyNotFoundException
        // if that name is missing.
        new GameObject("Item Spawner").AddComponent<UT_SPT_Spawner>().spawnTable = SpawnTable.Of(CL_AssetManager.GetAssetGameObject("Item_Food", ""));
        new GameObject("Radius Spawner").AddComponent<UT_RadiusSpawner>().spawnTable = roachTable;
        new GameObject("Trigger Spawner").AddComponent<UT_TriggerSpawner>().spawnTable = denizenTable;
        new GameObject("Mesh Face Spawner").AddComponent<UT_MeshFaceSpawner>().spawnTable = denizenTable;
        new GameObject("Wave Zone").AddComponent<ENV_DenizenWaveZone>().spawnTable = denizenTable;

        HandholdManager holds = new GameObject("Handholds").AddComponent<HandholdManager>();
        // "normal" is added first, and LoadHandholds falls back to handholdTypes[0] for a name
        // whose key is unknown.
        foreach (string kind in new[] { "normal", "crumble" })
        {
            GameObject prefab = Prefab("Hold_" + kind);
            prefab.AddComponent<MeshRenderer>();
            if (kind == "normal") prefab.AddComponent<CL_Handhold>(); else prefab.AddComponent<CL_Handhold_Breakable>();
            holds.handholdTypes.Add(new HandholdManager.HandholdType { name = kind, prefab = prefab });
        }
        GameObject wall = new GameObject("Wall");
        // LoadHandholds reads "handhold:normal.001" as the key "normal": it splits at ':' and then
        // at '.'. As spawnPrefab is false, each child gets the prefab's CL_Handhold components
        // added directly, rather than a spawned copy.
        for (int i = 1; i <= 4; i++)
        {
            GameObject hold = new GameObject("handhold:normal.00" + i);
            hold.AddComponent<MeshRenderer>();
            hold.transform.SetParent(wall.transform);
        }
        holds.LoadHandholds(wall);
    }

    /// <summary>The wall's first whole handhold, or a plain one when none is left.</summary>
    private static CL_Handhold Hold()
    {
        // A breakable hold that breaks deactivates its GameObject, and FindObjectsOfType skips
        // inactive objects, so only holds still standing are found.
        foreach (CL_Handhold hold in UnityEngine.Object.FindObjectsOfType<CL_Handhold>())
            if (hold.transform.parent != null && hold.transform.parent.name == "Wall")
            {
                Console.WriteLine("Grabbed " + hold.GetType().Name + " " + hold.name);
                return hold;
            }
        return new GameObject("Handhold").AddComponent<CL_Handhold>();
    }

    /// <summary>Each spawner and wave zone spawns once.</summary>
    private static void Spawn() => Appeared(() =>
    {
        // The item spawner is one of these UT_SPT_Spawners, so each call places a roach and a can
        // of food as well. The wave zone adds waveSize denizens, one unit apart along x.
        foreach (UT_SPT_Spawner s in UnityEngine.Object.FindObjectsOfType<UT_SPT_Spawner>()) s.Spawn("example");
        foreach (UT_RadiusSpawner s in UnityEngine.Object.FindObjectsOfType<UT_RadiusSpawner>()) s.Spawn();
        foreach (UT_TriggerSpawner s in UnityEngine.Object.FindObjectsOfType<UT_TriggerSpawner>()) s.Spawn();
        foreach (UT_MeshFaceSpawner s in UnityEngine.Object.FindObjectsOfType<UT_MeshFaceSpawner>()) s.Spawn();
        foreach (ENV_DenizenWaveZone z in UnityEngine.Object.FindObjectsOfType<ENV_DenizenWaveZone>()) z.SpawnDenizens();
    });

    /// <summary>
    /// Compares the set of GameObjects before and after the action and prints the new ones. An
    /// object that is created and destroyed within the action never shows up.
    /// </summary>
    private static void Appeared(Action act)
    {
        var before = new System.Collections.Generic.HashSet<GameObject>(UnityEngine.Object.FindObjectsOfType<GameObject>());
        act();
        Console.WriteLine("Spawned: " + string.Join(", ", System.Linq.Enumerable.Where(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => !before.Contains(g))));
    }
}
