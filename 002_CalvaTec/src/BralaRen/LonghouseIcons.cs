/*
 * Declares part of a static class holding a private string-to-string lookup.
 */
using System.Collections.Generic;

namespace BralaRen
{
    internal static partial class LonghouseIcons
    {
        /// <summary>
        /// Being static readonly, only this class's static constructor can assign it.
        /// </summary>
        private static readonly Dictionary<string, string> s_png;
    }
}
