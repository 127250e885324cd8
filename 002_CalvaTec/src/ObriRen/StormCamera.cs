/*
 * Gives listed players a storm effect on ships, driven from a Harmony postfix on
 * GameCamera.LateUpdate that calls Tick once per camera frame on clients. Tick re-evaluates the
 * local player's situation at most every EvalInterval seconds and caches the results in static
 * fields. Each frame it eases Blend toward 1 or 0; while Blend is above zero, Tick appends a
 * clamped roll to the pose the game just set, now and then spawns a local spray effect ahead of
 * the camera, and drives the creak. The creak either scales the volume modifiers of the ship's own
 * creak ZSFX components or, when there are none, plays one-shots through an AudioSource made on
 * first use. When Blend reaches zero, or the player or camera is gone, TearDown restores what it
 * wrote and destroys the spawned effects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ObriRen
{
    // ===================================================================
    //  Storm camera
    //
    //  For players on the storm-camera list only: while they are on a ship
    //  in a storm, the camera rolls a little with the ship, spray is
    //  spawned in front of the view now and then, and the hull creak is
    //  made louder (or played as extra one-shots when the ship has none).
    //  Players who are not listed see an unchanged camera.
    // ===================================================================

    internal static class StormCamera
    {
        // ---------------------------------------------------------------
        //  What happens, and the safety rules
        // ---------------------------------------------------------------

        // Fraction of the ship's roll passed on to the camera, and the
        // largest camera roll in degrees.
        private const float RollFollow = 0.4f;
        /// <summary>
        /// Example: a ship rolled 10 degrees gives 10 * 0.4 = 4, which is clamped to 3.
        /// </summary>
        private const float RollMax = 3f;

        // A storm environment, or wind at least this strong, counts as a storm.
        private const float StormWind = 0.75f;
        /// <summary>
        /// Time for Blend to travel fully between 0 and 1; each frame it moves by the frame time
        /// divided by this value.
        /// </summary>
        private const float FadeSeconds = 1.5f;

        // Listed-player state is looked at only this often; the roll itself
        // moves every frame.
        private const float EvalInterval = 0.2f;

        // Fallback creak sound when no ship prefab carries one.
        private const string CreakSfx = "sfx_bogwitch_creak";

        // Build camera mod; while it is active the effect is held back.
        private const string CarturGuid = "com.jekkle.valheim.carturbuildcamera";

        // ---------------------------------------------------------------
        //  Diagnostics
        // ---------------------------------------------------------------

        internal static float Blend;
        /// <summary>
        /// Camera roll in degrees written in the latest frame, or 0 when none was written.
        /// </summary>
        internal static float LastRoll;
        /// <summary>
        /// RollFrames counts frames with a written roll, Sprays counts spawned spray effects,
        /// CreakPlays counts one-shot creaks, and CreakBoosted counts volume writes (one per creak
        /// ZSFX per frame, so it grows quickly).
        /// </summary>
        internal static int RollFrames;
        internal static int Sprays;
        internal static int CreakPlays;
        internal static int CreakBoosted;
        /// <summary>
        /// True only in a frame where a roll was written, because Tick clears s_rollCam at its
        /// start.
        /// </summary>
        internal static bool RollApplied { get { return s_rollCam != null; } }
        internal static float RollAngleWritten
        {
            // Only a Z rotation is appended to the base, so this angle equals the absolute value
            // of LastRoll.
            get { return s_rollCam == null ? 0f : Quaternion.Angle(s_rollBase, s_rollWritten); }
        }

        // Whether the player is on the storm-camera list.
        internal static bool Listed(Player p)
        {
            // A test override of 0 or more bypasses the config list: 1 means listed, and any other
            // value means not listed.
            if (TestListed >= 0) { return TestListed == 1; }
            // A null player, config or list makes the player count as not listed.
            PrireTo.Balance c = PrireTo.Balance.Current;
            return p != null && c != null && c.ShipStormCameraPlayers != null &&
                   c.ShipStormCameraPlayers.Contains(p.GetPlayerID());
        }

        // ---------------------------------------------------------------
        //  Evaluation + per-frame work (run from the GameCamera.LateUpdate
        //  postfix below)
        // ---------------------------------------------------------------

        internal static void Tick(GameCamera gc)
        {
            // Cleared every frame; set again only when a roll is written.
            s_rollCam = null;
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) { return; }
            Player p = Player.m_localPlayer;
            if (p == null || gc == null)
            {
                // Losing the player or camera while active restores the camera and sound at once,
                // with no fade.
                if (s_active) { TearDown(); }
                return;
            }
            float now = Time.time;
            // Re-evaluates when the local player object changes, when the interval has passed, or
            // when Time.time is more than a second behind the scheduled time, which covers the
            // clock having gone backwards.
            if (p != s_for || now >= s_nextEval || now < s_nextEval - 1f) { Evaluate(p, gc, now); }

            // Uses unscaled time capped at 0.1 s, so a paused game still fades and a long frame
            // cannot jump the fade. At 60 fps each frame adds about 0.0167 / 1.5 ≈ 0.011.
            Blend = Mathf.MoveTowards(Blend, s_want ? 1f : 0f, Mathf.Min(Time.unscaledDeltaTime, 0.1f) / FadeSeconds);
            // Once fully faded out, TearDown runs a single time (guarded by s_active), and the
            // frame does nothing more.
            if (Blend <= 0f) { if (s_active) { TearDown(); } return; }
            s_active = true;

            // ------ the roll: written after the game's own roll ------
            bool sup = Suppressed(p);
            // The gate eases over half a second toward 0 while suppressed or while the game's own
            // tilt option is on, so the roll fades out instead of snapping.
            s_rollGate = Mathf.MoveTowards(s_rollGate, sup || s_vanillaTilt ? 0f : 1f, Time.unscaledDeltaTime * 2f);
            // No roll at all in first person.
            if (s_firstPerson) { s_rollGate = 0f; }
            // DeltaAngle turns the ship's euler z into a signed angle: 350 becomes -10. A test
            // value replaces the ship's roll when it is not NaN.
            float heading = !float.IsNaN(TestShipRoll) ? TestShipRoll :
                            (s_ship != null ? Mathf.DeltaAngle(0f, s_ship.transform.eulerAngles.z) : 0f);
            // Example: ship z 350 gives -10, times 0.4 gives -4, clamped to -3; at Blend 0.5 and
            // gate 1 the result is -1.5 degrees.
            float target = Mathf.Clamp(heading * RollFollow, -RollMax, RollMax) * Blend * s_rollGate;
            // Near-zero rolls are skipped, so s_rollCam stays null and TearDown has nothing to
            // undo.
            if (Mathf.Abs(target) > 0.0001f)
            {
                Transform t = gc.transform;
                // The base is captured after the game's own LateUpdate has set the pose, so each
                // frame starts fresh and rolls never accumulate.
                s_rollBase = t.rotation;
                // Multiplying on the right rolls the camera about its own forward axis.
                s_rollWritten = s_rollBase * Quaternion.Euler(0f, 0f, target);
                t.rotation = s_rollWritten;
                // Remembered so TearDown can undo the roll while it is still in place.
                s_rollCam = t;
                LastRoll = target;
                RollFrames++;
            }
            else { LastRoll = 0f; }

            // ------ occasional spray in front of the camera ------
            if (Blend > 0.5f && !sup && now >= s_nextSpray)
            {
                s_nextSpray = now + UnityEngine.Random.Range(3f, 8f);
                Transform t = gc.transform;
                // Placed 2.2 units ahead of the camera and 0.4 units below it.
                Vector3 at = t.position + t.forward * 2.2f + Vector3.down * 0.4f;
                // Tries the names in order and stops at the first one that spawns. While none are
                // found yet, Find keeps scanning on later calls.
                for (int i = 0; i < SprayFx.Length; i++)
                {
                    // Faces back toward the camera, at 0.35 scale, and is destroyed after 3
                    // seconds.
                    if (Spawn(SprayFx[i], at, Quaternion.LookRotation(-t.forward), 0.35f, 3f) != null)
                    {
                        Sprays++;
                        break;
                    }
                }
            }

            UpdateCreak(now);
            // Drops list entries for effects whose timed destroy has already happened.
            Prune();
        }

        private static void Evaluate(Player p, GameCamera gc, float now)
        {
            // Records which player the cached results belong to, so a new local player forces a
            // fresh evaluation.
            s_for = p;
            s_nextEval = now + EvalInterval;
            s_dead = p.IsDead();
            // Standing on, steering or attached to a ship.
            Ship ship = p.GetStandingOnShip();
            // The first non-null source wins: standing on, then steering, then the local ship when
            // attached.
            if (ship == null) { ship = p.GetControlledShip(); }
            if (ship == null && p.IsAttachedToShip()) { ship = Ship.GetLocalShip(); }
            s_ship = ship;
            bool onStorm = false;
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                EnvSetup e = env.GetCurrentEnvironment();
                // && binds tighter than ||, so wind at or above StormWind counts as a storm
                // whatever the environment name is.
                onStorm = e != null && e.m_name != null && e.m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0
                          || env.GetWindIntensity() >= StormWind;
            }
            // Test overrides work like TestListed: -1 uses the live state, 1 means true, and other
            // values mean false.
            s_storm = TestStorm >= 0 ? TestStorm == 1 : onStorm;
            bool onShip = TestOnShip >= 0 ? TestOnShip == 1 : ship != null;
            bool listed = Listed(p);
            try
            {
                // Private GameCamera fields are read by reflection; a field that was not found
                // leaves its flag false.
                s_vanillaTilt = gc != null && s_shipTilt != null && (bool)s_shipTilt.GetValue(gc);
                s_freeFly = gc != null && s_freeFlyF != null && (bool)s_freeFlyF.GetValue(gc);
                s_buildCam = CarturActive();
                s_firstPerson = FirstPersonOn(gc);
            }
            catch (Exception ex) { PrireTo.Quiet.Once("StormCamera: camera state", ex); }
            // Only these conditions drive the fade. Suppression gates just the roll and spray, so
            // the creak continues in menus.
            s_want = listed && !s_dead && s_storm && onShip;
            // Reports the first failing condition in this order. "on" does not mean the image is
            // changing, because GuardNow reports suppression separately.
            Why = !listed ? "not in [ships] storm_camera_players"
                 : s_dead ? "dead"
                 : !onShip ? "not on a ship"
                 : !s_storm ? "no storm"
                 : "on";
        }

        // True for every situation the image itself must never change in.
        private static bool Suppressed(Player p)
        {
            try
            {
                // First person is also listed here, so it stops the spray as well as the roll.
                if (s_freeFly || s_buildCam || s_firstPerson) { return true; }
                if (p.IsDead() || p.InPlaceMode() || p.InCutscene()) { return true; }
                if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() ||
                    StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible())
                {
                    return true;
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("StormCamera: Suppressed", ex); }
            // An exception in any check counts as not suppressed.
            return false;
        }

        // The reason the effect is held back right now, or null.
        internal static string GuardNow()
        {
            // Works from flags cached at the last evaluation. Vanilla tilt comes first; it gates
            // only the roll and is not part of Suppressed.
            if (s_vanillaTilt) { return "the game's own ship camera tilt option is on"; }
            if (s_firstPerson) { return "first person"; }
            if (s_freeFly) { return "free-fly camera"; }
            if (s_buildCam) { return "build camera"; }
            Player p = Player.m_localPlayer;
            if (p != null && Suppressed(p)) { return "a menu / place mode / cutscene"; }
            return null;
        }

        // ---------------------------------------------------------------
        //  The hull creak
        // ---------------------------------------------------------------

        private static readonly List<ZSFX> s_creakZ = new List<ZSFX>();
        /// <summary>
        /// Index-aligned with s_creakZ: the modifier before boosting, and the value last written
        /// (-1 until the first write, so the first frame takes the current value as the base).
        /// </summary>
        private static readonly List<float> s_creakBase = new List<float>();
        private static readonly List<float> s_creakWritten = new List<float>();
        /// <summary>
        /// The ship whose creaks are held; s_creakScanned false forces a rescan; s_creakClips
        /// caches fallback clips; s_creakSrc plays the one-shots.
        /// </summary>
        private static Ship s_creakShip;
        private static bool s_creakScanned;
        private static List<AudioClip> s_creakClips;
        private static AudioSource s_creakSrc;

        private static void UpdateCreak(float now)
        {
            Ship ship = s_ship;
            // Rescans when the ship changes (including to or from null) or after a release,
            // restoring the old ship's volumes first.
            if (ship != s_creakShip || !s_creakScanned)
            {
                ReleaseCreak();
                s_creakShip = ship;
                s_creakScanned = true;
                if (ship != null)
                {
                    ZSFX[] all = ship.GetComponentsInChildren<ZSFX>(true);
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (IsCreak(all[i]))
                        {
                            s_creakZ.Add(all[i]);
                            s_creakBase.Add(all[i].GetVolumeModifier());
                            s_creakWritten.Add(-1f);
                        }
                    }
                }
                // With no own creaks, the fallback clip list is built now, which also sets and
                // logs CreakHow.
                if (s_creakZ.Count > 0) { CreakHow = s_creakZ.Count + " creak sound(s) of the ship itself, x1.8"; }
                else { CreakClipList(); }
            }

            // Example: Blend 0.5 gives a factor of 1.4; Blend 1 gives 1.8.
            float boost = Mathf.Lerp(1f, 1.8f, Blend);
            for (int i = 0; i < s_creakZ.Count; i++)
            {
                ZSFX z = s_creakZ[i];
                if (z == null) { continue; }
                float cur = z.GetVolumeModifier();
                // A value that differs from the last write was changed elsewhere and becomes the
                // new base. Example: base 1 is written as 1.8; the next frame reads 1.8, so the
                // base stays 1 and the boost does not compound.
                if (cur != s_creakWritten[i]) { s_creakBase[i] = cur; }
                s_creakWritten[i] = s_creakBase[i] * boost;
                z.SetVolumeModifier(s_creakWritten[i]);
                CreakBoosted++;
            }

            // One-shots play only when the ship has no creak of its own, Blend is past 0.3, and
            // the 5–11 s timer has elapsed.
            if (s_creakZ.Count == 0 && Blend > 0.3f && now >= s_nextCreak)
            {
                s_nextCreak = now + UnityEngine.Random.Range(5f, 11f);
                List<AudioClip> clips = CreakClipList();
                // Random.Range with int bounds excludes the maximum, so the index stays in range.
                // An empty list plays nothing, but the timer still advances.
                AudioClip pick = clips.Count > 0 ? clips[UnityEngine.Random.Range(0, clips.Count)] : null;
                if (pick != null)
                {
                    if (s_creakSrc == null)
                    {
                        // Created once under the persistent host, so it survives scene loads and
                        // is reused for every play.
                        GameObject go = new GameObject("StormCreak");
                        go.transform.SetParent(Host().transform, false);
                        s_creakSrc = go.AddComponent<AudioSource>();
                        s_creakSrc.playOnAwake = false;
                        s_creakSrc.loop = false;
                        // Fully 3D with no Doppler, fading linearly to silence at 40 units.
                        s_creakSrc.spatialBlend = 1f;
                        s_creakSrc.dopplerLevel = 0f;
                        s_creakSrc.rolloffMode = AudioRolloffMode.Linear;
                        s_creakSrc.minDistance = 2f;
                        s_creakSrc.maxDistance = 40f;
                    }
                    // Placed 1.5 units above the ship, else at the player, else at the world
                    // origin.
                    Vector3 at = ship != null ? ship.transform.position + Vector3.up * 1.5f :
                                 Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                    s_creakSrc.transform.position = at;
                    // Retried on each play while unset. SfxGroup itself searches only once, after
                    // a scene exists.
                    if (s_creakSrc.outputAudioMixerGroup == null) { s_creakSrc.outputAudioMixerGroup = SfxGroup(); }
                    s_creakSrc.clip = pick;
                    // Pitch is lowered to between 0.7 and 0.85; volume follows the fade, reaching
                    // 0.55 at Blend 1.
                    s_creakSrc.pitch = UnityEngine.Random.Range(0.7f, 0.85f);
                    s_creakSrc.volume = 0.55f * Blend;
                    s_creakSrc.Play();
                    CreakPlays++;
                }
            }
        }

        // Every creak clip on a Ship prefab, falling back to the clips of
        // the fallback creak sound.
        private static List<AudioClip> CreakClipList()
        {
            // Once built, the list is reused for the session, even when it came out empty.
            if (s_creakClips != null) { return s_creakClips; }
            ZNetScene scene = ZNetScene.instance;
            // Without a scene, an uncached empty list is returned, so a later call can build the
            // real one.
            if (scene == null) { return new List<AudioClip>(); }   // not cached: try again later
            s_creakClips = new List<AudioClip>();
            List<string> where = new List<string>();
            if (scene.m_prefabs != null)
            {
                foreach (GameObject go in scene.m_prefabs)
                {
                    // Only prefabs carrying a Ship component are searched. Clips are deduplicated,
                    // and the names of the prefabs that supplied them are collected for the log.
                    if (go == null || go.GetComponent<Ship>() == null) { continue; }
                    ZSFX[] all = go.GetComponentsInChildren<ZSFX>(true);
                    foreach (ZSFX z in all)
                    {
                        if (!IsCreak(z) || z.m_audioClips == null) { continue; }
                        foreach (AudioClip ac in z.m_audioClips)
                        {
                            if (ac != null && !s_creakClips.Contains(ac))
                            {
                                s_creakClips.Add(ac);
                                if (!where.Contains(go.name)) { where.Add(go.name); }
                            }
                        }
                    }
                }
            }
            if (s_creakClips.Count > 0)
            {
                CreakHow = "the ship has no creak sound of its own - extra one-shots of the ship prefabs' creak (" +
                           string.Join(", ", where.ToArray()) + ")";
            }
            else
            {
                // Used only when no ship prefab supplied a creak clip.
                GameObject go = scene.GetPrefab(CreakSfx);
                ZSFX z = go != null ? go.GetComponentInChildren<ZSFX>(true) : null;
                if (z != null && z.m_audioClips != null)
                {
                    foreach (AudioClip ac in z.m_audioClips) { if (ac != null) { s_creakClips.Add(ac); } }
                }
                CreakHow = s_creakClips.Count > 0 ? "no ship prefab has a creak sound - extra one-shots of " + CreakSfx + "" :
                                                    "no creak sound found at all (" + CreakSfx + " missing)";
            }
            CalvaTec.QualityOfLifePlugin.Log.LogInfo("Storm camera: storm creak - " + CreakHow + ".");
            return s_creakClips;
        }

        // A creak sound, recognised by its object or clip name.
        private static bool IsCreak(ZSFX z)
        {
            if (z == null) { return false; }
            // Matches "creak" case-insensitively, in the object's name or in any of its clip
            // names.
            if (z.gameObject.name.IndexOf("creak", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            if (z.m_audioClips != null)
            {
                foreach (AudioClip c in z.m_audioClips)
                {
                    if (c != null && c.name.IndexOf("creak", StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
                }
            }
            return false;
        }

        private static void ReleaseCreak()
        {
            for (int i = 0; i < s_creakZ.Count; i++)
            {
                // Restores only when the modifier still holds the boosted value; a value changed
                // elsewhere since is left alone.
                if (s_creakZ[i] != null && s_creakZ[i].GetVolumeModifier() == s_creakWritten[i])
                {
                    s_creakZ[i].SetVolumeModifier(s_creakBase[i]);
                }
            }
            // Clearing and marking unscanned makes the next UpdateCreak rescan the current ship.
            s_creakZ.Clear();
            s_creakBase.Clear();
            s_creakWritten.Clear();
            s_creakShip = null;
            s_creakScanned = false;
        }

        internal static void TearDown()
        {
            try
            {
                // Only put the roll back when nothing else has rotated the
                // camera since it was written.
                if (s_rollCam != null && Quaternion.Angle(s_rollCam.rotation, s_rollWritten) < 0.001f)
                {
                    s_rollCam.rotation = s_rollBase;
                }
                s_rollCam = null;
                LastRoll = 0f;
                // The gate starts from 0 again, so the roll fades back in the next time.
                s_rollGate = 0f;
                Blend = 0f;
                ReleaseCreak();
                // The source is stopped but kept for reuse.
                if (s_creakSrc != null) { s_creakSrc.Stop(); }
                for (int i = 0; i < s_live.Count; i++)
                {
                    // Destroys spawned effects at once instead of waiting for their timed destroy.
                    if (s_live[i] != null) { UnityEngine.Object.Destroy(s_live[i]); }
                }
                s_live.Clear();
            }
            catch (Exception ex) { PrireTo.Quiet.Once("StormCamera: TearDown", ex); }
            // Cleared even when an exception stopped the cleanup part-way.
            s_active = false;
        }

        // ---------------------------------------------------------------
        //  Cached lookups
        // ---------------------------------------------------------------

        private static readonly FieldInfo s_shipTilt = AccessTools.Field(typeof(GameCamera), "m_shipCameraTilt");
        /// <summary>
        /// Looked up once when the type initialises; null when the field does not exist.
        /// </summary>
        private static readonly FieldInfo s_freeFlyF = AccessTools.Field(typeof(GameCamera), "m_freeFly");

        /// <summary>
        /// One persistent parent object, made on first use and kept across scene loads with
        /// DontDestroyOnLoad.
        /// </summary>
        private static GameObject Host()
        {
            if (s_host == null)
            {
                s_host = new GameObject("ZalneNex_StormCamera");
                UnityEngine.Object.DontDestroyOnLoad(s_host);
            }
            return s_host;
        }

        private static AudioMixerGroup s_sfxGroup;
        private static bool s_sfxGroupTried;

        private static AudioMixerGroup SfxGroup()
        {
            // Returns the cached group. The search runs at most once, and only once a scene
            // exists; if it fails, null is returned for the rest of the session.
            if (s_sfxGroup != null || s_sfxGroupTried || ZNetScene.instance == null) { return s_sfxGroup; }
            s_sfxGroupTried = true;
            // The mixer group of the first of these prefabs whose AudioSource is routed to one is
            // borrowed, so the creak goes through the same group as those game sounds.
            string[] named = new string[] { "sfx_wolf_haul", "sfx_troll_idle", "sfx_greydwarf_idle", "sfx_MeadBurp" };
            for (int i = 0; i < named.Length; i++)
            {
                GameObject go = ZNetScene.instance.GetPrefab(named[i]);
                AudioSource src = go != null ? go.GetComponentInChildren<AudioSource>(true) : null;
                if (src != null && src.outputAudioMixerGroup != null) { s_sfxGroup = src.outputAudioMixerGroup; break; }
            }
            return s_sfxGroup;
        }

        private static bool s_scanDone;

        /// <summary>
        /// Tries a top-level prefab first, then objects nested inside other prefabs, which the scan
        /// collects by name.
        /// </summary>
        private static GameObject Find(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { return null; }
            GameObject go = scene.GetPrefab(name);
            if (go != null) { return go; }
            // Nested objects already found; the null check skips entries whose object has since
            // been destroyed.
            if (s_found.TryGetValue(name, out go) && go != null) { return go; }
            // After a full scan, unknown names return null at once without further work.
            if (s_scanDone || scene.m_prefabs == null) { return null; }

            // At most 200 prefabs are scanned per call, so no single frame
            // stalls on the search for nested effect objects.
            int end = Mathf.Min(scene.m_prefabs.Count, s_scanIndex + 200);
            while (s_scanIndex < end)
            {
                GameObject prefab = scene.m_prefabs[s_scanIndex];
                if (prefab != null)
                {
                    s_tmp.Clear();
                    prefab.GetComponentsInChildren(true, s_tmp);
                    for (int i = 0; i < s_tmp.Count; i++)
                    {
                        string n = s_tmp[i].name;
                        // Only child objects, never a prefab's root, whose name matches a spray
                        // name are kept, and the first match per name wins. Instantiating one of
                        // them later copies just that child's subtree.
                        if (s_tmp[i] != prefab.transform && Array.IndexOf(SprayFx, n) >= 0 && !s_found.ContainsKey(n))
                        {
                            s_found[n] = s_tmp[i].gameObject;
                        }
                    }
                }
                s_scanIndex++;
            }
            // A name not found by the end of the scan stays unavailable for the rest of the
            // session.
            if (s_scanIndex >= scene.m_prefabs.Count) { s_scanDone = true; }
            return s_found.TryGetValue(name, out go) ? go : null;
        }

        // Instantiates with network init disabled, so the copy stays a
        // purely local effect.
        private static GameObject Spawn(string name, Vector3 at, Quaternion rot, float scale, float life)
        {
            GameObject prefab = Find(name);
            if (prefab == null) { return null; }
            GameObject go;
            // The global flag is saved and restored in finally, so an exception from Instantiate
            // cannot leave network init disabled.
            bool wasInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { go = UnityEngine.Object.Instantiate(prefab, at, rot); }
            finally { ZNetView.m_forceDisableInit = wasInit; }
            if (go == null) { return null; }
            // A nested child can be inactive inside its prefab, so the copy is switched on.
            if (!go.activeSelf) { go.SetActive(true); }
            try
            {
                // A very short-lived, immovable particle object: just the
                // visible effect - no light, no flicker, no area of effect,
                // no own shaking, no collider.
                foreach (LightLod l in go.GetComponentsInChildren<LightLod>(true)) { l.enabled = false; }
                foreach (LightFlicker l in go.GetComponentsInChildren<LightFlicker>(true)) { l.enabled = false; }
                foreach (Light l in go.GetComponentsInChildren<Light>(true))
                {
                    l.enabled = false;
                    l.intensity = 0f;
                    l.range = 0f;
                }
                foreach (Aoe a in go.GetComponentsInChildren<Aoe>(true)) { UnityEngine.Object.Destroy(a); }
                foreach (EffectArea a in go.GetComponentsInChildren<EffectArea>(true)) { UnityEngine.Object.Destroy(a); }
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.Destroy(c); }
                foreach (CamShaker sh in go.GetComponentsInChildren<CamShaker>(true)) { sh.enabled = false; }
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule m = ps.main;
                    // Hierarchy scaling lets the localScale reduction below also shrink the
                    // particles.
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            catch (Exception ex) { PrireTo.Quiet.Once("StormCamera: sanitize " + name, ex); }
            if (scale != 1f) { go.transform.localScale = go.transform.localScale * scale; }
            // The timed destroy ends the effect on its own; s_live lets TearDown end it early.
            UnityEngine.Object.Destroy(go, life);
            s_live.Add(go);
            return go;
        }

        private static readonly List<GameObject> s_live = new List<GameObject>();
        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries; Unity's == null is true for destroyed
        /// objects.
        /// </summary>
        private static void Prune()
        {
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                if (s_live[i] == null) { s_live.RemoveAt(i); }
            }
        }

        // ---------------------------------------------------------------
        //  Coexistence: build camera mod detection, looked up once by
        //  reflection and read on every evaluation.
        // ---------------------------------------------------------------

        private static bool s_carturTried;
        private static Func<bool> s_inBuildMode;
        private static FieldInfo s_carturActive;

        /// <summary>
        /// The lookup runs once: it prefers a static bool method on a type in the build camera
        /// mod's assembly, otherwise a static bool field on its plugin type. With neither, it
        /// always returns false.
        /// </summary>
        private static bool CarturActive()
        {
            if (!s_carturTried)
            {
                s_carturTried = true;
                try
                {
                    Dictionary<string, BepInEx.PluginInfo> infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
                    BepInEx.PluginInfo info;
                    if (infos != null && infos.TryGetValue(CarturGuid, out info) && info != null && info.Instance != null)
                    {
                        Type asm = info.Instance.GetType();
                        // Found by full type name inside the plugin's assembly; a missing type
                        // gives null rather than an exception.
                        Type utils = asm.Assembly.GetType("Valheim_Build_Camera.Utils", false);
                        MethodInfo m = utils != null ? utils.GetMethod("InBuildMode", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null) : null;
                        if (m != null && m.ReturnType == typeof(bool))
                        {
                            s_inBuildMode = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m);
                        }
                        else
                        {
                            FieldInfo f = AccessTools.Field(asm, "BuildCameraActive");
                            if (f != null && f.IsStatic && f.FieldType == typeof(bool)) { s_carturActive = f; }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PrireTo.Quiet.Once("StormCamera: Cartur lookup", ex);
                    s_inBuildMode = null;
                    s_carturActive = null;
                }
            }
            try
            {
                if (s_inBuildMode != null) { return s_inBuildMode(); }
                if (s_carturActive != null) { return (bool)s_carturActive.GetValue(null); }
            }
            catch (Exception ex)
            {
                // A read failure drops both hooks, so later calls return false without retrying.
                PrireTo.Quiet.Once("StormCamera: Cartur state", ex);
                s_inBuildMode = null;
                s_carturActive = null;
            }
            return false;
        }

        // First person: a first-person mod's static switch if one is loaded,
        // otherwise a very short camera distance.
        private static bool FirstPersonOn(GameCamera gc)
        {
            // Searches every loaded assembly for the type by full name once; later calls reuse the
            // found getters.
            if (!s_fpTried)
            {
                s_fpTried = true;
                try
                {
                    Type fp = null;
                    foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        fp = a.GetType("Landoria.FirstPerson.Mode", false);
                        if (fp != null) { break; }
                    }
                    // Either getter is null when the type, property, static modifier or bool
                    // return type is missing.
                    s_fpActive = StaticBool(fp, "Active");
                    s_fpEnabled = StaticBool(fp, "Enabled");
                }
                catch (Exception ex)
                {
                    PrireTo.Quiet.Once("StormCamera: FirstPerson lookup", ex);
                    s_fpEnabled = null;
                    s_fpActive = null;
                }
            }
            try
            {
                // When Active exists, Enabled is never consulted; a false Active falls through to
                // the distance check.
                if (s_fpActive != null) { if (s_fpActive()) { return true; } }
                else if (s_fpEnabled != null && s_fpEnabled()) { return true; }
            }
            catch (Exception ex)
            {
                PrireTo.Quiet.Once("StormCamera: FirstPerson state", ex);
                s_fpEnabled = null;
                s_fpActive = null;
            }
            // Fallback: a camera distance below 0.3 counts as first person, even when the mod
            // reported false.
            try { return gc != null && s_camDist != null && (float)s_camDist.GetValue(gc) < 0.3f; }
            catch (Exception ex) { PrireTo.Quiet.Once("StormCamera: m_distance", ex); }
            return false;
        }

        // ---------------------------------------------------------------
        //  Reflection helpers and fields
        // ---------------------------------------------------------------

        // A static, parameterless bool property getter as a delegate, or null.
        private static Func<bool> StaticBool(Type t, string prop)
        {
            // Returns null when the type is null, or the property is missing, not static, not
            // bool, or takes parameters. The false argument makes CreateDelegate return null
            // instead of throwing on a mismatch.
            MethodInfo m = t != null ? AccessTools.PropertyGetter(t, prop) : null;
            if (m == null || !m.IsStatic || m.ReturnType != typeof(bool) || m.GetParameters().Length != 0) { return null; }
            return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m, false);
        }

        /// <summary>
        /// Spray effect names in order of preference; Spawn tries them in this order.
        /// </summary>
        private static readonly string[] SprayFx = new string[] { "vfx_WaterImpact_Karve", "fx_WaterImpact_Big", "vfx_watersplash_karve" };
        private static readonly FieldInfo s_camDist = AccessTools.Field(typeof(GameCamera), "m_distance");
        /// <summary>
        /// Nested spray objects found by the incremental scan, keyed by exact object name.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_found = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Reused buffer for GetComponentsInChildren, so the scan allocates no new list per prefab.
        /// </summary>
        private static readonly List<Transform> s_tmp = new List<Transform>();

        /// <summary>
        /// Test overrides: -1 uses the live state, and NaN for the roll means the ship's own roll
        /// is read.
        /// </summary>
        internal static int TestListed = -1;
        internal static int TestStorm = -1;
        internal static int TestOnShip = -1;
        internal static float TestShipRoll = float.NaN;
        /// <summary>
        /// Human-readable diagnostics: how the creak is produced, and why the effect is or is not
        /// on.
        /// </summary>
        internal static string CreakHow = "not needed yet";
        internal static string Why = "not evaluated yet";
        // Drops the cached evaluation so the next camera frame decides anew.
        internal static void ForceEvaluate() { s_nextEval = 0f; }

        private static UnityEngine.GameObject s_host;
        /// <summary>
        /// Set whenever Blend is above zero, so TearDown runs only once when the effect ends.
        /// </summary>
        private static bool s_active;
        /// <summary>
        /// Position of the incremental prefab scan in Find.
        /// </summary>
        private static int s_scanIndex;
        private static bool s_fpTried;
        private static Func<bool> s_fpActive, s_fpEnabled;

        private static bool s_dead, s_storm, s_want, s_vanillaTilt, s_freeFly, s_buildCam, s_firstPerson;
        private static Ship s_ship;
        private static Player s_for;
        /// <summary>
        /// Times are in Time.time seconds; setting s_nextEval to 0 forces a re-evaluation on the
        /// next frame.
        /// </summary>
        private static float s_nextEval, s_rollGate, s_nextSpray, s_nextCreak;
        /// <summary>
        /// The camera transform and the before and after rotations of this frame's roll, used by
        /// TearDown and the diagnostics.
        /// </summary>
        private static Transform s_rollCam;
        private static Quaternion s_rollBase, s_rollWritten;
    }

    // Runs after the game's camera has computed its own pose.
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class GameCamera_LateUpdate_StormCamera
    {
        /// <summary>
        /// The patch is applied only when GameCamera has a LateUpdate method.
        /// </summary>
        private static bool Prepare() { return AccessTools.Method(typeof(GameCamera), "LateUpdate") != null; }

        private static void Postfix(GameCamera __instance)
        {
            // Exceptions are caught and passed to PrireTo.Quiet.Once, so the game's camera update
            // goes on.
            try { StormCamera.Tick(__instance); }
            catch (Exception ex) { PrireTo.Quiet.Once("StormCamera: GameCamera.LateUpdate", ex); }
        }
    }
}
