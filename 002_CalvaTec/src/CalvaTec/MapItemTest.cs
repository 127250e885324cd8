/*
 * Runs the map item's self-test inside the game as a coroutine. It first checks the item's
 * registration, its ground model and its recipe. It then drives the minimap, the map key, Explore
 * and two spawned MapTables through four states: switch OFF, switch ON with the Map only carried,
 * equipped, and unequipped. After that it covers two Maps, the belt, keep_on_death and the
 * Settings row against a scratch file, and reports each result through the caller's check
 * callback. Harmony probes on Explore, AddSharedMapData and GetSharedMapData feed static counters,
 * and each phase brackets its asserts with ProbesOn and ProbesOff. The player's own Maps are taken
 * out first and put back at the end, the equipped one re-equipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

// The map item's own automatic checks, run in the game's process with the real
// minimap. They cover:
//   - registration, the ground model (the base item's meshes) and the recipe
//   - with the switch OFF: the minimap, the big map, Explore and MapTable
//     read/write behave as vanilla, and the recipe is hidden
//   - with the switch ON and the Map in the bag: the maps, the map key,
//     Explore, the tables and the pins are refused
//   - with the switch ON and the Map equipped by right-click: the big map
//     opens on the map key, the tables work, Explore runs with MapReveal's
//     radius
//   - after unequipping: everything is refused again
//   - two Maps, the Map next to Megingjord, keep_on_death
//   - the Settings row: OFF by default, Back stores nothing, OK writes the
//     file, reopening shows the stored choice
// and ends with the inventory, the equipped item, the map mode, the switch and
// the probe tables restored.

namespace CalvaTec
{
    /// <summary>
    /// Static state is shared between the Harmony probes and the helpers. It only means something
    /// between a ProbesOn and the matching ProbesOff, and while one Run is stepping.
    /// </summary>
    internal static class MapItemTest
    {
        /// <summary>
        /// Test pins are recognised only by this exact name, so RemoveTestPins deletes them and
        /// leaves every other pin on the map alone.
        /// </summary>
        private const string PinName = "ZalneNex mapitem test";

        /// <summary>
        /// Resolved once when the type loads and null if the method is not found. ProbesOn then
        /// skips the write probe, and Run stops at its reflection check.
        /// </summary>
        private static readonly MethodInfo m_getShared =
            AccessTools.Method(typeof(Minimap), "GetSharedMapData");
        /// <summary>
        /// The vanilla utility slot, read by reflection. Utility returns null when the field is not
        /// found.
        /// </summary>
        private static readonly FieldInfo f_utility = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
        /// <summary>
        /// The minimap's pin list, read by reflection. PinCount and RemoveTestPins both treat a
        /// missing field as no list.
        /// </summary>
        private static readonly FieldInfo f_pins = AccessTools.Field(typeof(Minimap), "m_pins");

        /// <summary>
        /// Reset by FireExplore, raised by ExploreProbe.
        /// </summary>
        private static int s_explores;
        /// <summary>
        /// Reset by Read, raised by ReadProbe.
        /// </summary>
        private static int s_reads;
        /// <summary>
        /// Reset by Write, raised by WriteProbe.
        /// </summary>
        private static int s_writes;
        /// <summary>
        /// The radius of the last probed Explore call. FireExplore sets it to -1 first, so -1
        /// afterwards means Explore was never reached.
        /// </summary>
        private static float s_radius;

        // Probes: Explore and AddSharedMapData are counted and skipped (a read
        // reports a merge); GetSharedMapData is counted after it ran.
        private static bool ExploreProbe(float radius) { s_explores++; s_radius = radius; return false; }
        /// <summary>
        /// Forces the result to true and returns false, so the real AddSharedMapData never runs and
        /// the table keeps no merged data. The caller still sees a successful merge, and each call
        /// counts once.
        /// </summary>
        private static bool ReadProbe(ref bool __result) { s_reads++; __result = true; return false; }
        /// <summary>
        /// A postfix, so it counts only after GetSharedMapData ran for real. The table therefore
        /// receives real data that Write can then find in the ZDO.
        /// </summary>
        private static void WriteProbe() { s_writes++; }

        /// <summary>
        /// Patches the three counting probes under the test's own Harmony id. Each phase calls this
        /// at its start and ProbesOff in its finally, so the frames between phases run without
        /// probes.
        /// </summary>
        private static void ProbesOn(Harmony h, MethodInfo explore, MethodInfo addShared)
        {
            // Priority.First orders the Explore and AddSharedMapData probes ahead of prefixes at
            // default priority on the same methods.
            h.Patch(explore, prefix: new HarmonyMethod(typeof(MapItemTest).GetMethod("ExploreProbe",
                BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.First });
            h.Patch(addShared, prefix: new HarmonyMethod(typeof(MapItemTest).GetMethod("ReadProbe",
                BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.First });
            // Without GetSharedMapData the write probe is skipped, and Write can never report
            // true. Run checks for this and stops before any phase starts.
            if (m_getShared != null)
            {
                h.Patch(m_getShared, postfix: new HarmonyMethod(typeof(MapItemTest).GetMethod("WriteProbe",
                    BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }

        /// <summary>
        /// Called in every phase's finally and once more in the restore block. That second call
        /// means no probe outlives the test, even after a thrown phase.
        /// </summary>
        private static void ProbesOff(Harmony h)
        {
            // UnpatchAll with this id removes only the patches made under it. A failure is logged
            // once and swallowed, so the restore steps still run.
            try { h.UnpatchAll(h.Id); }
            catch (Exception e) { PrireTo.Quiet.Once("MapItemTest: unpatch", e); }
        }

        /// <summary>
        /// Used only to tell the vanilla utility slot apart from another utility slot in the
        /// equipped phase's note.
        /// </summary>
        private static ItemDrop.ItemData Utility(Player p)
        {
            return f_utility != null ? f_utility.GetValue(p) as ItemDrop.ItemData : null;
        }

        /// <summary>
        /// Returns -1 when the list cannot be read. Discover then compares -1 with -1 + 1 and
        /// reports false, so a missing list never passes as a pin added.
        /// </summary>
        private static int PinCount(Minimap mm)
        {
            var list = f_pins != null ? f_pins.GetValue(mm) as IList : null;
            return list == null ? -1 : list.Count;
        }

        /// <summary>
        /// Collects the matching pins first and removes them afterwards, so the pin list is not
        /// changed while it is being enumerated. The count returned lets the equipped phase assert
        /// that exactly one test pin existed.
        /// </summary>
        private static int RemoveTestPins(Minimap mm)
        {
            var list = f_pins != null ? f_pins.GetValue(mm) as IList : null;
            if (list == null) return 0;
            var mine = new List<Minimap.PinData>();
            foreach (var o in list)
            {
                var pin = o as Minimap.PinData;
                if (pin != null && pin.m_name == PinName) mine.Add(pin);
            }
            foreach (var pin in mine) mm.RemovePin(pin);
            return mine.Count;
        }

        // One test pin through DiscoverLocation, 900 m ahead of the player;
        // true when it was added to the pin list.
        private static bool Discover(Minimap mm, Player p, float dx)
        {
            // Taken before the call, so the result counts only pins this one DiscoverLocation
            // added.
            int before = PinCount(mm);
            // The x offset differs per phase (0, 40, 80, 120), so test pins never sit on the same
            // spot. In the second phase, for example, the pin goes 40 m along x and 900 m along z
            // from the player.
            bool ok = mm.DiscoverLocation(p.transform.position + new Vector3(dx, 0f, 900f),
                Minimap.PinType.Icon3, PinName, false);
            // Both must hold: the call reports success and the list grew by exactly one. A refused
            // call that still returned true fails here.
            return ok && PinCount(mm) == before + 1;
        }

        /// <summary>
        /// log takes free text, check takes a name, a pass flag and a detail, and skip takes a name
        /// and a reason. The caller must step this enumerator once per frame, because each yield
        /// return null waits for one frame of the game's own updates.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            var p = Player.m_localPlayer;
            var mm = Minimap.instance;
            var db = ObjectDB.instance;
            // Skips before anything is touched when no world, player, minimap, ObjectDB, ZNetScene
            // or graphics are present. No restore is needed on this path.
            if (p == null || mm == null || db == null || ZNetScene.instance == null || !MapItem.HasGraphics)
            {
                skip("mapitem", "needs a loaded world, a local player, the minimap and graphics");
                yield break;
            }
            // With the feature off in the balance file nothing is registered, so there is nothing
            // to test.
            if (!MapItem.Enabled)
            {
                skip("mapitem", "[map_item] enabled = false in this balance file - the feature is off for everyone");
                yield break;
            }

            // The item must be one and the same GameObject in ObjectDB and in ZNetScene.
            var item = db.GetItemPrefab("ZalneNexMap");
            var zprefab = ZNetScene.instance.GetPrefab("ZalneNexMap");
            var itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
            var basePrefab = db.GetItemPrefab(MapItem.BaseUsed);
            var baseDrop = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
            // If the Map shared its m_shared object with the base item, the Map's name and type
            // would also be the base item's. With no base prefab found, the data counts as its
            // own.
            bool ownShared = itemDrop != null && (baseDrop == null
                             || !ReferenceEquals(itemDrop.m_itemData.m_shared, baseDrop.m_itemData.m_shared));
            // The item must be a Utility-type item and equipable, so it can go into the utility
            // slot.
            bool shaped = itemDrop != null && itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                          && itemDrop.m_itemData.IsEquipable();
            // Passes only when every registration fact holds and the shared name is exactly "Map".
            // The detail lists each fact separately so a failure shows which one broke.
            check("mapitem.registered", item != null && item == zprefab && itemDrop != null && ownShared && shaped
                  && itemDrop.m_itemData.m_shared.m_name == "Map",
                "ObjectDB " + (item != null) + ", ZNetScene " + (zprefab != null) + ", same object "
                + (item != null && item == zprefab) + ", own shared data " + ownShared + ", UTILITY + equipable "
                + shaped + ", name '" + (itemDrop != null ? itemDrop.m_itemData.m_shared.m_name : "?")
                + "', base " + MapItem.BaseUsed);

            // The dropped item's look: the generated model uses the base item's
            // own Mesh objects.
            var groundMeshes = MapItem.GroundMeshes(item);
            // The same mesh collector runs on the base prefab, so both lists are built the same
            // way.
            var baseMeshes = MapItem.GroundMeshes(basePrefab);
            // Equal only when both lists have the same positive count and every ground mesh
            // appears in the base list. With 2 and 2 meshes where one differs, the loop sets same
            // to false. Two empty lists also give false.
            var same = groundMeshes.Count > 0 && groundMeshes.Count == baseMeshes.Count;
            if (same) { foreach (var m in groundMeshes) if (!baseMeshes.Contains(m)) { same = false; break; } }
            var names = new List<string>();
            foreach (var m in groundMeshes) names.Add(m.name);
            // Also requires that the configured base item was the one actually used, and that the
            // look note begins with "linen".
            check("mapitem.ground_model", MapItem.BaseUsed == MapItem.BaseItem && same
                  && MapItem.LookNote.StartsWith("linen", StringComparison.Ordinal),
                "base_item '" + MapItem.BaseItem + "' (code default JuteRed), made from " + MapItem.BaseUsed
                + "; ground meshes [" + string.Join(", ", names.ToArray()) + "] are "
                + (same ? "THE SAME objects as " : "NOT the same as ") + MapItem.BaseUsed + "'s ("
                + baseMeshes.Count + "); look: " + MapItem.LookNote);

            Recipe recipe = null;
            // The first recipe whose result prefab is named ZalneNexMap is taken.
            foreach (var r in db.m_recipes)
            {
                if (r != null && r.m_item != null && r.m_item.gameObject.name == "ZalneNexMap") { recipe = r; break; }
            }
            // The second output is discarded. Only the built requirement list is compared.
            var wantReqs = MapItem.Requirements(db, MapItem.Cost, out _);
            // Costs are compared as Describe strings of the recipe's resources and the configured
            // cost, not as Requirement objects.
            bool cost = recipe != null && wantReqs != null && recipe.m_resources != null
                        && MapItem.Describe(recipe.m_resources) == MapItem.Describe(wantReqs.ToArray());
            check("mapitem.recipe", recipe != null && recipe.m_craftingStation != null && cost,
                "recipe " + (recipe != null ? MapItem.RecipeNote : "MISSING")
                + "; cost matches [map_item] cost '" + MapItem.Cost + "': " + cost);
            // Every later phase needs the item and its recipe, so a failure here ends the run
            // before the inventory is changed.
            if (item == null || recipe == null) yield break;

            // The two-argument overload is named explicitly because the probe's parameter list
            // matches Explore(Vector3, float).
            var explore = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
            var updateExplore = AccessTools.Method(typeof(Minimap), "UpdateExplore");
            var addShared = AccessTools.Method(typeof(Minimap), "AddSharedMapData");
            var onRead = AccessTools.Method(typeof(MapTable), "OnRead", new Type[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) });
            var onWrite = AccessTools.Method(typeof(MapTable), "OnWrite");
            // Any missing member fails a single check and ends the run. The inventory is still
            // untouched at this point, so nothing needs restoring.
            if (explore == null || updateExplore == null || addShared == null || MapItem.s_exploreTimer == null
                || f_pins == null || m_getShared == null || onRead == null || onWrite == null)
            {
                check("mapitem.reflection", false, "Minimap.Explore / UpdateExplore / AddSharedMapData / m_exploreTimer / m_pins or MapTable.OnRead / OnWrite not found");
                yield break;
            }
            // A real table prefab (vanilla recipe) for the write/read asserts.
            GameObject tablePrefab = null;
            // The first prefab carrying a MapTable is used, so the asserts run against a real
            // vanilla table.
            foreach (var pref in ZNetScene.instance.m_prefabs)
            {
                if (pref != null && pref.GetComponent<MapTable>() != null) { tablePrefab = pref; break; }
            }
            if (tablePrefab == null)
            {
                check("mapitem.table_prefab", false, "no prefab with a MapTable found");
                yield break;
            }

            // The switch and keep overrides are captured here and written back in the restore
            // block.
            int startOptIn = MapItem.TestOptIn, startKeep = MapItem.TestKeep;
            // The map mode is captured here so the restore block can put it back.
            var startMode = mm.m_mode;
            var inv = ((Humanoid)p).GetInventory();
            var ownMaps = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData wasUtility = null;
            // The Maps are collected first and removed in a second loop, so the inventory is not
            // changed while it is being enumerated.
            foreach (var it in inv.GetAllItems())
            {
                if (!MapItem.IsMap(it)) continue;
                ownMaps.Add(it);
            }
            foreach (var it in ownMaps)
            {
                // Each Map is unequipped before it is removed. wasUtility remembers an equipped
                // one so the restore can equip it again.
                if (((Humanoid)p).IsItemEquiped(it)) { wasUtility = it; ((Humanoid)p).UnequipItem(it, false); }
                inv.RemoveItem(it);
            }
            ItemDrop.ItemData map = null, mapTwo = null, mapWithBelt = null;
            GameObject tableA = null, tableB = null;
            // The id is unique to this test, so ProbesOff's UnpatchAll(h.Id) removes only these
            // probes.
            var harmony = new Harmony("zalnenex.mapitem338.test");
            try
            {
                // Two own test tables, four metres ahead of the player and
                // four metres apart.
                Vector3 fwd = p.transform.forward; fwd.y = 0f;
                // Looking straight up or down leaves almost no horizontal forward, so world
                // forward is used instead.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                fwd.Normalize();
                // right is up × fwd. The tables go 4 m ahead, at −2 m and +2 m sideways (4 m
                // apart), each turned by LookRotation(-fwd) to face back towards the player.
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                tableA = UnityEngine.Object.Instantiate(tablePrefab,
                    p.transform.position + fwd * 4f - right * 2f, Quaternion.LookRotation(-fwd));
                tableB = UnityEngine.Object.Instantiate(tablePrefab,
                    p.transform.position + fwd * 4f + right * 2f, Quaternion.LookRotation(-fwd));
            }
            catch (Exception e) { check("mapitem.setup", false, "setup failed: " + e.Message); }
            // Two frames pass so the spawned tables can set up before their components are read.
            yield return null;
            yield return null;
            // These stay null if spawning failed. Every later table assert then yields false or -1
            // and fails instead of throwing.
            var tableComp = tableA != null ? tableA.GetComponent<MapTable>() : null;
            var tableComp2 = tableB != null ? tableB.GetComponent<MapTable>() : null;

            try
            {
                ProbesOn(harmony, explore, addShared);
                // TestOptIn 0 forces the switch OFF. The cache is dropped and the recipe
                // refreshed, so MapItem's answers and the recipe's visibility follow at once.
                MapItem.TestOptIn = 0; MapItem.InvalidateCache(); MapItem.RefreshRecipe();
                if (tableComp == null || tableComp2 == null)
                    check("mapitem.tables", false, "the two test tables did not spawn");

                // Switch OFF, nothing equipped: both maps and the tables stay
                // vanilla, and the recipe is hidden.
                mm.SetMapMode(Minimap.MapMode.Small);
                // With the switch OFF both modes must be reachable, and the minimap is left as the
                // current mode.
                bool offSmall = mm.m_mode == Minimap.MapMode.Small;
                mm.SetMapMode(Minimap.MapMode.Large);
                bool offLarge = mm.m_mode == Minimap.MapMode.Large;
                mm.SetMapMode(Minimap.MapMode.Small);
                // One forced UpdateExplore must produce exactly one Explore call when nothing
                // blocks it.
                int offExplores = MapItemTest.FireExplore(mm, p, updateExplore);
                bool offWrite = tableComp != null && MapItemTest.Write(onWrite, tableComp, p);
                // -1 marks a missing table and fails the want-1 test.
                int offReads = tableComp != null ? MapItemTest.Read(onRead, tableComp, p) : -1;
                bool offPin = MapItemTest.Discover(mm, p, 0f);
                MapItemTest.RemoveTestPins(mm);
                check("mapitem.off_vanilla", offSmall && offLarge && offExplores == 1 && offWrite && offReads == 1 && offPin,
                    "switch OFF: minimap " + offSmall + ", big map " + offLarge + ", explore calls " + offExplores
                    + " (want 1), table write stored " + offWrite + ", table read merged " + offReads + " (want 1), boss-stone pin added " + offPin);
                // Switch OFF must hide the recipe on this PC.
                check("mapitem.off_recipe_hidden", !recipe.m_enabled,
                    "switch OFF: the Map recipe is " + (recipe.m_enabled ? "ENABLED (want hidden)" : "disabled for this PC (hidden)") + " - " + MapItem.RecipeNote);
            }
            catch (Exception e)
            {
                // When the exception comes from a reflected Invoke, its message is the wrapper's.
                // The inner cause is not shown.
                check("mapitem.off_vanilla", false, "threw: " + e.Message);
            }
            finally { ProbesOff(harmony); }
            // One frame passes between phases.
            yield return null;

            // Switch ON, a Map in the bag but not equipped: everything refuses.
            try
            {
                ProbesOn(harmony, explore, addShared);
                // TestOptIn 1 forces the switch ON, and the recipe must become visible right away.
                MapItem.TestOptIn = 1; MapItem.InvalidateCache(); MapItem.RefreshRecipe();
                check("mapitem.on_recipe_shown", recipe.m_enabled,
                    "switch ON: the Map recipe is " + (recipe.m_enabled ? "enabled (shown)" : "STILL HIDDEN") + " - " + MapItem.RecipeNote);
                // AddItem returns null when the Map could not be added. The equipped phase reports
                // that as a failure.
                map = inv.AddItem("ZalneNexMap", 1, 1, 0, 0L, "", false, false);
                MapItem.InvalidateCache();
                // The cache is dropped first so MapItem.Equipped answers for the current
                // inventory, not a stale one.
                bool inBag = map != null && !((Humanoid)p).IsItemEquiped(map) && !MapItem.Equipped(p);

                mm.SetMapMode(Minimap.MapMode.Small);
                // Refused means the mode reads None right after the request.
                bool offSmall = mm.m_mode != Minimap.MapMode.None;
                mm.SetMapMode(Minimap.MapMode.Large);
                bool offLarge = mm.m_mode != Minimap.MapMode.None;
                // ShowPointOnMap is another way to open the map, so it must be refused as well.
                mm.ShowPointOnMap(p.transform.position + Vector3.forward * 100f);
                bool offPoint = mm.m_mode != Minimap.MapMode.None;
                // Counts as opened if OpenOnKey reports success or leaves any map mode active.
                bool offKey = MapItem.OpenOnKey(mm) || mm.m_mode != Minimap.MapMode.None;
                int offE = MapItemTest.FireExplore(mm, p, updateExplore);
                // Writes go to the second table and reads come from the first, the same split the
                // equipped and unequipped phases use.
                bool offW = tableComp2 != null && MapItemTest.Write(onWrite, tableComp2, p);
                int offR = tableComp != null ? MapItemTest.Read(onRead, tableComp, p) : -1;
                bool offPin = MapItemTest.Discover(mm, p, 40f);
                MapItemTest.RemoveTestPins(mm);
                // All nine facts must hold together: the Map is only in the bag, every map entry
                // point is refused, no Explore ran, nothing was written or merged, and no pin was
                // added.
                check("mapitem.on_not_equipped", inBag && !offSmall && !offLarge && !offPoint && !offKey
                      && offE == 0 && !offW && offR == 0 && !offPin,
                    "switch ON, Map in the bag, not equipped " + inBag + ": minimap refused " + !offSmall
                    + ", big map refused " + !offLarge + ", ShowPointOnMap refused " + !offPoint + ", map key refused " + !offKey
                    + ", explore calls " + offE + " (want 0), table write stored " + offW + " (want false), table read merged " + offR
                    + " (want 0), boss-stone pin added " + offPin + " (want false)");
            }
            catch (Exception e)
            {
                check("mapitem.on_not_equipped", false, "threw: " + e.Message);
            }
            finally { ProbesOff(harmony); }
            yield return null;

            // A frame later both map roots must also be inactive, not just the mode set to None.
            check("mapitem.on_not_equipped_frame",
                mm.m_mode == Minimap.MapMode.None && !mm.m_smallRoot.activeSelf && !mm.m_largeRoot.activeSelf,
                "a frame later: mode " + mm.m_mode + ", minimap shown " + mm.m_smallRoot.activeSelf
                + ", big map shown " + mm.m_largeRoot.activeSelf + " (want None / false / false)");

            // Switch ON, Map EQUIPPED through the game's own right-click path:
            // the minimap stays refused, the map key opens the big map, the
            // tables write and read, a pin can be added, and Explore runs with
            // MapReveal's radius.
            try
            {
                ProbesOn(harmony, explore, addShared);
                if (map == null)
                {
                    check("mapitem.on_equipped", false, "no test Map (inventory full?)");
                }
                else
                {
                    ((Humanoid)p).UseItem(null, map, true);
                    MapItem.InvalidateCache();
                    bool equip = ((Humanoid)p).IsItemEquiped(map) && MapItem.Equipped(p);
                    // Reports where the Map ended up: the vanilla slot, another utility slot, or
                    // nowhere.
                    string where = Utility(p) == map ? "the vanilla utility slot"
                                   : equip ? "an extra utility slot (ExtraSlots)" : "nowhere";

                    // Even with the Map equipped, the minimap must stay refused.
                    mm.SetMapMode(Minimap.MapMode.Small);
                    bool miniOpen = mm.m_mode != Minimap.MapMode.None;
                    // The map key must open the big map, and openLarge confirms the resulting
                    // mode.
                    bool keyOpen = MapItem.OpenOnKey(mm);
                    bool openLarge = mm.m_mode == Minimap.MapMode.Large;
                    bool tableWrote = tableComp2 != null && MapItemTest.Write(onWrite, tableComp2, p);
                    int tableMerged = tableComp != null ? MapItemTest.Read(onRead, tableComp, p) : -1;
                    bool pin = MapItemTest.Discover(mm, p, 80f);
                    int removedPins = MapItemTest.RemoveTestPins(mm);
                    // The range: one Explore run, checked against MapReveal's
                    // own formula at the top of the world.
                    var cfg = new MapRevealCfg();
                    // Applied is sampled first, so the check can require that MapReveal ran during
                    // this one Explore.
                    int explores = 0, appliedBefore = MapReveal.Applied;
                    float radiusSeen = -1f;
                    try
                    {
                        // The overrides pin every input: the top of the world, no ship, day,
                        // outdoors and weather 0. The expected radius then depends only on the
                        // height.
                        MapReveal.TestOn = true;
                        MapReveal.TestCfg = cfg; MapReveal.TestListed = null;
                        MapReveal.TestY = cfg.TopY; MapReveal.TestShip = false;
                        MapReveal.TestNight = false; MapReveal.TestInterior = false; MapReveal.TestWeather = 0;
                        explores = MapItemTest.FireExplore(mm, p, updateExplore);
                        radiusSeen = MapItemTest.s_radius;
                    }
                    finally { MapReveal.TestOn = false; MapReveal.TestCfg = null; MapReveal.TestListed = null; }
                    // Falls back to 50 m when MapReveal has not recorded a vanilla radius.
                    float vanilla = MapReveal.VanillaRadius > 0f ? MapReveal.VanillaRadius : 50f;
                    bool exempt = MapReveal.IsExempt(p.GetPlayerID(), cfg);
                    // The expected value comes from MapReveal's own formula with the same inputs
                    // the overrides set.
                    float wantRadius = MapReveal.Radius(cfg, vanilla, cfg.TopY, false, false, 0, exempt);
                    check("mapitem.on_equipped",
                        equip && !miniOpen && keyOpen && openLarge
                        && tableWrote && tableMerged == 1 && pin && removedPins == 1,
                        "switch ON, Map equipped by right-click " + equip + " (in " + where + "): minimap still refused "
                        + !miniOpen + ", map key opens the big map " + (keyOpen && openLarge) + ", table write stored " + tableWrote
                        + ", table read merged " + tableMerged + " (want 1), boss-stone pin added " + pin + " (test pin removed " + removedPins + ")");
                    // The seen radius must match within 0.05 m. Unless the player is exempt, it
                    // must also differ from vanilla by more than 1 m, so a run left at vanilla
                    // fails. With vanilla 50 and an expected 50.5, for example, the check fails.
                    check("mapitem.mapreveal_equipped", explores == 1 && MapReveal.Applied > appliedBefore
                          && Mathf.Abs(radiusSeen - wantRadius) < 0.05f && (exempt || Mathf.Abs(wantRadius - vanilla) > 1f),
                        "Map equipped: explore calls " + explores + " (want 1), MapReveal ran "
                        + (MapReveal.Applied - appliedBefore) + "x, radius at the top of the world " + radiusSeen
                        + " m (MapReveal's own answer " + wantRadius + " m, vanilla " + vanilla + " m"
                        + (exempt ? ", this player is EXEMPT -> vanilla" : "") + ")");
                }
            }
            catch (Exception e)
            {
                // One catch covers the equip, the map key, the tables, the pin and the radius
                // asserts.
                check("mapitem.on_equipped", false, "threw: " + e.Message);
            }
            finally { ProbesOff(harmony); }

            // The map key through the game's own Minimap.Update: the big map
            // must open and still be open two frames later. A close from
            // OUTSIDE (e.g. the AutoTest watchdog) gets one more try.
            bool openedByKey = false, bigOpened = false, smallOpened = true;
            // settle counts attempts and allows at most two.
            int settle = 0, selfClosedCount = 0;
            var mapModeOpened = Minimap.MapMode.None;
            while (settle < 2)
            {
                settle++;
                try
                {
                    // The map is closed first so that an opening by the key can be observed.
                    mm.SetMapMode(Minimap.MapMode.None);
                    MapItem.InvalidateCache();
                    MapItem.TestKey = true; // exactly one key step, the game's own KeyDown
                }
                catch (Exception e)
                {
                    check("mapitem.on_equipped_frame", false, "threw: " + e.Message);
                }
                // Close requests are counted from here, so only requests made during this
                // attempt's frames are seen.
                int before = MapItem.TestCloseRequests;
                yield return null; // Minimap.Update -> opens
                openedByKey = mm.m_mode == Minimap.MapMode.Large;
                yield return null;
                yield return null; // two frames after, is it still open?
                mapModeOpened = mm.m_mode;
                bigOpened = mapModeOpened == Minimap.MapMode.Large;
                smallOpened = mm.m_smallRoot.activeSelf;
                selfClosedCount = MapItem.TestCloseRequests - before;
                MapItem.TestKey = false;
                // A retry happens only when the key did open the big map, it was closed two frames
                // later, and a close request was counted. Every other result ends the loop.
                if (bigOpened || !openedByKey || selfClosedCount == 0) break;
                log("mapitem: the big map was closed from OUTSIDE (" + selfClosedCount + " close request(s), "
                    + "e.g. the AutoTest watchdog) - retrying once");
            }
            // Passes only when the key opened the big map, it is still Large two frames later, and
            // the minimap root is hidden.
            check("mapitem.on_equipped_frame",
                openedByKey && bigOpened && !smallOpened,
                "the map key (through Minimap.Update, attempt " + settle + ") opened the big map " + openedByKey
                + "; two frames later mode " + mapModeOpened + " (want Large), minimap shown "
                + smallOpened + " (want false)"
                + (selfClosedCount > 0 ? "; closed from outside " + selfClosedCount + "x" : ""));
            try
            {
                // The second right-click toggles the Map back off.
                if (map != null) ((Humanoid)p).UseItem(null, map, true);
                MapItem.InvalidateCache();
            }
            catch (Exception e) { check("mapitem.unequipped", false, "threw: " + e.Message); }
            // Two frames pass so the unequip can close the big map left open by the key test.
            yield return null;
            yield return null;

            // Switch ON, Map UNEQUIPPED by right-click: the open big map is
            // closed, the map key refuses, Explore is not called, the tables
            // write and read nothing and no pin is added.
            try
            {
                ProbesOn(harmony, explore, addShared);
                bool unequipped = map != null && !((Humanoid)p).IsItemEquiped(map) && !MapItem.Equipped(p);
                // The big map opened by the key must already be closed by the unequip alone.
                bool closedAlready = mm.m_mode == Minimap.MapMode.None;
                // Counts as reopened if OpenOnKey succeeds or any map mode is active afterwards.
                bool keyOpened = MapItem.OpenOnKey(mm) || mm.m_mode != Minimap.MapMode.None;
                int seenAgain = MapItemTest.FireExplore(mm, p, updateExplore);
                bool wrote = tableComp2 != null && MapItemTest.Write(onWrite, tableComp2, p);
                int read = tableComp != null ? MapItemTest.Read(onRead, tableComp, p) : -1;
                bool pinAdded = MapItemTest.Discover(mm, p, 120f);
                MapItemTest.RemoveTestPins(mm);
                check("mapitem.unequipped", unequipped && closedAlready && !keyOpened && seenAgain == 0 && !wrote && read == 0 && !pinAdded,
                    "Map unequipped by right-click " + unequipped + ": the open big map closed " + closedAlready
                    + ", map key refused " + !keyOpened + ", explore calls " + seenAgain + " (want 0), table write "
                    + wrote + " / read " + read + " (want false / 0), pin added " + pinAdded + " (want false)");
            }
            catch (Exception e) { check("mapitem.unequipped", false, "threw: " + e.Message); }
            finally { ProbesOff(harmony); }

            // Two Maps equipped one after the other: only one counts (the
            // second); then Megingjord first and the Map after it.
            try
            {
                // The second Map is kept in mapTwo so the keep_on_death count and the restore can
                // include it.
                mapTwo = inv.AddItem("ZalneNexMap", 1, 1, 0, 0L, "", false, false);
                if (map != null && mapTwo != null)
                {
                    ((Humanoid)p).EquipItem(map, false);
                    ((Humanoid)p).EquipItem(mapTwo, false);
                    MapItem.InvalidateCache();
                    var equippedMaps = MapItem.EquippedMaps(p);
                    check("mapitem.one_map", equippedMaps.Count == 1 && equippedMaps[0] == mapTwo,
                        "two Maps equipped one after the other: " + equippedMaps.Count + " equipped (want 1, the second)");
                    ((Humanoid)p).UnequipItem(mapTwo, false);
                }
                // BeltStrength is Megingjord, another utility item, used here to share the slot
                // with the Map.
                mapWithBelt = inv.AddItem("BeltStrength", 1, 1, 0, 0L, "", false, false);
                if (mapWithBelt != null && map != null)
                {
                    ((Humanoid)p).EquipItem(mapWithBelt, false);
                    ((Humanoid)p).EquipItem(map, false);
                    MapItem.InvalidateCache();
                    bool beltEq = ((Humanoid)p).IsItemEquiped(mapWithBelt);
                    bool mapEq = ((Humanoid)p).IsItemEquiped(map);
                    // Whether the extra-slot plugin is loaded decides whether the belt may stay
                    // equipped.
                    bool extra = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("shudnal.ExtraSlots");
                    check("mapitem.with_megingjord",
                        mapEq && (!beltEq || extra),
                        "Megingjord equipped, then the Map: Map equipped " + mapEq + ", Megingjord still equipped "
                        + beltEq + " (ExtraSlots " + (extra ? "loaded" : "not loaded") + ": "
                        + (beltEq ? "the Map went into an extra utility slot" : "the Map took the one utility slot, as vanilla") + ")");
                    // Both items are unequipped so the keep_on_death step sees them only in the
                    // inventory.
                    if (((Humanoid)p).IsItemEquiped(map)) ((Humanoid)p).UnequipItem(map, false);
                    if (((Humanoid)p).IsItemEquiped(mapWithBelt)) ((Humanoid)p).UnequipItem(mapWithBelt, false);
                }
            }
            catch (Exception e) { check("mapitem.one_map", false, "threw: " + e.Message); }

            // keep_on_death: false takes nothing; true takes the Maps out
            // before the tombstone and they are put back afterwards.
            try
            {
                // With keep 0 TakeOut must return null. With keep 1 it must return the Maps it
                // removed.
                MapItem.TestKeep = 0;
                var tookOut = MapItem.TakeOut(p);
                MapItem.TestKeep = 1;
                var kept = MapItem.TakeOut(p);
                bool takenOut = map != null && !inv.ContainsItem(map);
                // PutBack must return the taken Maps to the inventory.
                MapItem.PutBack(p, kept);
                bool putBack = map != null && inv.ContainsItem(map);
                // Counts the test Maps that were added. With both added this is 2, and TakeOut
                // must return that many.
                int wantKept = (map != null ? 1 : 0) + (mapTwo != null ? 1 : 0);
                check("mapitem.keep_on_death", tookOut == null && kept != null && kept.Count == wantKept && takenOut && putBack,
                    "keep_on_death false: nothing taken " + (tookOut == null) + "; true: "
                    + (kept != null ? kept.Count : 0) + " Map(s) taken out before the tombstone (want "
                    + wantKept + "), out of the inventory " + takenOut
                    + ", back after " + putBack + " (balance value now: "
                    + PrireTo.BalanceExtra.Flag("map_item", "keep_on_death", false) + ")");
            }
            catch (Exception e) { check("mapitem.keep_on_death", false, "threw: " + e.Message); }
            // The keep override is restored right after its own test, whether it passed or threw.
            MapItem.TestKeep = startKeep;

            // The Settings row, through the game's own screen, against a
            // scratch file.
            string scratch = null;
            Component gameplay = null;
            try
            {
                // TestOptIn -1 lets the saved choice show, and lets OK write it.
                MapItem.TestOptIn = -1;                         // show the PC's saved choice - and write it, if OK is used
                // A scratch file in the config folder is deleted first, so Load sees no file and
                // falls back to OFF.
                scratch = Path.Combine(BepInEx.Paths.ConfigPath, "ZalneNex.mapitem.autotest.txt");
                if (File.Exists(scratch)) File.Delete(scratch);
                // The file path is redirected so OK writes only to the scratch file.
                MapItem.TestFilePath = scratch;
                MapItem.Load();                                 // no file -> the default: OFF
                // OpenGameplay closes any open Settings screen and reopens it, returning the
                // Gameplay page.
                gameplay = OpenGameplay();
            }
            catch (Exception e) { check("mapitem.settings_row", false, "could not open Settings: " + e.Message); }
            // One frame passes so the Settings screen can build its row.
            yield return null;

            try
            {
                if (!MapItemSettingsRow.Available)
                    check("mapitem.settings_row", false, "Valheim.SettingsGui.GameplaySettings / m_showKeyHints not found");
                else if (gameplay == null)
                    check("mapitem.settings_row", false, "Settings opened without a Gameplay tab (Menu.instance " + (Menu.instance != null) + ")");
                else
                {
                    // The label is built from every text under the row, each quoted, and searched
                    // for the expected phrase.
                    var toggle = MapItemSettingsRow.Find(gameplay);
                    string label = "";
                    var lc = MapItemSettingsRow.RowTransform(gameplay);
                    if (lc != null) foreach (var t in MapItemSettingsRow.Texts(lc)) label += "'" + MapItemSettingsRow.TextOf(t) + "' ";
                    // Passes when the toggle exists, the label holds the phrase, and the toggle
                    // shows OFF with no file present.
                    check("mapitem.settings_row", toggle != null
                          && label.IndexOf("Map needs the map item", StringComparison.Ordinal) >= 0 && !toggle.isOn,
                          "Gameplay tab row " + (toggle != null ? "PRESENT" : "MISSING")
                          + ", label " + label + ", shows " + (toggle != null && toggle.isOn ? "ON" : "OFF")
                          + " with no file (want OFF, the default); " + MapItemSettingsRow.LastBuild);
                    // The toggle is flipped ON and then Back is pressed. Neither the switch nor
                    // the file may change.
                    if (toggle != null) toggle.isOn = true;     // Back -> nothing stored
                    Settings.instance.OnBack();
                    check("mapitem.settings_back", !MapItem.OptIn && !File.Exists(scratch),
                          "switched ON then Back: switch " + (MapItem.OptIn ? "ON" : "OFF") + ", file written "
                          + File.Exists(scratch) + " (want OFF / false)");
                    // Settings is reopened for the OK step.
                    gameplay = OpenGameplay();
                }
            }
            catch (Exception e) { check("mapitem.settings_row", false, "threw: " + e.Message); }
            yield return null;

            try
            {
                var toggle2 = gameplay != null ? MapItemSettingsRow.Find(gameplay) : null;
                if (toggle2 != null)
                {
                    toggle2.isOn = true;
                    // OnOkAsync is invoked directly with null for its one parameter, and the file
                    // is read right after the call returns.
                    var onOk = AccessTools.Method(MapItemSettingsRow.GameplayType, "OnOkAsync");
                    onOk.Invoke(gameplay, new object[] { null });
                    string file = File.Exists(scratch) ? File.ReadAllText(scratch) : "";
                    // OK must turn the switch ON, write map_item = true to the scratch file, and
                    // show the recipe at once.
                    check("mapitem.settings_ok", MapItem.OptIn && file.IndexOf("map_item = true", StringComparison.Ordinal) >= 0 && recipe.m_enabled,
                          "switched ON then OK: switch " + (MapItem.OptIn ? "ON" : "OFF") + ", file says map_item = true: "
                          + (file.IndexOf("map_item = true", StringComparison.Ordinal) >= 0) + ", recipe shown at once " + recipe.m_enabled);
                    // The screen is closed and reopened so the next step reads a freshly built
                    // row.
                    if (Settings.instance != null) Settings.instance.OnBack();
                    gameplay = OpenGameplay();
                }
            }
            catch (Exception e) { check("mapitem.settings_ok", false, "threw: " + e.Message); }
            yield return null;

            try
            {
                var toggle3 = gameplay != null ? MapItemSettingsRow.Find(gameplay) : null;
                if (toggle3 != null)
                {
                    // The reopened row must show ON, and loading from the file must also give ON.
                    bool reopened = toggle3.isOn;
                    MapItem.Load();
                    check("mapitem.settings_reopen", reopened && MapItem.OptIn,
                          "Settings reopened: row shows " + (reopened ? "ON" : "OFF") + ", read back from the file "
                          + (MapItem.OptIn ? "ON" : "OFF") + " (want ON / ON)");
                }
                if (Settings.instance != null) Settings.instance.OnBack();
            }
            catch (Exception e) { check("mapitem.settings_reopen", false, "threw: " + e.Message); }

            try
            {
                // Deleting the scratch file may fail. That is logged once and does not stop the
                // restore.
                if (scratch != null && File.Exists(scratch)) File.Delete(scratch);
            }
            catch (Exception e) { PrireTo.Quiet.Once("MapItemTest: delete scratch", e); }
            // Clearing the path makes Load read this PC's real choice again.
            MapItem.TestFilePath = null;
            MapItem.Load();

            // Restore: the switch, the inventory and the equipped item as they
            // were, the probe tables and test pins removed.
            try
            {
                // The switch and keep overrides go back to the values captured before any phase.
                MapItem.TestOptIn = startOptIn;
                MapItem.TestKeep = startKeep;
                // Only the test items still in the inventory are unequipped and removed. Items
                // missing from it are skipped.
                foreach (var it in new[] { map, mapTwo, mapWithBelt })
                {
                    if (it == null || !inv.ContainsItem(it)) continue;
                    if (((Humanoid)p).IsItemEquiped(it)) ((Humanoid)p).UnequipItem(it, false);
                    inv.RemoveItem(it);
                }
                // The player's own Maps go back only if they are not already there.
                foreach (var it in ownMaps) { if (!inv.ContainsItem(it)) inv.AddItem(it); }
                // The Map that was equipped before the test is equipped again.
                if (wasUtility != null && inv.ContainsItem(wasUtility)) ((Humanoid)p).EquipItem(wasUtility, false);
                MapItem.InvalidateCache();
                MapItem.RefreshRecipe();
                // ProbesOff runs once more here, so no probe survives a phase that threw.
                ProbesOff(harmony);
                RemoveTestPins(mm);
                if (tableA != null) ZNetScene.instance.Destroy(tableA);
                if (tableB != null) ZNetScene.instance.Destroy(tableB);
                // A starting mode of Large is restored as Small. Any other starting mode is
                // restored as it was.
                mm.SetMapMode(startMode == Minimap.MapMode.Large ? Minimap.MapMode.Small : startMode);
                log("mapitem: restored - switch " + (MapItem.OptIn ? "ON" : "OFF")
                    + " (this PC's real choice; file not written), "
                    + ownMaps.Count + " own Map(s) put back" + (wasUtility != null ? " (one re-equipped)" : "")
                    + ", tables and test pins removed, map mode " + mm.m_mode);
            }
            catch (Exception e)
            {
                check("mapitem.restore", false, "restore failed: " + e.Message);
            }
        }

        // Closes an open Settings screen, opens it again from the menu and
        // returns its Gameplay page (null when there is none).
        private static Component OpenGameplay()
        {
            // Any open Settings screen is closed first, so OnSettings builds a fresh one.
            if (Settings.instance != null) Settings.instance.OnBack();
            // Returns null when there is no menu or the Gameplay type was not found.
            if (Menu.instance == null || MapItemSettingsRow.GameplayType == null) return null;
            Menu.instance.OnSettings();
            if (Settings.instance == null) return null;
            // includeInactive is true, so the page is found even when its tab is not the one
            // shown.
            return Settings.instance.GetComponentInChildren(MapItemSettingsRow.GameplayType, true);
        }

        // Runs UpdateExplore once with its timer expired; returns the number
        // of Explore calls it made.
        private static int FireExplore(Minimap mm, Player p, MethodInfo update)
        {
            // The counter and the radius marker are reset, so the result covers only this one
            // call.
            s_explores = 0;
            s_radius = -1f;
            // 999 s on the timer makes the next UpdateExplore treat its wait as over, so the call
            // reaches Explore unless something blocks it.
            MapItem.s_exploreTimer.SetValue(mm, 999f);
            // UpdateExplore is called with a 0.02 s step and the local player.
            update.Invoke(mm, new object[] { 0.02f, p });
            return s_explores;
        }

        // True when OnWrite reached GetSharedMapData and the table's ZDO holds
        // data afterwards.
        private static bool Write(MethodInfo onWrite, MapTable t, Player p)
        {
            // Without a valid network view there is no ZDO to inspect, so the write counts as
            // failed.
            var zn = t.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            s_writes = 0;
            // The write switch and the player are passed as the user, with no item.
            onWrite.Invoke(t, new object[] { t.m_writeSwitch, p, null });
            byte[] data = zn.GetZDO().GetByteArray(ZDOVars.s_data, null);
            // Needs both a GetSharedMapData call and a non-empty data array in the table's ZDO.
            return s_writes > 0 && data != null && data.Length > 0;
        }

        /// <summary>
        /// Returns how many AddSharedMapData calls one read made. The probe skips the real merge,
        /// so the player's map is unchanged.
        /// </summary>
        private static int Read(MethodInfo onRead, MapTable t, Player p)
        {
            s_reads = 0;
            // The read switch and the player are passed, with no item and the last flag false.
            onRead.Invoke(t, new object[] { t.m_readSwitch, p, null, false });
            return s_reads;
        }
    }
}
