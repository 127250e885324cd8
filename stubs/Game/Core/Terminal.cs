// Stand-in for the game's console: a command table and a terminal that runs typed lines and prints their output.
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    /// <summary>
    /// Prints to standard output rather than to the console window, which the game's terminal
    /// fills.
    /// </summary>
    public void AddString(string text) { System.Console.WriteLine("[Console] " + text); }

    // A command that fails reports its message as an error line.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] args = text.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) { return; }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            if (!silentFail) { AddString("Unknown command: " + args[0]); }
            return;
        }
        var e = new ConsoleEventArgs { Args = args, FullLine = text, Context = this };
        if (cmd.action != null) { cmd.action(e); return; }
        if (cmd.actionFailable(e) is string error) { AddString("Error: " + error); }
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    public void Awake() { instance = this; InitTerminal(); }
}
