using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec;

/// <summary>
/// Checks the minimap's "zoom closer" setting from the balance <c>map_reveal</c> block.
/// Setting <c>SmallZoom</c> to zero clamps it to the closest zoom allowed. That must be
/// the game's own limit divided by <c>zoom_in_closer</c>.
///
/// <para>Fail-first: with <c>zoom_in_closer</c> set to <c>1</c>, the closest zoom must be
/// exactly the game's own limit. That is farther out than the zoom measured before, which
/// proves the key is what decides the zoom. Skipped if the minimap, the field or the balance
/// isn't around. The balance block and the player's zoom are restored afterwards.</para>
/// </summary>
internal static class MiniZoomTest
{
    // SmallZoom's backing field.
    private static readonly FieldInfo f_small = AccessTools.Field(typeof(Minimap), "m_smallZoom");

    // Returns an IEnumerator the driver steps once per frame.
    internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
    {
        var mini = Minimap.instance;
        if (mini == null || f_small == null || PrireTo.Balance.Current == null)
        {
            skip("minizoom", "no minimap / field / balance");
            yield break;
        }

        object savedSmall = f_small.GetValue(mini); // restore the player's own zoom afterwards

        bool hadMapReveal = PrireTo.Balance.Current.Extra.TryGetValue("map_reveal", out var savedMapReveal);
        // A case-insensitive copy, so building the fail-first block never alters the saved one.
        var base_ = hadMapReveal ? new Dictionary<string, string>(savedMapReveal, StringComparer.OrdinalIgnoreCase)
                                 : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        float factor = Minimap_UpdateMap_ZoomCloser.Factor; // whatever the live shape says

        void Restore()
        {
            // Puts back the very dictionary that was there, or removes a block the test created.
            if (hadMapReveal) PrireTo.Balance.Current.Extra["map_reveal"] = savedMapReveal;
            else PrireTo.Balance.Current.Extra.Remove("map_reveal");
            Minimap_UpdateMap_ZoomCloser.Apply(mini);
            // Written to the backing field after Apply, so the saved zoom goes back in without
            // passing the setter's clamp.
            if (savedSmall != null) f_small.SetValue(mini, savedSmall);
        }

        try
        {
            yield return null;

            yield return null;
            var toCheck = Minimap_UpdateMap_ZoomCloser.Original;
            log($"minizoom: game limit {toCheck}, zoom_in_closer {factor}, m_minZoom now {mini.m_minZoom}, minimap zoom {savedSmall}");

            // Goes through the property rather than the field so the clamp runs; zero is below any
            // limit, so the result is the closest zoom allowed.
            AccessTools.Property(typeof(Minimap), "SmallZoom").SetValue(mini, 0f);
            var closest = (float)f_small.GetValue(mini);
            // Factor must exceed one, or the fail-first step below could not come out farther.
            // Example: limit 0.01 and factor 4 give closest 0.0025.
            check($"minizoom as set: closest minimap zoom = game limit / {factor}",
                  toCheck > 0f && factor > 1f && Mathf.Abs(closest - toCheck / factor) < 0.000001f,
                  $"closest {closest} (want {toCheck / factor})");

            // --- Fail-first: zoom_in_closer 1 must give back the game's own limit,
            // farther out than the zoom measured above ---
            var minimal = new Dictionary<string, string>(base_, StringComparer.OrdinalIgnoreCase);
            minimal["zoom_in_closer"] = "1";
            PrireTo.Balance.Current.Extra["map_reveal"] = minimal;
            // Two frames pass so the new block takes effect before the zoom is clamped again.
            yield return null;
            yield return null;
            AccessTools.Property(typeof(Minimap), "SmallZoom").SetValue(mini, 0f);
            var farther = (float)f_small.GetValue(mini);
            check("minizoom fail-first: zoom_in_closer 1 = the game's own limit",
                  Mathf.Abs(farther - toCheck) < 0.000001f && farther > closest,
                  $"closest {farther} (want {toCheck}, more than {closest})");
        }
        finally
        {
            // Also runs when the driver disposes the enumerator early.
            Restore();
        }
    }
}
