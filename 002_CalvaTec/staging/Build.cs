// Build staging only (Build part): other parts' own classes that the piece, fire and star files call,
// with plain bodies. Each entry goes when the file that declares it comes into the build.
using System;
using UnityEngine;

namespace CalvaTec
{
    internal static class WarStars
    {
        internal static bool TryApply(TalsaVan.StarCfg c, SpawnSystem.SpawnData d, Vector3 pos, ref TalsaVan.StarCtx.Saved state) { return false; }
    }
}
