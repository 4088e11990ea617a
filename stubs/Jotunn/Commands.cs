// Stand-in for Jotunn's console commands and logger (Jotunn mod library): a ConsoleCommand added to the CommandManager is registered in the game's Terminal command table, so a line typed in the game console runs it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace Jotunn.Entities
{
    /// <summary>A console command of a mod: its name, help line and what it runs (with the words after the name).</summary>
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public virtual bool IsCheat => false;

        public virtual bool IsNetwork => false;

        public virtual bool OnlyServer => false;

        public virtual bool IsSecret => false;

        public abstract void Run(string[] args);

        public virtual List<string> CommandOptionList() => null;

        public override string ToString() => Name + " - " + Help;
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public partial class CommandManager
    {
        static CommandManager _instance;

        readonly List<ConsoleCommand> customCommands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ??= new CommandManager();

        /// <summary>Jotunn unloads with the game: the mods' commands leave the game's command table, so a restart adds them anew.</summary>
        internal static void Unload()
        {
            foreach (ConsoleCommand cmd in _instance?.customCommands ?? new List<ConsoleCommand>())
                Terminal.commands.Remove(cmd.Name.Trim().ToLowerInvariant());
            _instance = null;
        }

        /// <summary>
        /// Adds a command: it goes into the game's Terminal command table under its lower-case name, and a typed line
        /// "name a b" runs <c>Run(new[] { "a", "b" })</c>. A name already taken (by the game or a mod) is refused.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null)
                throw new ArgumentNullException(nameof(cmd));
            string name = (cmd.Name ?? "").Trim();
            if (name.Length == 0 || name.Contains(' '))
            {
                Logger.LogError("Cannot add a console command without a name, or with spaces in its name: '" + cmd.Name + "'");
                return;
            }
            if (customCommands.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning("Console command '" + name + "' was already added by a mod; this one is skipped.");
                return;
            }
            if (Terminal.commands.ContainsKey(name.ToLowerInvariant()))
            {
                Logger.LogWarning("Console command '" + name + "' is a game command; the mod's one is skipped.");
                return;
            }
            customCommands.Add(cmd);
            new Terminal.ConsoleCommand(name, cmd.Help, (Terminal.ConsoleEventFailable)(args => cmd.Run(args.Args.Skip(1).ToArray())),
                isCheat: cmd.IsCheat, isNetwork: cmd.IsNetwork, onlyServer: cmd.OnlyServer, isSecret: cmd.IsSecret,
                optionsFetcher: () => cmd.CommandOptionList());
        }
    }
}

namespace Jotunn
{
    /// <summary>Jotunn's own log source.</summary>
    public static partial class Logger
    {
        static ManualLogSource source;

        static ManualLogSource Source => source ??= BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}
