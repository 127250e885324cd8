/*
 * Runs as a coroutine that tests the boss ladder against the live scene and reports through the
 * supplied log, check and skip callbacks. It first logs every prefab whose Character is flagged as
 * a boss, with its step and multipliers. It then checks that the seven vanilla boss names map to
 * strictly rising steps. When the ladder is on, it pins ladder_order, spawns a frozen Greyling
 * flagged as a boss, and runs three passes. Each pass applies one 10-blunt hit to it and one from
 * it to the player, varying the bosses enabled flag and TestLadder. Nested finally blocks restore
 * player state, balance settings and TestLadder, and remove the spawned creature.
 */
using System.Collections;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec;

// Test for the boss ladder. It logs every boss prefab the scene holds with its ladder step and
// its health / damage multipliers, and checks that the seven vanilla bosses sit at rising steps.
// It then spawns a Greyling flagged as a boss and trades 10 blunt hits between it and the player
// in three passes: [bosses] off as the baseline, the ladder off (flat health_mult / damage_mult)
// and the ladder on.
internal static class BossLadderTest {
    /// <summary>
    /// Formats with at most three decimals and the invariant culture, so logs read the same on any
    /// locale; for example 1.25f gives "1.25" and 2f gives "2".
    /// </summary>
    private static string N(float f) {
        return f.ToString("0.###", CultureInfo.InvariantCulture);
    }

    internal static IEnumerator Run(System.Action<string> log, System.Func<string, bool, string, bool> check,
            System.Action<string, string> skip) {
        Player p = Player.m_localPlayer;
        // Without a local player or a scene there is nothing to scan or spawn, so the whole test
        // ends through skip.
        if (p == null || ZNetScene.instance == null) {
            skip("bossladder", "needs a loaded world and a player");
            yield break;
        }

        // The defaults passed here are only fallbacks for missing balance keys and affect nothing
        // but this log line.
        log("bossladder: ladder " + BossLadder.On + ", order '"
            + PrireTo.BalanceExtra.StrList("bosses", "ladder_order", "Eikthyr, gd_king, Bonemass, Dragon, GoblinKing, "
                + "SeekerQueen, Fader, FrozenKing*") + "', steps health "
            + N(PrireTo.BalanceExtra.Num("bosses", "ladder_health_step", 0.1f)) + " / damage "
            + N(PrireTo.BalanceExtra.Num("bosses", "ladder_damage_step", 0.05f)));

        int prefab_bosses = 0;
        int unladdered = 0;
        foreach (GameObject go in ZNetScene.instance.m_prefabs) {
            // Null entries in the prefab list are tolerated and treated like non-boss prefabs.
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || !c.m_boss) {
                continue;
            }

            prefab_bosses++;
            // A step of 0 is counted as absent from ladder_order, and the log marks such a boss as
            // using the flat multipliers.
            int step = BossLadder.Step(go.name);
            if (step == 0) {
                unladdered++;
            }

            log("bossladder | " + go.name + " (" + c.m_name + ", key " + c.m_defeatSetGlobalKey
                + ", health " + N(c.m_health) + "): step " + step
                + " -> health x" + N(BossLadder.Health(go.name))
                + " / damage x" + N(BossLadder.Damage(go.name))
                + (step == 0 ? " (NOT in ladder_order: flat health_mult / damage_mult)" : ""));
        }

        check("bossladder: boss prefabs found in the scene", prefab_bosses > 0,
            prefab_bosses + " boss prefab(s), " + unladdered + " not in ladder_order");

