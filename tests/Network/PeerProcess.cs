using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Xunit.Sdk;

namespace ZalraRia.Cyribex.Tests.Network;

/// <summary>Network tests start peers as processes of their own, so they run one at a time, apart from the in-process plugin tests.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class NetworkCollection
{
    public const string Name = "Network peers";
}

/// <summary>
/// One peer: the example started as a child process (<c>dotnet example.dll ARGS</c>) in a folder of its own (its
/// BepInEx/config), driven through standard input, its standard output collected line by line. Every wait is bounded.
/// </summary>
public sealed class PeerProcess : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new();
    public string Folder { get; }

    private PeerProcess(string folder, IEnumerable<string> args)
    {
        Folder = folder;
        var start = new ProcessStartInfo(DotnetHost())
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(ExampleDll());
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => Add(e.Data);
        process.ErrorDataReceived += (_, e) => Add(e.Data == null ? null : "[stderr] " + e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Starts a peer in a new folder. <paramref name="configs"/> are config files written before start
    /// (file name under BepInEx/config, then its text).
    /// </summary>
    public static PeerProcess Start(string[] args, params (string file, string text)[] configs)
    {
        string folder = Path.Combine(Path.GetTempPath(), "cyribex-peer-" + Guid.NewGuid().ToString("N"));
        string config = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(config);
        foreach ((string file, string text) in configs)
            File.WriteAllText(Path.Combine(config, file), text);
        return new PeerProcess(folder, args);
    }

    /// <summary>Starts a server on a free loopback port and waits until it listens; returns the port.</summary>
    public static PeerProcess StartServer(out int port, params string[] extraArgs) => StartServer(out port, extraArgs, new (string, string)[0]);

    /// <summary>Starts a server with config files written before start (as <see cref="Start"/>); returns the port once it listens.</summary>
    public static PeerProcess StartServer(out int port, string[] extraArgs, params (string file, string text)[] configs)
    {
        var server = Start(new[] { "--server", "--port", "0", "--headless" }.Concat(extraArgs).ToArray(), configs);
        Match listening = Regex.Match(server.WaitFor(l => l.StartsWith("[net] server listening on 127.0.0.1:"), 30),
            @"127\.0\.0\.1:(\d+)");
        port = int.Parse(listening.Groups[1].Value);
        return server;
    }

    /// <summary>The test assembly: it holds <see cref="NetworkTestPlugin"/>, loaded into a peer with <c>--plugin</c>.</summary>
    public static string TestPluginFile => typeof(NetworkTestPlugin).Assembly.Location + "#" + typeof(NetworkTestPlugin).FullName;

    private void Add(string line)
    {
        if (line == null)
            return;
        lock (lines)
        {
            lines.Add(line);
            Monitor.PulseAll(lines);
        }
    }

    public int LineCount { get { lock (lines) return lines.Count; } }

    public string Output { get { lock (lines) return string.Join("\n", lines); } }

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>The first line from index <paramref name="from"/> on that matches, waiting at most <paramref name="seconds"/>.</summary>
    public string WaitFor(Func<string, bool> match, double seconds, int from = 0)
    {
        var clock = Stopwatch.StartNew();
        lock (lines)
        {
            while (true)
            {
                for (int i = from; i < lines.Count; i++)
                    if (match(lines[i]))
                        return lines[i];
                double left = seconds - clock.Elapsed.TotalSeconds;
                // Once the peer has exited, only lines still on their way can come.
                if (left <= 0 || process.HasExited && !Monitor.Wait(lines, 200))
                    throw new XunitException("No expected line within " + seconds + " s" + (process.HasExited ? " (the peer has exited)" : "") +
                        ". Output so far:\n" + string.Join("\n", lines));
                if (!process.HasExited)
                    Monitor.Wait(lines, TimeSpan.FromSeconds(Math.Min(left, 0.5)));
            }
        }
    }

    /// <summary>
    /// Types <paramref name="command"/> every half second until a line printed after it matches, for at most
    /// <paramref name="seconds"/>; returns that line.
    /// </summary>
    public string Ask(string command, Func<string, bool> match, double seconds)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            int from = LineCount;
            Send(command);
            double left = seconds - clock.Elapsed.TotalSeconds;
            try
            {
                return WaitFor(match, Math.Max(0.1, Math.Min(0.5, left)), from);
            }
            catch (XunitException) when (clock.Elapsed.TotalSeconds < seconds)
            {
            }
        }
    }

    /// <summary>Ends standard input; the peer ticks on briefly, then stops.</summary>
    public void EndInput()
    {
        try { process.StandardInput.Close(); } catch (IOException) { } catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        EndInput();
        if (!process.WaitForExit(10000))
            try { process.Kill(true); } catch (InvalidOperationException) { }
        process.WaitForExit(5000);
        process.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>The example next to the test assembly (the tests reference it), else its own build output.</summary>
    private static string ExampleDll()
    {
        string here = Path.Combine(AppContext.BaseDirectory, "example.dll");
        if (File.Exists(here) && File.Exists(Path.Combine(AppContext.BaseDirectory, "example.runtimeconfig.json")))
            return here;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string example = Path.Combine(dir.FullName, "example", "bin");
            if (!Directory.Exists(example))
                continue;
            string found = Directory.GetFiles(example, "example.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (found != null)
                return found;
        }
        throw new FileNotFoundException("example.dll was not found next to the tests or under example/bin.");
    }

    /// <summary>The dotnet host running the tests (the SDK names it in DOTNET_HOST_PATH), else dotnet on the PATH.</summary>
    private static string DotnetHost()
    {
        string host = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        if (!string.IsNullOrEmpty(host) && File.Exists(host))
            return host;
        string self = Environment.ProcessPath;
        if (self != null && Path.GetFileNameWithoutExtension(self) == "dotnet")
            return self;
        return "dotnet";
    }
}
