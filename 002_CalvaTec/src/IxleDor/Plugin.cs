using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PrireTo;
using UnityEngine;

namespace IxleDor
{
    // Admin console commands that run on the server: announce, give, summon, skipseason and seasonoffset.
    // On a dedicated server, lines typed into the server's console window are run as console commands as well.
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    public class ServerConsolePlugin : BaseUnityPlugin
    {
        public const string GUID = "zalnenex.serverconsole";
        public const string NAME = "Server Console";
        public const string VERSION = "1.0.0";

        private const int MaxWaiting = 20;

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ReadInput;

        private static bool s_started;

        // Set while a line typed into the server window runs, so the output it produces is echoed to the log.
        [ThreadStatic] internal static bool FromConsole;

        private void Awake()
        {
            Stopwatch sw = Stopwatch.StartNew();
            try { AwakeBody(); }
            finally { Logger.LogInfo("start-up took " + sw.ElapsedMilliseconds + " ms"); }
        }

        private void AwakeBody()
        {
            Log = Logger;
            if (Kill.Off(GUID, Logger)) { enabled = false; return; }

            ReadInput = Config.Bind("Console", "read_server_console", true,
                "Dedicated server only: run lines typed into the server's console window as console commands.");

            Harmony h = new Harmony(GUID);
            HookReport hooks = new HookReport(Logger, NAME);
            hooks.Patch(h, typeof(Terminal_InitTerminal_Commands));
            hooks.Patch(h, typeof(Terminal_AddString_Echo));
            hooks.Patch(h, typeof(Seasons_DayOfYear_Offset));
            hooks.Summary();
            Log.LogInfo(NAME + " " + VERSION + " loaded (announce, give, summon, skipseason, seasonoffset; server console input).");
        }

        private void Update()
        {
            if (!s_started && ReadInput.Value && ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                s_started = true;
                Thread t = new Thread(ReadLoop);
                t.IsBackground = true;
                t.Name = "ZalneNex server console";
                t.Start();
                Log.LogInfo("Server console: reading commands typed into the server window.");
            }
            SeasonSkip.Tick();
            if (Console.instance == null) return;
            string line;
            lock (s_lines) line = s_lines.Count > 0 ? s_lines.Dequeue() : null;
            if (string.IsNullOrEmpty(line)) return;
            ZLog.Log("[Server console] > " + line);
            FromConsole = true;
            try { Console.instance.TryRunCommand(line, false, true); }
            catch (Exception e) { ZLog.LogWarning("[Server console] " + e.Message); }
            finally { FromConsole = false; }
        }

        // Reads the server window's own stdin and queues each line for Update() to run on the main thread.
        private static readonly System.Collections.Generic.Queue<string> s_lines = new System.Collections.Generic.Queue<string>();

        private static void ReadLoop()
        {
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(System.Console.OpenStandardInput()))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0) continue;
                        bool full;
                        lock (s_lines)
                        {
                            full = s_lines.Count >= MaxWaiting;
                            if (!full) s_lines.Enqueue(line);
                        }
                        if (full) Log.LogWarning("Server console: " + MaxWaiting + " commands are already waiting for the console - dropped: " + line);
                    }
                }
                Log.LogInfo("Server console: input closed - commands typed into the server window will not be read.");
            }
            catch (Exception e)
            {
                Log.LogWarning("Server console input stopped: " + e.Message);
            }
        }
    }

    // Echoes the output of a command typed into the server window to the log.
    [HarmonyPatch(typeof(Terminal), "AddString", new Type[] { typeof(string) })]
    internal static class Terminal_AddString_Echo
    {
        private static void Postfix(string text)
        {
            if (ServerConsolePlugin.FromConsole && !string.IsNullOrEmpty(text))
                ZLog.Log("[Server console] " + text);
        }
    }

    // Registers the commands once, when the game builds its list of console commands.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Commands
    {
        private static bool s_done;

        private static void Postfix()
        {
            if (s_done) return;
            s_done = true;

            Add("announce", "[text] - message in the middle of everyone's screen (ZalneNex).", Commands.Say);
            Add("give", "[player] [item] [amount] - items at a player's feet (ZalneNex).", Commands.Give);
            Add("summon", "[player] [creature] [amount] [level] - creatures next to a player; level 2 = one star (ZalneNex).", Commands.Summon);
            Add("skipseason", "[count] - jump to day 1 of the next season; the world clock is not moved (ZalneNex).", Commands.SkipSeason);
            Add("seasonoffset", "[days] - show or set the days the Seasons calendar is shifted; 0 = real calendar (ZalneNex).", Commands.SeasonOffset);
        }

        private static void Add(string name, string description, Terminal.ConsoleEventFailable action)
        {
            new Terminal.ConsoleCommand(name, description, action, false, false, true, false, false, false,
                (Terminal.ConsoleOptionsFetcher)null, false, true, true);
        }
    }

    internal static class Commands
    {
        internal static object Say(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2) return "Usage: announce <text>";
            string text = args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1).Trim();
            // Shown in the middle of every client's screen.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, text);
            args.Context.AddString("Announced: " + text);
            return true;
        }

        internal static object Give(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3) return "Usage: give <player> <item> [amount]";
            Vector3 pos; string who;
            if (!Players.Find(args[1], out pos, out who)) return "No player online named " + args[1];
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[2]) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return "No item called " + args[2] + " (use the prefab name, e.g. Wood, SwordIron, MeadHealthMinor)";
            int amount = args.Length >= 4 ? Mathf.Clamp(args.TryParameterInt(3, 1), 1, 10000) : 1;

            // Dropped beside the player, within half a metre, in stacks of at most the item's stack size.
            int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            for (int guard = 0; left > 0 && guard < 100; guard++)
            {
                int part = Mathf.Min(left, maxStack);
                Vector3 at = pos + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f;
                GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, at, Quaternion.identity);
                ItemDrop d = go.GetComponent<ItemDrop>();
                if (d != null) d.SetStack(part);
                left -= part;
            }
            args.Context.AddString("Gave " + (amount - left) + " " + prefab.name + " to " + who + ".");
            return true;
        }

        internal static object Summon(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 3) return "Usage: summon <player> <creature> [amount] [level]";
            Vector3 pos; string who;
            if (!Players.Find(args[1], out pos, out who)) return "No player online named " + args[1];
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[2]) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null)
                return "No creature called " + args[2] + " (use the prefab name, e.g. Troll, Greydwarf_Elite, Wolf)";
            int amount = args.Length >= 4 ? Mathf.Clamp(args.TryParameterInt(3, 1), 1, 50) : 1;
            int level = args.Length >= 5 ? Mathf.Clamp(args.TryParameterInt(4, 1), 1, 10) : 1;

            for (int i = 0; i < amount; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 5f);
                Vector3 at = pos + new Vector3(off.x, 0f, off.y);
                float ground;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground)) at.y = ground + 0.5f;
                else at.y = pos.y + 1.5f;
                GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                Character c = go.GetComponent<Character>();
                if (c != null && level > 1) c.SetLevel(level);
            }
            args.Context.AddString("Summoned " + amount + " " + prefab.name + (level > 1 ? " (level " + level + ")" : "") + " next to " + who + ".");
            return true;
        }

        internal static object SkipSeason(Terminal.ConsoleEventArgs args)
        {
            int count = args.Length >= 2 ? Mathf.Clamp(args.TryParameterInt(1, 1), 1, 8) : 1;
            string msg;
            if (!SeasonSkip.Skip(count, out msg)) return msg;
            args.Context.AddString(msg);
            return true;
        }

        internal static object SeasonOffset(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2)
            {
                args.Context.AddString("Seasons calendar is " + SeasonSkip.OffsetDays() + " days ahead of the world clock.");
                return true;
            }
            int days;
            if (!int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out days) || days < 0 || days > 100000)
                return "Usage: seasonoffset <days, 0 or more>";
            string msg;
            if (!SeasonSkip.SetOffset(days, out msg)) return msg;
            args.Context.AddString(msg);
            return true;
        }
    }

    internal static class Players
    {
        // Case-insensitive: an exact name match first, then the first player whose name starts with the text.
        internal static bool Find(string name, out Vector3 pos, out string who)
        {
            pos = Vector3.zero; who = null;
            string wanted = (name ?? "").ToLowerInvariant();
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Vector3>> seen =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Vector3>>();
            if (Player.m_localPlayer != null) seen.Add(new System.Collections.Generic.KeyValuePair<string, Vector3>(
                Player.m_localPlayer.GetPlayerName(), Player.m_localPlayer.transform.position));   // dedicated: null, but harmless
            if (ZNet.instance != null)
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                    if (p != null && p.IsReady() && !string.IsNullOrEmpty(p.m_playerName) && p.m_refPos != Vector3.zero)
                        seen.Add(new System.Collections.Generic.KeyValuePair<string, Vector3>(p.m_playerName, p.m_refPos));
            foreach (System.Collections.Generic.KeyValuePair<string, Vector3> kv in seen)
                if (kv.Key.ToLowerInvariant() == wanted) { pos = kv.Value; who = kv.Key; return true; }
            foreach (System.Collections.Generic.KeyValuePair<string, Vector3> kv in seen)
                if (kv.Key.ToLowerInvariant().StartsWith(wanted)) { pos = kv.Value; who = kv.Key; return true; }
            return false;
        }
    }

    // Shifts the Seasons calendar through a world global key without touching the world clock.
    // Needs shudnal.Seasons; without it the season commands report that it is not running.
    internal static class SeasonSkip
    {
        internal const string Key = "zalnenex_seasonoffset";

        private static object s_state;
        private static System.Type s_seasonType;
        private static System.Reflection.MethodInfo s_day, s_daysIn, s_daysInSeason, s_current, s_update;
        private static System.Reflection.FieldInfo s_overrideCfg;
        private static int s_pendingUpdate;
        private static string s_pendingMessage;
        private static string s_lastValue;
        private static int s_lastDays;

        internal static bool Ready()
        {
            System.Type t = AccessTools.TypeByName("Seasons.Seasons");
            System.Type st = AccessTools.TypeByName("Seasons.SeasonState");
            if (t == null || st == null) return false;
            System.Reflection.FieldInfo f = AccessTools.Field(t, "seasonState");
            s_state = f != null ? f.GetValue(null) : null;
            s_seasonType = AccessTools.Inner(t, "Season");
            s_day = AccessTools.Method(st, "GetCurrentDay");
            s_daysIn = AccessTools.Method(st, "GetDaysInSeason", System.Type.EmptyTypes);
            s_daysInSeason = s_seasonType != null ? AccessTools.Method(st, "GetDaysInSeason", new System.Type[] { s_seasonType }) : null;
            s_current = AccessTools.Method(st, "GetCurrentSeason");
            s_update = AccessTools.Method(st, "UpdateState", new System.Type[] { typeof(bool), typeof(bool) });
            s_overrideCfg = AccessTools.Field(t, "overrideSeason");
            return s_state != null && s_day != null && s_daysIn != null && s_daysInSeason != null && s_current != null && s_update != null;
        }

        // The days the calendar is shifted, read from the world's global key values; the parsed number is
        // cached until the key's value changes.
        internal static int OffsetDays()
        {
            string v;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.m_globalKeysValues.TryGetValue(Key, out v)) return 0;
            if (!object.ReferenceEquals(v, s_lastValue))
            {
                int n;
                s_lastDays = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 ? n : 0;
                s_lastValue = v;
            }
            return s_lastDays;
        }

        // Days from today to day 1 of the next season (a whole season when today is already day 1),
        // plus whole seasons for a count above one, added to the standing offset.
        internal static bool Skip(int count, out string message)
        {
            if (!Ready()) { message = "The Seasons mod isn't running here."; return false; }
            if (s_pendingUpdate > 0) { message = "A season change is still being applied - try again in a moment."; return false; }
            // With Seasons' override on the season is fixed, so nothing here would take - refuse instead of claiming success.
            if (OverrideOn()) { message = "Seasons' override is ON ([Season - Override] in shudnal.Seasons.cfg) - the season is fixed, so skipping does nothing. Turn the override off first."; return false; }
            int day = System.Convert.ToInt32(s_day.Invoke(s_state, null));
            int daysIn = System.Convert.ToInt32(s_daysIn.Invoke(s_state, null));
            int season = System.Convert.ToInt32(s_current.Invoke(s_state, null));
            int per = System.Math.Max(1, daysIn - day + 1);
            for (int i = 1; i < count; i++)
                per += System.Convert.ToInt32(s_daysInSeason.Invoke(s_state, new object[] { System.Enum.ToObject(s_seasonType, (season + i) % 4) }));
            string next = System.Enum.GetName(s_seasonType, System.Enum.ToObject(s_seasonType, (season + count) % 4));
            return Apply(OffsetDays() + per, "Season skipped: it is now " + next + ".", out message);
        }

        internal static bool SetOffset(int days, out string message)
        {
            if (!Ready()) { message = "The Seasons mod isn't running here."; return false; }
            return Apply(days, null, out message);
        }

        private static bool Apply(int days, string announce, out string message)
        {
            if (ZoneSystem.instance == null) { message = "No world is running."; return false; }
            ZoneSystem.instance.SetGlobalKey("zalnenex_seasonoffset " + days.ToString(CultureInfo.InvariantCulture));
            s_pendingUpdate = 5;
            s_pendingMessage = announce;
            message = "Seasons calendar is now " + days + " days ahead of the world clock." + (announce != null ? " " + announce : "");
            ServerConsolePlugin.Log.LogInfo(message);
            return true;
        }

        // A few frames after the offset changed, Seasons' state is recomputed on the server and the
        // pending message is shown to everyone.
        internal static void Tick()
        {
            if (s_pendingUpdate <= 0) return;
            if (--s_pendingUpdate > 0) return;
            try
            {
                if (s_state != null && s_update != null && ZNet.instance != null && ZNet.instance.IsServer())
                    s_update.Invoke(s_state, new object[] { true, true });
            }
            catch (Exception e) { ServerConsolePlugin.Log.LogWarning("Seasons could not be updated: " + e.Message); }
            if (s_pendingMessage != null && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, s_pendingMessage);
            s_pendingMessage = null;
        }

        private static bool OverrideOn()
        {
            object o = s_overrideCfg != null ? s_overrideCfg.GetValue(null) : null;
            ConfigEntry<bool> cfg = o as ConfigEntry<bool>;
            return cfg != null && cfg.Value;
        }
    }
    // Shifts the Seasons calendar by the offset days. Seasons reads its clock through SeasonState.GetTotalSeconds,
    // so whole Seasons days are added there; the world clock itself is not moved.
    [HarmonyPatch]
    internal static class Seasons_DayOfYear_Offset
    {
        private static System.Reflection.MethodBase s_target;
        private static System.Reflection.MethodInfo s_dayLength;

        private static bool Prepare()
        {
            System.Type st = AccessTools.TypeByName("Seasons.SeasonState");
            s_target = st != null ? AccessTools.Method(st, "GetTotalSeconds", System.Type.EmptyTypes) : null;
            s_dayLength = st != null ? AccessTools.Method(st, "GetDayLengthInSeconds", System.Type.EmptyTypes) : null;
            return s_target != null && s_dayLength != null;
        }

        private static System.Reflection.MethodBase TargetMethod() { return s_target; }

        private static void Postfix(object __instance, ref double __result)
        {
            int days = SeasonSkip.OffsetDays();
            if (days > 0) __result += days * System.Convert.ToDouble(s_dayLength.Invoke(__instance, null));
        }
    }
}
