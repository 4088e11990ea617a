// Stand-in for the game's Terminal, Console and Chat (assembly_valheim): a typed line runs the command registered under its first word (the mod library registers its commands in the same table); Print writes the line to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate object ConsoleEvent(ConsoleEventArgs args);

    public delegate void ConsoleEventFailable(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public partial class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line ?? "";
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (Args.Length == 0)
                Args = new[] { "" };
        }

        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f)
            => parameterIndex < Args.Length && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
    }

    /// <summary>A console command; creating one registers it in <see cref="commands"/> under its lower-case name.</summary>
    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool OnlyAdmin;
        public bool RemoteCommand;
        public bool AllowInDevBuild;
        ConsoleEvent action;
        ConsoleEventFailable actionFailable;
        ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            Init(isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin);
        }

        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            actionFailable = action;
            Init(isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, remoteCommand, onlyAdmin);
        }

        void Init(bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, ConsoleOptionsFetcher optionsFetcher,
            bool remoteCommand, bool onlyAdmin)
        {
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        /// <summary>Runs the command; an exception is printed on the terminal rather than thrown.</summary>
        public void RunAction(ConsoleEventArgs args)
        {
            try
            {
                if (action != null)
                {
                    object result = action(args);
                    if (result is string message && message.Length > 0)
                        args.Context?.AddString(message);
                    else if (result is bool ok && !ok)
                        args.Context?.AddString("Command failed: " + Command);
                }
                else
                {
                    actionFailable?.Invoke(args);
                }
            }
            catch (Exception e)
            {
                args.Context?.AddString("Error running " + Command + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>Whether the command may run here: cheats need devcommands; server-only commands need the host.</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck)
                return true;
            if (IsCheat && !context.IsCheatsEnabled())
                return false;
            if (OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer())
                return false;
            if (OnlyAdmin && ZNet.instance != null && !ZNet.instance.LocalPlayerIsAdminOrHost())
                return false;
            return true;
        }

        public bool ShowCommand(Terminal context) => !IsSecret && IsValid(context);
    }

    /// <summary>Every command by lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.Ordinal);

    protected static bool m_cheat;

    /// <summary>Lines printed on this terminal, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        InitTerminal();
    }

    /// <summary>The game's own commands.</summary>
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => c.ShowCommand(args.Context)).OrderBy(c => c.Command, StringComparer.Ordinal))
                args.Context.AddString(command.Command + " - " + command.Description);
            return true;
        });
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            if (ZNet.instance != null && !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                args.Context.AddString("Only the host or an admin may enable cheats.");
                return false;
            }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
            Achievements.s_worldCheated |= m_cheat;
            if (Game.instance != null && m_cheat)
                Game.instance.GetPlayerProfile().m_usedCheats = true;
            return true;
        });
        new ConsoleCommand("raiseskill", "[skill] [amount] - raise a skill", args =>
        {
            if (args.Length < 2 || !Player.m_localPlayer)
                return "Syntax: raiseskill [skill] [amount]";
            Player.m_localPlayer.GetSkills().CheatRaiseSkill(args[1], args.TryParameterFloat(2, 1f));
            return true;
        }, isCheat: true);
        new ConsoleCommand("resetskill", "[skill] - reset a skill", args =>
        {
            if (args.Length < 2 || !Player.m_localPlayer)
                return "Syntax: resetskill [skill]";
            Player.m_localPlayer.GetSkills().CheatResetSkill(args[1]);
            return true;
        }, isCheat: true);
        new ConsoleCommand("setkey", "[name] - set a global key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null)
                return "Syntax: setkey [name] [value]";
            ZoneSystem.instance.SetGlobalKey(args.FullLine.Substring(args.FullLine.IndexOf(' ') + 1).Trim());
            return "Setting global key " + args[1];
        }, isCheat: true);
        new ConsoleCommand("removekey", "[name] - remove a global key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null)
                return "Syntax: removekey [name]";
            ZoneSystem.instance.RemoveGlobalKey(args[1]);
            return "Removing global key " + args[1];
        }, isCheat: true);
        new ConsoleCommand("listkeys", "lists the global keys", args =>
        {
            if (ZoneSystem.instance == null)
                return false;
            List<string> keys = ZoneSystem.instance.GetGlobalKeys();
            args.Context.AddString("Current Keys: " + keys.Count);
            foreach (string key in keys)
                args.Context.AddString("  " + key);
            return true;
        });
    }

    public bool IsCheatsEnabled() => m_cheat;

    public static void SetCheatsEnabled(bool enabled) => m_cheat = enabled;

    /// <summary>Adds a line to the terminal and writes it to standard output.</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text ?? "");
        while (m_chatBuffer.Count > 300)
            m_chatBuffer.RemoveAt(0);
        System.Console.Out.WriteLine(text ?? "");
        System.Console.Out.Flush();
    }

    /// <summary>
    /// Runs a typed line: the first word names the command. Unknown commands (and ones not allowed here) are reported
    /// unless <paramref name="silentFail"/>.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        text = text.Trim();
        string name = text.Split(' ')[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail)
                AddString("Unknown command: " + name);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail)
                AddString(command.IsCheat && !IsCheatsEnabled() ? "'" + name + "' is a cheat command; enable devcommands first." : "'" + name + "' is not allowed here.");
            return;
        }
        command.RunAction(new ConsoleEventArgs(text, this));
    }
}

/// <summary>The game console (F5): typed commands and printed lines.</summary>
public partial class Console : Terminal
{
    static Console m_instance;

    bool m_visible;

    public static Console instance => m_instance;

    /// <summary>Whether the console window is open.</summary>
    public static bool IsVisible() => m_instance && m_instance.m_visible;

    void Awake()
    {
        m_instance = this;
    }

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
            m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape))
        {
            m_visible = false;
            ZInput.ResetButtonStatus("Menu");
        }
    }

    public void Show() => m_visible = true;

    public void Print(string text) => AddString(text);
}

/// <summary>The chat window: Return opens its input line; Return again sends it, Escape closes it.</summary>
public partial class Chat : Terminal
{
    static Chat m_instance;

    bool m_focused;

    public static Chat instance => m_instance;

    void Awake()
    {
        m_instance = this;
    }

    void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    void Update()
    {
        if (m_focused && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)))
        {
            m_focused = false;
            ZInput.ResetButtonStatus("Menu");
            if (Input.inputString.Length > 0)
                SendText(Input.inputString);
        }
        else if (!m_focused && Input.GetKeyDown(KeyCode.Return) && !Console.IsVisible())
        {
            m_focused = true;
        }
    }

    public bool HasFocus() => m_focused;

    /// <summary>
    /// The line only goes into this chat's own buffer in this stub; the game's chat also sends the
    /// message to the other players.
    /// </summary>
    public void SendText(string text) => AddString((Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "") + ": " + text);
}
