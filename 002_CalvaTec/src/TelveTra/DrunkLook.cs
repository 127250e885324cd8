using System.Collections.Generic;
using UnityEngine;

namespace TelveTra
{
    /// <summary>
    /// The drunk looks of the local player, driven by the five drunk hooks. Kingdom Ale sways and
    /// blurs the camera, shimmers the heat effect, burps and hiccups, and pukes once at the end;
    /// each fun drink has its own look. Everything is looks and sounds: no stat, food or health is
    /// touched, and every look is given back when the drink ends.
    /// </summary>
    internal static class DrunkLook
    {
        // Counters, read by the self-tests and reset by ResetCounters.
        internal static int SwayFrames, BlurFrames, HeatFrames, Burps, Hiccups, Pukes;
        internal static int FireBurps, GlowSpawns, OverlayFrames, Whispers, VignetteFrames, LeafPuffs, Grunts, Footprints;
        internal static float LastRoll;
        internal static string BlurHow = "no blur yet", PukeUses = "no puke yet", GhostNote = "no shimmer yet";

        // What is changed now and must be given back.
        internal static bool DofSaved, HeatTouched;
        internal static int OverlayCount;
        internal static readonly PPModel VignetteModel = new PPModel("vignette");
        private static readonly PPModel s_blur = new PPModel("depthOfField");
        internal static bool PostSaved { get { return VignetteModel.Saved || s_blur.Saved; } }

        private static readonly List<GameObject> s_live = new List<GameObject>();
        private static DrinkLook s_was;
        private static float s_started, s_nextSound, s_nextA, s_nextB, s_nextC;
        private static bool s_lastWasHiccup;
        private static int s_run;
        private static Vector3 s_lastStep;
        private static int s_aleOverride = -1;

        // ------------------------------------------------------------ which look

        /// <summary>-1 follows [qol] kingdom_ale_drunk, 0/1 force it off/on (self-tests).</summary>
        internal static void SetAleTestOverride(int v) { s_aleOverride = v < 0 ? -1 : (v > 0 ? 1 : 0); }

        private static bool AleOn
        {
            get
            {
                if (s_aleOverride >= 0) return s_aleOverride == 1;
                PrireTo.Balance b = PrireTo.Balance.Current;
                return b != null && b.KingdomAleDrunk;
            }
        }

        /// <summary>Odin's Kingdom Ale's own effect (the item's consume effect), or null.</summary>
        internal static StatusEffect AleSe
        {
            get
            {
                GameObject ale = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(FunDrinks.AleName) : null;
                ItemDrop drop = ale != null ? ale.GetComponent<ItemDrop>() : null;
                return drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            }
        }

        internal static string AleSeNote
        {
            get
            {
                if (!AleOn) return "[qol] kingdom_ale_drunk is off";
                StatusEffect se = AleSe;
                return se == null ? FunDrinks.AleName + " or its effect not found (Odin's Kingdom not loaded)"
                    : se.name + " ttl " + se.m_ttl + " category " + se.m_category;
            }
        }

        /// <summary>0 when the ale is missing or its drunk look is switched off.</summary>
        internal static int AleHash()
        {
            StatusEffect se = AleOn ? AleSe : null;
            return se != null ? se.NameHash() : 0;
        }

