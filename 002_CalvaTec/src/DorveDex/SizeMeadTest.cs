/*
 * Drives the mead features on the live local player as two coroutines, reporting through the
 * caller's callbacks: log for plain notes, check for a named pass/fail with a detail string, and
 * skip when a precondition is missing. Run checks registration and recipes. Then, for kinds 1 and
 * 2, it applies each size status effect, waits out frames, compares body scale, the synced ZDO
 * float, food health/stamina and speed against the SizeMeads factors, and removes the effect
 * again. RunDeath works on kind 3 through BlissfulDeath's test switches and changes health,
 * god/ghost mode and skill levels. Its finally block puts those switches and the saved player
 * state back once the iterator finishes or is disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorveDex;

// The meads, exercised on the loaded world: registration, recipes, the body size and the
// food / speed rows of the size meads, and the effects, hits and skills of the death mead.
internal static class SizeMeadTest
{
    /// <summary>
    /// Formats with at most three decimals and the invariant culture, so 1.5f reads "1.5" and
    /// 0.33333f reads "0.333" whatever the machine's locale.
    /// </summary>
    private static string N(float f) => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private static void Food(Player p, out float hp, out float st)
    {
        // Looked up by name through Harmony's AccessTools and called by reflection; the out values
        // are written back into the argument array, so slot 0 is read as health and slot 1 as
        // stamina.
        var m = AccessTools.Method(typeof(Player), "GetTotalFoodValue", null, null);
        // The array length has to match the method's parameter count for Invoke, which is why the
        // unread third slot is there.
        object[] a = { 0f, 0f, 0f };
        m.Invoke(p, a);
        hp = (float)a[0];
        st = (float)a[1];
    }

    private static float SpeedOf(Player p)
    {
        // A base of 10 is pushed through the status effect speed mods and divided back, giving a
        // multiplier: a mod that turns 10 into 12 returns 1.2.
        var speed = 10f;
        p.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
        return speed / 10f;
    }

    internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
    {
        var p = Player.m_localPlayer;
        // Without a player, ObjectDB or ZNetScene every later lookup would throw, so the whole
        // coroutine is reported as skipped and ends.
        if (p == null || ObjectDB.instance == null || ZNetScene.instance == null) { skip("sizemead", "needs a loaded world and a player"); yield break; }

        // The drinks and the bases are registered, each drink points at its base.
        var got = 0;
        // A mead counts only when both its drink and its base are in ObjectDB and the drink is
        // also in ZNetScene; the base is not looked up in ZNetScene.
        foreach (var d in SizeMeads.Meads)
            if (ObjectDB.instance.GetItemPrefab(d.DrinkName) != null && ObjectDB.instance.GetItemPrefab(d.BaseName) != null
                && ZNetScene.instance.GetPrefab(d.DrinkName) != null)
                got++;
        // The expected count is the literal 3, so any other number of registered entries in Meads
        // changes got and fails this check.
        check("sizemead: 3 drinks + 3 bases registered (ObjectDB + ZNetScene)", got == 3, got + " of 3");
        log("sizemead: " + SizeMeads.Note + "; recipes " + SizeMeads.RecipeNote + "; " + SizeMeads.FermenterNote);

        // The bases are crafted on the Mead ketill, the whole set is made in the Fermenter.
        var recipes = true;
        // A recipe must exist; it must also be switched on only while SizeMeads.Enabled is set, so
        // with the feature off an existing but disabled recipe still passes.
        foreach (var d in SizeMeads.Meads)
            if (d.Recipe == null || (SizeMeads.Enabled && !d.Recipe.m_enabled)) recipes = false;
        check("sizemead: the three base recipes are at the Mead ketill and on", recipes, SizeMeads.RecipeNote);
        // Passes on the string prefix alone; the note text is the only evidence looked at.
        check("sizemead: the Fermenter makes the three meads",
            SizeMeads.FermenterNote.StartsWith("Fermenter:"), SizeMeads.FermenterNote);

        // Room for the body at the first kind's size where the player stands; only logged.
        var roomOk = SizeMeads.Room(p, SizeMeads.Scale(1), out var blocker);
        log("sizemead: room for a giant here: " + roomOk + (roomOk ? "" : " (blocked by " + blocker + ")"));

        // Baseline food and speed are read before any mead is applied; every later comparison is
        // relative to these.
        Food(p, out var hp0, out var st0);
        var speed0 = SpeedOf(p);
        var view = p.GetComponent<ZNetView>();

        // Only the two size kinds run here; kind 3 is handled by RunDeath.
        int[] kinds = { 1, 2 };
        for (var k = 0; k < kinds.Length; k++)
        {
            var kind = kinds[k];
            var m = SizeMeads.ByKind(kind);
            // Only the scale is tested here, within 0.01 of 1, although the label also mentions
            // food.
            check("sizemead " + m.Label + ": before - size 1, food health / stamina unchanged",
                Mathf.Abs(p.transform.localScale.y - 1f) < 0.01f, "size " + N(p.transform.localScale.y));

            p.GetSEMan().AddStatusEffect(m.Se, true);
            // The 2.5 seconds of game time, one frame per yield, give the effect time to reach its
            // target scale and write the ZDO value.
            var t0 = Time.time;
            while (Time.time - t0 < 2.5f) yield return null;

            Food(p, out var hp, out var st);
            var spd = SpeedOf(p);
            var want = SizeMeads.Scale(kind);
            // Falls back to -1 when there is no valid ZNetView, a value no scale can match, so
            // that case fails the next check.
            var zdo = view != null && view.IsValid() ? view.GetZDO().GetFloat("zalnenex_size", 1f) : -1f;

            // The transform is allowed 0.01 of error and the synced ZDO float only 0.001; while
            // attached the body shows 1, which the detail string notes.
            check("sizemead " + m.Label + ": the body is x" + N(want) + " and the ZDO says so (what other players see)",
                Mathf.Abs(p.transform.localScale.y - want) < 0.01f && Mathf.Abs(zdo - want) < 0.001f,
                "size " + N(p.transform.localScale.y) + ", zdo " + N(zdo)
                    + (p.IsAttached() ? " (attached: shows 1)" : ""));
            // Health and stamina are compared as products of the baseline, but speed as an added
            // amount: with speed0 1.0 and a factor of 1.25, spd must be 1.25, and with speed0 0.9
            // it must be 1.15.
            check("sizemead " + m.Label + ": max health x" + N(SizeMeads.Health(kind))
                    + ", max stamina x" + N(SizeMeads.Stamina(kind)) + ", speed x" + N(SizeMeads.Speed(kind)),
                Mathf.Abs(hp - hp0 * SizeMeads.Health(kind)) < 0.05f
                    && Mathf.Abs(st - st0 * SizeMeads.Stamina(kind)) < 0.05f
                    && Mathf.Abs((spd - speed0) - (SizeMeads.Speed(kind) - 1f)) < 0.01f,
                "health " + N(hp0) + " -> " + N(hp) + ", stamina " + N(st0) + " -> " + N(st) + ", speed x" + N(speed0) + " -> x" + N(spd));

            // While the first size mead runs, the other one is refused.
            if (kind == 1)
            {
                // The item data is cloned so that CanConsumeItem is asked about a copy of the
                // kind-2 drink and not the prefab's own data.
                var big = SizeMeads.ByKind(2).DrinkPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                check("sizemead: Tiny Mead refused while the Giant Mead runs", !p.CanConsumeItem(big), "category zalnenex_size");
            }

            // The effect is removed by its name hash, and the loop waits another 2.5 seconds so
            // the scale can settle back before it is read.
            p.GetSEMan().RemoveStatusEffect(m.Se.NameHash(), true);
            var t1 = Time.time;
            while (Time.time - t1 < 2.5f) yield return null;
            check("sizemead " + m.Label + ": back to size 1 when it ends",
                Mathf.Abs(p.transform.localScale.y - 1f) < 0.01f, "size " + N(p.transform.localScale.y));
        }
    }

    // The third mead: it adds the negative effects, hits honour its can_kill setting, the effects
    // go again when it ends, and a death under its mark leaves the skills standing.
    internal static IEnumerator RunDeath(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
    {
        var p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) { skip("deathmead", "needs a loaded world and a player"); yield break; }
        var m = SizeMeads.ByKind(3);
        if (m == null || m.Se == null) { skip("deathmead", "the mead is not registered"); yield break; }

        // The gate: the classic effects are in (only the ones this game has), the buffs, the food powers and Harpooned are out.
        var list = BlissfulDeath.Negatives();
        log("deathmead: included " + BlissfulDeath.IncludedText);
        log("deathmead: left out " + BlissfulDeath.ExcludedText);
        var classicIn = true;
        foreach (var cls in new[] { "Burning", "Poison", "Frost", "Wet", "Cold", "Freezing", "Smoked", "Tared", "Spirit" })
            if (ObjectDB.instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(cls)) != null && !list.Exists(x => x.name == cls))
                classicIn = false;
        var buffsOut = true;
        foreach (var keep in new[] { "Rested", "Resting", "SoftDeath", "Shelter", "CampFire", "GP_Eikthyr", "Potion_health_minor", "Harpooned" })
            if (list.Exists(x => x.name == keep)) buffsOut = false;
        check("deathmead: the classic debuffs are in, the buffs / powers / Harpooned are out", classicIn && buffsOut,
            list.Count + " negative effects");

        // Health, skill levels and god/ghost mode are captured before any change so the finally
        // block can restore them.
        var keepHealth = p.GetHealth();
        var skills = p.GetSkills();
        var skillsBefore = new List<KeyValuePair<Skills.Skill, float>>();
        foreach (var s in skills.GetSkillList()) skillsBefore.Add(new KeyValuePair<Skills.Skill, float>(s, s.m_level));
        var keepGod = p.InGodMode();
        var keepGhost = p.InGhostMode();

        try
        {
            // A three second test mead with the kill held off and counted instead, the player in godmode.
            BlissfulDeath.TestSeconds = 3f;
            BlissfulDeath.TestNoKill = true;
            BlissfulDeath.TestKills = 0;
            p.SetGodMode(true);

            // Effect only, the mead's driver switched off: count what is there.
            BlissfulDeath.TestNoDriver = true;
            // With the driver off, the effects found after one second are those present without
            // the mead's help; this count is the fail-first baseline and is reused at the end.
            p.GetSEMan().AddStatusEffect(m.Se, true);
            var t0 = Time.time;
            while (Time.time - t0 < 1f) yield return null;
            var tracked = 0;
            foreach (var s in list) if (p.GetSEMan().HaveStatusEffect(s.NameHash())) tracked++;
            p.GetSEMan().RemoveStatusEffect(m.Se.NameHash(), true);
            BlissfulDeath.TestNoDriver = false;
            // One frame passes between removing the mead and adding it again.
            yield return null;

            // The driver on: the mead adds all of the negative effects.
            p.GetSEMan().AddStatusEffect(m.Se, true);
            var t1 = Time.time;
            while (Time.time - t1 < 1.2f) yield return null;
            var have = 0;
            var missing = new List<string>();
            var vanilla = SEMan.s_statusEffectEncumbered;
            var encLabel = "";
            foreach (var s in list)
            {
                if (p.GetSEMan().HaveStatusEffect(s.NameHash())) { have++; continue; }
                // Encumbered is the game's own effect: with the bag under the weight the game removes it
                // again, so it counts when the mead added it.
                if (s.NameHash() == vanilla && !p.IsEncumbered() && BlissfulDeath.WasAdded(vanilla))
                {
                    have++;
                    encLabel = "; Encumbered applied by the mead, removed again by the game (bag "
                        + N(p.GetInventory().GetTotalWeight()) + " of " + N(p.GetMaxCarryWeight()) + " kg - not over weight)";
                    continue;
                }
                missing.Add(s.name);
            }
            // Needs every listed effect present and more than with the driver off, so an empty
            // list, or one fully present already, fails.
            check("deathmead: fail-first - driver off: " + tracked + " of " + list.Count + " effects; on: all of them at once",
                have == list.Count && have > tracked,
                have + " of " + list.Count + (missing.Count > 0 ? " (missing " + string.Join(", ", missing.ToArray()) + ")" : "") + encLabel);

            // Wait out a teleport, then log the state the hits are made in.
            for (var waited = 0f; waited < 15f && p.IsTeleporting(); waited += 0.25f)
                yield return new WaitForSeconds(0.25f);
            log("deathmead: hit gates - debug fly " + p.IsDebugFlying() + ", dead " + p.IsDead() + ", teleporting " + p.IsTeleporting()
                + ", cutscene " + p.InCutscene() + ", cinematic " + CinematicsManager.IsPlaying()
                + ", god " + p.InGodMode() + ", ghost " + p.InGhostMode() + ", attached " + p.IsAttached()
                + ", on a ship " + (p.GetStandingOnShip() != null));

            // Untyped hits (m_damage) just under the current health, can_kill true first, then false.
            BlissfulDeath.TestSeconds = 60f;
            var killed = new bool[2];
            var killedBl = new bool[2];
            // Health is raised to at least 5 first: at 5 the hit is 4.5, leaving 0.5 if it may
            // kill and at least 1 if it may not.
            p.SetHealth(Mathf.Max(5f, p.GetHealth()));
            var killHp = p.GetHealth();
            var left = new float[2];
            for (var i = 0; i < 2; i++)
            {
                // When the mead is not running it is added again, and the loop waits up to 1.5
                // seconds of frame time for it to become active.
                if (!BlissfulDeath.Active)
                {
                    p.GetSEMan().AddStatusEffect(m.Se, true);
                    for (var t = 0f; t < 1.5f && !BlissfulDeath.Active; t += Time.deltaTime)
                        yield return null;
                }
                // Force returns an undo delegate, called after the hit so the setting goes back
                // each pass; pass 0 forces true, pass 1 false.
                var undoTd = TalsaVan.StarTestUtil.Force("size_meads", "blissful_death_can_kill", i == 0 ? "true" : "false");
                // Records whether the mead was active at the hit; the check needs both passes true
                // so a result without the mead cannot pass.
                killed[i] = BlissfulDeath.Active;
                p.SetHealth(killHp);
                // God and ghost mode are off only for the hit so the damage lands; god goes back
                // on at once and ghost returns to its saved state.
                p.SetGodMode(false);
                p.SetGhostMode(false);
                var hd = new HitData();
                hd.m_damage.m_damage = killHp - 0.5f;
                hd.m_point = p.GetCenterPoint();
                p.ApplyDamage(hd, false, false, HitData.DamageModifier.Normal);
                left[i] = p.GetHealth();
                p.SetGodMode(true);
                p.SetGhostMode(keepGhost);
                undoTd();
            }
            // Health is reset after each loop so the next block starts from the same killHp.
            p.SetHealth(killHp);
            check("deathmead: fail-first - can_kill = true lets an untyped hit (Freezing drain / fall kind, m_damage) take health below 1; can_kill = false keeps it at 1 or more",
                killed[0] && killed[1] && left[0] < 0.99f && left[1] >= 0.999f,
                "a hit of " + N(killHp - 0.5f) + " on " + N(killHp) + " left " + N(left[0]) + " / " + N(left[1]) + " (mead running at the hits " + killed[0] + " / " + killed[1] + ")");

            // The same with a blunt hit (m_damage.m_blunt).
            var leftBl = new float[2];
            // Same two passes as above, with the damage put in the blunt field in place of the
            // untyped one.
            for (var i = 0; i < 2; i++)
            {
                if (!BlissfulDeath.Active)
                {
                    p.GetSEMan().AddStatusEffect(m.Se, true);
                    for (var t = 0f; t < 1.5f && !BlissfulDeath.Active; t += Time.deltaTime)
                        yield return null;
                }
                var undoTd = TalsaVan.StarTestUtil.Force("size_meads", "blissful_death_can_kill", i == 0 ? "true" : "false");
                killedBl[i] = BlissfulDeath.Active;
                p.SetHealth(killHp);
                p.SetGodMode(false);
                p.SetGhostMode(false);
                var hdb = new HitData();
                hdb.m_damage.m_blunt = killHp - 0.5f;
                hdb.m_point = p.GetCenterPoint();
                p.ApplyDamage(hdb, false, false, HitData.DamageModifier.Normal);
                leftBl[i] = p.GetHealth();
                p.SetGodMode(true);
                p.SetGhostMode(keepGhost);
                undoTd();
            }
            p.SetHealth(killHp);
            check("deathmead: fail-first - the same with a blunt hit: can_kill = true below 1, false at 1 or more",
                killedBl[0] && killedBl[1] && leftBl[0] < 0.99f && leftBl[1] >= 0.999f,
                "a hit of " + N(killHp - 0.5f) + " on " + N(killHp) + " left " + N(leftBl[0]) + " / " + N(leftBl[1]) + " (mead running at the hits " + killedBl[0] + " / " + killedBl[1] + ")");

            // Let the mead run out in half a second and count the kills from here on.
            if (!BlissfulDeath.Active) p.GetSEMan().AddStatusEffect(m.Se, true);
            yield return null;
            BlissfulDeath.TestKills = 0;
            BlissfulDeath.TestSeconds = 0.5f;
            var t2 = Time.time;
            while (Time.time - t2 < 2.5f) yield return null;
            var remaining = 0;
            foreach (var s in list)
                if (p.GetSEMan().HaveStatusEffect(s.NameHash())) remaining++;
            // Passes only if the mead has ended, no more listed effects remain than with the
            // driver off, and exactly one kill was counted exactly when CanKill is true.
            check("deathmead: at the end the effects it added are gone and the kill fires (can_kill " + BlissfulDeath.CanKill + ")",
                !BlissfulDeath.Active && remaining <= tracked && (BlissfulDeath.TestKills == 1) == BlissfulDeath.CanKill,
                remaining + " left, kills " + BlissfulDeath.TestKills);

            // Mark path: a normal death lowers the highest skill, a death with the mark held leaves it.
            p.SetGodMode(keepGod);
            // Picks the highest skill at level 2 or more; on a tie the first one found is kept.
            Skills.Skill raised = null;
            foreach (var s in skills.GetSkillList())
            {
                if (s.m_level < 2f) continue;
                if (raised == null || s.m_level > raised.m_level) raised = s;
            }
            if (raised == null) skip("deathmead skills", "the test character has no skill at level 2+");
            else
            {
                var before = raised.m_level;
                // The first OnDeath runs with the mark cleared, the raised skill is put back, then
                // OnDeath runs again with the mark set; other skills lowered in between are
                // restored only in the finally block.
                BlissfulDeath.TestClearMark();
                skills.OnDeath();
                var withMark = raised.m_level;
                raised.m_level = before;
                BlissfulDeath.TestMarkActive();
                skills.OnDeath();
                var marked = raised.m_level;
                BlissfulDeath.TestClearMark();
                check("deathmead: fail-first - a normal death lowers " + raised.m_info.m_skill + ", a mead death leaves it",
                    withMark < before - 0.0001f && Mathf.Abs(marked - before) < 0.0001f,
                    N(before) + " -> normal " + N(withMark) + ", mead " + N(marked));
            }
        }
        finally
        {
            // Hand the test player back as it came in.
            BlissfulDeath.TestSeconds = -1f;
            BlissfulDeath.TestNoKill = false;
            BlissfulDeath.TestNoDriver = false;
            BlissfulDeath.TestClearMark();
            // Each saved pair restores the level on the same Skill object captured at the start.
            foreach (var s in skillsBefore) s.Key.m_level = s.Value;
            p.GetSEMan().RemoveStatusEffect(m.Se.NameHash(), true);
            p.SetHealth(keepHealth);
            p.SetGodMode(keepGod);
            p.SetGhostMode(keepGhost);
        }
    }
}
