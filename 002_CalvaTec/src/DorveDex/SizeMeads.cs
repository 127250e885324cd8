using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DorveDex
{
  // ===========================================================
  //  NOT SO BLISSFUL DEATH
  //
  //  While the drink is on the player every negative status effect
  //  in the game is applied to them, and applied again if something
  //  removes it. Positive effects are left alone. When the drink
  //  runs out the effects it added are removed and, unless the
  //  configuration says otherwise, the drinker dies.
  //
  //  Negative means the stats do more harm than good, a damage
  //  class (fire, poison, frost, smoke, puke), or the game's own
  //  Encumbered and Lightning.
  //
  //  Left out: helpful classes such as Rested, Cozy, Finder,
  //  Demister, Crowned and Shield, every ZalneNex effect, any power,
  //  pheromones and classes from other mods.
  // ===========================================================

  internal static class BlissfulDeath
  {
    private const string Sec = "size_meads";

    internal static float Seconds
    {
      // A positive TestSeconds replaces the setting and skips the clamp. The setting itself is
      // held to 1 to 120 seconds, so 300 reads as 120.
      get { return ((TestSeconds > 0f) ? TestSeconds : Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "blissful_death_seconds", 10f), 1f, 120f)); }
    }

    internal static bool CanKill
    {
      get { return PrireTo.BalanceExtra.Flag(Sec, "blissful_death_can_kill", true); }
    }

    internal static float Dot
    {
      // At 0, Feed adds no damage.
      get { return Mathf.Clamp(PrireTo.BalanceExtra.Num(Sec, "blissful_death_dot", 10f), 0f, 1000f); }
    }

    internal static bool Active
    {
      // A run started on a player who is no longer the local one reads as inactive.
      get { return s_start >= 0f && s_player != null && s_player == Player.m_localPlayer; }
    }

    internal static int AddedCount
    {
      get { return s_added.Count; }
    }

    internal static bool WasAdded(int hash)
    {
      return s_added.Contains(hash);
    }

    internal static int Hash()
    {
      MeadDef d = SizeMeads.ByKind(3);
      // 0 means the drink is not registered. Tick then never sees the drink on anyone.
      return (d != null && d.Se != null) ? d.Se.NameHash() : 0;
    }

    // ------------------------------------------------------
    //  SKIPPING SKILL LOSS ON DEATH
    // ------------------------------------------------------
    internal static bool SkipSkillLoss(Player p)
    {
      if (p == null) { return false; }
      if (p != Player.m_localPlayer) { return false; }
      if (PrireTo.BalanceExtra.Flag(Sec, "blissful_death_skill_loss", false)) { return false; }
      // The 3 second grace covers the kill hit from End. End sets s_lastActive just before it, so
      // that death skips skill loss too.
      return Active || (Time.time - s_lastActive) < 3f;
    }

    internal static void TestMarkActive() { s_lastActive = Time.time; }

    internal static void TestClearMark() { s_lastActive = -100f; }

    // ------------------------------------------------------
    //  DECIDING WHAT IS A BENEFIT AND WHAT IS NOT
    // ------------------------------------------------------
    private static readonly string[] PlainDebuffs = { "Encumbered", "Lightning" };

    private static readonly string[] Positive =
    {
      "SE_Rested",
      "SE_Cozy",
      "SE_Shield",
      "SE_Finder",
      "SE_Demister",
      "SE_Crowned",
      "SE_HealthUpgrade",
      "SE_React",
      "SE_Spawn"
    };

    // The status effects that were included and left out, as text.
    internal static string IncludedText = "";
    internal static string ExcludedText = "";

    // Why a status effect is or is not left out. The reason is written to
    // the log, so a player can see exactly what Not So Blissful Death
    // applies to them and why.
    internal static string Classify(StatusEffect se, out bool negative)
    {
      negative = false;
      if (se == null) { return "null"; }
      string name = se.name ?? "";
      Type cls = se.GetType();
      // A different mod's subclass carries its own behaviour, so it is
      // left out.
      if (cls.Assembly != typeof(StatusEffect).Assembly) { return "another mod's class " + cls.Name; }

      if (name.StartsWith("SE_ZalneNex", StringComparison.Ordinal) ||
          (se.m_category ?? "").StartsWith("zalnenex", StringComparison.Ordinal))
      {
        return "ZalneNex";
      }
      // Anything with a cooldown is activated and is always a power.
      if (se.m_cooldown > 0f || name.StartsWith("GP_", StringComparison.Ordinal))
      {
        return "has a cooldown (power)";
      }
      if (Array.IndexOf(Positive, cls.Name) >= 0) { return "helpful class " + cls.Name; }

      // A harpoon has nothing to apply without an attacker and a rope.
      if (cls == typeof(SE_Harpooned)) { return "needs an attacker and a rope"; }

      // Damage over time and poison are always penalties.
      if (cls == typeof(SE_Burning) || cls == typeof(SE_Poison) ||
          cls == typeof(SE_Frost) || cls == typeof(SE_Smoke) || cls == typeof(SE_Puke))
      {
        negative = true;
        return "damage class " + cls.Name;
      }

      SE_Stats stats = se as SE_Stats;
      if (stats == null)
      {
        // Without stats, an effect counts as negative only when its name exactly matches an entry
        // in PlainDebuffs.
        negative = Array.IndexOf(PlainDebuffs, name) >= 0;
        return negative ? "the game's own debuff" : "no harmful data";
      }

      // It spawns a creature on the drinker.
      if (stats.m_pheromoneTarget != null) { return "pheromone (spawns creatures)"; }

      // Count what the effect does to the drinker. The effect is negative
      // only when the harmful side has more; a tie is not negative.
      int bad = 0, good = 0;
      Count(stats.m_healthPerTick, 0f, ref bad, ref good, false);
      Count(stats.m_healthOverTime, 0f, ref bad, ref good, false);
      Count(stats.m_speedModifier, 0f, ref bad, ref good, false);
      Count(stats.m_healthRegenMultiplier, 1f, ref bad, ref good, false);
      Count(stats.m_staminaRegenMultiplier, 1f, ref bad, ref good, false);
      Count(stats.m_eitrRegenMultiplier, 1f, ref bad, ref good, false);
      // For the stamina costs, a value above neutral is harmful.
      Count(stats.m_staminaDrainPerSec, 0f, ref bad, ref good, true);
      Count(stats.m_runStaminaDrainModifier, 0f, ref bad, ref good, true);
      Count(stats.m_jumpStaminaUseModifier, 0f, ref bad, ref good, true);
      Count(stats.m_attackStaminaUseModifier, 0f, ref bad, ref good, true);
      Count(stats.m_addArmor, 0f, ref bad, ref good, false);
      Count(stats.m_addMaxCarryWeight, 0f, ref bad, ref good, false);
      Count(stats.m_skillLevelModifier, 0f, ref bad, ref good, false);
      Count(stats.m_raiseSkillModifier, 0f, ref bad, ref good, false);
      // A zero damage modifier is ignored. Above 1 it counts as helpful, below 1 as harmful.
      if (stats.m_damageModifier > 0f) { Count(stats.m_damageModifier, 1f, ref bad, ref good, false); }
      // Only a reduced fall damage modifier is counted. An increase adds nothing.
      if (stats.m_fallDamageModifier < 0f) { good++; }

      // Anything restored up front counts as helpful.
      if (stats.m_healthUpFront > 0f || stats.m_staminaUpFront > 0f || stats.m_eitrUpFront > 0f) { good++; }

      if (stats.m_mods != null)
      {
        foreach (HitData.DamageModPair pair in stats.m_mods)
        {
          if (pair.m_modifier == HitData.DamageModifier.Weak ||
              pair.m_modifier == HitData.DamageModifier.VeryWeak ||
              pair.m_modifier == HitData.DamageModifier.SlightlyWeak) { bad++; continue; }
          if (pair.m_modifier == HitData.DamageModifier.Resistant ||
              pair.m_modifier == HitData.DamageModifier.VeryResistant ||
              pair.m_modifier == HitData.DamageModifier.SlightlyResistant ||
              pair.m_modifier == HitData.DamageModifier.Immune) { good++; continue; }
        }
      }

      // For example, two harmful against one helpful is negative, and one against one is not.
      negative = bad > good;
      return "stats: " + bad + " harmful / " + good + " helpful";
    }

    private static void Count(float v, float neutral, ref int bad, ref int good, bool higherIsBad)
    {
      // Differences under 0.0001 from neutral count as neither side.
      if (Mathf.Abs(v - neutral) < 0.0001f) { return; }
      bool up = v > neutral;
      if (up == higherIsBad) { bad++; } else { good++; }
    }

    private static List<StatusEffect> s_neg;
    private static ObjectDB s_negDb;

    internal static List<StatusEffect> Negatives()
    {
      ObjectDB db = ObjectDB.instance;
      if (db == null) { return new List<StatusEffect>(); }
      // The cache is keyed on the ObjectDB instance, so a new ObjectDB rebuilds the list and the
      // log text. With no ObjectDB, an empty list is returned and the cache is kept.
      if (s_neg != null && s_negDb == db) { return s_neg; }

      List<StatusEffect> neg = new List<StatusEffect>();
      // What goes in, and why each thing does not, written out so a player
      // can see it rather than take it on trust.
      List<string> inc = new List<string>();
      List<string> exc = new List<string>();
      foreach (StatusEffect se in db.m_StatusEffects)
      {
        bool n;
        string why = Classify(se, out n);
        // Classify accepts null, but null entries go into neither list.
        if (se == null) { continue; }
        if (n) { neg.Add(se); inc.Add(se.name + " (" + why + ")"); }
        else { exc.Add(se.name + " (" + why + ")"); }
      }
      s_neg = neg; s_negDb = db;
      IncludedText = string.Join(", ", inc.ToArray());
      ExcludedText = string.Join(", ", exc.ToArray());
      SizeMeads.DrinkLogInfo("Not So Blissful Death: " + inc.Count + " negative status effects - " +
        IncludedText + ". Left out: " + ExcludedText + ".");
      return neg;
    }

    // ------------------------------------------------------
    //  EACH FRAME WHILE THE DRINK IS ON THE PLAYER
    // ------------------------------------------------------
    private static float s_start = -1f;
    private static float s_next;
    private static float s_lastActive = -100f;
    private static Player s_player;
    private static readonly List<int> s_added = new List<int>();
    private static readonly HashSet<int> s_had = new HashSet<int>();
    internal static float TestSeconds = -1f;
    internal static bool TestNoKill;
    internal static bool TestNoDriver;
    internal static int TestKills;
    internal static bool Killing;

    internal static void Tick(Player p)
    {
      if (p != Player.m_localPlayer) { return; }

      int hash = Hash();
      SEMan sm = p.GetSEMan();
      bool have = hash != 0 && sm != null && sm.HaveStatusEffect(hash);

      // A run left over from another player or a dead one is dropped before anything else, so its
      // added effects are never carried onto the new state.
      if (s_start >= 0f && (s_player != p || p.IsDead())) { Reset(); }
      // Once a run has begun, it keeps going even if the drink's own effect is gone. Only the
      // timer, death or a change of player ends it.
      if (!have && s_start < 0f) { return; }
      // With TestNoDriver set, nothing starts, advances or ends a run, and s_lastActive stops
      // updating. The reset above still applies.
      if (TestNoDriver) { return; }

      if (s_start < 0f) { Begin(p, sm); }
      s_lastActive = Time.time;

      // The timer starts when the drink is first seen and is not extended
      // while it lasts.
      if (Time.time - s_start >= Seconds) { End(p, sm); return; }
      if (Time.time >= s_next)
      {
        // A negative effect can be removed by something else, so it is
        // applied again every half second.
        Keep(sm);
        s_next = Time.time + 0.5f;
      }
    }

    private static void Begin(Player p, SEMan sm)
    {
      s_player = p;
      s_start = Time.time;
      s_added.Clear();
      s_had.Clear();
      foreach (StatusEffect se in sm.GetStatusEffects())
      {
        if (se != null) { s_had.Add(se.NameHash()); }
      }
      Keep(sm);
      // The first refresh already happened above, so the next one is due half a second later.
      s_next = Time.time + 0.5f;
    }

    private static void Keep(SEMan sm)
    {
      foreach (StatusEffect se in Negatives())
      {
        int h = se.NameHash();
        // An effect that is already present is not added again, so it is not restarted or fed more
        // damage.
        if (sm.HaveStatusEffect(h)) { continue; }
        StatusEffect inst = null;
        try { inst = sm.AddStatusEffect(h, true, 0, 0f, 0); }
        catch (Exception e) { PrireTo.Quiet.Once("BlissfulDeath: add " + se.name, e); }
        if (inst == null) { continue; }
        Feed(inst);

        // Effects the drinker already had when the run began are never recorded. This way End does
        // not strip them. The Contains check keeps the list free of duplicates.
        if (!s_had.Contains(h) && !s_added.Contains(h)) { s_added.Add(h); }
      }
    }

    // Gives a burn, poison or frost effect the configured damage to deal.
    private static void Feed(StatusEffect inst)
    {
      float d = Dot;
      if (d <= 0f) { return; }
      try
      {
        SE_Burning burn = inst as SE_Burning;
        if (burn != null)
        {
          // Burns whose name contains "Spirit" get spirit damage, and all others get fire damage.
          if ((inst.name ?? "").IndexOf("Spirit", StringComparison.OrdinalIgnoreCase) >= 0) { burn.AddSpiritDamage(d); }
          else { burn.AddFireDamage(d); }
          return;
        }
        SE_Poison poison = inst as SE_Poison;
        if (poison != null) { poison.AddDamage(d); return; }
        SE_Frost frost = inst as SE_Frost;
        if (frost != null) { frost.AddDamage(d); }
      }
      catch (Exception e) { PrireTo.Quiet.Once("BlissfulDeath: damage " + inst.name, e); }
    }

    private static void End(Player p, SEMan sm)
    {
      foreach (int h in s_added)
      {
        try { sm.RemoveStatusEffect(h, true); }
        catch (Exception) { }
      }
      int hh = Hash();
      // The drink's own effect is removed as well, so it cannot start a new run on the next frame.
      if (hh != 0) { sm.RemoveStatusEffect(hh, true); }

      // This is set before Reset and the kill so the skill-loss grace window is open when the
      // drinker dies.
      s_lastActive = Time.time;
      Reset();
      // When killing is off, the run just ends here.
      if (!CanKill) { return; }
      if (TestNoKill) { TestKills++; SizeMeads.DrinkLogInfo("Not So Blissful Death: (test) the drinker would die now."); return; }

      Killing = true;
      try
      {
        // A final self-inflicted hit far larger than the drinker's health.
        // Killing lets it past the health floor.
        HitData hit = new HitData();
        // The hit is at least 1,000,000, or 100 times max health if that is larger. For example,
        // 25,000 max health gives 2,500,000.
        hit.m_damage.m_damage = Mathf.Max(1000000f, p.GetMaxHealth() * 100f);
        hit.m_hitType = HitData.HitType.Self;
        hit.m_point = p.GetCenterPoint();
        p.ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
      }
      catch (Exception e) { PrireTo.Quiet.Once("BlissfulDeath: kill", e); }
      finally { Killing = false; }
    }

    private static void Reset()
    {
      s_start = -1f;
      s_player = null;
      s_added.Clear();
      s_had.Clear();
    }
  }

  [HarmonyPatch(typeof(ObjectDB), "Awake")]
  internal static class ObjectDB_Awake_SizeMeads
  {
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(ObjectDB __instance)
    {
      try { SizeMeads.Apply(__instance); }
      catch (Exception e) { SizeMeads.DrinkLogWarn("Size meads could not be registered: " + e); }
    }
  }

  [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
  internal static class ObjectDB_CopyOtherDB_SizeMeads
  {
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(ObjectDB __instance)
    {
      try { SizeMeads.Apply(__instance); }
      catch (Exception e) { SizeMeads.DrinkLogWarn("Size meads could not be registered: " + e); }
    }
  }

  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  internal static class ZNetScene_Awake_SizeMeads
  {
    [HarmonyPriority(Priority.Low)]
    private static void Postfix(ZNetScene __instance)
    {
      try
      {
        SizeMeads.RegisterScene(__instance);
        // Apply runs from Awake, CopyOtherDB and here, so it must be safe to call more than once
        // on the same ObjectDB.
        if (ObjectDB.instance != null) { SizeMeads.Apply(ObjectDB.instance); }
      }
      catch (Exception e) { SizeMeads.DrinkLogWarn("Size meads could not be registered: " + e); }
    }
  }

  [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
  internal static class Player_GetTotalFoodValue_SizeMeads
  {
    private static void Postfix(Player __instance, ref float __0, ref float __1)
    {
      try
      {
        SE_ZalneNexSize size = SizeMeads.Active(__instance);
        if (size == null) { return; }
        // The first and second out values are scaled by the active size's health and stamina
        // factors.
        __0 *= SizeMeads.Health(size.m_kind);
        __1 *= SizeMeads.Stamina(size.m_kind);
      }
      catch (Exception e) { PrireTo.Quiet.Once("SizeMeads: food value", e); }
    }
  }

  [HarmonyPatch(typeof(Player), "CanConsumeItem")]
  internal static class Player_CanConsumeItem_SizeMeads
  {
    private static void Postfix(Player __instance, ItemDrop.ItemData __0, ref bool __result)
    {
      try
      {
        // This can only turn an allowed use into a refused one, never the reverse.
        if (!__result || __0 == null || __0.m_shared == null) { return; }
        SE_ZalneNexSize size = __0.m_shared.m_consumeStatusEffect as SE_ZalneNexSize;
        // Only kind 1 is checked for room, at Scale(1).
        if (size == null || size.m_kind != 1 || !PrireTo.BalanceExtra.Flag("size_meads", "giant_room_check", true)) { return; }
        string why;
        if (SizeMeads.Room(__instance, SizeMeads.Scale(1), out why)) { return; }
        __instance.Message(MessageHud.MessageType.Center, "Not enough room to grow here.", 0, null, false);
        __result = false;
      }
      catch (Exception e) { PrireTo.Quiet.Once("SizeMeads: room check", e); }
    }
  }

  [HarmonyPatch(typeof(Player), "Update")]
  internal static class Player_Update_SizeMeads
  {
    private static void Postfix(Player __instance)
    {
      try
      {
        SizeMeads.Tick(__instance);
        BlissfulDeath.Tick(__instance);
      }
      catch (Exception e) { PrireTo.Quiet.Once("SizeMeads: Player.Update", e); }
    }
  }

  [HarmonyPatch(typeof(Player), "TeleportTo")]
  internal static class Player_TeleportTo_SizeMeads
  {
    private static void Postfix(Player __instance, bool __result)
    {
      try
      {
        if (!__result) { return; }
        SE_ZalneNexSize size = SizeMeads.Active(__instance);
        // A successful teleport ends the active size effect.
        if (size != null) { __instance.GetSEMan().RemoveStatusEffect(size.NameHash(), false); }
      }
      catch (Exception e) { PrireTo.Quiet.Once("SizeMeads: teleport", e); }
    }
  }

  // ------------------------------------------------------
  //  THE CAMERA
  //
  //  While the player is not at normal size the camera distance is
  //  scaled by their height for the call and put back afterwards, so
  //  nothing of the zoom is stored.
  // ------------------------------------------------------
  [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
  internal static class GameCamera_GetCameraPosition_SizeMeads
  {
    private static readonly FieldInfo s_distance = AccessTools.Field(typeof(GameCamera), "m_distance");

    private static bool Prepare()
    {
      // If the field is not found, Harmony skips this whole patch.
      return s_distance != null;
    }

    private static void Prefix(GameCamera __instance, out float __state)
    {
      __state = -1f;
      try
      {
        Player p = Player.m_localPlayer;
        if (p == null || !PrireTo.BalanceExtra.Flag("size_meads", "camera_follows_size", true)) { return; }
        float scale = p.transform.localScale.y;
        // Within 0.01 of normal size, __state stays -1, so the finalizer restores nothing.
        if (Mathf.Abs(scale - 1f) < 0.01f) { return; }
        // Example: a distance of 4 at scale 2 reads as 8 during the call, and 4 is put back
        // afterwards.
        __state = (float)s_distance.GetValue(__instance);
        s_distance.SetValue(__instance, __state * scale);
      }
      catch (Exception e) { PrireTo.Quiet.Once("SizeMeads: camera prefix", e); }
    }

    /// <summary>
    /// A finalizer runs even if the original throws, so the stored distance is always restored.
    /// </summary>
    private static void Finalizer(GameCamera __instance, float __state)
    {
      if (__state >= 0f) { s_distance.SetValue(__instance, __state); }
    }
  }

  // ------------------------------------------------------
  //  ENVIRONMENT EFFECTS
  //
  //  The game's environment status effects are not updated on the
  //  drinker while the drink is active.
  // ------------------------------------------------------
  [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
  internal static class Player_UpdateEnvStatusEffects_BlissfulDeath
  {
    private static bool Prefix(Player __instance)
    {
      // Returning false skips the game's update for the local drinker during a run.
      return !(BlissfulDeath.Active && __instance == Player.m_localPlayer);
    }
  }

  // ------------------------------------------------------
  //  NOT LETTING HEALTH READ AS ZERO
  //
  //  When the drink is set not to kill, a hit that would take the
  //  drinker below one health is scaled down so health stops at one.
  // ------------------------------------------------------
  [HarmonyPatch(typeof(Character), "ApplyDamage")]
  internal static class Character_ApplyDamage_BlissfulDeath
  {
    private static void Prefix(Character __instance, HitData hit, out bool __state)
    {
      __state = false;
      try
      {
        // Killing lets the final hit from End pass at full size.
        if (hit == null || BlissfulDeath.Killing) { return; }
        if (!BlissfulDeath.Active || __instance != Player.m_localPlayer) { return; }
        if (BlissfulDeath.CanKill) { return; }

        // Scale the hit so health stops a hair above zero.
        float total = hit.GetTotalDamage();
        float health = __instance.GetHealth();
        // A hit that leaves at least one health is not touched.
        if (total <= 0f || health - total >= 1f) { return; }
        // The postfix lifts health back to one only for a drinker who started the hit with at
        // least one health. A drinker already below one is left as they are.
        __state = health >= 1f;

        float dot = hit.m_damage.GetTotalDamage();
        float rest = Mathf.Max(0f, total - dot);
        // Worked example: with 30 health and a 50 damage hit with no other damage, the scale is
        // (30 - 1 - 0) / 50 = 0.58, so 29 damage lands and health stops at 1. If the other damage
        // alone reaches health - 1, the scale is 0.
        float scale = (dot <= 0f) ? 0f : Mathf.Clamp01((health - 1f - rest) / dot);
        hit.ApplyModifier(scale);
      }
      catch (Exception e) { PrireTo.Quiet.Once("BlissfulDeath: floor", e); }
    }

    private static void Postfix(Character __instance, bool __state)
    {
      try
      {
        if (__state && __instance != null && !__instance.IsDead() && __instance.GetHealth() < 1f)
        {
          __instance.SetHealth(1f);
        }
      }
      catch (Exception e) { PrireTo.Quiet.Once("BlissfulDeath: floor postfix", e); }
    }
  }
}
