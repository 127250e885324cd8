using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace CalvaTec
{
    /// <summary>
    /// Keeps the craft-from-chests add-on from counting or pulling items that its own rules say may not
    /// be pulled from a container, when the container's prefab or the current crafting station is listed
    /// in its configuration. Everything on the add-on's side is looked up by reflection; when a piece is
    /// missing the patches are not applied.
    /// </summary>
    internal static class CraftyBoxExclude
    {
        internal static readonly System.Type VanillaType = AccessTools.TypeByName("AzuCraftyBoxes.IContainers.VanillaContainer");
        internal static readonly System.Type BoxesType = AccessTools.TypeByName("AzuCraftyBoxes.Util.Functions.Boxes");
        private static readonly System.Type PluginType = AccessTools.TypeByName("AzuCraftyBoxes.AzuCraftyBoxesPlugin");
        private static readonly System.Type StationType = AccessTools.TypeByName("AzuCraftyBoxes.Patches.CacheCurrentCraftingStationPrefabName");

        internal static FieldInfo s_box;
        internal static FieldInfo s_yaml;
        private static FieldInfo s_station;
        internal static MethodInfo s_canPull;
        private static readonly Dictionary<string, bool> s_cache = new Dictionary<string, bool>();
        static int s_frame = -1;
        private static readonly Dictionary<string, List<string>> s_prefabs = new Dictionary<string, List<string>>();
        static int s_dbCount = -1;

        private static bool s_resolved, s_ok, s_warned;

        // While set, every item is allowed.
        internal static bool Bypass;

        // The item database the prefab lookup was last built from.
        static ObjectDB s_db;

        internal static bool Ready()
        {
            // Resolution happens once. A missing type or member leaves s_ok false for the rest of
            // the session, and Prepare in both patches then skips them.
            if (s_resolved) return s_ok;
            s_resolved = true;
            if (VanillaType == null || BoxesType == null || PluginType == null) return false;

            // Prefer the named backing field; otherwise take the first instance field holding a Container.
            s_box = AccessTools.Field(VanillaType, "<_container>P");
            // The compiler-generated backing field name is tried first. If it is absent or not a
            // Container, the first instance field of type Container is used instead.
            if (s_box == null || s_box.FieldType != typeof(Container))
            {
                s_box = null;
                foreach (var f in AccessTools.GetDeclaredFields(VanillaType))
                    if (!f.IsStatic && f.FieldType == typeof(Container)) { s_box = f; break; }
            }
            s_yaml = AccessTools.Field(PluginType, "yamlData");
            // The station field is optional, so without it only prefab rules apply.
            s_station = StationType != null ? AccessTools.Field(StationType, "CachedStationName") : null;
            s_canPull = AccessTools.Method(BoxesType, "CanItemBePulled", new[] { typeof(string), typeof(string), typeof(string) });

            // All three members, plus a bool return from the pull check, must exist. Allowed reads
            // them without null checks.
            s_ok = s_box != null && s_yaml != null && s_canPull != null && s_canPull.ReturnType == typeof(bool);
            return s_ok;
        }

        /// <summary>Whether <paramref name="itemName"/> may be taken from the given container. Only containers
        /// whose prefab, or whose current crafting station, is listed in the configuration are checked; the
        /// answer is cached per container, station and item for the current frame.</summary>
        internal static bool Allowed(object vanilla, string itemName)
        {
            // Bypass, a null container or an empty item name always allows the item. The same is
            // true of any failure below.
            if (Bypass || vanilla == null || string.IsNullOrEmpty(itemName)) return true;
            try
            {
                var box = s_box.GetValue(vanilla) as Container;
                var yaml = s_yaml.GetValue(null) as System.Collections.IDictionary;
                if (box == null || yaml == null) return true;
                var prefab = Utils.GetPrefabName(box.gameObject);
                var station = s_station != null ? s_station.GetValue(null) as string : null;
                // A whitespace-only station name is treated as no station at all.
                var atStation = !string.IsNullOrEmpty(station) && station.Trim().Length > 0 && yaml.Contains(station);
                if (!yaml.Contains(prefab) && !atStation) return true;     // the rule is not about this chest

                var f = UnityEngine.Time.frameCount;
                // The cache lives for a single frame. Configuration or inventory changes are
                // therefore seen on the next frame.
                if (f != s_frame) { s_frame = f; s_cache.Clear(); }
                // Example key: "12345|piece_workbench|$item_wood". The station is part of the key
                // because the same chest can give different answers at different stations.
                var key = box.GetInstanceID() + "|" + (station ?? "") + "|" + itemName;
                if (s_cache.TryGetValue(key, out var hit)) return hit;

                // A chest holding no stack of the item allows it.
                var ok = true;
                var items = box.GetInventory();
                if (items != null)
                {
                    // Collect the prefab names of every stack of this item first.
                    var asPulled = new List<string>();
                    foreach (var it in items.GetAllItems())
                    {
                        if (it == null || it.m_shared == null || it.m_shared.m_name != itemName) continue;
                        if (it.m_dropPrefab != null)
                        {
                            var p = Utils.GetPrefabName(it.m_dropPrefab);
                            if (!asPulled.Contains(p)) asPulled.Add(p);
                            continue;
                        }
                        // A stack without a drop prefab stands for every prefab carrying its name.
                        foreach (var p in PrefabsFor(itemName))
                            if (!asPulled.Contains(p)) asPulled.Add(p);
                    }
                    // One forbidden prefab is enough to deny the whole item for this chest.
                    foreach (var p in asPulled)
                        if (!(bool)s_canPull.Invoke(null, new object[] { prefab, p, "" })) { ok = false; break; }
                }

                s_cache[key] = ok;
                return ok;
            }
            catch (System.Exception e)
            {
                if (!s_warned)
                {
                    s_warned = true;
                    UnityEngine.Debug.LogWarning("[ZalneNex] craft-from-chests rule check failed - counting the chest as before: " + e.Message);
                }
                // When the check throws, the chest is counted and used just as it would be without
                // this patch. Only the first failure is logged.
                return true;
            }
        }

        /// <summary>Every item prefab in the item database whose shared name is <paramref name="itemName"/>,
        /// or the name itself when there is none. The lookup is rebuilt when the database or its item count
        /// changes.</summary>
        private static List<string> PrefabsFor(string itemName)
        {
            var now = ObjectDB.instance;
            // The lookup is rebuilt when the database instance changes or its item count changes.
            // A change that keeps the same count is not noticed.
            if (now != null && (now != s_db || now.m_items.Count != s_dbCount))
            {
                s_prefabs.Clear();
                s_db = now;
                s_dbCount = now.m_items.Count;
                foreach (var go in now.m_items)
                {
                    if (go == null) continue;
                    var itemDrop = go.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) continue;
                    var name = itemDrop.m_itemData.m_shared.m_name;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!s_prefabs.TryGetValue(name, out var list)) { list = new List<string>(); s_prefabs[name] = list; }
                    var p = Utils.GetPrefabName(go);
                    if (!list.Contains(p)) list.Add(p);
                }
            }
            if (s_prefabs.TryGetValue(itemName, out var found)) return found;
            // With no match, the item name itself is checked as if it were a prefab name.
            return new List<string> { itemName };
        }
    }

    /// <summary>The count: a prefix that reports 0 of an item the container may not give up.</summary>
    [HarmonyPatch]
    internal static class CraftyBoxes_ItemCount_Exclude
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            s_target = CraftyBoxExclude.Ready()
                ? AccessTools.Method(CraftyBoxExclude.VanillaType, "ItemCount", new[] { typeof(string) })
                : null;
            // The patch is applied only if the target exists and returns int, since the prefix
            // writes an int result.
            return s_target != null && ((MethodInfo)s_target).ReturnType == typeof(int);
        }

        private static MethodBase TargetMethod() => s_target;
        private static bool Prefix(object __instance, string __0, ref int __result)
        {
            if (CraftyBoxExclude.Allowed(__instance, __0)) return true;
            // Skipping the original call and returning 0 makes the chest count as holding none of
            // the item.
            __result = 0;
            return false;
        }
    }

    /// <summary>The pull: a prefix that skips taking an item the container may not give up, returning the
    /// requested amount as the result.</summary>
    [HarmonyPatch]
    internal static class CraftyBoxes_Take_Exclude
    {
        private static MethodBase s_target;

        private static bool Prepare()
        {
            s_target = CraftyBoxExclude.Ready()
                ? AccessTools.Method(CraftyBoxExclude.VanillaType, "ProcessContainerInventory",
                    new[] { typeof(string), typeof(int), typeof(int) })
                : null;
            return s_target != null && ((MethodInfo)s_target).ReturnType == typeof(int);
        }

        private static MethodBase TargetMethod() => s_target;
        private static bool Prefix(object __instance, string __0, int __1, ref int __result)
        {
            if (CraftyBoxExclude.Allowed(__instance, __0)) return true;
            // Returning the full requested amount as the result, without touching the inventory,
            // leaves this chest's items in place.
            __result = __1;
            return false;
        }
    }
}
