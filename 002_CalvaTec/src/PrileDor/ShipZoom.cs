/*
 * Scales the camera's maximum zoom distance while the local player is on a ship. Limit receives
 * the vanilla bound on each camera update and finds the ship through CurrentShip. It turns the
 * hull length into a step, via Tier and BaseTier or a parsed override, then turns the step into a
 * factor and applies it through Scaled. Lengths are measured from colliders once per prefab name
 * and kept in shared dictionaries. The four anchor lengths come from the prefab table when it
 * exists and from fixed values otherwise, and LogAll fills and logs these caches for every ship
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PrireTo;
using CalvaTec;
using UnityEngine;
using UnityEngine.Rendering;

namespace PrileDor
{
    // Size-aware ship camera. The camera's far limit is scaled by the hull length of the ship the
    // local player steers, is attached to, or stands on. Hull lengths are sorted into tiers by the
    // vanilla boats (Raft, Karve, VikingShip, VikingShip_Ashlands); every tier away from the base
    // ship moves the limit by step_percent. Per-prefab steps can be forced with "overrides"
    // (Prefab:step, separated by ',' or ';').
    internal static class ShipZoom
    {
        /// <summary>
        /// Section name under which every setting of this feature is looked up.
        /// </summary>
        internal const string Sec = "ship_zoom";
        internal const bool DefaultEnabled = true;
        internal const float DefaultStepPercent = 10f;
        internal const float DefaultBoostPercent = 50f;
        internal const string DefaultBaseShip = "Karve";
        internal const string DefaultOverrides = "";

        internal static int Inserted; // 1 = the limit call is in place, 0 = ship zoom inactive
        /// <summary>
        /// When set, Enabled reports false, so Limit returns the vanilla bound.
        /// </summary>
        internal static bool TestOff;
        /// <summary>
        /// Role found by the latest Limit call, using CurrentShip's numbering; Limit resets it to 0
        /// before each call.
        /// </summary>
        internal static int LastRole;

        /// <summary>
        /// Stays null until one Anchors call has measured all four boats, so a call made before the
        /// prefab table loads retries later instead of keeping the fallback values.
        /// </summary>
        static float[] s_anchors;
        /// <summary>
        /// Text the current s_ov was parsed from; it starts null, so the first call always parses,
        /// even for an empty setting.
        /// </summary>
        static string s_ovText;
        /// <summary>
        /// Limits the failure warning in Limit to the first exception, because Limit runs every
        /// frame.
        /// </summary>
        static bool s_warned;

        /// <summary>
        /// True when no graphics device exists; logging and scaling are skipped then.
        /// </summary>
        internal static bool Headless { get { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; } }

        static void Log(string s) { if (QualityOfLifePlugin.Log != null) QualityOfLifePlugin.Log.LogInfo(s); else Debug.Log("[ZalneNex] " + s); }
        internal static void Warn(string s) { if (QualityOfLifePlugin.Log != null) QualityOfLifePlugin.Log.LogWarning(s); else Debug.LogWarning("[ZalneNex] " + s); }

        /// <summary>
        /// Feature settings are only read when Balance.Current is non-null; without it the feature
        /// is off.
        /// </summary>
        internal static bool Enabled { get { return !TestOff && Balance.Current != null && BalanceExtra.Flag(Sec, "enabled", DefaultEnabled); } }

        internal static float StepPercent
        {
            get { return Balance.Current != null ? BalanceExtra.Num(Sec, "step_percent", DefaultStepPercent) : DefaultStepPercent; }
        }

        internal static float BoostPercent
        {
            get { return Balance.Current != null ? BalanceExtra.Num(Sec, "boost_percent", DefaultBoostPercent) : DefaultBoostPercent; }
        }

        internal static string BaseShip
        {
            get { return Balance.Current != null ? BalanceExtra.Str(Sec, "base_ship", DefaultBaseShip) : DefaultBaseShip; }
        }

        internal static readonly string[] AnchorNames = { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" }; // same order as AnchorFallback
        internal static readonly float[] AnchorFallback = { 6.91f, 10f, 17f, 22.5f }; // offline measurements

        // Read after Limit has run.
        internal static float LastFactor = 1f;

        // Per-prefab length (metres) + how it was measured. Filled once per prefab, not once per frame.
        static readonly Dictionary<string, float> s_len = new Dictionary<string, float>();
        static readonly Dictionary<string, string> s_src = new Dictionary<string, string>();
        static readonly HashSet<string> s_logged = new HashSet<string>();

        // Parsed "overrides" setting, re-parsed whenever its text changes.
        static readonly Dictionary<string, int> s_ov = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        static bool Override(string prefab, out int step)
        {
            step = 0;
            // Re-reading the setting on every call lets a changed override list apply without a
            // restart; parsing only happens when the text differs.
            string text = Balance.Current == null ? "" : BalanceExtra.StrList(Sec, "overrides", DefaultOverrides);
            if (!string.Equals(text, s_ovText, StringComparison.Ordinal))
            {
                s_ovText = text;
                s_ov.Clear();
                if (text != null)
                {
                    foreach (string entry in text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Exactly one ':' is accepted, so "A:B:1" or "A" is reported and skipped;
                        // a later entry for the same prefab replaces an earlier one, with names
                        // compared case-insensitively.
                        string[] parts = entry.Split(':');
                        int value;
                        if (parts.Length == 2 && parts[0].Trim().Length > 0 && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                        {
                            s_ov[parts[0].Trim()] = value;
                        }
                        else if (entry.Trim().Length > 0)
                        {
                            Warn("[ship_zoom] overrides: '" + entry.Trim() + "' is not Prefab:step - ignored");
                        }
                    }
                }
            }
            // A forced step of 0 still counts as an override and gives the base ship's factor.
            return prefab != null && s_ov.TryGetValue(prefab, out step);
        }

        internal static string PrefabName(Ship ship) { return ship == null ? null : Utils.GetPrefabName(ship.gameObject); }

        // The float collider first, the combined extents of all solid colliders along the ship's
        // z axis as the fallback. 0 = nothing measurable.
        internal static float Measure(Ship ship, out string source)
        {
            source = "none";
            if (ship == null) { return 0f; }
            // The float collider wins when present: its local z size times the world z scale, with
            // Abs so that a mirrored scale still gives a positive length.
            BoxCollider floatCollider = ship.m_floatCollider;
            if (floatCollider != null)
            {
                source = "float collider";
                return Mathf.Abs(floatCollider.size.z * floatCollider.transform.lossyScale.z);
            }
            Transform root = ship.transform;
            float min = float.MaxValue;
            float max = float.MinValue;
            // Inactive children are included, so a prefab whose parts are disabled can still be
            // measured.
            foreach (Collider col in ship.GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) { continue; }
                BoxCollider box = col as BoxCollider;
                MeshCollider mesh = col as MeshCollider;
                Vector3 center, size;
                if (box != null)
                {
                    center = box.center;
                    size = box.size;
                }
                else if (mesh != null && mesh.sharedMesh != null)
                {
                    Bounds bounds = mesh.sharedMesh.bounds;
                    center = bounds.center;
                    size = bounds.size;
                }
                else { continue; }
                // Each bit of corner picks the minus or plus half-size on one axis, giving all 8
                // box corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = center + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    // The corner goes to world space and then into the ship root's local space;
                    // InverseTransformPoint removes the root's scale, so multiplying by
                    // lossyScale.z restores metres.
                    float z = root.InverseTransformPoint(col.transform.TransformPoint(local)).z * root.lossyScale.z;
                    if (z < min) { min = z; }
                    if (z > max) { max = z; }
                }
            }
            // With no box or mesh collider, min and max keep their start values and this returns
            // 0.
            if (max <= min) { return 0f; }
            source = "collider extent";
            return max - min;
        }

        // The measured length for a ship: the prefab's when ZNetScene has it, the instance's otherwise.
        internal static float LengthOf(Ship ship)
        {
            string name = PrefabName(ship);
            if (name == null) { return 0f; }
            float len;
            // A cached length is returned even when it is 0, so an unmeasurable hull is not
            // re-measured each frame and falls into tier 0.
            if (s_len.TryGetValue(name, out len)) { LogOnce(name); return len; }
            Ship measured = ship;
            // Measuring the prefab rather than the instance gives every copy of a ship the same
            // length; the instance is used only when ZNetScene has no matching Ship prefab.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Ship prefabShip = prefab != null ? prefab.GetComponent<Ship>() : null;
            if (prefabShip != null) { measured = prefabShip; }
            string src;
            len = Measure(measured, out src);
            s_len[name] = len;
            s_src[name] = src + (prefabShip != null ? "" : ", instance");
            LogOnce(name);
            return len;
        }

        internal static float LengthOfPrefab(string prefab)
        {
            float cached; if (prefab != null && s_len.TryGetValue(prefab, out cached)) { return cached; }
            GameObject go = ZNetScene.instance != null && prefab != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Ship ship = go != null ? go.GetComponent<Ship>() : null;
            // -1 means the name is null, unknown or not a ship, which lets callers tell it apart
            // from a measured 0.
            return ship != null ? LengthOf(ship) : -1f;
        }

        // The vanilla boat lengths, cached once all four were measured.
        internal static float[] Anchors()
        {
            if (s_anchors != null) { return s_anchors; }
            float[] anchors = new float[4];
            bool allMeasured = true;
            for (int i = 0; i < 4; i++)
            {
                // A missing or zero-length anchor is replaced by its offline value, and that
                // call's result is not cached.
                float len = ZNetScene.instance != null ? LengthOfPrefabRaw(AnchorNames[i]) : -1f;
                if (len <= 0f) { len = AnchorFallback[i]; allMeasured = false; }
                anchors[i] = len;
            }
            bool ordered = anchors[0] < anchors[1] && anchors[1] < anchors[2] && anchors[2] < anchors[3];
            // The tier splits need strictly growing anchors; when measured lengths break that
            // order, all four fallback values are used and, once every anchor was measured,
            // cached.
            if (!ordered)
            {
                Warn("ShipZoom: the vanilla anchors are not in size order (" + anchors[0] + ", " + anchors[1] + ", " + anchors[2] + ", " + anchors[3] + ") - using the offline values");
                anchors = (float[])AnchorFallback.Clone();
            }
            if (allMeasured) { s_anchors = anchors; }
            return anchors;
        }

        /// <summary>
        /// Same as LengthOfPrefab but without logging and without a ZNetScene null check, so
        /// callers must check ZNetScene.instance first, as Anchors does.
        /// </summary>
        static float LengthOfPrefabRaw(string prefab)
        {
            float len;
            if (s_len.TryGetValue(prefab, out len)) { return len; }
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            Ship ship = go != null ? go.GetComponent<Ship>() : null;
            if (ship == null) { return -1f; }
            string src;
            len = Measure(ship, out src);
            s_len[prefab] = len;
            s_src[prefab] = src;
            return len;
        }

        // Tier 0..2 split at the midpoints between the vanilla boats; from the Longship on, one tier
        // per Longship-Ashlands gap.
        internal static int Tier(float len)
        {
            // With the fallback anchors: split01 = 8.455, split12 = 13.5, split23 = 19.75 and gap
            // = 5.5.
            float[] anchors = Anchors();
            float split01 = (anchors[0] + anchors[1]) * 0.5f;
            float split12 = (anchors[1] + anchors[2]) * 0.5f;
            float split23 = (anchors[2] + anchors[3]) * 0.5f;
            float gap = anchors[3] - anchors[2];
            if (len < split01) { return 0; }
            if (len < split12) { return 1; }
            if (len < split23) { return 2; }
            // A near-zero gap would divide by almost nothing, so everything above split23 stays
            // tier 3.
            if (gap <= 0.01f) { return 3; }
            // For example, a 30 m hull gives 3 + floor((30 - 19.75) / 5.5) = 3 + 1 = tier 4.
            return 3 + Mathf.FloorToInt((len - split23) / gap);
        }

        internal static int BaseTier()
        {
            float len = LengthOfPrefab(BaseShip);
            // An unknown base_ship name falls back to the Karve anchor, which is tier 1.
            if (len <= 0f) { len = Anchors()[1]; }
            return Tier(len);
        }

        internal static int StepOf(string prefab, float len)
        {
            int step;
            if (Override(prefab, out step)) { return step; }
            // With the fallback anchors and base Karve (tier 1), VikingShip at 17 m is tier 2, so
            // step +1 and factor 1.1 × 1.5 = 1.65.
            return Tier(len) - BaseTier();
        }

        internal static int StepOf(Ship ship) { return StepOf(PrefabName(ship), LengthOf(ship)); }

        /// <summary>
        /// Example: step -2 at 10 % gives 0.8, and boost_percent 50 makes it 1.2. The 0.1 floor keeps a
        /// large negative step or a large step_percent from giving zero or a negative limit.
        /// </summary>
        internal static float Factor(int step) { return Mathf.Max(0.1f, 1f + step * StepPercent / 100f) * Mathf.Max(0f, 1f + BoostPercent / 100f); }

        // A shrunk limit never goes below the land distance (or the vanilla limit, if smaller).
        internal static float Scaled(float max, float foot, float factor)
        {
            float scaled = max * factor;
            // Only shrinking is floored: max 10, foot 6 and factor 0.5 give 5, raised to min(10,
            // 6) = 6; factors of 1 or more are plain multiplication.
            if (factor < 1f) { scaled = Mathf.Max(scaled, Mathf.Min(max, foot)); }
            return scaled;
        }

        static void LogOnce(string name)
        {
            // The name is added to s_logged before computing, so the LengthOf and StepOf calls
            // below cannot log the same name twice.
            if (name == null || !s_logged.Add(name)) { return; }
            float len; if (!s_len.TryGetValue(name, out len)) { return; }
            int step = StepOf(name, len); string src; s_src.TryGetValue(name, out src);
            Log("ShipZoom: " + name + " hull " + len.ToString("0.00", CultureInfo.InvariantCulture) + " m (" + src + ") -> tier " + Tier(len) + ", step " + (step >= 0 ? "+" : "") + step + " vs " + BaseShip + " (zoom x" + Factor(step).ToString("0.00", CultureInfo.InvariantCulture) + ")");
        }

        internal static void LogAll()
        {
            // Nothing is measured without graphics or before the prefab table exists.
            if (Headless || ZNetScene.instance == null) { return; }
            float[] anchors = Anchors();
            Log("ShipZoom: anchors Raft " + anchors[0] + " / Karve " + anchors[1] + " / VikingShip " + anchors[2] + " / VikingShip_Ashlands " + anchors[3] + " m; base_ship " + BaseShip + ", step_percent " + StepPercent + ", enabled " + Enabled);
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) { continue; }
                Ship ship = go.GetComponent<Ship>(); if (ship == null) { continue; }
                // Fills the length cache for each ship prefab, so later Limit calls only read from
                // it.
                LengthOf(ship);
                LogOnce(go.name);
            }
        }

        // role: 1 = steering, 2 = attached to the ship, 3 = standing on it, 0 = none.
        internal static Ship CurrentShip(Player p, out int role)
        {
            role = 0;
            if (p == null) { return null; }
            // Checked in priority order: steering, then sitting attached to a ship, then standing
            // on one.
            Ship ship = p.GetControlledShip();
            if (ship != null) { role = 1; return ship; }
            if (p.IsAttachedToShip())
            {
                Transform attach = p.GetAttachPoint();
                ship = attach != null ? attach.GetComponentInParent<Ship>() : null;
                if (ship != null) { role = 2; return ship; }
            }
            ship = Ship.GetLocalShip();
            if (ship != null) { role = 3; return ship; }
            return null;
        }

        // Called from GameCamera.UpdateCamera with the vanilla upper zoom bound.
        public static float Limit(float max, GameCamera gc)
        {
            // Reset first, so that an early return or an exception leaves neutral values instead
            // of the previous frame's.
            LastFactor = 1f;
            LastRole = 0;
            try
            {
                if (gc == null || Headless || !Enabled) { return max; }
                int role;
                Ship ship = CurrentShip(Player.m_localPlayer, out role);
                if (ship == null) { return max; }
                LastRole = role;
                float factor = Factor(StepOf(ship));
                LastFactor = factor;
                // gc.m_maxDistance is the camera's distance limit used as the floor when the
                // factor shrinks the bound.
                return Scaled(max, gc.m_maxDistance, factor);
            }
            catch (Exception ex)
            {
                // Any exception falls back to the vanilla bound, so a measuring error cannot break
                // the camera.
                if (!s_warned)
                {
                    s_warned = true;
                    Warn("ShipZoom.Limit failed (the vanilla limit is used): " + ex.Message);
                }
                return max;
            }
        }
    }
}
