/*
 * Charges stone to the local player, or gives it back, when the levelling tools raise or cut
 * ground. Each candidate vertex becomes a point {before offset, after offset, area, patch index}.
 * Value prices these points, Check refuses a change the inventory can't cover, and Commit moves
 * whole stones and carries the fraction in RestoreStone.s_credit. On the per-swing path,
 * ForTerrainOp predicts the smooth pass with MeasureSmooth and settles it in one step. The square
 * tool instead calls PlanLevelSquare, then Affordable before sending, then SettleSent afterwards.
 * Ground.Vanilla is raised around each pricing step and reset in finally, even if it throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using CalvaTec;
using UnityEngine;

namespace AlbeVik
{
    // Flat ground takes stone from / gives stone back to the builder.
    internal static class LevelStone
    {
        internal const string VanillaName = "mud_road_v2";
        /// <summary>
        /// Active requires this to be true; this class only reads it.
        /// </summary>
        [ThreadStatic] internal static bool Placing;
        /// <summary>
        /// Set when Check refuses; nothing here clears it.
        /// </summary>
        [ThreadStatic] internal static bool Refused;

        private static readonly FieldInfo f_init   = AccessTools.Field(typeof(TerrainComp), "m_initialized");
        private static readonly FieldInfo f_hmap   = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly FieldInfo f_width  = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo f_level  = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo f_smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        /// <summary>
        /// Resolved lazily by SmoothDelta; s_smInit makes that lookup run once even when it finds
        /// nothing.
        /// </summary>
        private static FieldInfo f_smTotal;
        private static bool s_smInit, s_warned;
        /// <summary>
        /// Cache of the last op's instance ID and its result for ForTerrainOp.
        /// </summary>
        private static int s_lastOp;
        private static bool s_lastOk = true;

        private static bool Active()
        {
            Player p = Player.m_localPlayer;
            // Every condition must hold. A DigStonePerSwing of 0 or less switches charging off,
            // and a player with the no-cost cheat never pays.
            return Placing && p != null && ObjectDB.instance != null &&
                   TerrainCost.LevelStoneOn && Balance.Current.DigStonePerSwing > 0 && !p.NoCostCheat();
        }

        // The hook point: true = carry on / buy the swing, false = it's not paid for so
        // TerrainOp skips the smooth pass as well. Memoised per op because every terrain
        // component the tool touches calls back in.
        internal static bool ForTerrainOp(TerrainOp modifier, string name)
        {
            int id = modifier.GetInstanceID();
            // A repeat call for the same op returns the cached answer without charging again.
            if (id == s_lastOp) return s_lastOk;
            // Reset to true before the work so that an inactive feature or an exception lets the
            // tool carry on.
            s_lastOp = id; s_lastOk = true;
            try
            {
                if (!Active()) return true;
                var pts = new List<float[]>();
                MeasureSmooth(modifier, name, pts);
                // The size string only labels the log line: "round" for the vanilla tool, "2x2"
                // for anything else.
                s_lastOk = Settle(pts, name == VanillaName ? "round" : "2x2");
            }
            catch (Exception e)
            {
                if (!s_warned) { s_warned = true; TerrainSmoothPlugin.Log.LogWarning("Level ground stone: " + e.Message); }
                s_lastOk = true;  // the feature must never stop the tool
            }
            return s_lastOk;
        }

        // What the square tool's levelling would move over a plot, covering current heightmaps and
        // the ones it's about to create. null = not on, nothing to show.
        internal static List<float[]> PlanLevelSquare(List<Heightmap> maps, Vector3 pos, float half, float height)
        {
            // A null result tells the caller there is nothing to charge.
            if (!Active()) return null;
            var pts = new List<float[]>(); var seen = new HashSet<long>();
            float floor = DigDepth.Floor();
            for (int h = 0; h < maps.Count; h++)
            {
                TerrainComp tc = maps[h].GetAndCreateTerrainCompiler();
                if (!(Arrays(tc, out Heightmap hm, out float[] level, out float[] smooth, out int width))) continue;
                int vw = width + 1;
                Vector3 org = hm.transform.position;
                // The target height made relative to this heightmap's origin.
                float d = height - org.y;
                for (int y = 0; y <= width; y++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        // The grid centre is index width/2; e.g. with width 64 and scale 1, x = 0
                        // lies 32 m west of the origin.
                        float wx = org.x + (x - width / 2) * hm.m_scale, wz = org.z + (y - width / 2) * hm.m_scale;
                        // The 0.01 m tolerance keeps vertices lying exactly on the square's edge
                        // despite float error.
                        if (Mathf.Abs(wx - pos.x) > half + 0.01f || Mathf.Abs(wz - pos.z) > half + 0.01f) continue;
                        int i = y * vw + x;
                        // A vertex's current offset is its level delta plus its smooth delta.
                        float old = level[i] + smooth[i];
                        // The new offset is the old one plus the gap between the target and the
                        // current ground height. For example, old 0, ground 2 and target 5 give 3.
                        // The result is clamped between the dig floor and 8.
                        float to = Mathf.Clamp(old + d - hm.GetHeight(x, y), floor, 8f);
                        // h is stored as the patch index so SettleSent can keep only the
                        // heightmaps that were sent.
                        Add(pts, seen, hm, width, x, y, old, to, h);
                    }
                }
            }
            return pts;
        }

        // Same stone, up front: one prompt before the square tool is used instead of one per
        // vertex.
        internal static bool Affordable(List<float[]> pts, string size)
        {
            // Ground.Vanilla takes the exemption flag only while Check runs.
            Ground.Vanilla = SeasonExempt.LocalExempt;
            try { return Check(pts, size); }
            finally { Ground.Vanilla = false; }
        }

        // What the square the player sent actually adjusted: the builder only pays for the part
        // that got there.
        internal static void SettleSent(List<float[]> pts, bool[] sent, string size)
        {
            var kept = new List<float[]>();
            for (int i = 0; i < pts.Count; i++)
            {
                int h = (int)pts[i][3];
                // Points whose patch index falls outside sent are dropped.
                if (h >= 0 && h < sent.Length && sent[h]) kept.Add(pts[i]);
            }
            if (kept.Count == 0) return;
            Ground.Vanilla = SeasonExempt.LocalExempt;
            // The log label notes when only part of the square arrived.
            try { Commit(kept, size + (kept.Count < pts.Count ? ", sent part only" : "")); }
            finally { Ground.Vanilla = false; }
        }

        // Where the smooth pass will put the ground in this op: vertices within the smooth
        // radius move towards the tool's level, weighted by distance and smooth power.
        private static void MeasureSmooth(TerrainOp modifier, string name, List<float[]> pts)
        {
            TerrainOp.Settings st = modifier.m_settings;
            // Live settings registered under the name's stable hash override the modifier's own
            // copy.
            if (ObjectDB.instance.TryGetTerrainOp(name.GetStableHashCode(), out TerrainOp live) && live != null && live.m_settings != null)
                st = live.m_settings;
            // Without smoothing no points are added, so Settle prices nothing and allows the
            // swing.
            if (st == null || !st.m_smooth) return;
            // The square tool's own op moves just the vertices next to the tip straight to the tip
            // height.
            bool dot = name == "mud_road_v2_sq";
            Vector3 tip = modifier.transform.position + Vector3.up * st.m_levelOffset;
            // Radius with the offset added, kept between 0.5 and max(0.5, AtmMaxRadius).
            float rad = Mathf.Clamp(st.m_smoothRadius + TerrainCost.AtmOffset(), 0.5f, Mathf.Max(0.5f, TerrainCost.AtmMaxRadius()));
            float power = st.m_smoothPower;
            if (AtmLink.Present) power = Mathf.Clamp(power + SmoothDelta(), 1f, 30f);
            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(modifier.transform.position, modifier.GetRadius(), maps);
            var seen = new HashSet<long>();
            for (int h = 0; h < maps.Count; h++)
            {
                TerrainComp tc = maps[h].GetAndCreateTerrainCompiler();
                if (!(Arrays(tc, out Heightmap hm, out float[] level, out float[] smooth, out int width))) continue;
                int vw = width + 1;
                float dy = tip.y - hm.transform.position.y;
                hm.WorldToVertex(tip, out int px, out int py);
                // Radius in vertex units; e.g. a rad of 4 at scale 1 gives wr 4 and scans ±4
                // vertices.
                float wr = dot ? 1f : rad / hm.m_scale;
                int rv = dot ? 1 : Mathf.CeilToInt(wr);
                for (int y = Mathf.Max(0, py - rv); y <= Mathf.Min(width, py + rv); y++)
                {
                    for (int x = Mathf.Max(0, px - rv); x <= Mathf.Min(width, px + rv); x++)
                    {
                        float d = hm.GetHeight(x, y), dif;
                        if (dot) dif = dy - d;
                        else
                        {
                            float dist = Vector2.Distance(new Vector2(px, py), new Vector2(x, y));
                            if (dist > wr) continue;
                            float s = dist / wr;
                            // Falloff: with dist 2, wr 4 and power 3, s is 0.125, so the vertex
                            // moves 87.5% of the way to the tip.
                            s = power == 3f ? s * s * s : Mathf.Pow(s, power);
                            dif = Mathf.Lerp(d, dy, 1f - s) - d;
                        }
                        int i = y * vw + x;
                        float before = level[i] + smooth[i];
                        // Only the smooth delta changes, clamped to [-1, 1] as the prediction of
                        // the pass.
                        float to = level[i] + Mathf.Clamp(smooth[i] + dif, -1f, 1f);
                        Add(pts, seen, hm, width, x, y, before, to, h);
                    }
                }
            }
        }

        private static float SmoothDelta()
        {
            if (!s_smInit)
            {
                s_smInit = true;
                var t = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
                f_smTotal = t != null ? AccessTools.Field(t, "lastTotalSmoothDelta") : null;
            }
            // Reads a static field; on failure, Quiet.Once logs and the delta is 0.
            try { return f_smTotal != null ? (float)f_smTotal.GetValue(null) : 0f; }
            catch (Exception e) { Quiet.Once("TerrainSmooth: LevelStone.SmoothDelta", e); return 0f; }
        }

        private static bool Arrays(TerrainComp tc, out Heightmap hm, out float[] level, out float[] smooth, out int width)
        {
            hm = null; level = null; smooth = null; width = 0;
            // If any reflected field is missing, the heightmap is skipped.
            if (tc == null || f_init == null || f_hmap == null || f_width == null ||
                f_level == null || f_smooth == null) return false;
            if (!(bool)f_init.GetValue(tc)) return false;
            hm = f_hmap.GetValue(tc) as Heightmap;
            level = f_level.GetValue(tc) as float[];
            smooth = f_smooth.GetValue(tc) as float[];
            width = (int)f_width.GetValue(tc);
            // The vertex grid has (width+1)² entries; e.g. width 64 gives 4225.
            int n = (width + 1) * (width + 1);
            return hm != null && level != null && smooth != null && level.Length >= n && smooth.Length >= n;
        }

        // Shared seam points snap to a half-metre grid, so seam vertices count and pay once.
        // {before, after, world area of the vertex square, giving patch}
        private static void Add(List<float[]> pts, HashSet<long> seen, Heightmap hm, int width, int x, int y, float o, float t, int patch)
        {
            Vector3 org = hm.transform.position;
            // Doubling and rounding snaps the world position to 0.5 m, so the same seam vertex on
            // two heightmaps gets one key.
            long kx = Mathf.RoundToInt((org.x + (x - width / 2) * hm.m_scale) * 2f);
            long kz = Mathf.RoundToInt((org.z + (y - width / 2) * hm.m_scale) * 2f);
            // x goes into the high 32 bits. z is masked so that a negative value's sign extension
            // can't overwrite x.
            if (!seen.Add((kx << 32) ^ (kz & 0xffffffffL))) return;
            pts.Add(new[] { o, t, hm.m_scale * hm.m_scale, patch });
        }

        private static bool Settle(List<float[]> pts, string size)
        {
            Ground.Vanilla = SeasonExempt.LocalExempt;
            try
            {
                if (!Check(pts, size)) return false;
                Commit(pts, size);
                return true;
            }
            finally { Ground.Vanilla = false; }
        }

        private static void Value(List<float[]> pts, out float cost, out float pay, out float fillV, out float cutV)
        {
            // dead is the free band; changes inside it cost nothing.
            float dead = TerrainCost.LevelFreeMetres, sr = Ground.StoneRate(0f), raise = TerrainCost.RaisedRate();
            cost = 0f; pay = 0f; fillV = 0f; cutV = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                float old = pts[i][0], nw = pts[i][1], area = pts[i][2], d = nw - old;
                // With a 0.1 m band, a 0.05 m change is free while exactly 0.1 m is priced, thanks
                // to the 0.0005 tolerance.
                if (Mathf.Abs(d) < dead - 0.0005f) continue;
                if (d > 0)
                {
                    // Fill above zero is charged at StoneRate, and fill below zero through
                    // StoneBetween; e.g. -1 to 2 charges 2 m above zero plus the 0–1 m depth band.
                    cost += area * sr * (Mathf.Max(0f, nw) - Mathf.Max(0f, old))
                          + Ground.StoneBetween(area, Mathf.Max(0f, -nw), Mathf.Max(0f, -old));
                    fillV += d * area;
                }
                else
                {
                    // Cut above zero is refunded at RaisedRate, and cut below zero through
                    // StoneBetween; LevelCutRate scales the whole refund afterwards.
                    pay += area * raise * (Mathf.Max(0f, old) - Mathf.Max(0f, nw))
                         + Ground.StoneBetween(area, Mathf.Max(0f, -old), Mathf.Max(0f, -nw));
                    cutV -= d * area;
                }
            }
            pay *= TerrainCost.LevelCutRate;
        }

        private static string Detail(string size, float cost, float pay, float fillV, float cutV)
        {
            return " (Level " + size + ": fill " + fillV.ToString("0.0", CultureInfo.InvariantCulture) +
                " m3 = " + cost.ToString("0.00", CultureInfo.InvariantCulture) + " stone, cut " +
                cutV.ToString("0.0", CultureInfo.InvariantCulture) + " m3 = " +
                pay.ToString("0.00", CultureInfo.InvariantCulture) + " stone";
        }

        // Fractions persist on the carry balance, only the whole part touches the stack.
        private static int Whole(float net)
        {
            // Rounds towards zero: 2.7 gives 2 and -2.7 gives -2.
            return net >= 0 ? Mathf.FloorToInt(net) : -Mathf.FloorToInt(-net);
        }

        private static bool Check(List<float[]> pts, string size)
        {
            Value(pts, out float cost, out float pay, out float fillV, out float cutV);
            // Nothing to charge or pay lets the change through.
            if (cost <= 0 && pay <= 0) return true;
            if (!Stone(out ItemDrop id, out GameObject prefab)) return true;
            Player p = Player.m_localPlayer;
            // Carried credit counts; e.g. credit 0.4 and cost 2.6 give -2.2, which needs 2 stone.
            int net = Whole(RestoreStone.s_credit + pay - cost);
            int have = p.GetInventory().CountItems(id.m_itemData.m_shared.m_name);
            if (net < 0 && have < -net)
            {
                p.Message(MessageHud.MessageType.Center, "Need " + (-net) + " stone to level here");
                TerrainSmoothPlugin.Log.LogInfo("Level ground: refused - needs " + (-net) + " stone, has " + have +
                    Detail(size, cost, pay, fillV, cutV) + ")");
                Refused = true;
                return false;
            }
            return true;
        }

        private static void Commit(List<float[]> pts, string size)
        {
            Value(pts, out float cost, out float pay, out float fillV, out float cutV);
            if (cost <= 0 && pay <= 0) return;
            if (!Stone(out ItemDrop id, out GameObject prefab)) return;
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            string sn = id.m_itemData.m_shared.m_name;
            float net = RestoreStone.s_credit + pay - cost;
            RestoreStone.s_credit = net;
            int whole = Whole(net);
            // Removal is capped at what the player holds. For example, a net of -3.2 with 1 stone
            // removes 1, and -2.2 carries over as debt.
            if (whole < 0) whole = -Mathf.Min(-whole, inv.CountItems(sn));
            if (whole < 0) inv.RemoveItem(sn, -whole);
            else if (whole > 0) RestoreStone.Give(p, inv, id, prefab, whole);
            // Whatever wasn't moved as whole stones, whether a fraction or uncovered debt, carries
            // forward.
            RestoreStone.s_credit = net - whole;
            if (whole != 0)
                p.Message(MessageHud.MessageType.TopLeft, (whole > 0 ? "+" : "-") + Mathf.Abs(whole) + " stone");
            TerrainSmoothPlugin.Log.LogInfo("Level ground: " +
                (pay >= cost ? "paid " + Mathf.Max(0, whole) : "charged " + Mathf.Max(0, -whole)) + " stone" +
                Detail(size, cost, pay, fillV, cutV) + ", " + RestoreStone.s_credit.ToString("0.00", CultureInfo.InvariantCulture) + " carried)");
        }

        private static bool Stone(out ItemDrop id, out GameObject prefab)
        {
            prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Stone") : null;
            id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Also requires a local player, since Check and Commit use one.
            return id != null && Player.m_localPlayer != null;
        }
    }
}
