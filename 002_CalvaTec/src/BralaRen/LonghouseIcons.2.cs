using System;
using System.Collections.Generic;
using PrireTo;
using UnityEngine;

namespace BralaRen
{
    /// <summary>
    /// Icon sprites for the longhouse pieces, decoded from embedded base64 PNG data.
    /// </summary>
    internal static partial class LonghouseIcons
    {
        private static readonly Dictionary<string, string> s_png = Placeholders(Array.ConvertAll(LhTable.Pieces, row => row[0]));

        // The icon art is not shipped: every piece gets the same blank 64x64 placeholder PNG.
        internal const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAJ0lEQVR42u3BAQ0AAADCoPdPbQ43oAAAAAAAAAAAAAAAAAAAAIB3A0BAAAGveg7oAAAAAElFTkSuQmCC";

        internal static Dictionary<string, string> Placeholders(IEnumerable<string> names)
        {
            var table = new Dictionary<string, string>();
            foreach (string n in names) table[n] = BlankPng;
            return table;
        }

        /// <summary>
        /// Built on demand from the embedded PNG; null where no icon exists, under the null
        /// graphics device, or when decoding fails.
        /// </summary>
        internal static Sprite Get(string prefab)
        {
            string png;
            // A headless server runs on the null graphics device, where no texture can be created,
            // so the icon is skipped there.
            if (!s_png.TryGetValue(prefab, out png) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;
            try
            {
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the PNG's
                // own dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, Convert.FromBase64String(png)))
                    return null;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.name = prefab + "_icon";
                // Each call builds a new texture and sprite, centred on its pivot at 100 pixels
                // per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { Quiet.Once("LonghouseIcons: " + prefab, e); return null; }
        }
    }
}
