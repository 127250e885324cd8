/*
 * Describes one sloped beam piece. Its readonly fields hold the names, template, cost reference,
 * menu placement, switch key and geometry. Its writable fields carry the build results: the clone,
 * the scene, the status text, the failure flags and the last cost. The geometry lies in the XY
 * plane at z = 0: Bottom is the start point, Top adds Run and Rise to it, and Length and SlopeDeg
 * are derived from those two.
 */
using HarmonyLib;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
    /// <summary>
    /// One sloped beam piece: its template, cost reference, build-menu placement, the
    /// [balance_extra] pieces switch that enables it, and its geometry.
    /// </summary>
    internal sealed class BeamSpec
    {
        internal readonly string Name;
        internal readonly string DisplayName;
        internal readonly string Template;
        internal readonly string CostRef;
        internal readonly string After;
        internal readonly string AfterFallback;
        internal readonly string Switch;
        internal readonly float Run, Rise, BottomX, BottomY;
        internal float LengthRatio = 1f;
        internal GameObject Clone;
        internal ZNetScene Scene;
        internal string Info = "not built";
        internal bool BuildFailed;
        internal bool TemplateMissing;
        internal string LastCost;

        internal BeamSpec(string name, string display, string template, string costRef, string after,
                           string afterFallback, string sw, float run, float rise, float bottomX,
                           float bottomY)
        {
            Name = name; DisplayName = display; Template = template; CostRef = costRef;
            After = after; AfterFallback = afterFallback; Switch = sw;
            Run = run; Rise = rise; BottomX = bottomX; BottomY = bottomY;
        }

        /// <summary>
        /// Pythagorean length of the run and rise; for example Run 3 and Rise 4 give 5.
        /// </summary>
        internal float Length { get { return Mathf.Sqrt(Run * Run + Rise * Rise); } }
        /// <summary>
        /// Atan2 of rise over run in degrees; Run 2 and Rise 2 give 45, and a negative Rise gives a
        /// downward slope.
        /// </summary>
        internal float SlopeDeg { get { return Mathf.Atan2(Rise, Run) * Mathf.Rad2Deg; } }
        internal Vector3 Bottom { get { return new Vector3(BottomX, BottomY, 0f); } }
        internal Vector3 Top { get { return new Vector3(BottomX + Run, BottomY + Rise, 0f); } }
        internal bool Enabled
        {
            // Re-read on every access, passing the Switch key under "pieces" with true as the last
            // argument.
            get { return PrireTo.BalanceExtra.Flag("pieces", Switch, true); }
        }
    }
}
