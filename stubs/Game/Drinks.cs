// Stand-in for the game members that the drinks, ships, raids, pets and size-mead parts reach.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect
{
    public string m_category = "", m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public float m_cooldown;
    public StatusAttribute m_attributes;
    public Character m_character;

    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void Stop() { }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyNoise(float baseNoise, ref float noise) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public virtual void ModifyAdrenaline(float baseValue, ref float use) { }
    public virtual void ModifyStagger(float baseValue, ref float use) { }
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthPerTick, m_healthOverTime, m_healthUpFront, m_healthRegenMultiplier = 1f;
    public float m_staminaOverTime, m_staminaUpFront, m_staminaDrainPerSec, m_staminaRegenMultiplier = 1f;
    public float m_eitrOverTime, m_eitrUpFront, m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight, m_addArmor, m_speedModifier, m_damageModifier = 1f, m_fallDamageModifier;
    public float m_jumpStaminaUseModifier, m_attackStaminaUseModifier, m_runStaminaDrainModifier;
    public float m_raiseSkillModifier, m_skillLevelModifier;
    public string m_pheromoneTarget;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
}

public partial class SE_Burning : SE_Stats
{
    public float m_fireDamage, m_spiritDamage;
    public bool AddFireDamage(float damage) { m_fireDamage += damage; return true; }
    public bool AddSpiritDamage(float damage) { m_spiritDamage += damage; return true; }
}

public partial class SE_Poison : SE_Stats { public float m_damage; public void AddDamage(float damage) { m_damage += damage; } }
public partial class SE_Frost : StatusEffect { public float m_damage; public void AddDamage(float damage) { m_damage += damage; } }
public partial class SE_Smoke : StatusEffect { }
public partial class SE_Puke : SE_Stats { }
public partial class SE_Harpooned : StatusEffect { }

// The effects on one character: added as copies under their own name, ticked, and dropped when done.
public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public Character m_character;

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(s => s.NameHash() == nameHash); }

    /// <summary>
    /// itemLevel, skillLevel and worldLevel are not read here, whereas the game hands the levels to
    /// the new copy.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (statusEffect == null) { return null; }
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) { have.m_time = 0f; } return have; }
        StatusEffect se = UnityEngine.Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        se.m_time = 0f;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect s in m_statusEffects) { s.ModifyHealthRegen(ref regenMultiplier); } }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect s in m_statusEffects) { s.ModifyStaminaRegen(ref staminaMultiplier); } }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect s in m_statusEffects) { s.ModifyEitrRegen(ref eitrMultiplier); } }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect s in m_statusEffects) { s.ModifyMaxCarryWeight(baseLimit, ref limit); } }
    public void ModifyNoise(float baseNoise, ref float noise) { foreach (StatusEffect s in m_statusEffects) { s.ModifyNoise(baseNoise, ref noise); } }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (StatusEffect s in m_statusEffects) { s.ModifyStealth(baseStealth, ref stealth); } }
    /// <summary>
    /// minZero is not read here or on the next line, so a drain or a use can end below zero. The
    /// game clamps it at zero when minZero is set.
    /// </summary>
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true) { foreach (StatusEffect s in m_statusEffects) { s.ModifyRunStaminaDrain(baseDrain, ref drain, dir); } }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { foreach (StatusEffect s in m_statusEffects) { s.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); } }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (StatusEffect s in m_statusEffects) { s.ModifyFallDamage(baseDamage, ref damage); } }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect s in m_statusEffects) { s.ModifySpeed(baseSpeed, ref speed, m_character, dir); }
    }
}

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    public HitType m_hitType;

    public void ApplyModifier(float m)
    {
        m_damage.m_damage *= m; m_damage.m_blunt *= m; m_damage.m_slash *= m; m_damage.m_pierce *= m; m_damage.m_chop *= m; m_damage.m_pickaxe *= m;
        m_damage.m_fire *= m; m_damage.m_frost *= m; m_damage.m_lightning *= m; m_damage.m_poison *= m; m_damage.m_spirit *= m;
    }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) { return null; }
        return Character.GetAllCharacters().Find(c => c.GetZDOID() == m_attacker);
    }
}

public partial class ZDOExtraData
{
    public enum ConnectionType { None, Portal, SyncTransform, Spawned, Target = 16 }
}

public partial class ZDO
{
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_connections[type] = target; }
}

