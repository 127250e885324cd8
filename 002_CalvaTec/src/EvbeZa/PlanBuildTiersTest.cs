/*
 * Runs an in-game coroutine test that checks how plan pieces track their hammer originals, using
 * the callbacks `log`, `check` and `skip` to report. First it compares the cost overrides
 * registered for plan items with the configured values, with and without the cost bypass. Then,
 * with woodwall as a probe, it checks that tags and categories are mirrored onto plans and that
 * plans fill the same build-menu tabs. Next it finds a hammer piece that stays hidden until
 * unlocked and checks that its plan is hidden with it. The run changes shared state: bypass flags,
 * woodwall's usage tags, the player's known-recipe set and the tables' available lists. `Restore`
 * in the `finally` block undoes these changes whether the run finishes, stops early or throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvbeZa
{
  // ============================================================
  // AutoTest bind: [planbuild]
  //
  // Checks that PlanBuild's plans follow the hammer's classification.
  // Each "{Prefab}_planned" plan of a hammer piece must have its original's
  // category and usage tags. It must be listed under the same build menu
  // tabs, and it is hidden while its original is not unlocked. The test also
  // checks that the [planbuild] cost overrides are applied and that
  // bypassing them restores PlanBuild's own values. Every change it makes is
  // restored when the run ends.
  // ============================================================
  internal static class PlanBuildTiersTest
  {
    /// <summary>
    /// Private fields are read through reflection. A lookup that fails leaves null, and `Run`
    /// checks for null before any of them is used.
    /// </summary>
    private static readonly FieldInfo f_known =
      AccessTools.Field(typeof(Player), "m_knownRecipes");
    private static readonly FieldInfo f_byCat =
      AccessTools.Field(typeof(PieceTable), "m_availablePiecesByCategory");
    /// <summary>
    /// Invoked only by `Restore`, to rebuild the player's piece menu after the tables were
    /// refreshed.
    /// </summary>
    private static readonly MethodInfo m_updateList =
      AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    /// <summary>
    /// Joins at most `max` entries for a check detail. For example, 8 entries with max 6 give the
    /// first six and then " ... (+2)". An empty list gives an empty string.
    /// </summary>
    private static string J(List<string> l, int max)
    {
      if (l.Count <= max) return string.Join(", ", l.ToArray());
      return string.Join(", ", l.GetRange(0, max).ToArray()) + " ... (+" + (l.Count - max) + ")";
    }

    // Build-menu tab display name -> the original prefab names listed under
    // it. Plans are mapped back to their originals so both hammers compare.
    private static Dictionary<string, HashSet<string>> Tabs(PieceTable t,
      bool isPlan, Dictionary<string, Piece> p2o, IDictionary o2p)
    {
      Dictionary<string, HashSet<string>> res = new Dictionary<string, HashSet<string>>();
      // A fresh by-usage list is filled from table `t`. Each tag index is then turned into a
      // display name and the list of pieces under that tag.
      ByUsagePieceList byUsage = new ByUsagePieceList("$hud_byusage");
      byUsage.UpdateAvailableTags(t);
      for (int i = 0; i < byUsage.TagCount; i++)
      {
        // Falls back to the raw tag name when no localization instance exists, so keys from both
        // tables still match each other.
        string name = Localization.instance != null ?
          Localization.instance.Localize(byUsage.GetTagDisplayName(i)) : byUsage.GetTagDisplayName(i);
        List<Piece> pieces = new List<Piece>();
        byUsage.GetAvailablePiecesWithTag(byUsage.GetTagIdByIndex(i), t, pieces);
        HashSet<string> set;
        // Tags that share a display name merge into one set.
        if (!res.TryGetValue(name, out set)) { set = new HashSet<string>(); res[name] = set; }
        foreach (Piece p in pieces)
        {
          if (p == null) continue;
          string prefab = PbApi.PrefabName(p.gameObject);
          // Plan-table pieces are mapped through `p2o` to their original's prefab name, and plans
          // missing from the map are dropped. Hammer pieces are kept only if they have a plan and
          // are not blacklisted. Both tables therefore yield original names, so the tab sets can
          // be compared directly.
          if (isPlan)
          {
            Piece o;
            if (p2o.TryGetValue(prefab, out o) && o != null)
              set.Add(PbApi.PrefabName(o.gameObject));
          }
          else if (o2p.Contains(prefab) && !PbApi.Blacklisted(p))
            set.Add(prefab);
        }
      }
      return res;
    }

    /// <summary>
    /// `check` takes a name, a pass flag and a detail; `skip` takes a name and a reason. Every
    /// `yield break` ends the whole run, and only the code inside `try` is covered by `Restore`.
    /// </summary>
    internal static IEnumerator Run(Action<string> log,
      Func<string, bool, string, bool> check, Action<string, string> skip)
    {
      if (!PbApi.Installed)
      {
        skip("planbuildtiers", "PlanBuild (marcopogo.PlanBuild) is not installed in this profile");
        yield break;
      }
      Player player = Player.m_localPlayer;
      if (player == null || ZNetScene.instance == null || ObjectDB.instance == null)
      {
        check("planbuildtiers setup", false, "needs a loaded world with a player");
        yield break;
      }
      // Waits one frame before the plan maps and tables are read.
      yield return null;

      Dictionary<string, Piece> planMap = PbApi.PlanToOriginal;
      IDictionary planned = PbApi.OriginalToPlan;
      PieceTable hammer = PbApi.HammerTable();
      PieceTable plans = PbApi.PlanTable();
      // Reflection returns the player's own set, not a copy, so every Add and Remove below changes
      // what the player knows until it is undone.
      HashSet<string> known = f_known != null ? f_known.GetValue(player) as HashSet<string> : null;
      // All of these must resolve. Otherwise a single failed check reports which ones were found,
      // and the run stops before it changes anything.
      if (planMap == null || planned == null || hammer == null || plans == null ||
          known == null || f_byCat == null || m_updateList == null)
      {
        check("planbuildtiers api", false,
          "PlanBuild maps " + (planMap != null) + ", hammer table " + (hammer != null) +
          ", plan hammer table " + (plans != null) + ", Player.m_knownRecipes " +
          (known != null) + ", PieceTable.m_availablePiecesByCategory " +
          (f_byCat != null) + " (written against PlanBuild 0.20.0)");
        yield break;
      }

      log("planbuildtiers: PlanBuild has " + planMap.Count + " plans; hammer " +
        hammer.m_pieces.Count + " pieces; plan hammer table " + plans.m_pieces.Count +
        "; mirror_hammer " + PrireTo.BalanceExtra.Flag("planbuild", "mirror_hammer", true) +
        ", costs " + PrireTo.BalanceExtra.Flag("planbuild", "costs", true) +
        ", PlanBuild 'Plan unknown pieces' " + PbApi.ShowAll());

      // The woodwall pair is fetched before `try` so that its original tags, `ww0`, are available
      // to `Restore`.
      GameObject woodwall = ZNetScene.instance.GetPrefab("woodwall");
      GameObject woodwallPlan = ZNetScene.instance.GetPrefab("woodwall_planned");
      Piece wwPiece = woodwall != null ? woodwall.GetComponent<Piece>() : null;
      Piece wwPlan = woodwallPlan != null ? woodwallPlan.GetComponent<Piece>() : null;
      // `ww0` is 0 when woodwall has no `Piece`. `Restore` also skips the tag reset in that case.
      Piece.UsageTagFlags ww0 = (wwPiece != null) ? wwPiece.m_usage : 0;
      // These are declared outside `try` so the `finally` call can pass them to `Restore`.
      Piece synth = null, synthPlan = null, wired = null;
      bool addedBack = false, synthKnown = false;

      // From here on every mutation is undone by Restore, also when the run
      // ends early, throws or is disposed.
      try
      {
        // ---- [planbuild] costs -----------------------------------------------
        List<string> addonNotApplied = new List<string>();
        // Each entry's registered station, cost and, for items only, level are compared with its
        // configured values. Costs go through `Normalize` on the expected side, so only real
        // differences count.
        foreach (PlanBuildCosts.Entry e in PlanBuildCosts.Entries)
        {
          string station; int level; string cost;
          bool got = PlanBuildCosts.Current(e, out station, out level, out cost);
          if (!got || station != e.Station || cost != PlanBuildCosts.Normalize(e.Cost) ||
              (e.IsItem && level != e.Level))
          {
            addonNotApplied.Add(e.Label + " = " +
              (got ? (cost + " @ " + station + " " + level) : "not registered"));
          }
        }
        // The world-load mismatches become a check only while the overrides are active; otherwise
        // they are only logged.
        if (PlanBuildCosts.Active)
        {
          check("planbuildtiers costs: already the [planbuild] values at world load",
            addonNotApplied.Count == 0,
            addonNotApplied.Count == 0 ? PlanBuildCosts.Summary() :
              "differ: " + J(addonNotApplied, 6) +
              " (0 applied = ObjectDB_Awake_PlanBuildCosts not registered in QualityOfLife.cs)");
        }
        else log("planbuildtiers: [planbuild] costs = false - the world-load check is skipped");

        // Fail-first: with the bypass held the entries carry PlanBuild's own values.
        PlanBuildCosts.TestBypass = true;
        // With `TestBypass` set, `ApplyAll` re-registers the costs. Each entry must then match its
        // `Pb` station, cost and level instead of the configured ones.
        PlanBuildCosts.ApplyAll("AutoTest bypass");
        List<string> bypassStill = new List<string>();
        List<string> bypassAll = new List<string>();
        foreach (PlanBuildCosts.Entry e in PlanBuildCosts.Entries)
        {
          string s2, c2; int l2;
          bool got = PlanBuildCosts.Current(e, out s2, out l2, out c2);
          bypassAll.Add(e.Label + " " + c2 + " @ " + s2);
          if (!got || s2 != e.PbStation || c2 != PlanBuildCosts.Normalize(e.PbCost) ||
              (e.IsItem && l2 != e.PbLevel))
            bypassStill.Add(e.Label + " = " + (got ? (c2 + " @ " + s2 + " " + l2) : "not registered"));
        }
        check("planbuildtiers costs fail-first: bypassed = PlanBuild 0.20.0's own (Plan Hammer Wood 1 ...), not ours",
          bypassStill.Count == 0,
          bypassStill.Count == 0 ? J(bypassAll, 6) : "not PlanBuild's own: " + J(bypassStill, 6));
        // The flag is cleared and `ApplyAll` runs again, so the later checks and the rest of the
        // session see the overrides.
        PlanBuildCosts.TestBypass = false;
        PlanBuildCosts.ApplyAll("AutoTest");
        List<string> ownBad = new List<string>();
        List<string> ownSeen = new List<string>();
        foreach (PlanBuildCosts.Entry e in PlanBuildCosts.Entries)
          foreach (string prefab in e.Prefabs)
          {
            // A copy with a single prefab makes `Current` read one prefab at a time. An entry
            // covering three prefabs gives three comparisons, each against the parent entry's
            // `Station`, `Cost` and `Level`.
            PlanBuildCosts.Entry single = new PlanBuildCosts.Entry(e.Key,
              e.Label + " (" + prefab + ")", e.IsItem, new string[] { prefab },
              e.DefStation, e.DefLevel, e.DefCost, e.PbStation, e.PbLevel, e.PbCost);
            string s2, c2; int l2;
            bool got = PlanBuildCosts.Current(single, out s2, out l2, out c2);
            string want = PlanBuildCosts.Normalize(e.Cost);
            ownSeen.Add(prefab + " " + c2 + " @ " + s2 + (e.IsItem ? (" " + l2) : ""));
            if (!got || s2 != e.Station || c2 != want || (e.IsItem && l2 != e.Level))
              ownBad.Add(prefab + " = " + (got ? (c2 + " @ " + s2 + " " + l2) : "not registered") +
                " (want " + want + " @ " + e.Station + (e.IsItem ? (" " + e.Level) : "") + ")");
          }
        check("planbuildtiers costs: every PlanBuild item and piece costs the [planbuild] values (Black Forest tier)",
          ownBad.Count == 0, ownBad.Count == 0 ? J(ownSeen, 8) : J(ownBad, 8));

        // The mirror checks need woodwall and its plan. Without them the run ends here and
        // `Restore` still reapplies the costs.
        if (wwPiece == null || wwPlan == null)
        {
          check("planbuildtiers categories setup: woodwall and its plan exist", false,
            "woodwall " + (wwPiece != null) + ", woodwall_planned " + (wwPlan != null));
          yield break;
        }

        // ---- mirror invariants -----------------------------------------------
        Piece.UsageTagFlags addTag = 0;
        // Picks the first of these four flags that woodwall lacks. If woodwall already has all
        // four, `addTag` stays 0 and the check below fails.
        foreach (Piece.UsageTagFlags flag in new Piece.UsageTagFlags[] {
          Piece.UsageTagFlags.Door, Piece.UsageTagFlags.Hinge,
          Piece.UsageTagFlags.SconceLowPlayerDamage, Piece.UsageTagFlags.SconceLowEnemyDamage })
        {
          if ((ww0 & flag) == 0) { addTag = flag; break; }
        }
        // For example, a woodwall without `Door` gets `Door` here. With the mirror bypassed, the
        // refresh should leave the plan's tags unchanged; with it on, the refresh should copy
        // them.
        wwPiece.m_usage = (Piece.UsageTagFlags)(ww0 | addTag);
        PlanBuildMirror.TestBypass = true;
        plans.UpdateAvailable(known, player, false, true);
        bool stale = wwPlan.m_usage != wwPiece.m_usage;
        PlanBuildMirror.TestBypass = false;
        plans.UpdateAvailable(known, player, false, true);
        bool synced = wwPlan.m_usage == wwPiece.m_usage &&
          wwPlan.m_category == wwPiece.m_category;
        check("planbuildtiers categories fail-first: a tag added to woodwall stays off its plan when bypassed, reaches it with the mirror on",
          addTag != 0 && stale && synced,
          "added " + addTag + "; bypassed plan usage " + wwPlan.m_usage + " vs woodwall " +
          wwPiece.m_usage + " (stale " + stale + "); mirror on: synced " + synced +
          " (false = PieceTable_UpdateAvailable_PlanBuildMirror not registered)");
        // Tags are reset and both tables refreshed so the plan takes back woodwall's real tags
        // before the agreement checks.
        wwPiece.m_usage = ww0;
        hammer.UpdateAvailable(known, player, false, true);
        plans.UpdateAvailable(known, player, false, true);

        // ---- category + tag agreement over every plan of a hammer piece ------
        // A plan of an original in the All category is expected under Misc.
        List<string> mismatch = new List<string>();
        int compared = 0;
        foreach (GameObject p in hammer.m_pieces)
        {
          // Only hammer pieces with a plan are compared. Their plan prefab is found by adding
          // "_planned" to the name.
          if (p == null || !planned.Contains(p.name)) continue;
          GameObject pg = ZNetScene.instance.GetPrefab(p.name + "_planned");
          Piece o = p.GetComponent<Piece>();
          Piece pp = pg != null ? pg.GetComponent<Piece>() : null;
          if (o == null || pp == null) continue;
          compared++;
          // An original in the All category is expected to have a plan under Misc; every other
          // category must match exactly. Tags are compared as one flag value.
          Piece.PieceCategory exp = (o.m_category == Piece.PieceCategory.All) ? Piece.PieceCategory.Misc : o.m_category;
          if (pp.m_category != exp || pp.m_usage != o.m_usage)
            mismatch.Add(p.name + " (cat " + (int)pp.m_category + "/" + (int)exp +
              ", tags " + pp.m_usage + " / " + o.m_usage + ")");
        }
        check("planbuildtiers categories: every plan of a hammer piece has its original's category and tags",
          compared > 0 && mismatch.Count == 0, compared + " compared" +
          (mismatch.Count > 0 ? "; differ: " + J(mismatch, 6) : ""));

        // ---- tab for tab, hammer vs plan hammer ------------------------------
        Dictionary<string, HashSet<string>> tHam = Tabs(hammer, false, planMap, planned);
        Dictionary<string, HashSet<string>> tPlan = Tabs(plans, true, planMap, planned);
        List<string> tabDiff = new List<string>();
        List<string> tabSeen = new List<string>();
        // The union of tab names makes a tab that exists on only one hammer show up as a
        // difference.
        HashSet<string> allTabs = new HashSet<string>(tHam.Keys);
        allTabs.UnionWith(tPlan.Keys);
        foreach (string tab in allTabs)
        {
          HashSet<string> h, pl;
          if (!tHam.TryGetValue(tab, out h)) h = new HashSet<string>();
          if (!tPlan.TryGetValue(tab, out pl)) pl = new HashSet<string>();
          // Tabs empty on both sides are ignored. The count shown for each tab is the hammer
          // side's.
          if (h.Count == 0 && pl.Count == 0) continue;
          tabSeen.Add(tab + " " + h.Count);
          if (h.SetEquals(pl)) continue;
          List<string> onlyH = new List<string>(), onlyP = new List<string>();
          foreach (string s in h) if (!pl.Contains(s)) onlyH.Add(s);
          foreach (string s in pl) if (!h.Contains(s)) onlyP.Add(s);
          // Lists up to three names found only on each side.
          tabDiff.Add("'" + tab + "': hammer only [" + J(onlyH, 3) + "], plan only [" + J(onlyP, 3) + "]");
        }
        // At least one non-empty tab is required, so two empty menus do not pass.
        check("planbuildtiers tab for tab: the plan hammer's Categories hold the same pieces as the hammer's",
          tabSeen.Count > 0 && tabDiff.Count == 0, tabSeen.Count + " tabs (" + J(tabSeen, 40) + ")" +
          (tabDiff.Count > 0 ? "; differ: " + J(tabDiff, 5) : ""));

        // ---- architecture tab, listed in the tab it belongs in ---------------
        if (PrireTo.ArchTab.Enabled && PrireTo.ArchTab.Tab(out Piece.PieceCategory catArch))
        {
          string planned_ = null;
          foreach (string f in PrireTo.ModSplit.FamilyNames("zalnenex.architecture"))
            if (planned.Contains(f) &&
                ZNetScene.instance.GetPrefab(f + "_planned") != null) { planned_ = f; break; }
          GameObject ap = planned_ != null ? ZNetScene.instance.GetPrefab(planned_ + "_planned") : null;
          Piece apPiece = ap != null ? ap.GetComponent<Piece>() : null;
          HashSet<string> listed;
          // Requires the sample's original name in the tab's set on both hammers, because `Tabs`
          // maps plans back to original names.
          bool inTab = tHam.TryGetValue("ZalneNex Architecture", out listed) &&
            planned_ != null && listed.Contains(planned_) &&
            tPlan.ContainsKey("ZalneNex Architecture") &&
            tPlan["ZalneNex Architecture"].Contains(planned_);
          check("planbuildtiers ZalneNex Architecture: the plan of " + (planned_ ?? "(none)") +
            " is in the \"ZalneNex Architecture\" tab on both hammers",
            apPiece != null && apPiece.m_category == catArch && inTab,
            "plan category " + ((apPiece != null) ? ((int)apPiece.m_category).ToString() : "no plan") +
            " vs tab " + (int)catArch + ", listed on both " + inTab);
        }
        else log("planbuildtiers: [pieces] architecture_tab is off / no Jotunn tab - the ZalneNex Architecture tab check is skipped");

        // ---- unlocked-only hide ----------------------------------------------
        if (PbApi.ShowAll())
        {
          // The run ends here, so the unlock checks and the locked test do not run. `Restore`
          // still runs.
          skip("planbuildtiers unlocked only", "PlanBuild 'Plan unknown pieces' is ON on this server: every piece is plannable by design");
          yield break;
        }
        // Architecture family pieces on the hammer are tried first, then every hammer piece. A
        // piece can appear twice, which does no harm because the search stops at the first match.
        List<Piece> cand = new List<Piece>();
        foreach (string f in PrireTo.ModSplit.FamilyNames("zalnenex.architecture"))
        {
          GameObject o = ZNetScene.instance.GetPrefab(f);
          if (o != null && hammer.m_pieces.Contains(o)) cand.Add(o.GetComponent<Piece>());
        }
        foreach (GameObject o in hammer.m_pieces)
          if (o != null) cand.Add(o.GetComponent<Piece>());
        int tried = 0;
        foreach (Piece op in cand)
        {
          // Woodwall is left out because it is kept for the checks at the end and for the locked
          // test.
          if (op == null || !op.m_enabled || op.gameObject.name == "woodwall" ||
              PbApi.Blacklisted(op)) continue;
          GameObject pg = ZNetScene.instance.GetPrefab(op.gameObject.name + "_planned");
          Piece pp = pg != null ? pg.GetComponent<Piece>() : null;
          if (pp == null || !plans.m_pieces.Contains(pg)) continue;
          // At most 200 eligible candidates are probed.
          if (++tried > 200) break;
          // Each probe removes the piece's name, refreshes, and tests whether the hammer hides it.
          // It then adds the name back and tests whether the piece is listed. Pieces that stay
          // listed without being known fail the probe, and a name the player did not know is
          // removed again.
          bool wasKnown = known.Contains(op.m_name);
          known.Remove(op.m_name);
          hammer.UpdateAvailable(known, player, false, false);
          bool hiddenUnlearnt = !hammer.m_availablePieces.Contains(op);
          known.Add(op.m_name);
          hammer.UpdateAvailable(known, player, false, false);
          bool listed = hammer.m_availablePieces.Contains(op);
          if (!wasKnown) known.Remove(op.m_name);
          // `addedBack` records whether the player knew the piece before, so its knowledge can be
          // put back later.
          if (hiddenUnlearnt && listed) { synth = op; synthPlan = pp; addedBack = wasKnown; break; }
        }
        if (synth == null)
        {
          check("planbuildtiers unlocked-only setup: a hammer piece the hammer hides until unlocked",
            false, tried + " candidates tried");
        }
        else
        {
          // `synthKnown` saves whether the plan's own name was known. The original is then removed
          // and the plan's name added, so only the mirror's rule can hide the plan.
          synthKnown = known.Contains(synthPlan.m_name);
          known.Remove(synth.m_name);
          known.Add(synthPlan.m_name);
          PlanBuildMirror.TestBypass = true;
          plans.UpdateAvailable(known, player, false, false);
          bool bypPlanShown = plans.m_availablePieces.Contains(synthPlan);
          PlanBuildMirror.TestBypass = false;
          hammer.UpdateAvailable(known, player, false, false);
          // `hammerShowsOrig` and `mirrorShowsPlan` are true when the piece is hidden, which is
          // the state the check expects.
          bool hammerShowsOrig = !hammer.m_availablePieces.Contains(synth);
          plans.UpdateAvailable(known, player, false, false);
          bool mirrorShowsPlan = !plans.m_availablePieces.Contains(synthPlan);
          check("planbuildtiers unlocked only: " + synth.gameObject.name +
            " not unlocked -> listed by PlanBuild alone (fail-first), hidden with the mirror on",
            bypPlanShown && hammerShowsOrig && mirrorShowsPlan,
            "bypassed listed " + bypPlanShown + ", real hammer hides it " + hammerShowsOrig +
            ", mirror on hidden " + mirrorShowsPlan);
          // Once the original is known again, its plan must be listed and also appear in one of
          // the table's per-category lists, which are read through reflection.
          known.Add(synth.m_name);
          hammer.UpdateAvailable(known, player, false, false);
          bool hammerShowsAfter = hammer.m_availablePieces.Contains(synth);
          plans.UpdateAvailable(known, player, false, false);
          bool planShownAfter = plans.m_availablePieces.Contains(synthPlan);
          List<List<Piece>> catLists = f_byCat.GetValue(plans) as List<List<Piece>>;
          bool inCatList = false;
          if (catLists != null) foreach (List<Piece> l in catLists) if (l.Contains(synthPlan)) inCatList = true;
          check("planbuildtiers unlocked only: once " + synth.gameObject.name +
            " is unlocked its plan appears (as on the hammer)",
            hammerShowsAfter && planShownAfter && inCatList,
            "hammer shows " + hammerShowsAfter + ", plan listed " + planShownAfter +
            ", in its category list " + inCatList);
        }

        // ---- restore + totals ------------------------------------------------
        if (synth != null)
        {
          // The player's knowledge is restored here. `synth` is then cleared so `Restore` does not
          // repeat it, and `wired` keeps the piece for the locked test.
          if (!addedBack) known.Remove(synth.m_name); else known.Add(synth.m_name);
          if (!synthKnown) known.Remove(synthPlan.m_name); else known.Add(synthPlan.m_name);
          wired = synth;
          synth = null;
        }
        hammer.UpdateAvailable(known, player, false, false);
        plans.UpdateAvailable(known, player, false, false);
        int hTot = 0, pTot = 0;
        // `hTot` counts the shown hammer pieces that have a plan and are not blacklisted. `pTot`
        // counts listed plans found in the plan map. The two must be equal and greater than zero.
        foreach (Piece pc in hammer.m_availablePieces)
          if (pc != null && planned.Contains(pc.gameObject.name) && !PbApi.Blacklisted(pc)) hTot++;
        foreach (Piece pc in plans.m_availablePieces)
          if (pc != null && planMap.ContainsKey(pc.gameObject.name)) pTot++;
        check("planbuildtiers unlocked only: with this player's knowledge the plan hammer lists exactly the plannable pieces the hammer shows",
          pTot == hTot && hTot > 0,
          "plans listed " + pTot + ", plannable hammer pieces shown " + hTot +
          " (of " + hammer.m_availablePieces.Count + " shown)");

        // Woodwall's plan must be listed exactly when the hammer lists woodwall, whichever state
        // that is.
        bool b1 = hammer.m_availablePieces.Contains(wwPiece);
        bool b2 = plans.m_availablePieces.Contains(wwPlan);
        check("planbuildtiers woodwall plan listed exactly when the hammer shows woodwall (Z's planbuild step builds from it)",
          b1 == b2, "hammer " + b1 + ", plan hammer " + b2);
        // The nested enumerator is stepped here and each value is passed through. Its frames
        // therefore run inside this `try`, and a throw or an early stop still reaches `Restore`.
        IEnumerator locked = PlanBuildLockedTest.Run("planbuildtiers", log, check, skip, player, known, wwPiece, wired);
        while (locked.MoveNext())
          yield return locked.Current;
      }
      finally
      {
        // `synth` is null here unless the run stopped before the knowledge restore above.
        Restore(log, player, plans, known, wwPiece, ww0, synth, synthPlan, addedBack, synthKnown);
      }
    }

    // Undoes every change of the run: bypass flags, woodwall's tags, the known
    // list, the cost overrides, the plan table and the player's piece menu.
    private static void Restore(Action<string> log, Player player, PieceTable plans,
      HashSet<string> known, Piece wwPiece, Piece.UsageTagFlags ww0, Piece synth,
      Piece synthPlan, bool addedBack, bool synthKnown)
    {
      // Both bypass flags are cleared first, so the cost reapply and the table refresh run with
      // the live behavior.
      PlanBuildCosts.TestBypass = false;
      PlanBuildMirror.TestBypass = false;
      // Each step has its own `try`, so one failing step does not skip the rest. Some failures are
      // ignored without a log line.
      try { if (wwPiece != null) wwPiece.m_usage = ww0; } catch (Exception) { }
      try
      {
        if (synth != null && known != null)
        {
          if (!addedBack) known.Remove(synth.m_name); else known.Add(synth.m_name);
          if (synthPlan != null) { if (!synthKnown) known.Remove(synthPlan.m_name); else known.Add(synthPlan.m_name); }
        }
      }
      catch (Exception ex) { log("planbuildtiers cleanup (known list): " + ex.Message); }
      // With the bypass off, `ApplyAll` registers the configured overrides again.
      try { PlanBuildCosts.ApplyAll("AutoTest cleanup"); }
      catch (Exception ex) { log("planbuildtiers cleanup (costs): " + ex.Message); }
      try { if (plans != null && known != null && player != null) plans.UpdateAvailable(known, player, false, false); } catch (Exception) { }
      // Calls the private method found by reflection to rebuild the player's piece menu from the
      // restored tables.
      try { if (player != null && m_updateList != null) m_updateList.Invoke(player, null); }
      catch (Exception ex) { log("planbuildtiers cleanup (menu): " + ex.Message); }
    }
  }
}
