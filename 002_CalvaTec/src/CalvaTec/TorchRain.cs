using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CalvaTec;

// which fires rain puts out
internal static class TorchRain
{
    // what each answer was, by instance: the name check lowercases the prefab name.
    private static readonly Dictionary<int, bool> s_eligible = new Dictionary<int, bool>();

    // What UpdateFireplace had for each fire, for IsBurning to read.
    private static readonly Dictionary<int, bool> s_out = new Dictionary<int, bool>();

    // From the prefab's name.
    internal static bool Eligible(Fireplace fp)
    {
        int id = fp.GetInstanceID();
        if (s_eligible.TryGetValue(id, out var yes)) return yes;
        // Instance IDs are never removed one by one, so both caches are dropped together past this
        // size to stop them growing without limit.
        if (s_eligible.Count > 20000) { s_eligible.Clear(); s_out.Clear(); }
        string n = Utils.GetPrefabName(fp.gameObject).ToLowerInvariant();
        // Only torches, sconces and braziers count; larger fire pieces and anything on a ship keep
        // burning in rain.
        yes = (n.Contains("torch") || n.Contains("sconce") || n.Contains("brazier"))
              && !n.Contains("hearth") && !n.Contains("fire_pit") && !n.Contains("bonfire")
              && !n.Contains("campfire") && !n.Contains("oven") && !n.Contains("kiln") && !n.Contains("fireplace")
              && fp.GetComponentInParent<Ship>() == null;
        s_eligible[id] = yes;
        return yes;
    }

    // Snow weather: a snow particle system or a snow or winter environment
    internal static bool IsSnowing()
    {
        var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (env == null) return false;
        if (env.m_psystems != null)
            foreach (var p in env.m_psystems)
                if (p != null && p.name.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        string en = env.m_name ?? "";
        // A snow particle system or a snow or winter environment name counts as snowing.
        return en.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0 || en.EndsWith(" Winter") || en.EndsWith(" Winter Sea");
    }

    // Wet, under no cover, eligible: put it out. Snow excepted.
    internal static void Update(Fireplace fp)
    {
        bool on = false;
        // Snow is checked here as well, since IsWet may be unpatched or the flag may be off.
        if (PrireTo.Balance.Current.TorchRainOut && EnvMan.IsWet() && !IsSnowing() && Eligible(fp))
        {
            Cover.GetCoverForPoint(
                fp.transform.position + UnityEngine.Vector3.up * fp.m_coverCheckOffset,
                out float _, out bool covered, 0.5f);
            on = !covered;
        }
        // Written on every update, so a fire relights once it is dry or covered.
        s_out[fp.GetInstanceID()] = on;
    }

    internal static bool IsOut(Fireplace fp)
    {
        // The setting is checked again so turning it off takes effect at once, even before the
        // next update.
        return s_out.TryGetValue(fp.GetInstanceID(), out var v) && v && PrireTo.Balance.Current.TorchRainOut;
    }
}
