using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Clans.Tests
{
    /// <summary>
    /// One game run the way a user runs it: the host program in its own process, console lines typed
    /// into its standard input, everything it shows read from its standard output.
    /// </summary>
    internal sealed class GameProcess : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new();
        private int read;

        internal string Data { get; }

        internal GameProcess(string mode, int port, string data, params string[] options)
        {
            Data = data;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ClansHost.dll"));
            foreach (string arg in new[] { mode, "--port", port.ToString(), "--data", data }.Concat(options))
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Expect(@"^\[Host\] .* is in world");
        }

        internal void Type(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Waits for the next line (after those already matched) that matches the pattern.
        /// </summary>
        internal string Expect(string pattern, int seconds = 20)
        {
            var regex = new Regex(pattern);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                lock (lines)
                {
                    for (int i = read; i < lines.Count; i++)
                    {
                        if (!regex.IsMatch(lines[i])) continue;
                        read = i + 1;
                        return lines[i];
                    }
                }
                if (process.HasExited && clock.Elapsed.TotalSeconds > 1) break;
                Thread.Sleep(50);
            }
            Assert.Fail($"No line matching /{pattern}/ in:\n{Output}");
            return null;
        }

        /// <summary>
        /// Types the line and waits for the answer that matches the pattern.
        /// </summary>
        internal string Run(string line, string pattern)
        {
            Type(line);
            return Expect(pattern);
        }

        internal string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        internal void Quit()
        {
            if (process.HasExited) return;
            // A player whose server has gone leaves by itself, maybe while the line is typed.
            try { Type("quit"); } catch (IOException) { }
            if (!process.WaitForExit(20000)) process.Kill();
        }

        public void Dispose()
        {
            Quit();
            process.Dispose();
        }
    }

    /// <summary>
    /// A dedicated server and its players on a free port of 127.0.0.1, each in its own data folder.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private readonly List<GameProcess> games = new();

        internal string Root { get; } = Path.Combine(Path.GetTempPath(), "clans-session-" + Guid.NewGuid().ToString("N"));
        internal int Port { get; } = FreePort();
        internal GameProcess Server { get; private set; }

        internal Session(params string[] adminIds)
        {
            Directory.CreateDirectory(Path.Combine(Root, "server"));
            File.WriteAllLines(Path.Combine(Root, "server", "adminlist.txt"), adminIds);
            Server = Start("server", "server", "--world", "TestWorld");
        }

        internal GameProcess Player(string name, string id, string items = "Coins:1000") =>
            Start("client", name, "--name", name, "--id", id, "--items", items);

        /// <summary>
        /// Starts the server again on its own data folder, after it has quit.
        /// </summary>
        internal GameProcess RestartServer() => Server = Start("server", "server", "--world", "TestWorld");

        private GameProcess Start(string mode, string folder, params string[] options)
        {
            var game = new GameProcess(mode, Port, Path.Combine(Root, folder), options);
            games.Add(game);
            return game;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Players leave before the server.
            for (int i = games.Count - 1; i >= 0; i--) games[i].Dispose();
        }
    }
}
