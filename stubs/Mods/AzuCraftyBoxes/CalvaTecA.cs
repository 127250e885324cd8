// Stand-in for the AzuCraftyBoxes mod: crafting from nearby chests, and its YAML of items that a chest or station never gives.
using System.Collections;
using System.Collections.Generic;
using AzuCraftyBoxes.IContainers;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.0.0")]
    public partial class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public enum Toggle { Off, On }

        // Chest or station prefab -> "exclude" -> item prefabs never pulled from it.
        public static Dictionary<string, object> yamlData = new Dictionary<string, object>();
        public static ConfigEntry<float> mRange;
        public static ConfigEntry<Toggle> leaveOne;

        private void Awake()
        {
            mRange = Config.Bind("General", "Container Range", 20f, "How far away chests are used.");
            leaveOne = Config.Bind("General", "Leave One Item", Toggle.Off, "Leave one of each item in a chest.");
            fillAllModKey = Config.Bind("Hotkeys", "Fill All Modifier", new KeyboardShortcut(KeyCode.LeftShift), "Hold to fill a fire with everything that fits.");
        }
    }
}

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        int ItemCount(string name);
        int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement);
    }

    public class VanillaContainer(Container _container) : IContainer
    {
        private int Keep { get { return AzuCraftyBoxesPlugin.leaveOne != null && AzuCraftyBoxesPlugin.leaveOne.Value == AzuCraftyBoxesPlugin.Toggle.On ? 1 : 0; } }

        public int ItemCount(string name)
        {
            int n = _container.GetInventory().CountItems(name);
            return Mathf.Max(0, n - Keep);
        }

        // Takes what is still required from this chest; returns the amount gathered so far.
        public int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement)
        {
            int take = Mathf.Min(ItemCount(reqName), totalRequirement - totalAmount);
            if (take > 0) { _container.GetInventory().RemoveItem(reqName, take); }
            return totalAmount + Mathf.Max(0, take);
        }

        public Container Container { get { return _container; } }
    }
}

namespace AzuCraftyBoxes.Util.Functions
{
    public static class Boxes
    {
        private static readonly List<Container> s_containers = new List<Container>();

        public static void AddContainer(Container c) { if (!s_containers.Contains(c)) { s_containers.Add(c); } }
        public static void RemoveContainer(Container c) { s_containers.Remove(c); }

        /// <summary>
        /// Nothing in this stub fills yamlData, so this always gives true for every item, while the
        /// mod reads these exclusions from its YAML file.
        /// </summary>
        public static bool CanItemBePulled(string container, string prefab, string station)
        {
            foreach (string key in new[] { container, station })
            {
                if (!string.IsNullOrEmpty(key) && AzuCraftyBoxesPlugin.yamlData.TryGetValue(key, out object rule)
                    && rule is IDictionary d && d.Contains("exclude") && d["exclude"] is IList ex && ex.Contains(prefab)) { return false; }
            }
            return true;
        }

        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            var list = new List<IContainer>();
            s_containers.RemoveAll(c => c == null);
            foreach (Container c in s_containers)
            {
                if (Vector3.Distance(c.transform.position, gameObject.transform.position) <= rangeToUse) { list.Add(new VanillaContainer(c)); }
            }
            return list;
        }
    }

    public static class UiItemBank
    {
        private static IList s_list = new List<IContainer>();
        public static void Begin(IList containers) { s_list = containers ?? new List<IContainer>(); }

        public static int GetTotalAnyQuality(string name)
        {
            int n = 0;
            foreach (object c in s_list) { if (c is IContainer ic) { n += ic.ItemCount(name); } }
            return n;
        }
    }

    public static class MiscFunctions
    {
        public static bool ShouldPrevent() { return false; }
    }
}

namespace AzuCraftyBoxes.Patches
{
    public static class CacheCurrentCraftingStationPrefabName
    {
        public static string CachedStationName = "";
    }
}
