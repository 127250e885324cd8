// Stand-in for the game's members that the piece-balance, enemy-fire, building-piece and star-scaling code reaches:
// pieces and their tables, fires, cinders, projectiles, hits, world keys, spawners, drops and the ZDO store.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Piece
{
    public bool m_waterPiece;
}

public partial class PieceTable
{
    public List<Piece> m_enabledPieces = new List<Piece>();
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];
}

public partial class WearNTear
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public bool m_burnable = true;
    public bool m_supports = true;
    public Vector3 m_comOffset;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;

    public ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void OnEnable() { if (!s_allInstances.Contains(this)) { s_allInstances.Add(this); } }
    private void OnDestroy() { s_allInstances.Remove(this); }

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    // Wet when it is raining and nothing roofs the piece.
    public bool IsWet() { return EnvMan.IsWet() && !RoofCheck(transform, transform.position, out GameObject roof, 0f); }

    // A roof is another piece straight above within 4 m.
    public static bool RoofCheck(Transform self, Vector3 p, out GameObject roof, float offset)
    {
        // Only other WearNTear pieces, found by their positions, count as a roof here; the game
        // instead casts upward through the physics scene and takes a solid collider it meets as
        // cover.
        WearNTear r = s_allInstances.FirstOrDefault(w => w && w.transform != self && Mathf.Abs(w.transform.position.x - p.x) < 1f
            && Mathf.Abs(w.transform.position.z - p.z) < 1f && w.transform.position.y > p.y + offset && w.transform.position.y < p.y + 4f);
        roof = r != null ? r.gameObject : null;
        return r != null;
    }

}

public static partial class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
}

public partial class ZRoutedRpc
{
    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(0L, methodName, parameters); }
}

// The world's global keys: a set key goes to the server (this machine), which keeps the whole "name value" line
// and the value by name.
public partial class ZoneSystem
{
    public void SetGlobalKey(GlobalKeys key) { SetGlobalKey(key.ToString()); }
    public void RemoveGlobalKey(GlobalKeys key) { RemoveGlobalKey(key.ToString()); }

    public void RPC_SetGlobalKey(long sender, string name)
    {
        string[] kv = name.Trim().Split(new[] { ' ' }, 2);
        string key = kv[0].ToLowerInvariant();
        m_globalKeys.RemoveWhere(k => k.Split(' ')[0] == key);
        m_globalKeys.Add(kv.Length > 1 ? key + " " + kv[1] : key);
        m_globalKeysValues[key] = kv.Length > 1 ? kv[1] : "";
    }

    public void RPC_RemoveGlobalKey(long sender, string name)
    {
        string key = name.Trim().Split(' ')[0].ToLowerInvariant();
        m_globalKeys.RemoveWhere(k => k.Split(' ')[0] == key);
        m_globalKeysValues.Remove(key);
    }

    public void RPC_GlobalKeys(long sender, List<string> keys) { ResetGlobalKeys(); foreach (string k in keys) { RPC_SetGlobalKey(sender, k); } }
    public void ResetGlobalKeys() { m_globalKeys.Clear(); m_globalKeysValues.Clear(); }
    // The last saved world's keys (the stand-in writes no world file): the next world loads them as it wakes.
    public static List<string> s_savedGlobalKeys;
    public void Load() { if (s_savedGlobalKeys != null) { foreach (string k in s_savedGlobalKeys) { RPC_SetGlobalKey(0L, k); } } }
}

public partial class EnvSetup
{
    public bool m_isWet;
}

public partial class EnvMan
{
    // The environments a forced name picks from; the wet ones make rain.
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup { m_name = "Clear" }, new EnvSetup { m_name = "Rain", m_isWet = true }, new EnvSetup { m_name = "ThunderStorm", m_isWet = true } };
}

public partial class ShieldGenerator
{
    public static readonly List<ShieldGenerator> s_all = new List<ShieldGenerator>();
    public float m_radius = 10f;
    private void Awake() { s_all.Add(this); }
    private void OnDestroy() { s_all.Remove(this); }
    public static bool IsInsideShield(Vector3 p) { return s_all.Any(s => s && Vector3.Distance(s.transform.position, p) < s.m_radius); }
}

public partial class Character
{
    public string m_defeatSetGlobalKey = "";