public partial class ZNetScene
{
    public ZNetView FindInstance(ZDO zdo)
    {
        if (zdo == null) { return null; }
        foreach (ZNetView v in UnityEngine.Object.FindObjectsOfType<ZNetView>()) { if (v.GetZDO() == zdo) { return v; } }
        return null;
    }

    /// <summary>
    /// Every area counts as ready here. The game answers true only once the zones around the point
    /// are loaded and their objects made.
    /// </summary>
    public bool IsAreaReady(Vector3 point) { return true; }

    public void Destroy(GameObject go)
    {
        ZNetView v = go != null ? go.GetComponent<ZNetView>() : null;
        if (v != null && v.GetZDO() != null) { ZDOMan.instance.DestroyZDO(v.GetZDO()); }
        UnityEngine.Object.Destroy(go);
    }
}

public partial class ZNet
{
    public partial struct PlayerInfo { public string m_name; public long m_userID; public ZDOID m_characterID; public Vector3 m_position; public bool m_publicPosition; }
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public List<PlayerInfo> GetPlayerList() { return m_players; }
}

public partial class ZRoutedRpc
{
    public void Register<T>(string name, Action<long, T> f) { m_handlers[name] = f; }
}

public static partial class CinematicsManager { public static bool IsPlaying() { return false; } }
public partial class Menu : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class StoreGui : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class TextInput : MonoBehaviour { public static bool IsVisible() { return false; } }
public partial class Minimap { public static bool IsOpen() { return false; } }
public partial class Console { public static bool IsVisible() { return false; } }

[Flags] public enum LiquidType { Water = 0, Tar = 1, All = 10 }

public partial class Floating : MonoBehaviour
{
    // Only the sea: its level, wherever one asks.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        // waveFactor and type are not read: there are no waves or tar, just the one water level
        // everywhere, or -10000 without a ZoneSystem. The game's level rises and falls with the
        // waves.
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

public partial class Heightmap
{
    public float m_scale = 1f;
    // Every ground patch that the circle touches.
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) { heightmaps.AddRange(s_heightmaps.FindAll(h => h && !h.m_isDistantLod && h.Covers(point, radius))); }
    // The patch's edits, a networked object of its own.
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (GetComponent<ZNetView>() == null) { gameObject.AddComponent<ZNetView>(); }
        return GetComponent<TerrainComp>() ?? gameObject.AddComponent<TerrainComp>();
    }
    /// <summary>
    /// Empty here. In the game a poke makes the patch rebuild its mesh and collider.
    /// </summary>
    public void Poke(bool delayed, bool forceBuild = false) { }
}

public partial class EnvMan
{
    public bool m_debugWind;
    public float m_debugWindAngle, m_debugWindIntensity = 1f;
    public void ResetDebugWind() { m_debugWind = false; }
}

// The camera follows the local player from behind at m_distance.
public partial class GameCamera
{
    public float m_distance = 4f, m_minDistance = 1f;
    public bool m_freeFly, m_shipCameraTilt;
    public HeatDistortImageEffect m_heatDistortImageEffect;

    public void Start() { m_heatDistortImageEffect = GetComponent<HeatDistortImageEffect>() ?? gameObject.AddComponent<HeatDistortImageEffect>(); }
    public void OnDestroy() { if (instance == this) { instance = null; } }

    public void LateUpdate()
    {
        if (Player.m_localPlayer == null) { return; }
        UpdateCamera(Time.deltaTime);
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.SetPositionAndRotation(pos, rot);
    }

    /// <summary>
    /// dt is not read. The result is a fixed point 2 m above the player and m_distance behind,
    /// turned as the player is, whereas the game's camera follows mouse look, zoom and collisions.
    /// </summary>
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Transform p = Player.m_localPlayer.transform;
        rot = p.rotation;
        pos = p.position + Vector3.up * 2f - (rot * Vector3.forward) * m_distance;
    }
}

public partial class CameraEffects
{
    public static CameraEffects instance;
    public UnityEngine.PostProcessing.PostProcessingBehaviour m_postProcessing;

    public void Awake() { instance = this; m_postProcessing = GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>() ?? gameObject.AddComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>(); }
    public void LateUpdate() { }
}

public partial class HeatDistortImageEffect : MonoBehaviour { public float m_intensity; }
public partial class PlayerController : MonoBehaviour { }
public partial class TeleportWorldTrigger : MonoBehaviour { }
public partial class LightLod : MonoBehaviour { }
public partial class LightFlicker : MonoBehaviour { }
public partial class CamShaker : MonoBehaviour { }

