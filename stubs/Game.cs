// Stand-in for the game's own types (its Assembly-CSharp). It is not the game: plain classes holding
// what the plug-in reads and writes, with a small player (health, perks, buffs, two hands, movement),
// spawners that spawn from their tables, handholds, a perk page and a console. Each game method that
// the plug-in patches exists with the game's name and signature, does its part here and is marked
// NoInlining so that Harmony's patches take effect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Damageable
{
    public class DamageInfo
    {
        public float amount;
        public string type;
        public static DamageInfo CreateDamageInfo(float amount, string type) => new DamageInfo { amount = amount, type = type };
    }
}

public class GameEntity : MonoBehaviour
{
    public static List<GameEntity> entities = new List<GameEntity>();
    public float health = 100f, maxHealth = 100f;
    public bool dead;
    protected virtual void Awake() => entities.Add(this);

    /// <summary>Ends the entity. A kill of anything but the player counts as the player's kill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Kill(string type)
    {
        dead = true;
        health = 0f;
        entities.Remove(this);
    }
}

public class BuffContainer
{
    public class Buff { public string id; public float amount, maxAmount; }
    public string id, desc;
    public List<Buff> buffs = new List<Buff>();
    public bool loseOverTime, unscaledTime, loseRateEffectedByPerks;
    public float loseRate, multiplier = 1f;
    public void Initialize() { buffs = buffs ?? new List<Buff>(); }
    public void SetMultiplier(float m) => multiplier = m;
}

/// <summary>The player's current buff containers; a buff's value is the sum over containers.</summary>
public class BuffManager
{
    public readonly List<BuffContainer> containers = new List<BuffContainer>();
    public bool HasBuffContainer(string id) => containers.Any(c => c.id == id);
    public void AddBuff(BuffContainer c) => containers.Add(c);
    public void RemoveBuffContainer(string id) => containers.RemoveAll(c => c.id == id);
    public float GetBuff(string id) => containers.Sum(c => c.buffs.Where(b => b.id == id).Sum(b => b.maxAmount) * c.multiplier);
}

public class ENT_Player : GameEntity
{
    public class Hand
    {
        public int id;
        public float gripStrength = 100f;
        public CL_Handhold holding;
        internal float heldFor;
        public float GetGripStrengthMax() => 100f;
        public void SetGripStrength(float g) => gripStrength = Mathf.Clamp(g, 0f, GetGripStrengthMax());
        public bool IsHanging() => holding != null;
        public Vector3 GetHoldWorldPosition() => holding != null ? holding.transform.position : Vector3.zero;
    }

    static ENT_Player _player;
    public static ENT_Player GetPlayer() => _player;

    public List<Perk> perks = new List<Perk>();
    public BuffManager curBuffs = new BuffManager();
    public Hand[] hands = { new Hand { id = 0 }, new Hand { id = 1 } };
    public Hand_SpriteController[] handSprites = new Hand_SpriteController[2];
    public CharacterController cCon;
    public Collider capsuleCollider;
    public float standingHeight = 1.8f, crouchHeight = 0.9f, moveSpeed = 4f, sprintSpeed = 6f, jumpPower = 5f, climbSpeed = 1f;
    public bool crouching;
    public List<Item_Object> handItems = new List<Item_Object>(), pouchItems = new List<Item_Object>();
    /// <summary>The input of this frame: set by whoever drives the player.</summary>
    public Vector2 inputAxis;
    bool isGrounded = true;

    protected override void Awake()
    {
        base.Awake();
        _player = this;
        cCon = gameObject.AddComponent<CharacterController>();
        for (int i = 0; i < 2; i++) handSprites[i] = gameObject.AddComponent<Hand_SpriteController>();
    }

    public float GetMoveSpeed() => moveSpeed * Mathf.Max(0f, 1f + curBuffs.GetBuff("addSpeed"));
    public float GetJumpPower() => jumpPower * Mathf.Max(0f, 1f + curBuffs.GetBuff("addJump"));
    public float GetClimbSpeed() => climbSpeed * Mathf.Max(0f, 1f + curBuffs.GetBuff("addClimb"));
    public bool IsHanging() => hands.Any(h => h.IsHanging());
    public bool IsGrounded(bool strict) => isGrounded && !IsHanging();
    public Vector3 GetCurrentPlayerRotation() => transform.rotation * Vector3.forward;

