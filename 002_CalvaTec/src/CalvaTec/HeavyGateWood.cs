using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvaTec
{
    /// <summary>
    /// A regular-wood Heavy Gate: a clone of FineWood Build Pieces' BFP_HeavyGate, kept in its own
    /// hidden holder and registered on the scene, so the gate's own door and interaction are kept.
    /// - BFP_HeavyGate_wood_dh - "Heavy Wood Gate", placed on the build menu right after the FineWood gate.
    /// - LOOKS - every FineWood material is swapped for a composite of itself and the matching
    ///   darkwood_gate material: metal (from _MetallicTex) kept, the timber taken or recoloured from
    ///   the vanilla sheet; the icon is the FineWood gate's recoloured with the measured gain.
    /// - STATS - health 1000, Wood material; cost = the FineWood gate's materials with FineWood /
    ///   RoundLog counted as Wood.
    /// - SOURCE MISSING - FineWood not installed, renamed, or registered after us: nothing is built.
    /// Configurable via [pieces] heavy_gate_wood.
    /// </summary>
    internal static class HeavyGateWood
    {
        internal const string Source = "BFP_HeavyGate";
        /// <summary>The clone's prefab name.</summary>
        internal const string Name = "BFP_HeavyGate_wood_dh";
        internal const string DisplayName = "Heavy Wood Gate";
        /// <summary>The vanilla gate whose materials give the regular-wood look.</summary>
        internal const string VanillaTwin = "darkwood_gate";
        internal const string FineWoodGuid = "blacks7ar.FineWoodBuildPieces";
        internal const string Suffix = "_wood_dh";
        static readonly FieldInfo s_named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        static readonly MethodInfo s_updateList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>The clone's health.</summary>
        internal const float Health = 1000f;
        static GameObject s_holder, s_clone;
        static ZNetScene s_scene;
        static bool s_buildFailed, s_loggedHammer, s_madeLooks;
        static string s_lastCost;
        static Sprite s_icon;
        static Color s_gain = Color.white;
        static readonly Dictionary<Material, Material> s_mats = new Dictionary<Material, Material>();
        internal static string LooksInfo = "not made yet";
        /// <summary>The first column taken from the vanilla timber, -1 = none.</summary>
        internal static int PlankSplit = -1;
        /// <summary>When set, the clone is kept off the build menu.</summary>
        internal static bool Bypass;
        /// <summary>True while FineWood's BFP_HeavyGate is NOT in the scene.</summary>
        internal static bool SourceMissing;

        /// <summary>The clone.</summary>
        internal static GameObject Clone { get { return s_clone; } }

        /// <summary>The gain applied to the recoloured timber and the icon.</summary>
        internal static Color Gain { get { return s_gain; } }

        /// <summary>The FineWood material -> regular-wood material pairs the clone uses.</summary>
        internal static Dictionary<Material, Material> Materials { get { return s_mats; } }

        internal static bool Enabled { get { return PrireTo.BalanceExtra.Flag("pieces", "heavy_gate_wood", true); } }

        // ---------------------------------------------------------------- registration

        internal static void Register(ZNetScene scene)
        {
            if (scene == null)
                return;
            var orig = scene.GetPrefab(Source);
            if (orig == null) // FineWood not installed, renamed, or not loaded yet
            {
                // Warned once per scene. A later pass in the same scene stays quiet while the
                // source is still missing.
                if (!SourceMissing || s_scene != scene) // once per scene
                    QualityOfLifePlugin.Log.LogWarning(
                        "Heavy Wood Gate: FineWood Build Pieces' " + Source + " is NOT in this scene (FineWood missing, renamed, or " +
                        "registered after us) - no wood version until it is.");
                SourceMissing = true;
                s_scene = scene;
                return;
            }
            SourceMissing = false;
            if (s_clone == null && !s_buildFailed)
                Build(orig);
            if (s_clone == null)
                return;
            // The clone is added again for a new scene instance, or when this scene's list lost
            // it.
            if (s_scene != scene || !scene.m_prefabs.Contains(s_clone))
            {
                // GetPrefab looks prefabs up by name hash in m_namedPrefabs, so adding to
                // m_prefabs alone would not make the clone findable.
                var named = s_named != null ? s_named.GetValue(scene) as Dictionary<int, GameObject> : null;
                int hash = Name.GetStableHashCode();
                GameObject existing;
                // A different object already under this name hash wins. The clone is then kept off
                // this scene altogether.
                if (named != null && named.TryGetValue(hash, out existing) && existing != null && existing != s_clone)
                {
                    QualityOfLifePlugin.Log.LogWarning("Heavy Wood Gate: another mod already has a prefab called " + Name +
                                                       " - left alone.");
                    return;
                }
                if (named != null)
                    named[hash] = s_clone;
                if (!scene.m_prefabs.Contains(s_clone))
                    scene.m_prefabs.Add(s_clone);
                s_scene = scene;
            }
            if (!s_madeLooks)
                MakeLooks(scene);
            Refresh(orig);
            SyncHammer();
        }

        /// <summary>
        /// The clone of FineWood's own Heavy Gate, in an inactive holder: renamed, every door renamed,
        /// health 1000, Wood material. A prefab without Piece / WearNTear, or any failure, is never retried.
        /// </summary>
        static void Build(GameObject orig)
        {
            try
            {
                var holder = s_holder;
                if (holder == null)
                {
                    holder = s_holder = new GameObject("ZalneNex_HeavyGateWood");
                    holder.SetActive(false); // templates, not live world objects
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                }
                // Instantiated under an inactive holder, so the copy never wakes up as a live
                // world object.
                var clone = UnityEngine.Object.Instantiate(orig, holder.transform);
                clone.name = Name;
                var piece = clone.GetComponent<Piece>();
                var wnt = clone.GetComponent<WearNTear>();
                // The half-made clone is destroyed and s_buildFailed is set, so Register never
                // builds again.
                if (piece == null || wnt == null) // some other mod changed the prefab - never half a clone
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                    s_buildFailed = true;
                    QualityOfLifePlugin.Log.LogWarning(
                        "Heavy Wood Gate: " + Source + " has no Piece / WearNTear - not built.");
                    return;
                }
                piece.m_name = DisplayName; // hover text and the build menu
                piece.m_description = "";
                // The same flag is set again in Refresh on every pass.
                piece.m_usage |= Piece.UsageTagFlags.LeftHanded;
                // true includes inactive children, so doors on hidden parts are renamed as well.
                foreach (var door in clone.GetComponentsInChildren<Door>(true)) // EVERY door, hover text included
                    door.m_name = DisplayName;
                wnt.m_health = Health;
                wnt.m_materialType = WearNTear.MaterialType.Wood;
                s_clone = clone;
                QualityOfLifePlugin.Log.LogInfo(
                    "Heavy Wood Gate: built " + Name + " from " + Source + " (health " + Health.ToString("0", CultureInfo.InvariantCulture) +
                    ", Wood support).");
            }
            catch (Exception e)
            {
                s_buildFailed = true;
                QualityOfLifePlugin.Log.LogWarning("Heavy Wood Gate could not be built: " + e);
            }
        }

        // ---------------------------------------------------------------- looks

        /// <summary>No screen, no GPU, no material to copy onto (a dedicated server)?</summary>
        internal static bool HasGraphics { get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; } }

        /// <summary>
        /// Swaps the clone's materials for regular-wood composites built from VanillaTwin's materials,
        /// then recolours the icon. Without graphics, or after one attempt, nothing is done again.
        /// </summary>
        static void MakeLooks(ZNetScene scene)
        {
            if (s_clone == null)
                return;
            // Dedicated server: no screen, no GPU, no renderer to look at, no material to copy onto.
            if (!HasGraphics)
            {
                // A dedicated server is marked done, so MakeLooks is never entered again.
                s_madeLooks = true;
                LooksInfo = "no graphics (dedicated server) - looks left as the original's";
                return;
            }
            // VanillaTwin's own materials are the regular-wood target; without it, the look is retried later.
            var vanillaGate = scene.GetPrefab(VanillaTwin);
            if (vanillaGate == null)
            {
                LooksInfo = "vanilla " + VanillaTwin + " not found - looks left as the original's";
                // s_madeLooks stays false here, so a later Again or Register retries once the
                // vanilla gate exists.
                return;
            }
            // The flag is set before the try, so a throw below is never retried on each later
            // pass. The look stays FineWood's.
            s_madeLooks = true; // once we are in, a failure below never retries every frame
            try
            {
                var vanillaMats = new List<Material>();
                foreach (var r in vanillaGate.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.mainTexture != null && !vanillaMats.Contains(m))
                            vanillaMats.Add(m);
                int slots = 0, looked = 0;
                // Each FineWood material with a vanilla sibling is replaced by its regular-wood composite.
                foreach (var r in s_clone.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var wood = WoodOf(mats[i], vanillaMats);
                        // wood == mats[i] cannot come from WoodOf on a source material. The test
                        // stops a slot that already holds a composite from counting as changed.
                        if (wood != null && wood != mats[i])
                        {
                            mats[i] = wood;
                            changed = true;
                            slots++;
                        }
                    }
                    if (changed)
                    {
                        // sharedMaterials returns a copy of the array, so the edited array must be
                        // assigned back.
                        r.sharedMaterials = mats;
                        looked++;
                    }
                }
                // The icon: FineWood's own, recoloured with the gain.
                var piece = s_clone.GetComponent<Piece>();
                // The icon is only tinted when at least one composite was made, because s_gain is
                // only measured then.
                if (piece != null && piece.m_icon != null && s_mats.Count > 0)
                {
                    s_icon = Tinted(piece.m_icon, s_gain);
                    if (s_icon != null)
                        piece.m_icon = s_icon;
                }
                LooksInfo = slots + " material slot(s) on " + looked + " renderer(s) now use " + s_mats.Count +
                            " regular-wood material(s); planks " +
                            (PlankSplit >= 0 ? "= " + VanillaTwin + "'s from column " + PlankSplit : "recoloured by the factor only") +
                            ", frame x(" + s_gain.r.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                            s_gain.g.ToString("0.00", CultureInfo.InvariantCulture) + ", " +
                            s_gain.b.ToString("0.00", CultureInfo.InvariantCulture) + "), metal kept; icon " +
                            (s_icon != null ? "recoloured" : "the original's");
                QualityOfLifePlugin.Log.LogInfo("Heavy Wood Gate: " + LooksInfo + ".");
            }
            catch (Exception e)
            {
                LooksInfo = "failed: " + e.Message;
                QualityOfLifePlugin.Log.LogWarning("Heavy Wood Gate: the regular-wood look could not be made (the gate keeps FineWood's look): " + e);
            }
        }

        /// <summary>
        /// The vanilla sibling of a FineWood texture: the same sheet name without the "bfp_" prefix,
        /// else a darkwood gate sheet that is worn exactly when the FineWood one is.
        /// </summary>
        internal static Material VanillaFor(string fineTex, List<Material> vanMats)
        {
            // "bfp_" is four characters long, hence Substring(4). The prefix is matched
            // case-insensitively.
            var tex = fineTex.StartsWith("bfp_", StringComparison.OrdinalIgnoreCase) ? fineTex.Substring(4) : fineTex;
            var worn = fineTex.ToLowerInvariant().Contains("worn");
            foreach (var m in vanMats) // exactly this sheet
                if (m.mainTexture != null && string.Equals(m.mainTexture.name, tex, StringComparison.OrdinalIgnoreCase))
                    return m;
            foreach (var m in vanMats) // this gate's sheet, this look
            {
                var t = m.mainTexture != null ? m.mainTexture.name.ToLowerInvariant() : "";
                // The fallback only pairs worn with worn and unworn with unworn, so a worn
                // FineWood sheet never gets a clean vanilla one.
                if (t.Contains("darkwoodgate") && t.Contains("worn") == worn)
                    return m;
            }
            return null; // unknown - never a guess
        }

        /// <summary>
        /// The regular-wood sibling of a FineWood material: a copy of it whose main texture is the
        /// composite of its own texture, its _MetallicTex mask and the vanilla sibling's texture. Cached.
        /// </summary>
        static Material WoodOf(Material m, List<Material> vanMats)
        {
            if (m == null || m.mainTexture == null)
                return null;
            Material cached;
            // Cached by the source material. Renderers that share a FineWood material share one
            // composite, and a FineWood material is never composed twice.
            if (s_mats.TryGetValue(m, out cached))
                return cached;
            var van = VanillaFor(m.mainTexture.name, vanMats);
            if (van == null)
                return null;
            var msk = m.HasProperty("_MetallicTex") ? m.GetTexture("_MetallicTex") : null;
            var tex = Compose(m.mainTexture, msk, van.mainTexture);
            if (tex == null)
                return null;
            // A copy of the FineWood material keeps its shader and the other maps, including
            // _MetallicTex. Only the main texture changes.
            cached = new Material(m);
            cached.name = m.name + Suffix;
            cached.mainTexture = tex;
            s_mats[m] = cached;
            return cached;
        }

        /// <summary>
        /// A readable CPU copy of any texture at its own size, read through a temporary ARGB32
        /// render texture whose sRGB state matches the request.
        /// </summary>
        internal static Texture2D Readable(Texture t, bool srgb)
        {
            if (t == null)
                return null;
            // The temporary target's read/write mode matches srgb, so colour sheets come back as
            // stored and masks are not gamma-converted.
            var rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32,
                srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                // The last argument is "linear", hence !srgb. It must agree with the render
                // texture above, or values shift on the copy.
                var c = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false, !srgb);
                c.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
                c.Apply();
                return c;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>One composite texture at the fine texture's size: metal pixels stay FineWood's,
        /// the vanilla timber run (when one is found) is taken from the vanilla sheet with the fine
        /// alpha, and everything else is the fine texture scaled by the vanilla / fine colour gain.</summary>
        static Texture2D Compose(Texture fine, Texture maskTex, Texture vanilla)
        {
            var f = Readable(fine, true);
            var v = Readable(vanilla, true);
            // The mask is read linear so its red threshold of 0.5 means the stored value, not a
            // gamma-adjusted one.
            var k = maskTex != null ? Readable(maskTex, false) : null; // masks stay linear
            if (f == null || v == null)
                return null;
            int w = f.width, h = f.height;
            var fp = f.GetPixels();
            Color[] km = null;
            if (k != null)
            {
                km = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        km[y * w + x] = k.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
            }
            // The vanilla sheet, sampled at the target size - it may be bigger.
            var vp = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    vp[y * w + x] = v.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
            // Per column, the mean brightness of the vanilla sheet outside the metal.
            var classic = new float[w];
            float lo = float.MaxValue, hi = float.MinValue;
            for (int x = 0; x < w; x++)
            {
                float sum = 0f;
                int n = 0;
                for (int y = 0; y < h; y++)
                {
                    int i = y * w + x;
                    if (Metal(km, i))
                        continue;
                    sum += vp[i].r + vp[i].g + vp[i].b;
                    n++;
                }
                // A column that is all metal gets -1 and is kept out of lo / hi, so it cannot drag
                // the midpoint down.
                classic[x] = n > 0 ? sum / (3f * n) : -1f;
                if (n > 0)
                {
                    lo = Mathf.Min(lo, classic[x]);
                    hi = Mathf.Max(hi, classic[x]);
                }
            }
            // Halfway between the darkest and the brightest non-metal column. Example: lo 0.20, hi
            // 0.60 gives mid 0.40. If no column has timber, lo and hi stay at their extremes and
            // hasBand fails.
            float mid = (lo + hi) * 0.5f;
            // The timber run: the columns from the right edge inward that are brighter than the midpoint.
            int split = w;
            // The scan walks left from the last column and stops at the first column at or below
            // the midpoint. An all-metal column (-1) always stops it.
            for (int x = w - 1; x >= 0; x--)
            {
                if (classic[x] <= mid)
                    break;
                split = x;
            }
            // The timber run only counts when it starts between 30% and 80% of the width and the
            // column brightness spread is above 0.08. For w = 512, split must lie in 153.6..409.6.
            // Otherwise the whole sheet is recoloured by the gain.
            bool hasBand = split >= w * 0.30f && split <= w * 0.80f && hi - lo > 0.08f;
            // The gain: vanilla over fine colour sums outside the metal, over the timber run's columns
            // when there is one, else over the whole image.
            var sumV = Color.clear;
            var sumF = Color.clear;
            int spans = 0;
            for (int y = 0; y < h; y++)
                for (int x = hasBand ? split : 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (Metal(km, i))
                        continue;
                    sumV += vp[i];
                    sumF += fp[i];
                    spans++;
                }
            // Everything sampled was metal, so there is no timber to measure a gain from. No
            // composite is made and the material is left as it is.
            if (spans == 0)
                return null;
            // Per channel, vanilla sum over fine sum. Example: sumV.r 40 and sumF.r 80 give gain.r
            // 0.5. A channel whose fine sum is at or below 0.001 keeps gain 1 instead of dividing
            // by near zero.
            var gain = new Color(sumF.r > 0.001f ? sumV.r / sumF.r : 1f,
                                 sumF.g > 0.001f ? sumV.g / sumF.g : 1f,
                                 sumF.b > 0.001f ? sumV.b / sumF.b : 1f, 1f);
            var o = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (Metal(km, i))
                        o[i] = fp[i]; // FineWood's steel, as is
                    else if (hasBand && x >= split)
                    {
                        // The vanilla timber as is, with the fine alpha.
                        var c2 = vp[i];
                        // The vanilla timber keeps the fine alpha so cut-out edges stay where
                        // FineWood's mesh expects them.
                        c2.a = fp[i].a;
                        o[i] = c2;
                    }
                    else
                        o[i] = new Color(Mathf.Clamp01(fp[i].r * gain.r), Mathf.Clamp01(fp[i].g * gain.g), Mathf.Clamp01(fp[i].b * gain.b), fp[i].a);
                }
            // Mipmaps on, sRGB. Apply(true, false) builds the mips and keeps the pixels readable.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
            tex.name = fine.name + Suffix;
            tex.wrapMode = fine.wrapMode;
            tex.filterMode = fine.filterMode;
            tex.anisoLevel = fine.anisoLevel;
            tex.SetPixels(o);
            tex.Apply(true, false);
            // Only the unworn sheet sets the reported gain and split. A worn sheet still gets its
            // own gain inside its own texture, but it never overwrites Gain or PlankSplit.
            if (!fine.name.ToLowerInvariant().Contains("worn")) // the unworn sheet sets the reported gain and split
            {
                s_gain = gain;
                PlankSplit = hasBand ? split : -1;
            }
            // The readable copies are temporary. The composite texture is the only one kept.
            UnityEngine.Object.Destroy(f);
            UnityEngine.Object.Destroy(v);
            if (k != null)
                UnityEngine.Object.Destroy(k);
            return tex;
        }

        /// <summary>A metal pixel: the mask's red above one half.</summary>
        internal static bool Metal(Color[] mask, int i)
        {
            // With no mask, no pixel is metal, so the whole sheet is recoloured or replaced.
            return mask != null && mask[i].r > 0.5f;
        }

        /// <summary>
        /// The FineWood Heavy Gate's own icon recoloured channel for channel with the gain.
        /// </summary>
        static Sprite Tinted(Sprite icon, Color gain)
        {
            // The icon may be one cell of a larger atlas. The whole texture is read, and only
            // textureRect is cut out below.
            var src = Readable(icon.texture, true);
            if (src == null)
                return null;
            var rect = icon.textureRect;
            int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
            // The rect is rounded to whole pixels because GetPixels takes integers.
            var px = src.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), w, h);
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color(Mathf.Clamp01(px[i].r * gain.r), Mathf.Clamp01(px[i].g * gain.g), Mathf.Clamp01(px[i].b * gain.b), px[i].a);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
            tex.name = Name + "_icon";
            tex.SetPixels(px);
            // The mips are not rebuilt, and the second argument true makes the icon texture
            // non-readable once uploaded.
            tex.Apply(false, true);
            UnityEngine.Object.Destroy(src);
            // A centred pivot and the source's pixels-per-unit keep the icon the same on-screen
            // size as the original.
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
            s.name = Name + "_icon";
            return s;
        }

        // ---------------------------------------------------------------- balance

        /// <summary>
        /// Live: category, crafting station and icon from the original; health 1000 unless the
        /// balance sets it; cost = the FineWood gate's materials with FineWood / RoundLog as Wood,
        /// unless the balance sets it.
        /// </summary>
        internal static void Refresh(GameObject orig)
        {
            if (s_clone == null || orig == null)
                return;
            var src = orig.GetComponent<Piece>();
            var piece = s_clone.GetComponent<Piece>();
            if (src == null || piece == null)
                return;
            piece.m_category = src.m_category;
            piece.m_craftingStation = src.m_craftingStation;
            if (s_icon != null)
                piece.m_icon = s_icon;
            else if (src.m_icon != null) // no tinted sprite (dedicated server): the original's
                piece.m_icon = src.m_icon;
            piece.m_usage |= Piece.UsageTagFlags.LeftHanded;
            var balance = PrireTo.Balance.Current;
            var wnt = s_clone.GetComponent<WearNTear>();
            // A health entry for this name in the balance wins. Only without one is 1000 forced
            // back on each pass.
            if (wnt != null && (balance == null || balance.Health == null || !balance.Health.ContainsKey(Name)))
                wnt.m_health = Health;
            // A cost entry in the balance wins. Returning here leaves whatever cost the balance
            // set.
            if (balance != null && balance.Costs != null && balance.Costs.ContainsKey(Name))
                return;
            var cost = WoodCost(src.m_resources); // FineWood / RoundLog entries count as Wood
            if (cost == null)
                return;
            piece.m_resources = cost;
            var text = CostText(cost);
            // Logged only when the cost text changes, so repeated passes stay quiet.
            if (text != s_lastCost)
            {
                s_lastCost = text;
                QualityOfLifePlugin.Log.LogInfo("Heavy Wood Gate: cost = " + text + " (the FineWood gate's " + CostText(src.m_resources) +
                                 " with FineWood / RoundLog as Wood).");
            }
        }

        /// <summary>
        /// FineWood and RoundLog are the entries that become vanilla Wood; everything else stays as it is.
        /// </summary>
        internal static bool IsFineTimber(string item)
        {
            return item == "FineWood" || item == "RoundLog";
        }

        /// <summary>
        /// The requirement list with FineWood / RoundLog entries mapped onto vanilla Wood - one
        /// merged entry when both were there. Null when the list is empty or Wood is gone.
        /// </summary>
        internal static Piece.Requirement[] WoodCost(Piece.Requirement[] from)
        {
            if (from == null || from.Length == 0 || ObjectDB.instance == null)
                return null;
            var wood = ObjectDB.instance.GetItemPrefab("Wood");
            var woodItem = wood != null ? wood.GetComponent<ItemDrop>() : null;
            if (woodItem == null)
                return null;
            var cost = new List<Piece.Requirement>();
            Piece.Requirement merged = null;
            foreach (var req in from)
            {
                if (req == null || req.m_resItem == null)
                    continue;
                var fine = IsFineTimber(req.m_resItem.gameObject.name);
                // Only the first FineWood or RoundLog entry becomes a Wood entry. Later ones add
                // their m_amount to it. Example: FineWood 10 and RoundLog 4 give Wood 14. The
                // per-level amount of the later entries is not added.
                if (fine && merged != null)
                {
                    merged.m_amount += req.m_amount;
                    continue;
                }
                var copy = new Piece.Requirement();
                copy.m_resItem = fine ? woodItem : req.m_resItem;
                copy.m_amount = req.m_amount;
                copy.m_amountPerLevel = req.m_amountPerLevel;
                // Every entry in the new cost is set to be recovered, whatever the source entry
                // said.
                copy.m_recover = true;
                if (fine)
                    merged = copy;
                cost.Add(copy);
            }
            // A list whose entries were all null gives null, and Refresh then leaves the current
            // cost alone.
            return cost.Count > 0 ? cost.ToArray() : null;
        }

        /// <summary>A cost as text.</summary>
        internal static string CostText(Piece.Requirement[] rs)
        {
            if (rs == null)
                return "(none)";
            var parts = new List<string>();
            foreach (var req in rs)
                if (req != null && req.m_resItem != null)
                    parts.Add(req.m_resItem.gameObject.name + " " + req.m_amount);
            return string.Join(", ", parts.ToArray());
        }

        // ---------------------------------------------------------------- build menu

        /// <summary>
        /// The piece table holding the FineWood Heavy Gate.
        /// </summary>
        internal static PieceTable TableOf(GameObject orig)
        {
            return LadderSix.TableOf(orig);
        }

        /// <summary>
        /// Puts the clone right after the FineWood Heavy Gate on its table, or takes it off every
        /// table when [pieces] heavy_gate_wood is off or bypassed. Refreshes the local player's piece
        /// list when anything changed.
        /// </summary>
        internal static void SyncHammer()
        {
            if (ObjectDB.instance == null || s_clone == null || ZNetScene.instance == null)
                return;
            var orig = ZNetScene.instance.GetPrefab(Source);
            var tool = TableOf(orig);
            bool on = Enabled && !Bypass;
            bool changed = false;
            if (tool != null)
            {
                if (on)
                {
                    // When FineGates already placed a fine clone after the gate, the wood gate
                    // goes after that clone instead.
                    var anchor = GrandGates.FineCloneOn(tool, orig) ?? orig;
                    int want = tool.m_pieces.IndexOf(anchor) + 1;
                    int mine = tool.m_pieces.IndexOf(s_clone);
                    if (mine != want)
                    {
                        if (mine >= 0)
                            tool.m_pieces.RemoveAt(mine);
                        // The index is looked up again because removing the clone from before the
                        // anchor moves the anchor one place left.
                        tool.m_pieces.Insert(tool.m_pieces.IndexOf(anchor) + 1, s_clone);
                        changed = true;
                    }
                }
            }
            // When switched off, or when the FineWood gate is on no table, the clone is taken off
            // every tool's table, not just one.
            if (!on || tool == null) // off, or no table: off every menu
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    var t = item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item.m_itemData.m_shared.m_buildPieces : null;
                    if (t != null && t.m_pieces != null && t.m_pieces.Remove(s_clone))
                        changed = true;
                }
            // The first pass always logs the state. Later passes log only when a table changed.
            if (changed || !s_loggedHammer)
            {
                s_loggedHammer = true;
                QualityOfLifePlugin.Log.LogInfo("Heavy Wood Gate: " + (on
                    ? (tool != null ? "on the build menu right after the FineWood Heavy Gate" : "registered, NOT on a build menu (the FineWood gate is on none)")
                    : "registered, NOT on the build menu ([pieces] heavy_gate_wood is false)") + ".");
            }
            // The local player's list is rebuilt only when a table changed. Without this, the menu
            // keeps showing the old pieces until the next rebuild.
            if (changed && Player.m_localPlayer != null && s_updateList != null)
                try { s_updateList.Invoke(Player.m_localPlayer, null); }
                catch (Exception e) { PrireTo.Quiet.Once("HeavyGateWood: UpdateAvailablePiecesList", e); }
        }

        /// <summary>
        /// Reruns on every scene and prefab-database pass: no clone, another scene or a missing
        /// source means Register again; otherwise the looks, the balance and the menu are refreshed.
        /// </summary>
        internal static void Again()
        {
            if (ZNetScene.instance == null)
                return;
            // A new ZNetScene means the clone is not in its prefab lists yet, so Register runs in
            // full.
            bool gone = s_clone == null || s_scene != ZNetScene.instance;
            // While the source is missing, every pass retries Register, which picks the gate up
            // once FineWood has added it.
            if (gone || SourceMissing)
            {
                Register(ZNetScene.instance);
                return;
            }
            if (!s_madeLooks)
                MakeLooks(ZNetScene.instance);
            Refresh(ZNetScene.instance.GetPrefab(Source));
            SyncHammer();
        }
    }

    /// <summary>
    /// Running last and after FineWood means its gate is already in the scene. When the source is
    /// still absent, later passes retry.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPriority(Priority.Last)]
    [HarmonyBefore("zalnenex.piecebalance"), HarmonyAfter("blacks7ar.FineWoodBuildPieces", "zalnenex.architecture")]
    static class ZNetScene_Awake_HeavyGateWood
    {
        // Runs after FineWood Build Pieces has added its gate; any failure is caught here.
        static void Postfix(ZNetScene __instance)
        {
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => HeavyGateWood.Register(__instance)); }
            catch (Exception e) { QualityOfLifePlugin.Log.LogWarning("Heavy Wood Gate could not be registered: " + e); }
        }
    }

    /// <summary>
    /// ObjectDB passes rerun Again, so the Wood item lookup and the build tables are available for
    /// the cost and the menu.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    [HarmonyAfter("blacks7ar.FineWoodBuildPieces", "zalnenex.architecture")]
    static class ObjectDB_Awake_HeavyGateWood
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix()
        {
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => HeavyGateWood.Again()); }
            catch (Exception e) { PrireTo.Quiet.Once("HeavyGateWood: ObjectDB.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class ObjectDB_CopyOtherDB_HeavyGateWood
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("blacks7ar.FineWoodBuildPieces", "zalnenex.architecture")]
        static void Postfix()
        {
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => HeavyGateWood.Again()); }
            catch (Exception e) { PrireTo.Quiet.Once("HeavyGateWood: CopyOtherDB", e); }
        }
    }

    /// <summary>
    /// On spawn the local player exists, so SyncHammer can refresh that player's piece list.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    [HarmonyAfter("zalnenex.architecture")]
    static class Player_OnSpawned_HeavyGateWood
    {
        static void Postfix()
        {
            try { PrireTo.SafetyNet.Run("zalnenex.architecture", null, () => HeavyGateWood.Again()); }
            catch (Exception e) { PrireTo.Quiet.Once("HeavyGateWood: OnSpawned", e); }
        }
    }
}