public partial class EffectArea
{
    public Type m_type;

    // The areas of this type within their 3 m reach of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        // The game tests the point against each area's collider. Here only the distance to the
        // area's transform counts.
        foreach (EffectArea a in UnityEngine.Object.FindObjectsOfType<EffectArea>())
        {
            if ((a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= 3f + radius) { return a; }
        }
        return null;
    }
}

public partial class ZSFX
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    private float m_volumeModifier = 1f;
    public float GetVolumeModifier() { return m_volumeModifier; }
    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
}

// A hold reads the stored items whenever the ZDO holds a revision it has not loaded.
public partial class Container
{
    public uint m_lastRevision = uint.MaxValue;
    public bool m_inUse;

    public bool IsInUse() { return m_inUse; }
    public void Update() { Load(); }

    private bool Load()
    {
        ZNetView nview = GetComponentInParent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) { return false; }
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data != null) { GetInventory().Load(new ZPackage(data)); }
        m_lastRevision = zdo.DataRevision;
        return true;
    }
}

public partial class Inventory
{
    // The item itself goes into a free cell.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) { return false; }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>
    /// Only the prefab name, stack, cell and custom data go out here. The game's save starts with a
    /// version and also keeps durability, quality, variant and crafter, so neither can read the
    /// other's layout.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData d in m_inventory)
        {
            pkg.Write(d.m_dropPrefab != null ? d.m_dropPrefab.name : "");
            pkg.Write(d.m_stack);
            pkg.Write(d.m_gridPos.x);
            pkg.Write(d.m_gridPos.y);
            pkg.Write(d.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in d.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Stacks that do not fit the grid are lost, as in the game.
    public void Load(ZPackage pkg)
    {
        // This reads only the layout that Save above writes, and an empty package leaves the
        // inventory empty. An item whose prefab ObjectDB does not know is skipped as well.
        m_inventory.Clear();
        if (pkg.Size() == 0) { return; }
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt(), c = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int j = 0; j < c; j++) { custom[pkg.ReadString()] = pkg.ReadString(); }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null || x < 0 || y < 0 || x >= m_width || y >= m_height) { continue; }
            ItemDrop.ItemData d = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = prefab;
            d.m_customData = custom;
            AddItem(d, stack, x, y);
        }
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public int m_value;
            public bool m_teleportable = true;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
        }
    }

    // A stack lying in the world, as the game drops it.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation) : new GameObject("ItemDrop");
        ItemDrop d = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        d.m_itemData = item.Clone();
        d.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        go.transform.position = position;
        return d;
    }
}

public partial class Recipe { public bool m_noCraftOnlyUpgrade; }

public partial class Character
{
    public float m_swimDepth = 1.5f;
    public bool m_flying, m_swimming;
    public Vector3 m_moveDir;
    public int InNumShipVolumes;

    public void FixedUpdate() { CustomFixedUpdate(Time.deltaTime); }

    /// <summary>
    /// The game's step also moves the body and handles ground, water and falling. Here only the
    /// status effects tick and the heat effects run.
    /// </summary>
    public virtual void CustomFixedUpdate(float dt)
    {
        m_seman.m_character = this;
        m_seman.Update(dt);
        UpdateHeatEffects(dt);
    }

    public bool IsFlying() { return m_flying; }
    public bool IsSwimming() { return m_swimming; }
    /// <summary>
    /// The game reads real ground contact. Here anyone who is neither flying nor swimming counts as
    /// on the ground.
    /// </summary>
    public bool IsOnGround() { return !m_flying && !m_swimming; }
    public Vector3 GetMoveDir() { return m_moveDir; }
    /// <summary>
    /// The game takes the collider's centre. Here it is always 1 m above the transform.
    /// </summary>
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public string GetHoverName() { return Localization.instance.Localize(m_name); }
}

public partial class Skills
{
    public partial class SkillDef { public SkillType m_skill; }
    public partial class Skill { public SkillDef m_info = new SkillDef(); public float m_level; }
    public readonly List<Skill> m_skills = new List<Skill>();
    public List<Skill> GetSkillList() { return m_skills; }
    // A death lowers every skill by the game's share, times the world's rate.
    public void OnDeath() { LowerAllSkills(m_DeathLowerFactor * Game.m_skillReductionRate); }
}

public partial class Player
{
    public class Food { public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina, m_eitr; }

