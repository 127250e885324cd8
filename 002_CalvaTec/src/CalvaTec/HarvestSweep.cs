using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using PrireTo;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec;

/// <summary>
/// One hand pick also picks up the pickables around it. Opt-in and bounded: the zalnenex balance must send
/// `[qol] harvest_radius: true`, and the radius is clamped (0.5..5 m) and the extras per press are
/// capped (<see cref="Harvest.MaxPerPress"/>). The trigger's own vanilla path is unchanged;
/// <see cref="Harvest.SkipPrefabs"/> and <see cref="Harvest.SkipItems"/> hold the pickables that are never swept.
/// </summary>
internal static class Harvest
{
    /// <summary>No more than this many extras per press - a sweep can reach dozens of pickables.</summary>
    internal const int MaxPerPress = 32;

    /// <summary>True while the chained picks of a sweep run.</summary>
    internal static bool Chaining;

    internal static bool HandPick;

    /// <summary>Pickables with a prefab name here are skipped from the radius sweep.</summary>
    internal static readonly HashSet<string> SkipPrefabs = new HashSet<string>(StringComparer.Ordinal) {
        "Pickable_DragonEgg", "goblin_totempole", "LuredFaderEmber",
        "Pickable_Swordpiece1", "Pickable_Swordpiece2", "Pickable_Swordpiece3",
        "Pickable_SurtlingCoreStand", "Pickable_BlackCoreStand", "Pickable_MoltenCoreStand", "Pickable_FrostCoreHanger",
        "Pickable_ForestCryptRemains01", "Pickable_ForestCryptRemains02", "Pickable_ForestCryptRemains03", "Pickable_ForestCryptRemains04",
        "Pickable_MountainRemains01_buried", "Pickable_MountainCaveCrystal", "Pickable_MountainCaveObsidian",
        "Pickable_Hairstrands01", "Pickable_Hairstrands02", "hanging_hairstrands",
        "Pickable_MeatPile", "Pickable_RoyalJelly", "Pickable_Fishingrod", "Pickable_Charredskull",
        "Pickable_Pot_Shard", "Pickable_VoltureEgg",
        "Pickable_DvergrMineTreasure", "Pickable_DvergrLantern", "Pickable_DvergrStein", "Pickable_DvergerThing",
        "Morkhalla_Eye1", "Morkhalla_Eye2", "Morkhalla_Eye3", "Morkhalla_Eye4",
        "Morkhalla_Eye5_gemstone", "Morkhalla_Eye6_gemstone", "Morkhalla_Eye7_gemstone",
    };

    /// <summary>Skip these by the pickable's item prefab name.</summary>
    internal static readonly HashSet<string> SkipItems = new HashSet<string>(StringComparer.Ordinal) {
        "DragonEgg", "GoblinTotem", "FaderEmber",
        "DyrnwynHiltFragment", "DyrnwynBladeFragment", "DyrnwynTipFragment",
        "SurtlingCore", "BlackCore", "MoltenCore", "FrostCore",
    };

    /// <summary>The trigger and the extras we asked for, with the time they were asked for.</summary>
    private static readonly Dictionary<Pickable, int> s_asked = new Dictionary<Pickable, int>(new RefEq());
    private static readonly List<Pickable> s_old = new List<Pickable>(); // the stale keys about to be removed
    private static readonly List<KeyValuePair<Pickable, float>> s_raw = new List<KeyValuePair<Pickable, float>>();
    private static readonly List<Pickable> s_targets = new List<Pickable>();
    private static int s_logged;
    private static readonly Collider[] s_hits = new Collider[512];
    private static int s_mask;
    private static int s_lastOn = -1;
    private static float s_lastR = -1f;

    /// <summary>How long a pickable already asked for is not asked for a second time.</summary>
    internal const int RecentMs = 3000;

    /// <summary>
    /// Whether a pickable is kept out of the sweep: no item, an aggravating pick, or a listed prefab or item.
    /// </summary>
    internal static bool Excluded(string prefab, string item, float aggravateRange)
    {
        // A missing item name is excluded. A null prefab name falls through to the item check.
        if (string.IsNullOrEmpty(item))
        {
            return true;
        }
        // Any positive aggravate range keeps a pickable out.
        if (aggravateRange > 0f)
        {
            return true;
        }
        if (prefab != null && SkipPrefabs.Contains(prefab))
        {
            return true;
        }
        return SkipItems.Contains(item);
    }

