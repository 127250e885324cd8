// Stand-in for the PersistentRaids mod: its creature rules, its hooks on raids and creatures, and its raid cap.
using BepInEx;

namespace Cjayride.PersistentRaids
{
    // The loader starts the plugin, which brings its assembly in.
    [BepInPlugin("cjayride.persistentraids", "PersistentRaids", "1.0.0")]
    public class PersistentRaidsPlugin : BaseUnityPlugin { }

    public static class Plugin
    {
        public static int Ticks;
        public static void TickCap() { Ticks++; CapService.EnforceCap(); }
    }

    public static class CreatureRules { public static bool RulesActive() { return true; } }
    public static class CapService { public static int Enforced; public static void EnforceCap() { Enforced++; } }

    // Each hook counts its runs, as the mod's own work.
    public static class Hooks { public static int Runs; }
    public static class PatchStartRandomEvent { public static void Prefix() { Hooks.Runs++; } }
    public static class PatchSetRandomEvent { public static void Postfix() { Hooks.Runs++; } }
    public static class PatchEventFixedUpdate { public static void Postfix() { Hooks.Runs++; } }
    public static class PatchRandomEventUpdate { public static void Prefix() { Hooks.Runs++; } }
    public static class PatchMonsterUpdateAI { public static void Postfix() { Hooks.Runs++; } }
    public static class PatchMonsterAwake { public static void Postfix() { Hooks.Runs++; } }
    public static class PatchSetEventCreature { public static void Postfix() { Hooks.Runs++; } }
    public static class PatchMoveAwayAndDespawn { public static bool Prefix() { Hooks.Runs++; return false; } }
    public static class PatchMonsterHuntPlayer { public static bool Prefix() { Hooks.Runs++; return false; } }
    public static class PatchSetAlerted { public static bool Prefix() { Hooks.Runs++; return false; } }
    public static class PatchSetHuntPlayer { public static bool Prefix() { Hooks.Runs++; return false; } }
    public static class PatchFlee { public static bool Prefix() { Hooks.Runs++; return false; } }
    public static class PatchSetDespawnInDay { public static bool Prefix() { Hooks.Runs++; return false; } }
}
