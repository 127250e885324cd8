/*
 * Runs an in-game self-test harness's teardown for the armor-stand swap case, plus three test
 * coroutines that change live game state and restore it afterwards. BossTest first deals a fixed
 * 100 blunt hit to a fresh boss under forced player counts of one to three, and derives the
 * effective health multiplier from the health lost. It then compares the damage the player takes
 * from the boss and from a Greyling. SparkProj and SparkWall share one frame: EnterFire, then
 * FirePrecondition, then spawned objects collected in a list that FireCleanup and ExitFire clear
 * in a finally block. After that, the Hop coroutine is drained by forwarding each of its yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CalvaTec;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SelvaVo
{
    internal static partial class AutoTest
    {
        /// <summary>
        /// Teardown of the armorstandswap case: lifts the swap bypasses, takes
        /// every test item off the player and out of the inventory, gives back
        /// what was stashed, puts the player's own armor back on and restores
        /// god and ghost mode. Then removes both stands and any test item
        /// lying nearby.
        /// </summary>
        private static void ArmorStandSwapCleanup(Player player, List<string> testNames, Inventory inv,
            List<ItemDrop.ItemData> ownArmor, List<ItemDrop.ItemData> stashed, List<ItemDrop.ItemData> given,
            GameObject standA, GameObject standB, Vector3 origin, bool wasGod, bool wasGhost)
        {
            // The two bypass flags are cleared before and outside the try, so they are reset even
            // if restoring the player throws.
            RunicLoadoutSwap_ArmorOnly.Bypass = false;
            RunicStand_SwapEquip_Timed.Bypass = false;
            try
            {
                // Inventory, gear and modes are restored only while the same player is still the
                // local one; stands and drops are removed either way.
                if (player != null && Player.m_localPlayer == player)
                {
                    // Player's ClearActionQueue is looked up by name through Harmony's AccessTools
                    // and invoked before any item is removed or equipped below.
                    AccessTools.Method(typeof(Player), "ClearActionQueue").Invoke(player, null);
                    foreach (ItemDrop.ItemData item in given)
                    {
                        // Items in the given list may no longer be in the inventory, so only those
                        // still present are removed.
                        if (item != null && inv.ContainsItem(item))
                            inv.RemoveItem(item);
                    }
                    // Matches are gathered into a separate list first, so nothing is removed from
                    // the inventory while GetAllItems is being enumerated.
                    List<ItemDrop.ItemData> leftover = new List<ItemDrop.ItemData>();
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        // Matching by AsName also catches test items that are not the exact
                        // objects in the given list.
                        if (testNames.Contains(AsName(item)))
                            leftover.Add(item);
                    }
                    foreach (ItemDrop.ItemData item in leftover)
                    {
                        // An equipped item is unequipped before removal, so the player is not left
                        // wearing an item that has left the inventory.
                        if (player.IsItemEquiped(item))
                            player.UnequipItem(item, false);
                        inv.RemoveItem(item);
                    }
                    // Unstash runs only when something was stashed, and its returned text is
                    // logged.
                    if (stashed.Count > 0)
                        Log("armorstandswap: " + CraftyBoxTest.Unstash(inv, stashed));
                    // Own armor is re-equipped only if it is back in the inventory, for example
                    // after Unstash, and not already worn; missing pieces stay off.
                    foreach (ItemDrop.ItemData item in ownArmor)
                    {
                        if (inv.ContainsItem(item) && !player.IsItemEquiped(item))
                            player.EquipItem(item, false);
                    }
                    player.SetGodMode(wasGod);
                    player.SetGhostMode(wasGhost);
                }
            }
            catch (Exception e)
            {
                // A failure while restoring is only logged, so the stands and loose drops below
                // are still removed.
                Log("WARN armorstandswap: cleanup: " + e.Message);
            }
            Kill(standA);
            Kill(standB);
            try
            {
                // Every active ItemDrop is scanned, but one is destroyed only if its prefab name
                // is a test name and it lies within 15 m of origin; a matching drop 20 m away is
                // kept.
                foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
                {
                    if (drop != null && testNames.Contains(Utils.GetPrefabName(drop.gameObject))
                        && Vector3.Distance(drop.transform.position, origin) < 15f)
                        Kill(drop.gameObject);
                }
            }
            catch (Exception) { }
            Log("armorstandswap: cleaned up (stands and every test item removed, the player's own armor back on)");
        }

        /// <summary>
        /// "bosstest &lt;prefab&gt;": the boss's effective health multiplier is
        /// measured with one, two and three players forced, against
        /// health_mult plus the group extras from the balance file; then the
        /// same blunt hit on the player from the boss and from a Greyling
        /// control must differ by damage_mult.
        /// </summary>
        private static IEnumerator BossTest(string prefab)
        {
            Player p = Player.m_localPlayer;
            string name = "bosstest " + prefab;
            // A missing enabled flag counts as on. health_mult defaults to 1.25 and is floored at
            // 0.1, and group_extras is a comma list that defaults to "0.30".
            bool enabled = PrireTo.BalanceExtra.Flag("bosses", "enabled", true);
            float healthMult = Mathf.Max(0.1f, PrireTo.BalanceExtra.Num("bosses", "health_mult", 1.25f));
            string[] groupExtras = PrireTo.BalanceExtra.Str("bosses", "group_extras", "0.30").Split(',');
            // expected[i] is for i+1 players: health_mult plus the first i extras, with the last
            // extra reused when the list is short. Defaults give 1.25, 1.55 and 1.85, while
            // "0.30,0.20" gives 1.25, 1.55 and 1.75. An entry that fails to parse adds nothing.
            float[] expected = new float[3];
            for (int i = 0; i < 3; i++)
            {
                expected[i] = healthMult;
                for (int j = 0; j < i; j++)
                {
                    float extra;
                    if (float.TryParse(groupExtras[Mathf.Min(j, groupExtras.Length - 1)].Trim(),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out extra))
                        expected[i] += extra;
                }
            }
            // When bosses are disabled, the expected values are still computed but ignored; the
            // checks below use 1.0.
            if (!enabled)
                Log(name + ": [bosses] enabled = false - expecting vanilla (x1.00)");
            // The same point 25 m ahead and 2 m up is used for every boss spawn here and in the
            // hit test below.
            Vector3 at = p.transform.position + Fwd(p) * 25f + Vector3.up * 2f;
            float[] measured = new float[3];
            bool ok = true;
            try
            {
                // Each forced count gets a freshly spawned boss, so damage from an earlier round
                // does not carry over.
                for (int n = 0; n < 3; n++)
                {
                    GameObject go = SpawnAt(prefab, at);
                    Character boss = go != null ? go.GetComponent<Character>() : null;
                    if (boss == null)
                    {
                        Fail(name, "no such boss prefab");
                        ok = false;
                        break;
                    }
                    FreezeAi(go);
                    Game.instance.SetForcePlayerDifficulty(n + 1);
                    yield return Rt(1f);
                    // BluntFactor is read off this boss and folded into the measurement, so the
                    // blunt modifier it returns does not show up as extra health.
                    float blunt = BluntFactor(boss);
                    float before = boss.GetHealth();
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = 100f;
                    hit.m_point = boss.transform.position;
                    hit.SetAttacker(p);
                    boss.Damage(hit);
                    yield return Rt(0.5f);
                    float took = before - boss.GetHealth();
                    // Measured multiplier = 100 × blunt factor × world player-damage rate ÷ health
                    // lost; blunt 1.0, rate 1.0 and 80 health lost give 1.25. A loss of 0.01 or
                    // less gives NaN, which fails its check.
                    measured[n] = took > 0.01f ? 100f * blunt * Game.m_playerDamageRate / took : float.NaN;
                    Log(name + ": isBoss " + boss.IsBoss() + ", " + (n + 1) + " player(s) forced (game says "
                        + Game.instance.GetPlayerDifficulty(boss.transform.position) + "), blunt factor " + N(blunt, "0.00")
                        + ", world player-damage rate x" + N(Game.m_playerDamageRate, "0.00") + ", 100 blunt took "
                        + N(took, "0.0") + " health (" + N(before, "0") + " -> " + N(boss.GetHealth(), "0") + ")");
                    Kill(go);
                    yield return Rt(0.3f);
                }
            }
            finally
            {
                // The forced player count is reset to 0 in finally, so it also happens when the
                // coroutine throws or is disposed early; any error from the reset is swallowed.
                try { Game.instance.SetForcePlayerDifficulty(0); } catch (Exception) { }
            }
            // The health checks run only when all three spawns succeeded.
            if (ok)
            {
                for (int n = 0; n < 3; n++)
                {
                    float want = enabled ? expected[n] : 1f;
                    // The tolerance is 4% of the expected value, so an expected 1.55 accepts 1.488
                    // to 1.612.
                    Check(name + " health x" + (n + 1) + " player(s)",
                        !float.IsNaN(measured[n]) && Mathf.Abs(measured[n] - want) <= 0.04f * want,
                        "effective health multiplier measured " + N(measured[n], "0.000") + ", expected " + N(want, "0.000")
                        + " (health_mult " + N(healthMult, "0.00") + " + group_extras "
                        + PrireTo.BalanceExtra.Str("bosses", "group_extras", "0.30") + ")");
                }
            }

            // God mode and the equipped items are saved here; the finally block below puts both
            // back.
            bool wasGod = p.InGodMode();
            List<ItemDrop.ItemData> worn = p.GetInventory().GetEquippedItems();
            GameObject bossGo = null;
            GameObject controlGo = null;
            try
            {
                // Gear is taken off so worn armor does not alter the two hits, and god mode is
                // switched off so the hits land at all.
                p.UnequipAllItems();
                p.SetGodMode(false);
                Feed(p);
                yield return Rt(1.2f);
                float maxHealth = p.GetMaxHealth();
                // The hit is 15% of max health, clamped to 2 to 20: max 25 gives 3.75, and max 200
                // gives 20.
                float damage = Mathf.Clamp(maxHealth * 0.15f, 2f, 20f);
                bossGo = SpawnAt(prefab, at);
                controlGo = SpawnAt("Greyling", at + Vector3.right * 6f);
                Character boss = bossGo != null ? bossGo.GetComponent<Character>() : null;
                Character control = controlGo != null ? controlGo.GetComponent<Character>() : null;
                if (boss == null || control == null)
                {
                    Fail(name, "could not spawn the boss and the Greyling control");
                    // yield break inside this try still runs the finally, which kills whichever of
                    // the two was spawned.
                    yield break;
                }
                FreezeAi(bossGo);
                FreezeAi(controlGo);
                yield return Rt(1f);
                float[] lost = new float[2];
                // Pass 0 is hit by the boss and pass 1 by the Greyling. Health is refilled before
                // each pass so both hits start from full.
                for (int k = 0; k < 2; k++)
                {
                    p.SetHealth(p.GetMaxHealth());
                    yield return Rt(0.4f);
                    float before = p.GetHealth();
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = damage;
                    hit.m_point = p.transform.position;
                    hit.SetAttacker(k == 0 ? boss : control);
                    p.Damage(hit);
                    yield return Rt(0.25f);
                    lost[k] = before - p.GetHealth();
                }
                // Exemption applies only when the local player is exempt and exempt_vanilla_hits
                // is on; then, as when disabled, a ratio of 1 is expected.
                bool exempt = SeasonExempt.LocalExempt
                    && PrireTo.BalanceExtra.Flag("bosses", "exempt_vanilla_hits", false);
                float wantRatio = !enabled || exempt ? 1f
                    : Mathf.Max(0f, PrireTo.BalanceExtra.Num("bosses", "damage_mult", 1.25f));
                // The tolerance is 3% of max(1, wantRatio): an expected 1.25 accepts 1.2125 to
                // 1.2875, and anything below 1 gets a fixed ±0.03. A Greyling hit that costs
                // nearly all of max health is flagged as capped.
                float ratio = lost[1] > 0.01f ? lost[0] / lost[1] : float.NaN;
                Check(name + " hit on player",
                    !float.IsNaN(ratio) && Mathf.Abs(ratio - wantRatio) <= 0.03f * Mathf.Max(1f, wantRatio),
                    N(damage, "0.0") + " blunt: from the boss " + N(lost[0], "0.00") + ", from a Greyling "
                    + N(lost[1], "0.00") + " -> ratio " + N(ratio, "0.000") + ", expected " + N(wantRatio, "0.000")
                    + (exempt ? " (this player is season-exempt)" : "") + "; max health " + N(maxHealth, "0")
                    + (lost[1] >= maxHealth - 1f ? " - CAPPED, the reading is not valid" : ""));
            }
            finally
            {
                // Restoring is wrapped in its own try, so one failing step, for example on an
                // object that was never spawned, only skips the steps after it.
                try
                {
                    Kill(bossGo);
                    Kill(controlGo);
                    p.SetHealth(p.GetMaxHealth());
                    foreach (ItemDrop.ItemData item in worn)
                        p.EquipItem(item, false);
                    p.SetGodMode(wasGod);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// "sparkproj": enemy fire projectiles are shot at a wall, one
        /// attacker at a time, until the spark counter moves or enough tries
        /// were made that a miss at the configured chance is below one in a
        /// thousand; at least one spark must have been thrown.
        /// </summary>
        private static IEnumerator SparkProj()
        {
            string name = "sparkproj";
            Player p = Player.m_localPlayer;
            List<GameObject> made = new List<GameObject>();
            FireEnv env = null;
            Vector3 origin = p.transform.position;
            try
            {
                // If FirePrecondition rejects the setup, yield break still runs the finally, so
                // ExitFire gets env.
                CamOff();
                env = EnterFire(1);
                if (!FirePrecondition(name, 1, env))
                    yield break;
                // The config is refreshed before it is read. Sparks switched off, zero chance or
                // zero count make this a skip, not a failure.
                AlroVel.EFCfg.Refresh();
                if (!AlroVel.EFCfg.EnemySparks || AlroVel.EFCfg.SparkChance <= 0f
                    || AlroVel.EFCfg.SparkCount <= 0)
                {
                    Skip(name, "enemy sparks are switched off in the balance file");
                    yield break;
                }
                Vector3 fwd = Fwd(p);
                WearNTear wall = SpawnWall(origin + fwd * 6f, -fwd);
                if (wall == null)
                {
                    Fail(name, "could not spawn the wall");
                    yield break;
                }
                made.Add(wall.gameObject);
                Vector3 center = CenterOf(wall.gameObject);
                // tries = ceil(ln 0.001 ÷ ln(1 − chance)), with chance capped at 0.99 and the
                // result clamped to 3..30. A chance of 0.25 gives ceil(24.01) = 25, and 0.5 gives
                // 10. A chance of 0.1 would need 66 tries and is cut to 30.
                int tries = Mathf.Clamp((int)Math.Ceiling(Math.Log(0.001)
                    / Math.Log(1d - Math.Min(AlroVel.EFCfg.SparkChance, 0.99f))), 3, 30);
                // Thrown is a running total, so only the change from this baseline counts.
                int thrownBefore = AlroVel.Sparks.Thrown;
                int attackers = 0;
                for (int i = 0; i < tries; i++)
                {
                    // A new attacker is spawned for each try, 16 m ahead. The shot starts 5 m in
                    // front of the wall's center and is aimed at that center, and each object goes
                    // into made for FireCleanup.
                    Character attacker = SpawnAttacker(origin + fwd * 16f + Vector3.up);
                    if (attacker == null)
                    {
                        Fail(name, "could not spawn the attacker");
                        yield break;
                    }
                    made.Add(attacker.gameObject);
                    Projectile shot = Shoot(attacker, center + fwd * 5f, center);
                    if (shot == null)
                    {
                        Fail(name, "no plain projectile prefab found");
                        yield break;
                    }
                    made.Add(shot.gameObject);
                    yield return Rt(0.9f);
                    attackers++;
                    // The loop stops on the first try that moves the counter; attackers records
                    // how many were used.
                    if (AlroVel.Sparks.Thrown > thrownBefore)
                        break;
                }
                int sparks = AlroVel.Sparks.Thrown - thrownBefore;
                Check(name + ": an enemy fire arrow on a wall throws sparks", sparks >= 1,
                    sparks + " spark(s) from " + attackers + " attacker(s) (chance "
                    + N(AlroVel.EFCfg.SparkChance, "0.00") + " each, up to " + tries + " tries); wall health "
                    + (wall != null ? N(wall.GetHealthPercentage(), "0.00") : "gone"));
            }
            finally
            {
                FireCleanup(origin, made);
                ExitFire(env);
            }
            // Hop runs only when the try finished normally; any yield break above ends the
            // coroutine right after the finally.
            IEnumerator hop = Hop(50f);
            while (hop.MoveNext())
                yield return hop.Current;
        }

        /// <summary>
        /// "sparkwall": a spark is thrown at a wall on a fresh chain, and fire
        /// must be on the wall within 25 seconds.
        /// </summary>
        private static IEnumerator SparkWall()
        {
            string name = "sparkwall";
            Player p = Player.m_localPlayer;
            List<GameObject> made = new List<GameObject>();
            FireEnv env = null;
            Vector3 origin = p.transform.position;
            try
            {
                CamOff();
                env = EnterFire(1);
                if (!FirePrecondition(name, 1, env))
                    yield break;
                Vector3 fwd = Fwd(p);
                WearNTear wall = SpawnWall(origin + fwd * 6f, -fwd);
                if (wall == null)
                {
                    Fail(name, "could not spawn the wall");
                    yield break;
                }
                made.Add(wall.gameObject);
                // The wall's id is kept because the polling below checks for fire by id through
                // PieceBurning.
                string wallId = IdOf(wall.gameObject);
                yield return Rt(1f);
                // Time.frameCount in the name gives each run its own chain name.
                AlroVel.ChainInfo chain = AlroVel.EF.NewChain("autotest-wall-" + Time.frameCount);
                if (chain == null)
                {
                    Fail(name, "EF.NewChain gave no chain at the Elder tier");
                    yield break;
                }
                // ThrowSpark adds what it spawns to made, so the cinder is removed with the rest
                // in FireCleanup.
                if (!ThrowSpark(wall.gameObject, fwd, chain, chain.Chain, made))
                {
                    Fail(name, "could not throw the spark (no cinder prefab)");
                    yield break;
                }
                // The wall is polled every 0.5 s against real time for up to 25 s; caught holds
                // the seconds until fire, and -1 means none was seen.
                float start = Time.realtimeSinceStartup;
                float caught = -1f;
                while (Time.realtimeSinceStartup - start < 25f)
                {
                    yield return Rt(0.5f);
                    if (PieceBurning(wallId))
                    {
                        caught = Time.realtimeSinceStartup - start;
                        break;
                    }
                }
                Check(name + ": a spark on a wall sets it alight", caught >= 0f,
                    caught >= 0f
                        ? "a building fire was attached to the wall " + N(caught, "0.0") + " s after the spark"
                        : "no fire on the wall after 25 s; wall health " + N(wall.GetHealthPercentage(), "0.00"));
            }
            finally
            {
                FireCleanup(origin, made);
                ExitFire(env);
            }
            // As in SparkProj, Hop is reached only on a normal finish, never after a failure's
            // yield break.
            IEnumerator hop = Hop(50f);
            while (hop.MoveNext())
                yield return hop.Current;
        }
    }
}
