using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // Takes over the terrain operations of this mod's smooth, level, restore, water and
    // square tools. Each one first checks access to the spot, the same protection that
    // placing builds gets.
    [HarmonyLib.HarmonyPatch(typeof(TerrainComp), "ApplyOperation")]
    static class TerrainComp_ApplyOperation_Smooth
    {
        /// <summary>
        /// Instance ID of the last terrain op handled; the same op arriving again is ignored, so
        /// one placement acts only once.
        /// </summary>
        static int s_lastOp = 0;

        /// <summary>
        /// Centre of the most recent restore, kept where other code can read it.
        /// </summary>
        internal static Vector3 LastRestorePos = Vector3.zero;

        [HarmonyPriority(50)]
        static bool Prefix(TerrainComp __instance, TerrainOp modifier)
        {
            // Without an op there is nothing to take over, so the game's own handling runs.
            if (modifier == null) return true;

            string name = Utils.GetPrefabName(modifier.gameObject.name);
            // The old merged smooth/level pieces do nothing any more.
            if (SizedTools.IsMerged(name)) return false;

            // Returning false in every branch below keeps the game's own operation from running as
            // well as this one.
            if (SquareSizes.IsAtm(name))
            {
                try { PlaceAtmSquare(modifier, name); }
                catch (Exception e)
                {
                    // On a failure the tool's own action would simply not happen at all.
                    LevelStone.Refused = true;
                    TerrainSmoothPlugin.Log.LogWarning("Square tool placement failed: " + e);
                }
                return false;
            }

            // Road pieces are handed to LevelStone, which decides whether the stock operation
            // still runs.
            if (name == "mud_road_v2" || name == "mud_road_v2_sq") return LevelStone.ForTerrainOp(modifier, name);

            bool restore = name == "zalnenex_restore_square";
            bool lvl = name == "zalnenex_level_4" || name == "zalnenex_level_8";

            int water = SmoothTool.WaterTool(name);
            bool square = name == "zalnenex_smooth_square" || restore || lvl || water >= 0;
            // Any other piece is not one of these tools and keeps its stock behaviour.
            if (!square && name != "zalnenex_smooth_round") return true;

            try
            {
                if (water >= 0) PlaceWater(modifier, water);
                else Place(modifier, name, square, restore, lvl ? SmoothTool.FixedHalf(name) : 0f);
            }
            catch (Exception e) { LevelStone.Refused = true; TerrainSmoothPlugin.Log.LogWarning("Smooth tool placement failed: " + e); }
            return false;
        }

        static void PlaceWater(TerrainOp modifier, int index)
        {
            // Same guard against a repeated op as in the other placement methods.
            int id = modifier.GetInstanceID();
            if (id == s_lastOp) return;
            s_lastOp = id;

            Vector3 pos = modifier.transform.position;
            // Pool size in metres halved, e.g. a 4 m pool gives half 2.
            float half = WaterPieces.Sizes[index] * 0.5f;
            pos.x = SmoothTool.Snap(pos.x);
            pos.z = SmoothTool.Snap(pos.z);
            // The water settles at the player's height plus the remembered offset.
            if (Player.m_localPlayer != null) pos.y = WaterHeight.Surface(Player.m_localPlayer);
            // 1.42 is about the square root of two, so the check covers the square's corners: half
            // 2 reaches 2.84.
            if (!PrivateArea.CheckAccess(pos, half * 1.42f, true))
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                // A pool refused by protection or by settling gives back its resources.
                RefundTar(index);
                return;
            }
            if (!WaterPieces.Place(index, pos))
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The water would not settle here.");
                RefundTar(index);
                return;
            }

            // Paint the ground beneath the pool on every heightmap it reaches.
            try
            {
                List<Heightmap> maps = new List<Heightmap>();
                // The extra metre also takes in heightmaps the pool only just touches.
                Heightmap.FindHeightmap(pos, half + 1f, maps);
                for (int i = 0; i < maps.Count; i++)
                {
                    TerrainComp tc = maps[i].GetAndCreateTerrainCompiler();
                    if (tc != null) PoolPaintOp.Send(tc, pos, half);
                }
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Pool ground paint not sent: " + e.Message); }
        }

        static void RefundTar(int index)
        {
            try
            {
                Player p = Player.m_localPlayer;
                Piece pc = SmoothTool.s_water[index] != null ? SmoothTool.s_water[index].GetComponent<Piece>() : null;
                // Nothing is given back under the no-cost cheat, since nothing was taken.
                if (p == null || pc == null || pc.m_resources == null || p.NoCostCheat()) return;
                foreach (Piece.Requirement res in pc.m_resources)
                {
                    if (res != null && res.m_resItem != null && res.m_amount > 0)
                        p.GetInventory().AddItem(res.m_resItem.gameObject.name, res.m_amount, 1, 0, 0L, "");
                }
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainSmooth: TerrainComp_ApplyOperation_Smooth.RefundTar", e); }
        }

        static void PlaceAtmSquare(TerrainOp modifier, string name)
        {
            int id = modifier.GetInstanceID();
            if (id == s_lastOp) return;
            s_lastOp = id;

            int size = SquareSizes.Size(name);
            float half = size * 0.5f;
            Vector3 pos = modifier.transform.position;
            // Snapping to the tool's own size keeps neighbouring squares edge to edge.
            pos.x = SquareSizes.Snap(pos.x, size);
            pos.z = SquareSizes.Snap(pos.z, size);

            // The worst the square can reach is its half-diagonal.
            if (!PrivateArea.CheckAccess(pos, half * 1.42f, true))
            {
                if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                LevelStone.Refused = true;
                return;
            }

            // The area's own heightmaps - a square wider than one area reaches into its
            // neighbours.
            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(pos, half + 1f, maps);

            // This piece restores the ground instead of shaping it.
            if (name == "remove_terrain_mods")
            {
                RestoreHere(maps, pos, half, "Reset ground");
                return;
            }

            // Either every patch can be sent or none is, so a square crossing two areas is never
            // half done.
            if (!CanSendAll(maps)) { NotSent(); return; }

            bool notSent = false;
            // 0 = path, 1 = paved, 2 = mud
            int kind = name == "path_v2_square" ? 0
                : name == "paved_road_v2_path_square" ? 1 : 2;
            // Target height is the op's height plus the piece's level offset, or zero offset
            // without settings.
            float y = modifier.transform.position.y
                + (modifier.m_settings != null ? modifier.m_settings.m_levelOffset : 0f);
            for (int i = 0; i < maps.Count; i++)
            {
                TerrainComp tc = maps[i].GetAndCreateTerrainCompiler();
                notSent |= tc == null || !SquareOp.Send(tc, pos, half, kind, y);
            }
            // Any patch that could not be sent means the square did not place.
            if (notSent) NotSent();
        }

        // Restores the ground under the square on every patch and clears a pool standing there.
        static void RestoreHere(List<Heightmap> maps, Vector3 pos, float half, string tool)
        {
            // Recorded before any check, so it is set even when the restore is refused.
            LastRestorePos = pos;

            // Every patch's ground must be owned by us before anything is changed.
            List<TerrainComp> all = new List<TerrainComp>();
            for (int i = 0; i < maps.Count; i++)
            {
                TerrainComp tc = maps[i].GetAndCreateTerrainCompiler();
                ZNetView v = tc != null ? RemoteOp.ViewOf(tc) : null;
                // A patch owned by someone else is claimed first.
                if (v != null && v.IsValid() && !v.IsOwner()) v.ClaimOwnership();
                if (v == null || !v.IsValid() || !v.IsOwner())
                {
                    TerrainSmoothPlugin.Log.LogWarning(tool + ": a ground patch of the square could not be claimed - not placed (nothing taken).");
                    NotSent();
                    return;
                }
                all.Add(tc);
            }
            // No heightmap under the square: the placement counts as refused.
            if (all.Count == 0) { LevelStone.Refused = true; return; }

            // The pool's heights are read before the ground is restored.
            float poolFloor, poolTop;
            // Read before restoring, because restoring changes the ground these heights come from.
            PoolClear.Heights(pos, out poolFloor, out poolTop);
            for (int i = 0; i < all.Count; i++) RestoreOp.ApplyHere(all[i], pos, half, 1f);
            PoolClear.Remove(pos, half, poolFloor, poolTop);
        }

        static void Place(TerrainOp modifier, string name, bool square, bool restore, float levelHalf)
        {
            int id = modifier.GetInstanceID();
            if (id == s_lastOp) return;
            s_lastOp = id;

            Vector3 pos = modifier.transform.position;
            // Priority: a fixed level size, then the square's own half size, then the radius from
            // the terrain tools' settings.
            float r = levelHalf > 0f ? levelHalf : square ? SquareSizes.Half(name) : AtmLink.CurrentRadius();
            float lvlY = modifier.transform.position.y;
            // Holding the point key (or the alternate place on a gamepad) keeps the point's own
            // height; otherwise the level tools settle at player level below.
            bool point = CalvaTec.PackKeys.PointHeld()
                || (Player.m_localPlayer != null && ZInput.IsGamepadActive()
                    && SizedTools.AltPlace(Player.m_localPlayer));
            // Level squares without the point key sit at the player's feet plus the level offset.
            if (levelHalf > 0f && Player.m_localPlayer != null && !point) lvlY = Player.m_localPlayer.transform.position.y + SizedTools.LevelOffset;
            // The smooth strength follows the Advanced Terrain Modifiers settings when present.
            float strength = AtmLink.CurrentStrength();
            int snapped = 0;
            if (square)
            {
                // Side rounded to whole metres and at least 1; a half of 1.3 gives side 3 and r
                // 1.5.
                snapped = Mathf.Max(1, Mathf.RoundToInt(r * 2f));
                pos.x = SquareSizes.Snap(pos.x, snapped);
                pos.z = SquareSizes.Snap(pos.z, snapped);
                r = snapped * 0.5f;
            }

            // A square is reached by its corners too, therefore the 1.42 here as in the
            // square tiles' own reach
            float reach = square ? r * 1.42f : r;
            if (!PrivateArea.CheckAccess(pos, reach, true))
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                // Only a refused restore is flagged; a refused smooth just does nothing.
                if (restore) LevelStone.Refused = true;
                return;
            }

            List<Heightmap> maps = new List<Heightmap>();
            // Half a metre of slack so heightmaps at the very edge are included.
            Heightmap.FindHeightmap(pos, r + 0.5f, maps);

            if (restore)
            {
                RestoreHere(maps, pos, r, "Restore ground");
            }
            else if (levelHalf > 0f)
            {
                PlaceLevelSquare(maps, pos, r, lvlY);
            }
            else
            {
                // The smooth is sent to every patch on a best-effort basis; a patch that cannot be
                // sent is skipped without a message.
                for (int i = 0; i < maps.Count; i++)
                {
                    TerrainComp tc = maps[i].GetAndCreateTerrainCompiler();
                    if (tc == null) continue;
                    SmoothOp.Send(tc, pos, r, strength, square);
                }
            }
        }

        // A Level square settles every patch to the same height. Every patch's ground must
        // be sendable before any patch is sent.
        static void PlaceLevelSquare(List<Heightmap> maps, Vector3 pos, float half, float levelY)
        {
            // Size label like "4x4", built with invariant culture so it reads the same on every
            // machine.
            int side = Mathf.RoundToInt(half * 2f);
            string size = side.ToString(System.Globalization.CultureInfo.InvariantCulture) + "x" + side.ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool[] sent = new bool[maps.Count];
            List<float[]> before = null;
            bool success = false;
            try
            {
                if (!CanSendAll(maps)) { NotSent(); return; }
                before = LevelStone.PlanLevelSquare(maps, pos, half, levelY);
                // A plan the player cannot afford places nothing.
                if (before != null && !LevelStone.Affordable(before, size)) return;
                // Sending stops at the first patch that fails; only `success` counts as placed.
                success = true;
                for (int i = 0; i < maps.Count; i++)
                {
                    TerrainComp tc = maps[i].GetAndCreateTerrainCompiler();
                    if (tc == null || !LevelOp.Send(tc, pos, half, levelY)) { success = false; break; }
                    sent[i] = true;
                }
            }
            catch (Exception e)
            {
                success = false;
                TerrainSmoothPlugin.Log.LogWarning("Level " + size + " placement failed before its stone was settled: " + e.Message);
            }
            // Only the patches whose cut actually went out may count toward the stone.
            if (before != null) try { LevelStone.SettleSent(before, sent, size); } catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Level " + size + " stone not settled: " + e.Message); }
            if (!success) NotSent();
        }

        // True only when every one of the tile's heightmaps has a TerrainComp whose ZNetView
        // is valid, so both halves of a cross-area square can be sent.
        static bool CanSendAll(List<Heightmap> maps)
        {
            // Zero heightmaps counts as not sendable.
            if (!RemoteOp.Ready || maps.Count == 0) return false;
            for (int i = 0; i < maps.Count; i++)
            {
                TerrainComp tc = maps[i].GetAndCreateTerrainCompiler();
                ZNetView v = tc != null ? RemoteOp.ViewOf(tc) : null;
                if (v == null || !v.IsValid()) return false;
            }
            return true;
        }

        // The square did not place - the ground refused, the placement failed, or its record
        // could not be settled: say so instead of simply doing nothing.
        static void NotSent()
        {
            // Flagged refused so the caller treats the placement as not taken.
            LevelStone.Refused = true;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The ground here can't be changed right now - try again.");
            TerrainSmoothPlugin.Log.LogWarning("Square / Level tool: a terrain message could not be sent - not placed (nothing taken).");
        }
    }
}
