/*
 * Runs an in-game coroutine test of the cultivator block: it equips a fresh black metal
 * cultivator, checks the spots from CultBlock.Spots against the balance width and length, checks
 * the preview copies before and after the game's own placement update, and then plants twice to
 * check seeds, wear and doubled spots. Results go through the check callback, and a missing
 * prerequisite goes through skip and ends the run. The finally block puts back the ghost, the
 * equipped item, the seeds it gave and the stamina, and removes the new plants. Only after that
 * does the colour test from CultGhost run, inside this same coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RenbeNo;

// Self-test "cultivator4x4": with the black metal cultivator in hand, a sapling's block stands around
// the clicked spot (the 3rd of 4 each way), the preview puts a ghost copy on each other spot and goes
// with the block key, a planting pays seed, stamina and wear for each plant, and taken spots stay free.
internal static class CultivatorBlockTest
{
  /// <summary>
  /// check takes a test name, a pass flag and a detail text, and its result is ignored; skip takes
  /// a test name and a reason; log is only handed on to the colour test.
  /// </summary>
  internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
  {
    Player p = Player.m_localPlayer;
    GameObject black = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(BlackCultivator.PrefabName) : null;
    GameObject sapling = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sapling_turnip") : null;
    Piece piece = sapling != null ? sapling.GetComponent<Piece>() : null;
    // The sapling needs both a Piece and a Plant, because the spacing check below reads the
    // Plant's grow radius.
    if (p == null || black == null || piece == null || sapling.GetComponent<Plant>() == null)
    {
      skip("cultivator4x4", "needs a local player, the black metal cultivator and the sapling_turnip piece");
      yield break;
    }
    Inventory inv = p.GetInventory();
    // The item held before the test is re-equipped at the end, but only if it is still in the
    // inventory then.
    ItemDrop.ItemData before = AlbeVik.HoeTiers.RightItem(p);
    ItemDrop.ItemData tool = black.GetComponent<ItemDrop>().m_itemData.Clone();
    // Full durability gives the wear check a known starting value.
    tool.m_durability = tool.m_shared.m_maxDurability;
    var seeds = new List<KeyValuePair<string, int>>();
    var made = new List<GameObject>();
    // The player's private placement ghost is swapped for the test's own copy during the preview
    // and is put back both after it and in finally.
    var ghost = Traverse.Create(p).Field("m_placementGhost");
    GameObject oldGhost = ghost.GetValue<GameObject>(), myGhost = null;
    // The stamina before the test, restored at the end by using or adding the difference.
    float stamina = p.GetStamina();
    try
    {
      inv.AddItem(tool);
      p.EquipItem(tool);
      check("cultivator4x4: the black cultivator is in hand", BlackCultivator.IsBlack(AlbeVik.HoeTiers.RightItem(p)), "right item " + (AlbeVik.HoeTiers.RightItem(p) != null ? AlbeVik.HoeTiers.RightItem(p).m_shared.m_name : "none"));
      check("cultivator4x4: the block follows the block key", CultBlock.Active(p, piece) == CalvaTec.PackKeys.BlockHeld(), "key held " + CalvaTec.PackKeys.BlockHeld());

      // Width and length are read only for the expected values, clamped to 1..6 with 4 as the
      // default; the spots themselves come from CultBlock.
      int w = Mathf.Clamp((int)PrireTo.BalanceExtra.Num("cultivator_block", "width", 4f), 1, 6);
      int l = Mathf.Clamp((int)PrireTo.BalanceExtra.Num("cultivator_block", "length", 4f), 1, 6);
      Vector3 clicked = p.transform.position + p.transform.forward * 12f;
      List<Vector3> spots = CultBlock.Spots(piece, clicked);
      // The extents start at 0 so that the clicked spot, which is not in the list, still counts as
      // a corner; gap ends as the distance from the click to its nearest spot, which is taken as
      // the grid step.
      float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f, gap = float.MaxValue;
      foreach (Vector3 s in spots)
      {
        minX = Mathf.Min(minX, s.x - clicked.x); maxX = Mathf.Max(maxX, s.x - clicked.x);
        minZ = Mathf.Min(minZ, s.z - clicked.z); maxZ = Mathf.Max(maxZ, s.z - clicked.z);
        gap = Mathf.Min(gap, new Vector2(s.x - clicked.x, s.z - clicked.z).magnitude);
      }
      float step = gap;
      // Example: a 4x4 block gives 16 spots less the clicked one, so 15.
      check("cultivator4x4: " + w + "x" + l + " block leaves out only the clicked spot", spots.Count == w * l - 1, spots.Count + " spots");
      // For w = 4, w/2 = 2 and w-1-w/2 = 1, so the offsets must run from -2 steps to +1 step; with
      // a step of 2 that is minX = -4 and maxX = 2.
      check("cultivator4x4: the clicked plant is the 3rd of 4 each way",
        Mathf.Abs(minX + (w / 2) * step) < 0.01f && Mathf.Abs(maxX - (w - 1 - w / 2) * step) < 0.01f &&
        Mathf.Abs(minZ + (l / 2) * step) < 0.01f && Mathf.Abs(maxZ - (l - 1 - l / 2) * step) < 0.01f,
        "x " + minX + ".." + maxX + ", z " + minZ + ".." + maxZ + ", step " + step);
      // A grow radius r needs a step of at least 2r, with 0.01 of slack for float error.
      check("cultivator4x4: plants stand a grow diameter apart", step >= sapling.GetComponent<Plant>().m_growRadius * 2f - 0.01f, "step " + step);

      // The preview: a copy of the ghost on each other spot; the game's placement update drops it without the key.
      bool was = ZNetView.m_forceDisableInit;
      // The flag is set around Instantiate so the copy's ZNetView does not register it on the
      // network; the old value comes back even if Instantiate throws.
      ZNetView.m_forceDisableInit = true;
      try { myGhost = UnityEngine.Object.Instantiate(sapling, clicked, Quaternion.identity); }
      finally { ZNetView.m_forceDisableInit = was; }
      ghost.SetValue(myGhost);
      CultBlock.Preview(p, piece);
      check("cultivator4x4: the preview stands a copy on each other spot", CultBlock.PreviewCount == spots.Count, CultBlock.PreviewCount + " copies");
      // The placement update runs only when the key is not held; UpdatePlacement is private, so it
      // is reached through Traverse with takeInput false and dt 0.
      if (!CalvaTec.PackKeys.BlockHeld())
      {
        Traverse.Create(p).Method("UpdatePlacement", new[] { typeof(bool), typeof(float) }).GetValue(false, 0f);
        check("cultivator4x4: the preview goes without the block key", CultBlock.PreviewCount == 0, CultBlock.PreviewCount + " copies left");
      }
      // The copies are cleared before the old ghost comes back, and one frame passes before
      // planting.
      CultBlock.Clear();
      ghost.SetValue(oldGhost);
      yield return null;

      // Planting: seeds for every spot, full stamina; each plant pays its own seed.
      foreach (Piece.Requirement r in piece.m_resources)
      {
        // Each requirement with an item gets amount × spots added, enough for every spot (amount 1
        // and 15 spots give 15 seeds); the count held before is kept by item name for the pay
        // check and for cleanup.
        if (r.m_resItem == null) continue;
        ItemDrop.ItemData it = r.m_resItem.m_itemData.Clone();
        it.m_stack = r.m_amount * spots.Count;
        seeds.Add(new KeyValuePair<string, int>(it.m_shared.m_name, inv.CountItems(it.m_shared.m_name)));
        inv.AddItem(it);
      }
      p.AddStamina(p.GetMaxStamina());
      // Plants that exist before this click; any other Plant found afterwards, except the test's
      // ghost, counts as made by the test.
      var old = new HashSet<Plant>(UnityEngine.Object.FindObjectsOfType<Plant>());
      float dur = tool.m_durability;
      CultBlock.Plant(p, piece, clicked);
      foreach (Plant pl in UnityEngine.Object.FindObjectsOfType<Plant>())
        if (!old.Contains(pl) && pl.gameObject != myGhost) made.Add(pl.gameObject);
      // GetBuildStamina is private. The check passes if every spot was planted, or if at least one
      // was and too little stamina is left for another.
      float build = Traverse.Create(p).Method("GetBuildStamina").GetValue<float>();
      check("cultivator4x4: one planting fills every other spot while stamina lasts", made.Count == spots.Count || (made.Count > 0 && !p.HaveStamina(build)),
        made.Count + " of " + spots.Count + " planted, stamina " + p.GetStamina());
      bool paid = seeds.Count > 0;
      foreach (KeyValuePair<string, int> s in seeds)
        paid &= inv.CountItems(s.Key) == s.Value + (spots.Count - made.Count) * piece.m_resources[0].m_amount;
      check("cultivator4x4: each plant pays its seed", paid, seeds.Count > 0 ? seeds[0].Key + " " + inv.CountItems(seeds[0].Key) + " left, " + seeds[0].Value + " before" : "no seed");
      // Wear is checked only when the durability_each flag is on (on by default) and the tool
      // drains durability at all.
      if (PrireTo.BalanceExtra.Flag("cultivator_block", "durability_each", true) && tool.m_shared.m_useDurabilityDrain > 0f)
        check("cultivator4x4: each plant wears the tool", tool.m_durability < dur, "durability " + dur + " -> " + tool.m_durability);

      // A second click with stamina back fills only the spots still free.
      int count = made.Count;
      p.AddStamina(p.GetMaxStamina());
      CultBlock.Plant(p, piece, clicked);
      foreach (Plant pl in UnityEngine.Object.FindObjectsOfType<Plant>())
        if (!old.Contains(pl) && pl.gameObject != myGhost && !made.Contains(pl.gameObject)) made.Add(pl.gameObject);
      // Any two made plants within 0.1 m of each other count as a plant on a taken spot.
      int twice = 0;
      for (int i = 0; i < made.Count; i++)
        for (int j = i + 1; j < made.Count; j++)
          if (Vector3.Distance(made[i].transform.position, made[j].transform.position) < 0.1f) twice++;
      check("cultivator4x4: taken spots are left alone", twice == 0 && (made.Count == spots.Count || !p.HaveStamina(build)),
        count + " then " + (made.Count - count) + " planted, " + twice + " on a taken spot");
    }
    finally
    {
      // The cleanup runs whether the checks pass, fail or throw.
      CultBlock.Clear();
      ghost.SetValue(oldGhost);
      foreach (GameObject g in made)
        if (g != null)
        {
          ZNetView nv = g.GetComponent<ZNetView>();
          // Networked plants go through ZNetScene so their ZDO is destroyed with them; the rest
          // are destroyed directly.
          if (nv != null && nv.GetZDO() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(g);
          else UnityEngine.Object.Destroy(g);
        }
      if (myGhost != null) UnityEngine.Object.Destroy(myGhost);
      // Only the seeds the test gave are taken back.
      foreach (KeyValuePair<string, int> s in seeds)
        if (inv.CountItems(s.Key) > s.Value) inv.RemoveItem(s.Key, inv.CountItems(s.Key) - s.Value);
      p.UnequipItem(tool);
      inv.RemoveItem(tool);
      if (before != null && inv.ContainsItem(before)) p.EquipItem(before);
      float now = p.GetStamina();
      // Using or adding the difference brings stamina back to its value before the test.
      if (now > stamina) p.UseStamina(now - stamina); else p.AddStamina(stamina - now);
    }
    // The preview copies' colours, through the ghosts' own renderers.
    if (sapling.GetComponentsInChildren<Renderer>(true).Length == 0)
    {
      skip("ghostcolor", "the sapling_turnip piece has no renderer to colour");
      yield break;
    }
    // The colour coroutine is stepped through by hand, so each of its yields passes out through
    // this coroutine.
    IEnumerator colours = CultGhost.Test(log, check);
    while (colours.MoveNext()) yield return colours.Current;
  }
}
