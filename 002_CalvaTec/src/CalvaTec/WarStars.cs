using System;
using System.Collections.Generic;
using System.Linq;
using PrireTo;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    // War raids (several factions in one event): with war_even_stars on, every
    // non-captain side gets the level rule and star bonus of the lead side.
    internal static class WarStars
    {
        internal const string Sec = "star_scaling";

        // config text -> set of raid names, parsed again only when the text changes
        private static string s_listText;
        private static HashSet<string> s_list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // test-only switch: -1 = the config, 0/1 = off/on
        internal static int TestOn = -1;

        internal static bool On
        {
            get { return TestOn >= 0 ? TestOn == 1 : BalanceExtra.Flag(Sec, "war_even_stars", true); }
        }

        internal static bool IsWar(string raid)
        {
            string text = BalanceExtra.StrList(Sec, "war_raids", "");
            // The set is rebuilt only when the config text changes. The first call always parses,
            // because s_listText starts null.
            if (text != s_listText)
            {
                HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string part in text.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0) set.Add(name);
                }
                s_list = set;
                s_listText = text;
            }
            // A null or empty raid name is never a war raid. Names match without regard to case.
            return !string.IsNullOrEmpty(raid) && s_list.Contains(raid);
        }

        // a spawn block whose name ends in " captain"
        internal static bool IsCaptain(SpawnSystem.SpawnData d)
        {
            // Ordinal and case-sensitive. The name needs the leading space before "captain".
            return d != null && d.m_name != null && d.m_name.EndsWith(" captain", StringComparison.Ordinal);
        }

        // the lead side: the enabled non-captain block with the highest max_spawned;
        // on ties the earlier one
        internal static SpawnSystem.SpawnData Lead(List<SpawnSystem.SpawnData> list)
        {
            SpawnSystem.SpawnData best = null;
            if (list == null) return null;
            foreach (SpawnSystem.SpawnData d in list)
            {
                if (d == null || !d.m_enabled || d.m_prefab == null || IsCaptain(d)) continue;
                // Strict > keeps the earlier block on ties. Unlike RaidSize.Counts, day and night
                // flags are not checked here.
                if (best == null || d.m_maxSpawned > best.m_maxSpawned) best = d;
            }
            return best;
        }

        // The level rule and star bonus a spawn block would get on its own.
        internal sealed class Rule
        {
            internal int Min;
            internal int Max;
            internal float Cut;
            internal float Override;
            internal float Bonus;
            internal bool Active;
            internal string From;
        }

        internal static Rule Own(TalsaVan.StarCfg c, SpawnSystem.SpawnData d, Vector3 pos)
        {
            Rule r = new Rule();
            TalsaVan.StarInfo hit = TalsaVan.StarCore.Info(d.m_prefab);
            r.Min = d.m_minLevel;
            r.Max = hit.Included ? TalsaVan.StarCore.MaxLevel(hit, d.m_maxLevel) : d.m_maxLevel;
            // The center-distance cutoff is dropped only for an included prefab when the config
            // turns cutoffs off. Otherwise the block's own distance stays.
            r.Cut = d.m_levelUpMinCenterDistance > 0f && hit.Included && TalsaVan.StarCore.CutoffOff(c)
                ? 0f : d.m_levelUpMinCenterDistance;
            r.Override = d.m_overrideLevelupChance;
            r.Active = hit.Included;
            r.Bonus = hit.Included ? TalsaVan.StarCore.Bonus(c, hit, pos) : 0f;
            r.From = Utils.GetPrefabName(d.m_prefab);
            return r;
        }

        // the rule a war raid's side gets instead of its own: the lead's. null = no rule.
        internal static Rule For(TalsaVan.StarCfg c, RandomEvent ev, SpawnSystem.SpawnData d, Vector3 pos)
        {
            // Captains never get a rule, so they keep their own levels.
            if (!On || ev == null || d == null || d.m_prefab == null || IsCaptain(d)) return null;
            // The block must belong to the active raid's own list. The lead itself also gets a
            // rule, equal to its own.
            if (!IsWar(ev.m_name) || ev.m_spawn == null || !ev.m_spawn.Contains(d)) return null;
            SpawnSystem.SpawnData lead = Lead(ev.m_spawn);
            if (lead == null) return null;
            return Own(c, lead, pos);
        }

        // Apply the lead's rules in place and hand back the state Restore() undoes.
        internal static bool TryApply(TalsaVan.StarCfg c, SpawnSystem.SpawnData d, Vector3 pos,
            ref TalsaVan.StarCtx.Saved state)
        {
            Rule r;
            try { r = For(c, RaidSize.ActiveEvent(), d, pos); }
            catch (Exception e) { Quiet.Once("WarStars: rule", e); return false; }
            if (r == null) return false;

            // The block's values are saved before they are overwritten, and the state is handed
            // out before any change, so Restore always puts back the pre-war values.
            TalsaVan.StarCtx.Saved s = TalsaVan.StarCtx.Push();
            int min = d.m_minLevel, max = d.m_maxLevel;
            float cut = d.m_levelUpMinCenterDistance, ov = d.m_overrideLevelupChance;
            s.Restore = delegate
            {
                d.m_minLevel = min; d.m_maxLevel = max;
                d.m_levelUpMinCenterDistance = cut; d.m_overrideLevelupChance = ov;
            };
            state = s;

            d.m_minLevel = r.Min;
            d.m_maxLevel = r.Max;
            d.m_levelUpMinCenterDistance = r.Cut;
            d.m_overrideLevelupChance = r.Override;
            TalsaVan.StarCtx.Active = r.Active;
            TalsaVan.StarCtx.Bonus = r.Bonus;
            TalsaVan.StarCtx.Owner = null;
            return true;
        }
    }
}
