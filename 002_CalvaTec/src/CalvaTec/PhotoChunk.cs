/*
 * Holds one chunk's texture, the two RawImage elements showing it, its grid coordinates, and flags
 * and timers used to decide when to refresh it.
 */
using System.Collections.Concurrent;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CalvaTec
{
    internal sealed class PhotoChunk
    {
        public int CX;                 // chunk coords
        public int CY;
        /// <summary>
        /// Each chunk spans 4*64 = 256 world units, offset by 32; e.g. CX = 1 gives 256 - 32 = 224.
        /// </summary>
        public float XMin => CX * 4 * 64 - 32f; // world X of texel 0
        public float ZMin => CY * 4 * 64 - 32f;
        public Texture2D Tex;
        public RawImage[] Img = new RawImage[2];
        public bool Dirty = true;
        public long Sig = -1;          // state signature of texture contents
        public float NextSig;
        public int Lod = 1;
        public float LastShown;
        public float FineUse;
    }
}