    public bool IsOwner() { return m_nview == null || m_nview.IsOwner(); }

    // Death: the boss's key is set, then the body goes.
    public void OnDeath()
    {
        // The body is destroyed locally with no death effects or drops; the game raises its death
        // callbacks, plays the death effects and removes the body through the network scene.
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) { ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey); }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class Humanoid
{
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
}

public partial class Player
{
    public Piece m_hoveringPiece;
    public PlacementStatus m_placementStatus;
    public readonly List<GameObject> m_placed = new List<GameObject>();

    public enum PlacementStatus { Valid, Invalid, NeedsWater, WrongBiome, NoRayHits }

    // Places the piece where the ghost stands, taking its cost (unless building is free), the
    // build stamina and the tool's wear.
    public bool TryPlacePiece(Piece piece)
    {
        // Neither m_placementStatus nor a nearby crafting station is checked here; the game
        // refuses to place at an invalid ghost position or without the required station.
        if (piece == null) { return false; }
        if (!m_noPlacementCost)
        {
            // The refusal goes through the game's own Message (Character's, overridden by the player).
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) { ((Character)this).Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
            }
            foreach (Piece.Requirement r in piece.m_resources) { if (r.m_resItem != null) { m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount); } }
        }
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : Quaternion.identity;
        PlacePiece(piece, pos, rot, true);
        UseStamina(GetBuildStamina());
        ItemDrop.ItemData tool = GetCurrentWeapon();
        if (tool != null && tool.m_shared.m_useDurability) { tool.m_durability -= GetPlaceDurability(tool); }
        return true;
    }

    // Every piece of the build table is learned; known pieces form the build menu.
    public void UpdateKnownRecipesList()
    {
        if (m_buildPieces == null) { return; }
        // Every table piece is learned here regardless of materials; the game adds a piece only
        // once the player knows the items it requires.
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && !m_knownRecipes.Contains(p.m_name)) { AddKnownPiece(p); }
        }
    }

    public Piece GetHoveringPiece() { return m_hoveringPiece; }
    public static bool IsPlacementGhost(GameObject go) { return go != null && go.layer == LayerMask.NameToLayer("ghost"); }
}

public partial class HitData
{
    public Collider m_hitCollider;

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }
    }
}

public partial class Attack
{
    public Humanoid m_character;
    public GameObject m_attackProjectile;
    public HitData.DamageTypes m_damage;
    // A swing hits each piece within reach in front of the attacker once, with the attack's damage.
    public void DoMeleeAttack()
    {
        if (m_character != null) { Strike(m_character.transform.position + m_character.transform.forward * m_attackRange); }
    }

    // An area attack hits each piece within reach around the attacker once.
    public void DoAreaAttack()
    {
        if (m_character != null) { Strike(m_character.transform.position); }
    }

    private void Strike(Vector3 centre)
    {
        Transform t = m_character.transform;
        var struck = new HashSet<WearNTear>();
        // Only colliders under a WearNTear are struck, so creatures are never hit here, unlike the
        // game's melee and area attacks, which damage characters too.
        foreach (Collider c in Physics.OverlapSphere(centre, m_attackRange))
        {
            WearNTear w = c.GetComponentInParent<WearNTear>();
            if (w == null || !struck.Add(w)) { continue; }
            var hit = new HitData { m_damage = m_damage, m_point = c.transform.position, m_dir = t.forward, m_hitCollider = c };
            hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(m_character);
            w.Damage(hit);
        }
    }
}

public partial class Hud
{
    public BuildUi m_buildUi;
}

// The build menu: a tag button for each piece category on the local player's build table, named by the category.
public partial class BuildUi
{
    public List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();

    public void SelectPieceList(int index, bool scrollToTop)
    {
        foreach (BuildUiTagButton b in m_tagButtons) { UnityEngine.Object.Destroy(b.gameObject); }
        m_tagButtons.Clear();
        PieceTable table = Player.m_localPlayer != null ? Player.m_localPlayer.m_buildPieces : null;
        if (table == null) { return; }
        foreach (Piece.PieceCategory cat in table.m_pieces.Where(p => p != null && p.GetComponent<Piece>() != null).Select(p => p.GetComponent<Piece>().m_category).Distinct().OrderBy(c => c))
        {
            var b = new GameObject("tag " + cat).AddComponent<BuildUiTagButton>();
            b.transform.SetParent(transform, false);
            b.m_tagId = (int)cat;
            b.m_displayName = cat.ToString();
            m_tagButtons.Add(b);
        }
    }

