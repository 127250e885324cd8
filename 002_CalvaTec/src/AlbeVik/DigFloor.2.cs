using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace AlbeVik
{
    // Detects a dig stroke that lands where the terrain has already been dug down to the floor,
    // and plays the cue for it.
    internal static class DigFloor
    {
        private static FieldInfo s_delta, s_hmap, s_width;
        private static bool s_fieldsFailed;

        // The floor level in level-delta terms, with a small margin.
        internal static float FloorLevelDelta { get { return DigDepth.Floor() + 0.05f; } }

        private static bool InitFields()
        {
            // Checks that all three lookups are cached, so the reflection is done only once per
            // session.
            if (s_delta != null && s_hmap != null && s_width != null) return true;
            if (s_fieldsFailed) return false;
            // Private fields: if one is missing, the cue switches itself off.
            s_delta = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
            s_hmap = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_hmap");
            s_width = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_width");
            if (s_delta == null || s_hmap == null || s_width == null)
            {
                // Latched, so a missing field is looked up and warned about only once.
                s_fieldsFailed = true;
                TerrainHealthPlugin.Log.LogWarning("Dig floor cue: TerrainComp fields not found - the cue is off.");
                return false;
            }
            return true;
        }

        // True when the terrain vertex nearest the strike point has already been dug down to the floor.
        internal static bool AtFloor(Vector3 pos)
        {
            try
            {
                if (!InitFields()) return false;
                TerrainComp comp = TerrainComp.FindTerrainCompiler(pos);
                if (comp == null) return false;
                float[] delta = s_delta.GetValue(comp) as float[];
                Heightmap hmap = s_hmap.GetValue(comp) as Heightmap;
                if (delta == null || hmap == null) return false;
                int width = (int)s_width.GetValue(comp);
                int vx, vy; hmap.WorldToVertex(pos, out vx, out vy);
                int size = width + 1;
                // The delta array is row-major with width + 1 vertices per row; every index is
                // bounds-checked so that a strike at the terrain's edge returns false.
                if (vx < 0 || vy < 0 || vx >= size || vy >= size || vy * size + vx >= delta.Length) return false;
                // Example: at a floor of -8, the cue fires for deltas at or below -7.95.
                return delta[vy * size + vx] <= FloorLevelDelta;
            }
            catch (Exception e)
            {
                PrireTo.Quiet.Once("TerrainHealth: DigFloor.AtFloor", e);
                return false;
            }
        }

        // Config switches for the floor cue's sound and tint.
        internal static ConfigEntry<bool> SoundOn;
        internal static ConfigEntry<bool> TintOn;

        // The first of these that exists as a plain (non-networked) prefab is the thud.
        private static readonly string[] SoundNames = { "sfx_rock_hit", "sfx_build_hammer_stone", "sfx_wood_hit" };
        private static float s_nextSound;
        private static GameObject s_sfx;
        private static ZNetScene s_sfxScene;

        internal const float TINT_RADIUS = 1f;
        internal const float TINT_STRENGTH = 1f;

        // Throttled to one thud per 0.4 s of unscaled time.
        internal static void PlayThud(Vector3 pos)
        {
            try
            {
                // Unscaled time keeps the throttle working while the game is paused or
                // time-scaled.
                if (Time.unscaledTime < s_nextSound || ZNetScene.instance == null) return;
                // The throttle is advanced before the prefab lookup, so a failed lookup is also
                // retried no more than every 0.4 s.
                s_nextSound = Time.unscaledTime + 0.4f;
                // Looked up again when the scene instance changes, because a prefab cached from an
                // earlier scene would be gone.
                if (s_sfx == null || s_sfxScene != ZNetScene.instance)
                {
                    s_sfxScene = ZNetScene.instance; s_sfx = null;
                    for (int i = 0; i < SoundNames.Length && s_sfx == null; i++)
                    {
                        GameObject p = ZNetScene.instance.GetPrefab(SoundNames[i]);
                        // Prefabs with a ZNetView are skipped, because instantiating one locally
                        // would create a networked object.
                        if (p != null && p.GetComponent<ZNetView>() == null) s_sfx = p;
                    }
                }
                if (s_sfx == null) return;
                GameObject go = UnityEngine.Object.Instantiate(s_sfx, pos, Quaternion.identity);
                ZSFX z = go.GetComponentInChildren<ZSFX>();
                if (z != null)
                {
                    // Full volume, low pitch.
                    z.m_minVol = 1f; z.m_maxVol = 1f;
                    z.m_minPitch = 0.4f; z.m_maxPitch = 0.45f;
                }
                // When the prefab has no TimedDestruction of its own, the copy is destroyed after
                // 3 s so the thuds do not accumulate.
                if (go.GetComponent<TimedDestruction>() == null) UnityEngine.Object.Destroy(go, 3f);
            }
            catch (Exception e) { PrireTo.Quiet.Once("TerrainHealth: DigFloor.PlayThud", e); }
        }
    }

    // The pickaxe's stroke: its dig depth is scaled by ground health, and a stroke at the dug-out
    // floor gives a thud, a tint and a message.
    [HarmonyLib.HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    internal static class Attack_SpawnOnHitTerrain_Dig
    {
        // The floor message is shown at most every 15 seconds.
        private static float s_nextFloorMessage;

        // Set while a patched stroke is being applied, so its terrain operation is sent to the
        // terrain's owner. ThreadStatic so it cannot leak into another thread's operation.
        [ThreadStatic] internal static bool Pending;

        // Everything the patch changes on the prefab's settings is restored afterwards.
        private sealed class PaintSave
        {
            public bool Cleared, HeightCheck;
            public TerrainModifier.PaintType Type;
            public float Radius, Strength;
            public static PaintSave Capture(TerrainOp.Settings s)
            {
                return new PaintSave
                {
                    Cleared = s.m_paintCleared,
                    HeightCheck = s.m_paintHeightCheck,
                    Type = s.m_paintType,
                    Radius = s.m_paintRadius,
                    Strength = s.m_paintStrength,
                };
            }
            public void Restore(TerrainOp.Settings s)
            {
                s.m_paintCleared = Cleared;
                s.m_paintHeightCheck = HeightCheck;
                s.m_paintType = Type;
                s.m_paintRadius = Radius;
                s.m_paintStrength = Strength;
            }
        }

        private sealed class Saved
        {
            public TerrainOp Op;
            public float Delta;
            public PaintSave OpPaint;
        }

        // The floor tint painted where the stroke lands.
        private static void ApplyTint(TerrainOp.Settings s)
        {
            s.m_paintCleared = true;
            s.m_paintType = (TerrainModifier.PaintType)5;
            s.m_paintRadius = DigFloor.TINT_RADIUS;
            s.m_paintStrength = DigFloor.TINT_STRENGTH;
            s.m_paintHeightCheck = false;
        }

        private static void Prefix(Vector3 hitPoint, GameObject prefab, Character character, ItemDrop.ItemData weapon,
            out Saved __state)
        {
            __state = null;
            if (prefab == null || weapon == null || weapon.m_shared == null) return;
            if (weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes) return;
            TerrainOp op = prefab.GetComponentInChildren<TerrainOp>();
            if (op == null || op.m_settings == null) return;
            if (!op.m_settings.m_raise || op.m_settings.m_raiseDelta >= 0f) return;   // a rise or a smooth round is never a dig

            TerrainOp.Settings s = op.m_settings;
            PrireTo.Balance cur = PrireTo.Balance.Current;
            bool allowanceFired = false;
            float allowanceScale = 1f;

            // Ground health: the stroke's dig depth is scaled by the pickaxe damage against the
            // ground's health and hardness, clamped to the balance's limits. An exempt local
            // player digs as usual.
            bool exempt = character != null && character == Player.m_localPlayer && CalvaTec.SeasonExempt.LocalExempt;
            if (cur.GroundHealth > 0f && !exempt)
            {
                float pick = weapon.GetDamage().m_pickaxe;
                if (pick > 0f)
                {
                    float volume = Ground.DigVolume(s.m_raiseRadius, -s.m_raiseDelta, s.m_raisePower);
                    if (volume > 0f)
                    {
                        // Example: with 30 pickaxe damage, ground health 100 and hardness 2, the
                        // fraction is 0.15; if the dig volume is 0.5, the scale is 0.3.
                        float fraction = pick / (cur.GroundHealth * Ground.Hardness(hitPoint));
                        allowanceScale = Mathf.Clamp(fraction / volume, 0.05f, cur.MaxDig);
                        allowanceFired = true;
                    }
                }
            }

            bool sound = DigFloor.SoundOn != null && DigFloor.SoundOn.Value;
            bool tint = DigFloor.TintOn != null && DigFloor.TintOn.Value;
            bool soft = (sound || tint) && DigFloor.AtFloor(hitPoint);
            // With nothing to change, __state stays null, Pending stays false, and the stroke runs
            // the vanilla way.
            if (!allowanceFired && !soft) return;

            float strikeRadius = op.GetRadius();
            // Inside a ward the player may not use, neither the depth change nor the cue is
            // applied, and no state is saved.
            if (!PrivateArea.CheckAccess(hitPoint, strikeRadius, false, false)) return;

            if (soft && character != null && character == Player.m_localPlayer
                && !Location.IsInsideNoBuildLocation(hitPoint) && !((Character)Player.m_localPlayer).InInterior())
            {
                if (sound) DigFloor.PlayThud(hitPoint);
                if (Time.time >= s_nextFloorMessage)
                {
                    // Uses scaled game time, unlike the thud throttle.
                    s_nextFloorMessage = Time.time + 15f;
                    ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center,
                        "Bedrock: you can't dig any deeper here");
                }
            }

            bool doTint = soft && tint;
            // The original delta and paint values are captured before any change, so the finalizer
            // restores them exactly.
            __state = new Saved { Op = op, Delta = s.m_raiseDelta, OpPaint = PaintSave.Capture(s) };
            // raiseDelta is negative for a dig, so scaling it by 0.05 to MaxDig keeps its sign and
            // only changes the depth.
            if (allowanceFired) s.m_raiseDelta = __state.Delta * allowanceScale;
            if (doTint) ApplyTint(s);
            // Set last, so that TerrainComp.ApplyOperation during this stroke is rerouted to the
            // owner.
            Pending = true;
        }

        private static void Finalizer(Saved __state)
        {
            // Cleared first and always, so an exception from the original method cannot leave
            // later vanilla operations being rerouted.
            Pending = false;
            if (__state == null || __state.Op == null || __state.Op.m_settings == null) return;
            // Put back unconditionally: the prefab's settings are shared by every later stroke, so
            // a scaled delta or a tint left behind would carry over. Being a finalizer, this runs
            // even when the original method throws.
            __state.Op.m_settings.m_raiseDelta = __state.Delta;
            if (__state.OpPaint != null) __state.OpPaint.Restore(__state.Op.m_settings);
        }
    }

    // While a patched stroke is pending, its operation is sent to the terrain's owner over the
    // mod's RPC instead of being applied the vanilla way.
    [HarmonyLib.HarmonyPatch(typeof(TerrainComp), "ApplyOperation")]
    internal static class TerrainComp_ApplyOperation_Remote
    {
        private static bool Prefix(TerrainComp __instance, TerrainOp modifier)
        {
            if (!Attack_SpawnOnHitTerrain_Dig.Pending || modifier == null || modifier.m_settings == null) return true;
            TerrainOp.Settings s = RemoteOp.Copy(modifier.m_settings);
            Vector3 rot = s.m_rotation ? modifier.transform.forward : Vector3.zero;
            // Computed here but Send is given 0 as the hash, which is what marks a pickaxe stroke
            // on the receiving end.
            int hash = Utils.GetPrefabName(modifier.gameObject.name).GetStableHashCode();
            // When Send fails (no valid view or reflection missing), the vanilla ApplyOperation
            // runs instead, so the stroke is not lost.
            return !RemoteOp.Send(__instance, modifier.transform.position, rot, s, hash, 0f);
        }
    }

    // Sends terrain operations to the terrain's owner, who applies those that pass the sender
    // checks. The operation carries a hash of its prefab name for the paint curve.
    internal static class RemoteOp
    {
        private static readonly System.Reflection.FieldInfo s_nview =
            HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_nview");
        private static readonly System.Reflection.MethodInfo s_doOp =
            HarmonyLib.AccessTools.Method(typeof(TerrainComp), "DoOperation",
                new Type[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });
        // Value fields only -- the paint curve rides aside.
        private static readonly System.Reflection.FieldInfo[] s_fields = Fields();

        // The mod's own operation kinds, sent in place of the field count.
        private const int SmoothKind = -7001;
        private const int RestoreKind = -7002;
        private const int LevelKind = -7003;
        private const int PoolPaintKind = -7005;
        private const int SquareKind = -7006;

        internal const string Rpc = "ZalneNex_TerrainOp";
        [ThreadStatic] internal static bool Applying;
        [ThreadStatic] internal static bool ForeignVanilla;

        internal static bool Ready { get { return s_nview != null && s_doOp != null; } }
        private static bool s_warned;

        // Every public instance bool, float, int and enum field of the settings, in name order.
        private static System.Reflection.FieldInfo[] Fields()
        {
            List<System.Reflection.FieldInfo> l = new List<System.Reflection.FieldInfo>();
            foreach (System.Reflection.FieldInfo f in typeof(TerrainOp.Settings).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                Type t = f.FieldType;
                if (t == typeof(bool) || t == typeof(float) || t == typeof(int) || t.IsEnum) l.Add(f);
            }
            // Ordinal name order gives both ends the same field sequence, whatever order
            // reflection returns the fields in.
            l.Sort(delegate(System.Reflection.FieldInfo a, System.Reflection.FieldInfo b)
            { return string.CompareOrdinal(a.Name, b.Name); });
            return l.ToArray();
        }

        internal static ZNetView ViewOf(TerrainComp c)
        {
            if (s_nview == null || c == null) return null;
            return s_nview.GetValue(c) as ZNetView;
        }

        // A copy of the settings' value fields plus the paint curve.
        internal static TerrainOp.Settings Copy(TerrainOp.Settings s)
        {
            TerrainOp.Settings c = new TerrainOp.Settings();
            // Only value fields are copied; the paint curve is shared by reference on the next
            // line.
            foreach (System.Reflection.FieldInfo f in s_fields) f.SetValue(c, f.GetValue(s));
            c.m_paintCurve = s.m_paintCurve;
            return c;
        }

        // True when the operation was handed to the RPC (the owner applies it).
        internal static bool Send(TerrainComp comp, Vector3 pos, Vector3 rot, TerrainOp.Settings s,
            int baseHash, float wallBand)
        {
            ZNetView view = ViewOf(comp);
            if (!Ready || view == null || !view.IsValid() || s == null) return false;
            ZPackage pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(rot);
            pkg.Write(baseHash);
            pkg.Write(wallBand);
            // The field count is sent where the mod's own kinds put their negative kind code, and
            // the receiver tells the two apart by it.
            pkg.Write(s_fields.Length);
            foreach (System.Reflection.FieldInfo f in s_fields)
            {
                object v = f.GetValue(s);
                Type t = f.FieldType;
                if (t == typeof(bool)) pkg.Write((bool)v);
                else if (t == typeof(float)) pkg.Write((float)v);
                else pkg.Write(Convert.ToInt32(v));
            }
            view.InvokeRPC(Rpc, pkg);
            return true;
        }

        // Applied on the terrain's owner only, after the sender checks.
        internal static void Handle(TerrainComp comp, long sender, ZPackage p)
        {
            ZNetView view = ViewOf(comp);
            // Only the owner applies the operation; other peers that get the RPC ignore it.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            try
            {
                Vector3 pos = p.ReadVector3();
                Vector3 rot = p.ReadVector3();
                int baseHash = p.ReadInt();
                float wallBand = p.ReadSingle();
                int count = p.ReadInt();
                // A NaN or infinite position would slip through the distance test below, so it is
                // refused before any other check.
                if (!SenderCheck.Finite(pos)) return;
                // Flowing water paints its lake beds from the spring's owner, not from a tool.
                if (count == ObraTec.FlowPaint.Marker) { ObraTec.FlowPaint.Handle(comp, p, pos); return; }
                // A pickaxe stroke is sent with hash 0 and the full field count, and only that
                // shape gets the wider crater reach; every other message is held to the tool
                // reach.
                bool pickaxe = count == s_fields.Length && baseHash == 0;
                string reason = SenderCheck.Reach(sender, pos, pickaxe ? SenderCheck.CraterReach : SenderCheck.ToolReach);
                // The mod's own kinds carry their brush size after the first int; the square kinds
                // must use one of the fixed half-widths and clear the ward.
                if (reason == null && (count == LevelKind || count == RestoreKind || count == SmoothKind
                    || count == PoolPaintKind || count == SquareKind))
                {
                    // Peeks at the float after the kind's first int and then rewinds, so each
                    // kind's own handler still reads its package from the start.
                    int m = p.GetPos();
                    p.ReadInt();
                    float m2 = p.ReadSingle();
                    p.SetPos(m);
                    if (float.IsNaN(m2) || float.IsInfinity(m2) || m2 > SenderCheck.MaxRadius) reason = "brush " + m2 + " m";
                    if (reason == null && (count == SquareKind || count == RestoreKind))
                    {
                        if (!SenderCheck.SquareHalf(m2))
                            reason = "square half-width " + m2 + " m (only 0.5 / 1 / 2 / 4)";
                        else
                            reason = SenderCheck.Ward(sender, pos, m2 * 1.42f);
                    }
                }
                if (reason != null) { SenderCheck.Refused(sender, "terrain message", reason); return; }
                if (count == LevelKind) { LevelOp.Handle(comp, p, pos); return; }
                if (count == PoolPaintKind) { PoolPaintOp.Handle(comp, p, pos); return; }
                if (count == RestoreKind) { RestoreOp.Handle(comp, p, pos); return; }
                if (count == SquareKind) { SquareOp.Handle(comp, p, pos); return; }
                if (count == SmoothKind) { SmoothOp.Handle(comp, p, pos); return; }
                // The count doubles as a layout check: a sender whose settings type has a
                // different number of value fields would be read out of step.
                if (count != s_fields.Length)
                {
                    // Both this warning and the failure warning below share one latch, so only the
                    // first problem of either kind is logged.
                    if (!s_warned) { s_warned = true; UnityEngine.Debug.LogWarning("[ZalneNex] Terrain message from a different plugin version ignored."); }
                    return;
                }
                TerrainOp.Settings s = new TerrainOp.Settings();
                TerrainOp op;
                // Restores the paint curve from the local prefab, since only value fields travel
                // over the wire; with hash 0 or an unknown prefab the curve stays unset.
                if (baseHash != 0
                    && ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(baseHash, out op)
                    && op != null && op.m_settings != null)
                    s.m_paintCurve = op.m_settings.m_paintCurve;
                foreach (System.Reflection.FieldInfo f in s_fields)
                {
                    Type t = f.FieldType;
                    if (t == typeof(bool)) f.SetValue(s, p.ReadBool());
                    else if (t == typeof(float)) f.SetValue(s, p.ReadSingle());
                    else
                    {
                        int v = p.ReadInt();
                        f.SetValue(s, t.IsEnum ? Enum.ToObject(t, v) : (object)v);
                    }
                }
                reason = SenderCheck.Settings(sender, s);
                if (reason != null) { SenderCheck.Refused(sender, "terrain message", reason); return; }
                // Applying stays set only while DoOperation runs, and the finally clears it along
                // with the wall band even if the invoke throws.
                Applying = true;
                CreatureTerrainDamage.CraterWallBand.Band = wallBand;
                CreatureTerrainDamage.CraterWallBand.Active = wallBand > 0f;
                try { s_doOp.Invoke(comp, new object[] { pos, rot, s }); }
                finally { CreatureTerrainDamage.CraterWallBand.Active = false; Applying = false; }
            }
            catch (Exception e)
            {
                if (!s_warned) { s_warned = true; UnityEngine.Debug.LogWarning("[ZalneNex] Terrain message failed: " + e.Message); }
            }
        }
    }

    // Judges of a remote terrain package: every value that reaches the local world is checked
    // against the tools' limits, and refused otherwise.
    internal static class SenderCheck
    {
        internal const float MaxRadius = 16f;

        // How far from the sender a stroke may land: tools, and pickaxe craters.
        internal const float ToolReach = 50f;
        internal const float CraterReach = 240f;

        private static readonly System.Collections.Generic.Dictionary<long, float> s_lastWarn =
            new System.Collections.Generic.Dictionary<long, float>();

        private static readonly System.Reflection.FieldInfo s_allAreas =
            HarmonyLib.AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly System.Reflection.FieldInfo s_wardPiece =
            HarmonyLib.AccessTools.Field(typeof(PrivateArea), "m_piece");
        private static readonly System.Reflection.MethodInfo s_wardEnabled =
            HarmonyLib.AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        private static readonly System.Reflection.MethodInfo s_wardInside =
            HarmonyLib.AccessTools.Method(typeof(PrivateArea), "IsInside", new Type[] { typeof(Vector3), typeof(float) });
        private static readonly System.Reflection.MethodInfo s_wardPermitted =
            HarmonyLib.AccessTools.Method(typeof(PrivateArea), "IsPermitted", new Type[] { typeof(long) });

        // The local peer and the server are trusted.
        internal static bool Trusted(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return true;
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // On the server there is no server peer, so only the local session id counts as
            // trusted.
            ZNetPeer server = net.IsServer() ? null : net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        internal static ZDO CharacterOf(long sender)
        {
            ZNet net = ZNet.instance;
            ZDOMan man = ZDOMan.instance;
            if (net == null || man == null) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZNetView v = p.GetComponent<ZNetView>();
                // A player object owned by the sender is taken as the sender's character first.
                if (v != null && v.IsValid() && v.GetZDO().GetOwner() == sender) return v.GetZDO();
            }
            // Failing an owned player, the peer's character id places it.
            ZNetPeer peer = net.GetPeer(sender);
            if (peer != null && !peer.m_characterID.IsNone())
            {
                ZDO z = man.GetZDO(peer.m_characterID);
                if (z != null) return z;
            }
            ZDOID cid;
            bool hasPos;
            Vector3 pos;
            if (FromPlayerList(sender, out cid, out hasPos, out pos))
                return man.GetZDO(cid);
            return null;
        }

        // The joined-player list: the sender's character id, and its position when public.
        private static readonly System.Reflection.MethodInfo s_playerList =
            HarmonyLib.AccessTools.Method(typeof(ZNet), "GetPlayerList");
        private static System.Reflection.FieldInfo s_piChar, s_piPublic, s_piPos;

        private static bool FromPlayerList(long sender, out ZDOID cid, out bool hasPos,
            out Vector3 pos)
        {
            cid = ZDOID.None; hasPos = false; pos = Vector3.zero;
            if (s_playerList == null || ZNet.instance == null) return false;
            System.Collections.IList list = s_playerList.Invoke(ZNet.instance, null)
                as System.Collections.IList;
            if (list == null) return false;
            foreach (object pi in list)
            {
                if (pi == null) continue;
                if (s_piChar == null)
                {
                    Type t = pi.GetType();
                    s_piChar = HarmonyLib.AccessTools.Field(t, "m_characterID");
                    s_piPublic = HarmonyLib.AccessTools.Field(t, "m_publicPosition");
                    s_piPos = HarmonyLib.AccessTools.Field(t, "m_position");
                    // Field lookups are cached from the first entry's runtime type; without a
                    // character id field the list cannot be used.
                    if (s_piChar == null) return false;
                }
                ZDOID id = (ZDOID)s_piChar.GetValue(pi);
                // The ZDOID's UserID is the session id of the peer that created it, which is how
                // it is matched to the sender.
                if (!id.IsNone() && id.UserID == sender)
                {
                    cid = id;
                    if (s_piPublic != null && s_piPos != null
                        && (bool)s_piPublic.GetValue(pi))
                    { hasPos = true; pos = (Vector3)s_piPos.GetValue(pi); }
                    return true;
                }
            }
            return false;
        }

        // The sender's character position; on a server the peer's reference position also serves.
        internal static bool PositionOf(long sender, out Vector3 pos)
        {
            pos = Vector3.zero;
            ZDO c = CharacterOf(sender);
            if (c != null) { pos = c.GetPosition(); return true; }
            ZNet net = ZNet.instance;
            if (net == null) return false;
            ZNetPeer peer = net.GetPeer(sender);
            // The reference position is only used on the server, where the peer's position is
            // tracked.
            if (peer != null && net.IsServer()) { pos = peer.m_refPos; return true; }
            ZDOID cid; bool hasPos; Vector3 listed;
            if (FromPlayerList(sender, out cid, out hasPos, out listed) && hasPos)
            { pos = listed; return true; }
            return false;
        }

        // The sender's player id, as compared against a ward's creator.
        internal static long PlayerIdOf(long sender)
        {
            if (sender == ZDOMan.GetSessionID() && Game.instance != null
                && Game.instance.GetPlayerProfile() != null)
                return Game.instance.GetPlayerProfile().GetPlayerID();
            ZDO c = CharacterOf(sender);
            // Returns 0 when no character is found, and callers treat 0 as unknown.
            return c == null ? 0L : c.GetLong(ZDOVars.s_playerID, 0L);
        }

        // The square brush only occurs at these four half-widths.
        internal static bool SquareHalf(float half)
        {
            return Mathf.Abs(half - 0.5f) < 0.01f || Mathf.Abs(half - 1f) < 0.01f
                || Mathf.Abs(half - 2f) < 0.01f || Mathf.Abs(half - 4f) < 0.01f;
        }

        // A stroke inside an enabled ward is refused unless the sender created it or is permitted on it,
        // or wards do not protect the ground ([qol] ward_protects_terrain = false).
        internal static string Ward(long sender, Vector3 pos, float radius)
        {
            if (Trusted(sender) || CalvaTec.WardTerrain.Unlocked) return null;
            // If any reflection lookup failed, strokes from untrusted senders are refused rather
            // than let through unchecked.
            if (s_allAreas == null || s_wardPiece == null || s_wardEnabled == null
                || s_wardInside == null || s_wardPermitted == null) return "ward check unavailable";
            long pid = PlayerIdOf(sender);
            if (pid == 0L) return "sender's player id not found";
            System.Collections.Generic.List<PrivateArea> all =
                s_allAreas.GetValue(null) as System.Collections.Generic.List<PrivateArea>;
            bool wardHere = false;
            if (all != null) foreach (PrivateArea pa in all)
            {
                if (pa == null || !(bool)s_wardEnabled.Invoke(pa, null)) continue;
                if (!(bool)s_wardInside.Invoke(pa, new object[] { pos, radius })) continue;
                wardHere = true;
                Piece pc = s_wardPiece.GetValue(pa) as Piece;
                // A sender who built or is permitted on any enabled ward covering the stroke is
                // allowed, even when other wards overlap it.
                if (pc != null && pc.GetCreator() == pid) return null;
                if ((bool)s_wardPermitted.Invoke(pa, new object[] { pid })) return null;
            }
            // A stroke that no enabled ward covers is allowed.
            if (!wardHere) return null;
            return "ward";
        }

        internal static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        // The operation has to land within reach of the player the message came from.
        internal static string Reach(long sender, Vector3 pos, float reach)
        {
            if (Trusted(sender)) return null;
            Vector3 ppos;
            if (!PositionOf(sender, out ppos)) return "sender's character not found";
            float d = Utils.DistanceXZ(ppos, pos);
            // Written as !(d <= reach) so that a NaN distance is refused as well.
            if (!(d <= reach)) return "lands " + Mathf.RoundToInt(d) + " m from the sender";
            return null;
        }

        // The tools' radius and height windows.
        internal static string Settings(long sender, TerrainOp.Settings s)
        {
            if (Trusted(sender)) return null;
            // The balance's dig depth caps both a raise delta and a level offset, in either
            // direction.
            float hMax = PrireTo.Balance.Current.DigDepth;
            if (s.m_level && !Within(s.m_levelRadius, MaxRadius)) return "level radius " + s.m_levelRadius;
            if (s.m_raise && !Within(s.m_raiseRadius, MaxRadius)) return "raise radius " + s.m_raiseRadius;
            if (s.m_smooth && !Within(s.m_smoothRadius, MaxRadius)) return "smooth radius " + s.m_smoothRadius;
            if (s.m_paintCleared && !Within(s.m_paintRadius, MaxRadius)) return "paint radius " + s.m_paintRadius;
            if (s.m_raise && !Within(Mathf.Abs(s.m_raiseDelta), hMax)) return "height change " + s.m_raiseDelta;
            if (s.m_level && !Within(Mathf.Abs(s.m_levelOffset), hMax)) return "level offset " + s.m_levelOffset;
            return null;
        }

        private static bool Within(float v, float max)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v) && v <= max;
        }

        // Logged at most once a minute per sender.
        internal static void Refused(long sender, string what, string why)
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                float last;
                if (s_lastWarn.TryGetValue(sender, out last) && now - last < 60f) return;
                s_lastWarn[sender] = now;
                // Once more than 64 senders are tracked, entries older than the minute window are
                // pruned so the map stays small.
                if (s_lastWarn.Count > 64)
                {
                    List<long> old = new List<long>();
                    foreach (KeyValuePair<long, float> kv in s_lastWarn) if (now - kv.Value >= 60f) old.Add(kv.Key);
                    foreach (long k in old) s_lastWarn.Remove(k);
                }
                UnityEngine.Debug.LogWarning("[ZalneNex] Refused a " + what + " from " + sender + ": " + why + ".");
            }
            catch (Exception) {}
        }
    }

    // Registers the mod's terrain RPC on every terrain comp; a duplicate registration is ignored.
    [HarmonyLib.HarmonyPatch(typeof(TerrainComp), "Awake")]
    internal static class TerrainComp_Awake_RemoteOp
    {
        private static void Postfix(TerrainComp __instance)
        {
            ZNetView view = RemoteOp.ViewOf(__instance);
            if (view == null || !view.IsValid()) return;
            TerrainComp comp = __instance;
            try
            {
                view.Register<ZPackage>(RemoteOp.Rpc,
                    delegate(long sender, ZPackage p) { RemoteOp.Handle(comp, sender, p); });
            }
            catch (ArgumentException) {}
        }
    }

    // Skips the other terrain mod's operation prefix while a patched stroke is pending and for
    // this mod's own brushes.
    [HarmonyLib.HarmonyPatch]
    internal static class AtmClaimGuard
    {
        private static bool Prepare()
        {
            // Prepare returns false when the other mod is absent, and Harmony then skips this
            // patch entirely.
            Type t = HarmonyLib.AccessTools.TypeByName("TerrainTools.Core.PreciseTerrainModifier");
            s_target = t != null
                ? HarmonyLib.AccessTools.Method(t, "ApplyOperationPrefix") : null;
            return s_target != null;
        }

        private static System.Reflection.MethodBase s_target;
        private static System.Reflection.MethodBase TargetMethod() { return s_target; }

        private static bool Prefix(TerrainOp modifier)
        {
            if (modifier == null) return true;
            // Returning false skips the other mod's prefix, so a pending stroke reaches this mod's
            // ApplyOperation patch unchanged.
            if (Attack_SpawnOnHitTerrain_Dig.Pending) return false;
            string name = Utils.GetPrefabName(modifier.gameObject);
            // The mod's own brushes are fixed shapes decided where they are cast.
            if (name == "zalnenex_smooth_round" || name == "zalnenex_smooth_square") return false;
            if (SmoothTool.FixedHalf(name) > 0f) return false;
            if (SquareSizes.IsAtm(name)) return false;
            return true;
        }
    }
}
