/*
 * Holds one row's fixed pair of A and B dimensions, and derives a slope for each side so that both
 * sides reach the same rise.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DalriLix
{
    internal sealed class Row
    {
        internal readonly string Id, Label, Style;
        internal readonly float HalfA, ApothemA, HalfB, ApothemB, PitchA, Eave;

        internal Row(string id, string label, float halfA, float apothemA,
            float halfB, float apothemB, float pitchA, string style, float eave)
        {
            Id = id; Label = label;
            HalfA = halfA; ApothemA = apothemA;
            HalfB = halfB; ApothemB = apothemB;
            PitchA = pitchA; Style = style; Eave = eave;
        }

        internal bool Regular
        {
            get
            {
                // The 0.0001 tolerance absorbs float rounding, and the half and apothem values
                // must both match.
                return Mathf.Abs(HalfA - HalfB) < 0.0001f && Mathf.Abs(ApothemA - ApothemB) < 0.0001f;
            }
        }

        internal float SlopeA
        {
            get { return Mathf.Tan(PitchA * Mathf.Deg2Rad); }
        }

        internal float SlopeB
        {
            // Keeps slope times apothem equal on both sides: pitch 45 gives SlopeA 1, and apothems
            // 2 and 4 give SlopeB 0.5, so each side rises 2.
            get { return SlopeA * ApothemA / ApothemB; }
        }
    }
}
