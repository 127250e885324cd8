using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace AlbeVik
{
    // Sized terrain tools. The merged tools ("zalnenex_watertool", "zalnenex_level")
    // stand for a set of variants: water in the WaterPieces sizes, level as ATM's
    // Level ground (square) when it is loaded, plus Level 4x4 and Level 8x8. The
    // ghost is resized to the picked variant and the cost follows it. With the
    // QoL size key held the mouse wheel changes the size; the wheel alone changes
    // the height.
    internal static class SizedTools
    {
        internal const string WaterName = "zalnenex_watertool";
        internal const string LevelName = "zalnenex_level";
        internal const string AtmSquareName = "mud_road_v2_sq";

        internal const float LevelStep = 0.25f;   // height step on the wheel
        internal const float LevelMin = -2f, LevelMax = 2f;

        internal static int WaterSize;            // index into WaterPieces.Sizes
        internal static int LevelSize;            // index into the available Level variants
        internal static float LevelOffset;
        internal static bool Rebuilding;          // a ghost rebuild we caused (size
                                                  // cycling) - its Say is ours to show
        private static GameObject s_atmSquare;             // ATM's Level ground (square), found by name
        private static float s_atmNextLook = -10f;
        private static bool s_atmMissingLogged;
        private static readonly GameObject[] s_level = new GameObject[3];   // ATM square, Level 4x4, Level 8x8
        private static int s_levelCount;

        internal static readonly MethodInfo m_setupGhost =
            AccessTools.Method(typeof(Player), "SetupPlacementGhost");

        private static readonly FieldInfo f_queue = AccessTools.Field(typeof(MessageHud), "m_msgQeue");
        private static readonly HashSet<string> s_said = new HashSet<string>();
        private static bool s_queueWarned;

        internal static bool IsMerged(string name)
        {
            return name == WaterName || name == LevelName;
        }

        internal static bool IsWater(string name)
        {
            return name == WaterName || SmoothTool.WaterTool(name) >= 0;
        }

        internal static bool IsReplaced(string name)
        {
            return name == AtmSquareName || name == "zalnenex_level_4" || name == "zalnenex_level_8"
                || SmoothTool.WaterTool(name) >= 0;
        }

        // Shows a top-left message, first dropping our own earlier messages that
        // are still waiting in the queue, so only the latest one is shown.
        internal static void Say(string text)
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null || string.IsNullOrEmpty(text)) return;
            try
            {
                DropOurs(hud);
            }
            catch (Exception ex)
            {
                if (!s_queueWarned) { s_queueWarned = true; TerrainSmoothPlugin.Log.LogWarning("Sized tools: message queue not tidied: " + ex.Message); }
            }
            // The set of our own texts is kept small. Once it holds more than 64 entries it is
            // emptied, and after that an older queued message of ours can no longer be recognised
            // or dropped.
            if (s_said.Count > 64) s_said.Clear();
            s_said.Add(text);
            hud.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// The queue is reached by reflection through ToArray, Clear and Enqueue, so its element
        /// type is never named here. The queue is only rebuilt when at least one queued message is
        /// ours. The others are put back in their original order, so messages from other sources
        /// are kept.
        /// </summary>
        private static void DropOurs(MessageHud hud)
        {
            object queue = f_queue != null ? f_queue.GetValue(hud) : null;
            if (queue == null || s_said.Count == 0) return;
            Type qt = queue.GetType();
            Array items = qt.GetMethod("ToArray").Invoke(queue, null) as Array;
            if (items == null || items.Length == 0) return;
            FieldInfo ft = items.GetType().GetElementType().GetField("m_text",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ft == null) return;
            bool mine = false;
            foreach (object it in items)
                if (it != null && s_said.Contains(ft.GetValue(it) as string ?? "")) { mine = true; break; }
            if (!mine) return;
            qt.GetMethod("Clear").Invoke(queue, null);
            MethodInfo enq = qt.GetMethod("Enqueue");
            foreach (object it in items)
                if (it != null && !s_said.Contains(ft.GetValue(it) as string ?? ""))
                    enq.Invoke(queue, new[] { it });
        }

        // ATM's Level ground (square), looked up among the Hoe's build pieces and
        // then the scene's prefabs. While it is missing the lookup is retried at
        // most every 2 seconds, so a prefab that loads late is still found.
        private static GameObject AtmSquare()
        {
            if (s_atmSquare != null) return s_atmSquare;
            // While the prefab is missing, the lookup runs at most once every 2 seconds. Starting
            // at -10 lets the first call look straight away.
            if (Time.time < s_atmNextLook) return null;
            s_atmNextLook = Time.time + 2f;
            GameObject found = null;
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
            ItemDrop item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable bt = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_buildPieces : null;
            if (bt != null && bt.m_pieces != null)
            {
                foreach (GameObject gg in bt.m_pieces)
                    if (gg != null && gg.name == AtmSquareName) { found = gg; break; }
            }
            if (found == null && ZNetScene.instance != null)
                found = ZNetScene.instance.GetPrefab(AtmSquareName);
            // A prefab without a Piece or a TerrainOp is not cached, so it is looked for again on
            // a later call.
            if (found == null || found.GetComponent<Piece>() == null
                || found.GetComponent<TerrainOp>() == null)
                return null;     // not cached: looked up again later
            {
                s_atmSquare = found;
                TerrainOp op = found.GetComponent<TerrainOp>();
                TerrainSmoothPlugin.Log.LogInfo("Sized tools: Level sizes = ATM's Level ground (square) (level radius "
                    + (op.m_settings != null ? op.m_settings.m_levelRadius.ToString("0.##", CultureInfo.InvariantCulture) : "?")
                    + " m -> " + LevelLabel(found) + "), 4x4, 8x8.");
                return found;
            }
        }

        /// <summary>
        /// Rebuilds the list of Level variants on every call, since the ATM square can appear
        /// later. The order is always the ATM square, then 4x4, then 8x8, with only the ones that
        /// exist.
        /// </summary>
        internal static GameObject LevelVariant()
        {
            // The current pick is remembered before the rebuild. If the ATM square turns up and
            // everything shifts by one, LevelSize is moved so it still points at the same object.
            // For example, 8x8 at index 1 becomes index 2.
            GameObject cur = s_levelCount > 0
                ? s_level[Mathf.Clamp(LevelSize, 0, s_levelCount - 1)] : null;
            int n = 0;
            GameObject atm = AtmSquare();
            if (atm != null) s_level[n++] = atm;
            if (SmoothTool.Level4 != null) s_level[n++] = SmoothTool.Level4;
            if (SmoothTool.Level8 != null) s_level[n++] = SmoothTool.Level8;
            for (int i = n; i < s_level.Length; i++) s_level[i] = null;
            s_levelCount = n;
            // With no variants, the method returns null and LevelSize is left unchanged.
            if (n == 0) return null;
            if (cur != null && s_level[Mathf.Clamp(LevelSize, 0, n - 1)] != cur)
                for (int i = 0; i < n; i++) if (s_level[i] == cur) { LevelSize = i; break; }
            LevelSize = Mathf.Clamp(LevelSize, 0, n - 1);
            return s_level[LevelSize];
        }

        internal static bool LevelIsAtmSquare()
        {
            GameObject v = LevelVariant();
            return v != null && v == s_atmSquare;
        }

        internal static GameObject Variant(string merged)
        {
            if (merged == WaterName)
            {
                // This clamp also writes the value back, so an out-of-range WaterSize is corrected
                // for later calls.
                WaterSize = Mathf.Clamp(WaterSize, 0, SmoothTool.s_water.Length - 1);
                return SmoothTool.s_water[WaterSize];
            }
            if (merged == LevelName) return LevelVariant();
            return null;
        }

        /// <summary>
        /// The ATM square is always treated as half-width 1, which is a 2x2 m square, whatever its
        /// level radius.
        /// </summary>
        private static int AtmHalf(GameObject atm)
        {
            return 1;                        // ATM's Level ground (square) - 2x2 m
        }

        internal static float CurrentHalf(string merged)
        {
            if (merged == WaterName)
            {
                // The half-width is half the variant's width in metres. For example, a width of 4
                // gives 2.
                return WaterPieces.Sizes[Mathf.Clamp(WaterSize, 0, WaterPieces.Sizes.Length - 1)] * 0.5f;
            }
            GameObject level = (merged == LevelName) ? LevelVariant() : null;
            // When no Level variant exists, this falls back to the 4x4 footprint, which has a
            // half-width of 2.
            if (level == null) return 2f;
            if (level == SmoothTool.Level8) return 4f;
            if (level == SmoothTool.Level4) return 2f;
            return AtmHalf(level);             // ATM's square
        }

        // Size label of a Level variant.
        private static string LevelLabel(GameObject v)
        {
            if (v == SmoothTool.Level4) return "4x4";
            if (v == SmoothTool.Level8) return "8x8";
            // Because AtmHalf returns 1, m is 2 here and the label reads "2x2".
            int m = 2 * AtmHalf(v);
            if (m == 4 || m == 8) return "(square)";
            return m.ToString(CultureInfo.InvariantCulture) + "x" + m.ToString(CultureInfo.InvariantCulture);
        }

        // The piece's requirements as "amount item" text; empty when it has none.
        internal static string CostText(GameObject v)
        {
            Piece piece = v != null ? v.GetComponent<Piece>() : null;
            if (piece == null || piece.m_resources == null) return "";
            List<string> parts = new List<string>();
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Requirements with no item or with an amount of zero or less are left out of the
                // text.
                if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                parts.Add(req.m_amount.ToString(CultureInfo.InvariantCulture) + " "
                    + Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name).ToLowerInvariant());
            }
            return string.Join(", ", parts.ToArray());
        }

        internal static string Describe(string merged, bool withHeight)
        {
            if (merged == WaterName)
            {
                int m = (int)WaterPieces.Sizes[Mathf.Clamp(WaterSize, 0, WaterPieces.Sizes.Length - 1)];
                string label = m.ToString(CultureInfo.InvariantCulture);
                string cost = CostText(Variant(merged));
                return "Water " + label + "x" + label + (cost.Length > 0 ? " (" + cost + ")" : "")
                    + (withHeight ? ", " + WaterHeight.Describe() : "");
            }
            GameObject level = LevelVariant();
            string text = "Level " + (level != null ? LevelLabel(level) : "");
            // The offset is rounded to hundredths before the sign check, so tiny float leftovers
            // count as zero and no height is shown.
            float dh = Mathf.Round(LevelOffset * 100f) / 100f;
            if (Mathf.Abs(dh) > 0.001f)
                text += ", " + (dh > 0 ? "+" : "-") + Mathf.Abs(dh).ToString("0.##", CultureInfo.InvariantCulture) + " m";
            return text;
        }

        // The merged piece's resources mirror the picked variant's.
        internal static void SyncCost(GameObject merged)
        {
            Piece mp = merged != null ? merged.GetComponent<Piece>() : null;
            GameObject v = mp != null ? Variant(merged.name) : null;
            Piece vp = v != null ? v.GetComponent<Piece>() : null;
            if (vp == null) return;
            Piece.Requirement[] cost = vp.m_resources != null ? vp.m_resources : new Piece.Requirement[0];
            // Shares the variant's own array instead of copying it. An empty array stands in for a
            // missing one, so the merged piece never keeps a stale cost.
            if (!ReferenceEquals(mp.m_resources, cost)) mp.m_resources = cost;
        }

        // Before a merged tool's ghost is built: its footprint is sized to the
        // picked variant and its cost follows the pick.
        internal static void Prepare(GameObject merged)
        {
            if (merged == null) return;
            // Logs the missing ATM square only once per session, even though the lookup keeps
            // being retried.
            if (merged.name == LevelName && AtmSquare() == null && !s_atmMissingLogged)
            {
                s_atmMissingLogged = true;
                TerrainSmoothPlugin.Log.LogInfo("Sized tools: ATM's Level ground (square) not found - "
                    + "Level sizes 4x4 and 8x8.");
            }
            SmoothTool.ResizeGhost(merged, CurrentHalf(merged.name), IsWater(merged.name));
            SyncCost(merged);
        }

        // One size step in the given direction (wraps), rebuilding the ghost and
        // announcing the new size.
        internal static void Cycle(Player p, string merged, int dir)
        {
            if (merged == WaterName)
            {
                int n = WaterPieces.Sizes.Length;
                // Double modulo keeps the index in range for dir = -1. For example, with n = 4: (0
                // - 1) % 4 = -1, then (-1 + 4) % 4 = 3.
                WaterSize = ((WaterSize + dir) % n + n) % n;
            }
            else
            {
                // Refreshes s_levelCount so the wrap uses the current number of variants. Max(1,
                // ...) avoids a modulo by zero when there are none.
                LevelVariant();
                int n = Mathf.Max(1, s_levelCount);
                LevelSize = ((LevelSize + dir) % n + n) % n;
            }
            if (m_setupGhost != null)
            {
                // Marks the rebuild as ours so the ghost-setup postfix does not announce it a
                // second time or reset the height. The finally clears the mark even if the invoke
                // throws.
                Rebuilding = true;
                try { m_setupGhost.Invoke(p, null); }
                finally { Rebuilding = false; }
            }
            Say(Describe(merged, false));
        }

        internal static void Height(string merged, int dir)
        {
            if (merged == WaterName)
                WaterHeight.Offset = Mathf.Clamp(WaterHeight.Offset + dir * LevelStep, -4f, 4f);
            else
                LevelOffset = Mathf.Clamp(LevelOffset + dir * LevelStep, LevelMin, LevelMax);
            Say(Describe(merged, true));
        }

        // Picks the water size of the given width in metres; false if there is none.
        internal static bool SelectWaterSize(int metres)
        {
            for (int i = 0; i < WaterPieces.Sizes.Length; i++)
                if (Mathf.RoundToInt(WaterPieces.Sizes[i]) == metres) { WaterSize = i; return true; }
            return false;
        }

        internal static bool InputFree(Player p)
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible()
                || StoreGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
                || Hud.IsPieceSelectionVisible() || Hud.InRadial()) return false;
            // NoRayHits is excluded so that scrolling while aiming at nothing does not change the
            // size or height.
            return p.InPlaceMode() && !p.IsDead() && !p.InCutscene()
                && p.GetPlacementStatus() != Player.PlacementStatus.NoRayHits;
        }

        internal static bool AltPlace(Player p)
        {
            if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
                return p.AlternativePlacementActive;
            return ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
        }

        internal static bool IsAtmSquare(GameObject g)
        {
            return g != null && g == s_atmSquare;
        }
    }

    // Square terrain tools sized 1/2/4/8 m: ATM's square path, paved road, paved
    // path and reset tools, and our own restore and smooth squares. The size is
    // remembered per tool and stepped with the size key and the wheel. Our own
    // squares get their ghost resized; ATM's keep their ghost and only have their
    // outline particles scaled.
    internal static class SquareSizes
    {
        internal const string PathName = "path_v2_square";
        internal const string PavedName = "paved_road_v2_square";
        internal const string PavedPathName = "paved_road_v2_path_square";
        internal static readonly int[] Sizes = { 1, 2, 4, 8 };
        private static readonly Dictionary<string, int> s_size = new Dictionary<string, int>(StringComparer.Ordinal);

        internal static int DefaultSize(string name)
        {
            // Any non-zero result marks a square tool. Is relies on zero meaning "not a square
            // tool".
            if (name == PathName || name == PavedName || name == PavedPathName || name == "remove_terrain_mods" || name == "zalnenex_restore_square" || name == "zalnenex_smooth_square") return Sizes[0];
            return 0;
        }

        internal static bool Is(string name)
        {
            return name != null && DefaultSize(name) > 0;
        }

        internal static bool IsAtm(string name)
        {
            return name == PathName || name == PavedName || name == PavedPathName || name == "remove_terrain_mods";
        }

        internal static int Size(string name)
        {
            int s;
            return name != null && s_size.TryGetValue(name, out s) ? s : DefaultSize(name);
        }

        internal static float Half(string name)
        {
            return Size(name) * 0.5f;
        }

        internal static float AreaFactor(string name)
        {
            float h = Half(name);
            // Returns the area in units of the 2x2 m base. For example, 4 m gives a half-width of
            // 2, so the factor is 4.
            return h * h;
        }

        // Even squares use the terrain-smooth grid snap; odd ones centre on a 1 m cell.
        internal static float Snap(float x, int size)
        {
            // An even size puts the square's edges on the grid lines. An odd size centres it on a
            // 1 m cell. For example, x = 3.7 gives 3.5.
            return size % 2 == 0 ? SmoothTool.Snap(x) : Mathf.Floor(x) + 0.5f;
        }

        internal static void Step(Player p, string name, int dir)
        {
            int n = Sizes.Length;
            int i = Array.IndexOf(Sizes, Size(name));
            // A stored size that is not in Sizes restarts from the default's index, or from 0 if
            // that is missing too.
            if (i < 0) i = Math.Max(0, Array.IndexOf(Sizes, DefaultSize(name)));
            i = ((i + dir) % n + n) % n;
            s_size[name] = Sizes[i];
            // ATM tools keep their ghost. Only their outline is rescaled in Update, so no rebuild
            // happens for them.
            if (!IsAtm(name) && SizedTools.m_setupGhost != null)
            {
                SizedTools.Rebuilding = true;
                try { SizedTools.m_setupGhost.Invoke(p, null); }
                finally { SizedTools.Rebuilding = false; }
            }
            SizedTools.Say(Describe(p.GetSelectedPiece()));
        }

        internal static bool Select(Player p, string name, int size)
        {
            if (!Is(name) || Array.IndexOf(Sizes, size) < 0) return false;
            s_size[name] = size;
            if (p != null && !IsAtm(name) && SizedTools.m_setupGhost != null)
            {
                SizedTools.Rebuilding = true;
                try { SizedTools.m_setupGhost.Invoke(p, null); }
                finally { SizedTools.Rebuilding = false; }
            }
            return true;
        }

        // Display name of each square tool.
        private static string Label(string name)
        {
            if (name == PathName) return "Dirt path";
            if (name == PavedName) return "Paved road";
            if (name == PavedPathName) return "Paved path";
            if (name == "remove_terrain_mods") return "Reset ground";
            if (name == "zalnenex_restore_square") return "Restore ground";
            return "Smooth";
        }

        internal static string Describe(Piece piece)
        {
            if (piece == null || !Is(piece.gameObject.name)) return "";
            string name = piece.gameObject.name;
            // Refresh the terrain costs before reading them.
            try { TerrainCost.Sync(); } catch (Exception ex) { PrireTo.Quiet.Once("SizedTools: SquareSizes.Describe", ex); }
            int m = Size(name);
            string label = m.ToString(CultureInfo.InvariantCulture);
            string cost = SizedTools.CostText(piece.gameObject);
            if (TerrainCost.IsRestoreTool(name) && TerrainCost.Enabled)
            {
                // When the restore cost is on, the restore tool's cost replaces the piece's own
                // requirements and depends on the chosen size.
                int restore = TerrainCost.RestoreCost(Size(name));
                cost = restore > 0 ? TerrainCost.RestoreCostText(restore) : "free";
            }
            return Label(name) + " " + label + "x" + label + (cost.Length > 0 ? " (" + cost + ")" : "");
        }

        // Our own squares get their ghost sized to the pick; ATM's keep theirs.
        internal static void Prepare(GameObject prefab)
        {
            if (prefab != null && Is(prefab.name) && !IsAtm(prefab.name))
                SmoothTool.ResizeGhost(prefab, Half(prefab.name), true);
        }

        private static int s_atmGhost;
        private static ParticleSystem[] s_atmPs;
        private static float[] s_atmOrig;

        // An ATM ghost's outline particles scale with the picked size (size / 3 of
        // their original start size, remembered per ghost).
        internal static void SizeAtmOutline(GameObject ghost)
        {
            if (ghost == null || !IsAtm(ghost.name)) return;
            ParticleSystem[] ps;
            // The particle systems and their original sizes are captured once per ghost instance,
            // so repeated scaling never compounds.
            if (ghost.GetInstanceID() != s_atmGhost || s_atmPs == null)
            {
                ps = ghost.GetComponentsInChildren<ParticleSystem>(true);
                // A ghost with fewer than three particle systems is left unscaled.
                if (ps.Length < 3) return;
                s_atmGhost = ghost.GetInstanceID();
                s_atmPs = ps;
                s_atmOrig = new float[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    s_atmOrig[i] = ps[i] != null ? ps[i].main.startSize.constant : 0f;
            }
            // For example, 4 m gives 4/3 of the original start size, and 1 m gives 1/3.
            float scale = Size(ghost.name) / 3f;
            int j;
            for (j = 0; j < s_atmPs.Length; j++)
            {
                if (s_atmPs[j] == null) continue;
                var m = s_atmPs[j].main;
                float want = s_atmOrig[j] * scale;
                // Only writes when the value differs, so an unchanged frame leaves the particle
                // settings alone.
                if (Mathf.Abs(m.startSize.constant - want) > 0.001f)
                    m.startSize = new ParticleSystem.MinMaxCurve(want);
            }
        }
    }

    // Wheel and gamepad input for the sized tools. With a square tool selected,
    // the size key plus the wheel steps its size. With a merged tool selected,
    // the size key plus the wheel cycles the size and the wheel alone changes the
    // height; on a gamepad, holding the rotate button and pushing the right stick
    // up or down changes the height.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_SizedTools
    {
        private const float PadRepeat = 0.25f;
        private static bool s_warned;
        private static readonly FieldInfo s_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static int s_padDir;
        private static float s_padTimer;

        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || s_ghost == null) return;
                GameObject ghost = s_ghost.GetValue(__instance) as GameObject;
                if (ghost == null) return;
                bool atm = SquareSizes.Is(ghost.name);
                if (atm) SquareSizes.SizeAtmOutline(ghost);
                if (!atm && !SizedTools.IsMerged(ghost.name)) return;
                if (!SizedTools.InputFree(__instance)) return;
                // The gamepad height step applies only to merged tools and only when the wheel is
                // idle. In any other case the repeat state is reset, so the next stick push steps
                // at once.
                if (!atm && ZInput.IsGamepadActive() && ZInput.GetMouseScrollWheel() == 0f)
                {
                    int padDir = PadHeightStep();
                    if (padDir != 0)
                    {
                        SizedTools.Height(ghost.name, padDir);
                        return;
                    }
                }
                else s_padDir = 0;
                float scroll = ZInput.GetMouseScrollWheel();
                if (scroll == 0f) return;
                int dir = scroll > 0f ? 1 : -1;
                bool held = CalvaTec.PackKeys.SizeHeld();
                if (atm)
                {
                    if (held) SquareSizes.Step(__instance, ghost.name, dir);
                    return;
                }
                if (held) SizedTools.Cycle(__instance, ghost.name, dir);
                else SizedTools.Height(ghost.name, dir);
            }
            catch (Exception ex)
            {
                if (!s_warned) { s_warned = true; TerrainSmoothPlugin.Log.LogWarning("Sized tools: scroll handling failed: " + ex.Message); }
            }
        }

        // +1 / -1 from the right stick held upward / downward (Y only); 0 otherwise.
        // Repeats while held, first step at once.
        private static int PadHeightStep()
        {
            int d = 0;
            if (ZInput.GetButton("JoyRotate"))
            {
                Vector2 right = ZInput.GetJoyRightStick();
                if (Mathf.Abs(right.y) > 0.5f && Mathf.Abs(right.y) > Mathf.Abs(right.x))
                    d = right.y > 0f ? 1 : -1;
            }
            // A new or released direction steps at once. A held direction repeats every 0.25 s
            // after that.
            if (d == 0 || d != s_padDir) { s_padDir = d; s_padTimer = 0f; return d; }
            s_padTimer += Time.deltaTime;
            if (s_padTimer < PadRepeat) return 0;
            s_padTimer = 0f;
            return d;
        }
    }

    // UpdatePlacement would turn the placement rotation while a sized tool is
    // selected. The rotation and scroll amount are restored afterwards (merged
    // tools always, others only on a gamepad); on a gamepad a sideways right-stick
    // rotation step becomes a size step instead.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class Player_UpdatePlacement_SizedTools
    {
        private const int Merged = 1;
        private const int Square = 2;
        private const int Round = 3;

        private static bool s_on;
        private static int s_kind;
        private static int s_rot;
        private static float s_scroll;
        private static string s_name;

        // Cached round-tool check for the last selected piece.
        private static Piece s_kindFor;
        private static bool s_roundKind;

        /// <summary>
        /// Low priority lets this prefix read the rotation after other prefixes may have changed
        /// it.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Player __instance, int ___m_placeRotation, float ___m_scrollCurrAmount)
        {
            s_on = false;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !__instance.InPlaceMode()) return;
                Piece piece = __instance.GetSelectedPiece();
                if (piece == null) return;
                string name = piece.gameObject.name;
                // Merged and square tools always; on a gamepad also ATM's round
                // terrain tools, whose radius the stick steps.
                int kind = SizedTools.IsMerged(name) ? Merged
                    : SquareSizes.Is(name) ? Square : 0;
                if (kind == 0 && ZInput.IsGamepadActive())
                {
                    // The round-tool check is cached per selected piece, so it is not repeated
                    // every frame.
                    if (piece != s_kindFor)
                    {
                        s_kindFor = piece;
                        s_roundKind = piece.GetComponent<TerrainOp>() != null
                            && AlbeVo.AtmPad.IsRoundTool(__instance);
                    }
                    if (s_roundKind) kind = Round;
                }
                if (kind == 0) return;
                // Keeps the merged piece's cost matching the picked variant before placement
                // checks its resources.
                if (kind == Merged) SizedTools.SyncCost(piece.gameObject);
                s_on = true;
                s_kind = kind;
                s_rot = ___m_placeRotation;
                s_scroll = ___m_scrollCurrAmount;
                s_name = name;
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("SizedTools: Player_UpdatePlacement_SizedTools.Prefix", ex);
                s_on = false;
            }
        }

        private static void Postfix(Player __instance, ref int ___m_placeRotation, ref float ___m_scrollCurrAmount)
        {
            if (!s_on || __instance != Player.m_localPlayer) return;
            s_on = false;
            bool pad = ZInput.IsGamepadActive();
            // A merged tool always gets its rotation and scroll put back. Other tools get them
            // restored only on a gamepad.
            if (s_kind != Merged && !pad) return;
            int delta = ___m_placeRotation - s_rot;
            ___m_placeRotation = s_rot;
            ___m_scrollCurrAmount = s_scroll;
            try
            {
                // Only a gamepad rotation step from a sideways stick push turns
                // into a size step; the wheel is handled in Update.
                if (delta == 0 || ZInput.GetMouseScrollWheel() != 0f || !pad) return;
                Vector2 right = ZInput.GetJoyRightStick();
                // A mostly vertical stick push belongs to the height step in Update, so it is not
                // turned into a size step here.
                if (Mathf.Abs(right.y) > Mathf.Abs(right.x)) return;
                // A positive rotation change becomes a size step down, and a negative one becomes
                // a step up.
                int d = delta > 0 ? -1 : 1;
                if (s_kind == Merged) SizedTools.Cycle(__instance, s_name, d);
                else if (s_kind == Square) SquareSizes.Step(__instance, s_name, d);
                else AlbeVo.AtmPad.StepRadius(__instance, d);        // round ATM tool
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("SizedTools: Player_UpdatePlacement_SizedTools.Postfix", ex);
            }
        }
    }

    // Every ghost rebuild goes through here: merged and our own square tools get
    // their footprint prepared first. When the ghost changes to another tool (not
    // through our own size cycling, which marks Rebuilding), its size is announced
    // and a fresh Level tool starts without a height offset.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class Player_SetupPlacementGhost_SizedTools
    {
        private static string s_before;

        private static void Prefix(Player __instance, GameObject ___m_placementGhost)
        {
            s_before = null;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // Remembers the ghost's name so the postfix can tell a change of tool from a
                // rebuild of the same tool.
                s_before = ___m_placementGhost != null ? ___m_placementGhost.name : null;
                Piece piece = __instance.GetSelectedPiece();
                if (piece != null && SizedTools.IsMerged(piece.gameObject.name))
                    SizedTools.Prepare(piece.gameObject);
                else if (piece != null) SquareSizes.Prepare(piece.gameObject);
            }
            catch (Exception ex)
            {
                TerrainSmoothPlugin.Log.LogWarning("Sized tools: ghost setup: " + ex.Message);
            }
        }

        private static void Postfix(Player __instance, GameObject ___m_placementGhost)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || SizedTools.Rebuilding) return;
                if (___m_placementGhost == null) return;
                string name = ___m_placementGhost.name;
                // Rebuilding the same tool is not announced again.
                if (name == s_before) return;
                if (SquareSizes.Is(name)) SizedTools.Say(SquareSizes.Describe(__instance.GetSelectedPiece()));
                else
                {
                if (!SizedTools.IsMerged(name)) return;
                // Every fresh switch to the Level tool starts with no height offset. Water keeps
                // its own offset.
                if (name == SizedTools.LevelName) SizedTools.LevelOffset = 0f;
                SizedTools.Say(SizedTools.Describe(name, true));
                }
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("SizedTools: Player_SetupPlacementGhost_SizedTools.Postfix", ex);
            }
        }
    }
}
