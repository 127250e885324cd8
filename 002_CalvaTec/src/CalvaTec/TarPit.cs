/*
 * Holds one pit's state: a W by H cell mask laid out from Ox, Oz at spacing Step, its liquid
 * volume, a texture shown through two images, and refresh bookkeeping.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CalvaTec
{
  internal sealed class TarPit
  {
    public float Cx, Cz;
    public float Ox, Oz;
    public float Step;
    public int W, H;
    public bool[] Mask;
    public bool Flowed;
    public LiquidVolume Live;
    public int Hash;
    public Texture2D Tex;
    public bool Dirty = true;
    public long Sig = -1L;
    public float NextSig;
    public float LastShown;

    /// <summary>
    /// The bounds add one cell of margin on each side. For example, with Ox 10, Step 2 and W 3,
    /// XMin is 7 and SizeX is 10.
    /// </summary>
    public float XMin { get { return Ox - 1.5f * Step; } }
    public float ZMin { get { return Oz - 1.5f * Step; } }
    public float SizeX { get { return (W + 2) * Step; } }
    public float SizeZ { get { return (H + 2) * Step; } }
    public UnityEngine.UI.RawImage[] Img = new UnityEngine.UI.RawImage[2];
  }
}