    public List<Food> m_foods = new List<Food>();
    public bool m_debugFly, m_inCutscene, m_inWater;
    public float m_teleportTimer, m_baseStamina = 50f;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public CraftingStation m_currentStation;
    public Skills m_skills;

    public List<Food> GetFoods() { return m_foods; }
    public Skills GetSkills() { return m_skills ?? (m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>()); }
    public void AttachStop() { m_attached = false; m_attachedToShip = false; }
    public bool InCutscene() { return m_inCutscene; }
    public bool IsDebugFlying() { return m_debugFly; }
    public bool InWater() { return m_inWater; }
    public float GetMaxCarryWeight() { float w = m_maxCarryWeight; m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref w); return w; }
    public bool IsEncumbered() { return GetInventory().GetTotalWeight() > GetMaxCarryWeight(); }
    public bool IsTeleportable(bool showMessage = false) { return GetInventory().IsTeleportable(); }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    /// <summary>
    /// Only movedir is kept. Every button flag is ignored here, whereas the game turns them into
    /// attacks, blocks, jumps and dodges.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge) { m_moveDir = movedir; }

    // A teleport takes two seconds; foods burn down.
    public void Update()
    {
        // The player lands a second in, once the area is there, and the teleport ends a second later.
        if (m_teleporting)
        {
            float was = m_teleportTimer;
            m_teleportTimer += Time.deltaTime;
            if (was < 1f && m_teleportTimer >= 1f) { transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot); }
            if (m_teleportTimer >= 2f) { m_teleporting = false; }
        }
        foreach (Food f in m_foods.ToArray()) { f.m_time -= Time.deltaTime; if (f.m_time <= 0f) { m_foods.Remove(f); } }
        if (this == m_localPlayer) { UpdatePlacement(true, Time.deltaTime); }
    }

    // Wet or cold weather reaches a player who is not under a roof.
    private void UpdateEnvStatusEffects(float dt)
    {
        // Counts up from the last time a fire was near (a fire sets it back to 0).
        m_nearFireTimer += dt;
        // Only wet and cold are added here, and a roof alone keeps them off. The game also weighs
        // fires, shelter and resting.
        if (m_underRoof) { return; }
        if (EnvMan.IsWet()) { m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true); }
        if (EnvMan.IsCold()) { m_seman.AddStatusEffect(SEMan.s_statusEffectCold); }
    }

    private void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }

    public override float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }

    // Refused while an effect of the same category runs.
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        // checkWorldLevel is not read and food is never checked. The game also refuses a food when
        // the food slots are full or the same food still lasts.
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        return se == null || string.IsNullOrEmpty(se.m_category) || !m_seman.GetStatusEffects().Exists(s => s.m_category == se.m_category);
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) { return false; }
        if (item.m_shared.m_consumeStatusEffect != null) { m_seman.m_character = this; m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true); }
        // Foods are added here without any limit, while the game keeps at most three at once.
        if (item.m_shared.m_food > 0f) { m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr }); }
        inventory.RemoveItem(item, 1);
        return true;
    }

    /// <summary>
    /// discover and qualityLevel are not read. Each requirement needs m_amount times amount, and
    /// the station matches by name only, whereas the game takes the amount for the quality level
    /// and checks the station's level.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name)) { return false; }
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r.m_resItem != null && GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount * amount) { return false; }
        }
        return true;
    }

    /// <summary>
    /// qualityLevel and itemQuality are not read. m_amount times multiplier is removed by item
    /// name, unlike the game, which takes the amount for the level.
    /// </summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements) { if (r.m_resItem != null) { GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier); } }
    }

    /// <summary>
    /// Every enabled recipe with an item is listed. The game lists only recipes the player knows.
    /// </summary>
    private void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) { return; }
        foreach (Recipe r in ObjectDB.instance.m_recipes) { if (r.m_enabled && r.m_item != null) { available.Add(r); } }
    }

    private void AddKnownPiece(Piece piece) { m_knownRecipes.Add(piece.m_name); }
}

public partial class Tameable
{
    public bool m_haveRider;
    public bool HaveRider() { return m_haveRider; }
    /// <summary>
    /// Empty here. The game's command switches the tame between following and staying.
    /// </summary>
    private void RPC_Command(long sender, ZDOID characterID, bool message) { }
}

