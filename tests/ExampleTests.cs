/*
 * Runs the example program as separate processes (a server, and in one test a client) and drives
 * them by typing commands on standard input and waiting for lines on standard output or error.
 * Each test gets a fresh temporary directory with a world file and a free loopback port, then
 * starts the server. It requests a rebirth for PlayerA and saves. It then checks that the world
 * file lost PlayerA's pieces and that the receiving side installed one archive folder holding
 * three files. Each process is disposed by `using`, which asks it to quit and kills it if it
 * lingers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static ZoneSavior.Tests.TestWorld;

namespace ZoneSavior.Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// The example program in its own process, fed typed lines and read line by line.
        /// </summary>
        private sealed class Run : IDisposable
        {
            private readonly Process process;
            /// <summary>
            /// Output and error lines both land in this one queue from the process's reader
            /// threads, so WaitFor sees them in arrival order and can block on it with a timeout.
            /// </summary>
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            /// <summary>
            /// Every line WaitFor has taken, matching or not, so a timeout can print the whole
            /// transcript; taken lines are consumed, so a later WaitFor only sees newer output.
            /// </summary>
            private readonly List<string> seen = new List<string>();

            public Run(params string[] args)
            {
                // The example DLL is run through the dotnet host from the test output directory,
                // with all three streams redirected so commands can be typed and replies read.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZoneSavior.Example.dll"));
                foreach (var arg in args) start.ArgumentList.Add(arg);
                process = Process.Start(start);
                // A null Data marks the end of the stream and is dropped; the handlers are
                // attached before BeginOutputReadLine/BeginErrorReadLine start delivering lines.
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public void Type(string line) => process.StandardInput.WriteLine(line);

            /// <summary>
            /// Returns the first new line that starts with any given prefix and skips the others.
            /// The 30-second deadline covers the whole wait, so the remaining time is recomputed
            /// for each take. It is clamped at zero because TryTake rejects a negative timeout
            /// other than infinite.
            /// </summary>
            public string WaitFor(params string[] texts)
            {
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (lines.TryTake(out var line, TimeSpan.FromTicks(Math.Max(0, (deadline - DateTime.UtcNow).Ticks))))
                {
                    seen.Add(line);
                    if (texts.Any(line.StartsWith)) return line;
                }
                throw new TimeoutException("No line starting with '" + string.Join("' or '", texts) + "' came:\n" + string.Join("\n", seen));
            }

            public void Dispose()
            {
                // A clean quit is asked for first; a process still running after 10 seconds is
                // killed together with its child processes.
                if (!process.HasExited) Type("quit");
                if (!process.WaitForExit(10000)) process.Kill(true);
                process.Dispose();
            }
        }

        /// <summary>
        /// The port comes from binding a loopback listener to port 0, reading the port the OS
        /// assigned, and releasing it for the server; it is only known free at that moment.
        /// </summary>
        private static (string Directory, string World, string Port) NewServer()
        {
            var directory = Path.Combine(Path.GetTempPath(), "zonesavior-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // A world named "null" keeps its name in the archive, which its delivery needs.
            var world = Path.Combine(directory, "null.txt");
            // The first line is a number that the save raises to 2; each later line places a piece
            // owned by a player at x and z.
            File.WriteAllLines(world, new[] { "1", PlayerA + " 10 10", PlayerA + " 70 10", PlayerB + " 300 300" });
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            return (directory, world, port);
        }

        /// <summary>
        /// Waiting for "rebirth request " first keeps the acknowledgement line from satisfying the
        /// later wait for the answer, which must contain ": ok ". The world file after the save
        /// holds only the new first line and PlayerB's piece, so both of PlayerA's pieces were
        /// removed.
        /// </summary>
        private static void RebirthAndSave(Run server, string world)
        {
            server.Type("rebirth " + PlayerA + " " + SteamA);
            server.WaitFor("rebirth request ");
            Assert.Contains(": ok ", server.WaitFor("rebirth "));
            server.Type("save");
            server.WaitFor("saved 2");
            Assert.Equal(new[] { "2", PlayerB + " 300 300" }, File.ReadAllLines(world));
        }

        /// <summary>
        /// One entry per received archive folder named zsrecv_*, giving its file count, so one
        /// installed archive with three files compares equal to {"3 files"}.
        /// </summary>
        private static string[] Installed(string data) =>
            Directory.GetDirectories(Path.Combine(data, "ZoneSavior", "ZoneBundles"), "zsrecv_*")
                .Select(folder => Directory.GetFiles(folder).Length + " files").ToArray();

        [Fact]
        public void A_remote_players_archive_goes_to_their_client_after_the_save()
        {
            var (directory, world, port) = NewServer();
            using var server = new Run("server", Path.Combine(directory, "server"), world, port);
            server.WaitFor("server ready");
            using var client = new Run("client", Path.Combine(directory, "client"), port, PlayerA.ToString(), SteamA);
            client.WaitFor("client connected");
            // The server knows the player once the client's first package has been handled.
            for (int tries = 0; ; tries++)
            {
                server.Type("partners " + PlayerA + " " + SteamA);
                if (server.WaitFor("partners: ", "error: ").StartsWith("partners: []") || tries == 50) break;
                System.Threading.Thread.Sleep(100);
            }
            RebirthAndSave(server, world);

            // The client's chat line naming a zsrecv_ folder shows the archive arrived.
            Assert.Contains("zsrecv_", client.WaitFor("chat: [ZoneSavior]"));
            Assert.Equal(new[] { "3 files" }, Installed(Path.Combine(directory, "client")));
            var deliveries = Path.Combine(directory, "server", "ZoneSavior", "Deliveries");
            // Waits up to about five seconds for the server's .yml delivery records to disappear
            // once the client has taken the archive.
            for (int tries = 0; Directory.GetFiles(deliveries, "*.yml", SearchOption.AllDirectories).Length != 0 && tries < 50; tries++)
                System.Threading.Thread.Sleep(100);
            Assert.Empty(Directory.GetFiles(deliveries, "*.yml", SearchOption.AllDirectories));
            client.Type("quit");
            client.WaitFor("client stopped");
        }

        [Fact]
        public void The_hosts_own_archive_goes_over_the_local_link()
        {
            var (directory, world, port) = NewServer();
            // The extra player and Steam arguments make the server itself that player, so no
            // client process runs and the archive installs under the server's own data directory.
            using var server = new Run("server", Path.Combine(directory, "server"), world, port, PlayerA.ToString(), SteamA);
            server.WaitFor("server ready");
            RebirthAndSave(server, world);

            Assert.Contains("zsrecv_", server.WaitFor("chat: [ZoneSavior]"));
            Assert.Equal(new[] { "3 files" }, Installed(Path.Combine(directory, "server")));
        }
    }
}
