// Stand-in for the Persistent Raids members that CalvaTec part C reaches: the plugin id and the raids it keeps stashed.
using System.Collections.Generic;
using BepInEx;

namespace Cjayride.PersistentRaids
{
    [BepInPlugin("cjayride.persistentraids", "Persistent Raids", "1.0.0")]
    public class PersistentRaidsPlugin : BaseUnityPlugin { }

    // Raids the mod keeps running beside the game's one.
    public static class ExtraRaids
    {
        public static List<RandomEvent> Stashed = new List<RandomEvent>();
    }
}
