/*
 * A shared harness. Session runs the game in this process in its own temporary root, starts the
 * host executable on a free loopback port, and joins it. Peer is another player on a raw TCP
 * connection speaking the host's line protocol. Until, Run and Peer.Next all advance game time
 * through Frame, so packets are only handled while a test waits. Test parallelization is off for
 * the assembly because the game, the flight globals and the compatibility layer live in static
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using KerbalTogether;
using KerbalTogether.Core;
using KspGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbalTogether.Tests
{
    /// <summary>A game started as KSP starts it, in this process, beside the host stand-in on a free loopback port.</summary>
    public abstract class Session : IDisposable
    {
        /// <summary>
        /// Three directories up from the test output, then into "game".
        /// </summary>
        public static readonly string Installed = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../game"));
        protected readonly string Root = Directory.CreateTempSubdirectory("ksp").FullName;
        protected readonly Game Game;
        protected int Port;
        Process host;

        protected Session()
        {
            // Referencing these types makes their assemblies load before the Game is created.
            _ = new[] { typeof(LmpClient.MainSystem), typeof(GenericCompatibilityLayer), typeof(RealFuels.ModuleEnginesRF) };
            LmpClient.Systems.SettingsSys.SettingsSystem.CurrentSettings.PlayerName = "Alice";
            Game = new Game(Root);
        }

        protected void Host(string password = "")
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped so the host can
            // bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            host = Process.Start(new ProcessStartInfo(Path.Combine(Installed, "KerbalTogether.Host.exe"), new[] { Root, Port.ToString(), password }) { RedirectStandardOutput = true });
            // Reads one line of the host's output, so the test doesn't connect before the host has
            // printed it.
            host.StandardOutput.ReadLine();
        }

        protected void Join()
        {
            // Field 2 holds the port. Waiting for the layer to become active means negotiation has
            // finished, not just the connection.
            Game.Act("type 2 " + Port); Game.Act("click Join address");
            Until(() => GenericCompatibilityLayer.Active);
        }

        /// <summary>This game joins first and flies Probe; Bob joins after it.</summary>
        protected Peer FlyBesideBob(string modules)
        {
            Host(); Join();
            var bob = new Peer(Port, "Bob");
            Game.Act("flight Probe " + modules);
            Until(() => bob.Epoch == 2);
            return bob;
        }

        protected void Until(Func<bool> condition)
        {
            // At most 500 frames, or 50 game seconds. The final assert fails the test if the
            // condition still doesn't hold.
            for (int i = 0; i < 500 && !condition(); i++) Frame();
            Assert.True(condition());
        }

        /// <summary>
        /// Returns the first module of type T across all parts of the active vessel; First throws
        /// if there is none.
        /// </summary>
        protected static T Module<T>() => FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Modules).OfType<T>().First();

        /// <summary>
        /// Single throws if no loaded scenario of type T exists, or if several do.
        /// </summary>
        protected static T Scenario<T>() => ScenarioRunner.GetLoadedModules().OfType<T>().Single();

        /// <summary>
        /// Pairs the arguments as name and value: Node("", "mode", "7") gives a nameless node with
        /// one value, mode = 7.
        /// </summary>
        protected static SavedNode Node(string name, params string[] namesAndValues) =>
            new SavedNode { Name = name, Values = namesAndValues.Chunk(2).Select(p => new SavedValue { Name = p[0], Value = p[1] }).ToList() };

        /// <summary>Runs frames for the given game seconds.</summary>
        protected void Run(float seconds) { for (float t = 0; t < seconds; t += 0.1f) Frame(); }

        /// <summary>A tenth of a game second, with time for the network to deliver.</summary>
        internal static void Frame() { Engine.Frame(0.1f); Thread.Sleep(10); }

        public void Dispose()
        {
            Game.Quit();
            // The host is killed and waited on before the root is deleted. A test that never
            // called Host leaves host null.
            if (host != null) { host.Kill(); host.WaitForExit(); }
            Directory.Delete(Root, true);
        }
    }

    /// <summary>Another player, speaking the Luna stand-in's protocol to the host.</summary>
    public sealed class Peer : IDisposable
    {
        readonly TcpClient client;
        readonly StreamWriter writer;
        public readonly BlockingCollection<(bool Reliable, CompatibilityPacket Packet)> Received = new BlockingCollection<(bool, CompatibilityPacket)>();
        /// <summary>The epoch of the last CapabilityAccept this player heard.</summary>
        public long Epoch;
        /// <summary>Whether the packet Next returned came reliably.</summary>
        public bool Reliable;

        public Peer(int port, string name, SavedNode profile = null)
        {
            // AutoFlush sends each protocol line as soon as it is written.
            client = new TcpClient("127.0.0.1", port); writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(client.GetStream());
            writer.WriteLine("HELLO " + name + " ");
            // Background reader. On each MOD line, word 1 is "1" for reliable delivery and word 3
            // is the Base64 packet. A CapabilityAccept updates Epoch. An IOException when the
            // connection closes ends the thread.
            new Thread(() =>
            {
                try
                {
                    for (string line; (line = reader.ReadLine()) != null;)
                                                if (line.StartsWith("MOD "))
                        {
                            var words = line.Split(' '); var bytes = Convert.FromBase64String(words[3]); var packet = CompatibilityPacket.Decode(bytes, bytes.Length);
                            if (packet.Kind == CompatibilityKind.CapabilityAccept) Epoch = packet.Epoch;
                            Received.Add((words[1] == "1", packet));
                        }
                }
                catch (IOException) { }
            }) { IsBackground = true }.Start();
            var hello = new CompatibilityPacket { Kind = CompatibilityKind.CapabilityHello };
            // The hello carries the world profile as its only child; the default is an empty
            // WorldProfile node.
            hello.State.Children.Add(profile ?? new SavedNode { Name = "WorldProfile" });
            Send(hello);
        }

        public void Lock(Guid vessel) => writer.WriteLine("LOCK Update " + vessel);
        public void Send(CompatibilityPacket packet) => writer.WriteLine("MOD 0 1 KerbalTogether.Compatibility.v2 " + Convert.ToBase64String(packet.Encode()));

        /// <summary>Sends a snapshot of a module of the game's vessel, as this player's layer would capture it.</summary>
        public void Send(CompatibilityKind kind, PartModule module, long sequence, SavedNode state) =>
            Send(new CompatibilityPacket { Kind = kind, Vessel = module.vessel.id, Part = module.part.flightID, ModuleIndex = module.part.Modules.IndexOf(module), ModuleType = module.GetType().Assembly.GetName().Name + ":" + module.GetType().FullName, Sequence = sequence, State = state });

        /// <summary>The next packet that matches, while the game runs for at most the given seconds; null when none came.</summary>
        public CompatibilityPacket Next(Func<CompatibilityPacket, bool> match, float seconds = 10)
        {
            for (float waited = 0; waited <= seconds; waited += 0.1f)
            {
                // Drains the queue before each frame. Packets that don't match are thrown away, so
                // a later Next can't see them.
                while (Received.TryTake(out var item)) if (match(item.Packet)) { Reliable = item.Reliable; return item.Packet; }
                Session.Frame();
            }
            return null;
        }

        public void Dispose() => client.Close();
    }
}