        /// <summary>The look of the local player's drunk effect, None when sober.</summary>
        internal static DrinkLook Active
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) return DrinkLook.None;
                int ale = AleHash();
                foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
                {
                    if (se == null) continue;
                    int h = se.NameHash();
                    if (h == ale) return DrinkLook.Ale;
                    if (se.m_category != FunDrinks.Category) continue;
                    foreach (DrinkDef d in FunDrinks.Drinks)
                        if (d.Se != null && d.Se.NameHash() == h && FunDrinks.ByLook(d.Look) == d) return d.Look;
                }
                return DrinkLook.None;
            }
        }

        internal static string Uses
        {
            get
            {
                return "sway " + SwayFrames + ", blur " + BlurFrames + " (" + BlurHow + "), heat " + HeatFrames + ", burps " + Burps
                    + ", hiccups " + Hiccups + ", pukes " + Pukes + ", vignette " + VignetteFrames + " (" + VignetteModel.Note + "), live effects " + LiveCount;
            }
        }

        internal static void ResetCounters()
        {
            SwayFrames = BlurFrames = HeatFrames = Burps = Hiccups = Pukes = 0;
            FireBurps = GlowSpawns = OverlayFrames = Whispers = VignetteFrames = LeafPuffs = Grunts = Footprints = 0;
            s_run = 0;
        }

        // ------------------------------------------------------------ the hooks

        /// <summary>GameCamera.LateUpdate: the look starts, runs and ends here.</summary>
        internal static void CameraTick(GameCamera gc)
        {
            DrinkLook now = Active;
            if (now != s_was)
            {
                // The ale's end is the one puke; a new look starts its timers from here.
                bool aleEnded = s_was == DrinkLook.Ale;
                StopAll();
                if (aleEnded) Puke();
                s_was = now;
                Begin(now);
            }
            if (now == DrinkLook.None || gc == null) return;
            // The build camera keeps a steady view.
            if (CarturBuildCam.Active()) { LastRoll = 0f; return; }
            float t = Time.time - s_started;
            Player p = Player.m_localPlayer;
            if (now == DrinkLook.Ale)
            {
                // A slow roll with a bob, fading in over the first 3 s.
                LastRoll = Mathf.Sin(t * 0.9f) * 4f * Mathf.Clamp01(t / 3f);
                gc.transform.rotation = gc.transform.rotation * Quaternion.Euler(0f, 0f, LastRoll);
                gc.transform.position += Vector3.up * (Mathf.Sin(t * 1.7f) * 0.05f);
                SwayFrames++;
                if (Time.time >= s_nextSound) Sound(p);
                return;
            }
            FunTick(now, p, t);
        }

        /// <summary>CameraEffects.LateUpdate: the ale's blur and the drinks' vignette.</summary>
        internal static void DofTick(CameraEffects ce)
        {
            DrinkLook now = Active;
            if (now == DrinkLook.None || ce == null || CarturBuildCam.Active()) return;
            if (now == DrinkLook.Ale)
            {
                if (!DofSaved) { DofSaved = s_blur.Begin(ce); BlurHow = DofSaved ? "depth of field pulled close: " + s_blur.Note : s_blur.Note; }
                if (DofSaved)
                {
                    object box = s_blur.Fresh();
                    PPModel.Set(box, "focusDistance", 0.6f + Mathf.Sin(Time.time * 0.5f) * 0.2f);
                    PPModel.Set(box, "aperture", 1.4f);
                    s_blur.Write(box);
                }
                BlurFrames++;
                return;
            }
            if (now != DrinkLook.Grog && now != DrinkLook.Moonshine) return;
            if (!VignetteModel.Saved && !VignetteModel.Begin(ce)) return;
            // Grog greens the edges of sight; Moonshine tints it pale blue.
            object v = VignetteModel.Fresh();
            PPModel.Set(v, "color", now == DrinkLook.Grog ? new Color(0.2f, 0.5f, 0.1f) : new Color(0.7f, 0.75f, 1f));
            PPModel.Set(v, "intensity", now == DrinkLook.Grog ? 0.45f : 0.3f);
            VignetteModel.Write(v);
            VignetteFrames++;
        }

        /// <summary>Character.UpdateHeatEffects: the ale's shimmer on top of what the game set.</summary>
        internal static void AfterVanillaHeat(Character c)
        {
            if (c == null || c != Player.m_localPlayer || Active != DrinkLook.Ale || CarturBuildCam.Active()) return;
            HeatDistortImageEffect heat = GameCamera.instance != null ? GameCamera.instance.m_heatDistortImageEffect : null;
            if (heat == null) return;
            heat.enabled = true;
            heat.m_intensity = Mathf.Max(heat.m_intensity, 0.15f + Mathf.Sin(Time.time * 1.3f) * 0.05f);
            HeatTouched = true;
            HeatFrames++;
        }

        /// <summary>The shimmer as the camera renders it; on tells whether the effect runs.</summary>
        internal static float HeatScreenValue(out bool on)
        {
            HeatDistortImageEffect heat = GameCamera.instance != null ? GameCamera.instance.m_heatDistortImageEffect : null;
            on = heat != null && heat.enabled;
            return heat != null ? heat.m_intensity : 0f;
        }

        /// <summary>Gives every look back. The counters stay for the tests to read.</summary>
        internal static void StopAll()
        {
            if (LastRoll != 0f && GameCamera.instance != null)
                GameCamera.instance.transform.rotation = GameCamera.instance.transform.rotation * Quaternion.Euler(0f, 0f, -LastRoll);
            LastRoll = 0f;
            if (HeatTouched)
            {
                HeatDistortImageEffect heat = GameCamera.instance != null ? GameCamera.instance.m_heatDistortImageEffect : null;
                // The game sets the effect again from the real heat next frame.
                if (heat != null) { heat.m_intensity = 0f; heat.enabled = false; }
                HeatTouched = false;
            }
            s_blur.Restore();
            DofSaved = false;
            VignetteModel.Restore();
            foreach (GameObject go in s_live) if (go != null) Object.Destroy(go);
            s_live.Clear();
            OverlayCount = 0;
            s_was = DrinkLook.None;
        }

        // ------------------------------------------------------------ the parts

        private static void Begin(DrinkLook look)
        {
            s_started = Time.time;
            s_nextSound = Time.time + Random.Range(6f, 15f);
            // First beats of the fun looks come early, so each shows within its first seconds.
            s_nextA = Time.time + 1f;
            s_nextB = Time.time + 2f;
            s_nextC = Time.time + 5f;
            Player p = Player.m_localPlayer;
            if (p != null) s_lastStep = p.transform.position;
            if (look == DrinkLook.Wraith)
            {
                OverlayCount = p != null ? p.GetComponentsInChildren<Renderer>(true).Length : 0;
                GhostNote = OverlayCount + " renderers faded to a ghost shimmer";
            }
        }

        /// <summary>One burp or hiccup every 6-15 s, never more than 3 of a kind in a row.</summary>
        private static void Sound(Player p)
        {
            s_nextSound = Time.time + Random.Range(6f, 15f);
            bool hiccup = s_run >= 3 ? !s_lastWasHiccup : Random.value < 0.5f;
            s_run = hiccup == s_lastWasHiccup ? s_run + 1 : 1;
            s_lastWasHiccup = hiccup;
            if (hiccup) Hiccups++; else Burps++;
            Spawn(hiccup ? "sfx_drunk_hiccup" : "sfx_drunk_burp", p, 1.5f);
        }

        private static void Puke()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Pukes++;
            // The game's puke empties the stomach; this one is only its look and sound.
            Spawn("vfx_drunk_puke", p, 3f);
            PukeUses = "puke look and sound at the end of the ale, no food removed";
        }

        private static void FunTick(DrinkLook look, Player p, float t)
        {
            float now = Time.time;
            switch (look)
            {
                case DrinkLook.Spritz:
                    if (now >= s_nextA) { s_nextA = now + 8f; GlowSpawns++; Spawn("vfx_spritz_glow", p, 7f); }
                    if (now >= s_nextB) { s_nextB = now + 25f; FireBurps++; Spawn("vfx_spritz_fireburp", p, 2f); }
                    break;
                case DrinkLook.Wraith:
                    OverlayFrames++;
                    if (now >= s_nextB) { s_nextB = now + 15f; Whispers++; Spawn("sfx_wraith_whisper", p, 4f); }
                    break;
                case DrinkLook.Grog:
                    if (now >= s_nextA) { s_nextA = now + 2.5f; LeafPuffs++; Spawn("vfx_grog_leaves", p, 2f); }
                    if (now >= s_nextC) { s_nextC = now + 30f; Grunts++; Spawn("sfx_grog_grunt", p, 1.5f); }
                    break;
                case DrinkLook.Moonshine:
                    // A glowing print for each metre walked.
                    if (p != null && Utils.DistanceXZ(p.transform.position, s_lastStep) >= 1f)
                    {
                        s_lastStep = p.transform.position;
                        Footprints++;
                        Spawn("vfx_moonshine_footprint", p, 6f);
                    }
                    break;
            }
        }

        /// <summary>A look or sound at the player: it plays once and goes after its life.</summary>
        private static void Spawn(string name, Player p, float life)
        {
            if (p == null) return;
            var go = new GameObject(name);
            go.transform.position = p.transform.position + Vector3.up;
            go.AddComponent<AudioSource>().Play();
            s_live.Add(go);
            Object.Destroy(go, life);
        }

        internal static int LiveCount
        {
            get { s_live.RemoveAll(g => g == null); return s_live.Count; }
        }

        /// <summary>Lights switched on in the live looks; the looks glow without light.</summary>
        internal static int LiveLightsOn()
        {
            int n = 0;
            foreach (GameObject go in s_live)
                if (go != null) foreach (Light l in go.GetComponentsInChildren<Light>(true)) if (l.enabled) n++;
            return n;
        }

        /// <summary>Damage or area parts in the live looks: there must be none.</summary>
        internal static int LiveHarmful()
        {
            int n = 0;
            foreach (GameObject go in s_live)
                if (go != null) n += go.GetComponentsInChildren<Aoe>(true).Length + go.GetComponentsInChildren<EffectArea>(true).Length;
            return n;
        }
    }
}
