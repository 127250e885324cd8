// Stand-in for the Persistent Raids member that CalvaTec part C reaches: the raids it keeps stashed beside the game's one.
using System.Collections.Generic;

namespace Cjayride.PersistentRaids
{
    public static class ExtraRaids
    {
        public static List<RandomEvent> Stashed = new List<RandomEvent>();
    }
}
