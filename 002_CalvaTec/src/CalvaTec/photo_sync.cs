/*
 * Holds plain data records for map photo tiles: a tile with grid position, JPEG bytes and a Mine
 * flag, an index entry, a server record with length and revision, and per-zone status fields.
 */
namespace CalvaTec
{
    sealed class PhotoTile
    {
        public int X;
        public int Y;
        public long Stamp;
        public int Hash;
        public int Sig;
        public int Season;
        public byte[] Jpg;
        public bool Mine;
    }

    sealed class PhotoIdx
    {
        public long Stamp;
        public int Hash;
        public int Sig;
        public int Season;
    }

    sealed class PhotoSrv
    {
        public int X;
        public int Y;
        public int Hash;
        public int Len;
        public int Sig;
        public int Season;
        public long Stamp;
        public long Rev;
    }

    sealed class PhotoZone
    {
        public int Sig;
        public int Count;
        public bool HaveSig;
        public string Reason;
        /// <summary>
        /// The three times and AckCode start at -1 instead of the 0 default.
        /// </summary>
        public float ReadySince = -1f;
        public float CapturedAt = -1f;
        public float SigAt = -1f;
        public int AckCode = -1;
    }
}
