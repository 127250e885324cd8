/*
 * Run is a coroutine that reports each result through the caller's log, check and skip callbacks,
 * and yields frames where the map UI needs time to settle. It builds shared-pin tables with Table
 * and reads them into the live Minimap. It then inspects the private pin list through reflection,
 * using Find and CountFake to pick out the scratch pins by their fixed owner ID.
 * MapPinDedupe.Force is set off and then on before the two table reads, and returned to -1
 * afterwards. The switch checks change the map mode, the zoom and MapPinUi's two flags. The
 * finally block puts back the pins, flags, fade, zoom and mode from the values saved before the
 * first change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// Live checks of the map pin sharing: the dedupe of "Minimap.AddSharedMapData" (a same pin already on the
    /// map skips the add), and the two map switches against the refresh ("Minimap.UpdatePins"). A scratch pin
    /// table is pushed through "AddSharedMapData" and every fake pin and the test's own pin is removed in
    /// "finally" - a test pin must never stay on a real map. Fails without a loaded world / map / player, and
    /// skips on a no-map world or when share_map_pins is off.
    internal static class MapPinTest
    {
        /// <summary>
        /// Owner ID written into every scratch pin: CountFake, Find and RemoveFake recognise the
        /// test's shared pins by this value alone, so any pin carrying this owner is treated as a
        /// test pin.
        /// </summary>
        private const long Fake = 4242424242L;

        /// <summary>
        /// These four members are looked up once by reflection; if any lookup returns null, Run
        /// fails its first check and stops before touching the map.
        /// </summary>
        private static readonly FieldInfo f_pins = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly MethodInfo m_update = AccessTools.Method(typeof(Minimap), "UpdatePins");
        private static readonly FieldInfo f_showShared = AccessTools.Field(typeof(Minimap), "m_showSharedMapData");
        private static readonly FieldInfo f_fade = AccessTools.Field(typeof(Minimap), "m_sharedMapDataFade");

        /// <summary>
        /// One scratch pin as it goes into a table: its name exactly as written (spaces and case
        /// kept), its icon type and its world position.
        /// </summary>
        private sealed class TP
        {
            public string Name;
            public Minimap.PinType Type;
            public Vector3 Pos;

            public TP(string n, Minimap.PinType t, Vector3 p) { Name = n; Type = t; Pos = p; }
        }

        /// <summary>
        /// Writes pins in the order AddSharedMapData reads them: version, pixel count, one flag per
        /// pixel, pin count, then per pin the owner, name, position, type, a false flag and an
        /// empty string. All pixel flags are false, so a read adds no exploration; a texture size
        /// of 256, for example, would mean 65,536 flags.
        /// </summary>
        private static byte[] Table(Minimap m, List<TP> pins)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(3); // shared-map table version
            int pixels = m.m_textureSize * m.m_textureSize;
            pkg.Write(pixels);
            for (int i = 0; i < pixels; i++) pkg.Write(false); // nothing newly explored
            pkg.Write(pins.Count);
            foreach (TP p in pins)
            {
                pkg.Write(Fake);
                pkg.Write(p.Name);
                pkg.Write(p.Pos);
                pkg.Write((int)p.Type);
                pkg.Write(false);
                pkg.Write("");
            }
            return pkg.GetArray();
        }

        /// <summary>
        /// Returns the first pin whose owner and type match and whose name matches exactly,
        /// including case and spaces, or null. This exact match is what lets the test tell the
        /// untrimmed, upper-case and Icon2 variants apart.
        /// </summary>
        private static Minimap.PinData Find(List<Minimap.PinData> pins, long owner, Minimap.PinType type, string name)
        {
            foreach (Minimap.PinData p in pins)
                if (p != null && p.m_ownerID == owner && p.m_type == type && p.m_name == name) return p;
            return null;
        }

        private static int CountFake(List<Minimap.PinData> pins)
        {
            int n = 0;
            foreach (Minimap.PinData p in pins) if (p != null && p.m_ownerID == Fake) n++;
            return n;
        }

        /// <summary>
        /// Walks the list from the end so that pins taken out of the list being walked do not shift
        /// entries not yet visited.
        /// </summary>
        private static void RemoveFake(Minimap m, List<Minimap.PinData> pins)
        {
            for (int i = pins.Count - 1; i >= 0; i--)
                if (pins[i] != null && pins[i].m_ownerID == Fake) m.RemovePin(pins[i]);
        }

        /// Adds a pin the way the player does, through "Minimap.AddPin": the given position, icon and name,
        /// saved, not checked; any further parameters get their defaults.
        private static Minimap.PinData AddOwnPin(Minimap m, Vector3 pos, Minimap.PinType type, string pinName)
        {
            MethodInfo add = AccessTools.Method(typeof(Minimap), "AddPin");
            ParameterInfo[] ps = add.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = pos;
            args[1] = type;
            args[2] = pinName;
            args[3] = true;
            args[4] = false;
            // Parameters after the fifth get 0L for long and a fresh default instance otherwise,
            // which lets the call match whatever extra parameters AddPin has.
            for (int i = 5; i < ps.Length; i++) args[i] = ps[i].ParameterType == typeof(long) ? 0L : System.Activator.CreateInstance(ps[i].ParameterType);
            return add.Invoke(m, args) as Minimap.PinData;
        }

        /// <summary>
        /// Builds a diagnostic string for a pin's name label: whether it exists, its own and
        /// hierarchy active state, its x scale, its parent (marked hidden when inactive) and
        /// whether the icon shows. It is used only in the failure detail of the labels check.
        /// </summary>
        private static string NameState(Minimap.PinData pin)
        {
            if (pin == null) return "no pin";
            if (pin.m_NamePinData == null) return "no name data";
            GameObject go = pin.m_NamePinData.PinNameGameObject;
            if (go == null) return "no name object";
            Transform parent = go.transform.parent;
            return "self " + go.activeSelf + "/hier " + go.activeInHierarchy + "/scale " + go.transform.localScale.x
                + "/under " + (parent != null ? (parent.name + (parent.gameObject.activeInHierarchy ? "" : "(hidden)")) : "-")
                + "/icon " + MapPinUi.IconShown(pin);
        }

        /// <summary>
        /// Invokes the private UpdatePins at once, so icon and name state reflect the latest switch
        /// or mode change before it is inspected.
        /// </summary>
        private static void Redraw(Minimap m)
        {
            m_update.Invoke(m, null);
        }

        /// <summary>
        /// check takes a label, a pass flag and a detail, and its return value is ignored; skip
        /// takes a label and a reason. Every early exit before the own pin is added leaves nothing
        /// to clean up.
        /// </summary>
        internal static IEnumerator Run(System.Action<string> log, System.Func<string, bool, string, bool> check, System.Action<string, string> skip)
        {
            Minimap m = Minimap.instance;
            Player p = Player.m_localPlayer;
            if (m == null || p == null || f_pins == null || m_update == null || f_showShared == null || f_fade == null)
            { check("mappins", false, "needs a loaded world with a map, a player and Minimap.m_pins / UpdatePins / m_showSharedMapData / m_sharedMapDataFade"); yield break; }
            if (Game.m_noMap) { skip("mappins", "this world has the no-map modifier - there is no map to test"); yield break; }
            if (!PrireTo.Balance.Current.ShareMapPins)
            { skip("mappins", "[qol] share_map_pins is false - tables share no pins, so there is nothing to dedupe or show"); yield break; }

            // This is the live list reference, so every later Find and CountFake sees the changes
            // made by AddSharedMapData and RemovePin.
            List<Minimap.PinData> pins = (List<Minimap.PinData>)f_pins.GetValue(m);
            bool savedShared = MapPinUi.SharedPins, savedLabels = MapPinUi.Labels;
            object savedSharedFlag = f_showShared.GetValue(m);
            object savedFade = f_fade.GetValue(m);
            Minimap.MapMode savedMode = m.m_mode;
            float savedZoom = m.LargeZoom;
            // Snapshot of the pins before the test; finally re-adds any of these that the reads or
            // removals took out.
            List<Minimap.PinData> original = new List<Minimap.PinData>(pins);

            Vector3 ppos = p.transform.position;
            Vector3 near = ppos + new Vector3(12f, 0f, 8f);
            // The near duplicate sits half the dedupe range away (2 to 30 m), or 300 m with no range.
            float range = MapPinDedupe.Range();
            // A range of 10 m, for example, puts the duplicate 5 m away; 100 m is capped at 30 m,
            // and 3 m is raised to 2 m.
            float metre = range > 0f ? System.Math.Max(2f, System.Math.Min(30f, range * 0.5f)) : 300f;
            List<TP> tbl = new List<TP>();
            tbl.Add(new TP("  dh TEST Copper ", Minimap.PinType.Icon1, near + new Vector3(metre, 0f, 0f))); // same icon, same name (trimmed), near
            tbl.Add(new TP("DH test tin", Minimap.PinType.Icon1, ppos + new Vector3(20f, 0f, -10f))); // same icon, other name
            tbl.Add(new TP("DH test copper", Minimap.PinType.Icon2, ppos + new Vector3(-15f, 0f, 12f))); // other icon, same name
            // With the dedupe range on, a copy of "DH test copper" that sits clearly beyond the range of the near
            // one must still be added - range and case-insensitivity in one pin.
            int extra = 0;
            if (range > 0f) { tbl.Add(new TP("DH TEST COPPER", Minimap.PinType.Icon1, near + new Vector3(0f, 0f, range + 100f))); extra = 1; }

            // The player's own pin, matching the near shared copper's icon and name: it must stay untouched.
            Minimap.PinData own = AddOwnPin(m, near, Minimap.PinType.Icon1, "DH test copper");
            // Returning here needs no cleanup, because the try starts below and no table has been
            // read yet.
            if (own == null) { check("mappins", false, "could not add the test's own pin (Minimap.AddPin)"); yield break; }

            try
            {
                // Force 0 is the pin_dedupe OFF case and 1 the ON case named in the checks. With
                // 0, all 3 pins, or 4 with a range, must appear.
                MapPinDedupe.Force = 0;
                m.AddSharedMapData(Table(m, tbl));
                int nTest = CountFake(pins);
                bool dupAdded = Find(pins, Fake, Minimap.PinType.Icon1, "  dh TEST Copper ") != null;
                check("mappins: fail-first - pin_dedupe OFF: the duplicate (same icon + same name, " + metre + " m away; range " + range + " m) IS added",
                    dupAdded && nTest == 3 + extra, "shared test pins " + nTest + " (expected " + (3 + extra) + "), duplicate added " + dupAdded);
                // Clears the first read's pins so that the ON read's counts cover only its own
                // pins.
                RemoveFake(m, pins);

                MapPinDedupe.Force = 1;
                // With dedupe on, only the near copy is dropped: 2 pins are expected, or 3 when
                // the beyond-range copy exists. The near copy differs from the own pin's name only
                // in case and outer spaces.
                bool read = m.AddSharedMapData(Table(m, tbl));
                int nDedupe = CountFake(pins);
                bool dupKept = Find(pins, Fake, Minimap.PinType.Icon1, "  dh TEST Copper ") != null;
                Minimap.PinData tin = Find(pins, Fake, Minimap.PinType.Icon1, "DH test tin");
                Minimap.PinData icon2 = Find(pins, Fake, Minimap.PinType.Icon2, "DH test copper");
                bool beyondKept = extra == 0 || Find(pins, Fake, Minimap.PinType.Icon1, "DH TEST COPPER") != null;
                check("mappins: pin_dedupe ON: duplicate within range skipped; same icon/other name, same name/other icon" + (extra == 1 ? " and a copy beyond the range" : "") + " added",
                    !dupKept && tin != null && icon2 != null && beyondKept && nDedupe == 2 + extra,
                    "shared test pins " + nDedupe + " (expected " + (2 + extra) + "), duplicate " + dupKept + ", tin " + (tin != null) + ", copper/Icon2 " + (icon2 != null) + ", beyond-range copy " + beyondKept + ", read result " + read);
                // The own pin must keep its name and icon, owner 0, and lie within 0.01 m of where
                // it was placed on the XZ plane.
                check("mappins: your own matching pin is untouched",
                    pins.Contains(own) && own.m_name == "DH test copper" && own.m_type == Minimap.PinType.Icon1
                    && own.m_ownerID == 0L && Utils.DistanceXZ(own.m_pos, near) < 0.01f, "own pin present " + pins.Contains(own));

                // Vanilla behaviour, unchanged: deleting a shared pin is not a way to hide it - the next table read
                // puts it back.
                if (tin != null) m.RemovePin(tin);
                bool gone = Find(pins, Fake, Minimap.PinType.Icon1, "DH test tin") == null;
                // The same table is read again with dedupe still forced on; the removed tin pin is
                // expected back, while the other pins are still present.
                m.AddSharedMapData(Table(m, tbl));
                tin = Find(pins, Fake, Minimap.PinType.Icon1, "DH test tin");
                check("mappins: a deleted shared pin comes back on the next table read (vanilla)", gone && tin != null, "deleted " + gone + ", back " + (tin != null));

                // Dedupe is released before the switch checks; finally sets it again in case an
                // earlier step threw.
                MapPinDedupe.Force = -1;

                // Both switches - only over real pins: a toggle with nothing to toggle proves nothing.
                Minimap.PinData tinBack = Find(pins, Fake, Minimap.PinType.Icon1, "DH test tin");
                Minimap.PinData icon2Back = Find(pins, Fake, Minimap.PinType.Icon2, "DH test copper");
                // A skip here falls through to finally, so the shared test pins are still removed.
                if (!MapPinUi.Enabled()) { skip("mappins switches", "[qol] pin_toggles is false"); }
                else
                {
                    // Forces the shared-data display on at full fade; both values are restored in
                    // finally from the saved copies.
                    f_showShared.SetValue(m, true);
                    f_fade.SetValue(m, 1f);
                    // The big map with the pins' names shown.
                    m.SetMapMode(Minimap.MapMode.Large);
                    m.LargeZoom = 0.05f;
                    MapPinUi.Set(true, true);

                    // Waits three frames, then sets mode and zoom again before redrawing, so the
                    // checks run on the big map at the intended zoom.
                    yield return null;
                    yield return null;
                    yield return null;

                    m.SetMapMode(Minimap.MapMode.Large);
                    m.LargeZoom = 0.05f;
                    Redraw(m);
                    bool bigOk = m.m_mode == Minimap.MapMode.Large;
                    check("mappins: the two switches exist on the big map", MapPinUi.SwitchesBuilt(), "built " + MapPinUi.SwitchesBuilt());

                    // ON state: both shared pins and the own pin show their icons.
                    bool onShown = bigOk && MapPinUi.IconShown(tinBack) && MapPinUi.IconShown(icon2Back) && MapPinUi.IconShown(own);

                    // Copy of the list taken before OFF, so a pin deleted instead of hidden shows
                    // up as missing.
                    List<Minimap.PinData> beforeOff = new List<Minimap.PinData>(pins);
                    MapPinUi.Set(false, true);
                    Redraw(m);
                    bool offHides = m.m_mode == Minimap.MapMode.Large && !MapPinUi.IconShown(tinBack) && !MapPinUi.IconShown(icon2Back) && MapPinUi.IconShown(own);
                    int missing = 0;
                    foreach (Minimap.PinData q in beforeOff) if (!pins.Contains(q)) missing++;
                    bool noneRemoved = missing == 0 && pins.Count == beforeOff.Count && tinBack != null && icon2Back != null && pins.Contains(tinBack) && pins.Contains(icon2Back);
                    check("mappins: big map - Shared pins ON shows the shared pins; OFF hides them, your own pin stays, nothing deleted",
                        onShown && offHides && noneRemoved, "on " + onShown + ", off-hidden " + offHides + ", pins before OFF " + beforeOff.Count + ", after " + pins.Count + ", missing " + missing);

                    // The switches' state is saved and read back.
                    bool wroteOff = MapPinUi.ReadFile(out bool fs, out bool fl) && fs == false && fl == true;

                    // The shared switch is still off from the step above; three frames pass after
                    // the mode change before the minimap is redrawn and checked.
                    m.SetMapMode(Minimap.MapMode.Small);
                    yield return null;
                    yield return null;
                    yield return null;
                    Redraw(m);
                    bool minOff = !MapPinUi.IconShown(tinBack) && !MapPinUi.IconShown(icon2Back) && MapPinUi.IconShown(own);

                    MapPinUi.Set(true, true);
                    Redraw(m);
                    bool minOn = MapPinUi.IconShown(tinBack) && MapPinUi.IconShown(icon2Back) && MapPinUi.IconShown(own);
                    check("mappins: minimap - Shared pins OFF hides the shared pins (own shown); ON shows them again", minOff && minOn, "off-hidden " + minOff + ", on " + minOn);

                    // Labels: a zoom below "m_showNamesZoom" (but not below "m_minZoom") puts the big map in the band
                    // where the names switch is the thing that decides.
                    m.SetMapMode(Minimap.MapMode.Large);
                    // With m_showNamesZoom 0.5 this gives min(0.05, 0.25) = 0.05, and with 0.04 it
                    // gives 0.02. m_minZoom wins when it is larger.
                    float zoom = System.Math.Max(m.m_minZoom, System.Math.Min(0.05f, m.m_showNamesZoom * 0.5f));
                    m.LargeZoom = zoom;
                    MapPinUi.Set(true, true);
                    yield return null;
                    yield return null;

                    m.SetMapMode(Minimap.MapMode.Large);
                    m.LargeZoom = zoom;
                    Redraw(m);
                    bool namesOn = m.m_mode == Minimap.MapMode.Large && MapPinUi.NameDrawn(own) && MapPinUi.NameDrawn(tinBack) && MapPinUi.NameDrawn(icon2Back);
                    string probe = "zoom " + m.LargeZoom + " (names below " + m.m_showNamesZoom + ", min " + m.m_minZoom + "), mode " + m.m_mode
                        + "; own " + NameState(own) + "; tin " + NameState(tinBack) + "; copper/Icon2 " + NameState(icon2Back);
                    // After Set(true, true) the file must read back shared on and labels on.
                    bool wroteOn = MapPinUi.ReadFile(out fs, out fl) && fs == true && fl == true;
                    MapPinUi.Set(true, false);
                    Redraw(m);
                    // After Labels OFF, counts every non-player pin that has a name object, and
                    // how many of them still draw a name. The check needs at least 3 such pins and
                    // none drawn.
                    int namesOff = 0, namedPins = 0;
                    foreach (Minimap.PinData q in pins)
                    {
                        if (q == null || q.m_type == Minimap.PinType.Player || q.m_NamePinData == null || q.m_NamePinData.PinNameGameObject == null) continue;
                        namedPins++;
                        if (MapPinUi.NameDrawn(q)) namesOff++;
                    }
                    bool bigKept = m.m_mode == Minimap.MapMode.Large;
                    check("mappins: big map - Labels ON draws the names (vanilla); OFF draws no name for any pin (icons only)",
                        namesOn && bigKept && namedPins >= 3 && namesOff == 0, "names drawn with ON " + namesOn + ", with OFF " + namesOff + " of " + namedPins + " named pins (big map " + bigKept + "); with ON: " + probe);

                    // After Set(true, false) the file must read back shared on and labels off.
                    bool wroteLabelsOff = MapPinUi.ReadFile(out fs, out fl) && fs == true && fl == false;
                    check("mappins: both switches saved to BepInEx\\config\\ZalneNex.mappins.txt and read back", wroteOff && wroteOn && wroteLabelsOff,
                        "after OFF/ON " + wroteOff + ", ON/ON " + wroteOn + ", ON/OFF " + wroteLabelsOff);
                }
            }
            finally
            {
                MapPinDedupe.Force = -1;
                // Cleanup errors go to log instead of escaping, so the restore steps report a
                // failure rather than throwing out of the coroutine.
                try
                {
                    RemoveFake(m, pins);
                    if (pins.Contains(own)) m.RemovePin(own);
                    // Original pins are appended, so their place in the list can differ from
                    // before, while the set of pins matches the snapshot.
                    foreach (Minimap.PinData q in original) if (q != null && !pins.Contains(q)) pins.Add(q);
                    MapPinUi.Set(savedShared, savedLabels);
                    f_showShared.SetValue(m, savedSharedFlag);
                    f_fade.SetValue(m, savedFade);
                    m.LargeZoom = savedZoom;
                    // The zoom is set before the mode, restoring both to their saved values.
                    m.SetMapMode(savedMode);
                    MapPinUi.RequestUpdate(m);
                    log("mappins: test pins removed; " + original.Count + " original pins, settings, map mode and zoom restored");
                }
                catch (System.Exception e) { log("mappins: cleanup failed: " + e.Message); }
            }
        }
    }
}
