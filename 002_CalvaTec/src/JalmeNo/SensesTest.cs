using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// =================================================================================
//
//  Test commands that need the running game: a time-of-day pin, plugin settings,
//  a jump to a biome, spawn helpers for a ship or a small hut, a spot for the debug
//  fly camera, a recording of what the listener hears, clearing wild creatures and
//  a frame-rate read-out.
//
// =================================================================================
namespace JalmeNo
{
    internal static class SensesTest
    {
        private static readonly List<GameObject> s_spawned = new List<GameObject>();

        /// <summary>
        /// This must list the same names as the switch in Run. A name listed here with no case
        /// there does nothing.
        /// </summary>
        internal static bool Handles(string cmd)
        {
            switch (cmd)
            {
                case "time": case "cfg": case "gobiome": case "ship": case "hut": case "camhere":
                case "listen": case "fps": case "clearwild":
                    return true;
                default:
                    return false;
            }
        }

        // ----- Helpers ----------------------------------------------------------

        private static string N(float v, string f) { return v.ToString(f, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same on any locale. Malformed text
        /// throws.
        /// </summary>
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        private static string OutDir { get { return Path.Combine(Paths.ConfigPath, "ZalneNex-autotest"); } }

        // Sets one plugin setting given as guid|section|key|value.
        private static void SetCfg(string spec, Action<string> log, Func<string, bool, string, bool> check)
        {
            // Exactly four parts are required, so none of the fields can itself contain '|'.
            string[] p = spec.Split('|');
            if (p.Length != 4)
            {
                check("cfg " + spec, false, "want guid|section|key|value");
                return;
            }
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(p[0].Trim(), out info) || info.Instance == null)
            {
                check("cfg " + spec, false, "plugin " + p[0] + " not loaded");
                return;
            }
            ConfigFile cfg = info.Instance.Config;
            ConfigDefinition def = new ConfigDefinition(p[1].Trim(), p[2].Trim());
            // This is checked first, so a missing setting is reported through check instead of
            // being left to the indexer.
            ConfigEntryBase entry = cfg.ContainsKey(def) ? cfg[def] : null;
            if (entry == null)
            {
                check("cfg " + spec, false, "no setting [" + p[1] + "] " + p[2]);
                return;
            }
            object before = entry.BoxedValue;
            try
            {
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(p[3].Trim(), entry.SettingType);
            }
            catch (Exception e)
            {
                check("cfg " + spec, false, "value '" + p[3] + "' not a " + entry.SettingType.Name + ": " + e.Message);
                return;
            }
            // The value is read back from the entry, so the log shows what was stored.
            log("cfg " + p[0] + " [" + p[1] + "] " + p[2] + ": " + before + " -> " + entry.BoxedValue);
        }

        // The nearest standing point of the wanted biome, spiralling out from `from`.
        // Water is taken well below sea level; land is taken above it with a gentle slope, so there is somewhere dry to stand.
        private static bool FindSpot(Vector3 from, Heightmap.Biome want, out Vector3 found)
        {
            found = Vector3.zero;
            WorldGenerator gen = WorldGenerator.instance;
            if (gen == null)
                return false;
            // Falls back to 30 m when ZoneSystem is not there yet.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Out to 3 km.
            for (float r = 0f; r <= 3000f; r += 40f)
            {
                // Roughly one sample every 40 m along each ring. At r = 40 that is ceil(6.28) = 7
                // points, and r = 0 is a single point. The worst case, out to 3 km, is about
                // 18,000 biome lookups.
                int n = r < 1f ? 1 : Mathf.CeilToInt(2f * Mathf.PI * r / 40f);
                for (int k = 0; k < n; k++)
                {
                    float a = k * 2f * Mathf.PI / n;
                    float x = from.x + r * Mathf.Cos(a), z = from.z + r * Mathf.Sin(a);
                    // Rings are tried from the inside out, so the first match is the nearest one
                    // on this grid.
                    if (gen.GetBiome(x, z, 0.02f, false) != want)
                        continue;
                    float h = gen.GetHeight(x, z);
                    if (want == Heightmap.Biome.Ocean)
                    {
                        // The sea floor must be at least 8 m below the water. The spot is put 1 m
                        // above the surface.
                        if (h <= waterLevel - 8f)
                        {
                            found = new Vector3(x, waterLevel + 1f, z);
                            return true;
                        }
                    }
                    else
                    {
                        // Land lower than 2 m above the water is skipped, so shores and shallows
                        // are not chosen.
                        if (h < waterLevel + 2f)
                            continue;
                        float slope = 0f;
                        // Samples the terrain 6 m away in four directions (1.571 is about a
                        // quarter turn). The largest rise or drop must be 1.5 m or less.
                        for (int q = 0; q < 4; q++)
                            slope = Mathf.Max(slope, Mathf.Abs(gen.GetHeight(x + 6f * Mathf.Cos(q * 1.571f),
                                                                             z + 6f * Mathf.Sin(q * 1.571f)) - h));
                        if (slope <= 1.5f)
                        {
                            found = new Vector3(x, h + 0.5f, z);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // Whether something solid stands above a point, and what it is.
        // Characters and trigger colliders are skipped.
        private static string Above(Vector3 feet)
        {
            // RaycastAll returns hits in no set order, so the nearest is found by hand. The ray
            // starts 1.5 m above the feet, so anything lower than that is missed. The 1.5 is added
            // back when the height is reported.
            RaycastHit[] hits = Physics.RaycastAll(feet + Vector3.up * 1.5f, Vector3.up, 30f);
            float best = float.MaxValue;
            string what = "open sky";
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || h.collider.GetComponentInParent<Character>() != null || h.collider.isTrigger)
                    continue;
                if (h.distance >= best)
                    continue;
                best = h.distance;
                what = h.collider.transform.root.name + " " + N(h.distance + 1.5f, "0.0") + " m up";
            }
            return what;
        }

        private static GameObject Spawn(string prefab, Vector3 at, Quaternion rot)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p == null)
                return null;
            GameObject go = UnityEngine.Object.Instantiate(p, at, rot);
            s_spawned.Add(go);
            return go;
        }

        // A small hut right where the player stands: a 3 x 3 roof of floor pieces, optional walls, and an optional
        // fueled fire pit in front of the player, all from the game's own prefabs.
        private static void Hut(Player p, bool walls, bool fire, Action<string> log)
        {
            Vector3 c = p.transform.position;
            // Uses the terrain height under the player, not the player's own y.
            float ground = ZoneSystem.instance.GetGroundHeight(c);
            int made = 0;
            // Nine floor pieces 2 m apart, centred on the player and 4 m above the ground. Made in
            // full with walls and fire, the hut is 9 + 24 + 1 = 34 pieces.
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    if (Spawn("wood_floor", new Vector3(c.x + 2f * x, ground + 4f, c.z + 2f * z), Quaternion.identity) != null)
                        made++;
                }
            }
            if (walls)
            {
                for (int side = 0; side < 4; side++)
                {
                    for (int x = -1; x <= 1; x++)
                    {
                        for (int layer = 0; layer < 2; layer++)
                        {
                            Quaternion rot = Quaternion.Euler(0f, side * 90f, 0f);
                            // The offset is turned with the wall, so sides 0 to 3 land 3 m out at
                            // +z, +x, -z and -x. There are two layers per side, one at ground
                            // level and one 2 m up.
                            Vector3 pos = c + rot * new Vector3(2f * x, 0f, 3f);
                            pos.y = ground + 2f * layer;
                            if (Spawn("wood_wall", pos, rot) != null)
                                made++;
                        }
                    }
                }
            }
            if (fire)
            {
                GameObject fp = Spawn("fire_pit", new Vector3(c.x, ground, c.z) + p.transform.forward * 1.5f, Quaternion.identity);
                Fireplace fire0 = fp != null ? fp.GetComponent<Fireplace>() : null;
                ZNetView nview = fp != null ? fp.GetComponent<ZNetView>() : null;
                if (fire0 != null && nview != null && nview.IsValid())
                {
                    // The fuel is written to the networked data. The pit counts as made only when
                    // this succeeds.
                    nview.GetZDO().Set("fuel", fire0.m_maxFuel);
                    made++;
                }
            }
            log("hut: " + made + " pieces (walls " + walls + ", fire " + fire + ") round " + c.ToString("F1") +
                ", ground " + N(ground, "0.0") + "; the player is under a roof: " + Above(c));
        }

