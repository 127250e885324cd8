/*
 * Looks up a prefab name in a fixed name-to-file table and builds an icon sprite for it. The
 * sprite comes from a base64 PNG held in BralaRen.LonghouseIcons, and its texture is named after
 * the table's file. Callers get null for an unknown prefab, when the graphics device type is Null,
 * or when the image fails to decode.
 */
using System.Collections.Generic;

namespace VelreVan
{
    /// <summary>
    /// Icon image file names for mod pieces, keyed by prefab name.
    /// </summary>
    internal static partial class ArchIcons
    {
        /// <summary>
        /// Keys match exactly and case-sensitively, since the default string comparer is used.
        /// Several prefabs share one file: for example, all four WoodenArch variants map to
        /// ZalneNex_WoodenArch.png, so their textures end up with the same name.
        /// </summary>
        private static readonly Dictionary<string, string> s_png = new Dictionary<string, string>
        {
            ["ZalneNex_WoodenArch"]           = "ZalneNex_WoodenArch.png",
            ["ZalneNex_WoodenArch_Reinforced"]         = "ZalneNex_WoodenArch.png",
            ["ZalneNex_WoodenArch_Vanilla"]            = "ZalneNex_WoodenArch.png",
            ["ZalneNex_WoodenArch_Vanilla_Reinforced"] = "ZalneNex_WoodenArch.png",
            ["ZalneNex_HourGlass"]       = "ZalneNex_HourGlass.png",
            ["ZalneNex_HarvestClock"]    = "ZalneNex_HarvestClock.png",
            ["ZalneNex_ForgeClock"]      = "ZalneNex_ForgeClock.png",
            ["ZalneNex_Lantern"]           = "ZalneNex_WoodenLantern.png",
            ["ZalneNex_Lantern_Standing"]  = "ZalneNex_WoodenLantern.png",
            ["ZalneNex_Lantern_Wall"]      = "ZalneNex_WallLantern.png",
            ["Feast_rug_feeder"]          = "Feast_Rug_Feeder.png",
            ["Feast_frame_feeder"]        = "Feast_Wooden_Feeder.png",
            ["Feast_cloth_feeders"]       = "Feast_Cloth_Feeder.png",
            ["Feast_block_feeder"]        = "Feast_Porcelain_Feeder.png",
            ["Feast_cauldron_feeder"]     = "Feast_Cauldron_Feeder.png",
            ["Feast_klump_feeder"]        = "Feast_Klump_Feeder.png",
            ["Feast_spirit_feeder"]       = "Unleashed_Spirit_Feeder.png",
            ["Feast_troll_feeder"]        = "Feast_Troll_Feeder.png",
            ["Feast_goblet_feeder"]       = "OEquipment_Hangar_3.png",
            ["Obsolete_grog_cage"]           = "OEquipment_ScorchedHangar_2.png",
            ["Obsolete_raspberry_cage"]      = "OEquipment_Hangar_1.png",
            ["Obsolete_mead_cage"]           = "OEquipment_Hangar_2.png",
            ["Obsolete_peaceful_cage_nexus"] = "ZalneNex_WallLantern.png",
            ["Obsolete_oblivion_cage"]       = "OEquipment_ScorchedHangar_1.png",
            ["Obsolete_endurance_cage"]      = "OEquipment_Hangar_4.png",
            ["Obsolete_poison_cage"]         = "ZalneNex_WallLanternHarvest.png",
            ["Obsolete_test_cage"]           = "ZalneNex_WallLantern.png",
            ["ZalneNex_Hearth_Stone"] = "ZalneNex_Hearth.png",
            ["ZalneNex_Hearth_Tall"]  = "ZalneNex_Hearth.png",
            ["ZalneNex_Hearth_Frame"] = "ZalneNex_Hearth.png",
            ["ZalneNex_Lamp_Embrasure"] = "FeastLamp.png",
            ["ZalneNex_BoundFrame"]     = "ZalneNex_LinkedGate.png",
            ["ZalneNex_BoundStone"]     = "ZalneNex_BoundStone.png",
            ["ZalneNex_BoundClean"]     = "ZalneNex_LinkedGate.png",
        };

        /// <summary>
        /// The listed image files are not shipped, so a listed prefab gets a blank placeholder
        /// named after its file; others get none, and none is built on a headless server.
        /// </summary>
        internal static UnityEngine.Sprite Get(string prefab)
        {
            string file;
            // The lookup runs first, so a null prefab makes TryGetValue throw
            // ArgumentNullException instead of returning null. The device check skips texture
            // creation where there is no graphics device.
            if (!s_png.TryGetValue(prefab, out file) || UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // decoded image's dimensions.
            var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
            // A decode failure returns null, just as an unknown prefab does.
            if (!UnityEngine.ImageConversion.LoadImage(tex, System.Convert.FromBase64String(BralaRen.LonghouseIcons.BlankPng))) return null;
            // This is the only place the table's file value is used; it becomes the texture name,
            // not a path to load.
            tex.name = file;
            // The rect covers the whole decoded image, the pivot is its centre, and 100 pixels
            // span one world unit. Each call builds a fresh texture and sprite, and nothing is
            // cached.
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0f, 0f, tex.width, tex.height), new UnityEngine.Vector2(0.5f, 0.5f), 100f);
        }
    }
}