    public void OnSelectTag(int tagId) { }
}

public partial class EffectList
{
    /// <summary>
    /// Nothing is spawned and an empty array comes back; the game's EffectList instantiates its
    /// effect prefabs at the position and returns the new objects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) { return new GameObject[0]; }
}

public partial class Fire
{
    public static readonly List<Fire> s_fires = new List<Fire>();
    public float m_fireDamage = 10f;
    public float m_chopDamage = 10f;
    public float m_dotInterval = 1f;
    private void Awake() { s_fires.Add(this); }
    private void OnDestroy() { s_fires.Remove(this); }
}

public partial class Cinder
{
    public GameObject m_firePrefab;
    public GameObject m_houseFirePrefab;
    public EffectList m_hitEffects = new EffectList();
    public float m_chanceToIgniteGrass = 0.1f;
    public int m_spread = 4;
    public bool m_haveHit;
    public Vector3 m_vel;

    public void Setup(Vector3 vel, int spread) { m_vel = vel; m_spread = spread; }

    // A burnable piece burns; anything else is solid ground that may catch by chance.
    public static bool CanBurn(Collider collider, Vector3 point, out bool isTerrain, float chanceToIgniteGrass = 0f)
    {
        isTerrain = false;
        if (collider == null) { return false; }
        WearNTear w = collider.GetComponentInParent<WearNTear>();
        if (w != null) { return w.m_burnable; }
        isTerrain = true;
        return UnityEngine.Random.value < chanceToIgniteGrass;
    }
}

public partial class CinderSpawner
{
    public GameObject m_cinderPrefab;
    public float m_cinderVel = 10f;
    public float m_spawnOffset = 0.1f;
    public int m_spread = 4;
    public GameObject m_attachObject;

    public void Setup(int spread, GameObject attachObject) { m_spread = spread; m_attachObject = attachObject; }

    // Cinders spread by themselves only where the world's fire key is on or the biome burns.
    public static bool CanSpawnCinder(Transform transform, ref Heightmap.Biome biome)
    {
        biome = Heightmap.FindBiome(transform.position);
        return biome == Heightmap.Biome.AshLands || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.Fire));
    }
}

public partial class Projectile : IProjectile
{
    public HitData.DamageTypes m_damage;
    public OnProjectileHit m_onHit;
    public Character m_owner;
    public Vector3 m_vel;
    public GameObject m_spawnOnHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) { m_damage = hitData.m_damage; }
    }

    public Vector3 GetVelocity() { return m_vel; }

    private float m_flown;

    // In flight it moves by its velocity and hits the first collider on its way; it is gone after 10 s.
    private void FixedUpdate()
    {
        if (m_vel == Vector3.zero) { return; }
        // Flight here ignores gravity and ends after a fixed 10 s; the game's projectile falls by
        // its m_gravity and lives for its m_ttl.
        m_flown += Time.fixedDeltaTime;
        if (m_flown > 10f) { UnityEngine.Object.Destroy(gameObject); return; }
        Vector3 step = m_vel * Time.fixedDeltaTime;
        if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude)) { OnHit(hit.collider, hit.point, false); return; }
        transform.position += step;
    }

    // What a collider belongs to: the nearest object up its tree with a network view.
    public static GameObject FindHitObject(Collider collider)
    {
        // The owner is found by network view here; the game first looks for an IDestructible
        // parent, then the attached rigidbody, and only then takes the collider's own object.
        ZNetView nv = collider.GetComponentInParent<ZNetView>();
        return nv != null ? nv.gameObject : collider.gameObject;
    }
}

public partial class Aoe
{
    public HitData.DamageTypes m_damage;
}

public partial class SmokeSpawner
{
    public float m_interval = 0.5f;
    public LayerMask m_testMask;
    public float m_testRadius = 0.5f;
    public bool m_stopFireOnStart;
    public float m_lastSpawnTime;
    public int m_puffs;

    private void Update()
    {
        if (Time.time > m_lastSpawnTime + m_interval) { Spawn(Time.time); }
    }

