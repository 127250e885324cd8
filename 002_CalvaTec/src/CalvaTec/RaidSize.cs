using System;
using System.Collections.Generic;
using System.Linq;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    // Raid creatures drop by their raid's size.
    //
    // Every creature that becomes an event creature while a raid runs is stamped with
    // the raid's size (see RaidSize.Count). Its drop rates are then scaled by that size:
    // a small raid is worth more per kill, a big one less (RaidSize.Factor).
    internal static class RaidSize
    {
        // [drop_rates] section; raid_size_count picks how a raid's size is counted:
        // first_tick (default) | first_groups | max_sum.
        internal const string Sec = "drop_rates";

        // ZDO int stamped on a raid creature's net object: the raid's size.
        internal const string SizeKey = "zalnenex_raidsize";

        // test override for the active raid
        internal static RandomEvent TestEvent;

        // test override for the size: >=0 replaces the stamped size in LootFactor
        internal static int TestSize = -1;

        internal static RandomEvent ActiveEvent()
        {
            if (TestEvent != null) return TestEvent;
            if (RandEventSystem.instance != null) return RandEventSystem.instance.GetActiveEvent();
            return null;
        }

        internal static string Method
        {
            // Any value other than max_sum or first_groups counts as first_tick.
            get { return BalanceExtra.Str(Sec, "raid_size_count", "first_tick").Trim().ToLowerInvariant(); }
        }

        // a SpawnData's mean group, capped by its max spawned
        internal static float Group(SpawnSystem.SpawnData d)
        {
            int lo = Mathf.Max(0, d.m_groupSizeMin);
            int hi = Mathf.Max(lo, d.m_groupSizeMax);
            float mean = (lo + hi) * 0.5f;
            // A cap of 0 or less means no cap here, so 100 is used. Example: groups 2-4 with cap
            // 12 gives 3.
            return Mathf.Min(mean, d.m_maxSpawned > 0 ? d.m_maxSpawned : 100f);
        }

        internal static bool Counts(SpawnSystem.SpawnData d)
        {
            return d != null && d.m_enabled && d.m_prefab != null && (d.m_spawnAtDay || d.m_spawnAtNight);
        }

        // the raid's size by the method: max_sum adds each block's cap, first_groups its
        // mean group, otherwise (first_tick) the expected spawns per tick up to the cap
        internal static int Count(List<SpawnSystem.SpawnData> list, string method)
        {
            if (list == null) return 0;
            float n = 0f;
            bool any = false;
            foreach (SpawnSystem.SpawnData d in list)
            {
                if (Counts(d))
                {
                    any = true;
                    float group = Group(d);
                    // The spawn chance is a percent, so 80 gives 0.8. Values outside 0-100 are
                    // clamped.
                    float fill = Mathf.Clamp01(d.m_spawnChance / 100f);
                    if (method == "max_sum")
                    {
                        n += d.m_maxSpawned > 0 ? d.m_maxSpawned : group;
                    }
                    else if (method == "first_groups")
                    {
                        n += group;
                    }
                    else
                    {
                        // A block with no cap gets one tick, so it adds its expected group once.
                        // Example: cap 12, groups 2-4, chance 100 gives ticks of 3 until the total
                        // is 12.
                        int ticks = d.m_maxSpawned > 0 ? d.m_maxSpawned : 1;
                        for (int i = 0; i < ticks; i++)
                        {
                            // n is the running total over all blocks, so a block stops once the
                            // total reaches its own cap, and a later block whose cap is already at
                            // or below the total adds nothing. The small tolerance lets a float
                            // total of exactly the cap stop the loop.
                            if (d.m_maxSpawned > 0 && n >= d.m_maxSpawned - 0.0001f) break;
                            n += fill * group;
                        }
                    }
                }
            }
            // No counted block gives 0, which Factor treats as no scaling.
            if (!any) return 0;
            // A raid with any counted block is at least size 1, even when chances round its total
            // to 0. Mathf.RoundToInt rounds halves to even, so 6.5 becomes 6.
            return Mathf.Max(1, Mathf.RoundToInt(n));
        }

        internal static int Count(RandomEvent ev)
        {
            if (ev == null) return 0;
            return Count(ev.m_spawn, Method);
        }

        // the drop rate multiplier for a raid of the given size; size 0 = 1
        internal static float Factor(int size)
        {
            float center = BalanceExtra.Num(Sec, "raid_size_base", 6f);
            float step = Mathf.Max(0f, BalanceExtra.Num(Sec, "raid_size_step", 0.04f));
            float floor = Mathf.Clamp(BalanceExtra.Num(Sec, "raid_size_floor", 0.2f), 0f, 1f);
            // A non-positive size (no stamp, or no counted block) or a step of 0 or less leaves
            // drops unscaled.
            if (size <= 0 || step <= 0f) return 1f;
            // 1 + step * (base - size), with the result held at or above floor. Defaults (base 6,
            // step 0.04, floor 0.2): size 1 is x1.2, 12 is x0.76, and 26 or more is x0.2.
            return Mathf.Clamp(1f + step * (center - size), floor, Mathf.Max(1f, 1f + step * center));
        }

        internal static float LootFactor(GameObject go)
        {
            // A TestSize of 0 or more skips the stamp. A creature with no valid net view, or one
            // never stamped, reads 0 and so gets factor 1.
            int size = TestSize;
            if (size < 0)
            {
                ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
                size = (view != null && view.IsValid()) ? view.GetZDO().GetInt(SizeKey, 0) : 0;
            }
            return Factor(size);
        }

        internal static string N(float f)
        {
            // Invariant culture keeps a decimal point in the text whatever the locale, with up to
            // three decimals.
            return f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // stamp every raid creature with the active raid's size once it becomes an event creature
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetEventCreature))]
    internal static class MonsterAI_SetEventCreature_RaidSize
    {
        private static void Postfix(MonsterAI __instance, bool despawn)
        {
            if (!despawn) return;
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Only the owner writes the ZDO.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // already stamped: keep the first size
                if (view.GetZDO().GetInt(RaidSize.SizeKey, 0) > 0) return;
                // With no active raid the count is 0, so nothing is written and the creature keeps
                // factor 1.
                int size = RaidSize.Count(RaidSize.ActiveEvent());
                if (size > 0) view.GetZDO().Set(RaidSize.SizeKey, size);
            }
            catch (Exception e) { Quiet.Once("RaidSize: stamp", e); }
        }
    }
}
