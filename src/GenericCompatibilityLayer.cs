/*
 * Discovers, at startup, loaded mod types that extend the game's part, scenario or vessel module
 * bases. It records which persistent fields can be synced, puts Harmony guards on their frame
 * callbacks and writes a coverage catalog. Once the multiplayer bridge reports a running session,
 * Update negotiates with the host and refreshes vessel owners each frame. It then queues incoming
 * snapshots in pending, applies them, and every two seconds captures and sends the state of
 * modules this player owns. The static guards PartTick and ScenarioTick read the shared instance,
 * so only a vessel's owner, or the leader for scenarios, runs simulation callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KerbalTogether.Core;
using UnityEngine;

namespace KerbalTogether
{
    /// <summary>
    /// Created once on reaching the main menu; Awake keeps it alive across scenes, and the static
    /// members below all read the single instance it sets.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public sealed class GenericCompatibilityLayer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static guards and accessors treat null as
        /// inactive.
        /// </summary>
        static GenericCompatibilityLayer instance;
        public static string Status { get; private set; } = "Generic layer: waiting for Luna.";
        /// <summary>
        /// True only after the host accepted the hello and while the bridge reports a running
        /// session.
        /// </summary>
        public static bool Active => instance != null && instance.negotiated && instance.running;
        public static bool IsGlobalWriter => Active && instance.leader == instance.player;
        public static string PlayerName => instance?.player ?? "";
        /// <summary>
        /// A vessel with no recorded owner, or a null owner, falls back to the global writer, so
        /// unowned vessels are written by the leader alone.
        /// </summary>
        public static bool OwnsVessel(Guid vessel)
        {
            if (!Active) return false;
            string owner;
            return !instance.owners.TryGetValue(vessel, out owner) || owner == null ? IsGlobalWriter : owner == instance.player;
        }
        /// <summary>
        /// Stamps the packet with this player and the next value of the same sequence counter
        /// SendChanged uses, so all outgoing packets share one increasing order; returns false
        /// without sending when inactive.
        /// </summary>
        public static bool Publish(CompatibilityPacket packet)
        {
            if (!Active) return false;
            packet.Owner = instance.player;
            packet.Sequence = ++instance.sequence;
            instance.bridge.Send(packet);
            return true;
        }

        LunaBridge bridge;
        Harmony harmony;
        bool negotiated, scenarioAuthority;
        string leader = "", player = "";
        /// <summary>
        /// epoch comes from the host's accept and is reset to 0 per session; sequence increments
        /// for every outgoing packet.
        /// </summary>
        long epoch, sequence;
        /// <summary>
        /// Deadlines in realtimeSinceStartup seconds gating the two-second scan and the bind and
        /// hello retries.
        /// </summary>
        float nextScan, nextHello;
        /// <summary>
        /// Round-robin position in the scanned module list, kept between scans so more than 128
        /// modules are covered over several scans.
        /// </summary>
        int moduleCursor;
        bool wasRunning;
        /// <summary>
        /// Synced scalar fields per part-module type; a key here marks the type as managed even
        /// when its array is empty.
        /// </summary>
        readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// savedModules are part types synced by saving and loading the whole module node;
        /// vesselModules are vessel modules with an overridden OnSave.
        /// </summary>
        readonly HashSet<Type> scenarioTypes = new HashSet<Type>(), savedModules = new HashSet<Type>(), vesselModules = new HashSet<Type>();
        /// <summary>
        /// While true, PartTick and ScenarioTick let every guarded callback run.
        /// </summary>
        bool applying;
        /// <summary>
        /// Receive enqueues and Update drains; capped at 512 entries.
        /// </summary>
        readonly ConcurrentQueue<CompatibilityPacket> incoming = new ConcurrentQueue<CompatibilityPacket>();
        /// <summary>
        /// Latest accepted snapshot per packet key waiting to be applied; new keys stop being added
        /// at 2048.
        /// </summary>
        readonly Dictionary<string, CompatibilityPacket> pending = new Dictionary<string, CompatibilityPacket>();
        /// <summary>
        /// Hash of the last sent state per key; together with lastSentAt it lets SendChanged
        /// suppress unchanged resends.
        /// </summary>
        readonly Dictionary<string, string> lastSent = new Dictionary<string, string>();
        readonly Dictionary<string, float> lastSentAt = new Dictionary<string, float>();
        readonly SnapshotOrdering ordering = new SnapshotOrdering();
        /// <summary>
        /// Hash of the last applied state per key and module instance, so an unchanged snapshot is
        /// not loaded twice.
        /// </summary>
        readonly Dictionary<string, string> lastApplied = new Dictionary<string, string>();
        /// <summary>
        /// Vessel id to owning player name, rebuilt from the bridge every frame while running.
        /// </summary>
        readonly Dictionary<Guid, string> owners = new Dictionary<Guid, string>();
        /// <summary>
        /// Methods already patched, so a callback inherited by several discovered types is patched
        /// once.
        /// </summary>
        readonly HashSet<MethodBase> patched = new HashSet<MethodBase>();
        /// <summary>
        /// Scenario types whose snapshot failed to apply; they are neither guarded nor sent until
        /// the next accept or reset.
        /// </summary>
        readonly HashSet<Type> failedScenarioLoads = new HashSet<Type>();
        bool running;
        /// <summary>
        /// Discovery runs here, before any session, so schemas and patches exist before the bridge
        /// binds in Update.
        /// </summary>
        void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            harmony = new Harmony("KerbalTogether.GenericCompatibility.v1");
            RealismAdapters.Install(harmony);
            Discover();
            gameObject.AddComponent<FreeIvaPeerSync>();
        }
        /// <summary>
        /// Classifies each type: part modules get field schemas and guarded callbacks, and scenario
        /// modules get guarded callbacks. Vessel modules get tick prefixes, plus node syncing when
        /// OnSave is overridden. Other behaviours are only listed in the catalog.
        /// </summary>
        void Discover()
        {
            var catalog = new List<string> { "Generic runtime compatibility catalog", "Persistent scalar fields are auto-synced; module callbacks obey vessel ownership.", "Scenario authority is experimental and selected by the host.", "" };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Skips the game's own assembly, this assembly and assemblies whose name starts
                // with Lmp.
                if (assembly == typeof(PartModule).Assembly || assembly == typeof(GenericCompatibilityLayer).Assembly ||
                    assembly.GetName().Name.StartsWith("Lmp")) continue;
                Type[] types;
                // When some types fail to load, those that did load are still processed; any other
                // failure skips the assembly.
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(t => t != null).ToArray(); } catch { continue; }
                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters))
                {
                    if (typeof(PartModule).IsAssignableFrom(type))
                    {
                        // Writable instance fields marked persistent by KSPField, from the type up
                        // to but not including PartModule.
                        var persistent = AllFields(type).Where(f => !f.IsStatic && !f.IsInitOnly && f.GetCustomAttributes(typeof(KSPField), true).Cast<KSPField>().Any(a => a.isPersistant)).ToArray();
                        // Duplicate names keep the first, the most derived declaration, since
                        // AllFields starts at the type itself.
                        var accepted = persistent.Where(f => PersistentScalar.Supports(f.FieldType)).GroupBy(f => f.Name).Select(g => g.First()).ToArray();
                        // True when the type or an ancestor below PartModule overrides OnSave, so
                        // it may save state beyond its fields.
                        bool hasSavedNode = type.GetMethod("OnSave", new[] { typeof(ConfigNode) })?.DeclaringType != typeof(PartModule);
                        // Whole-node fallback applies when some persistent field is not scalar or
                        // OnSave is overridden, unless an adapter handles the type; for example, 3
                        // persistent fields with 2 scalar gives fallback even without an OnSave
                        // override.
                        bool fallback = !RealismPolicy.HasPartAdapter(type.FullName) &&
                            persistent.Length > accepted.Length | hasSavedNode;
                        if (fallback) savedModules.Add(type);
                        // Types with no scalar fields, no fallback and no adapter get no schema
                        // and stay unguarded.
                        if (accepted.Length > 0 | fallback || RealismPolicy.HasPartAdapter(type.FullName)) { fields[type] = accepted; PatchCallbacks(type, false); }
                        catalog.Add(type.FullName + ": " + accepted.Length + " scalar fields; " + (persistent.Length - accepted.Length) + " fields need non-scalar handling.");
                        foreach (var f in persistent.Except(accepted)) catalog.Add("  Uncovered: " + f.Name + " (" + f.FieldType.FullName + ")");
                        if (fallback) catalog.Add("  Generic fallback: complete KSP saved-module node, applied only on state change (experimental).");
                    }
                    else if (typeof(ScenarioModule).IsAssignableFrom(type)) { scenarioTypes.Add(type); PatchCallbacks(type, true); catalog.Add(type.FullName + ": generic saved-node scenario snapshots + single-writer callbacks (experimental)."); }
                    else if (typeof(VesselModule).IsAssignableFrom(type))
                    {
                        // Vessel module ticks get the adapters' VesselTick prefix rather than the
                        // part guard.
                        foreach (string callback in new[] { "Update", "FixedUpdate", "LateUpdate" })
                        {
                            var method = AccessTools.Method(type, callback, Type.EmptyTypes);
                            // Skips missing, static, non-void, game-declared or already patched
                            // methods.
                            if (method == null || method.ReturnType != typeof(void) || method.IsStatic || method.DeclaringType.Assembly == typeof(VesselModule).Assembly || !patched.Add(method)) continue;
                            try { harmony.Patch(method, prefix: new HarmonyMethod(typeof(RealismAdapters), nameof(RealismAdapters.VesselTick))); }
                            catch (Exception exception) { RealismAdapters.Report(type.FullName, exception.Message); }
                        }
                        var saveMethod = AccessTools.Method(type, "OnSave", new[] { typeof(ConfigNode) });
                        var loadMethod = AccessTools.Method(type, "OnLoad", new[] { typeof(ConfigNode) });
                        // Needs both hooks to resolve and OnSave to be overridden below the base
                        // class.
                        if (saveMethod != null && loadMethod != null && saveMethod.DeclaringType != typeof(VesselModule)) vesselModules.Add(type);
                        catalog.Add(type.FullName + ": vessel ownership guard; " + (vesselModules.Contains(type) ? "saved-controller fallback available." : "no custom saved state API."));
                    }
                    else if (typeof(MonoBehaviour).IsAssignableFrom(type))
                        catalog.Add(type.FullName + ": standalone controller — simulation/state hooks not covered automatically.");
                }
            }
            catalog.AddRange(RealismAdapters.Coverage);
            // The catalog file is rewritten on every startup.
            string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "KerbalTogether", "PluginData");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "runtime-compatibility.txt"), catalog);
            Status = "Generic layer: " + fields.Count + " field schemas, " + scenarioTypes.Count + " scenario schemas discovered.";
        }
        /// <summary>
        /// Yields declared fields from the type up through its bases, stopping before PartModule so
        /// base-game fields are excluded.
        /// </summary>
        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(PartModule); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }
        /// <summary>
        /// Adds a skippable prefix to each parameterless void frame callback the type declares or
        /// inherits, choosing ScenarioTick or PartTick by the flag; patch failures are logged and
        /// do not stop discovery.
        /// </summary>
        void PatchCallbacks(Type type, bool scenario)
        {
            foreach (string n in new[] { "Update", "FixedUpdate", "LateUpdate", "OnUpdate", "OnFixedUpdate" })
            {
                var method = AccessTools.Method(type, n, Type.EmptyTypes);
                if (method == null || method.IsStatic || method.ReturnType != typeof(void) || method.DeclaringType.Assembly == typeof(PartModule).Assembly || !patched.Add(method)) continue;
                try { harmony.Patch(method, prefix: new HarmonyMethod(typeof(GenericCompatibilityLayer), scenario ? nameof(ScenarioTick) : nameof(PartTick))); }
                catch (Exception exception) { UnityEngine.Debug.LogWarning("[KerbalTogether] Cannot guard " + type.FullName + "." + n + ": " + exception.Message); }
            }
        }
        /// <summary>
        /// Harmony prefix where false skips the original. Callbacks run outside a negotiated
        /// session, while applying, for unmanaged types, in the editor or on unloaded vessels;
        /// otherwise only the recorded owner runs them. Unlike OwnsVessel, a vessel with no owner
        /// entry runs for nobody.
        /// </summary>
        public static bool PartTick(PartModule __instance)
        {
            var self = instance;
            if (self == null || !self.negotiated || !self.running || self.applying || !self.fields.ContainsKey(__instance.GetType())) return true;
            var vessel = __instance.vessel;
            if (vessel == null || !vessel.loaded || HighLogic.LoadedSceneIsEditor) return true;
            return self.owners.TryGetValue(vessel.id, out var owner) && owner == self.player;
        }
        /// <summary>
        /// Scenario callbacks run for everyone unless the scenario is synced; then only the leader
        /// runs them, and not after its snapshot failed to apply.
        /// </summary>
        public static bool ScenarioTick(ScenarioModule __instance)
        {
            var self = instance;
            if (self == null || !self.negotiated || !self.running || self.applying || !self.scenarioTypes.Contains(__instance.GetType())) return true;
            // This one scenario type is exempt and always runs locally.
            if (__instance.GetType().FullName == "KERBALISM.Kerbalism") return true;
            // Without host-granted scenario authority, only types the policy marks automatic are
            // guarded.
            if (!self.scenarioAuthority && !RealismPolicy.AutomaticScenario(__instance.GetType().FullName)) return true;
            return self.leader == self.player && !self.failedScenarioLoads.Contains(__instance.GetType());
        }
        /// <summary>
        /// Bridge callback: a wrong channel or a full queue drops the message silently; undecodable
        /// bytes are logged and dropped.
        /// </summary>
        void Receive(string channel, byte[] bytes)
        {
            if (channel != "KerbalTogether.Compatibility.v2" || incoming.Count >= 512) return;
            try { incoming.Enqueue(CompatibilityPacket.Decode(bytes, bytes.Length)); }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("[KerbalTogether] Dropped compatibility snapshot: " + exception.Message); }
        }
        /// <summary>
        /// Each frame binds to the bridge, tracks session start and stop, negotiates, drains and
        /// applies packets, then every two seconds captures and sends owned state.
        /// </summary>
        void Update()
        {
            if (bridge == null)
            {
                // Binding is retried at most every two seconds, and only once the multiplayer
                // client's main type can be found.
                if (Time.realtimeSinceStartup < nextHello || LunaBridge.Find("LmpClient.MainSystem") == null) return;
                nextHello = Time.realtimeSinceStartup + 2;
                // The send prefix is installed together with the bridge; if either throws, the
                // status shows the error.
                try { bridge = new LunaBridge(Receive); harmony.Patch(LunaBridge.Find("LmpClient.Systems.ModApi.ModApiMessageSender").GetMethod("SendMessage"), prefix: new HarmonyMethod(typeof(GenericCompatibilityLayer), nameof(ReliableSnapshots))); }
                catch (Exception exception) { Status = "Generic layer bind: " + exception.Message; return; }
            }
            running = bridge.Running; player = bridge.Player;
            if (!running)
            {
                // Leaving a session clears state once; later idle frames just return.
                if (wasRunning) ResetSession();
                wasRunning = false; return;
            }
            // Entering a session starts from clean state and sends a hello this frame.
            if (!wasRunning) { ResetSession(); wasRunning = true; nextHello = 0; }
            owners.Clear();
            // Owners are rebuilt each frame so the guards and ApplyPending see current ownership.
            foreach (var vessel in FlightGlobals.Vessels.Where(v => v != null)) owners[vessel.id] = bridge.Owner(vessel.id);
            if (!negotiated && Time.realtimeSinceStartup >= nextHello)
            {
                var hello = new CompatibilityPacket { Kind = CompatibilityKind.CapabilityHello };
                // The hello lists each discovered scenario type by short and full name, plus a
                // profile of the local world, and repeats every five seconds until accepted.
                foreach (var type in scenarioTypes) hello.State.Values.Add(new SavedValue { Name = type.Name, Value = type.FullName });
                hello.State.Children.Add(WorldProfile.Capture());
                bridge.Send(hello);
                nextHello = Time.realtimeSinceStartup + 5;
                Status = "Generic layer: negotiating with host (requires bundled Kerbal Together server).";
            }
            // At most 128 packets are handled per frame; the rest wait for later frames.
            for (int i = 0; i < 128 && incoming.TryDequeue(out var packet); i++)
                if (packet.Kind == CompatibilityKind.CapabilityAccept)
                {
                    // An accept with an equal or newer epoch replaces leader and authority and
                    // clears the send caches, so every key is resent under the new epoch and the
                    // scan runs this frame; older accepts are ignored.
                    if (packet.Epoch >= epoch)
                    {
                        negotiated = true;
                        leader = packet.Owner;
                        scenarioAuthority = packet.ScenarioAuthority;
                        epoch = packet.Epoch;
                        lastSent.Clear();
                        lastSentAt.Clear();
                        ordering.Clear(); pending.Clear(); failedScenarioLoads.Clear();
                        nextScan = 0;
                        Status = "Layer active: " + fields.Count + " part schemas; realism adapters automatic; global writer " + leader + "; other scenarios " + (scenarioAuthority ? "enabled" : "opt-in") + ".";
                    }
                }
                else if (packet.Kind == CompatibilityKind.Reject)
                {
                    Status = StateTree.Value(packet.State, "reason") ?? "Compatibility request rejected.";
                    // The host asks for a disconnect by setting disconnect to the true string;
                    // otherwise the rejection goes to the IVA sync.
                    if (StateTree.Value(packet.State, "disconnect") == bool.TrueString) bridge.Disconnect(Status);
                    else FreeIvaPeerSync.Rejected(Status);
                }
                else if (packet.Kind == CompatibilityKind.Iva) FreeIvaPeerSync.Receive(packet);
                else if (pending.Count < 2048 || pending.ContainsKey(packet.Key))
                    if (ordering.IsFresh(packet))
                        if (!pending.TryGetValue(packet.Key, out var existing) || existing.Bootstrap || !packet.Bootstrap && (existing.Owner != packet.Owner || existing.Epoch != packet.Epoch || existing.Sequence < packet.Sequence))
                            pending[packet.Key] = packet;
            // Nothing is applied or sent before negotiation.
            if (!negotiated) return;
            ApplyPending();
            if (Time.realtimeSinceStartup < nextScan) return;
            nextScan = Time.realtimeSinceStartup + 2;
            var modules = new List<Tuple<PartModule, int>>();
            // Collects modules of managed types on loaded, owned vessels, with each module's index
            // in its part for the receiver.
            foreach (var vessel in FlightGlobals.Vessels.Where(v => v != null && v.loaded && OwnsVessel(v.id)))
                foreach (var part in vessel.parts)
                    for (int i = 0; i < part.Modules.Count; i++)
                        if (fields.ContainsKey(part.Modules[i].GetType())) modules.Add(Tuple.Create(part.Modules[i], i));
            // Sends at most 128 modules per scan; with zero modules the loop is skipped, so the
            // modulo never divides by zero. Example: 300 modules and cursor 250 covers 250 to 299
            // then 0 to 77, leaving the cursor at 78.
            for (int scanned = 0; scanned < Math.Min(128, modules.Count); scanned++)
            {
                var tuple = modules[moduleCursor % modules.Count]; moduleCursor = (moduleCursor + 1) % modules.Count;
                var module = tuple.Item1;
                try
                {
                    bool saved = savedModules.Contains(module.GetType()); SavedNode state;
                    // Whole-node types save through the game's Save; scalar types format each
                    // schema field and let adapters add values.
                    if (saved) { var node = new ConfigNode("MODULE"); module.Save(node); state = Capture(node); }
                    else
                    {
                        state = new SavedNode();
                        foreach (var field in fields[module.GetType()]) state.Values.Add(new SavedValue { Name = field.Name, Value = PersistentScalar.Format(field.GetValue(module), field.FieldType) });
                        RealismAdapters.CapturePart(module, state);
                    }
                    // Fallback types go out as PartState and are applied by Load; scalar types are
                    // SimulationState and are applied field by field.
                    SendChanged(new CompatibilityPacket { Kind = saved ? CompatibilityKind.PartState : CompatibilityKind.SimulationState, Vessel = module.vessel.id, Part = module.part.flightID, ModuleIndex = tuple.Item2, ModuleType = TypeId(module.GetType()), State = state });
                }
                catch (Exception exception) { RealismAdapters.Report(module.GetType().FullName, exception.Message); }
            }
            // Vessel-level state is captured every scan for owned vessels that have a proto
            // vessel, loaded or not.
            foreach (var vessel in FlightGlobals.Vessels.Where(v => v != null && v.protoVessel != null && OwnsVessel(v.id)))
            {
                try { var kerbalism = RealismAdapters.CaptureKerbalismVessel(vessel); if (kerbalism != null) SendChanged(kerbalism); }
                catch (Exception exception) { RealismAdapters.Report("Kerbalism vessel database", exception.Message); }
                foreach (var module in vessel.GetComponents<VesselModule>().Where(m => vesselModules.Contains(m.GetType())))
                {
                    try
                    {
                        // OnSave is invoked by reflection because discovery found it overridden.
                        var node = new ConfigNode("VESSELMODULE"); AccessTools.Method(module.GetType(), "OnSave", new[] { typeof(ConfigNode) }).Invoke(module, new object[] { node });
                        SendChanged(new CompatibilityPacket { Kind = CompatibilityKind.VesselModuleState, Vessel = vessel.id, ModuleType = "VM:" + TypeId(module.GetType()), State = Capture(node) });
                    }
                    catch (Exception exception) { RealismAdapters.Report(module.GetType().FullName, exception.Message); }
                }
            }
            // Only the leader publishes scenario snapshots, tagged with the epoch so receivers
            // drop stale ones.
            if (leader == player)
                foreach (var module in ScenarioRunner.GetLoadedModules().Where(s => s != null && scenarioTypes.Contains(s.GetType()) && (scenarioAuthority || RealismPolicy.AutomaticScenario(s.GetType().FullName)) && !failedScenarioLoads.Contains(s.GetType())))
                    try { SendChanged(new CompatibilityPacket { Kind = CompatibilityKind.ScenarioState, ModuleType = TypeId(module.GetType()), Epoch = epoch, State = RealismAdapters.CaptureScenario(module) }); }
                    catch (Exception exception) { UnityEngine.Debug.LogWarning("[KerbalTogether] Scenario snapshot failed for " + module.GetType().FullName + ": " + exception.Message); }
        }
        /// <summary>
        /// Skips a packet whose state hash equals the last one sent for its key when under ten
        /// seconds have passed, so unchanged state is still resent every ten seconds. Example: a
        /// hash sent at 3 s is skipped at 5 s and sent again at 13 s. The cache updates only after
        /// a successful send.
        /// </summary>
        bool SendChanged(CompatibilityPacket packet)
        {
            string key = packet.Key;
            string hash = StateTree.Hash(packet.State);
            float now = Time.realtimeSinceStartup;
            if (lastSent.TryGetValue(key, out string previous) && previous == hash && lastSentAt.TryGetValue(key, out float last) && now - last < 10) return false;
            packet.Sequence = ++sequence;
            try { bridge.Send(packet); lastSent[key] = hash; lastSentAt[key] = now; return true; }
            catch (Exception exception) { UnityEngine.Debug.LogWarning("[KerbalTogether] Snapshot not sent: " + exception.Message); return false; }
        }
        /// <summary>
        /// Prefix on the client's message sender that reads the message fields by reflection;
        /// compatibility messages are marked reliable unless they decode as an IVA packet with an
        /// active pose.
        /// </summary>
        public static void ReliableSnapshots(object __0)
        {
            if (__0 == null) return;
            var type = __0.GetType();
            if ((type.GetField("ModName")?.GetValue(__0) as string) == "KerbalTogether.Compatibility.v2")
            {
                var bytes = type.GetField("Data")?.GetValue(__0) as byte[];
                // A missing byte count field gives 0.
                int count = (int)(type.GetField("NumBytes")?.GetValue(__0) ?? 0);
                var packet = bytes == null ? null : CompatibilityPacket.Decode(bytes, count);
                type.GetField("Reliable")?.SetValue(__0, packet == null || packet.Kind != CompatibilityKind.Iva || !IvaPose.TryRead(packet, out var pose) || !pose.Active);
            }
        }
        /// <summary>
        /// Iterates a copy so entries can be removed mid-loop. Scenario snapshots come first, then
        /// packets whose module type contains the engine-config name, then the rest, in stable
        /// order. A packet that hits continue without removal, such as for an unloaded vessel,
        /// stays pending and is retried next frame.
        /// </summary>
        void ApplyPending()
        {
            foreach (var item in pending.ToArray().OrderBy(p => p.Value.Kind == CompatibilityKind.ScenarioState ? -2 : p.Value.ModuleType.Contains("ModuleEngineConfigs") ? -1 : 0))
            {
                var packet = item.Value;
                try
                {
                    if (packet.Kind == CompatibilityKind.SimulationState || packet.Kind == CompatibilityKind.PartState)
                    {
                        // Part state is applied only when the vessel's current owner sent it and
                        // that owner is another player; otherwise it is discarded.
                        if (!owners.TryGetValue(packet.Vessel, out string owner) || owner != packet.Owner || owner == player) { pending.Remove(item.Key); continue; }
                        var vessel = FlightGlobals.FindVessel(packet.Vessel); if (vessel == null || !vessel.loaded) continue;
                        var part = vessel.parts.FirstOrDefault(p => p.flightID == packet.Part); if (part == null || packet.ModuleIndex >= part.Modules.Count || packet.ModuleIndex < 0) { pending.Remove(item.Key); continue; }
                        // The module index and type must match the sender's; otherwise the part
                        // layout differs and the packet is dropped.
                        var module = part.Modules[packet.ModuleIndex]; if (TypeId(module.GetType()) != packet.ModuleType || !fields.TryGetValue(module.GetType(), out var schema)) { pending.Remove(item.Key); continue; }
                        // Unknown field names are ignored; each value is parsed to its field's
                        // type.
                        var writes = packet.State.Values.Select(v => new { Field = schema.FirstOrDefault(f => f.Name == v.Name), v.Value }).Where(v => v.Field != null).Select(v => new { v.Field, Value = PersistentScalar.Parse(v.Value, v.Field.FieldType) }).ToArray();
                        applying = true;
                        // Computed before any write: names of fields whose incoming value differs
                        // from the current one, passed to the adapters.
                        var explicitWrites = new HashSet<string>(writes.Where(v => !object.Equals(v.Field.GetValue(module), v.Value)).Select(v => v.Field.Name));
                        if (packet.Kind == CompatibilityKind.PartState)
                        {
                            // Keyed by module instance, so a recreated module gets the state again
                            // even when the hash is unchanged.
                            string hash = StateTree.Hash(packet.State), scope = packet.Key + ":" + module.GetInstanceID();
                            if (!lastApplied.TryGetValue(scope, out string previousHash) || previousHash != hash) { module.Load(Restore(packet.State)); lastApplied[scope] = hash; }
                        }
                        else
                        {
                            foreach (var value in writes) value.Field.SetValue(module, value.Value);
                            RealismAdapters.ApplyPart(module, packet.State, explicitWrites);
                        }
                    }
                    else if (packet.Kind == CompatibilityKind.ScenarioState)
                    {
                        // Scenario state from another epoch or from a non-leader is discarded.
                        if (packet.Epoch != epoch || packet.Owner != leader) { pending.Remove(item.Key); continue; }
                        var scenario = ScenarioRunner.GetLoadedModules().FirstOrDefault(s => s != null && TypeId(s.GetType()) == packet.ModuleType && scenarioTypes.Contains(s.GetType()));
                        // A scenario that is not loaded yet keeps its packet pending.
                        if (scenario == null) continue; applying = true;
                        if (!scenarioAuthority && !RealismPolicy.AutomaticScenario(scenario.GetType().FullName)) { pending.Remove(item.Key); continue; }
                        try
                        {
                            string hash = StateTree.Hash(packet.State), scope = packet.Key + ":" + scenario.GetInstanceID();
                            if (!lastApplied.TryGetValue(scope, out string previousHash) || previousHash != hash) { RealismAdapters.ApplyScenario(scenario, packet.State); lastApplied[scope] = hash; }
                        }
                        catch { failedScenarioLoads.Add(scenario.GetType()); throw; }
                    }
                    else if (packet.Kind == CompatibilityKind.VesselModuleState)
                    {
                        // Bootstrap packets skip the owner check; others must come from the
                        // current owner, who must be another player.
                        if (!packet.Bootstrap && (!owners.TryGetValue(packet.Vessel, out string owner) || owner != packet.Owner || owner == player)) { pending.Remove(item.Key); continue; }
                        applying = true;
                        if (packet.ModuleType.StartsWith("VM:", StringComparison.Ordinal))
                        {
                            var vessel = FlightGlobals.FindVessel(packet.Vessel); if (vessel == null) continue;
                            var module = vessel.GetComponents<VesselModule>().FirstOrDefault(m => "VM:" + TypeId(m.GetType()) == packet.ModuleType && vesselModules.Contains(m.GetType())); if (module == null) continue;
                            string hash = StateTree.Hash(packet.State), scope = packet.Key + ":" + module.GetInstanceID();
                            if (!lastApplied.TryGetValue(scope, out string previousHash) || previousHash != hash) { AccessTools.Method(module.GetType(), "OnLoad", new[] { typeof(ConfigNode) }).Invoke(module, new object[] { Restore(packet.State) }); lastApplied[scope] = hash; }
                        }
                        else if (!RealismAdapters.ApplyKerbalismVessel(packet)) continue;
                    }
                    // Only fully applied packets advance the ordering that IsFresh checks.
                    ordering.Applied(packet); pending.Remove(item.Key);
                }
                catch (Exception exception) { pending.Remove(item.Key); UnityEngine.Debug.LogWarning("[KerbalTogether] Snapshot apply failed: " + exception.Message); }
                finally { applying = false; }
            }
        }
        /// <summary>
        /// Copies a config node into a SavedNode tree, throwing past depth 32, so at most 33 levels
        /// are captured.
        /// </summary>
        public static SavedNode Capture(ConfigNode node, int depth = 0)
        {
            if (depth > 32) throw new InvalidDataException("Saved node exceeds supported depth.");
            var captured = new SavedNode { Name = node.name };
            foreach (ConfigNode.Value value in node.values) captured.Values.Add(new SavedValue { Name = value.name, Value = value.value });
            foreach (ConfigNode child in node.nodes) captured.Children.Add(Capture(child, depth + 1));
            return captured;
        }
        /// <summary>
        /// Inverse of Capture: rebuilds a ConfigNode with the same names, values and child order.
        /// </summary>
        public static ConfigNode Restore(SavedNode state)
        {
            var node = new ConfigNode(state.Name);
            foreach (SavedValue value in state.Values) node.AddValue(value.Name, value.Value);
            foreach (SavedNode child in state.Children) node.AddNode(Restore(child));
            return node;
        }
        /// <summary>
        /// Assembly short name plus full type name; an assembly Foo with type Bar.Baz gives
        /// Foo:Bar.Baz, which keeps same-named types in different assemblies apart.
        /// </summary>
        static string TypeId(Type type) => type.Assembly.GetName().Name + ":" + type.FullName;

        /// <summary>
        /// Returns to the pre-negotiation state and discards queued incoming packets.
        /// </summary>
        void ResetSession()
        {
            negotiated = false; scenarioAuthority = false; leader = ""; epoch = 0; sequence = 0;
            pending.Clear(); lastSent.Clear(); lastSentAt.Clear(); ordering.Clear(); lastApplied.Clear(); owners.Clear(); failedScenarioLoads.Clear();
            FreeIvaPeerSync.ResetPeers();
            while (incoming.TryDequeue(out _)) { }
        }
        /// <summary>
        /// Removes every patch made under this Harmony id, including the discovery guards, and
        /// clears the static instance only if it is this one.
        /// </summary>
        void OnDestroy()
        {
            bridge?.Dispose(); harmony?.UnpatchAll("KerbalTogether.GenericCompatibility.v1"); if (instance == this) instance = null;
        }
    }
}