public partial class Pathfinding
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public UnityEngine.AI.NavMeshBuildSettings m_build;
    }

    public static Pathfinding instance;
    public List<AgentSettings> m_agentSettings = new List<AgentSettings>();

    public void Awake() { instance = this; SetupAgents(); }

    // Every agent type steps 0.4 m and stands 2 m tall.
    private void SetupAgents()
    {
        m_agentSettings.Clear();
        foreach (AgentType t in Enum.GetValues(typeof(AgentType)))
        {
            if (t != AgentType.None) { m_agentSettings.Add(new AgentSettings { m_agentType = t, m_build = new UnityEngine.AI.NavMeshBuildSettings { agentClimb = 0.4f, agentHeight = 2f } }); }
        }
    }
}

public partial class BaseAI
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public List<Vector3> m_path = new List<Vector3>();
    public bool m_lastFindPathResult;

    public void FixedUpdate() { UpdateAI(Time.deltaTime); }
    /// <summary>
    /// Does nothing and returns true here. The game's step finds paths and moves the character.
    /// </summary>
    public virtual bool UpdateAI(float dt) { return true; }
    public void StopMoving() { m_path.Clear(); Character c = GetComponent<Character>(); if (c != null) { c.m_moveDir = Vector3.zero; } }
}

public partial class MonsterAI
{
    public GameObject m_follow;
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }
    public bool IsEventCreature() { return m_eventCreature; }
    // The AI's step, which the base's FixedUpdate runs: a hungry tame goes for food.
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) { return false; }
        UpdateConsumeItem(GetComponent<Humanoid>(), dt);
        return true;
    }
}

public partial class TeleportWorld
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;

    // To the linked portal, in front of it.
    public void Teleport(Player player)
    {
        ZNetView nview = GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null || !zdo.m_connections.TryGetValue(ZDOExtraData.ConnectionType.Portal, out ZDOID id)) { return; }
        ZDO target = ZDOMan.instance.GetZDO(id);
        if (target == null) { return; }
        if (!m_allowAllItems && !player.IsTeleportable()) { player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public partial class WearNTear
{
    public HitData.DamageModifiers m_damages;
    public bool m_noRoofWear = true;
}

public partial class RandomEvent
{
    public string m_name = "", m_startMessage = "", m_endMessage = "", m_forceMusic = "", m_forceEnvironment = "";
    public bool m_enabled = true, m_random = true, m_devDisabled, m_nearBaseOnly = true, m_pauseIfNoPlayerInArea = true;
    public float m_duration = 60f, m_eventRange = 60f, m_standaloneInterval, m_standaloneChance, m_spawnerDelay;
    public Heightmap.Biome m_biome;
    public List<string> m_requiredGlobalKeys = new List<string>(), m_notRequiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredKnownItems = new List<string>(), m_altRequiredNotKnownItems = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>(), m_altRequiredPlayerKeysAll = new List<string>(), m_altNotRequiredPlayerKeys = new List<string>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public AnimationCurve m_cameraShakeCurve;
}

public partial class RandEventSystem
{
    // Full before Awake, as the game's list is saved on its prefab; each world has its own copies.
    public List<RandomEvent> m_events = GameContent.Events.ConvertAll(e => e.Clone());

    public void Awake() { instance = this; }
    public void Start() { }

    // Every enabled random event, at the first player's place.
    private List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        // No conditions are checked: every enabled random event is offered at the first player's
        // place, or at the origin with no player. The game checks global keys, biome and nearby
        // bases for each player.
        var list = new List<KeyValuePair<RandomEvent, Vector3>>();
        Vector3 at = Player.s_players.Count > 0 ? Player.s_players[0].transform.position : Vector3.zero;
        foreach (RandomEvent e in m_events) { if (e.m_enabled && e.m_random) { list.Add(new KeyValuePair<RandomEvent, Vector3>(e, at)); } }
        return list;
    }

    public RandomEvent GetCurrentRandomEvent() { return m_randomEvent; }
    public void ResetRandomEvent() { m_randomEvent = null; }
    // The game starts a copy of its event.
    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = GetEvent(name);
        if (ev != null) { SetRandomEvent(ev.Clone(), pos); }
    }
}

