/*
 * Adds a black-tinted copy of the game's Cultivator as a new craftable item and lets it plant a
 * whole grid of crops with one click. BlackCultivator builds the copy once. Harmony postfixes on
 * ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake then call Apply and RegisterScene to
 * add the copy to the item list, the scene's prefab tables and a recipe. Each step first checks
 * what is already there, so repeated calls add nothing twice. CultBlock uses Active to check that
 * the local player holds this item with the block key down; the TryPlacePiece patches then plant
 * and charge for the extra spots around the clicked plant, and the ghost patches keep a pool of
 * preview copies there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace RenbeNo;

// [black_cultivator]: the vanilla Cultivator, black, craftable at the forge, with its own
// durability and qualities. Same seeds, saplings and ground tools as the Cultivator.
internal static class BlackCultivator
{
  internal const string PrefabName = "CultivatorBlackMetal";
  internal const string VanillaName = "Cultivator";
  private const string Sec = "black_cultivator";
  /// <summary>
  /// Set once by Prefab and returned on every later call, whatever cultivator is passed in.
  /// </summary>
  private static GameObject s_prefab;
  private static GameObject s_holder;
  private static Recipe s_recipe;
  /// <summary>
  /// Reflection handles to non-public game members; each may be null, and the code that uses them
  /// checks for that, except s_memberwise.
  /// </summary>
  private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
  private static readonly MethodInfo s_updateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
  private static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

  internal static bool Enabled { get { return BalanceExtra.Flag(Sec, "enabled", true); } }

  internal static bool IsBlack(ItemDrop.ItemData item)
  {
    // Matches on the drop prefab or on the clone's own SharedData instance, so an item counts as
    // black if either reference leads back to the clone.
    return item != null && s_prefab != null && (item.m_dropPrefab == s_prefab || item.m_shared == s_prefab.GetComponent<ItemDrop>().m_itemData.m_shared);
  }

  internal static void Apply(ObjectDB db)
  {
    // Returns at once while the database has no items yet; the later patches call Apply again.
    if (db == null || db.m_items == null || db.m_items.Count == 0) return;
    GameObject go = Prefab(db.GetItemPrefab(VanillaName));
    if (go == null) return;
    GameObject held = db.GetItemPrefab(PrefabName);
    // Another object already holds this name, so nothing of it is replaced or changed.
    if (held != null && held != go)
    {
      AlbeVik.TerrainSmoothPlugin.Log.LogWarning("Black metal cultivator: another mod already has an item called " + PrefabName + " - left alone.");
      return;
    }
    if (held == null)
    {
      db.m_items.Add(go);
      // Rebuilds the database's lookup registers so that GetItemPrefab can find the item just
      // added.
      if (s_updateRegisters != null) s_updateRegisters.Invoke(db, null);
    }
    ApplyStats(go);
    ApplyRecipe(db);
    // If the scene already exists, the clone is registered there too; otherwise the
    // ZNetScene.Awake patch does it.
    if (ZNetScene.instance != null) RegisterScene(ZNetScene.instance);
  }

  internal static void RegisterScene(ZNetScene scene)
  {
    if (scene == null) return;
    // Takes the Cultivator from ObjectDB when there is one and from the scene otherwise; after the
    // first call Prefab ignores this argument.
    GameObject cult = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(VanillaName) : null;
    GameObject go = Prefab(cult != null ? cult : scene.GetPrefab(VanillaName));
    if (go == null) return;
    var named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
    int h = go.name.GetStableHashCode();
    GameObject held;
    // Another prefab already has this name hash, so the scene entry is left as it is.
    if (named != null && named.TryGetValue(h, out held) && held != go) return;
    if (named != null) named[h] = go;
    // The Contains check stops repeated calls from adding the clone to the list twice.
    if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
  }

  // The clone is made once, under an inactive holder kept across scenes, with its own item data.
  private static GameObject Prefab(GameObject cultivator)
  {
    if (s_prefab != null) return s_prefab;
    ItemDrop src = cultivator != null ? cultivator.GetComponent<ItemDrop>() : null;
    if (src == null || src.m_itemData == null || src.m_itemData.m_shared == null) return null;
    if (s_holder == null)
    {
      // The holder is inactive, so the clone under it stays inactive and out of play;
      // DontDestroyOnLoad keeps both across scene loads.
      s_holder = new GameObject("ZalneNex_BlackCultivator");
      s_holder.SetActive(false);
      UnityEngine.Object.DontDestroyOnLoad(s_holder);
    }
    GameObject go = UnityEngine.Object.Instantiate(cultivator, s_holder.transform);
    go.name = PrefabName;
    ItemDrop d = go.GetComponent<ItemDrop>();
    // If the copy still shares ItemData or SharedData with the source, it gets its own instance
    // here, so the name, description and stats set later do not change the vanilla Cultivator.
    if (ReferenceEquals(d.m_itemData, src.m_itemData)) d.m_itemData = src.m_itemData.Clone();
    if (ReferenceEquals(d.m_itemData.m_shared, src.m_itemData.m_shared))
      d.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_memberwise.Invoke(src.m_itemData.m_shared, null);
    d.m_itemData.m_shared.m_name = "Black metal cultivator";
    d.m_itemData.m_shared.m_description = "A cultivator of black metal. Hold Left Shift and one click plants a 4x4 block.";
    d.m_itemData.m_dropPrefab = go;
    // Sets the colour of every material on the clone's renderers, inactive renderers included.
    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
      foreach (Material m in r.sharedMaterials)
        if (m != null) m.color = new Color(0.16f, 0.16f, 0.18f, 1f);
    s_prefab = go;
    return go;
  }

  // 0 keeps the vanilla Cultivator's value.
  private static void ApplyStats(GameObject go)
  {
    ItemDrop d = go.GetComponent<ItemDrop>();
    ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
    // With no vanilla Cultivator to read, v is the clone's own data, so a value of 0 leaves that
    // field as it was.
    ItemDrop.ItemData.SharedData v = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(VanillaName) != null
      ? ObjectDB.instance.GetItemPrefab(VanillaName).GetComponent<ItemDrop>().m_itemData.m_shared : s;
    float dur = BalanceExtra.Num(Sec, "durability", 0f);
    s.m_maxDurability = dur > 0f ? dur : v.m_maxDurability;
    // Negative values are clamped to 0; with the fallback of 300, each quality level above 1 adds
    // 300 durability.
    s.m_durabilityPerLevel = Mathf.Max(0f, BalanceExtra.Num(Sec, "durability_per_level", 300f));
    int q = (int)BalanceExtra.Num(Sec, "max_quality", 4f);
    s.m_maxQuality = q > 0 ? q : v.m_maxQuality;
    // The template item starts at quality 1 with full durability.
    d.m_itemData.m_quality = 1;
    d.m_itemData.m_durability = s.m_maxDurability;
  }

  private static void ApplyRecipe(ObjectDB db)
  {
    // Repeated calls on the same database find this recipe by item name and update it instead of
    // adding a second one.
    Recipe r = db.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.gameObject.name == PrefabName);
    if (r == null)
    {
      // A single Recipe object is created and reused for every database; DontUnloadUnusedAsset
      // keeps it loaded.
      if (s_recipe == null)
      {
        s_recipe = ScriptableObject.CreateInstance<Recipe>();
        s_recipe.name = "Recipe_" + PrefabName;
        s_recipe.hideFlags = HideFlags.DontUnloadUnusedAsset;
      }
      r = s_recipe;
      db.m_recipes.Add(r);
    }
    r.m_item = s_prefab.GetComponent<ItemDrop>();
    r.m_amount = 1;
    r.m_minStationLevel = (int)BalanceExtra.Num(Sec, "station_level", 4f);
    string stationName = BalanceExtra.Str(Sec, "station", "$piece_forge");
    r.m_craftingStation = FindStation(db, stationName);
    List<Piece.Requirement> reqs = Requirements(db);
    r.m_resources = reqs != null ? reqs.ToArray() : new Piece.Requirement[0];
    // The recipe is on only when the flag is set, every ingredient was found and the station
    // exists.
    r.m_enabled = Enabled && reqs != null && reqs.Count > 0 && r.m_craftingStation != null;
    if (r.m_craftingStation == null)
      AlbeVik.TerrainSmoothPlugin.Log.LogWarning("Black metal cultivator: crafting station '" + stationName + "' not found - recipe off.");
  }

  // cost gives the base amounts, upgrade the amounts per quality level; one unknown item turns the recipe off.
  private static List<Piece.Requirement> Requirements(ObjectDB db)
  {
    Dictionary<string, int> cost = Pairs(BalanceExtra.Str(Sec, "cost", "BlackMetal:5,FineWood:4"));
    Dictionary<string, int> up = Pairs(BalanceExtra.StrList(Sec, "upgrade", "BlackMetal:3,FineWood:2"));
    // Ingredient order is the cost list first, then any names that appear only in the upgrade
    // list.
    var names = new List<string>(cost.Keys);
    foreach (string n in up.Keys) if (!names.Contains(n)) names.Add(n);
    var reqs = new List<Piece.Requirement>();
    foreach (string n in names)
    {
      GameObject it = db.GetItemPrefab(n);
      if (it == null || it.GetComponent<ItemDrop>() == null)
      {
        AlbeVik.TerrainSmoothPlugin.Log.LogWarning("Black metal cultivator: ingredient '" + n + "' not found - recipe off.");
        return null;
      }
      int a, b;
      // A name missing from one list gets 0 there; with the fallback strings this gives BlackMetal
      // 5 plus 3 per level and FineWood 4 plus 2 per level.
      cost.TryGetValue(n, out a);
      up.TryGetValue(n, out b);
      reqs.Add(new Piece.Requirement { m_resItem = it.GetComponent<ItemDrop>(), m_amount = a, m_amountPerLevel = b, m_recover = true });
    }
    return reqs;
  }

  private static Dictionary<string, int> Pairs(string s)
  {
    var d = new Dictionary<string, int>(StringComparer.Ordinal);
    // For example "BlackMetal:5, FineWood:4" gives two entries after trimming; entries such as
    // "Wood" or "Wood:x" are skipped, a repeated name keeps its last amount, and null gives an
    // empty dictionary.
    foreach (string part in (s ?? "").Split(','))
    {
      string[] kv = part.Split(':');
      int n;
      if (kv.Length == 2 && kv[0].Trim().Length > 0 && int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        d[kv[0].Trim()] = n;
    }
    return d;
  }

  private static CraftingStation FindStation(ObjectDB db, string name)
  {
    // Looks first for a station already used by a recipe, then among the scene prefabs, matching
    // m_name exactly; returns null when neither has it.
    foreach (Recipe r in db.m_recipes)
      if (r != null && r.m_craftingStation != null && r.m_craftingStation.m_name == name) return r.m_craftingStation;
    if (ZNetScene.instance != null)
      foreach (GameObject p in ZNetScene.instance.m_prefabs)
      {
        CraftingStation s = p != null ? p.GetComponent<CraftingStation>() : null;
        if (s != null && s.m_name == name) return s;
      }
    return null;
  }
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDB_Awake_BlackCult338
{
  /// <summary>
  /// Low priority runs this postfix after postfixes of normal priority.
  /// </summary>
  [HarmonyPriority(Priority.Low)]
  private static void Postfix(ObjectDB __instance)
  {
    try { SafetyNet.Run("zalnenex.tools", __instance, () => BlackCultivator.Apply(__instance)); }
    catch (Exception e) { AlbeVik.TerrainSmoothPlugin.Log.LogWarning("Black metal cultivator could not be registered: " + e); }
  }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDB_CopyOtherDB_BlackCult338
{
  [HarmonyPriority(Priority.Low)]
  private static void Postfix(ObjectDB __instance)
  {
    try { SafetyNet.Run("zalnenex.tools", __instance, () => BlackCultivator.Apply(__instance)); }
    catch (Exception e) { AlbeVik.TerrainSmoothPlugin.Log.LogWarning("Black metal cultivator could not be registered: " + e); }
  }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetScene_Awake_BlackCult338
{
  [HarmonyPriority(Priority.Low)]
  private static void Postfix(ZNetScene __instance)
  {
    try
    {
      SafetyNet.Run("zalnenex.tools", null, () =>
      {
        BlackCultivator.RegisterScene(__instance);
        // Apply runs again now that the scene exists, so FindStation can also search the scene
        // prefabs.
        if (ObjectDB.instance != null) BlackCultivator.Apply(ObjectDB.instance);
      });
    }
    catch (Exception e) { AlbeVik.TerrainSmoothPlugin.Log.LogWarning("Black metal cultivator could not be registered: " + e); }
  }
}

// [cultivator_block]: with the black metal cultivator and the block key held, one click plants a
// width x length block; the clicked plant is the 3rd of 4 along each side.
internal static class CultBlock
{
  private const string Sec = "cultivator_block";
  private static readonly FieldInfo s_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
  private static readonly MethodInfo s_stamina = AccessTools.Method(typeof(Player), "GetBuildStamina");
  private static readonly MethodInfo s_wear = AccessTools.Method(typeof(Player), "GetPlaceDurability");
  private static readonly List<GameObject> s_preview = new List<GameObject>();
  /// <summary>
  /// While this is true, Active returns false, so nothing run during a block plant can start
  /// another block.
  /// </summary>
  [ThreadStatic] private static bool s_planting;

  internal static bool Active(Player p, Piece piece)
  {
    // The block applies only to the local player and only to pieces that carry a Plant component.
    if (s_planting || p == null || p != Player.m_localPlayer || piece == null || piece.GetComponent<Plant>() == null) return false;
    if (!BalanceExtra.Flag(Sec, "enabled", true) || !CalvaTec.PackKeys.BlockHeld()) return false;
    return BlackCultivator.IsBlack(AlbeVik.HoeTiers.RightItem(p));
  }

  // Spots of the block around the clicked one (which is left out), on the world axes.
  internal static List<Vector3> Spots(Piece piece, Vector3 clicked)
  {
    int w = Mathf.Clamp((int)BalanceExtra.Num(Sec, "width", 4f), 1, 6);
    int l = Mathf.Clamp((int)BalanceExtra.Num(Sec, "length", 4f), 1, 6);
    float step = BalanceExtra.Num(Sec, "spacing", 0f);
    Plant plant = piece.GetComponent<Plant>();
    // The spacing is twice the grow radius rounded up to a multiple of 0.5: a radius of 0.5 gives
    // 1.0, and a radius of 0.6 gives ceil(2.4) / 2 = 1.5.
    if (step <= 0f) step = Mathf.Ceil(plant.m_growRadius * 2f * 2f) / 2f;
    var spots = new List<Vector3>();
    // The clicked plant is the 3rd of 4 (index width / 2).
    for (int i = 0; i < w; i++)
      for (int j = 0; j < l; j++)
      {
        if (i == w / 2 && j == l / 2) continue;
        // With w = 4 the offsets are -2, -1, 0 and 1 steps, so a 4 x 4 block yields 15 spots; with
        // w = 3 they are -1, 0 and 1, which centres the clicked plant.
        Vector3 s = clicked + new Vector3((i - w / 2) * step, 0f, (j - l / 2) * step);
        // Each spot is moved to the ground height at its own x and z.
        if (ZoneSystem.instance != null) s.y = ZoneSystem.instance.GetGroundHeight(s);
        spots.Add(s);
      }
    return spots;
  }

  private static bool Blocked(Vector3 spot, float radius)
  {
    // The placement ghost and the preview copies do not take a spot; a neighbour at the block's
    // spacing (2 x the grow radius) leaves it free.
    foreach (Collider c in Physics.OverlapSphere(spot, radius * 0.9f, ~LayerMask.GetMask("ghost")))
      if (c != null && (c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Piece>() != null)) return true;
    return false;
  }

  // Every extra plant pays like a click: its seed, stamina and (durability_each) tool wear.
  internal static void Plant(Player p, Piece piece, Vector3 clicked)
  {
    List<Vector3> spots = Spots(piece, clicked);
    float radius = piece.GetComponent<Plant>().m_growRadius;
    Inventory inv = p.GetInventory();
    ItemDrop.ItemData tool = AlbeVik.HoeTiers.RightItem(p);
    bool wearEach = BalanceExtra.Flag(Sec, "durability_each", true);
    int planted = 0, blocked = 0, unpaid = 0;
    // The clicked plant has already been placed and paid for by the game; this loop handles only
    // the other spots.
    s_planting = true;
    try
    {
      foreach (Vector3 s in spots)
      {
        if (Blocked(s, radius)) { blocked++; continue; }
        bool paid = p.NoCostCheat();
        if (!paid)
        {
          paid = true;
          foreach (Piece.Requirement r in piece.m_resources)
            if (r.m_resItem != null && inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) paid = false;
          float st = s_stamina != null ? (float)s_stamina.Invoke(p, null) : 0f;
          if (paid && !p.HaveStamina(st)) paid = false;
          if (paid)
          {
            foreach (Piece.Requirement r in piece.m_resources)
              if (r.m_resItem != null) inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
            p.UseStamina(st);
            // The wear per plant comes from GetPlaceDurability and is subtracted straight from the
            // tool.
            if (wearEach && tool != null && s_wear != null) tool.m_durability -= (float)s_wear.Invoke(p, new object[] { tool });
          }
        }
        if (!paid) { unpaid++; continue; }
        // The extra plants are direct copies of the selected piece's prefab at identity rotation,
        // keeping the prefab's name.
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, s, Quaternion.identity);
        go.name = piece.gameObject.name;
        planted++;
      }
    }
    finally { s_planting = false; }
    // The +1 counts the clicked plant that the game placed.
    AlbeVik.TerrainSmoothPlugin.Log.LogInfo("Cultivator block: " + (planted + 1) + " planted, " + blocked + " spot(s) blocked, " + unpaid + " not paid for.");
    if ((blocked > 0 || unpaid > 0) && BalanceExtra.Flag(Sec, "message", true))
      p.Message(MessageHud.MessageType.Center, "Block: " + (planted + 1) + " planted, " + (blocked + unpaid) + " skipped");
  }

  internal static GameObject Ghost(Player p) { return s_ghost != null ? s_ghost.GetValue(p) as GameObject : null; }

  // Copies of the ghost stand where the block's other plants go (client only).
  internal static void Preview(Player p, Piece piece)
  {
    GameObject ghost = Ghost(p);
    if (ghost == null || !BalanceExtra.Flag(Sec, "preview", true)) { Clear(); return; }
    List<Vector3> spots = Spots(piece, ghost.transform.position);
    // The pool shrinks from the end when fewer spots are needed and is refilled below, so copies
    // are reused from frame to frame.
    while (s_preview.Count > spots.Count) { UnityEngine.Object.Destroy(s_preview[s_preview.Count - 1]); s_preview.RemoveAt(s_preview.Count - 1); }
    for (int i = 0; i < spots.Count; i++)
    {
      if (i >= s_preview.Count || s_preview[i] == null)
      {
        bool was = ZNetView.m_forceDisableInit;
        // Copies are made with ZNetView init turned off; the finally block restores the old value
        // even if Instantiate throws.
        ZNetView.m_forceDisableInit = true;
        GameObject copy;
        try { copy = UnityEngine.Object.Instantiate(ghost); }
        finally { ZNetView.m_forceDisableInit = was; }
        copy.name = ghost.name + "_block";
        CultGhost.ResetColours(copy);
        if (i < s_preview.Count) s_preview[i] = copy; else s_preview.Add(copy);
      }
      s_preview[i].transform.position = spots[i];
      s_preview[i].transform.rotation = ghost.transform.rotation;
    }
  }

  internal static int PreviewCount { get { return s_preview.Count; } }

  internal static void Clear()
  {
    foreach (GameObject g in s_preview) if (g != null) UnityEngine.Object.Destroy(g);
    s_preview.Clear();
  }
}

[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class Player_TryPlacePiece_CultBlock
{
  private static void Prefix(Player __instance, Piece piece, out Vector3 __state)
  {
    GameObject g = CultBlock.Ghost(__instance);
    // The ghost's position is taken before placement runs and passed to the postfix as the clicked
    // spot; without a ghost, the player's position is used.
    __state = g != null ? g.transform.position : __instance.transform.position;
  }

  private static void Postfix(Player __instance, Piece piece, bool __result, Vector3 __state)
  {
    // The block is planted only when the game's own placement succeeded.
    if (!__result || !CultBlock.Active(__instance, piece)) return;
    try { CultBlock.Plant(__instance, piece, __state); }
    catch (Exception e) { Quiet.Once("CultBlock: TryPlacePiece", e); }
  }
}

// No block key or no black cultivator: the preview goes.
[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class Player_UpdatePlacement_CultBlock
{
  private static void Postfix(Player __instance)
  {
    // Returns early when there is nothing to clear.
    if (__instance != Player.m_localPlayer || CultBlock.PreviewCount == 0) return;
    if (!__instance.InPlaceMode() || !CultBlock.Active(__instance, __instance.GetSelectedPiece())) CultBlock.Clear();
  }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class Player_UpdatePlacementGhost_CultBlock
{
  private static void Postfix(Player __instance)
  {
    try
    {
      Piece piece = __instance.GetSelectedPiece();
      // Runs after the game has moved the ghost, so the preview copies follow it.
      if (CultBlock.Active(__instance, piece)) CultBlock.Preview(__instance, piece);
    }
    catch (Exception e) { Quiet.Once("CultBlock: UpdatePlacementGhost", e); }
  }
}