        // ----- Camera -----------------------------------------------------------

        // The debug fly camera on, then put where asked for and facing where asked for.
        private static void CamAt(Vector3 at, float yaw, float pitch)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null)
                return;
            FieldInfo freeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
            // Fly mode is toggled only when it is off, so calling this twice never switches it
            // back off. Fields are looked up by name, and any that are missing are skipped.
            if (freeFly != null && !(bool)freeFly.GetValue(cam))
                cam.ToggleFreeFly();
            FieldInfo yawF = AccessTools.Field(typeof(GameCamera), "m_freeFlyYaw");
            FieldInfo pitchF = AccessTools.Field(typeof(GameCamera), "m_freeFlyPitch");
            FieldInfo velF = AccessTools.Field(typeof(GameCamera), "m_freeFlyVel");
            if (yawF != null) yawF.SetValue(cam, yaw);
            if (pitchF != null) pitchF.SetValue(cam, pitch);
            // Velocity is zeroed so the camera stays where it is put and doesn't carry on moving.
            if (velF != null && velF.FieldType == typeof(Vector3)) velF.SetValue(cam, Vector3.zero);
            cam.transform.position = at;
        }

        // ----- Sound ------------------------------------------------------------

        // Prints the sounds being played right now (an AudioSource that is playing and that the listener could plausibly hear),
        // loudest first, with the source's own volume.
        private static void LogSounds(string name, Vector3 at, Action<string> log)
        {
            var found = new List<KeyValuePair<float, string>>();
            foreach (AudioSource s in UnityEngine.Object.FindObjectsOfType<AudioSource>())
            {
                if (s == null || !s.isPlaying || s.clip == null)
                    continue;
                float dist = Vector3.Distance(s.transform.position, at);
                // A source that is mostly 2D (spatial blend under 0.5) is heard at any distance.
                // 3D sources beyond their max distance are left out.
                bool global = s.spatialBlend < 0.5f;
                if (!global && dist > s.maxDistance)
                    continue;
                string who = s.transform.root != null ? s.transform.root.name : s.name;
                found.Add(new KeyValuePair<float, string>(s.volume, s.clip.name + " vol " + N(s.volume, "0.000") +
                    (global ? " (everywhere)" : " at " + N(dist, "0") + " m") + (s.loop ? ", loop" : "") +
                    " [" + who + "/" + s.name + "]"));
            }
            found.Sort((x, y) => y.Key.CompareTo(x.Key));
            var lines = new List<string>();
            // Only the 14 loudest are listed, but the count covers every playing source.
            for (int i = 0; i < found.Count && i < 14; i++)
                lines.Add(found[i].Value);
            string weather = EnvMan.instance != null && EnvMan.instance.GetCurrentEnvironment() != null
                ? EnvMan.instance.GetCurrentEnvironment().m_name : "?";
            Player p = Player.m_localPlayer;
            string where = p != null ? "above the player: " + Above(p.transform.position) : "no player";
            log("listen " + name + ": " + where + ", weather " + weather + ", " + found.Count + " sounds playing; loudest: " +
                String.Join(" ; ", lines.ToArray()));
        }

        // ----- Audio capture -----------------------------------------------------

        // Sits on the AudioListener, so whatever the listener hears is what is recorded, mixed as it is played.
        internal sealed class Recorder : MonoBehaviour
        {
            /// <summary>
            /// Interleaved samples exactly as the mixer hands them over. The callback only copies
            /// them, so playback goes on unchanged while recording.
            /// </summary>
            private readonly List<float> m_buf = new List<float>();
            private readonly object m_lock = new object();
            private volatile bool m_on;
            private int m_ch = 2;

            /// <summary>
            /// The buffer is cleared before recording is switched on, so a new clip never starts
            /// with samples left from the last one.
            /// </summary>
            internal void Begin() { lock (m_lock) { m_buf.Clear(); } m_on = true; }

            internal void End(out float[] data, out int ch)
            {
                // Recording is switched off before the copy. The copy and the clear happen under
                // the lock, so End returns whole blocks only.
                m_on = false;
                lock (m_lock) { data = m_buf.ToArray(); m_buf.Clear(); }
                ch = m_ch;
            }

            // Called on the audio thread.
            private void OnAudioFilterRead(float[] data, int channels)
            {
                if (!m_on)
                    return;
                // This keeps the channel count of the latest block, so End reports the layout that
                // was actually delivered and not the default of 2.
                m_ch = channels;
                // Begin and End run on the main thread, so every touch of m_buf takes this same
                // lock. The cap is checked before a block is added, so one block can take the
                // buffer a little past 23,040,000 floats (about 92 MB). With mono or another
                // output rate, the same cap is a different length of time.
                lock (m_lock)
                {
                    // Capped at four minutes of stereo at 48 kHz.
                    if (m_buf.Count < 48000 * 2 * 240)
                        m_buf.AddRange(data);
                }
            }
        }

        /// <summary>
        /// Writes a 16-bit PCM WAV, little-endian as BinaryWriter always is. The rate given should
        /// match the rate the samples were mixed at, or playback speed shifts.
        /// </summary>
        private static void WriteWav(string path, float[] data, int ch, int rate)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                int dataBytes = data.Length * 2;
                w.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the
                // fmt chunk and 8 for the data header, which is 36, plus the samples.
                w.Write(36 + dataBytes);
                w.Write(new[] { 'W', 'A', 'V', 'E' });
                w.Write(new[] { 'f', 'm', 't', ' ' });
                w.Write(16);
                w.Write((short)1);            // PCM
                w.Write((short)ch);
                w.Write(rate);
                // Example: 48000 Hz stereo gives 192000 bytes per second and a block align of 4.
                w.Write(rate * ch * 2);       // byte rate
                w.Write((short)(ch * 2));     // block align
                w.Write((short)16);           // bits per sample
                w.Write(new[] { 'd', 'a', 't', 'a' });
                w.Write(dataBytes);
                for (int i = 0; i < data.Length; i++)
                    w.Write((short)Mathf.Clamp(Mathf.RoundToInt(data[i] * 32767f), short.MinValue, short.MaxValue));
            }
        }

        // ----- Commands ---------------------------------------------------------

        // Commands that need the game running: spawns, the camera, the audio capture
        internal static System.Collections.IEnumerator Run(string[] c, Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            switch (c[0])
            {
                case "time":
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugTimeOfDay = true;
                        // Values are pinned to 0..1, but the log shows the argument as typed. The
                        // pin stays on after the command ends.
                        EnvMan.instance.m_debugTime = Mathf.Clamp01(F(c[1]));
                    }
                    log("time of day " + c[1]);
                    break;

                case "cfg":
                    // The arguments are joined back with spaces, so a value split apart by the
                    // command line is rebuilt whole.
                    SetCfg(String.Join(" ", c, 1, c.Length - 1), log, check);
                    break;

                case "gobiome":
                {
                    Heightmap.Biome want;
                    // Matching ignores case.
                    try { want = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), c[1], true); }
                    catch (Exception) { check("gobiome " + c[1], false, "no such biome"); break; }
                    Vector3 spot;
                    if (p == null || !FindSpot(p.transform.position, want, out spot))
                        check("gobiome " + c[1], false, "no spot within 3 km");
                    else
                    {
                        p.TeleportTo(spot, Quaternion.Euler(0f, 0f, 0f), true);
                        // The first wait comes before IsTeleporting is polled. Then come up to 40
                        // s in half-second steps, and 3 s more for the area to load.
                        yield return new WaitForSecondsRealtime(1f);
                        // Wait for the teleport to finish, up to 40 s.
                        float w = 0f;
                        while (p != null && p.IsTeleporting() && w < 40f) { yield return new WaitForSecondsRealtime(0.5f); w += 0.5f; }
                        yield return new WaitForSecondsRealtime(3f);
                        log("gobiome " + want + ": at " + (p != null ? p.transform.position.ToString("F1") : "?"));
                    }
                    break;
                }

                case "ship":
                {
                    // The named ship spawned at water level under the player, then the player put on top of it.
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(c[1]) : null;
                    if (p == null || prefab == null) { check("ship " + c[1], false, "no player / prefab"); break; }
                    Vector3 at = p.transform.position;
                    at.y = ZoneSystem.instance.m_waterLevel;
                    GameObject boat = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    s_spawned.Add(boat);
                    yield return new WaitForSecondsRealtime(3f);
                    // The player is moved directly, not teleported, onto wherever the boat has
                    // drifted after 3 s.
                    p.transform.position = boat.transform.position + Vector3.up * 1.5f;
                    yield return new WaitForSecondsRealtime(2f);
                    log("ship " + c[1] + " at " + boat.transform.position.ToString("F1") + ", player at " + p.transform.position.ToString("F1"));
                    break;
                }

                case "hut":
                    if (p == null) { check("hut", false, "no player"); break; }
                    Hut(p, c.Length > 1 && c[1] == "1", c.Length > 2 && c[2] == "1", log);
                    // Give the new pieces time to settle before asking what is above
                    yield return new WaitForSecondsRealtime(3f);
                    log("hut: after 3 s the player is under a roof: " + Above(p.transform.position));
                    break;

                case "camhere":
                    if (p == null) { check("camhere", false, "no player"); break; }
                    CamAt(p.transform.position + Vector3.up * F(c[1]), F(c[2]), F(c[3]));
                    yield return new WaitForSecondsRealtime(1f);
                    break;

                case "listen":
                {
                    string name = c[1];
                    float secs = c.Length > 2 ? F(c[2]) : 15f;
                    AudioListener listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
                    if (listener == null) { check("listen " + name, false, "no AudioListener"); break; }
                    LogSounds(name, listener.transform.position, log);
                    // The recorder is reused if one is already on the listener.
                    Recorder rec = listener.gameObject.GetComponent<Recorder>();
                    if (rec == null)
                        rec = listener.gameObject.AddComponent<Recorder>();
                    rec.Begin();
                    yield return new WaitForSecondsRealtime(secs);
                    rec.End(out float[] data, out int ch);
                    // Each name maps to one file, and a new recording of the same name replaces
                    // it.
                    string path = Path.Combine(OutDir, name + ".wav");
                    double sum = 0;
                    float peak = 0f;
                    for (int i = 0; i < data.Length; i++) { sum += (double)data[i] * data[i]; peak = Mathf.Max(peak, Mathf.Abs(data[i])); }
                    float rms = data.Length > 0 ? (float)Math.Sqrt(sum / data.Length) : 0f;
                    try { Directory.CreateDirectory(OutDir); WriteWav(path, data, ch, AudioSettings.outputSampleRate); }
                    catch (Exception e) { check("listen " + name, false, "could not write " + path + ": " + e.Message); break; }
                    // Seconds = floats / channels / rate. For example, 1,440,000 floats in stereo
                    // at 48000 Hz is 15.0 s.
                    log("listen " + name + ": " + N((float)data.Length / Mathf.Max(1, ch) / AudioSettings.outputSampleRate, "0.0") + " s, " +
                        ch + " channels at " + AudioSettings.outputSampleRate + " Hz, loudness " +
                        (rms > 0 ? N(20f * Mathf.Log10(rms), "0.0") + " dBFS" : "silent") + ", peak " + (peak > 0 ? N(20f * Mathf.Log10(peak), "0.0") + " dBFS" : "-") +
                        ", game volume " + N(AudioListener.volume, "0.00") + " -> " + path);
                    // An RMS of 0.0001 is -80 dBFS. A recording whose RMS is at or below that
                    // counts as silent.
                    check("listen " + name + ": the clip has sound in it", rms > 0.0001f, "loudness " + N(rms, "0.000000") + " (RMS)");
                    break;
                }

                case "clearwild":
                {
                    // Destroys the untamed creatures near the player, so that what is on screen is the world
                    // rather than whatever happens to be walking past.
                    float radius = c.Length > 1 ? F(c[1]) : 60f;
                    int removed = 0;
                    // With no player, distances are measured from the world origin.
                    Vector3 at = p != null ? p.transform.position : Vector3.zero;
                    // A copy is walked, so destroying characters inside the loop cannot change the
                    // collection being looped over.
                    foreach (Character ch in new List<Character>(Character.GetAllCharacters()))
                    {
                        if (ch == null || ch.IsPlayer() || ch.IsTamed()) continue;
                        if (Vector3.Distance(ch.transform.position, at) > radius) continue;
                        ZNetView nview = ch.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid())
                        {
                            // Ownership is claimed first, so this client owns the object when it
                            // asks the scene to destroy it.
                            nview.ClaimOwnership();
                            ZNetScene.instance.Destroy(ch.gameObject);
                            removed++;
                        }
                    }
                    log("clearwild: removed " + removed + " wild creature(s) within " + radius.ToString("0") + " m");
                    break;
                }

                case "fps":
                {
                    float secs = c.Length > 1 ? F(c[1]) : 10f;
                    float start = Time.realtimeSinceStartup;
                    int frames = 0;
                    float slowest = 0f;
                    // The loop counts rendered frames against real time. For example, 600 frames
                    // over 10.0 s averages 60.0.
                    while (Time.realtimeSinceStartup - start < secs)
                    {
                        yield return null;
                        frames++;
                        slowest = Mathf.Max(slowest, Time.unscaledDeltaTime);
                    }
                    // The span is measured after the last frame, so it is at least secs and can
                    // run a little over.
                    float span = Time.realtimeSinceStartup - start;
                    log("fps over " + N(span, "0.0") + " s: average " + N(frames / span, "0.0") +
                        ", slowest frame " + N(slowest * 1000f, "0") + " ms (" + (p != null ? p.transform.position.ToString("F0") : "?") + ")");
                    break;
                }
            }
        }
    }
}