    /// <summary>
    /// Whether a pickable can be picked by the sweep.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // body in CanSweepInGame
    internal static bool CanSweep(Pickable pk)
    {
        return !ReferenceEquals(pk, null)
               && CanSweepInGame(pk);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool CanSweepInGame(Pickable pk)
    {
        // Unity's == null here also catches destroyed objects, which the ReferenceEquals check in
        // CanSweep lets through.
        if (pk == null || pk.m_itemPrefab == null || !pk.gameObject.activeInHierarchy)
        {
            return false;
        }
        if (pk.GetPicked() || pk.GetEnabled != 1)
        {
            return false;
        }
        var nv = pk.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid())
        {
            return false;
        }
        if (Excluded(Utils.GetPrefabName(pk.gameObject), pk.m_itemPrefab.name, pk.m_aggravateRange))
        {
            return false;
        }
        // Tar that prevents picking holds the vanilla pick off too.
        if (pk.m_tarPreventsPicking)
        {
            var flt = pk.GetComponent<Floating>();
            if (flt != null && flt.IsInTar())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// One vanilla pick of a pickable by the player.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void PickOne(Pickable pk, Player player, bool alt)
    {
        pk.Interact(player, repeat: false, alt);
    }

    /// <summary>True while a pickable was asked for less than <see cref="RecentMs"/> ago.</summary>
    internal static bool Recent(Pickable pk)
    {
        // TickCount wraps, but the difference of two ints stays right in the default unchecked
        // context. For example, at = int.MaxValue - 500 and now = int.MinValue + 499 give 1000 ms.
        return s_asked.TryGetValue(pk, out var at) && Environment.TickCount - at < RecentMs;
    }

    private static void Mark(Pickable pk)
    {
        int now = Environment.TickCount;
        // Pruning runs only past 512 entries, and only entries older than RecentMs go. Stale keys
        // are gathered in s_old first because a dictionary can't be changed while it is
        // enumerated.
        if (s_asked.Count > 512)
        {
            s_old.Clear();
            foreach (var e in s_asked)
            {
                if (now - e.Value >= RecentMs)
                {
                    s_old.Add(e.Key);
                }
            }
            foreach (var k in s_old)
            {
                s_asked.Remove(k);
            }
            s_old.Clear();
        }
        s_asked[pk] = now;
    }

    /// <summary>The vanilla E against a pickable - picked - then each pickable close by within the balance's r metres of it, nearest first to the cap. Only a pickable that can be swept (<see cref="CanSweep"/>) is ever picked.</summary>
    internal static void Sweep(Pickable trigger, Player player, bool alt)
    {
        // For example, a balance radius of 8 sweeps 5 m, and 0 sweeps 0.5 m.
        float r = Mathf.Clamp(Balance.Current.HarvestRadiusMeters, 0.5f, 5f);
        Mark(trigger); // so the trigger is not picked again as an extra.
        s_raw.Clear();
        Collect(trigger, r, s_raw);
        Choose(trigger, s_raw, r, MaxPerPress, s_targets);
        int n = 0;
        // Reset in finally so it never stays true after this sweep, even if the loop throws.
        Chaining = true;
        try
        {
            foreach (var pk in s_targets)
            {
                // Marked before the pick, so a pickable whose pick throws is still not retried for
                // RecentMs.
                Mark(pk);
                try
                {
                    PickOne(pk, player, alt);
                    n++;
                }
                catch (Exception e)
                {
                    Quiet.Once("Harvest: Pickable.Interact (chained)", e);
                }
            }
        }
        finally
        {
            Chaining = false;
            s_raw.Clear();
            s_targets.Clear();
        }
        // Only the first 3 sweeps that picked something are logged, and the third says so.
        if (n > 0 && s_logged < 3 && QualityOfLifePlugin.Log != null)
        {
            s_logged++;
            QualityOfLifePlugin.Log.LogInfo(
                "Harvest radius: picked " + n + " more within " + r.ToString("0.###", CultureInfo.InvariantCulture)
                + " m of " + Name(trigger) + (s_logged == 3 ? " (only the first 3 sweeps are logged)" : ""));
        }
    }

    /// <summary>Every pickable with a collider within r+1 metres of the trigger, with its squared distance to the trigger.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // body in CollectInGame
    internal static void Collect(Pickable trigger, float r, List<KeyValuePair<Pickable, float>> into)
    {
        CollectInGame(trigger, r, into);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CollectInGame(Pickable trigger, float r, List<KeyValuePair<Pickable, float>> into)
    {
        if (s_mask == 0)
        {
            // Computed once and cached. If no local player exists yet, the fallback layers stay in
            // use for the rest of the session. Only a zero result is recomputed.
            s_mask = Mask();
        }
        Vector3 p = trigger.transform.position;
        // nonalloc onto a fixed buffer; the exact radius is checked later.
        int n = Physics.OverlapSphereNonAlloc(p, r + 1f, s_hits, s_mask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            var h = s_hits[i];
            s_hits[i] = null; // not a leak; the buffer is reused next press
            if (h == null)
            {
                continue;
            }
            // One pickable with several colliders is added once per collider. Choose drops the
            // repeats.
            var c = h.GetComponentInParent<Pickable>();
            if (c == null)
            {
                continue;
            }
            into.Add(new KeyValuePair<Pickable, float>(c, (c.transform.position - p).sqrMagnitude));
        }
    }

    /// <summary>Player's own interact mask where reachable; else a fixed set of layers, without terrain and characters.</summary>
    private static int Mask()
    {
        int b = 0;
        try
        {
            var f = AccessTools.Field(typeof(Player), "m_interactMask");
            if (f != null && Player.m_localPlayer != null)
            {
                b = (int)f.GetValue(Player.m_localPlayer);
            }
        }
        catch (Exception e)
        {
            Quiet.Once("Harvest: Player.m_interactMask", e);
        }
        if (b == 0)
        {
            b = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
        }
        // Terrain and character layers are stripped even from the player's own mask.
        return b & ~LayerMask.GetMask("terrain", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
    }

    /// <summary>The nearest sweepable pickables within r metres of the trigger, at most cap of them.</summary>
    internal static void Choose(Pickable trigger, List<KeyValuePair<Pickable, float>> raw, float r, int cap, List<Pickable> into)
    {
        into.Clear();
        float r2 = r * r;
        // Sorts raw in place and ascending, so the cap keeps the nearest.
        raw.Sort(static (a, b) => a.Value.CompareTo(b.Value));
        var took = new HashSet<Pickable>(new RefEq());
        foreach (var kv in raw)
        {
            // The cap counts only accepted pickables, not candidates seen.
            if (into.Count >= cap)
            {
                break;
            }
            if (ReferenceEquals(kv.Key, null) || ReferenceEquals(kv.Key, trigger))
            {
                continue;
            }
            // The duplicate check runs first, so a repeated pickable never reaches the range,
            // Recent or CanSweep checks. Distances are squared: r = 2 compares against 4.
            if (!took.Add(kv.Key) || kv.Value > r2 || Recent(kv.Key))
            {
                continue;
            }
            if (!CanSweep(kv.Key))
            {
                continue;
            }
            into.Add(kv.Key);
        }
    }

    /// <summary>One log line when the harvest radius setting in force changes.</summary>
    internal static void LogSetting(Balance b)
    {
        int on = b.HarvestRadius ? 1 : 0;
        // s_lastOn starts at -1, so the first call always logs. A radius change while OFF also
        // logs a line.
        if (on == s_lastOn && b.HarvestRadiusMeters == s_lastR)
        {
            return;
        }
        // The state is saved before the log check, so a change seen while Log is null is never
        // logged later.
        s_lastOn = on;
        s_lastR = b.HarvestRadiusMeters;
        if (QualityOfLifePlugin.Log == null)
        {
            return;
        }
        if (b.HarvestRadius)
        {
            QualityOfLifePlugin.Log.LogInfo(
                "Harvest radius: ON - a hand pick also picks up to " + MaxPerPress + " pickables within "
                + b.HarvestRadiusMeters.ToString("0.###", CultureInfo.InvariantCulture)
                + " m ([qol] harvest_radius, balance from " + b.Source + ").");
        }
        else
        {
            QualityOfLifePlugin.Log.LogInfo("Harvest radius: OFF ([qol] harvest_radius is false or not in the balance from " + b.Source + ").");
        }
    }

    /// <summary>Its prefab name for a log line.</summary>
    private static string Name(Pickable pk)
    {
        try
        {
            return Utils.GetPrefabName(pk.gameObject);
        }
        catch (Exception)
        {
            // A name lookup failure must never break the log line.
            return "?";
        }
    }

    /// <summary>Compares pickables by reference rather than by Unity's object equality.</summary>
    private sealed class RefEq : IEqualityComparer<Pickable>
    {
        /// <summary>
        /// Identity only. Unity's overridden equality makes a destroyed pickable compare equal to
        /// null, so value equality could let destroyed keys collide or be looked up as null.
        /// </summary>
        public bool Equals(Pickable a, Pickable b) => ReferenceEquals(a, b);

        /// <summary>
        /// An identity hash, so it stays stable after the Unity object is destroyed.
        /// </summary>
        public int GetHashCode(Pickable p) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p);
    }
}