    // A puff, unless something blocks the smoke's way out.
    public void Spawn(float time)
    {
        m_lastSpawnTime = time;
        if (Physics.CheckSphere(transform.position, m_testRadius, m_testMask.value)) { return; }
        // Only a counter rises here; the game instantiates its smoke prefab for each puff.
        m_puffs++;
    }
}

public partial class Fireplace
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public float m_checkTerrainOffset = 0.2f;
    public float m_coverCheckOffset = 0.5f;
    public bool m_disableCoverCheck;
    public float m_holdRepeatInterval = 0.2f;
    public float m_halfThreshold = 0.5f;
    public SmokeSpawner m_smokeSpawner;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_toggleOnEffects = new EffectList();
    public ZNetView m_nview;

    // A new fire starts with its start fuel; the flame shows while it has fuel.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) { return; }
        ZDO z = m_nview.GetZDO();
        // Start fuel is set on any machine that wakes the fire here; the game sets it only on the
        // owner of the fire's ZDO.
        if (!z.m_values.ContainsKey(ZDOVars.s_fuel)) { z.Set(ZDOVars.s_fuel, m_startFuel); }
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
        }
}

public partial class CraftingStation
{
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
}

public partial class StationExtension
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public partial class ZSFX
{
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
}

public partial class OfferingBowl
{
    public GameObject m_bossPrefab;
}

public partial class Location
{
    public int m_enemyMaxLevelOverride = -1;
    public List<int> m_excludeEnemyLevelOverrideGroups = new List<int>();
}

public partial class CreatureSpawner
{
    public GameObject m_creaturePrefab;
    public int m_maxLevel = 1;
    public int m_spawnGroupID;
    public Location m_location;
}

public partial class TriggerSpawner
{
    public GameObject[] m_creaturePrefabs = new GameObject[0];
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
}

public partial class SpawnSystem
{
    public partial class SpawnData
    {
        public float m_overrideLevelupChance = -1f;
    }
}

public partial class SpawnArea
{
    public partial class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }
}

public partial class CharacterDrop
{
    public static Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_levelMultiplierNotAmount;
        public bool m_dontScale;
    }

    // Each drop by its chance, its amount in [min, max], times the level for level-scaled drops.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) { continue; }
            int n = d.m_dontScale ? UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) : Game.instance.ScaleDrops(d.m_prefab, d.m_amountMin, d.m_amountMax + 1);
            // Here the amount is multiplied by the level itself, so a level 3 creature drops 3
            // times the roll; the game multiplies by 2 to the power of the level minus one, which
            // gives 4 times at level 3.
            if (d.m_levelMultiplier && !d.m_levelMultiplierNotAmount) { n *= level; }
            if (d.m_onePerPlayer) { n = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1; }
            if (n > 0) { list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n)); }
        }
        return list;
    }
}

public partial class Game
{
    public float m_dropRate = 1f;
    public int ScaleDrops(GameObject drop, int amountMin, int amountMax) { return Mathf.RoundToInt(UnityEngine.Random.Range(amountMin, amountMax) * m_dropRate); }
}

public partial class AnimalAI : BaseAI { }
public partial class EnemyHud : MonoBehaviour { public static EnemyHud instance; private void Awake() { instance = this; } }
public partial class Fish : MonoBehaviour { }
public partial class Location : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class StationExtension : MonoBehaviour { }
public partial class ShieldGenerator : MonoBehaviour { }
public interface IProjectile { }
public delegate void OnProjectileHit(Collider collider, Vector3 hitPoint, bool water);

public partial class EnemyHud
{
    public partial class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public RectTransform m_level2;
        public RectTransform m_level3;
    }

    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    // A HUD over each creature within 10 m of the local player; a gone creature's HUD goes with it.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        foreach (Character c in Character.s_characters.ToList())
        {
            if (p != null && c && c != p && Vector3.Distance(c.transform.position, p.transform.position) < 10f) { ShowHud(c, false); }
        }
        foreach (Character gone in m_huds.Keys.Where(c => !c).ToList()) { Destroy(m_huds[gone].m_gui); m_huds.Remove(gone); }
    }

    // A new HUD shows the 1-star icon at level 2 and the 2-star icon at level 3.
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) { return; }
        var hud = new HudData { m_character = c, m_gui = new GameObject("EnemyHud " + c.name) };
        hud.m_gui.transform.SetParent(transform, false);
        hud.m_level2 = new GameObject("level_2").AddComponent<RectTransform>();
        hud.m_level3 = new GameObject("level_3").AddComponent<RectTransform>();
        hud.m_level2.SetParent(hud.m_gui.transform, false);
        hud.m_level3.SetParent(hud.m_gui.transform, false);
        hud.m_level2.gameObject.SetActive(c.GetLevel() == 2);
        hud.m_level3.gameObject.SetActive(c.GetLevel() == 3);
        m_huds[c] = hud;
    }
}

