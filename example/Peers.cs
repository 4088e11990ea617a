/*
 * Parses the command line into Options, starts the game world in one of three plugin modes, then
 * opens a loopback TCP listener or a connection and hands off to a frame loop until input ends or
 * Ctrl+C. Run drives the sequence TryParse, plugin loading, world start, socket, Loop and
 * Host.Stop. Loop and its reader thread share only a queue of lines and an end-of-input flag, so
 * console commands run on the frame loop's thread. Screen keeps what it last saw (connection
 * status, peers with their ready flag, and a count of HUD messages) between frames, so each change
 * is printed once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ZalraRia.Cyribex.Example;

/// <summary>
/// Two peers in two processes: <c>--server [--port N]</c> hosts a world on 127.0.0.1, <c>--connect 127.0.0.1:N</c>
/// joins it as a client over TCP. Each loads the plugins (none with <c>--vanilla</c>, as an unmodded game; Jotunn alone
/// with <c>--jotunn-only</c>), keeps running frames at the game's pace while it reads console commands from standard
/// input, prints what the game would show (the join's progress, peers coming and going, HUD messages), and at the end
/// of input ticks a little longer so that replies still arrive, then stops.
/// </summary>
public static class Peers
{
    /// <summary>
    /// Printed after a parse error in Run; the default port comes from ZTcpHost.DefaultPort, so the
    /// text follows it.
    /// </summary>
    public static readonly string Usage =
        "usage: example --server [--port N|0] [--headless] [--vanilla|--jotunn-only] [--admin PLATFORMID]... [--plugin FILE.dll[#Type]]...\n" +
        "       example --connect 127.0.0.1:N [--name NAME] [--platform-id PLATFORMID] [--vanilla|--jotunn-only] [--plugin FILE.dll[#Type]]...\n" +
        "       (default port " + ZTcpHost.DefaultPort + "; loopback addresses only)";

    /// <summary>What the command line asks for.</summary>
    public sealed class Options
    {
        /// <summary>
        /// Set only once TryParse's checks pass; false means a client.
        /// </summary>
        public bool Server;
        /// <summary>
        /// Stays loopback for a server; --connect overwrites it, and ParseEndPoint accepts only
        /// loopback addresses.
        /// </summary>
        public IPAddress Address = IPAddress.Loopback;
        /// <summary>
        /// Both --port and --connect write this field, so when both are given the later one on the
        /// command line wins.
        /// </summary>
        public int Port = ZTcpHost.DefaultPort;
        /// <summary>
        /// Also makes Run skip the --plugin files completely.
        /// </summary>
        public bool Vanilla;
        /// <summary>Loads Jotunn and no Crucible: a modded client that never answers Crucible's greeting.</summary>
        public bool JotunnOnly;
        /// <summary>
        /// Counts only for a server: Run sets Dedicated from Server and Headless together, so a
        /// client ignores it.
        /// </summary>
        public bool Headless;
        /// <summary>
        /// When null, a client is named Client and a server leaves the world option unchanged.
        /// </summary>
        public string PlayerName;
        /// <summary>The local user's platform id; a client's goes to the server with its TCP join.</summary>
        public string PlatformId;
        /// <summary>Platform ids on the server's admin list (the game's adminlist.txt).</summary>
        public readonly List<string> Admins = new List<string>();
        /// <summary>
        /// Each entry is FILE.dll, optionally followed by #Type, and is resolved by PluginTypes.
        /// </summary>
        public readonly List<string> Plugins = new List<string>();
        /// <summary>Seconds the frames keep running after the end of input.</summary>
        public double Linger = 1.0;
    }

    /// <summary>Whether the arguments ask for a peer (server or client) rather than the single local host.</summary>
    public static bool Requested(string[] args) =>
        args != null && (Array.IndexOf(args, "--server") >= 0 || Array.IndexOf(args, "--connect") >= 0);

    /// <summary>
    /// Each argument error is raised as a FormatException by Next, ParsePort, ParseEndPoint or the
    /// default case, and becomes error with a false result; the checks between arguments run only
    /// after the whole list is read.
    /// </summary>
    public static bool TryParse(string[] args, out Options options, out string error)
    {
        options = new Options();
        error = null;
        bool server = false, client = false;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Captures i, so consuming a value also moves the outer loop past it; at the end of
            // the list it throws, and the catch below reports that.
            string Next()
            {
                if (i + 1 >= args.Length)
                    throw new FormatException(arg + " needs a value.");
                return args[++i];
            }
            try
            {
                switch (arg)
                {
                    // Both --server and --connect are only recorded here; a conflict between them
                    // is caught after the loop.
                    case "--server": server = true; break;
                    case "--headless": options.Headless = true; break;
                    case "--vanilla": options.Vanilla = true; break;
                    case "--jotunn-only": options.JotunnOnly = true; break;
                    case "--platform-id": options.PlatformId = Next(); break;
                    case "--admin": options.Admins.Add(Next()); break;
                    case "--port":
                        string port = Next();
                        // 0: a free port, which the server prints.
                        options.Port = port == "0" ? 0 : ParsePort(port);
                        break;
                    case "--name": options.PlayerName = Next(); break;
                    case "--plugin": options.Plugins.Add(Next()); break;
                    case "--linger": options.Linger = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--connect":
                        client = true;
                        // Writes Address and Port through out fields; a bare address with no colon
                        // takes the default port.
                        ParseEndPoint(Next(), out options.Address, out options.Port);
                        break;
                    default: throw new FormatException("Unknown argument " + arg + ".");
                }
            }
            catch (FormatException e)
            {
                error = e.Message;
                return false;
            }
        }
        if (server == client)
        {
            error = "Give either --server or --connect ADDRESS:PORT.";
            return false;
        }
        if (options.Vanilla && options.JotunnOnly)
        {
            error = "Give at most one of --vanilla and --jotunn-only.";
            return false;
        }
        if (client && options.Admins.Count > 0)
        {
            error = "--admin is for a server; a client gets the admin list from the server.";
            return false;
        }
        options.Server = server;
        return true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so '+80' fails; 0 fails too, which is why --port
    /// checks for "0" before calling this and --connect cannot ask for port 0.
    /// </summary>
    static int ParsePort(string text)
    {
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
            throw new FormatException("'" + text + "' is not a port (1-65535).");
        return port;
    }

    /// <summary>
    /// Splits at the last colon, so [::1]:9000 gives host [::1], unwrapped to ::1, which is
    /// accepted; a bare ::1 splits into host ':' and port 1 and is refused.
    /// </summary>
    static void ParseEndPoint(string text, out IPAddress address, out int port)
    {
        int colon = text.LastIndexOf(':');
        string host = colon >= 0 ? text.Substring(0, colon) : text;
        port = colon >= 0 ? ParsePort(text.Substring(colon + 1)) : ZTcpHost.DefaultPort;
        if (host.StartsWith("[") && host.EndsWith("]"))
            host = host.Substring(1, host.Length - 2);
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            address = IPAddress.Loopback;
        else if (!IPAddress.TryParse(host, out address))
            throw new FormatException("'" + host + "' is not an address; use 127.0.0.1.");
        if (!IPAddress.IsLoopback(address))
            throw new FormatException("Only loopback addresses are supported (127.0.0.1), not " + host + ".");
    }

    /// <summary>
    /// Returns 2 for bad arguments, 1 when the socket cannot be opened, and 0 after the loop;
    /// Host.Stop runs on both of the latter paths.
    /// </summary>
    public static int Run(string[] args)
    {
        if (!TryParse(args, out Options options, out string error))
        {
            System.Console.Error.WriteLine(error);
            System.Console.Error.WriteLine(Usage);
            return 2;
        }
        // The listeners are added before any plugin loads, so all log output reaches the console
        // and LogOutput.log.
        BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.ConsoleLogListener());
        BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.DiskLogListener("LogOutput.log"));
        var world = new StandInWorldOptions
        {
            Client = !options.Server,
            Dedicated = options.Server && options.Headless,
        };
        // A client always gets a name and a fixed platform id here; --platform-id below overrides
        // the id on either side.
        if (!options.Server)
        {
            world.PlayerName = options.PlayerName ?? "Client";
            world.PlatformUserId = "Steam_76561190000000002";
        }
        else if (options.PlayerName != null)
            world.PlayerName = options.PlayerName;
        if (options.PlatformId != null)
            world.PlatformUserId = options.PlatformId;
        world.Admins.AddRange(options.Admins);

        // With --vanilla the plugin files are never loaded as assemblies.
        if (!options.Vanilla)
            foreach (string plugin in options.Plugins)
                Host.OtherPlugins.AddRange(PluginTypes(plugin));
        // Vanilla starts the world with no plugins and runs three frames before the socket is
        // opened.
        if (options.Vanilla)
        {
            StandInWorld.Start(world);
            EngineLoop.RunFrames(3, Program.Frame);
        }
        else if (options.JotunnOnly)
        {
            // Process start, then Jotunn, then the --plugin types, then the world: the order
            // PluginTypes describes, with Crucible never loaded.
            StandInWorld.StartProcess(world);
            Chainloader.LoadPlugin<Jotunn.Main>();
            foreach (Type plugin in Host.OtherPlugins)
                Chainloader.LoadPlugin(plugin);
            StandInWorld.Start(world);
            EngineLoop.RunFrames(3, Program.Frame);
        }
        else
            Host.Start(world);

        var screen = new Screen();
        try
        {
            if (options.Server)
            {
                // With port 0, the endpoint string printed next is where the chosen port shows.
                var host = new ZTcpHost(options.Address, options.Port);
                ZNet.instance.SetHostSocket(host);
                Say("[net] server listening on " + host.GetEndPointString() + Mods(options));
            }
            else
            {
                Say("[net] connecting to " + options.Address + ":" + options.Port + Mods(options));
                // From here on, Screen reports the join's progress from ZNet's connection status
                // on each frame.
                StandInWorld.Connect(ZTcpSocket.Connect(options.Address, options.Port));
            }
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException || e is ArgumentException)
        {
            // Only socket and argument errors are caught here; other exception types leave Run
            // directly.
            Say("[net] " + (options.Server ? "cannot listen on " : "cannot connect to ") + options.Address + ":" + options.Port + ": " + e.Message);
            Host.Stop();
            return 1;
        }

        // Returns at the end of input plus the linger, or on Ctrl+C.
        Loop(options, screen);
        Host.Stop();
        return 0;
    }

    /// <summary>
    /// Frames at the game's pace (50 a second) while standard input is read on a thread of its own; each line that has
    /// arrived runs through the game console before the next frame.
    /// </summary>
    static void Loop(Options options, Screen screen)
    {
        // The reader thread fills it and only the frame loop drains it, so every command runs on
        // this thread.
        var lines = new ConcurrentQueue<string>();
        bool inputEnded = false;
        // A blocking ReadLine cannot share the frame loop, so it runs on a background thread that
        // does not keep the process alive.
        var reader = new Thread(() =>
        {
            try
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null)
                    lines.Enqueue(line);
            }
            catch (IOException) { }
            // Written after the last line is queued, so once the flag is seen and the queue is
            // empty, no command remains.
            Volatile.Write(ref inputEnded, true);
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();

        bool interrupted = false;
        // Cancelling the event keeps the process running, so the loop exits normally and Run still
        // calls Host.Stop.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; Volatile.Write(ref interrupted, true); };
        System.Console.CancelKeyPress += cancel;

        var clock = Stopwatch.StartNew();
        // next is when the next frame is due; a stopAt of -1 means the linger has not started.
        double next = 0, stopAt = -1;
        try
        {
            while (!Volatile.Read(ref interrupted))
            {
                // Every line that has arrived runs before the frame, and blank lines are skipped.
                while (lines.TryDequeue(out string line))
                    if (line.Trim().Length > 0)
                        global::Console.instance.TryRunCommand(line);
                EngineLoop.RunFrame(Program.Frame);
                screen.Update();

                double now = clock.Elapsed.TotalSeconds;
                // The countdown starts on the first frame that sees both conditions; with Linger
                // 1.0 and input ending at 3.2 s, frames run until the first check at or after 4.2
                // s.
                if (Volatile.Read(ref inputEnded) && lines.IsEmpty)
                {
                    if (stopAt < 0) stopAt = now + options.Linger;
                    else if (now >= stopAt) break;
                }
                // Each frame is due one Program.Frame after the previous due time; with next at
                // 0.040 s and now 0.031 s it sleeps 9 ms, and if the loop has fallen behind, next
                // resets to now so no burst of catch-up frames follows.
                next += Program.Frame;
                if (next < now) next = now;
                else Thread.Sleep(TimeSpan.FromSeconds(next - now));
            }
        }
        finally
        {
            // Removes the handler, so a later Ctrl+C is no longer swallowed once this loop is
            // gone.
            System.Console.CancelKeyPress -= cancel;
        }
    }

    /// <summary>The BepInEx plugins of an assembly file (or the one named after '#'), to load after the start's own plugins and before the world, as the chainloader would.</summary>
    static List<Type> PluginTypes(string spec)
    {
        // Without a '#', every plugin type in the file is taken.
        int hash = spec.LastIndexOf('#');
        string file = Path.GetFullPath(hash >= 0 ? spec.Substring(0, hash) : spec);
        string typeName = hash >= 0 ? spec.Substring(hash + 1) : null;
        Assembly assembly = Assembly.LoadFrom(file);
        Type[] types;
        // If some types fail to load, the ones that did load are still searched.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
        // Ordinal order by full name keeps the load order the same from run to run.
        var plugins = types
            .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false))
            .Where(t => typeName == null || t.FullName == typeName)
            .OrderBy(t => t.FullName, StringComparer.Ordinal)
            .ToList();
        // An empty result is only reported, and the run goes on without the file.
        if (plugins.Count == 0)
            Say("[example] no plugin " + (typeName ?? "") + " in " + file);
        return plugins;
    }

    static void Say(string line) => System.Console.Out.WriteLine(line);

    static string Mods(Options options) => options.Vanilla ? " (vanilla, no plugins)" : options.JotunnOnly ? " (Jotunn only, no Crucible)" : "";

    /// <summary>What the game shows the player, as lines: the join's progress, peers that come and go, HUD messages.</summary>
    sealed class Screen
    {
        /// <summary>
        /// The last status printed; starting at None means a None status is never printed.
        /// </summary>
        ZNet.ConnectionStatus status = ZNet.ConnectionStatus.None;
        /// <summary>
        /// Peers from the previous frame with their ready flag; the flag decides whether a
        /// departure reads as a leave or as an early close.
        /// </summary>
        readonly Dictionary<ZNetPeer, bool> peers = new Dictionary<ZNetPeer, bool>();
        /// <summary>
        /// Index in m_shownMessages of the next message to print, so each frame prints only entries
        /// added since the last one.
        /// </summary>
        int messages;

        internal void Update()
        {
            ZNet net = ZNet.instance;
            if (net == null)
                return;
            if (!net.IsServer())
            {
                ZNet.ConnectionStatus now = ZNet.GetConnectionStatus();
                if (now != status)
                {
                    status = now;
                    Say("[net] " + Describe(now, net));
                }
            }
            else
            {
                List<ZNetPeer> current = net.GetPeers();
                foreach (ZNetPeer peer in current)
                {
                    // A new peer reads as not ready, so a peer already ready when first seen
                    // prints its connection and its join in the same frame.
                    peers.TryGetValue(peer, out bool ready);
                    if (!peers.ContainsKey(peer))
                        Say("[net] connection from " + peer.m_socket?.GetEndPointString());
                    if (!ready && peer.IsReady())
                    {
                        string platformId = peer.m_socket?.GetHostName();
                        Say("[net] peer " + peer.m_uid + " (" + peer.m_playerName + ") joined from " + peer.m_socket?.GetEndPointString() +
                            " as " + platformId + (net.IsAdmin(platformId) ? ", admin" : ""));
                    }
                    peers[peer] = peer.IsReady();
                }
                // ToList copies the departed peers first, because the dictionary cannot change
                // while its keys are being enumerated.
                foreach (ZNetPeer gone in peers.Keys.Where(p => !current.Contains(p)).ToList())
                {
                    Say(peers[gone] ? "[net] peer " + gone.m_uid + " (" + gone.m_playerName + ") left" : "[net] connection closed before joining");
                    peers.Remove(gone);
                }
            }
            MessageHud hud = MessageHud.instance;
            if (hud != null)
            {
                for (; messages < hud.m_shownMessages.Count; messages++)
                    Say("[hud " + hud.m_shownMessages[messages].Key + "] " + hud.m_shownMessages[messages].Value);
            }
        }

        /// <summary>
        /// Statuses not listed fall back to the enum's name.
        /// </summary>
        static string Describe(ZNet.ConnectionStatus status, ZNet net) => status switch
        {
            ZNet.ConnectionStatus.Connecting => "joining",
            ZNet.ConnectionStatus.Connected => "joined world '" + net.GetWorldName() + "'",
            ZNet.ConnectionStatus.ErrorVersion => "refused by the server: Incompatible version (ErrorVersion)",
            ZNet.ConnectionStatus.ErrorDisconnected => "disconnected from the server (ErrorDisconnected)",
            ZNet.ConnectionStatus.ErrorPassword => "refused by the server: wrong password (ErrorPassword)",
            ZNet.ConnectionStatus.ErrorBanned => "refused by the server: banned (ErrorBanned)",
            ZNet.ConnectionStatus.ErrorAlreadyConnected => "refused by the server: already connected (ErrorAlreadyConnected)",
            _ => status.ToString(),
        };
    }
}