public partial class Fermenter
{
    public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 4; }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f, m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public ZNetView m_nview;

    public enum Status { Empty, Fermenting, Ready }

    public bool m_hasRoof, m_exposed;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_outputPoint = m_outputPoint ?? transform; }

    // Each frame the barrel looks for the roof above it.
    private void Update()
    {
        Cover.GetCoverForPoint(transform.position + Vector3.up, out float cover, out m_hasRoof);
        // m_exposed is set but GetStatus never reads it, so an uncovered barrel still ferments.
        // The game's barrel does not ferment while it is exposed.
        m_exposed = cover < 0.5f;
    }

    private ItemConversion GetItemConversion(string itemName) { return m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == itemName); }
    private string Content() { return m_nview.GetZDO().GetString(ZDOVars.s_content, ""); }

    // Seconds since the content went in; -1 when empty.
    private double GetFermentationTime()
    {
        if (Content() == "") { return -1.0; }
        return (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L))).TotalSeconds;
    }

    // Empty, Fermenting or Ready, by the clock since the content went in.
    private Status GetStatus()
    {
        if (Content() == "") { return Status.Empty; }
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (Content() != "" || item.m_dropPrefab == null || GetItemConversion(item.m_dropPrefab.name) == null) { return false; }
        user.GetInventory().RemoveItem(item.m_shared.m_name, 1);
        m_nview.GetZDO().Set(ZDOVars.s_content, item.m_dropPrefab.name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        return true;
    }

    // A ready batch comes out at the output point.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (GetStatus() != Status.Ready) { return false; }
        ItemConversion c = GetItemConversion(Content());
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        if (c == null) { return false; }
        // The whole batch appears at once. The game lets the items out only after m_tapDelay.
        for (int i = 0; i < c.m_producedItems; i++) { UnityEngine.Object.Instantiate(c.m_to.gameObject, m_outputPoint.position, Quaternion.identity); }
        return true;
    }
}

public partial class Ship
{
    public static readonly List<Ship> s_currentShips = new List<Ship>();
    public float m_sailForceOffset, m_sailForceFactor = 0.1f, m_rudderSpeed = 0.5f, m_stearForceOffset = -10f, m_stearForce = 0.5f, m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f, m_rudderRotationMax = 30f, m_minWaterImpactForce = 2.5f, m_minWaterImpactInterval = 2f, m_waterImpactDamage = 10f;
    public float m_upsideDownDmgInterval = 1f, m_upsideDownDmg = 20f, m_forceDistance = 1f, m_force = 0.5f, m_damping = 0.05f, m_dampingSideway = 0.05f, m_dampingForward = 0.01f, m_angularDamping = 0.01f;
    public float m_disableLevel = -0.5f;
    public bool m_ashlandsReady;
    public BoxCollider m_floatCollider;
    public Speed m_speed;
    public Vector3 m_sailForce, m_windChangeVelocity;
    public List<Player> m_players = new List<Player>();
    public ZNetView m_nview;
    public Rigidbody m_body;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); s_currentShips.Add(this); }
    private void OnDisable() { s_currentShips.Remove(this); }
    private void FixedUpdate() { CustomFixedUpdate(Time.deltaTime); }

    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }
    public Speed GetSpeedSetting() { return m_speed; }
    public bool IsPlayerInBoat(Player player) { return m_players.Contains(player); }
    public static Ship GetLocalShip() { return Player.m_localPlayer != null ? Player.m_localPlayer.GetStandingOnShip() : null; }

    internal bool Holds(Vector3 p)
    {
        if (m_floatCollider == null) { return false; }
        Bounds b = m_floatCollider.bounds;
        b.size += new Vector3(0f, 4f, 0f);
        return b.Intersects(new Bounds(p, Vector3.zero));
    }

    // Wind from behind gives the full sail factor, wind against it a tenth.
    public float GetWindAngleFactor()
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        return Mathf.Lerp(0.1f, 1f, (Vector3.Dot(wind, transform.forward) + 1f) * 0.5f);
    }

    private Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindDir() : Vector3.forward;
        float intensity = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
        Vector3 target = wind * (sailSize * (0.25f + 0.75f * intensity) * GetWindAngleFactor());
        m_sailForce = Vector3.SmoothDamp(m_sailForce, target, ref m_windChangeVelocity, 1f, 99f, dt);
        return m_sailForce;
    }

    // The owner pushes the hull by the sail at half or full sail, the water damps its roll, and the waves meet it.
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!IsOwner() || m_body == null) { return; }
        // Only full and half sail push here, with no rudder, paddling or float force. In the game
        // slow and back move the ship as well, and the hull floats on the waves.
        float sail = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : 0f;
        if (sail > 0f) { m_body.linearVelocity += GetSailForce(sail, fixedDeltaTime) * m_sailForceFactor * fixedDeltaTime; }
        m_body.angularVelocity -= m_body.angularVelocity * m_angularDamping;
        UpdateWaterForce(fixedDeltaTime);
    }
}