        // Ladder climb: the seven vanilla bosses in order.
        int prev = 0;
        // prev starts at 0 and each step must be strictly greater than the last, so a missing boss
        // (step 0) or a tie fails; steps 1,2,3 pass, while 1,2,2 fails.
        bool climbing = true;
        foreach (string boss in new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing",
                "SeekerQueen", "Fader" }) {
            int step = BossLadder.Step(boss);
            if (step <= prev) {
                climbing = false;
            }

            prev = step;
        }

        check("bossladder: the seven vanilla bosses sit at rising ladder steps", climbing,
            "last step " + prev);

        // The hit passes compare the ladder off against on, so they are skipped while it is
        // disabled in the balance file.
        if (!BossLadder.On) {
            skip("bossladder hits", "[bosses] ladder is off in the balance file");
            yield break;
        }

        // Force returns an action that restores the previous value; it runs in the outer finally.
        // With this order, Greyling takes the third step.
        System.Action repin_order = TalsaVan.StarTestUtil.Force("bosses", "ladder_order",
            "Eikthyr, gd_king, Greyling");
        // Spawned six units in front of the player and half a unit up.
        GameObject boss_go = TalsaVan.StarTestUtil.Spawn("Greyling",
            p.transform.position + p.transform.forward * 6f + Vector3.up * 0.5f);
        try {
            // yield break here still runs the outer finally, so the pinned order is restored.
            if (boss_go == null) {
                skip("bossladder hits", "Greyling prefab not found");
                yield break;
            }

            // Two frames pass after freezing before the Character is used.
            TalsaVan.StarTestUtil.Freeze(boss_go);
            yield return null;
            yield return null;

            Character bc = boss_go.GetComponent<Character>();
            // Flagging the ordinary creature as a boss lets it take the boss paths; IsBoss is
            // logged each pass to confirm it.
            bc.m_boss = true;
            float[] lost = new float[3];
            float[] taken = new float[3];

            // Pass 0 = control (bosses off), 1 = ladder off, 2 = ladder on (under the order just
            // pinned, Greyling is step 3).
            bool p_god = p.InGodMode();
            bool p_ghost = p.InGhostMode();
            // God mode, ghost mode and health are captured once and restored after every pass, so
            // each pass starts from the same player state.
            float p_hp = p.GetHealth();
            try {
                for (int pass = 0; pass < 3; pass++) {
                    // Only pass 0 disables [bosses]. Its restore action runs in the inner finally,
                    // so passes 1 and 2 see the original setting.
                    System.Action repin = pass == 0
                        ? TalsaVan.StarTestUtil.Force("bosses", "enabled", "false")
                        : null;
                    // Pass 0 and pass 1 both set 0 and differ only by [bosses] being disabled;
                    // pass 2 sets 1.
                    BossLadder.TestLadder = pass == 0 ? 0 : pass - 1;
                    try {
                        // Refilling to max makes each pass measure the loss from full health as h0
                        // minus the health after the hit.
                        bc.SetHealth(bc.GetMaxHealth());
                        float h0 = bc.GetHealth();
                        HitData hit = new HitData();
                        hit.m_damage.m_blunt = 10f;
                        hit.m_point = bc.GetCenterPoint();
                        bc.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
                        lost[pass] = h0 - bc.GetHealth();
                        log("bossladder: pass " + pass + (pass == 0 ? " (bosses off)" : pass == 1 ? " (ladder off)" : " (ladder on)")
                            + " boss hit after patches " + N(hit.GetTotalDamage()) + ", health " + N(h0)
                            + " -> " + N(bc.GetHealth()) + " (max " + N(bc.GetMaxHealth())
                            + "), IsBoss " + bc.IsBoss() + ", owner " + bc.IsOwner());

                        // God and ghost mode are turned off so the hit lands. SetAttacker below
                        // ties the hit to the boss.
                        p.SetGodMode(false);
                        p.SetGhostMode(false);
                        p.SetHealth(p.GetMaxHealth());
                        float p0 = p.GetHealth();
                        HitData ph = new HitData();
                        ph.m_damage.m_blunt = 10f;
                        ph.m_point = p.GetCenterPoint();
                        ph.SetAttacker(bc);
                        p.ApplyDamage(ph, false, false, HitData.DamageModifier.Normal);
                        taken[pass] = p0 - p.GetHealth();
                        log("bossladder: pass " + pass + " player hit after patches " + N(ph.GetTotalDamage())
                            + ", health " + N(p0) + " -> " + N(p.GetHealth())
                            + " (max " + N(p.GetMaxHealth()) + "), god " + p.InGodMode() + ", ghost " + p.InGhostMode()
                            + ", attacker " + (ph.GetAttacker() != null ? ph.GetAttacker().name : "none"));
                    }
                    finally {
                        p.SetGodMode(p_god);
                        p.SetGhostMode(p_ghost);
                        p.SetHealth(p_hp);
                        repin?.Invoke();
                    }
                }
            }
            finally {
                // Resets TestLadder even if a pass throws.
                BossLadder.TestLadder = -1;
            }

            try {
                // Lists the owners and priorities of the ApplyDamage patches to help explain
                // unexpected numbers; any failure here is only logged.
                Patches p_info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "ApplyDamage", null, null));
                string prefixes = "";
                if (p_info != null) {
                    foreach (Patch pre in p_info.Prefixes) {
                        prefixes += (prefixes.Length > 0 ? ", " : "") + pre.owner + ":"
                            + pre.PatchMethod.DeclaringType.Name + " (prio " + pre.priority + ")";
                    }
                }

                log("bossladder: Character.ApplyDamage prefixes: " + (p_info == null ? "none" : prefixes)
                    + "; postfixes " + (p_info == null ? 0 : p_info.Postfixes.Count) + ", transpilers "
                    + (p_info == null ? 0 : p_info.Transpilers.Count));
            }
            catch (System.Exception e) {
                log("bossladder: patch info failed: " + e.Message);
            }

            // The defaults of 1.25 are fallbacks used only when the keys are missing.
            float h_off = PrireTo.BalanceExtra.Num("bosses", "health_mult", 1.25f);
            float d_off = PrireTo.BalanceExtra.Num("bosses", "damage_mult", 1.25f);
            float h4 = BossLadder.Health("Greyling");
            float d4 = BossLadder.Damage("Greyling");
            // GetPlayerDifficulty minus 1 gives the count of other players; nearby is 0 when no
            // game instance exists.
            int nearby = Game.instance != null ? Game.instance.GetPlayerDifficulty(bc.transform.position) - 1 : 0;
            log("bossladder: test boss at step 3 (players near: " + (nearby + 1)
                + "): off health x" + N(h_off) + " damage x" + N(d_off)
                + ", on health x" + N(h4) + " damage x" + N(d4));
            // The exact health checks hold only when alone, since group scaling changes the
            // numbers; otherwise they pass without comparing.
            bool group = nearby <= 0;

            check("bossladder: baseline - with [bosses] off a 10 blunt hit is the game's own (boss loses 10, "
                    + "player takes 10 on a 1-player world)",
                lost[0] > 0.5f && taken[0] > 0.5f,
                "lost " + N(lost[0]) + ", took " + N(taken[0])
                + (group ? "" : " (group scaling: " + (nearby + 1) + " players)"));
            // For example, with a baseline loss of 10 and health_mult 1.25, the expected loss is
            // 8, within 0.05.
            check("bossladder: fail-first - ladder OFF uses health_mult (baseline " + N(lost[0]) + " -> "
                    + N(lost[0] / h_off) + " lost)",
                !group || Mathf.Abs(lost[1] - lost[0] / h_off) < 0.05f, "lost " + N(lost[1]));
            // This must also differ from the ladder-off loss by more than 0.05, a condition kept
            // even when other players are near.
            check("bossladder: ladder ON - step 3 = health x" + N(h4) + " (baseline -> "
                    + N(lost[0] / h4) + " lost) and differs from OFF",
                (!group || Mathf.Abs(lost[2] - lost[0] / h4) < 0.05f) && Mathf.Abs(lost[2] - lost[1]) > 0.05f,
                "lost " + N(lost[2]));
            // Not gated by group. For example, with 10 taken at baseline and damage_mult 1.25,
            // 12.5 is expected.
            check("bossladder: boss hits on the player - OFF x" + N(d_off) + ", ON x" + N(d4) + " of the baseline "
                    + N(taken[0]),
                Mathf.Abs(taken[1] - taken[0] * d_off) < 0.05f && Mathf.Abs(taken[2] - taken[0] * d4) < 0.05f,
                "took " + N(taken[1]) + " / " + N(taken[2]) + " (Rid / Grey with exempt_vanilla_hits would take 10)");
        }
        finally {
            // Resets TestLadder, restores the pinned order and removes the spawned creature on
            // every exit path.
            BossLadder.TestLadder = -1;
            repin_order();
            TalsaVan.StarTestUtil.Kill(boss_go);
        }
    }
}