    public Perk GetPerk(string id) => perks.FirstOrDefault(p => p != null && p.id == id);
    public bool HasPerk(string id) => GetPerk(id) != null;
    public void AddPerk(Perk perk, int amount, bool initialize)
    {
        Perk have = GetPerk(perk.id);
        if (have != null) { have.stackAmount += amount; return; }
        Perk p = UnityEngine.Object.Instantiate(perk);
        p.id = perk.id;
        p.stackAmount = amount;
        if (initialize) p.Initialize();
        perks.Add(p);
        if (p.useBuff && p.buff != null) curBuffs.AddBuff(p.buff);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(Damageable.DamageInfo info)
    {
        if (dead) return;
        health -= info.amount;
        if (health <= 0f) Kill(info.type);
    }

    /// <summary>Moves the player with the world when the level shifts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OffsetEntity(float amount) => transform.position += Vector3.up * amount;

    public override void Kill(string type) { dead = true; health = 0f; }

    public void Grab(int hand, CL_Handhold hold) { hands[hand].holding = hold; hands[hand].heldFor = 0f; hold.OnGrab(hands[hand]); }
    public void Release(int hand) { Hand h = hands[hand]; if (h.holding != null) h.holding.OnRelease(h); h.holding = null; }

    void Update()
    {
        if (dead || CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
        float dt = Time.deltaTime;
        Vector3 move = new Vector3(inputAxis.x, 0f, inputAxis.y);
        if (move.sqrMagnitude > 1f) move = move.normalized;
        transform.position += move * GetMoveSpeed() * dt;
        if (cCon != null) cCon.height = crouching ? crouchHeight : standingHeight;
        for (int i = 0; i < hands.Length; i++)
        {
            Hand h = hands[i];
            if (h.holding != null)
            {
                h.heldFor += dt;
                h.SetGripStrength(h.gripStrength - 10f * dt);
                if (h.gripStrength <= 0f || !h.holding.Hold(h)) Release(i);
            }
            else h.SetGripStrength(h.gripStrength + 20f * dt);
            handSprites[i].SetStaminaInfo(1f - h.gripStrength / h.GetGripStrengthMax());
        }
        foreach (Perk p in perks.ToArray()) p.Tick(this);
    }
}

public class Denizen : GameEntity
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnEnable() { }
    /// <summary>Killed by the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type) => base.Kill(type);
}
public class DEN_Teeth : Denizen { }
public class DEN_Barnacle : Denizen { }

public class DEN_DeathFloor : MonoBehaviour
{
    public static DEN_DeathFloor instance;
    public float closeShakeDistance = 40f, speedMultiplier = 1f;
    void Awake() => instance = this;
    public void SetUpdateSpeedMultiplier(float m) => speedMultiplier = m;
}

public static class CL_MassManager { public static float screenEffectAmount; }

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public bool isPaused;
    public int roaches;
    readonly FXManager fx = new FXManager();
    void Awake() => gMan = this;
    /// <summary>Renders the frame's effects once the frame's updates are done.</summary>
    void LateUpdate() => fx.FXRender();
    /// <summary>Banks roaches the player brought in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRoaches(int count) => roaches += count;
}

public class M_Region { public string regionName; }
public class M_Subregion { public string subregionName; }
public class M_Level : MonoBehaviour
{
    public string levelName = "";
    public bool safeArea;
    public M_Region region;
    public M_Subregion subRegion;
}

public class WorldLoader : MonoBehaviour
{
    public class LevelInfo { public M_Level level; public M_Level GetLevel() => level; }
    public static WorldLoader instance;
    public LevelInfo current;
    void Awake() => instance = this;
    public LevelInfo GetCurrentLevel() => current;
}

public class FXManager
{
    public class FXData { public Color fog, fogTop; public float fogMultiplier; }
    public static FXData fxData = new FXData { fog = Color.gray, fogTop = Color.gray, fogMultiplier = 0.24f };
    /// <summary>The fog values of the last rendered frame.</summary>
    public static Color renderedFog;
    public static float renderedFogMultiplier;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FXRender() { renderedFog = fxData.fog; renderedFogMultiplier = fxData.fogMultiplier; }
}

public class Hand_SpriteController : MonoBehaviour
{
    public Color restedColor = Color.white, tiredColor = new Color(1f, 0.2f, 0.2f, 1f), color = Color.white;
    /// <summary>Colours the hand from how much of its stamina is spent: 0 is rested, 1 spent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStaminaInfo(float amount) => color = Color.Lerp(restedColor, tiredColor, amount);
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();
    public bool HasTag(string t) => tags != null && tags.Contains(t);
}

public class HandItem { }
public class HandItem_Shoot : HandItem { public bool useAmmo; public string ammoTag; }

public class Item
{
    public string prefabName, itemName, itemTag = "";
    public List<string> tags = new List<string>();
    public HandItem handItemAsset;
    public bool HasTag(string t) => itemTag == t || tags.Contains(t);
}

