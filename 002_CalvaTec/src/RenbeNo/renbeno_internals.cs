/*
 * Counts an item held in nearby AzuCraftyBoxes containers through reflection, and checks that
 * copying a red placement ghost does not leave the copy red. AzuSeeds resolves the mod's API once
 * in Ready. InChests then answers from a half-second cache or calls Count, which sums the item
 * over every container the API returns within the mod's range for the player. In CultGhost,
 * ResetColours clears a piece's invalid-placement highlight and LooksRed inspects renderer
 * colours. Test is a coroutine that places real ghosts, waits frames, and reports through the
 * supplied log and check callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenbeNo;

internal static class AzuSeeds
{
  /// <summary>
  /// Set on the first Ready call so the lookups run only once; a failed lookup is never retried,
  /// and Ready keeps returning false afterwards.
  /// </summary>
  private static bool s_tried;
  private static System.Reflection.MethodInfo s_near, s_count, s_prevent;
  private static System.Reflection.FieldInfo s_skip;
  private static object s_range;
  private static System.Reflection.PropertyInfo s_rangeValue;
  private static string s_lastName;
  private static int s_lastCount;
  /// <summary>
  /// Starts at -10 so the first InChests call can never fall inside the 0.5 second reuse window.
  /// </summary>
  private static float s_lastAt = -10f;

  private static bool Ready()
  {
    if (s_tried)
    {
      return s_near != null && s_count != null;
    }

    s_tried = true;

    try
    {
      System.Type t_api = HarmonyLib.AccessTools.TypeByName("AzuCraftyBoxes.API");
      System.Type t_plugin = HarmonyLib.AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
      System.Type t_misc = HarmonyLib.AccessTools.TypeByName("AzuCraftyBoxes.Util.Functions.MiscFunctions");

      if (t_api == null || t_plugin == null)
      {
        return false;
      }

      System.Reflection.MethodInfo t_near = HarmonyLib.AccessTools.Method(t_api, "GetNearbyContainers");
      s_count = HarmonyLib.AccessTools.Method(t_api, "CountItemInContainer");
      System.Reflection.FieldInfo t_range = HarmonyLib.AccessTools.Field(t_plugin, "mRange");
      // The static mRange holds an object whose Value property is read again on every Count, so a
      // changed range takes effect without redoing these lookups.
      s_range = t_range != null ? t_range.GetValue(null) : null;
      s_rangeValue = s_range != null ? s_range.GetType().GetProperty("Value") : null;
      s_skip = HarmonyLib.AccessTools.Field(t_plugin, "skip");
      s_prevent = t_misc != null ? HarmonyLib.AccessTools.Method(t_misc, "ShouldPrevent") : null;

      // The closed GetNearbyContainers<Player> is built only when the range can also be read,
      // since Count needs both; otherwise s_near stays null and Ready reports false.
      if (t_near != null && t_near.IsGenericMethodDefinition && s_rangeValue != null)
      {
        s_near = t_near.MakeGenericMethod(typeof(Player));
      }
    }
    catch (Exception e)
    {
      PrireTo.Quiet.Once("CultBlock: AzuCraftyBoxes API", e);
      s_near = null;
    }
    return s_near != null && s_count != null;
  }

  internal static int InChests(Player p, string itemName)
  {
    if (p == null || !Ready())
    {
      return 0;
    }

    // Repeated asks for the same item within half a second reuse the last total. For example, a
    // call at 12.3 s for a name counted at 12.0 s returns the cached number. Only one name is
    // cached, so alternating between two names recounts every time.
    if (itemName == s_lastName && Time.time - s_lastAt < 0.5f)
    {
      return s_lastCount;
    }

    s_lastName = itemName;
    s_lastAt = Time.time;
    s_lastCount = Count(p, itemName);
    return s_lastCount;
  }

  private static int Count(Player p, string itemName)
  {
    try
    {
      // Either mod flag being set makes the count zero, as if no chests were in reach.
      if (s_skip != null && (bool)s_skip.GetValue(null))
      {
        return 0;
      }

      if (s_prevent != null && (bool)s_prevent.Invoke(null, null))
      {
        return 0;
      }

      float range = (float)s_rangeValue.GetValue(s_range, null);

      // A null or non-enumerable result counts as zero containers.
      if (!(s_near.Invoke(null, new object[] { p, range }) is System.Collections.IEnumerable list))
      {
        return 0;
      }

      int count = 0;
      foreach (object container in list)
      {
        if (container != null)
        {
          count += (int)s_count.Invoke(null, new object[] { container, itemName });
        }
      }
      return count;
    }
    catch (Exception e)
    {
      // Any reflection, invoke or cast failure yields zero, and the error goes to
      // PrireTo.Quiet.Once under a fixed key.
      PrireTo.Quiet.Once("CultBlock: AzuCraftyBoxes count", e);
      return 0;
    }
  }
}

internal static class CultGhost
{
  // The piece we copied says "make myself red" and nobody ever tells it to stop,
  // so the copy stays red even though it tries the exact spot the red ghost was
  // already refusing. Clearing the flag turns the copy back to the game's own
  // green/red by its validity rather than by what the flag last said.
  internal static void ResetColours(GameObject g)
  {
    Piece p = g != null ? g.GetComponent<Piece>() : null;
    if (p != null)
    {
      p.SetInvalidPlacementHeightlight(true);
      p.SetInvalidPlacementHeightlight(false);
    }
  }

  internal static bool LooksRed(GameObject g, out string detail)
  {
    detail = "no renderer";
    if (g == null)
    {
      return false;
    }

    MaterialPropertyBlock block = new MaterialPropertyBlock();
    int colour = Shader.PropertyToID("_Color");
    int n = 0;
    int red = 0;
    foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
    {
      if (r == null)
      {
        continue;
      }

      n++;
      r.GetPropertyBlock(block);
      // Renderers with no property block read as clear, which fails the red test.
      Color c = block.isEmpty ? Color.clear : block.GetColor(colour);

      // Only near-pure red passes: (1, 0.05, 0) counts, (1, 0.2, 0.2) does not. One matching
      // renderer is enough for LooksRed to return true.
      if (c.r > 0.9f && c.g < 0.1f && c.b < 0.1f)
      {
        red++;
      }
    }

    detail = red + " of " + n + " renderers red";
    return red > 0;
  }

  // Physically places ghosts and looks at their own renderers. Checking a flag would
  // pass with the bug in place, and the one part of this that failed in testing was
  // the flag not being the same as what you see.
  internal static System.Collections.IEnumerator Test(System.Action<string> log, System.Func<string, bool, string, bool> check)
  {
    GameObject planting = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sapling_turnip") : null;
    if (planting == null)
    {
      check("ghostcolor: sapling_turnip prefab", false, "missing");
      yield break;
    }

    // The ghost is placed 50 units above the local player, or at height 500 when there is no
    // player.
    Vector3 where = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position + Vector3.up * 50f : new Vector3(0f, 500f, 0f);
    List<GameObject> made = new List<GameObject>();

    // While this flag is set, instantiating the prefab does not initialise its ZNetView. The
    // finally restores it even if Instantiate throws.
    ZNetView.m_forceDisableInit = true;
    GameObject source;

    try
    {
      source = UnityEngine.Object.Instantiate(planting, where, Quaternion.identity);
    }
    finally
    {
      ZNetView.m_forceDisableInit = false;
    }

    made.Add(source);

    try
    {
      source.GetComponent<Piece>().SetInvalidPlacementHeightlight(true);

      yield return null;
      yield return null;

      bool wasRed = LooksRed(source, out string howRed);
      log("ghostcolor: source ghost made red: " + howRed);

      ZNetView.m_forceDisableInit = true;
      GameObject withReset;
      GameObject without;

      try
      {
        // Both copies come from the already-red source, and only the second one then goes through
        // ResetColours.
        withReset = UnityEngine.Object.Instantiate(source);
        without = UnityEngine.Object.Instantiate(source);
      }
      finally
      {
        ZNetView.m_forceDisableInit = false;
      }

      made.Add(withReset);
      made.Add(without);

      withReset.GetComponent<Piece>().SetInvalidPlacementHeightlight(false);
      ResetColours(without);

      yield return null;
      yield return null;

      bool goodCopy = LooksRed(withReset, out string g1);
      bool badCopy = LooksRed(without, out string g2);
      check("ghostcolor: the source ghost really is red (test setup)", wasRed, howRed);
      check("ghostcolor: fail-first - a copy of a red ghost stays red with the old code", goodCopy, g1);
      check("ghostcolor: after ResetColours the copy is NOT red", !badCopy, g2);
    }
    finally
    {
      // Destroys the source and any copies made, whether the checks completed or an exception
      // ended the coroutine.
      foreach (GameObject g in made)
      {
        if (g != null)
        {
          UnityEngine.Object.Destroy(g);
        }
      }
    }
  }
}
