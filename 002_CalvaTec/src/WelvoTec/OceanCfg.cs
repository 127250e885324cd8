/*
 * Holds ocean and sailing settings as plain mutable fields with no logic of its own. Apart from
 * the lone Enabled flag, the fields form feature groups. Each group starts with a bool switch and
 * is followed by its numeric or list tuning values.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WelvoTec
{
    internal sealed class OceanCfg
    {
        internal bool Enabled;

        internal bool StormSlams;
        internal float StormStart;
        internal float StormFull;
        internal float SlamExtra;
        internal float CombinedCap;

        internal bool WaveDir;
        internal float WaveFront;
        internal float WaveSide;
        internal float WaveBack;
        internal float WaveSideRoll;
        internal float WaveBackCalm;
        internal float WaveDirWind;

        internal bool UnmannedSlams;
        internal float DeepDepth;
        internal float UnmannedSailShare;

        internal bool Drift;
        internal float DriftMax;
        internal float DriftSpeed;

        internal bool Impact;
        internal float ImpactBase;
        internal float ImpactRefSpeed;
        internal float ImpactRefMass;
        internal float ImpactMinSpeed;
        internal float ImpactCap;
        internal float ImpactInterval;
        internal float ImpactBow;
        internal float ImpactSide;
        internal float ImpactStern;
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so names that differ only in letter case refer
        /// to the same entry. A second Add of such a name throws.
        /// </summary>
        internal readonly Dictionary<string, float> Masses = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        internal bool Serpents;
        internal float SerpentMinDepth;
        internal float SerpentInterval;
        internal float SerpentChance;
        internal float SerpentMax;
        internal float SerpentMaxLevel;
        internal float SerpentStarDistance;
        /// <summary>
        /// Unlike Masses, this field has no initializer, so it stays null until something assigns
        /// it.
        /// </summary>
        internal string[] SerpentEnvs;

        internal bool NightCold;
        internal float NightColdWind;
    }
}