public class Item_Object : MonoBehaviour
{
    public Item itemData;
    public ObjectTagger tagger;
}

public class WKAssetDatabase : ScriptableObject
{
    public List<GameObject> itemPrefabs = new List<GameObject>(), entityPrefabs = new List<GameObject>(), denizenPrefabs = new List<GameObject>();
    public List<Perk> perkAssets = new List<Perk>();
}

public class CL_AssetManager
{
    /// <summary>The game's loaded assets: a handgun, the handgun's 10mm ammo, a cleaver, food and three standard perks.</summary>
    public static WKAssetDatabase database = GameItems();

    static WKAssetDatabase GameItems()
    {
        WKAssetDatabase db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        void Add(string prefab, string name, HandItem hand = null, string tag = "")
        {
            GameObject go = new GameObject(prefab);
            go.AddComponent<Item_Object>().itemData = new Item { prefabName = prefab, itemName = name, handItemAsset = hand, itemTag = tag };
            go.AddComponent<Rigidbody>();
            db.itemPrefabs.Add(go);
        }
        Add("Item_Handgun", "Handgun", new HandItem_Shoot { useAmmo = true, ammoTag = "10mm" });
        Add("Item_10mm_Ammo", "10mm Magazine", tag: "10mm");
        Add("Item_Cleaver", "Cleaver");
        Add("Item_Food", "Canned Food");
        foreach (string id in new[] { "perk_steady_hands", "perk_light_feet", "perk_deep_pockets" })
        {
            Perk perk = ScriptableObject.CreateInstance<Perk>();
            perk.id = perk.title = id;
            db.perkAssets.Add(perk);
        }
        return db;
    }

    /// <summary>Combines the loaded databases afresh on each call (here the one base database).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        WKAssetDatabase combined = ScriptableObject.CreateInstance<WKAssetDatabase>();
        combined.itemPrefabs.AddRange(database.itemPrefabs);
        combined.entityPrefabs.AddRange(database.entityPrefabs);
        combined.denizenPrefabs.AddRange(database.denizenPrefabs);
        combined.perkAssets.AddRange(database.perkAssets);
        UnityEngine.Object.Live.Remove(combined); // a temporary, not a loaded asset
        return combined;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Perk GetPerkAsset(string id) => GetFullCombinedAssetDatabase().perkAssets.FirstOrDefault(p => p != null && p.id == id);

    public static GameObject GetAssetGameObject(string name, string database) =>
        GetFullCombinedAssetDatabase().itemPrefabs.Concat(GetFullCombinedAssetDatabase().entityPrefabs).FirstOrDefault(g => g != null && g.name == name)
        ?? throw new KeyNotFoundException("No asset named " + name);
}

public class PerkModule
{
    public virtual void Tick(ENT_Player player, Perk perk) { }
}

/// <summary>Gives its buff once per item the player carries.</summary>
public class PerkModule_BuffFromInventory : PerkModule
{
    public string itemTag, counterPrepend;
    public BuffContainer buff;
    public float buffMultiplier = 1f;
    public bool useCurve, includeHands, includePouches, useCounterText;
    public int curveMax;
    public AnimationCurve itemCurve;
    ENT_Player _player;

    public float GetItemCount()
    {
        if (_player == null) return 0f;
        var items = new List<Item_Object>();
        if (includeHands) items.AddRange(_player.handItems);
        if (includePouches) items.AddRange(_player.pouchItems);
        int n = items.Count(i => i != null && (string.IsNullOrEmpty(itemTag) || i.itemData != null && i.itemData.HasTag(itemTag)));
        return useCurve ? Mathf.Min(n, curveMax) : n;
    }

    public override void Tick(ENT_Player player, Perk perk)
    {
        _player = player;
        if (buff == null) return;
        if (!player.curBuffs.HasBuffContainer(buff.id)) player.curBuffs.AddBuff(buff);
        buff.SetMultiplier(GetItemCount() * buffMultiplier * perk.GetStackEvaluationMultiplier());
    }
}

public class Perk : ScriptableObject
{
    public enum PerkType { Standard, EndRound_SlowMotion_On_Hit, Mystery, CurseTimedOnly, CurseeOnly }
    public enum PerkPool { Standard = 0, Unstable = 1 }
    public enum SortingCategory { Default }
    public string id, title, description, flavorText, unlockProgressionID;
    public SortingCategory sortingCategory;
    public PerkType perkType;
    public PerkPool spawnPool;
    public bool competitive, removeOnCleanse, spawnInEndless = true, canStack, useBuff, useBaseBuff;
    public int cost, stackMax = 1, stackAmount = 1, unlockXP;
    public AnimationCurve multiplierCurve;
    public BuffContainer buff, baseBuff;
    public float buffMultiplier = 1f;
    public Sprite icon, perkCard, perkFrame;
    public List<string> tags = new List<string>();
    public List<PerkModule> modules = new List<PerkModule>();
    public SpawnSettings spawnSettings;

