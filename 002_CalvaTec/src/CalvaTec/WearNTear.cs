using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
  /// <summary>
  /// Structural support per material from the balance file's [support_loss] lines
  /// {material, vertical, horizontal}. A value only ever lowers the loss the game
  /// computes in WearNTear.GetMaterialProperties; 0 or a missing line leaves the
  /// game's own value. The FineWood line applies to the Wood pieces listed as
  /// fine-wood pieces in the balance.
  /// </summary>
  internal static class SupportLoss
  {
    /// <summary>
    /// Vanilla losses indexed by the MaterialType value; Vanilla() only reads these after checking
    /// the index is in range.
    /// </summary>
    private static readonly float[] VanillaVertical = {
      0.125f,
      0.125f,
      0.07692308f,
      0.1f,
      0.125f,
      0.1f,
      0.06666667f,
      0.125f,
      0.07692308f
    };

    private static readonly float[] VanillaHorizontal = {
      0.2f,
      1f,
      0.07692308f,
      0.16666667f,
      0.5f,
      0.33333334f,
      0.25f,
      0.33333334f,
      0.2f
    };

    // Balance key for the fine-wood pieces; they are Wood in the game, so the key
    // is accepted outside the MaterialType enum.
    internal const string FineWood = "FineWood";

    private static PrireTo.Balance s_for;
    private static float s_fineV;
    private static float s_fineH;

    private static float[] s_v = new float[0];
    private static float[] s_h = new float[0];
    // Prefab hashes of the fine-wood pieces.
    private static HashSet<int> s_fine = new HashSet<int>();

    /// <summary>Vanilla values per material name; no index operation and no throw.</summary>
    internal static bool Vanilla(string material, out string name, out float vertical, out float horizontal)
    {
      name = null;
      vertical = 0f;
      horizontal = 0f;
      string m = (material ?? "").Trim();
      // Leading digits or minus are refused because Enum.Parse would accept a numeric string as
      // any integer value.
      if (m.Length == 0 || char.IsDigit(m[0]) || m[0] == '-')
        return false;
      int value;
      if (m.Equals(FineWood, StringComparison.OrdinalIgnoreCase))
      {
        name = FineWood;
        value = (int)WearNTear.MaterialType.Wood;
      }
      else
      {
        WearNTear.MaterialType t;
        try { t = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), m, true); }
        catch (Exception) { return false; }
        // Parse also accepts comma lists of names, so the result is checked against the defined
        // values.
        if (!Enum.IsDefined(typeof(WearNTear.MaterialType), t)) return false;
        name = t.ToString();
        value = (int)t;
      }
      if (value < 0 || value >= VanillaVertical.Length) return false;
      vertical = VanillaVertical[value];
      horizontal = VanillaHorizontal[value];
      return true;
    }

    /// <summary>Rebuild the two caps per material index, the FineWood caps and the
    /// fine-wood piece set from the active balance. 0 = the game's own value.</summary>
    internal static void Refresh(PrireTo.Balance b)
    {
      // Arrays are sized from the enum itself, so materials not in the vanilla tables still get a
      // slot with 0.
      int n = Enum.GetValues(typeof(WearNTear.MaterialType)).Length;
      float[] v = new float[n];
      float[] hz = new float[n];
      float fineV = 0f;
      float fineH = 0f;
      HashSet<int> fine = new HashSet<int>();
      if (b != null)
      {
        foreach (KeyValuePair<string, float[]> kv in b.SupportLoss)
        {
          // Exact-case match here, unlike Vanilla(); value[0] is vertical and value[1] horizontal.
          if (kv.Key == FineWood)
          {
            fineV = kv.Value[0];
            fineH = kv.Value[1];
          }
          else
          {
            WearNTear.MaterialType t;
            try { t = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), kv.Key, true); }
            catch (Exception) { continue; }
            int x = (int)t;
            if (x >= 0 && x < n)
            {
              v[x] = kv.Value[0];
              hz[x] = kv.Value[1];
            }
          }
        }
        // Fine-wood pieces are only collected when there is at least one support line.
        if (b.SupportLoss.Count > 0)
        {
          foreach (string prefab in b.SupportFineWood)
            fine.Add(prefab.GetStableHashCode());
        }
      }
      // Fresh collections are built and then swapped in whole, so Apply never reads a half-filled
      // set.
      s_v = v;
      s_h = hz;
      s_fineV = fineV;
      s_fineH = fineH;
      s_fine = fine;
      s_for = b;
      if (QualityOfLifePlugin.Log != null)
      {
        if (b == null || b.SupportLoss.Count == 0)
          QualityOfLifePlugin.Log.LogInfo("Structural support: the game's own values (no [support_loss] lines in the " + (b == null ? "" : b.Source + " ") + "balance).");
        else
          QualityOfLifePlugin.Log.LogInfo("Structural support from " + b.Source + " balance: " + b.SupportLoss.Count + " material lines, " + fine.Count + " fine-wood pieces" + (fineV > 0f ? "" : " (no FineWood line: they use the Wood line)") + ".");
      }
    }

    internal static void Apply(WearNTear wnt, ZNetView nview, ref float horizontalLoss, ref float verticalLoss)
    {
      PrireTo.Balance balance = PrireTo.Balance.Current;
      // Rebuilds lazily whenever the active balance object changes, compared by reference.
      if (!ReferenceEquals(balance, s_for)) Refresh(balance);
      int i = (int)wnt.m_materialType;
      if (i < 0 || i >= s_v.Length) return;
      float vertical = s_v[i];
      float horizontal = s_h[i];
      // Fine-wood caps need a FineWood line, at least one listed piece and a network view to read
      // the prefab from; otherwise the Wood line applies.
      if (wnt.m_materialType == WearNTear.MaterialType.Wood && s_fineV > 0f && s_fine.Count > 0 && (object)nview != null)
      {
        ZDO zdo = nview.GetZDO();
        if (zdo != null && s_fine.Contains(zdo.GetPrefab()))
        {
          vertical = s_fineV;
          horizontal = s_fineH;
        }
      }
      // Only a positive value lower than the game's takes effect, so a balance can reduce loss but
      // never raise it; e.g. game 0.125 with 0.1 gives 0.1, with 0.2 stays 0.125.
      if (vertical > 0f && vertical < verticalLoss)
        verticalLoss = vertical;
      if (horizontal > 0f && horizontal < horizontalLoss)
        horizontalLoss = horizontal;
    }
  }

  [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
  internal static class WearNTear_GetMaterialProperties_Support
  {
    private static void Postfix(WearNTear __instance, ZNetView ___m_nview, ref float horizontalLoss, ref float verticalLoss)
    {
      try
      {
        SupportLoss.Apply(__instance, ___m_nview, ref horizontalLoss, ref verticalLoss);
      }
      catch (Exception e)
      {
        // Errors are reported once and leave the game's own values in place.
        PrireTo.Quiet.Once("SupportLoss: WearNTear.GetMaterialProperties", e);
      }
    }
  }
}
