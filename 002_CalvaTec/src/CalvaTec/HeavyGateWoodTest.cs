/*
 * Runs in-game checks on the wood-variant clone of the FineWood heavy gate and reports each result
 * through the caller's log, check and skip callbacks. Run is a coroutine that stops early without
 * a loaded world or when the feature is off. Otherwise it re-applies HeavyGateWood, then checks
 * registration, menu placement, cost, health and that the original is untouched. The pixel checks
 * WoodLook and MetalKept run only when a graphics device exists, and they destroy the readable
 * textures they obtain from HeavyGateWood.Readable. FenceSpec is a small mutable record of
 * per-fence build parameters and results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
  // HeavyGateWood.cs checks: the clone is registered under its own variant name
  // next to the FineWood gate, shows up in the Structure category of Doors and
  // Windows (on a real build table, not just in code), its cost is the FineWood
  // gate's recipe with the timbers as Wood, its health follows zalnenex_balance
  // ([health]) with Wood wear, the FineWood gate itself is untouched, and its
  // wood looks like a regular-wood-look gate.
  internal static class HeavyGateWoodTest
  {
    // largest channel difference between two colours
    private static float Diff(Color a, Color b)
    {
      // Takes the largest absolute difference over r, g and b and ignores alpha: (0.50, 0.20,
      // 0.10) against (0.45, 0.30, 0.10) gives 0.10.
      return Mathf.Max(Mathf.Abs(a.r - b.r), Mathf.Max(Mathf.Abs(a.g - b.g), Mathf.Abs(a.b - b.b)));
    }

    // Check: is the object's plank area the regular wood look? Compared
    // with the vanilla Darkwood Gate texture, sampled at the same relative
    // positions. Worn textures are not compared by pixels; they must carry
    // the variant name. Returns false with a reason for the skip/fail list.
    internal static bool WoodLook(GameObject go, GameObject van, out string why)
    {
      why = "";
      // Collects each distinct textured material once, including those on inactive renderers,
      // because GetComponentsInChildren is called with true.
      List<Material> mine = new List<Material>();
      foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        foreach (Material m in r.sharedMaterials)
          if (m != null && m.mainTexture != null && !mine.Contains(m)) mine.Add(m);
      if (mine.Count == 0) { why = "no textured materials"; return false; }
      List<Material> vs = new List<Material>();
      foreach (Renderer r in van.GetComponentsInChildren<Renderer>(true))
        foreach (Material m in r.sharedMaterials)
          if (m != null && m.mainTexture != null && !vs.Contains(m)) vs.Add(m);
      // The reference is the material VanillaFor returns for that texture name from the vanilla
      // gate's materials. If it has no texture, the check fails and nothing is compared.
      Material vm = HeavyGateWood.VanillaFor("bfp_DarkWoodGate_d", vs);
      Texture vt = vm != null ? vm.mainTexture : null;
      if (vt == null)
      {
        why = "vanilla Darkwood Gate texture not found";
        return false;
      }
      Texture2D refTex = HeavyGateWood.Readable(vt, true);
      bool ok = true;
      StringBuilder sb = new StringBuilder();
      foreach (Material m in mine)
        if (m.mainTexture.name.ToLowerInvariant().Contains("worn"))
        {
          // worn textures only have to carry the variant name
          sb.Append(m.name + ": worn (named " + m.mainTexture.name + "); ");
          // The &= keeps a single failing material from being masked by later passing ones.
          ok &= m.mainTexture.name.EndsWith("_wood_dh");
        }
        else
        {
        Texture2D a = HeavyGateWood.Readable(m.mainTexture, true);
        // Only columns from the split onward are treated as planks. With no PlankSplit set, a
        // 1024-wide texture splits at 614, so sampling starts at column 616 and takes every fourth
        // pixel in both directions.
        int split = HeavyGateWood.PlankSplit >= 0 ? HeavyGateWood.PlankSplit : a.width * 3 / 5;
        Color sum = Color.clear, sumRef = Color.clear;
        int n = 0;
        for (int y = 0; y < a.height; y += 4)
          for (int x = split + 2; x < a.width; x += 4)
          {
            // bilinear on the reference: the textures may differ in size,
            // so the reference is sampled at the same relative position
            sum += a.GetPixel(x, y);
            // Pixel centres map to relative coordinates, so x = 616 on a 1024-wide texture reads
            // the reference at 616.5 / 1024 ≈ 0.602, whatever the reference's size.
            sumRef += refTex.GetPixelBilinear((x + 0.5f) / a.width, (y + 0.5f) / a.height);
            n++;
          }
        // Mean colours are compared, not pixels one by one. If no samples were taken (texture
        // narrower than split + 2), the difference is set to 1, which always fails.
        float meanDiff = n > 0 ? Diff(sum / n, sumRef / n) : 1f;
        bool named = m.name.EndsWith("_wood_dh") &&
          m.mainTexture.name.EndsWith("_wood_dh");
        sb.Append(m.name + " (" + m.mainTexture.name + "): planks mean differs from vanilla by " +
          meanDiff.ToString("0.000", CultureInfo.InvariantCulture) + "; ");
        // To pass, a material needs the variant suffix on both the material and its texture, and a
        // mean difference under 0.02.
        ok &= named && meanDiff < 0.02f;
        UnityEngine.Object.Destroy(a);
        }
      UnityEngine.Object.Destroy(refTex);
      // The reason lists every material, so it is filled in on success as well as on failure.
      why = sb.ToString();
      return ok;
    }

    // The metal parts read unchanged from FineWood's metal masks: each
    // original material compared with the clone's own material.
    private static bool MetalKept(out string why)
    {
      why = "";
      // Each entry pairs a FineWood material (key) with the clone's own material (value).
      foreach (KeyValuePair<Material, Material> kv in HeavyGateWood.Materials)
      {
        Material spec = kv.Key, own = kv.Value;
        // A pair with no metal mask is noted in the reason and skipped, not failed.
        if (spec == null || own == null || !spec.HasProperty("_MetallicTex") || spec.GetTexture("_MetallicTex") == null)
        {
          why += (spec != null ? spec.name : "?") + ": no metal mask; ";
          continue;
        }
        Texture2D main = HeavyGateWood.Readable(spec.mainTexture, true);
        // The clone's texture is read at the original texture's pixel coordinates, while the mask
        // is sampled by relative position.
        Texture2D derived = HeavyGateWood.Readable(own.mainTexture, true);
        Texture2D mask = HeavyGateWood.Readable(spec.GetTexture("_MetallicTex"), false);
        float worst = 0;
        int n = 0;
        for (int y = 0; y < main.height; y += 2)
          for (int x = 0; x < main.width; x += 2)
          {
            // Only pixels whose mask red channel is above 0.6 count as metal. Every second pixel
            // is sampled in each direction.
            if (mask.GetPixelBilinear((x + 0.5f) / main.width, (y + 0.5f) / main.height).r <= 0.6f) continue;
            worst = Mathf.Max(worst, Diff(main.GetPixel(x, y), derived.GetPixel(x, y)));
            n++;
          }
        why += spec.name + ": " + n + " metal pixels, worst difference " +
          worst.ToString("0.000", CultureInfo.InvariantCulture) + "; ";
        UnityEngine.Object.Destroy(main);
        UnityEngine.Object.Destroy(derived);
        UnityEngine.Object.Destroy(mask);
        // The first pair with no metal pixels or a worst difference above 0.02 ends the check as
        // false. Its readable textures are already destroyed at that point.
        if (n == 0 || worst > 0.02f) return false;
      }
      // Passes only if the map is non-empty. If every pair was skipped for lacking a mask, this
      // still returns true.
      return HeavyGateWood.Materials.Count > 0;
    }

    /// <summary>
    /// The early exits below depend on check returning a bool for the named result.
    /// </summary>
    internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
    {
      ZNetScene scene = ZNetScene.instance;
      if (scene == null || ObjectDB.instance == null)
      {
        // With no loaded world this is recorded as a failure, not a skip.
        check("heavygatewood", false, "needs a loaded world");
        yield break;
      }
      if (!HeavyGateWood.Enabled)
      {
        skip("heavygatewood", "[pieces] heavy_gate_wood is false in this balance file");
        yield break;
      }
      // fold in what apply/file changes did before this run (balance file
      // edited: new costs and health, same clone)
      HeavyGateWood.Again();
      GameObject fine = scene.GetPrefab("BFP_HeavyGate");
      GameObject wood = scene.GetPrefab("BFP_HeavyGate_wood_dh");
      GameObject vince = scene.GetPrefab("darkwood_gate");
      if (!check("heavygatewood: FineWood's BFP_HeavyGate is loaded", fine != null,
            fine != null ? "found" : "FineWood Build Pieces missing?")) yield break;
      // The prefab must be the very object held in HeavyGateWood.Clone, not just one with the same
      // name.
      if (!check("heavygatewood: BFP_HeavyGate_wood_dh registered in ZNetScene", wood != null && wood == HeavyGateWood.Clone,
            wood != null ? "found" : "missing")) yield break;
      Piece fp = fine.GetComponent<Piece>();
      Piece wp = wood.GetComponent<Piece>();
      WearNTear fw = fine.GetComponent<WearNTear>();
      WearNTear wwt = wood.GetComponent<WearNTear>();
      PieceTable table = HeavyGateWood.TableOf(fine);
      // Bypass is switched on and the hammer resynced to sample menu membership, then switched off
      // and resynced again. This order leaves the menu in its normal state for the checks that
      // follow. A missing table also counts as "off".
      HeavyGateWood.Bypass = true;
      HeavyGateWood.SyncHammer();
      bool offWhenBypassed = table == null || !table.m_pieces.Contains(wood);
      HeavyGateWood.Bypass = false;
      HeavyGateWood.SyncHammer();
      // the Grand FineWood Gate clone takes the slot right after the FineWood
      // gate when both are in the same menu
      GameObject anchor = GrandGates.FineCloneOn(table, fine) ?? fine;
      // The clone must sit right after the anchor: with the FineWood gate at 40 and the Grand
      // clone at 41, the wood gate must be at 42.
      check("heavygatewood: on the build menu right after the FineWood gate (or the Grand FineWood Gate right after it), same category, in Doors and Windows (off the menu with Bypass: fail-first)",
        table != null && table.m_pieces.IndexOf(wood) == table.m_pieces.IndexOf(anchor) + 1 && PrireTo.ArchTab.CategoryOk(wp, fp) && (wp.m_usage & Piece.PieceUsage.Structure) != 0 && offWhenBypassed,
        table == null ? "the FineWood gate is on no build table" : "original at " + table.m_pieces.IndexOf(fine) + ", wood at " + table.m_pieces.IndexOf(wood) + ", category " + wp.m_category + " / " + fp.m_category + ", tags " + wp.m_usage + ", off when bypassed " + offWhenBypassed);
      string woodText = HeavyGateWood.CostText(wp.m_resources);
      Piece.Requirement[] want = HeavyGateWood.WoodCost(fp.m_resources);
      bool timbersWoodOnly = true;
      foreach (Piece.Requirement r in wp.m_resources)
        if (r != null && r.m_resItem != null && HeavyGateWood.IsFineTimber(r.m_resItem.gameObject.name)) timbersWoodOnly = false;
      PrireTo.Balance bal = PrireTo.Balance.Current;
      // When the balance file has its own cost line for the clone, only the timber rule is
      // checked, not the exact recipe text.
      bool costLine = bal != null && bal.Costs != null && bal.Costs.ContainsKey("BFP_HeavyGate_wood_dh");
      check("heavygatewood: cost = the FineWood recipe with FineWood / RoundLog as Wood (expected Wood 16, Bronze 6, BronzeNails 10 with FineWood's default recipe)",
        timbersWoodOnly && (costLine || woodText == HeavyGateWood.CostText(want)),
        "wood gate: " + woodText + "; FineWood gate: " + HeavyGateWood.CostText(fp.m_resources) + (costLine ? " ([cost] line owns it)" : ""));
      // Without a health entry, 1000 is expected. The check allows a 0.5 tolerance and requires
      // Wood as the material type.
      float hp = bal != null && bal.Health != null && bal.Health.ContainsKey("BFP_HeavyGate_wood_dh") ? bal.Health["BFP_HeavyGate_wood_dh"] : 1000f;
      check("heavygatewood: health " + hp.ToString("0", CultureInfo.InvariantCulture) + ", Wood support",
        wwt != null && Mathf.Abs(wwt.m_health - hp) < 0.5f && wwt.m_materialType == WearNTear.MaterialType.Wood,
        wwt == null ? "no WearNTear" : "health " + wwt.m_health + ", material " + wwt.m_materialType);
      float fineHp = bal != null && bal.Health != null && bal.Health.ContainsKey("BFP_HeavyGate") ? bal.Health["BFP_HeavyGate"] : 1000f;
      // Any material on the original carrying the variant suffix shows the clone's materials
      // leaked onto FineWood's gate.
      bool fineOwn = true;
      foreach (Renderer r in fine.GetComponentsInChildren<Renderer>(true))
        foreach (Material m in r.sharedMaterials)
          if (m != null && m.name.EndsWith("_wood_dh")) fineOwn = false;
      check("heavygatewood: the FineWood original untouched (its name, health, materials, still on the menu)",
        fineOwn && fp.m_name != "Heavy Wood Gate" && fw != null && Mathf.Abs(fw.m_health - fineHp) < 0.5f && table != null && table.m_pieces.Contains(fine),
        "name " + fp.m_name + ", health " + (fw != null ? fw.m_health.ToString("0", CultureInfo.InvariantCulture) : "?") + " (expected " + fineHp.ToString("0", CultureInfo.InvariantCulture) + "), own materials " + fineOwn);
      // Everything after this needs readable textures, so runs without graphics stop here with a
      // skip.
      if (!HeavyGateWood.HasGraphics) { skip("heavygatewood: looks", "no graphics device"); yield break; }
      if (vince == null) { check("heavygatewood: vanilla darkwood_gate found", false, "missing"); yield break; }
      log.Invoke("heavygatewood: " + HeavyGateWood.LooksInfo);
      string why1;
      check("heavygatewood: wood parts use the regular-wood material (planks = vanilla regular wood)",
        WoodLook(wood, vince, out why1), why1);
      string why2;
      // Running the same look check on the original must fail; this shows the check can tell the
      // two gates apart.
      check("heavygatewood: fail-first - the same look check on the FineWood ORIGINAL fails",
        !WoodLook(fine, vince, out why2), why2);
      string why3;
      check("heavygatewood: metal parts (FineWood's metal mask) unchanged", MetalKept(out why3), why3);
      Sprite icon = wp.m_icon;
      // The icons are compared by reference, so a shared sprite fails.
      check("heavygatewood: its own icon (recoloured), the original keeps FineWood's",
        icon != null && fp.m_icon != null && icon != fp.m_icon, (icon != null ? icon.name : "none") + " / " + (fp.m_icon != null ? fp.m_icon.name : "none"));
    }
  }

  /// <summary>
  /// The readonly fields are fixed by the constructor. The rest start at their defaults (Scale 1,
  /// Info "not built", others zero, null or false) and are open to change.
  /// </summary>
  internal sealed class FenceSpec
  {
    internal readonly string Name;
    internal readonly string DisplayName;
    internal readonly string Template;
    internal readonly string After;
    internal readonly float Width;
    internal readonly bool Gate;
    internal GameObject Clone;
    internal ZNetScene Scene;
    internal bool BuildFailed, Fallback, Missing;
    internal float Scale = 1f, TemplateWidth;
    internal readonly List<Mesh> Meshes = new List<Mesh>();
    internal float SourceHealth, Health;
    internal string LastCost;
    internal string Info = "not built";
    internal FenceSpec(string name, string display, string template, string after, float width, bool gate)
    {
      Name = name;
      DisplayName = display;
      Template = template;
      After = after;
      Width = width;
      Gate = gate;
    }
  }
}
