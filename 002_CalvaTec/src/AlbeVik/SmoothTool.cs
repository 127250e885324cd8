/*
 * Turns the game's mud_road_v2 Cultivate piece into ten hoe pieces: two Smooth tools, Restore
 * ground, two fixed Level tools, three fixed-size Water tools, a merged Water tool and a merged
 * Level tool. The clones sit under one inactive holder that is kept across scene loads. Register
 * is the entry point, and three Harmony postfixes call it: after ZNetScene.Awake, after
 * ObjectDB.Awake and when the local player spawns. Each call builds only the clones still missing,
 * but it always refreshes tar costs, prefab listings and which pieces the hoe shows. Make sets up
 * each clone's settings, icon and outline, and ShapeGhost records the outline-per-metre scale that
 * ResizeGhost reads later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace AlbeVik
{
    // The Smooth tools are built at run time from the game's own Cultivate tool (mud_road_v2)
    // rather than shipped as an asset.  The clone leaves mud_road_v2 itself alone.
    internal static class SmoothTool
    {
        /// <summary>
        /// Prefab names. Register adds each clone to ZNetScene's named-prefab dictionary under the
        /// stable hash of this name, so renaming one changes the key the scene finds it by.
        /// </summary>
        internal const string RoundName = "zalnenex_smooth_round";
        internal const string SquareName = "zalnenex_smooth_square";
        internal const string RestoreName = "zalnenex_restore_square";
        internal const string Level4Name = "zalnenex_level_4";
        internal const string Level8Name = "zalnenex_level_8";
        /// <summary>
        /// Index i here lines up with WaterPieces.Sizes[i] and s_water[i], and WaterTool returns
        /// that index.
        /// </summary>
        internal static readonly string[] WaterToolNames = { "zalnenex_watertool_2", "zalnenex_watertool_4", "zalnenex_watertool_8" };
        internal const string TemplateName = "mud_road_v2";

        /// <summary>
        /// Serves as the smooth radius in every clone's settings and as the outline radius of any
        /// tool whose FixedHalf is 0.
        /// </summary>
        internal const float DefaultRadius = 4f;
        internal const float DefaultStrength = 0.50f;
        internal const float MinStrength = 0.05f;
        /// <summary>
        /// Written into every clone's m_smoothPower by Make.
        /// </summary>
        internal const float BasePower = 15.5f;

        /// <summary>
        /// Parent of every clone and kept inactive, so the clones stay inactive in the hierarchy
        /// instead of acting as live scene objects. Make needs it to exist before it runs.
        /// </summary>
        private static GameObject s_holder;
        private static GameObject s_round;
        private static GameObject s_square;
        private static GameObject s_restore;
        private static GameObject s_level4;
        private static GameObject s_level8;
        internal static GameObject s_waterMerged;
        internal static GameObject s_levelMerged;
        internal static readonly GameObject[] s_water = new GameObject[3];
        /// <summary>
        /// Lets the diagnostic line in Make be written only once per process.
        /// </summary>
        private static bool s_logged;

        /// <summary>
        /// Reflection handle to ZNetScene's non-public named-prefab dictionary. If it is null,
        /// Register just skips the dictionary step.
        /// </summary>
        private static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // The half-size in metres a tool works on, or 0 for the round tool.
        internal static float FixedHalf(string name)
        {
            // The checks run in order, so the named tools are matched before the merged-tool test.
            // Restore takes its size from SquareSizes rather than a fixed value.
            if (name == RestoreName) { return SquareSizes.Half(name); }
            if (name == Level4Name) { return 2f; }
            if (name == Level8Name) { return 4f; }
            // Example: a water tool at index i gives half of WaterPieces.Sizes[i], so a 4 m pool
            // gives 2.
            int water = WaterTool(name);
            if (water >= 0) { return WaterPieces.Sizes[water] * 0.5f; }
            // Merged tools report whatever size SizedTools currently holds, so this result can
            // change between calls.
            if (SizedTools.IsMerged(name)) { return SizedTools.CurrentHalf(name); }
            return 0f;
        }

        /// <summary>
        /// Linear search over the three water names. A result of -1 means the name is not one of
        /// them, and FixedHalf and Make test for that.
        /// </summary>
        internal static int WaterTool(string name)
        {
            for (int i = 0; i < WaterToolNames.Length; i++) { if (WaterToolNames[i] == name) { return i; } }
            return -1;
        }

        internal static GameObject Level4 { get { return s_level4; } }
        internal static GameObject Level8 { get { return s_level8; } }

        // Safe to call any number of times; tools already made are reused.
        internal static void Register(ZNetScene scene, bool warn)
        {
            // Callers pass ZNetScene.instance, which may be null. In that case nothing happens and
            // a later call retries.
            if (scene == null) { return; }

            // The hoe table is needed both to find the template and to list the tools, so without
            // it there is nothing to do.
            PieceTable hoe = HoeTable();
            if (hoe == null)
            {
                if (warn) { TerrainSmoothPlugin.Log.LogWarning("Smooth tools: the hoe's build menu was not found - tools not added."); }
                return;
            }

            // Any one missing clone enters the build block, but each Make below is guarded, so
            // clones that already exist are kept. Only s_water[0] is tested here, while the loop
            // below fills every empty water slot.
            if (s_round == null || s_square == null || s_restore == null || s_level4 == null || s_level8 == null || s_water[0] == null || s_waterMerged == null || s_levelMerged == null)
            {
                GameObject template = FindTemplate(scene, hoe);
                if (template == null)
                {
                    if (warn) { TerrainSmoothPlugin.Log.LogWarning("Smooth tools: the vanilla piece " + TemplateName + " was not found - tools not added."); }
                    return;
                }
                // Made lazily before the first Make, because Make instantiates under this holder's
                // transform.
                if (s_holder == null)
                {
                    s_holder = new GameObject("ZalneNex_SmoothTools");
                    s_holder.SetActive(false);
                    GameObject.DontDestroyOnLoad(s_holder);
                }
                if (s_round == null) { s_round = Make(template, RoundName, "Smooth (round)", "Softens bumps without flattening slopes.", false); }
                if (s_square == null)
                {
                    s_square = Make(template, SquareName, "Smooth (square)",
                        "Softens bumps without flattening slopes. Hold Shift and scroll to pick the size " +
                        "(1x1, 2x2, 4x4 or 8x8 m); Ctrl + scroll sets the strength. Locked to the 1 m grid.",
                        true);
                }
                if (s_restore == null)
                {
                    s_restore = Make(template, RestoreName, "Restore ground (square)",
                        "Puts a square fully back the way the world made it: every ground point to its " +
                        "original height and its ground back to natural, so grass grows back. Hold Shift " +
                        "and scroll to pick the size (1x1, 2x2, 4x4 or 8x8 m). Costs Greydwarf eyes by " +
                        "size; no stone either way. Clears any water pool centred in the square (no tar " +
                        "back). Locked to the 1 m grid.",
                        true);
                }
                if (s_level4 == null)
                {
                    s_level4 = Make(template, Level4Name, "Level (4x4)",
                        "Flattens a 4 x 4 m square to your feet (Shift: to the spot you point at) and " +
                        "turns it to dirt. Hard edge, locked to the 1 m grid.", true);
                }
                if (s_level8 == null)
                {
                    s_level8 = Make(template, Level8Name, "Level (8x8)",
                        "Flattens an 8 x 8 m square to your feet (Shift: to the spot you point at) and " +
                        "turns it to dirt. Hard edge, locked to the 1 m grid.", true);
                }
                // The label comes from WaterPieces.Sizes cast to int. For example, a size of 4
                // gives the piece name "Water (4x4)".
                for (int w = 0; w < s_water.Length; w++)
                {
                    if (s_water[w] == null)
                    {
                        int size = (int)WaterPieces.Sizes[w];
                        string n = size.ToString(CultureInfo.InvariantCulture);
                        s_water[w] = Make(template, WaterToolNames[w], "Water (" + n + "x" + n + ")",
                            "A " + n + " x " + n + " m pool of real water, 4 m deep, lined with tar. " +
                            "Remove it with the hammer.",
                            true);
                    }
                }
                if (s_waterMerged == null)
                {
                    s_waterMerged = Make(template, "zalnenex_watertool", "Water",
                        "A pool of real water, 4 m deep, lined with tar. Hold Shift and scroll to pick " +
                        "the size (2x2, 4x4 or 8x8 m); scroll to set how deep it sits. Remove it with " +
                        "the hammer.",
                        true);
                }
                if (s_levelMerged == null)
                {
                    s_levelMerged = Make(template, "zalnenex_level", "Level",
                        "Flattens a square to your feet and turns it to dirt. Hold Shift and scroll " +
                        "to pick the size (2x2, 4x4 or 8x8 m); scroll to set the height. Shift + " +
                        "click: to the spot you point at. Raising ground more than 0.25 m uses stone; " +
                        "cutting more than 0.25 m into the world's own ground gives back a quarter of " +
                        "what digging it would. Locked to the 1 m grid.", true);
                }
            }

            // Tar under each pool, scaled by the pool's area and not given back.
            GameObject tarItem = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Tar") : null;
            ItemDrop tar = tarItem != null ? tarItem.GetComponent<ItemDrop>() : null;
            // Runs on every Register, not only when the clones are built, so a changed balance
            // value takes effect on the next call. It is skipped when ObjectDB or the Tar item is
            // missing.
            for (int t = 0; t < s_water.Length; t++)
            {
                Piece tp = s_water[t] != null ? s_water[t].GetComponent<Piece>() : null;
                if (tp == null || tar == null) { continue; }
                // Example: a 4 m pool defaults to 4*4/2 = 8 tar and a 2 m pool to 2. A balance
                // entry under water/tar_4 overrides the default. The value is rounded and floored
                // at 0, and 0 gives an empty requirement list, so the pool costs nothing.
                int w = (int)WaterPieces.Sizes[t];
                int amount = Mathf.Max(0, Mathf.RoundToInt(
                    BalanceExtra.Num("water", "tar_" + w, w * w / 2f)));
                tp.m_resources = amount > 0
                    ? new[] { new Piece.Requirement { m_resItem = tar, m_amount = amount, m_recover = false } }
                    : new Piece.Requirement[0];
            }

            // Sweep out any null entry before listing again.
            hoe.m_pieces.RemoveAll(delegate(GameObject g) { return g == null; });

            // Turning water off only drops the merged "zalnenex_watertool" from the menu; the
            // single-size pools are still listed.
            bool waterOn = BalanceExtra.Flag("water", "enabled", true);
            // The merged tools' costs come from SizedTools and are refreshed on each call, just
            // like the tar above.
            SizedTools.SyncCost(s_waterMerged);
            SizedTools.SyncCost(s_levelMerged);

            // Tools not yet in the hoe table are appended in this order.
            GameObject[] all = { s_round, s_square, s_restore, s_level4, s_level8,
                                 s_water[0], s_water[1], s_water[2], s_waterMerged, s_levelMerged };
            // Null when reflection found no field or the field holds another type. The
            // named-prefab step is then skipped for every tool.
            Dictionary<int, GameObject> named = s_named != null
                ? s_named.GetValue(scene) as Dictionary<int, GameObject>
                : null;
            for (int i = 0; i < all.Length; i++)
            {
                GameObject go = all[i];
                if (go == null) { continue; }
                // If the hash is already in the dictionary, that entry is left alone, so repeated
                // calls add nothing.
                int hash = go.name.GetStableHashCode();
                if (named != null && !named.ContainsKey(hash)) { named.Add(hash, go); }

                // Prefabs with a ZNetView go into m_prefabs and the rest into m_nonNetViewPrefabs.
                // The Contains test keeps repeated calls from adding duplicates.
                List<GameObject> list = go.GetComponent<ZNetView>() != null
                    ? scene.m_prefabs
                    : scene.m_nonNetViewPrefabs;
                if (!list.Contains(go)) { list.Add(go); }

                // A tool leaves the hoe menu when SizedTools reports it as replaced, or when it is
                // the merged water tool and water is off. This is decided again on every call, so
                // switching either condition adds the piece back or removes it.
                bool wanted = !SizedTools.IsReplaced(go.name) && (waterOn || go.name != "zalnenex_watertool");
                if (wanted && !hoe.m_pieces.Contains(go)) { hoe.m_pieces.Add(go); }
                else if (!wanted) { hoe.m_pieces.Remove(go); }
            }
        }

        /// <summary>
        /// Follows ObjectDB, the Hoe prefab, its ItemDrop and the shared item data down to the
        /// build table. A missing link at any step gives null.
        /// </summary>
        private static PieceTable HoeTable()
        {
            if (ObjectDB.instance == null) { return null; }
            GameObject hoeObject = ObjectDB.instance.GetItemPrefab("Hoe");
            ItemDrop item = hoeObject != null ? hoeObject.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) { return null; }
            return item.m_itemData.m_shared.m_buildPieces;
        }

        // Prefer the instance sitting in the hoe's table and fall back to the scene's prefab.
        private static GameObject FindTemplate(ZNetScene scene, PieceTable hoe)
        {
            // Both components are required because Make uses Piece and TerrainOp without a null
            // check. A same-named object that lacks either one is passed over.
            foreach (GameObject go in hoe.m_pieces)
            {
                if (go != null && go.name == TemplateName && go.GetComponent<TerrainOp>() != null && go.GetComponent<Piece>() != null)
                {
                    return go;
                }
            }
            GameObject fromScene = scene.GetPrefab(TemplateName);
            if (fromScene != null && fromScene.GetComponent<TerrainOp>() != null && fromScene.GetComponent<Piece>() != null)
            {
                return fromScene;
            }
            return null;
        }

        /// <summary>
        /// Instantiates the template under the inactive holder and renames the copy to the tool
        /// name. It then strips cost and crafting station, sets the icon, replaces the terrain
        /// settings and reshapes the outline. The square flag picks the square outline and icon.
        /// </summary>
        private static GameObject Make(GameObject template, string name, string pieceName, string description, bool square)
        {
            GameObject go = UnityEngine.Object.Instantiate(template, s_holder.transform);
            go.name = name;

            Piece piece = go.GetComponent<Piece>();
            TerrainOp op = go.GetComponent<TerrainOp>();
            TerrainOp original = template.GetComponent<TerrainOp>();

            // the template operation's own radius
            float baseRadius = original != null && original.m_settings != null ? original.m_settings.GetRadius() : 0f;

            piece.m_name = pieceName;
            piece.m_description = description;
            // Starts free. Register then gives the water pieces their tar, and SyncCost handles
            // the merged tools.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_craftingStation = null;
            piece.m_enabled = true;

            // Icons: every made piece gets its own, drawn from the hoe's stock icon where
            // possible and from a plain drawn one otherwise.
            bool restore = name == RestoreName;
            float half = FixedHalf(name);
            bool sized = SizedTools.IsMerged(name);
            bool water = SizedTools.IsWater(name);
            // True for any tool with a working half-size other than Restore and Water, and it
            // selects the Level mark. Example: Level8Name, when SizedTools does not count it as
            // merged, has half 4, so the label is RoundToInt(8) = 8.
            bool square2 = half > 0f && !restore && !water;
            // Only merged tools can be rotated.
            piece.m_canRotate = sized;
            int water2 = WaterTool(name);
            // Merged tools get no size label, and Restore always shows 4 whatever its current
            // size.
            int sizeLabel = sized ? 0 : water ? (int)WaterPieces.Sizes[water2] : restore ? 4 : square2 ? Mathf.RoundToInt(half * 2f) : 0;
            HoeIcons.Mark sizeMark = water ? HoeIcons.Mark.Water : restore ? HoeIcons.Mark.Restore : square2 ? HoeIcons.Mark.Level : HoeIcons.Mark.Round;
            HoeIcons.Tint sizeTint = water ? HoeIcons.Tint.Water : restore ? HoeIcons.Tint.Restore : HoeIcons.Tint.Default;
            // If HoeIcons gives nothing, the drawn fallback is used. If that fails too, the clone
            // keeps the icon it was instantiated with.
            Sprite stockIcon = HoeIcons.Make(HoeTable(), square, sizeMark, sizeLabel, sizeTint);
            Sprite icon = stockIcon != null ? stockIcon : MakeIcon(square, restore, square2, water);
            if (icon != null) { piece.m_icon = icon; }

            // Fresh settings: no levelling, raising or paint; only the round tool smooths.
            TerrainOp.Settings s = new TerrainOp.Settings();
            s.m_level = false;
            s.m_raise = false;
            // Follows FixedHalf at build time: a half-size of 0 turns the game's smoothing on, and
            // every tool with a size gets all effects off.
            s.m_smooth = half <= 0f;
            s.m_smoothRadius = DefaultRadius;
            s.m_smoothPower = BasePower;
            s.m_paintCleared = false;
            s.m_levelOffset = 0f;
            s.m_rotation = false;
            op.m_settings = s;

            // Nothing is spawned when the tool is placed.
            op.m_spawnOnPlaced = null;
            op.m_chanceToSpawn = 0f;
            op.m_maxSpawned = 0;

            // Tools with a working size get their half-size as the outline radius, and the rest
            // get DefaultRadius.
            ShapeGhost(go, baseRadius, square, half > 0f ? half : DefaultRadius, water);

            if (!s_logged)
            {
                s_logged = true;
                TerrainSmoothPlugin.Log.LogInfo(
                    "Smooth tools made from " + template.name + " (its operation radius " + baseRadius.ToString("0.0", CultureInfo.InvariantCulture) + " m, ZNetView " + (go.GetComponent<ZNetView>() != null) + ", ghost " + (go.transform.Find("_GhostOnly") != null) + ").");
            }

            return go;
        }

        // Resizes the placement outline to a square of the given half-size; a non-exact
        // size gets one extra unit of outline.
        internal static void ResizeGhost(GameObject go, float half, bool exact)
        {
            // Uses the scale from the latest ShapeGhost. Example: with 2 per metre and half 4, the
            // start size is 8, or 9 when not exact, which matches the extra unit ShapeGhost adds.
            // Nothing happens when half is 0 or less or there is no outline, and errors are only
            // logged.
            try
            {
                Transform child = go != null ? go.transform.Find("_GhostOnly") : null;
                ParticleSystem ghostPs = child != null
                    ? child.GetComponentInChildren<ParticleSystem>(true)
                    : null;
                if (ghostPs == null || half <= 0f) { return; }
                ParticleSystem.MainModule main = ghostPs.main;
                main.startSize = new ParticleSystem.MinMaxCurve(
                    s_perMetre * half + (exact ? 0f : 1f));
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Sized tools: outline not resized: " + e.Message); }
        }

        // Sizes the clone's placement outline to its working area; square tools get a still,
        // square frame instead of the round sprite.
        private static void ShapeGhost(GameObject go, float baseRadius, bool square, float radius, bool water)
        {
            try
            {
                Transform child = go.transform.Find("_GhostOnly");
                ParticleSystem ps = child != null ? child.GetComponentInChildren<ParticleSystem>(true) : null;
                if (ps == null) { return; }

                // The outline sprite's own size tells us how the spawn radius is scaled.
                float us = 2f;
                ParticleSystem.MainModule main = ps.main;
                if (baseRadius > 0.1f)
                {
                    // Reads only the curve's constant value, so the scale is taken from a template
                    // outline set to a constant size.
                    float sized = main.startSize.constant;
                    if (sized > 0.1f) { us = sized / baseRadius; }
                }
                // Overwritten on every Make, and ResizeGhost uses whichever value was written
                // last.
                s_perMetre = us;

                float size = us * radius;
                // The extra unit for square non-water tools is the same one ResizeGhost adds when
                // its size is not exact.
                if (square && !water) { size += 1f; }
                main.startSize = new ParticleSystem.MinMaxCurve(size);

                if (square)
                {
                    // no radial drift or grow-over-life
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0f);

                    ParticleSystem.SizeOverLifetimeModule som = ps.sizeOverLifetime;
                    som.enabled = false;

                    ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
                    // Renderer.material gives this renderer its own material instance, so swapping
                    // the texture leaves the template's outline unchanged.
                    if (rend != null) { rend.material.mainTexture = SquareOutline(); }
                }
            }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Smooth tools: ghost look not changed: " + e.Message); }
        }

        // A white square frame, made once.
        private static Texture2D s_outline;
        /// <summary>
        /// Cached in s_outline and shared by every square clone. The distance is the pixel's
        /// distance to the nearest edge, and anything under 5 is opaque. Example: (3, 60) has
        /// distance 3 and is drawn, while (64, 64) has distance 63 and stays clear.
        /// </summary>
        private static Texture2D SquareOutline()
        {
            if (s_outline != null) { return s_outline; }
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color32[] pix = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    int distance = Mathf.Min(Mathf.Min(x, 127 - x), Mathf.Min(y, 127 - y));
                    byte alpha = distance < 5 ? (byte)255 : (byte)0;
                    pix[y * 128 + x] = new Color32(255, 255, 255, alpha);
                }
            }
            tex.SetPixels32(pix);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply();
            s_outline = tex;
            return tex;
        }

        // A 64 px fallback icon for when no stock icon could be made.  Returns null on any
        // failure and the piece simply shows no icon.
        private static Sprite MakeIcon(bool square, bool restore, bool level, bool water)
        {
            try
            {
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                Color32[] pix = new Color32[64 * 64];
                Color32 ring = water ? new Color32(110, 180, 255, 255)
                             : level ? new Color32(214, 160, 100, 255)
                             : restore ? new Color32(140, 230, 140, 255)
                             : square ? new Color32(255, 214, 128, 255) : new Color32(150, 220, 255, 255);
                Color32 clear = new Color32(0, 0, 0, 0);
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = x - 31.5f, dy = y - 31.5f;
                        bool outline;
                        // The square uses the larger of |dx| and |dy| and draws pixels within 2.2
                        // of 24. The circle uses true distance and draws pixels within 2.2 of 26,
                        // both measured from the centre at 31.5.
                        if (square) { outline = Mathf.Abs(Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) - 24f) <= 2.2f; }
                        else { outline = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - 26f) <= 2.2f; }
                        if (!outline && x >= 14 && x <= 49)
                        {
                            // Between x 14 and 49, Restore and Level get a flat line. The others
                            // get one full sine period of amplitude 7. Example: x = 23 gives 9/36
                            // of the period, a quarter turn, so the line sits at y = 38.5.
                            float wave = restore || level ? 31.5f : 31.5f + 7f * Mathf.Sin((x - 14f) / 36f * Mathf.PI * 2f);
                            outline = Mathf.Abs(y - wave) <= 2.2f;
                        }
                        pix[y * 64 + x] = outline ? ring : clear;
                    }
                }
                tex.SetPixels32(pix);
                tex.filterMode = FilterMode.Bilinear;
                tex.Apply();
                // The full 64 px texture is used with a centre pivot at 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainSmooth: SmoothTool.MakeIcon", e); return null; }
        }

        // Rounds to the nearest whole metre, halves away from zero.
        internal static float Snap(float x)
        {
            // Examples: 2.5 gives 3, -2.5 gives -3, -1.4 gives -1, and 0 gives 0 because
            // Floor(0.5) is 0.
            return Mathf.Sign(x) * Mathf.Floor(Mathf.Abs(x) + 0.5f);
        }

        // Outline size per metre, read from the template's outline in ShapeGhost.
        private static float s_perMetre = 2f;
    }

    /// <summary>
    /// Calls Register quietly (warn false) after each ZNetScene.Awake. The call goes through
    /// SafetyNet.Run under the zalnenex.tools id, and anything that still escapes is logged.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Smooth
    {
        /// <summary>
        /// Runs after zalnenex.tools and last of all, since Register reads SizedTools' view of
        /// which tools are replaced.
        /// </summary>
        [HarmonyAfter("zalnenex.tools")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            var scene = __instance;
            try { SafetyNet.Run("zalnenex.tools", null, () => SmoothTool.Register(scene, false)); }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Smooth tools could not be registered: " + e); }
        }
    }

    /// <summary>
    /// Register needs both ObjectDB.instance for the hoe table and a ZNetScene. Calling it after
    /// each Awake covers whichever of the two finishes second. It is quiet like the scene hook.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_Smooth
    {
        [HarmonyAfter("zalnenex.tools")]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try { SafetyNet.Run("zalnenex.tools", null, () => SmoothTool.Register(ZNetScene.instance, false)); }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Smooth tools could not be registered: " + e); }
        }
    }

    /// <summary>
    /// Only the local player's spawn triggers this call. It is the last of the three hooks and the
    /// only one that passes warn true.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Smooth
    {
        [HarmonyAfter("zalnenex.tools")]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            // Loud this time: warns if the tools could not be added.
            try { SafetyNet.Run("zalnenex.tools", null, () => SmoothTool.Register(ZNetScene.instance, true)); }
            catch (Exception e) { TerrainSmoothPlugin.Log.LogWarning("Smooth tools could not be registered: " + e); }
        }
    }
}
