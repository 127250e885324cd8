using BepInEx;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace AlroVel
{
    internal sealed class PendingFire
    {
        internal GameObject Prefab;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal Collider Hit;
        internal ChainInfo Info;
        internal string PieceId;
        internal float Created;
    }

    // A fire's chain record, kept on the piece's ZDO. It holds the chain id, the budget, the jumps,
    // the depth and the start time.
    internal sealed class ChainInfo
    {
        internal string Chain = "";
        internal int Budget;
        internal int Jumps;
        internal int Depth;
        internal long T0;

        /// <summary>
        /// An empty chain id means the piece has no chain, and null is returned instead of a record
        /// with zero values.
        /// </summary>
        internal static ChainInfo Read(ZDO z)
        {
            string c = z.GetString(EF.K_CHAIN, "");
            if (c.Length == 0) return null;
            return new ChainInfo { Chain = c, Budget = z.GetInt(EF.K_BUDGET, 0), Jumps = z.GetInt(EF.K_JUMPS, 0), Depth = z.GetInt(EF.K_DEPTH, 0), T0 = z.GetLong(EF.K_T0, 0L) };
        }
        /// <summary>
        /// The chain id must not be empty, or Read will treat the record as missing.
        /// </summary>
        internal void Write(ZDO z)
        {
            z.Set(EF.K_CHAIN, Chain);
            z.Set(EF.K_BUDGET, Budget, false);
            z.Set(EF.K_JUMPS, Jumps, false);
            z.Set(EF.K_DEPTH, Depth, false);
            z.Set(EF.K_T0, T0);
        }
    }
}