// The hook targets of the fire and star patches, with the game's plain behaviour.
public partial class WearNTear : IDestructible { }

public partial class Fire
{
    public float m_radius = 1f;
    private float m_nextDot;

    private void Update() { UpdateFire(); }

    // Every dot interval the fire damages the pieces it touches.
    public void UpdateFire()
    {
        if (Time.time < m_nextDot) { return; }
        m_nextDot = Time.time + m_dotInterval;
        foreach (Collider c in Physics.OverlapSphere(transform.position, m_radius))
        {
            WearNTear w = c.GetComponentInParent<WearNTear>();
            if (w != null) { DoDamage(w); }
        }
    }

    public void DoDamage(IDestructible toHit)
    {
        var hit = new HitData { m_hitType = HitData.HitType.CinderFire, m_point = transform.position };
        hit.m_damage.m_fire = m_fireDamage;
        hit.m_damage.m_chop = m_chopDamage;
        (toHit as WearNTear)?.Damage(hit);
    }
}

public partial class Cinder
{
    // Flies with gravity; the first collider on its way is its hit.
    private void FixedUpdate()
    {
        if (m_haveHit) { return; }
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * 9.81f * dt;
        Vector3 step = m_vel * dt;
        if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude)) { OnHit(hit.collider, hit.point, hit.normal); return; }
        transform.position += step;
    }

    public void DestroyNow() { UnityEngine.Object.Destroy(gameObject); }

    public void OnHit(Collider collider, Vector3 point, Vector3 normal)
    {
        m_haveHit = true;
        if (CanBurn(collider, point, out bool isTerrain, m_chanceToIgniteGrass))
        {
            GameObject prefab = isTerrain ? m_firePrefab : m_houseFirePrefab;
            if (prefab != null) { UnityEngine.Object.Instantiate(prefab, point + normal * 0.1f, Quaternion.identity); }
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class CinderSpawner
{
    public float m_spawnInterval = 5f;
    private float m_nextSpawn;

    private void Update()
    {
        if (Time.time < m_nextSpawn) { return; }
        m_nextSpawn = Time.time + m_spawnInterval;
        if (CanSpawnCinder()) { SpawnCinder(); }
    }

    public bool CanSpawnCinder()
    {
        Heightmap.Biome biome = Heightmap.Biome.None;
        return m_spread > 0 && CanSpawnCinder(transform, ref biome);
    }

    // A cinder leaves upwards with one hop less than this fire.
    public void SpawnCinder()
    {
        if (m_cinderPrefab == null) { return; }
        Vector3 dir = UnityEngine.Random.insideUnitSphere;
        dir.y = Mathf.Abs(dir.y) + 0.5f;
        GameObject go = UnityEngine.Object.Instantiate(m_cinderPrefab, transform.position + Vector3.up * m_spawnOffset, Quaternion.identity);
        Cinder c = go.GetComponent<Cinder>();
        if (c != null) { c.Setup(dir.normalized * m_cinderVel, m_spread - 1); }
    }
}

public partial class Projectile
{
    // The hit: the hit handlers, then what it spawns, then the projectile is gone.
    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        // The hit object takes no damage here, because m_damage is carried but never applied; the
        // game's projectile damages the IDestructible it struck.
        m_onHit?.Invoke(collider, hitPoint, water);
        SpawnOnHit(collider != null ? collider.gameObject : null, collider);
        UnityEngine.Object.Destroy(gameObject);
    }

    public void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnOnHit == null) { return; }
        GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        Aoe aoe = spawned.GetComponentInChildren<Aoe>();
        if (aoe != null) { aoe.Setup(m_owner, m_vel, -1f, null, null, null); }
    }
}

