// Stand-in for the game's network objects: ZDO (a key-value record) and ZNetView (the component that owns one).
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    public int m_prefab;
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public int GetPrefab() { return m_prefab; }
}

public partial class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private void Awake()
    {
        int prefab = Utils.GetPrefabName(gameObject.name).GetStableHashCode();
        // In a world the object's record is kept by ZDOMan and the scene knows its view.
        if (ZDOMan.instance == null) { m_zdo = new ZDO { m_prefab = prefab }; return; }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab);
        if (ZNetScene.instance != null) { ZNetScene.instance.m_instances[m_zdo] = this; }
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
}

public static partial class Utils
{
    // The prefab name of an instance: the name without "(Clone)" and anything after it.
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

public static partial class StringExtensionMethods
{
    // A hash that is the same on every machine and every run (FNV-1a).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h = (h ^ c) * 16777619; }
            return (int)h;
        }
    }
}
