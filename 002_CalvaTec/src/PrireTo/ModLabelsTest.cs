/*
 * Runs as a coroutine in a loaded world and reports every result through the caller's log, check
 * and skip callbacks, yielding a frame between sections. Jotunn's ModQuery and Harmony's postfix
 * sorter are reached by reflection, and those members are cached in static fields so a missing API
 * turns into a skip instead of an exception. The per-family `loaded` map built in family A drives
 * what the later families expect. It sets the expected owner name in B, the expected tooltip line
 * counts in C, and which ordering rule applies in D. In "snapshot" mode the method only writes the
 * baseline file and returns before any of that runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PrireTo
{
    /// <summary>
    /// ModLabels: live checks that the game credits each piece and item to ITS OWN mod.
    ///
    /// Family A checks that each mod is loaded with one plugin type, family B checks the
    /// name lists, their hashes and the credit ModQuery gives them, family C reads the
    /// tooltips (a second time with WhichModAddedThis's postfixes set aside) and family D
    /// checks the order the postfixes run in.
    /// </summary>
    internal static class ModLabelsTest
    {
        /// <summary>
        /// The owner name expected for a switched-off family. B3 then wants every one of its
        /// prefabs credited to this name, and pass 0 of C (with the labeling mod present) wants
        /// exactly one line of it on each of that family's piece tooltips.
        /// </summary>
        private const string AnchorName = "Anchor Balance";

        // the families, with the expected count of names and the hash of the names
        static readonly string[] s_guid = { "zalnenex.architecture", "zalnenex.tools", "zalnenex.drinks" };
        /// <summary>
        /// Indexed in parallel with s_guid and s_hash. B1 fails family i unless
        /// ModSplit.FamilyNames(s_guid[i]) has exactly s_count[i] names and ModSplit.NamesHash of
        /// them equals s_hash[i], so a deliberate new or renamed piece needs both arrays edited
        /// together.
        /// </summary>
        static readonly int[] s_count = { 123, 16, 8 };
        static readonly string[] s_hash = { "699869AD", "36C46320", "9E915818" };

        // the pieces whose tooltips family C reads
        static readonly string[] s_pieceSamples =
        {
            "zalnenex_oct4_roof45_darkwood", "zalnenex_oct23_roof26_thatch_a_hip", "zalnenex_finial_dragon",
            "zalnenex_arch_beam_52",         "ladder_wood_6m_dh",                 "BFP_HeavyGate_wood_dh",
            "wood_plot_2m_dh",              "wood_plot_gate_3m_dh",              "BFP_HeavyGate_wood_grand_dh",
            "wood_beam_67_dh",              "wood_beam_26_1m_dh",                "zalnenex_smooth_round",
            "zalnenex_watertool",            "zalnenex_level",
        };

        // Hud.SetupPieceInfo(Piece) prints the tooltip into m_pieceDescription.
        static readonly MethodInfo s_setup = AccessTools.Method(typeof(Hud), "SetupPieceInfo", new[] { typeof(Piece) });
        /// <summary>
        /// Both members are resolved once, when the type is initialized. If either is null,
        /// PieceText returns null and Count reads that as zero lines, so a loaded family's piece
        /// checks fail and a switched-off family's pass.
        /// </summary>
        static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");

        // ---- ModQuery (name by string, reflected: Jotunn's version may differ) ----

        static MethodInfo s_getPrefab, s_getPrefabs;
        /// <summary>
        /// These stay null when the Jotunn types or members are not found; s_lookup records that
        /// the search already ran, found or not.
        /// </summary>
        static PropertyInfo s_sourceMod, s_prefabProp;
        static bool s_lookup;

        /// <summary>
        /// The flag is set before the search, so a failed search is never retried in this session
        /// and every caller has to test each member for null itself.
        /// </summary>
        static void Lookup()
        {
            if (s_lookup)
            {
                return;
            }
            s_lookup = true;
            Type q = AccessTools.TypeByName("Jotunn.Utils.ModQuery");
            // Each member is only looked up when its declaring type was found, and only the
            // overload taking a single string matches. A ModQuery whose methods take other
            // parameters therefore leaves these null.
            s_getPrefab = q != null ? AccessTools.Method(q, "GetPrefab", new[] { typeof(string) }) : null;
            s_getPrefabs = q != null ? AccessTools.Method(q, "GetPrefabs", new[] { typeof(string) }) : null;
            Type m = AccessTools.TypeByName("Jotunn.Utils.IModPrefab");
            s_sourceMod = m != null ? m.GetProperty("SourceMod") : null;
            s_prefabProp = m != null ? m.GetProperty("Prefab") : null;
        }

        /// <summary>The mod ModQuery credits for a prefab, or "?" when the API is absent.</summary>
        internal static string Owner(string prefab)
        {
            Lookup();
            // Without GetPrefab or SourceMod the answer is "?", which B3 would count as a wrong
            // credit; Run only calls this when `queried` is true.
            if (s_getPrefab == null || s_sourceMod == null)
            {
                return "?";
            }
            try
            {
                object mod = s_getPrefab.Invoke(null, new object[] { prefab });
                BepInPlugin info = mod != null ? s_sourceMod.GetValue(mod, null) as BepInPlugin : null;
                // A null result from GetPrefab reads as a base-game prefab and yields "Valheim",
                // which is what the woodwall control expects. A mod object whose SourceMod is not
                // a BepInPlugin also yields "Valheim".
                return info != null ? info.Name : "Valheim";
            }
            catch (Exception)
            {
                // Any exception from the reflected call gives "?", so a prefab whose lookup throws
                // is reported in B3 as credited to "?".
                return "?";
            }
        }

        /// <summary>The internal names ModQuery credits to a mod.</summary>
        static List<string> CreditedTo(string guid)
        {
            // The result is null when the API is missing or the call throws, and an empty list
            // when ModQuery answered with nothing. Run skips on null, but on an empty list the
            // no-stray check fails, because it needs at least one credit.
            List<string> list = new List<string>();
            Lookup();
            if (s_getPrefabs == null || s_prefabProp == null)
            {
                return null;
            }
            try
            {
                // A result that is not an IEnumerable leaves the list empty instead of failing.
                IEnumerable mods = s_getPrefabs.Invoke(null, new object[] { guid }) as IEnumerable;
                if (mods != null)
                {
                    foreach (object mod in mods)
                    {
                        GameObject p = mod != null ? s_prefabProp.GetValue(mod, null) as GameObject : null;
                        // An entry without a GameObject prefab is recorded as "?". Since "?" is
                        // never a family name, it surfaces as a STRAY in the caller.
                        list.Add(p != null ? p.name : "?");
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return list;
        }

        // ---- the tooltip text of a prefab ----

        static int Count(string text, string what)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(what))
            {
                return 0;
            }
            int n = 0;
            // Counts non-overlapping ordinal matches, resuming the search just past each hit. For
            // example "ab" in "abab" gives 2 and "aa" in "aaaa" gives 2, while null or empty text
            // gives 0, so a tooltip that could not be read counts as no label lines.
            for (int i = 0; (i = text.IndexOf(what, i, StringComparison.Ordinal)) >= 0; i += what.Length)
            {
                n++;
            }
            return n;
        }

        /// <summary>
        /// Renders through the HUD's own routine, so every Harmony postfix on it (the label lines
        /// included) runs before the text is read back. This overwrites the HUD's piece info, which
        /// Run clears again after family C.
        /// </summary>
        static string PieceText(Piece p)
        {
            if (Hud.instance == null || s_setup == null || s_desc == null)
            {
                return null;
            }
            s_setup.Invoke(Hud.instance, new object[] { p });
            object desc = s_desc.GetValue(Hud.instance);
            // The text is read through a property named "text" on whatever component
            // m_pieceDescription holds; a component without such a string property gives null.
            PropertyInfo txt = desc != null ? desc.GetType().GetProperty("text") : null;
            return txt != null ? txt.GetValue(desc, null) as string : null;
        }

        /// <summary>
        /// Returns null for a null prefab or one without ItemDrop, which family C reports as "no
        /// such item prefab".
        /// </summary>
        static string ItemText(GameObject prefab)
        {
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                return null;
            }
            // a clone carries the prefab it was dropped from
            ItemDrop.ItemData data = item.m_itemData.Clone();
            // The drop prefab is set on the clone, not on the prefab's own m_itemData, before
            // GetTooltip builds the text.
            data.m_dropPrefab = prefab;
            return data.GetTooltip();
        }

        /// <summary>The family guid a prefab belongs to, from the code-read baseline.</summary>
        static string Family(string prefab)
        {
            // The first match in s_guid order wins. A prefab that is real but in none of the three
            // name lists gives null, and family C then reports it as missing instead of reading
            // its tooltip.
            foreach (string guid in s_guid)
            {
                if (ModSplit.FamilyNames(guid).Contains(prefab))
                {
                    return guid;
                }
            }
            return null;
        }

        // ---- postfix ordering ----

        /// <summary>The postfixes of an original, in the order Harmony's own
        /// GetSortedPatchMethods runs them. Each entry is { owning mod, the method's
        /// declaring TYPE name }. Null when the sorter cannot be called.</summary>
        static List<string[]> Sorted(MethodBase original)
        {
            List<string[]> list = new List<string[]>();
            // A method with no patch info returns an empty list, which the order checks see as
            // every class at index -1. A sorter that is missing or fails returns null instead,
            // which Run reports as a skip.
            Patches pi = original != null ? Harmony.GetPatchInfo(original) : null;
            if (pi == null)
            {
                return list;
            }
            // The postfixes are copied into an array because the sorter is invoked with a Patch[]
            // argument.
            Patch[] all = new List<Patch>(pi.Postfixes).ToArray();
            // GetSortedPatchMethods(MethodBase, Patch[]), found by parameter count
            MethodInfo m = null;
            // The sorter is searched among both public and non-public static methods by name and a
            // parameter count of two, not by exact signature.
            foreach (MethodInfo mi in typeof(PatchProcessor).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (mi.Name == "GetSortedPatchMethods" && mi.GetParameters().Length == 2)
                {
                    m = mi;
                    break;
                }
            }
            List<MethodInfo> sorted = null;
            if (m != null)
            {
                try
                {
                    // Any other return type than List<MethodInfo>, or a throw from the sorter,
                    // leaves sorted null.
                    sorted = m.Invoke(null, new object[] { original, all }) as List<MethodInfo>;
                }
                catch (Exception)
                {
                    sorted = null;
                }
            }
            if (sorted == null)
            {
                return null;
            }
            foreach (MethodInfo method in sorted)
            {
                string owner = "?";
                // Each sorted method is matched back to its Patch by comparing PatchMethod, so it
                // gets its owner id; a method with no match keeps "?".
                foreach (Patch p in all)
                {
                    if (p.PatchMethod == method)
                    {
                        owner = p.owner;
                        break;
                    }
                }
                // The second field is the declaring type's name, which is what IndexOf matches on.
                // Two postfixes declared in one class share that name, and IndexOf finds only the
                // earlier one.
                list.Add(new string[] { owner,
                                        method.DeclaringType != null ? method.DeclaringType.Name : method.Name });
            }
            return list;
        }

        static MethodBase Target(string what)
        {
            switch (what)
            {
                case "ZNetScene.Awake":   return AccessTools.Method(typeof(ZNetScene), "Awake");
                case "ObjectDB.Awake":    return AccessTools.Method(typeof(ObjectDB), "Awake");
                case "ObjectDB.CopyOtherDB": return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
                case "Player.OnSpawned":  return AccessTools.Method(typeof(Player), "OnSpawned");
            }
            // An unrecognized name gives null, and Sorted(null) then returns an empty list.
            return null;
        }

        /// <summary>
        /// Matches the type-name field. It and the two owner searches below return -1 when nothing
        /// matches, and family D relies on -1 comparing below every real position.
        /// </summary>
        static int IndexOf(List<string[]> l, string cls)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i][1] == cls)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the position of the owner's last postfix, so an ordering check made against it
        /// covers all of that owner's postfixes.
        /// </summary>
        static int LastOwned(List<string[]> l, string owner)
        {
            int hit = -1;
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i][0] == owner)
                {
                    hit = i;
                }
            }
            return hit;
        }

        /// <summary>
        /// Returns the position of the owner's first postfix; a class ordered before it is ahead of
        /// every postfix that owner has.
        /// </summary>
        static int FirstOwned(List<string[]> l, string owner)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i][0] == owner)
                {
                    return i;
                }
            }
            return -1;
        }

        // ---- WhichModAddedThis's postfixes set aside (Family C's second pass) ----

        /// <summary>Take off WhichModAddedThis's postfix on an original and return it for
        /// the finally block; returns null if it has none there.</summary>
        static Patch Lift(MethodBase original)
        {
            // Only the first postfix owned by the lifted id is taken off, and the returned Patch
            // keeps its priority, before and after lists for Restore.
            Patches pi = original != null ? Harmony.GetPatchInfo(original) : null;
            if (pi == null)
            {
                return null;
            }
            foreach (Patch p in pi.Postfixes)
            {
                if (p.owner == "com.maxsch.valheim.WhichModAddedThis")
                {
                    new Harmony("com.maxsch.valheim.WhichModAddedThis").Unpatch(original, p.PatchMethod);
                    return p;
                }
            }
            // Null means there was nothing to take off. Family C's lift check fails in that case,
            // and the finally block has nothing to restore.
            return null;
        }

        static void Restore(MethodBase original, Patch p)
        {
            if (original == null || p == null)
            {
                return;
            }
            // The postfix is put back under the same owner id with its saved priority, before and
            // after, so the sorter has the same ordering inputs as before the lift.
            new Harmony("com.maxsch.valheim.WhichModAddedThis").Patch(original,
                postfix: new HarmonyMethod(p.PatchMethod, p.priority, p.before, p.after));
        }

        // ---- the audit ----

        /// <param name="mode">"check" (the default) or "snapshot": check diffs what
        /// loaded against the code-read baseline and the baseline file;
        /// snapshot WRITES that file</param>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
                                        Action<string, string> skip, string mode)
        {
            // Without both databases the audit records one failing check and ends.
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            {
                check("modlabels", false, "needs a loaded world (ObjectDB / ZNetScene)");
                yield break;
            }
            Lookup();
            // `queried` gates every owner check. It needs the reflected GetPrefab and SourceMod,
            // and one of the two plugin guids named in the skip message present in Chainloader.
            bool queried = s_getPrefab != null && s_sourceMod != null
                           && (Chainloader.PluginInfos.ContainsKey("com.maxsch.valheim.WhichModAddedThis")
                               || Chainloader.PluginInfos.ContainsKey("zalnenex.clienttweaks"));
            // The baseline file sits in BepInEx's config folder; snapshot mode writes it and check
            // mode reads it back.
            string baselinePath = Path.Combine(Paths.ConfigPath, "ZalneNex.modlabels.baseline.txt");

            // -------- snapshot: every family's names, their hashes and their owners --------
            if (mode == "snapshot")
            {
                List<string> snap = new List<string>();
                // The header starts with '#', which the reader skips. Every later line has the
                // form "guid | prefab | stable hash | owner", and the reader uses only the first
                // three fields.
                snap.Add("# modlabels snapshot " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                         + ": family | prefab | hash | ModQuery owner (observed)");
                foreach (string guid in s_guid)
                {
                    foreach (string n in ModSplit.FamilyNames(guid))
                    {
                        snap.Add(guid + " | " + n + " | " + n.GetStableHashCode() + " | "
                                 + (queried ? Owner(n) : "?"));
                    }
                }
                // The file is overwritten as a whole, so families or prefabs no longer listed drop
                // out of the baseline.
                File.WriteAllLines(baselinePath, snap.ToArray());
                foreach (string s in snap)
                {
                    log("modlabels | " + s);
                }
                // Passes when at least one prefab line follows the header; the detail counts
                // prefab lines only, leaving the header out.
                check("modlabels snapshot written", snap.Count > 1,
                      (snap.Count - 1) + " prefabs -> " + baselinePath
                      + (queried ? "" : " (owners '?': ModQuery is not enabled - needs WhichModAddedThis or Client Tweaks)"));
                yield break;
            }

            // Maps each guid to true when the family runs in its own plugin. It is false both when
            // the family is switched off and when it failed to load, and B, C and D all read it.
            Dictionary<string, bool> loaded = new Dictionary<string, bool>();
            foreach (string guid in s_guid)
            {
                PluginInfo info;
                // Present means a Chainloader entry that has a live plugin Instance.
                bool present = Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null
                               && info.Instance != null;
                // The switch-off list is consulted first, so a family switched off on purpose is
                // never failed for being absent. If it is installed anyway, A only records a
                // passing line with its version.
                if (Kill.IsOff(guid))
                {
                    // off on purpose (SAFETY-NET mode): every credit below reads the shell
                    loaded[guid] = false;
                    log("modlabels | " + guid + " is listed in QuanoVel.disable.txt: SAFETY-NET mode for "
                        + ModSplit.NameOf(guid) + " (expect owner '" + AnchorName + "')");
                    if (present)
                    {
                        check("modlabels A " + guid + " loaded (switched off)", true,
                              info.Metadata.Name + " " + info.Metadata.Version);
                    }
                    continue;
                }
                // The check callback's boolean result picks the branch: false marks the family
                // unloaded and skips its name and plugin-type checks.
                if (!check("modlabels A " + guid + " loaded", present,
                           !present ? "not in Chainloader.PluginInfos - not installed, or BepInEx refused it"
                                      + " (its hard dependency is zalnenex.tweaks at its BepInDependency version;"
                                      + " see the BepInEx log)"
                          : info.Metadata.Name + " " + info.Metadata.Version + " from "
                            + Path.GetFileName(info.Location)))
                {
                    loaded[guid] = false;
                    continue;
                }
                loaded[guid] = true;
                check("modlabels A " + guid + " name", info.Metadata.Name == ModSplit.NameOf(guid),
                      "'" + info.Metadata.Name + "' (want '" + ModSplit.NameOf(guid) + "')");
                // an extra BepInPlugin type inside the DLL is counted, so a duplicate is a FAIL line
                int types = 0;
                try
                {
                    // Counts the types in the plugin's assembly that derive from BaseUnityPlugin
                    // and carry BepInPlugin directly, not by inheritance. A GetTypes failure sets
                    // the count to -1, so the check fails with the reason logged.
                    foreach (Type t in info.Instance.GetType().Assembly.GetTypes())
                    {
                        if (typeof(BaseUnityPlugin).IsAssignableFrom(t)
                            && t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0)
                        {
                            types++;
                        }
                    }
                }
                catch (Exception e)
                {
                    log("modlabels | type scan failed: " + e.Message);
                    types = -1;
                }
                check("modlabels A " + guid + " exactly one BepInPlugin in its DLL", types == 1,
                      types + " in " + Path.GetFileName(info.Location));
            }
            // Each section ends with a frame yield, spreading the audit over several frames.
            yield return null;

            // -------- the snapshot file: every family's names as last written. Null
            // when the file is absent. --------
            Dictionary<string, HashSet<string>> observed = null;
            // `observed` stays null when the file is absent, and then the snapshot comparison in B
            // is left out for every family.
            if (File.Exists(baselinePath))
            {
                observed = new Dictionary<string, HashSet<string>>();
                foreach (string line in File.ReadAllLines(baselinePath))
                {
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] part = line.Split('|');
                    // Lines with fewer than three '|' fields are ignored. A hash column that
                    // differs from the prefab's stable hash fails for that prefab, but its name
                    // still joins the family's set.
                    if (part.Length >= 3)
                    {
                        string fam = part[0].Trim();
                        string prefab = part[1].Trim();
                        if (!observed.ContainsKey(fam))
                        {
                            observed[fam] = new HashSet<string>();
                        }
                        observed[fam].Add(prefab);
                        if (part[2].Trim() != prefab.GetStableHashCode().ToString())
                        {
                            check("modlabels B snapshot hash " + prefab, false,
                                  part[2].Trim() + " vs " + prefab.GetStableHashCode());
                        }
                    }
                }
            }

            for (int i = 0; i < s_guid.Length; i++)
            {
                string guid = s_guid[i];
                string name = ModSplit.NameOf(guid);
                List<string> names = ModSplit.FamilyNames(guid);
                string hash = ModSplit.NamesHash(names);

                // -------- B1: the lists, re-read the way the code reads them --------
                check("modlabels B " + name + " names = the code-read baseline",
                      names.Count == s_count[i] && hash == s_hash[i],
                      names.Count + " names, hash " + hash + " (baseline " + s_count[i] + ", "
                      + s_hash[i] + "; a deliberate new piece needs the baseline updated)");

                // the snapshot file - each side reported by name
                if (observed != null)
                {
                    HashSet<string> seen;
                    // A family with no lines in the file is compared against an empty set, so
                    // every one of its names is reported with "+".
                    if (!observed.TryGetValue(guid, out seen))
                    {
                        seen = new HashSet<string>();
                    }
                    List<string> diff = new List<string>();
                    // "+" marks a name in the code-read list but not in the file, and "-" a name
                    // only in the file. A renamed piece therefore shows as "+new, -old".
                    foreach (string n in names)
                    {
                        if (!seen.Contains(n))
                        {
                            diff.Add("+" + n);
                        }
                    }
                    foreach (string n in seen)
                    {
                        if (!names.Contains(n))
                        {
                            diff.Add("-" + n);
                        }
                    }
                    check("modlabels B " + name + " names = the in-game snapshot", diff.Count == 0,
                          diff.Count == 0 ? names.Count + " names" : string.Join(", ", diff.ToArray()));
                }

                // -------- B2: every name resolves by ITS OWN hash --------
                List<string> miss = new List<string>();
                foreach (string n in names)
                {
                    // B2 looks each name up by its own stable hash and requires the found prefab
                    // to carry that exact name, so a prefab registered under another name counts
                    // as missing. Names ModSplit.IsItemName accepts are also checked in ObjectDB,
                    // but only after the scene lookup succeeded.
                    int h = n.GetStableHashCode();
                    GameObject go = ZNetScene.instance.GetPrefab(h);
                    if (go == null || go.name != n)
                    {
                        miss.Add(n + " (scene)");
                    }
                    else if (ModSplit.IsItemName(n))
                    {
                        GameObject item = ObjectDB.instance.GetItemPrefab(h);
                        if (item == null || item.name != n)
                        {
                            miss.Add(n + " (ObjectDB)");
                        }
                    }
                }
                check("modlabels B " + name + " every prefab registered under its own hash",
                      miss.Count == 0, miss.Count == 0
                      ? names.Count + " found" : "MISSING: " + string.Join(", ", miss.ToArray()));

                // -------- B3: Jotunn's own table --------
                string credit = loaded[guid] ? name : AnchorName;
                if (!queried)
                {
                    skip("modlabels B " + name + " credit",
                         "ModQuery not enabled (needs WhichModAddedThis or Client Tweaks in this profile)");
                }
                else
                {
                    List<string> wrong = new List<string>();
                    foreach (string n in names)
                    {
                        // Owner strings are compared exactly; "?" and "Valheim" both land in the
                        // wrong list, with the reasons spelled out in the detail text.
                        string who = Owner(n);
                        if (who != credit)
                        {
                            wrong.Add(n + " (" + who + ")");
                        }
                    }
                    check("modlabels B " + name + " every prefab credited to '" + credit + "'",
                          wrong.Count == 0,
                          wrong.Count == 0 ? names.Count + " of " + names.Count
                              : wrong.Count + " wrong ('" + AnchorName + "' = a hook left in "
                                + "QuanoVel, 'Valheim' = first added outside a ZNetScene / ObjectDB hook): "
                                + string.Join(", ", wrong.ToArray()));

                    // The reverse direction, that nothing outside the family is credited to it, is
                    // checked only for a loaded family.
                    if (loaded[guid])
                    {
                        List<string> credited = CreditedTo(guid);
                        if (credited == null)
                        {
                            skip("modlabels B " + name + " no stray", "ModQuery.GetPrefabs(string) not found");
                        }
                        else
                        {
                            List<string> stray = new List<string>();
                            foreach (string n in credited)
                            {
                                if (!names.Contains(n))
                                {
                                    stray.Add(n);
                                }
                            }
                            // Passes only when no credited name falls outside the family list and
                            // at least one name was credited.
                            check("modlabels B " + name + " nothing else credited to it",
                                  stray.Count == 0 && credited.Count > 0,
                                  credited.Count + " credited" + (stray.Count > 0
                                      ? "; STRAY: " + string.Join(", ", stray.ToArray()) : ""));
                        }
                    }
                }

                // -------- the safety-net session read back --------
                HashSet<string> net = SafetyNet.Session(guid);
                if (loaded[guid])
                {
                    check("modlabels B " + name + " safety net silent",
                          net.Count == 0 && SafetyNet.Warnings(guid) == 0,
                          net.Count + " prefabs registered by QuanoVel' copies, "
                          + SafetyNet.Warnings(guid) + " warnings"
                          + (net.Count > 0 ? ": " + string.Join(", ", new List<string>(net).ToArray()) : ""));
                    // the family's own hooks register everything themselves:
                    HashSet<string> own = ModSplit.ShellSession(guid);
                    List<string> shortfall = new List<string>();
                    foreach (string n in names)
                    {
                        if (!own.Contains(n))
                        {
                            shortfall.Add(n);
                        }
                    }
                    check("modlabels B " + name + " registered every one itself",
                          shortfall.Count == 0,
                          own.Count + " added by its own hooks"
                          + (shortfall.Count > 0 ? "; not by it: " + string.Join(", ", shortfall.ToArray()) : ""));
                }
                else
                {
                    // the SAFETY-NET direction: the copies registered the whole family
                    List<string> shortfall = new List<string>();
                    // For a family that is off, every name must be in the net's session set. There
                    // must also be at least one warning, and the prefabs those warnings cover must
                    // equal the net's count.
                    foreach (string n in names)
                    {
                        if (!net.Contains(n))
                        {
                            shortfall.Add(n);
                        }
                    }
                    check("modlabels B " + name + " SAFETY NET registered the whole family",
                          shortfall.Count == 0,
                          net.Count + " by QuanoVel' copies"
                          + (shortfall.Count > 0 ? "; not by them: " + string.Join(", ", shortfall.ToArray()) : ""));
                    check("modlabels B " + name + " SAFETY NET warned with the count",
                          SafetyNet.Warnings(guid) >= 1
                          && SafetyNet.WarnedPrefabs(guid) == net.Count,
                          SafetyNet.Warnings(guid) + " warning(s) covering " + SafetyNet.WarnedPrefabs(guid)
                          + " prefabs (registered " + net.Count + ")");
                }
            }

            // -------- the controls: prefabs of other mods and of the game itself --------
            string[][] controls =
            {
                new[] { "woodwall",           "Valheim" },
                new[] { "ladder_wood_4m_bal", "BalrondFurnitureReborn" },
                new[] { "BFP_HeavyGate",      "FineWoodBuildPieces" },
                new[] { "GB_Kingdom_Ale",     "OdinsKingdom" },
            };
            // A control prefab missing from ZNetScene is skipped, not failed; otherwise its
            // ModQuery owner must equal the expected name exactly.
            foreach (string[] ctl in controls)
            {
                if (ZNetScene.instance.GetPrefab(ctl[0]) == null)
                {
                    skip("modlabels B control " + ctl[0], "not in this game (its mod is not installed)");
                }
                else if (!queried)
                {
                    skip("modlabels B control " + ctl[0], "ModQuery not enabled");
                }
                else
                {
                    string who = Owner(ctl[0]);
                    check("modlabels B control " + ctl[0] + " = " + ctl[1], who == ctl[1],
                          "owner '" + who + "'");
                }
            }
            yield return null;

            // -------- C: the tooltips, once as loaded and once with WhichModAddedThis's
            // postfixes set aside --------
            bool wmat = ModSplit.WmatLoaded;
            List<string> pieces = new List<string>(s_pieceSamples);
            List<string> items = new List<string>();
            items.Add("HoeBronze");
            items.Add("CultivatorBlackMetal");
            items.Add("ZalneNexMap");
            // The three fixed item names plus each drink's base and drink names must all be in
            // some family list, or they fail as "no such item prefab".
            foreach (TelveTra.DrinkDef drink in TelveTra.FunDrinks.Drinks)
            {
                items.Add(drink.BaseName);
                items.Add(drink.DrinkName);
            }
            MethodBase setup = s_setup;
            // Lift(null) returns null, so a missing tooltip method makes the pass-1 lift check
            // fail instead of throwing.
            MethodBase tooltip = ModSplit.TooltipMethod();
            for (int pass = 0; pass < 2; pass++)
            {
                // Without the labeling mod only pass 0 runs, and that already shows the family's
                // own label line.
                if (pass == 1 && !wmat)
                {
                    break;
                }
                Patch liftedSetup = null;
                Patch liftedTooltip = null;
                string label = pass == 0
                    ? (wmat ? "with WhichModAddedThis" : "without WhichModAddedThis (our own line)")
                    : "WhichModAddedThis lifted (our own line)";
                try
                {
                    // Pass 1 lifts both postfixes and sets ModSplit.TestOwnLabel before anything
                    // is rendered. A failed lift check leaves via continue, which still runs the
                    // finally but skips the post-restore ladder check and the frame yield.
                    if (pass == 1)
                    {
                        liftedSetup = Lift(setup);
                        liftedTooltip = Lift(tooltip);
                        ModSplit.TestOwnLabel = true;
                        if (!check("modlabels C lifted WhichModAddedThis's postfixes",
                                   liftedSetup != null && liftedTooltip != null,
                                   "SetupPieceInfo " + (liftedSetup != null) + ", GetTooltip " + (liftedTooltip != null)))
                        {
                            continue;
                        }
                    }
                    foreach (string n in pieces)
                    {
                        GameObject pg = ZNetScene.instance.GetPrefab(n);
                        Piece piece = pg != null ? pg.GetComponent<Piece>() : null;
                        string fam = Family(n);
                        if (piece == null || fam == null)
                        {
                            check("modlabels C piece " + n, false, "no such piece prefab");
                        }
                        else
                        {
                            string text = PieceText(piece);
                            // Counts occurrences of the display name followed by "</color>", so a
                            // label line only counts when the name closes a color tag. One is
                            // wanted when the family is loaded and zero when it is not.
                            int got = Count(text, ModSplit.NameOf(fam) + "</color>");
                            int want = loaded[fam] ? 1 : 0;
                            int anchor = Count(text, AnchorName + "</color>");
                            // On pass 0 with the labeling mod present and the family off, exactly
                            // one AnchorName line is also required. For example, with architecture
                            // off, a darkwood roof must show 0 architecture lines and 1 anchor
                            // line.
                            check("modlabels C " + label + " piece " + n,
                                  got == want && (pass == 1 || !wmat || loaded[fam] || anchor == 1),
                                  "'" + ModSplit.NameOf(fam) + "' x" + got + " (want " + want + ")"
                                  + (!loaded[fam] && wmat && pass == 0
                                      ? ", '" + AnchorName + "' x" + anchor + " (want 1)" : ""));
                        }
                    }
                    foreach (string n in items)
                    {
                        string fam = Family(n);
                        // Items are fetched from ObjectDB by name; a missing one reaches ItemText
                        // as null and yields null text.
                        string text = ItemText(ObjectDB.instance.GetItemPrefab(n));
                        if (text == null || fam == null)
                        {
                            check("modlabels C item " + n, false, "no such item prefab");
                        }
                        else
                        {
                            int got = Count(text, ModSplit.NameOf(fam) + "</color>");
                            int want = loaded[fam] ? 1 : 0;
                            check("modlabels C " + label + " item " + n, got == want,
                                  "'" + ModSplit.NameOf(fam) + "' x" + got + " (want " + want + ")");
                        }
                    }
                    // woodwall is a game piece, so any ZalneNex line on it means a label leaked
                    // past its own prefabs.
                    GameObject ps = ZNetScene.instance.GetPrefab("woodwall");
                    string pt = ps != null ? PieceText(ps.GetComponent<Piece>()) : null;
                    int wallStray = 0;
                    foreach (string g in s_guid)
                    {
                        wallStray += Count(pt, ModSplit.NameOf(g) + "</color>");
                    }
                    // Passes only when the woodwall text was read and the count summed over all
                    // three family names is zero.
                    check("modlabels C " + label + " control woodwall has no ZalneNex line",
                          pt != null && wallStray == 0, pt == null ? "no woodwall" : wallStray + " ZalneNex lines");
                    // A missing control item is skipped; an unreadable tooltip counts as zero
                    // lines and so passes.
                    GameObject pk = ObjectDB.instance.GetItemPrefab("GB_Kingdom_Ale");
                    if (pk == null)
                    {
                        skip("modlabels C control GB_Kingdom_Ale", "not in this game");
                    }
                    else
                    {
                        string kt = ItemText(pk);
                        int kstray = 0;
                        foreach (string g in s_guid)
                        {
                            kstray += Count(kt, ModSplit.NameOf(g) + "</color>");
                        }
                        check("modlabels C " + label + " control Kingdom Ale has no ZalneNex line",
                              kstray == 0, kstray + " ZalneNex lines");
                    }
                }
                finally
                {
                    // Runs whether the pass finished, continued or threw, so the flag is cleared
                    // and every lifted postfix is put back before the next pass or section.
                    ModSplit.TestOwnLabel = false;
                    if (liftedSetup != null)
                    {
                        Restore(setup, liftedSetup);
                    }
                    if (liftedTooltip != null)
                    {
                        Restore(tooltip, liftedTooltip);
                    }
                }
                if (pass == 1)
                {
                    // After the restore, one ladder tooltip is rendered again. It must show
                    // exactly the expected architecture line count again, which catches a restore
                    // that adds no line or a second one; the check uses the literal display name.
                    GameObject ladder = ZNetScene.instance.GetPrefab("ladder_wood_6m_dh");
                    string lt = ladder != null ? PieceText(ladder.GetComponent<Piece>()) : null;
                    int want = loaded["zalnenex.architecture"] ? 1 : 0;
                    int got = Count(lt, "ZalneNex Architecture</color>");
                    check("modlabels C WhichModAddedThis restored, still one line", got == want,
                          "'ZalneNex Architecture' x" + got + " (want " + want + ")");
                }
                // One frame yield per pass.
                yield return null;
            }
            if (wmat)
            {
                log("modlabels | the WhichModAddedThis-absent path was checked by lifting its postfixes;"
                    + " a profile without it runs pass 0 the same way");
            }
            // leave the piece info empty again
            try
            {
                if (Hud.instance != null)
                {
                    // A one-element array passes a null Piece to SetupPieceInfo. Any exception,
                    // including the one from a null s_setup, is swallowed.
                    s_setup.Invoke(Hud.instance, new object[1]);
                }
            }
            catch (Exception)
            {
            }

            // -------- D: the order the postfixes run in --------
            Dictionary<string, List<string[]>> order = new Dictionary<string, List<string[]>>();
            // These keys must match both the cases in Target and the first field of each
            // ModSplit.Pairs entry.
            string[] orders =
            {
                "ZNetScene.Awake", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "Player.OnSpawned",
            };
            foreach (string what in orders)
            {
                // Null means the sorter could not be used, and those targets are skipped. An
                // unpatched target gives an empty list, which is still stored and logged.
                List<string[]> list = Sorted(Target(what));
                if (list == null)
                {
                    skip("modlabels D order " + what, "PatchProcessor.GetSortedPatchMethods not available");
                    continue;
                }
                order[what] = list;
                StringBuilder sb = new StringBuilder();
                foreach (string[] p in list)
                {
                    // The log shows each postfix in run order as "owner:DeclaringType".
                    sb.Append(p[0]).Append(':').Append(p[1]).Append("  ");
                }
                log("modlabels | " + what + " postfixes in run order: " + sb);
            }
            // the shell runs first
            foreach (string[] p in ModSplit.Pairs)
            {
                List<string[]> list;
                if (!order.TryGetValue(p[0], out list))
                {
                    continue;
                }
                int shell = IndexOf(list, p[1]);
                int net = IndexOf(list, p[2]);
                // The family is chosen by a substring of the shell class name: "_Arch" gives
                // architecture, "_Tools" gives tools, and anything else gives drinks.
                string family = p[1].Contains("_Arch") ? "zalnenex.architecture"
                                : p[1].Contains("_Tools") ? "zalnenex.tools" : "zalnenex.drinks";
                // With the family off, its shell class must be missing from the order while the
                // net class is present.
                if (!loaded[family])
                {
                    check("modlabels D " + p[1] + " absent (safety-net mode)", shell < 0 && net >= 0,
                          "shell " + shell + ", net " + net);
                    continue;
                }
                // With the family loaded, the shell class must be found and the net class must
                // sort after it; a missing net class (-1) fails.
                check("modlabels D " + p[0] + " " + p[2] + " (net) after " + p[1] + " (shell)",
                      shell >= 0 && net > shell, "shell #" + shell + ", net #" + net);
            }
            List<string[]> awake;
            // These checks run only when the ZNetScene.Awake order was obtained and the
            // architecture family is loaded.
            if (order.TryGetValue("ZNetScene.Awake", out awake) && loaded["zalnenex.architecture"])
            {
                // When the piece-balance owner has no postfix here, pb is -1, and each class below
                // only has to be present.
                int pb = FirstOwned(awake, "zalnenex.piecebalance");
                foreach (string cls in new[]
                {
                    "ZNetScene_Awake_ArchOctagon", "ZNetScene_Awake_ArchLonghouse", "ZNetScene_Awake_ArchArch",
                    "ZNetScene_Awake_ArchLadder", "ZNetScene_Awake_ArchGate", "ZNetScene_Awake_ArchFence",
                    "ZNetScene_Awake_ArchGrand", "ZNetScene_Awake_ArchBeam67",
                })
                {
                    int net = IndexOf(awake, cls);
                    check("modlabels D " + cls + " before Piece Balance",
                          net >= 0 && (pb < 0 || net < pb), "#" + net + ", Piece Balance #" + pb);
                }
                // each fix runs after the last ZNetScene.Awake postfix of the mod it depends on
                string[][] fix =
                {
                    new[] { "ZNetScene_Awake_ArchLadder", "balrond.astafaraios.BalrondFurnitureReborn" },
                    new[] { "ZNetScene_Awake_ArchGate",   "blacks7ar.FineWoodBuildPieces"     },
                    new[] { "ZNetScene_Awake_ArchGrand",  "blacks7ar.FineWoodBuildPieces"     },
                    new[] { "ZNetScene_Awake_ArchFence",  "balrond.astafaraios.BalrondConstructions" },
                };
                // Each fix class must sort after the last postfix of the owner it depends on; a
                // missing fix class (-1) fails. If that owner has no postfix here, the pair is
                // logged and not checked.
                foreach (string[] fx in fix)
                {
                    int from = IndexOf(awake, fx[0]);
                    int last = LastOwned(awake, fx[1]);
                    if (last < 0)
                    {
                        log("modlabels | " + fx[1] + " has no ZNetScene.Awake postfix here "
                            + "(nothing to order after)");
                    }
                    else
                    {
                        check("modlabels D " + fx[0] + " after " + fx[1],
                              from > last, "#" + from + " vs its last #" + last);
                    }
                }
                // The grand gate class must be present after the gate class; a missing gate (-1)
                // fails even though any grand position would exceed it.
                int gate = IndexOf(awake, "ZNetScene_Awake_ArchGate");
                int grand = IndexOf(awake, "ZNetScene_Awake_ArchGrand");
                check("modlabels D grand gates after the Heavy Wood Gate (they clone it)",
                      gate >= 0 && grand > gate, "#" + gate + " / #" + grand);
            }
            // Final frame yield before the coroutine ends.
            yield return null;
        }
    }
}
