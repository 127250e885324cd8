/*
 * Runs an in-game coroutine test of creature star levels, with reflection handles into the game's
 * spawners and a helper that spawns through the spawn system and reads back the level of the new
 * creature. ViaSpawnSystem compares the character set before and after a spawn, returns the first
 * new matching creature's level, and freezes and kills everything the spawn added. Run stores the
 * log and check callbacks in shared static fields, snapshots world keys and god mode, checks its
 * preconditions, and restores all of that in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TalsaVan;

internal static class StarScaleTest
{
    private const string Name = "starscale";

    private static Action<string> L = null!;
    private static Func<string, bool, string, bool> C = null!;

    private static string N(float f) => StarTestUtil.N(f);

    private static readonly MethodInfo s_ssSpawn = AccessTools.Method(typeof(SpawnSystem), "Spawn",
        new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) });

    private static readonly FieldInfo s_ssInstances = AccessTools.Field(typeof(SpawnSystem), "m_instances");

    private static readonly MethodInfo s_csSpawn = AccessTools.Method(typeof(CreatureSpawner), "Spawn");
    private static readonly MethodInfo s_saSpawnOne = AccessTools.Method(typeof(SpawnArea), "SpawnOne");
    private static readonly MethodInfo s_tsSpawn = AccessTools.Method(typeof(TriggerSpawner), "Spawn");
    private static readonly MethodInfo s_bowlSpawn = AccessTools.Method(typeof(OfferingBowl), "DelayedSpawnBoss");
    private static readonly FieldInfo s_bowlPoint = AccessTools.Field(typeof(OfferingBowl), "m_bossSpawnPoint");
    private static readonly FieldInfo s_tsNview = AccessTools.Field(typeof(TriggerSpawner), "m_nview");

    /// <summary>
    /// m_prefab is null when the scene lacks the prefab, and ViaSpawnSystem then returns 0 without
    /// spawning.
    /// </summary>
    private static SpawnSystem.SpawnData Data(string prefab, int min, int max, float cutoff) => new()
    {
        m_name = "zalnenex_starscale_" + prefab,
        m_enabled = true, m_prefab = ZNetScene.instance.GetPrefab(prefab),
        m_minLevel = min, m_maxLevel = max, m_levelUpMinCenterDistance = cutoff,
        m_overrideLevelupChance = -1f, m_spawnAtDay = true, m_spawnAtNight = true, m_huntPlayer = false,
    };

    private static SpawnSystem s_ss = null!;

    private static int ViaSpawnSystem(SpawnSystem.SpawnData d, Vector3 pos, bool evt, out bool eventMark)
    {
        eventMark = false;
        if (d.m_prefab == null || s_ss == null) return 0;
        // Only characters absent from this set count as spawned by this call.
        var before = new HashSet<Character>(Character.GetAllCharacters());
        s_ssSpawn.Invoke(s_ss, new object[] { d, pos, evt });
        int level = 0;
        // Iterates a copy so killing characters does not alter the collection being looped over.
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || before.Contains(c)) continue;
            // Only the first new character with a matching prefab name sets the level, so a spawn
            // yielding matches at levels 2 and 3 reports whichever is enumerated first. A result
            // of 0 means nothing matched.
            if (level == 0 && Utils.GetPrefabName(c.gameObject) == d.m_prefab.name)
            {
                level = c.GetLevel();
                var m = c.GetComponent<MonsterAI>();
                eventMark = m != null && m.IsEventCreature();
            }
            // Every new character is removed, matched or not, so later spawns start from a clean
            // set.
            StarTestUtil.Freeze(c.gameObject);
            StarTestUtil.Kill(c.gameObject);
        }
        return level;
    }

    private static int ViaSpawnSystem(SpawnSystem.SpawnData d, Vector3 pos) =>
        ViaSpawnSystem(d, pos, false, out _);

    /// <summary>
    /// Joins with invariant digits, so [1, 2, 3] becomes "1,2,3" regardless of locale.
    /// </summary>
    private static string Levels(List<int> l)
    {
        var s = new List<string>();
        foreach (int x in l) s.Add(x.ToString(CultureInfo.InvariantCulture));
        return string.Join(",", s.ToArray());
    }

    internal static IEnumerator Run(Action<string> log,
        Func<string, bool, string, bool> check, Action<string, string> skip)
    {
        L = log; C = check;
        Player p = null!;
        var elites = new[] { "Greydwarf_Elite", "Troll_Elite", "BlobElite", "Wraith_Elite" };
        // Snapshots these world keys so the finally block can restore them.
        var snap = StarTestUtil.Snap(null, null, "9001", "9005", "9005r", "9006", "9007");
        var undos = new List<Action>();
        var trash = new List<GameObject>();
        bool wasGod = StarCore.GodPaused;
        try
        {
        yield return TestMain.Settle(0.5f);
        p = Player.m_localPlayer;
        // Skipping still runs the finally block, so state is restored.
        if (p == null) { skip(Name, "no player"); yield break; }
        var anyStar = false;
        foreach (var e in elites)
            if (ZNetScene.instance.GetPrefab(e) != null) { anyStar = true; break; }
        if (!anyStar) { skip(Name, "no eligible world prefab"); yield break; }
        } finally {
        StarCore.TestForceChance = -1f;
        // Undo actions run in reverse order of registration, and a failing undo does not stop the
        // rest.
        for (int a = undos.Count - 1; a >= 0; a--) { try { undos[a](); } catch (Exception) { } }
        snap.Restore();
        foreach (var g in trash) StarTestUtil.Kill(g);
        StarCore.Invalidate();
        // God mode is restored only if the same player is still local.
        if (p != null && Player.m_localPlayer == p) p.SetGodMode(wasGod);
        L("starscale: world keys after: " + snap.Describe() + " (restored)");
        }
    }
}