    /// <summary>How often a perk machine deals this perk.</summary>
    public class SpawnSettings
    {
        public float spawnChance = 1f, chanceMultiplier = 1f;
        public float GetEffectiveSpawnChance() => spawnChance * chanceMultiplier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { buff?.Initialize(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetDescription(bool includeColorTags) => description;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStackEvaluationMultiplier() => multiplierCurve != null ? multiplierCurve.Evaluate(stackAmount) : stackAmount;

    public bool CanSpawn() => ENT_Player.GetPlayer() == null || !ENT_Player.GetPlayer().HasPerk(id) || canStack;

    internal void Tick(ENT_Player player) { foreach (PerkModule m in modules) m.Tick(player, this); }
}

public class App_PerkPage_Card { public Perk perk; }

/// <summary>The perk machine's page: deals cards from the perk pool.</summary>
public class App_PerkPage : MonoBehaviour
{
    public enum PerkPageType { Standard = 0, Unstable = 1 }
    public PerkPageType perkPageType;
    public List<string> requiredPerkTags = new List<string>();
    public GameObject outOfPerksRoot, reloadSettingsRoot;
    public int minCards = 3, maxCards = 3;
    public List<App_PerkPage_Card> cards = new List<App_PerkPage_Card>();

    /// <summary>Deals the cards from the pool's perks that suit the page; a pool that runs out fails on its index.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateCards(bool reroll)
    {
        cards.Clear();
        var candidates = CL_AssetManager.GetFullCombinedAssetDatabase().perkAssets.Where(p => p != null
            && (int)p.spawnPool == (int)perkPageType && p.CanSpawn()
            && requiredPerkTags.All(t => p.tags != null && p.tags.Contains(t))).ToList();
        int count = UnityEngine.Random.Range(minCards, maxCards + 1);
        for (int i = 0; i < count; i++)
        {
            Perk p = GetRandomPerk(candidates);
            candidates.Remove(p);
            cards.Add(new App_PerkPage_Card { perk = p });
        }
        if (outOfPerksRoot != null) outOfPerksRoot.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Perk GetRandomPerk(List<Perk> perks) => perks[UnityEngine.Random.Range(0, perks.Count)];

    /// <summary>Takes the card: the player gets its perk.</summary>
    public void TakeCard(int index) => ENT_Player.GetPlayer().AddPerk(cards[index].perk, 1, true);
}

public interface Clickable
{
    public class InteractionInfo { public ENT_Player player; }
    void Interact(InteractionInfo info);
    bool CanInteract(InteractionInfo info);
}

public static class CommandConsole
{
    static readonly Dictionary<string, Action<string[]>> Commands = new Dictionary<string, Action<string[]>>();
    public static event Action<string> Logged;
    public static void AddCommand(string name, Action<string[]> callback, bool cheat) => Commands[name] = callback;
    public static void Log(string message) { Console.WriteLine("> " + message); Logged?.Invoke(message); }

    /// <summary>Runs one typed line: the command name and its arguments.</summary>
    public static bool Execute(string line)
    {
        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        if (!Commands.TryGetValue(parts[0], out var cb)) { Log("Unknown command: " + parts[0]); return false; }
        cb(parts.Skip(1).ToArray());
        return true;
    }
}

public class SpawnTable : ScriptableObject
{
    public class SpawnTableAsset
    {
        public string name;
        public float spawnChance = 1f;
        public List<GameObject> prefabs = new List<GameObject>();
        public float GetEffectiveSpawnChance() => spawnChance;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject GetRandomPrefab() => prefabs.Count == 0 ? null : prefabs[UnityEngine.Random.Range(0, prefabs.Count)];
    }

    public List<SpawnTableAsset> spawnList = new List<SpawnTableAsset>();

    /// <summary>An entry picked by weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SpawnTableAsset GetRandomSpawnObject()
    {
        float total = spawnList.Sum(a => Mathf.Max(0f, a.GetEffectiveSpawnChance()));
        float r = UnityEngine.Random.value * total;
        foreach (SpawnTableAsset a in spawnList)
        {
            r -= Mathf.Max(0f, a.GetEffectiveSpawnChance());
            if (r <= 0f) return a;
        }
        return spawnList.LastOrDefault();
    }

    /// <summary>What a spawner does: pick an entry, pick its prefab, place a copy.</summary>
    public static GameObject SpawnFrom(SpawnTable table, Vector3 at)
    {
        GameObject prefab = table?.GetRandomSpawnObject()?.GetRandomPrefab();
        if (prefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        go.name = prefab.name;
        Spawned.Add(go);
        return go;
    }

    /// <summary>A table of one entry per prefab, named as its prefab.</summary>
    public static SpawnTable Of(params GameObject[] prefabs)
    {
        SpawnTable table = CreateInstance<SpawnTable>();
        foreach (GameObject p in prefabs) table.spawnList.Add(new SpawnTableAsset { name = p.name, prefabs = { p } });
        return table;
    }

    /// <summary>Every object that spawners placed, in order.</summary>
    public static readonly List<GameObject> Spawned = new List<GameObject>();
}

public class UT_SPT_Spawner : MonoBehaviour
{
    public SpawnTable spawnTable;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string reason) => SpawnTable.SpawnFrom(spawnTable, transform.position);
}
public class UT_RadiusSpawner : MonoBehaviour
{
    public SpawnTable spawnTable;
    public float radius = 2f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() => SpawnTable.SpawnFrom(spawnTable, transform.position + UnityEngine.Random.insideUnitSphere * radius);
}
public class UT_TriggerSpawner : MonoBehaviour
{
    public SpawnTable spawnTable;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() => SpawnTable.SpawnFrom(spawnTable, transform.position);
}
public class UT_MeshFaceSpawner : MonoBehaviour
{
    public SpawnTable spawnTable;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() => SpawnTable.SpawnFrom(spawnTable, transform.position);
}
public class ENV_DenizenWaveZone : MonoBehaviour
{
    public SpawnTable spawnTable;
    public int waveSize = 2;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDenizens() { for (int i = 0; i < waveSize; i++) SpawnTable.SpawnFrom(spawnTable, transform.position + Vector3.right * i); }
}

/// <summary>A grip. A hand that holds it calls Hold each frame.</summary>
public class CL_Handhold : MonoBehaviour
{
    public virtual void OnGrab(ENT_Player.Hand hand) { }
    public virtual bool Hold(ENT_Player.Hand hand) => true;
    public virtual void OnRelease(ENT_Player.Hand hand) { }
}
public class CL_Handhold_Rope : CL_Handhold { }
/// <summary>A crumbling grip: it breaks when held longer than breakTime.</summary>
public class CL_Handhold_Breakable : CL_Handhold
{
    public float breakTime = 1.5f;
    public bool broken;
    public override bool Hold(ENT_Player.Hand hand)
    {
        if (hand.heldFor >= breakTime) { broken = true; gameObject.SetActive(false); }
        return !broken;
    }
}

/// <summary>Builds a level's handholds: each transform named "handhold:key" gets the hold of that type.</summary>
public class HandholdManager : MonoBehaviour
{
    public class HandholdType { public string name; public GameObject prefab; public bool spawnPrefab; }
    public List<HandholdType> handholdTypes = new List<HandholdType>();
    Dictionary<string, HandholdType> handholdDict = new Dictionary<string, HandholdType>();

    void LoadHandholdTypes() { foreach (HandholdType t in handholdTypes) handholdDict[t.name] = t; }

    List<Transform> TraverseHierarchy(Transform root)
    {
        var list = new List<Transform> { root };
        for (int i = 0; i < root.childCount; i++) list.AddRange(TraverseHierarchy(root.GetChild(i)));
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadHandholds(GameObject g)
    {
        if (handholdDict.Count == 0) LoadHandholdTypes();
        foreach (Transform t in TraverseHierarchy(g.transform))
        {
            if (!t.name.StartsWith("handhold")) continue;
            string[] parts = t.name.Split(':');
            HandholdType type = parts.Length > 1 && handholdDict.TryGetValue(parts[1].Split('.')[0], out var found) ? found : handholdTypes[0];
            if (type.prefab == null) continue;
            if (type.spawnPrefab)
            {
                GameObject hold = Instantiate(type.prefab, t.position, t.rotation, t);
                hold.name = type.prefab.name;
            }
            else
            {
                foreach (CL_Handhold src in type.prefab.GetComponents<CL_Handhold>())
                {
                    var copy = (CL_Handhold)t.gameObject.AddComponent(src.GetType());
                    if (copy is CL_Handhold_Breakable b) b.breakTime = ((CL_Handhold_Breakable)src).breakTime;
                }
            }
        }
    }
}