public partial class Aoe
{
    public Character m_owner;
    public float m_radius = 2f;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; }

    // A hit damages the piece or creature the collider belongs to; a self-wearing Aoe (a fire's)
    // then wears the piece it sits on by m_damageSelf.
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        WearNTear w = collider != null ? collider.GetComponentInParent<WearNTear>() : null;
        Character c = w == null && collider != null ? collider.GetComponentInParent<Character>() : null;
        if (w == null && c == null) { return false; }
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint };
        hit.SetAttacker(m_owner);
        if (w != null) { w.Damage(hit); } else { c.Damage(hit); }
        WearNTear self = m_damageSelf > 0f ? GetComponentInParent<WearNTear>() : null;
        if (self != null) { self.ApplyDamage(m_damageSelf); }
        return true;
    }
}

public partial class Player
{
    // A repair swing: the hovered piece is back to full health.
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        WearNTear w = repairPiece != null ? repairPiece.GetComponent<WearNTear>() : null;
        if (w == null || w.m_nview == null || !w.m_nview.IsValid()) { return; }
        // The stored health is set straight to m_health with no ownership, stamina, tool wear or
        // station check; the game's repair goes through WearNTear.Repair, whose RPC restores
        // health on the piece's owner.
        w.m_nview.GetZDO().Set(ZDOVars.s_health, w.m_health);
    }
}

public static partial class Spawning
{
    // A spawn's level: each further level is rolled at the given chance (in percent), up to the maximum.
    public static GameObject Spawn(GameObject prefab, Vector3 at, int minLevel, int maxLevel, float chance)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        int level = Mathf.Max(1, minLevel);
        while (level < maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance) { level++; }
        Character c = go.GetComponent<Character>();
        if (c != null) { c.SetLevel(level); }
        return go;
    }
}

public partial class SpawnSystem
{
    public float m_levelupChance = 10f;

    // An event's spawn is one of its raiders.
    public GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Spawning.Spawn(critter.m_prefab, spawnPoint, critter.m_minLevel, critter.m_maxLevel, GetLevelUpChance(spawnPoint, critter.m_overrideLevelupChance));
        MonsterAI ai = go != null ? go.GetComponent<MonsterAI>() : null;
        if (ai != null && eventSpawner) { ai.SetEventCreature(true); }
        return go;
    }

    public float GetLevelUpChance(Vector3 point, float overrideChance) { return overrideChance >= 0f ? overrideChance : m_levelupChance; }
}

public partial class CreatureSpawner
{
    public int m_minLevel = 1;
    public float m_levelupChance = 10f;
    public GameObject Spawn() { return Spawning.Spawn(m_creaturePrefab, transform.position, m_minLevel, m_maxLevel, m_levelupChance); }
}

public partial class SpawnArea
{
    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;

    public GameObject SpawnOne()
    {
        SpawnData d = SelectWeightedPrefab();
        return d == null ? null : Spawning.Spawn(d.m_prefab, transform.position, d.m_minLevel, d.m_maxLevel, GetLevelUpChance());
    }

    public SpawnData SelectWeightedPrefab()
    {
        float total = 0f;
        foreach (SpawnData d in m_prefabs) { total += d.m_weight; }
        float pick = UnityEngine.Random.Range(0f, total);
        foreach (SpawnData d in m_prefabs) { pick -= d.m_weight; if (pick <= 0f) { return d; } }
        return m_prefabs.Count > 0 ? m_prefabs[m_prefabs.Count - 1] : null;
    }

    public float GetLevelUpChance() { return m_levelupChance; }
}

public partial class TriggerSpawner
{
    public int m_minLevel = 1;

    public GameObject Spawn()
    {
        if (m_creaturePrefabs.Length == 0) { return null; }
        GameObject prefab = m_creaturePrefabs[UnityEngine.Random.Range(0, m_creaturePrefabs.Length)];
        return Spawning.Spawn(prefab, transform.position, m_minLevel, m_maxLevel, m_levelupChance);
    }
}

public partial class OfferingBowl
{
    public Vector3 m_bossSpawnPoint;
    public GameObject DelayedSpawnBoss() { return UnityEngine.Object.Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity); }
}
