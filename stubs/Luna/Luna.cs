// Stand-in for the Luna Multiplayer 0.29.2 client (LmpClient), not Luna: the members that Kerbal Together reaches by reflection.
// It speaks a line protocol over TCP to the host stand-in (stubs/Host) on this machine:
//   to the host:   HELLO <player> <password> | LOCK <kind> <vessel> | MOD <relay 0/1> <reliable 0/1> <mod name> <base64 data>
//   from the host: OK | DENIED <reason> | LOCK <kind> <vessel> [owner] | MOD <reliable 0/1> <mod name> <base64 data>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using LmpClient.Events;
using LmpClient.Network;
using LmpClient.Systems.Lock;
using UnityEngine;

namespace LmpClient
{
    /// <summary>
    /// This stub has three states; Luna's ClientState also has handshake and sync states between
    /// connecting and running.
    /// </summary>
    public enum ClientState { Disconnected, Connecting, Running }

    /// <summary>Luna's main loop: hands received mod messages to their handlers and takes the update lock of the vessel flown.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class MainSystem : MonoBehaviour
    {
        public static ClientState NetworkState { get; internal set; }
        float nextLockRequest;

        void Awake() => DontDestroyOnLoad(gameObject);
        void OnDestroy() => NetworkConnection.Disconnect("Game closed.");

        void Update()
        {
            while (NetworkConnection.Inbox.TryDequeue(out var message)) ModApiEvent.onModMessageReceived.Fire(message.Mod, message.Data);
            var vessel = FlightGlobals.ActiveVessel;
            if (NetworkState != ClientState.Running || vessel == null || LockSystem.LockQuery.GetUpdateLockOwner(vessel.id) != null || Time.realtimeSinceStartup < nextLockRequest) return;
            NetworkConnection.Send("LOCK Update " + vessel.id);
            nextLockRequest = Time.realtimeSinceStartup + 1;
        }
    }
}

namespace LmpClient.Systems.SettingsSys
{
    public static class SettingsSystem
    {
        public static SettingStructure CurrentSettings { get; } = new SettingStructure();
    }

    /// <summary>
    /// The stub reads PlayerName from the -player command-line argument, falling back to Player;
    /// Luna keeps the name in its saved client settings.
    /// </summary>
    public class SettingStructure
    {
        /// <summary>From the game's command line (-player NAME), so that each game process plays as its own player.</summary>
        public string PlayerName { get; set; } = Environment.GetCommandLineArgs().SkipWhile(a => a != "-player").Skip(1).FirstOrDefault() ?? "Player";
    }
}

namespace LmpClient.Systems.Lock
{
    public static class LockSystem
    {
        public static LockQuery LockQuery { get; } = new LockQuery();
    }

    public class LockQuery
    {
        readonly ConcurrentDictionary<string, string> owners = new ConcurrentDictionary<string, string>();
        public string GetUpdateLockOwner(Guid vesselId) => owners.GetValueOrDefault("Update " + vesselId);
        public string GetUnloadedUpdateLockOwner(Guid vesselId) => owners.GetValueOrDefault("UnloadedUpdate " + vesselId);
        internal void Set(string kind, string vessel, string owner) { if (owner == null) owners.TryRemove(kind + " " + vessel, out _); else owners[kind + " " + vessel] = owner; }
        internal void Clear() => owners.Clear();
    }
}

namespace LmpClient.Systems.ModApi
{
    public class ModApiSystem
    {
        public static ModApiSystem Singleton { get; } = new ModApiSystem();
        public void SendModMessage(string modName, byte[] messageData, bool relay) => ModApiMessageSender.SendMessage(new ModMsgData { ModName = modName, Data = messageData, NumBytes = messageData.Length, Relay = relay });
    }

    public class ModMsgData
    {
        public string ModName;
        public byte[] Data;
        public int NumBytes;
        public bool Relay, Reliable = true;
    }

