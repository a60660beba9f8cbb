// Stand-in for KerbalTogether.Host.exe (the hosting window), with the Luna server and the Kerbal Together server it bundles: not those programs.
// Usage: KerbalTogether.Host.exe <KSP root> [port, default 8800] [password, default none]
// It writes GameData/KerbalTogether/PluginData/session.xml, serves Luna clients on this machine (password, relay, update locks)
// and does the Kerbal Together server's part for compatibility messages sent with relay off. Protocol: see stubs/Luna/Luna.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using KerbalTogether.Core;

namespace KerbalTogether.Host
{
    sealed class Player
    {
        public string Name;
        public StreamWriter Writer;
        public bool Negotiated;
        public SavedNode Profile;
    }

    static class Program
    {
        const string Channel = "KerbalTogether.Compatibility.v2";
        static readonly object gate = new object();
        static readonly List<Player> players = new List<Player>();
        static readonly Dictionary<string, string> locks = new Dictionary<string, string>(), seats = new Dictionary<string, string>();
        static string password = "", leader;
        static long epoch;

        static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 8800; password = args.Length > 2 ? args[2] : "";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            string session = Path.Combine(args[0], "GameData", "KerbalTogether", "PluginData", "session.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(session));
            new XElement("Session", new XElement("Ready", true), new XElement("ProcessId", Environment.ProcessId), new XElement("Port", port)).Save(session);
            Console.WriteLine("Kerbal Together host: Luna server on 127.0.0.1:" + port + ", session in " + session);
            while (true) { var client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); }
        }

        static void Serve(TcpClient client)
        {
            Player player = null;
            try
            {
                var reader = new StreamReader(client.GetStream());
                var hello = reader.ReadLine()?.Split(' ', 3);
                if (hello == null || hello.Length < 3 || hello[0] != "HELLO") return;
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                if (hello[2] != password) { writer.WriteLine("DENIED Wrong session password."); return; }
                lock (gate)
                {
                    player = new Player { Name = hello[1], Writer = writer }; players.Add(player);
                    Send(player, "OK");
                    foreach (var held in locks) Send(player, "LOCK " + held.Key + " " + held.Value);
                }
                Console.WriteLine(player.Name + " joined.");
                for (string line; (line = reader.ReadLine()) != null;) lock (gate) Handle(player, line.Split(' '));
            }
            catch (IOException) { }
            finally { client.Close(); if (player != null) lock (gate) Leave(player); }
        }

        static void Handle(Player player, string[] words)
        {
            if (words[0] == "LOCK" && words.Length == 3 && locks.TryAdd(words[1] + " " + words[2], player.Name)) Broadcast(null, "LOCK " + words[1] + " " + words[2] + " " + player.Name);
            else if (words[0] == "MOD" && words.Length == 5 && words[1] == "1") Broadcast(player, "MOD " + words[2] + " " + words[3] + " " + words[4]);
            else if (words[0] == "MOD" && words.Length == 5 && words[3] == Channel)
            {
                try { var bytes = Convert.FromBase64String(words[4]); Compatibility(player, CompatibilityPacket.Decode(bytes, bytes.Length), words[2]); }
                catch (Exception exception) when (exception is FormatException || exception is InvalidDataException) { Console.WriteLine("Dropped a message from " + player.Name + ": " + exception.Message); }
            }
        }

        /// <summary>The Kerbal Together server: negotiation, one kerbal per player in IVA, and snapshots passed on under their sender's name.</summary>
        static void Compatibility(Player player, CompatibilityPacket packet, string reliable)
        {
            if (packet.Kind == CompatibilityKind.CapabilityHello)
            {
                var profile = packet.State.Children.FirstOrDefault(c => c.Name == "WorldProfile") ?? new SavedNode();
                var lead = players.FirstOrDefault(p => p.Negotiated && p.Name == leader && p != player);
                if (lead != null && StateTree.Hash(lead.Profile) != StateTree.Hash(profile)) { Send(player, Reject("Your GameData plug-ins differ from " + leader + "'s; install the same mod pack.", true), "1"); return; }
                player.Negotiated = true; player.Profile = profile;
                Negotiate();
                return;
            }
            if (IvaPose.TryRead(packet, out var pose))
            {
                string holder = pose.Active ? seats.GetValueOrDefault(pose.Kerbal) : null;
                if (holder != null && holder != player.Name) { Send(player, Reject(pose.Kerbal + " is already walking around in " + holder + "'s IVA.", false), "1"); return; }
                foreach (var seat in seats.Where(s => s.Value == player.Name).ToList()) seats.Remove(seat.Key);
                if (pose.Active) seats[pose.Kerbal] = player.Name;
            }
            packet.Owner = player.Name;
            foreach (var other in players.Where(p => p.Negotiated && p != player)) Send(other, packet, reliable);
        }

        /// <summary>A new epoch: the first negotiated player leads, and every negotiated player hears it.</summary>
        static void Negotiate()
        {
            var negotiated = players.Where(p => p.Negotiated).ToList();
            if (!negotiated.Any(p => p.Name == leader)) leader = negotiated.FirstOrDefault()?.Name;
            epoch++;
            foreach (var player in negotiated) Send(player, new CompatibilityPacket { Kind = CompatibilityKind.CapabilityAccept, Owner = leader, Epoch = epoch }, "1");
            Console.WriteLine("Epoch " + epoch + ": " + negotiated.Count + " player(s), global writer " + leader + ".");
        }

        static void Leave(Player player)
        {
            players.Remove(player);
            Console.WriteLine(player.Name + " left.");
            foreach (var held in locks.Where(l => l.Value == player.Name).ToList()) { locks.Remove(held.Key); Broadcast(null, "LOCK " + held.Key); }
            foreach (var seat in seats.Where(s => s.Value == player.Name).ToList()) seats.Remove(seat.Key);
            if (player.Negotiated) Negotiate();
        }

        static CompatibilityPacket Reject(string reason, bool disconnect)
        {
            var packet = new CompatibilityPacket { Kind = CompatibilityKind.Reject };
            StateTree.Set(packet.State, "reason", reason); StateTree.Set(packet.State, "disconnect", disconnect.ToString());
            return packet;
        }

        static void Send(Player player, CompatibilityPacket packet, string reliable) => Send(player, "MOD " + reliable + " " + Channel + " " + Convert.ToBase64String(packet.Encode()));

        static void Broadcast(Player except, string line) { foreach (var player in players.Where(p => p != except)) Send(player, line); }

        static void Send(Player player, string line)
        {
            try { player.Writer.WriteLine(line); } catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException) { }
        }
    }
}
