/*
 * Holds a pack version string and a flat table of pinned plugin entries, with no logic of its own.
 * The table is read in groups of three strings: plugin GUID, version, then display name. It holds
 * 25 entries, 75 strings, so entry i occupies indexes i*3 to i*3+2.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace SellaVia
{
    internal static class PackPins
    {
        /// <summary>
        /// Being const, this value is copied into any assembly that references it when that
        /// assembly is built.
        /// </summary>
        internal const string PackVersion = "3.5.0";

        /// <summary>
        /// The array length must stay a multiple of three, because one missing field shifts every
        /// later entry out of step. For example, the last entry sits at indexes 72, 73 and 74. The
        /// display name is not always the last segment of the GUID, so it cannot be derived from
        /// the GUID.
        /// </summary>
        internal static readonly string[] List = new string[]
        {
            "_shudnal.ConditionalConfigSync", "1.0.11", "Conditional Config Sync",
            "advize.PlantEverything", "1.21.4", "PlantEverything",
            "asharppen.valheim.custom_raids", "1.8.2", "Custom Raids",
            "Azumatt.AzuCraftyBoxes", "1.8.19", "AzuCraftyBoxes",
            "balrond.astafaraios.BalrondConstructions", "1.5.2", "BalrondConstructions",
            "balrond.astafaraios.BalrondFurnitureReborn", "1.3.1", "BalrondFurnitureReborn",
            "balrond.astafaraios.BalrondHearthMarks", "1.0.3", "BalrondHearthMarks",
            "balrond.astafaraios.BalrondLightkeeper", "1.0.2", "ZZZBalrondLightkeeper",
            "balrond.astafaraios.BalrondShipyard", "1.8.4", "BalrondShipyard",
            "blacks7ar.CoreWoodPieces", "1.2.6", "CoreWoodPieces",
            "blacks7ar.FineWoodBuildPieces", "1.2.0", "FineWoodBuildPieces",
            "chazman.RunicDisplayStands", "1.3.9", "RunicDisplayStands",
            "com.Bento.MissingPieces", "2.3.2", "MissingPieces",
            "com.jotunn.jotunn", "2.30.2", "Jotunn",
            "com.ValheimModding.NewtonsoftJsonDetector", "1.0.0", "Newtonsoft.Json Detector",
            "com.ValheimModding.YamlDotNetDetector", "1.0.0", "YamlDotNet Detector",
            "gravebear.odinsfoodbarrels", "1.4.1", "OdinsFoodBarrels",
            "marcopogo.PlanBuild", "0.20.0", "PlanBuild",
            "MidnightsFX.ValheimCommunityPatch", "0.45.0", "ValheimCommunityPatch",
            "odinplus.plugins.odinskingdom", "1.6.3", "OdinsKingdom",
            "qua8ion.valheim.satellitemap", "0.3.0", "SatelliteMap",
            "Raelaziel.OdinArchitect", "1.9.5", "OdinArchitect",
            "redseiko.valheim.enhuddlement", "1.5.0", "Enhuddlement",
            "shudnal.ExtraSlots", "1.2.24", "Extra Slots",
            "shudnal.Seasons", "1.10.5", "Seasons",
        };
    }
}