    public static class ModApiMessageSender
    {
        public static void SendMessage(ModMsgData message)
        {
            if (MainSystem.NetworkState == ClientState.Running)
                NetworkConnection.Send("MOD " + (message.Relay ? 1 : 0) + " " + (message.Reliable ? 1 : 0) + " " + message.ModName + " " + Convert.ToBase64String(message.Data, 0, message.NumBytes));
        }
    }
}

namespace LmpClient.Events
{
    public static class ModApiEvent
    {
        public static readonly ModMessageEvent onModMessageReceived = new ModMessageEvent();
    }

    public class ModMessageEvent
    {
        readonly List<Action<string, byte[]>> handlers = new List<Action<string, byte[]>>();
        public void Add(Action<string, byte[]> handler) => handlers.Add(handler);
        public void Remove(Action<string, byte[]> handler) => handlers.Remove(handler);

        internal void Fire(string modName, byte[] data)
        {
            foreach (var handler in handlers.ToList())
                try { handler(modName, data); } catch (Exception exception) { Debug.LogError("[LMP] Mod message handler failed: " + exception); }
        }
    }
}

namespace LmpClient.Network
{
    public static class NetworkConnection
    {
        static readonly object gate = new object();
        static TcpClient client;
        static StreamWriter writer;
        internal static readonly ConcurrentQueue<(string Mod, byte[] Data)> Inbox = new ConcurrentQueue<(string Mod, byte[] Data)>();

        public static void ConnectToServer(string address, int port, string password)
        {
            var connection = new TcpClient(address, port);
            lock (gate)
            {
                Close();
                client = connection; writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
                MainSystem.NetworkState = ClientState.Connecting;
            }
            Send("HELLO " + Systems.SettingsSys.SettingsSystem.CurrentSettings.PlayerName + " " + password);
            new Thread(() => Receive(connection)) { IsBackground = true }.Start();
        }

        public static void Disconnect(string reason)
        {
            lock (gate) { if (client == null) return; Close(); }
            Debug.Log("[LMP] Disconnected: " + reason);
        }

        static void Close()
        {
            client?.Close(); client = null; writer = null;
            MainSystem.NetworkState = ClientState.Disconnected; LockSystem.LockQuery.Clear(); Inbox.Clear();
        }

        internal static void Send(string line)
        {
            lock (gate) try { writer?.WriteLine(line); } catch (IOException) { }
        }

        static void Receive(TcpClient connection)
        {
            try
            {
                var reader = new StreamReader(connection.GetStream());
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    var words = line.Split(' ');
                    if (words[0] == "OK") MainSystem.NetworkState = ClientState.Running;
                    else if (words[0] == "DENIED") Debug.LogWarning("[LMP] The server refused the connection: " + line.Substring(7));
                    else if (words[0] == "LOCK") LockSystem.LockQuery.Set(words[1], words[2], words.Length > 3 ? words[3] : null);
                    else if (words[0] == "MOD") Inbox.Enqueue((words[2], Convert.FromBase64String(words[3])));
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException) { }
            lock (gate) if (client == connection) Close();
        }
    }
}

namespace LmpClient.Systems.Mod
{
    public class ModSystem
    {
        public static ModSystem Singleton { get; } = new ModSystem();

        /// <summary>Writes LMPModControl.xml in the KSP root: every plug-in loaded from GameData, with its SHA-256 when asked.</summary>
        public void GenerateModControlFile(bool appendSha)
        {
            string root = KSPUtil.ApplicationRootPath, gameData = Path.GetFullPath(Path.Combine(root, "GameData")) + Path.DirectorySeparatorChar;
            var plugins = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.StartsWith(gameData, StringComparison.Ordinal)).Select(a => a.Location).OrderBy(p => p, StringComparer.Ordinal);
            new XElement("ModControl", plugins.Select(p => new XElement("Plugin", new XAttribute("Path", Path.GetRelativePath(gameData, p)), appendSha ? new XAttribute("Sha256", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))) : null)))
                .Save(Path.Combine(root, "LMPModControl.xml"));
        }
    }
}
