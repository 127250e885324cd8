/*
 * Plain field-only rows that parsed settings fill: a requirement entry and a mining drop entry.
 */
using HarmonyLib;

namespace PrireTo
{
    // Structured settings rows: "item:amount[:perLevel] item:amount ...".
    internal class Req { public string Item; public int Amount; public int PerLevel; }
    internal class MiningDrop { public string Item; public float Percent; public int Tier; public float NearWater; }
}
