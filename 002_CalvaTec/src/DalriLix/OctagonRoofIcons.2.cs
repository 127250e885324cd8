/*
 * Gives roof prefabs inventory icons. Each RoofSet piece name is mapped to base64 PNG text from
 * LonghouseIcons.Placeholders, and Get decodes that text into a sprite.
 */
using System;
using UnityEngine;

namespace DalriLix
{
    internal static partial class OctagonRoofIcons
    {
        private static readonly System.Collections.Generic.Dictionary<string, string> s_png = BralaRen.LonghouseIcons.Placeholders(RoofSet.All().ConvertAll(g => g.Name));

        internal static Sprite Get(string prefab)
        {
            string png;
            // Returns null for an unknown prefab, or when no graphics device is present.
            if (!s_png.TryGetValue(prefab, out png) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
            try
            {
                Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2x2 texture to the decoded image's size.
                if (!ImageConversion.LoadImage(t, Convert.FromBase64String(png))) return null;
                t.wrapMode = TextureWrapMode.Clamp; t.name = prefab + "_icon";
                return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e) { PrireTo.Quiet.Once("OctagonRoofIcons: " + prefab, e); return null; }
        }
    }
}
