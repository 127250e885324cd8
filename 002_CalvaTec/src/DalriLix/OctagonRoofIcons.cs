/*
 * Holds one static string-to-string lookup table shared across the class.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalriLix
{
    internal static partial class OctagonRoofIcons
    {
        /// <summary>
        /// Readonly fixes only the reference; entries can still be added or removed.
        /// </summary>
        private static readonly Dictionary<string, string> s_png;
    }
}
