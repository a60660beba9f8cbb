/*
 * Connects this mod to the Luna Multiplayer client and to several realism mods entirely through
 * reflection and Harmony patches, so none of those assemblies are needed at build time. LunaBridge
 * resolves Luna's network state, lock queries, player settings and mod-message channel once in its
 * constructor, and subscribes a receive callback that Dispose later removes. RealismAdapters
 * installs guards that skip simulation ticks on clients that do not own a vessel or the global
 * state, and converts engine, tank, antenna, CoM and scenario data to and from SavedNode trees
 * through GenericCompatibilityLayer. TogetherMenu is the main-menu window that prepares the mod
 * pack, launches the host program and connects through Luna, turning every failure into a status
 * line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HarmonyLib;
using KerbalTogether.Core;
using UnityEngine;

namespace KerbalTogether;

/// <summary>Reflection facade for Luna 0.29.2.  The DLLs are not build references.</summary>
sealed class LunaBridge {
	/// <summary>
	/// Luna's static properties are resolved once but read with a null target on each access, so
	/// Running and Player always reflect Luna's current values.
	/// </summary>
	readonly PropertyInfo networkState, settings, playerName;
	/// <summary>
	/// Lock query instance that serves as the invocation target for both owner lookups.
	/// </summary>
	readonly object query;
	readonly MethodInfo updateOwner, unloadedOwner;
	readonly object api;
	readonly MethodInfo send;
	/// <summary>
	/// The event object and the exact delegate that was added are kept so Dispose can remove that
	/// same delegate.
	/// </summary>
	readonly object modEvent;
	readonly Delegate callback;
	/// <summary>
	/// Searches every loaded assembly and returns the first match, or null when the mod defining
	/// the type is not loaded.
	/// </summary>
	internal static Type Find(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
	/// <summary>
	/// FlattenHierarchy lets a public static Singleton declared on a base class be found; a type
	/// without one throws here.
	/// </summary>
	internal static object Singleton(Type type) => type.GetProperty("Singleton", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)!.GetValue(null);
	/// <summary>
	/// Every lookup is null-forgiving, so a missing Luna member throws during construction, and
	/// subscribing is the last step, so a failed construction leaves no handler attached.
	/// </summary>
	public LunaBridge(Action<string, byte[]> receive) {
		networkState = Find("LmpClient.MainSystem")!.GetProperty("NetworkState")!;
		var lockApi = Find("LmpClient.Systems.Lock.LockSystem")!;
		query = lockApi.GetProperty("LockQuery")!.GetValue(null)!;
		updateOwner = query.GetType().GetMethod("GetUpdateLockOwner")!;
		unloadedOwner = query.GetType().GetMethod("GetUnloadedUpdateLockOwner")!;
		var settingsSystem = Find("LmpClient.Systems.SettingsSys.SettingsSystem")!;
		settings = settingsSystem.GetProperty("CurrentSettings")!;
		playerName = settings.PropertyType.GetProperty("PlayerName")!;
		var modApi = Find("LmpClient.Systems.ModApi.ModApiSystem")!;
		api = Singleton(modApi);
		send = modApi.GetMethod("SendModMessage", new[] { typeof(string), typeof(byte[]), typeof(bool) })!;
		// The event field is still null while Luna initializes; construction then fails with this
		// message instead of a null dereference.
		modEvent = Find("LmpClient.Events.ModApiEvent")!.GetField("onModMessageReceived")!.GetValue(null) ?? throw new InvalidOperationException("Luna events are still initializing.");
		var add = modEvent.GetType().GetMethod("Add")!;
		// Luna's Add expects its own delegate type, so the receive method is rebuilt as that type
		// over the same target.
		callback = Delegate.CreateDelegate(add.GetParameters()[0].ParameterType, receive.Target!, receive.Method)!;
		add.Invoke(modEvent, new object[] { callback });
	}
	/// <summary>
	/// Compares the enum value's name because Luna's enum type cannot be referenced at compile
	/// time.
	/// </summary>
	public bool Running => networkState.GetValue(null)!.ToString() == "Running";
	public string Player => (string)playerName.GetValue(settings.GetValue(null))!;
	/// <summary>
	/// Tries the update lock first and falls back to the unloaded-update lock; null when neither is
	/// held.
	/// </summary>
	public string Owner(Guid vessel) {
		return (string?)updateOwner.Invoke(query, new object[] { vessel }) ?? (string?)unloadedOwner.Invoke(query, new object[] { vessel });
	}
	/// <summary>
	/// Both peers must use this exact channel name for messages to reach each other's receive
	/// callback.
	/// </summary>
	public void Send(CompatibilityPacket packet) => send.Invoke(api, new object[] { "KerbalTogether.Compatibility.v2", packet.Encode(), false });
	/// <summary>
	/// Resolves Luna's connection type on each call rather than caching it.
	/// </summary>
	public void Disconnect(string reason) => Find("LmpClient.Network.NetworkConnection")!.GetMethod("Disconnect")!.Invoke(null, new object[] { reason });
	public void Dispose() => modEvent.GetType().GetMethod("Remove")!.Invoke(modEvent, new[] { callback });
}

/// <summary>
/// Coverage is a readable list of installed adapters and reported errors that grows across Install,
/// CapturePart failures and Report.
/// </summary>
static class RealismAdapters {
	/// <summary>
	/// True only between the Kerbalism FixedUpdate prefix and finalizer, so the IsSimulated
	/// override affects reads made inside that tick and nowhere else.
	/// </summary>
	static bool kerbalismTick;
	public static readonly List<string> Coverage = new();
	static readonly HashSet<string> errors = new();
	/// <summary>
	/// Each adapter is optional: a mod whose type is not loaded is skipped without a report.
	/// </summary>
	public static void Install(Harmony harmony) {
		Patch(harmony, "RealFuels.Ullage.UllageModule", "FixedUpdate", nameof(VesselTick));   // ullage unloaded/simulation state
		Patch(harmony, "RP0.SpaceCenterManagement", "ProgressBuildTime", nameof(GlobalTick)); // construction queue
		Patch(harmony, "RP0.CrewHandler", "Process", nameof(GlobalTick));                    // training
		var kerbalism = LunaBridge.Find("KERBALISM.Kerbalism");
		if (kerbalism != null) {
			var fixedUpdate = AccessTools.Method(kerbalism, "FixedUpdate");
			// A finalizer runs even when FixedUpdate throws, so the tick flag cannot stay set
			// after a failed tick.
			if (fixedUpdate != null) harmony.Patch(fixedUpdate,
				prefix: new HarmonyMethod(typeof(RealismAdapters), nameof(BeginKerbalismTick)),
				finalizer: new HarmonyMethod(typeof(RealismAdapters), nameof(EndKerbalismTick)));
			var vesselData = LunaBridge.Find("KERBALISM.VesselData");
			var simulated = vesselData == null ? null : AccessTools.PropertyGetter(vesselData, "IsSimulated");
			if (simulated != null) harmony.Patch(simulated, postfix: new HarmonyMethod(typeof(RealismAdapters), nameof(KerbalismVesselAuthority)));
			var storm = LunaBridge.Find("KERBALISM.Storm");
			var stormUpdate = storm == null ? null : AccessTools.Method(storm, "Update", new[] { typeof(CelestialBody), typeof(double) });
			if (stormUpdate != null) harmony.Patch(stormUpdate, prefix: new HarmonyMethod(typeof(RealismAdapters), nameof(GlobalTick)));
			Coverage.Add("Kerbalism: vessel simulation ownership, per-vessel database snapshots, global saved data and local-UI-preserving reload.");
		}
		// These entries only record that the type exists; the actual handling is in CapturePart
		// and ApplyPart.
		foreach (var known in new[] { "RealFuels.ModuleEnginesRF", "RealFuels.Tanks.ModuleFuelTanks", "RealAntennas.ModuleRealAntenna", "RealismOverhaul.AdjustableCoMShifter" })
			if (LunaBridge.Find(known) != null) Coverage.Add(known + ": specific saved-state/derived-state adapter installed.");
	}
	/// <summary>
	/// An absent type returns silently, a missing method or Harmony failure is reported, and the
	/// coverage line is added only after a successful patch.
	/// </summary>
	static void Patch(Harmony harmony, string typeName, string methodName, string prefix) {
		var type = LunaBridge.Find(typeName); if (type == null) return;
		var method = AccessTools.Method(type, methodName);
		if (method == null) { Report(typeName, "Expected simulation method unavailable: " + methodName); return; }
		try {
			harmony.Patch(method, prefix: new HarmonyMethod(typeof(RealismAdapters), prefix));
			Coverage.Add(typeName + "." + methodName + ": authority guard");
		} catch (Exception exc) { Report(typeName, exc.Message); }
	}
	/// <summary>
	/// A Harmony prefix returning false skips the original; the original runs when the layer is
	/// inactive, the module has no Vessel component, or this client owns the vessel.
	/// </summary>
	public static bool VesselTick(VesselModule __instance) {
		var vessel = __instance.GetComponent<Vessel>();
		return !GenericCompatibilityLayer.Active || vessel == null || GenericCompatibilityLayer.OwnsVessel(vessel.id);
	}
	/// <summary>
	/// Construction, training and storm updates run only on the global writer while the layer is
	/// active.
	/// </summary>
	public static bool GlobalTick() => !GenericCompatibilityLayer.Active || GenericCompatibilityLayer.IsGlobalWriter;
	public static void BeginKerbalismTick() => kerbalismTick = GenericCompatibilityLayer.Active;
	/// <summary>
	/// Returning the received exception makes Harmony rethrow it unchanged after clearing the flag.
	/// </summary>
	public static Exception? EndKerbalismTick(Exception? __exception) { kerbalismTick = false; return __exception; }
	/// <summary>
	/// Can only turn true into false: a vessel Kerbalism would simulate is simulated here only if
	/// this client owns it, and a false result is never changed.
	/// </summary>
	public static void KerbalismVesselAuthority(object __instance, ref bool __result) {
		if (!kerbalismTick || !__result) return;
		var id = (Guid)__instance.GetType().GetProperty("VesselId")!.GetValue(__instance)!;
		__result = GenericCompatibilityLayer.OwnsVessel(id);
	}

	/// <summary>
	/// Adds child nodes for state that generic field comparison misses; the engine check uses Is so
	/// subclasses match, the others require the exact full name.
	/// </summary>
	public static void CapturePart(PartModule module, SavedNode state) {
		var type = module.GetType(); var name = type.FullName;
		if (Is(type, "RealFuels.ModuleEnginesRF")) {
			var set = AccessTools.Field(type, "ullageSet")?.GetValue(module);
			if (set != null) { var node = new ConfigNode("Ullage"); Invoke(set, "Save", new[] { typeof(ConfigNode) }, node); state.Children.Add(GenericCompatibilityLayer.Capture(node)); }
		}
		if (name == "RealAntennas.ModuleRealAntenna") {
			// RealAntennas rebuilds this node while saving/syncing.  Generic field
			// comparison would see that self-inflicted save and create a feedback loop.
			var saved = new ConfigNode("MODULE"); module.Save(saved);
			foreach (ConfigNode child in saved.nodes) if (child.name == "TARGET") state.Children.Add(GenericCompatibilityLayer.Capture(child));
			// Stores "True" or "False" so ApplyPart can tell an explicitly absent target apart
			// from a capture without this key.
			StateTree.Set(state, "$targetPresent", saved.HasNode("TARGET").ToString());
		}
		if (name == "RealFuels.Tanks.ModuleFuelTanks") {
			// One TANK child is captured per dictionary entry, whatever its key.
			if (AccessTools.Field(type, "tanksDict")?.GetValue(module) is System.Collections.IDictionary tanks)
				foreach (System.Collections.DictionaryEntry entry in tanks) { var node = new ConfigNode("TANK"); Invoke(entry.Value!, "Save", new[] { typeof(ConfigNode) }, node); state.Children.Add(GenericCompatibilityLayer.Capture(node)); }
		}
	}
	/// <summary>
	/// changed holds the names of fields that differed; each branch reruns the mod's own
	/// recalculation so derived state follows the loaded fields.
	/// </summary>
	public static void ApplyPart(PartModule module, SavedNode state, ISet<string> changed) {
		var type = module.GetType(); var name = type.FullName;
		// Reapplies the stored configuration name when any configuration-defining field changed,
		// passing false as the second argument.
		if (Is(type, "RealFuels.ModuleEngineConfigsBase") && changed.Any(f => f is "configuration" or "techLevel" or "activePatchName")) {
			var configuration = (string)AccessTools.Field(type, "configuration").GetValue(module)!;
			Invoke(module, "SetConfiguration", new[] { typeof(string), typeof(bool) }, configuration, false);
		}
		if (Is(type, "RealFuels.ModuleEnginesRF")) {
			var set = AccessTools.Field(type, "ullageSet")?.GetValue(module); var node = state.Children.FirstOrDefault(n => n.Name == "Ullage");
			// Needs both a local ullage set and a received Ullage node; otherwise ullage is left
			// untouched.
			if (set != null && node != null) Invoke(set, "Load", new[] { typeof(ConfigNode) }, GenericCompatibilityLayer.Restore(node));
		}
		if (name == "RealFuels.Tanks.ModuleFuelTanks") {
			// A volume-related change reloads the whole module from the restored state renamed
			// MODULE, before the per-tank pass so tank amounts set below are not overwritten by
			// it.
			if (changed.Any(f => f is "type" or "volume" or "totalVolume" or "utilization")) { var node = GenericCompatibilityLayer.Restore(state); node.name = "MODULE"; module.Load(node); }
			if (AccessTools.Field(type, "tanksDict")?.GetValue(module) is System.Collections.IDictionary tanks)
				foreach (var declared in state.Children.Where(n => n.Name == "TANK")) {
					var tankName = StateTree.Value(declared, "name");
					// Tanks that do not exist locally are skipped; no tank is ever created here.
					if (tankName == null || !tanks.Contains(tankName)) continue; var tank = tanks[tankName]!;
					Invoke(tank, "Load", new[] { typeof(ConfigNode) }, GenericCompatibilityLayer.Restore(declared));
					// RF resets these mutable fields in Load; the protected properties are the supported API.
					if (double.TryParse(StateTree.Value(declared, "maxAmount"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var max)) tank.GetType().GetProperty("maxAmount")!.SetValue(tank, max);
					if (double.TryParse(StateTree.Value(declared, "amount"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var amount)) tank.GetType().GetProperty("amount")!.SetValue(tank, amount);
				}
		}
		if (name == "RealAntennas.ModuleRealAntenna") {
			// Any changed field triggers a recalculation, even if it is unrelated to targeting.
			if (changed.Count > 0) Invoke(module, "RecalculateFields", Type.EmptyTypes);
			var antenna = AccessTools.Field(type, "RAAntenna")!.GetValue(module);
			if (antenna != null) {
				var targetNode = state.Children.FirstOrDefault(n => n.Name == "TARGET");
				var target = type.GetProperty("Target")!;
				var current = target.GetValue(module);
				if (targetNode != null) {
					var saved = new ConfigNode("MODULE"); module.Save(saved);
					var configured = saved.GetNode("TARGET");
					// The target is rebuilt only when the local module has none or its captured
					// hash differs from the received one, so an equal target object is not
					// replaced.
					if (configured == null || StateTree.Hash(GenericCompatibilityLayer.Capture(configured)) != StateTree.Hash(targetNode)) {
						var load = LunaBridge.Find("RealAntennas.Targeting.AntennaTarget")!.GetMethod("LoadFromConfig", BindingFlags.Public | BindingFlags.Static)!;
						target.SetValue(module, load.Invoke(null, new object[] { GenericCompatibilityLayer.Restore(targetNode), antenna }));
					}
				} else if (StateTree.Value(state, "$targetPresent") == "False" && current != null) {
					// Cleared only when the sender explicitly recorded "False"; if the key is
					// missing, the local target is kept.
					target.SetValue(module, null);
					// A Unity object target is also destroyed, since dropping the reference alone
					// would leave it alive.
					if (current is UnityEngine.Object unity) UnityEngine.Object.Destroy(unity);
				}
			}
		}
		// Any change re-fires the descent-mode handler with the module's current IsDescentMode
		// value.
		if (name == "RealismOverhaul.AdjustableCoMShifter" && changed.Count > 0)
			Invoke(module, "DescentModeChanged", new[] { typeof(bool) }, AccessTools.Field(type, "IsDescentMode").GetValue(module));
	}
	/// <summary>
	/// The node is named after the scenario's short type name, and Save fills it before capture.
	/// </summary>
	public static SavedNode CaptureScenario(ScenarioModule scenario) {
		var node = new ConfigNode(scenario.GetType().Name);
		scenario.Save(node);
		if (scenario.GetType().FullName == "KERBALISM.Kerbalism") {
			// Vessel/kerbal databases are exchanged per vessel below.  UI saved
			// state remains local; replaying another client's preferences would
			// make the scenario hash look changed even when spacecraft are equal.
			node.RemoveNodes("vessels2"); node.RemoveNodes("kerbals"); node.RemoveNodes("ui");
		}
		return GenericCompatibilityLayer.Capture(node);
	}
	/// <summary>
	/// Chooses one of three load paths: Kerbalism's database, RP0's object loader, or the
	/// scenario's own Load.
	/// </summary>
	public static void ApplyScenario(ScenarioModule scenario, SavedNode saved) {
		var type = scenario.GetType(); var node = GenericCompatibilityLayer.Restore(saved);
		if (type.FullName == "KERBALISM.Kerbalism") {
			// DB.Load resets the global UI/database singleton.  Save first, merge only
			// replicated global sections, then load the restored object back.
			var db = LunaBridge.Find("KERBALISM.DB")!;
			var current = new ConfigNode(type.Name);
			db.GetMethod("Save")!.Invoke(null, new object[] { current });
			// Restores the local sections that CaptureScenario stripped, so DB.Load does not wipe
			// local vessel, kerbal or UI data.
			foreach (var section in new[] { "vessels2", "kerbals", "ui" }) if (current.HasNode(section)) node.AddNode(current.GetNode(section));
			db.GetMethod("Load")!.Invoke(null, new object[] { node });
			// Kerbalism's load does not refresh these negative caches. New vessels
			// received after DB.vessels changed can otherwise look non-whitelisted.
			foreach (var cache in new[] { "KERBALISM.Cache", "KERBALISM.ResourceCache" })
				LunaBridge.Find(cache)?.GetMethod("Clear", BindingFlags.Static | BindingFlags.Public)?.Invoke(null, null);
		} else if (type.FullName.StartsWith("RP0.", StringComparison.Ordinal)) {
			// RP0 applies the complete supported KSP persistence object instead of
			// blindly writing its private item fields on top of existing objects.
			ConfigNode.LoadObjectFromConfig(scenario, node);
			if (type.FullName == "RP0.SpaceCenterManagement") {
				// RP0 builds the active building overlay during OnLoad.  The saved
				// fields arrive afterwards and would otherwise meter/show the old KSC.
				AccessTools.Method(type, "SetActiveKSCToRSS")?.Invoke(scenario, null);
				// RP0.LCEfficiency caches SpaceCenterManagement levels in each LaunchSite.
				var lcEfficiency = LunaBridge.Find("RP0.LCEfficiency");
				// Each post-load refresh runs only if that RP0 method exists.
				if (lcEfficiency != null) AccessTools.Method(lcEfficiency, "RelinkAll")?.Invoke(null, null);
			}
		} else scenario.Load(node);
	}

	/// <summary>
	/// Returns null when Kerbalism or its data accessor is absent, the vessel has no proto-vessel,
	/// or Kerbalism holds no data for it.
	/// </summary>
	public static CompatibilityPacket? CaptureKerbalismVessel(Vessel vessel) {
		var db = LunaBridge.Find("KERBALISM.DB");
		if (db == null || vessel.protoVessel == null) return null;
		var method = db.GetMethod("KerbalismData", new[] { typeof(Vessel) });
		if (method == null) return null;
		var data = method.Invoke(null, new object[] { vessel });
		if (data == null) return null;
		// Keep the complete Kerbalism relationship: spacecraft and crew.
		var state = new SavedNode { Name = "KerbalismVessel" };
		// Naming the node with the vessel id lets ApplyKerbalismVessel find it through
		// packet.Vessel.ToString().
		var node = new ConfigNode(vessel.id.ToString()); Invoke(data, "Save", new[] { typeof(ConfigNode) }, node);
		state.Children.Add(GenericCompatibilityLayer.Capture(node));
		var kerbals = new SavedNode { Name = "kerbals" };
		foreach (var crew in vessel.GetVesselCrew()) {
			// Spaces become "___" in node names and are turned back on apply, for example "First
			// Last" becomes "First___Last".
			var crewNode = new ConfigNode(crew.name.Replace(" ", "___"));
			Invoke(db.GetMethod("Kerbal")!.Invoke(null, new object[] { crew.name })!, "Save", new[] { typeof(ConfigNode) }, crewNode);
			kerbals.Children.Add(GenericCompatibilityLayer.Capture(crewNode));
		}
		state.Children.Add(kerbals);
		return new CompatibilityPacket { Kind = CompatibilityKind.VesselModuleState, Vessel = vessel.id, ModuleType = "KERBALISM:DB", State = state };
	}

	// Kerbalism has no supported public mutation API for remote databases.  This
	// narrow hook is part of the compatibility adapter and is keyed by vessel.
	public static bool ApplyKerbalismVessel(CompatibilityPacket packet) {
		// Packets for other module types pass through as true without changes.
		if (packet.ModuleType != "KERBALISM:DB") return true;
		var vessel = FlightGlobals.FindVessel(packet.Vessel);
		// The only false result: the vessel or its proto-vessel is not present locally; every
		// other exit returns true, even when nothing was written.
		if (vessel?.protoVessel == null) return false;
		var db = LunaBridge.Find("KERBALISM.DB");
		var vesselDataType = LunaBridge.Find("KERBALISM.VesselData");
		var kerbalType = LunaBridge.Find("KERBALISM.KerbalData");
		if (db == null || vesselDataType == null) return true;
		var vesselNode = packet.State.Children.FirstOrDefault(n => n.Name == packet.Vessel.ToString());
		if (vesselNode == null) return true;
		var vessels = AccessTools.Field(db, "vessels")?.GetValue(null) as System.Collections.IDictionary
			?? throw new MissingFieldException("Kerbalism vessel database API has changed.");
		// Replaces the whole VesselData entry, built from the local proto-vessel and the received
		// node, instead of patching its fields.
		vessels[packet.Vessel] = Activator.CreateInstance(vesselDataType, vessel.protoVessel, GenericCompatibilityLayer.Restore(vesselNode))!;
		var kerbals = AccessTools.Field(db, "kerbals")?.GetValue(null) as System.Collections.IDictionary;
		var crewState = packet.State.Children.FirstOrDefault(n => n.Name == "kerbals");
		// Crew entries are written only when the dictionary, the KerbalData type and the kerbals
		// node are all present, overwriting by restored name.
		if (kerbals != null && kerbalType != null && crewState != null)
			foreach (var child in crewState.Children)
				kerbals[child.Name.Replace("___", " ")] = Activator.CreateInstance(kerbalType, GenericCompatibilityLayer.Restore(child))!;
		return true;
	}

	/// <summary>
	/// Walks up the base-type chain, so subclasses of the named type also match; the loop ends
	/// after object's null base.
	/// </summary>
	static bool Is(Type type, string name) { for (; type != null; type = type.BaseType!) if (type.FullName == name) return true; return false; }
	/// <summary>
	/// Requires an exact parameter-type match and throws MissingMethodException otherwise;
	/// exceptions thrown by the target arrive wrapped in TargetInvocationException.
	/// </summary>
	static void Invoke(object target, string name, Type[] arguments, params object?[] values) => (AccessTools.Method(target.GetType(), name, arguments) ?? throw new MissingMethodException(target.GetType().FullName, name)).Invoke(target, values);
	/// <summary>
	/// Identical adapter and reason pairs are recorded and logged once per session, however often
	/// they recur.
	/// </summary>
	public static void Report(string adapter, string reason) {
		// Realism snapshots can be retried very frequently.  Keep a single
		// actionable diagnosis and surface its already-bounded message.
		var message = adapter + ": " + reason; if (!errors.Add(message)) return;
		Coverage.Add("API/state error: " + message); Debug.LogWarning("[KerbalTogether] " + message);
	}
}

/// <summary>
/// Created each time the main menu loads, because the second attribute argument is false.
/// </summary>
[KSPAddon(KSPAddon.Startup.MainMenu, false)]
public sealed class TogetherMenu : MonoBehaviour {
	/// <summary>
	/// Window geometry and form defaults: loopback address, port 8800 and an empty password.
	/// </summary>
	Rect rect = new(30, 180, 440, 340); string address = "127.0.0.1", port = "8800", password = "";
	string status = "Prepare the pack after KSP finishes loading, then host.";
	bool show = true; string root = "";
	/// <summary>
	/// The KSP root is captured once and used for both the host executable and session.xml paths.
	/// </summary>
	void Start() => root = KSPUtil.ApplicationRootPath;
	/// <summary>
	/// The toggle button sits outside the window; the fixed window id keeps GUILayout treating it
	/// as the same window between frames.
	/// </summary>
	void OnGUI() { if (GUI.Button(new Rect(30, 145, 150, 28), "Kerbal Together")) show = !show; if (show) rect = GUILayout.Window(19408800, rect, Draw, "Kerbal Together"); }
	void Draw(int id) {
		GUILayout.Label("Local hosting • Luna Multiplayer 0.29.2");
		if (GUILayout.Button("Prepare mod pack (loaded parts + resources)")) Run(Prepare);
		if (GUILayout.Button("Host / pack diagnostics")) Run(() => {
			var host = Path.Combine(root, "KerbalTogether.Host.exe");
			if (!File.Exists(host)) throw new FileNotFoundException("Install KerbalTogether.Host.exe and KerbalTogether.Server.exe into your KSP root folder.");
			// Trailing separators are trimmed so a trailing backslash cannot escape the closing
			// quote under Windows argument parsing.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(host, "\"" + root.TrimEnd('\\', '/') + "\"") { UseShellExecute = true });
			status = "Hosting window opened. Set a password and click Host game.";
		});
		GUILayout.Label("Address (IPv4, IPv6 or hostname)");
		address = GUILayout.TextField(address);
		GUILayout.BeginHorizontal(); GUILayout.Label("Port"); port = GUILayout.TextField(port); GUILayout.EndHorizontal();
		GUILayout.Label("Session password"); password = GUILayout.PasswordField(password, '*');
		if (GUILayout.Button("Join my hosted game")) Run(() => {
			// Ready, ProcessId and Port must all be present and parsable; otherwise the
			// dereference or Parse throws and Run shows that message.
			var session = XDocument.Load(Path.Combine(root, "GameData", "KerbalTogether", "PluginData", "session.xml")).Root!;
			if (!bool.Parse(session.Element("Ready")!.Value)) throw new InvalidOperationException("Start hosting first.");
			// GetProcessById throws when no process has that id, and HasExited catches one that
			// has exited but can still be opened.
			using (var process = System.Diagnostics.Process.GetProcessById(int.Parse(session.Element("ProcessId")!.Value))) {
				if (process.HasExited) throw new InvalidOperationException("Hosting process has stopped.");
			}
			// Always joins through loopback, using the port from session.xml rather than the port
			// field.
			Connect("127.0.0.1", int.Parse(session.Element("Port")!.Value));
		});
		if (GUILayout.Button("Join address")) Run(() => {
			if (!int.TryParse(port, out var value) || value < 1 || value > 65535) throw new ArgumentException("Port must be 1–65535.");
			// Whitespace is trimmed before brackets, so " [::1] " becomes "::1", a bare IPv6
			// literal.
			Connect(address.Trim().Trim('[', ']'), value);
		});
		GUILayout.Label("If direct connect fails, use Luna's server browser for NAT punch-through. Compare the host's pack in the hosting window first.");
		GUILayout.Label(status); GUILayout.Label(GenericCompatibilityLayer.Status); GUILayout.Label(FreeIvaPeerSync.Status);
		GUI.DragWindow();
	}
	/// <summary>
	/// Same assembly search as LunaBridge.Find, but a missing type throws an installation hint that
	/// Run shows as status.
	/// </summary>
	static Type LunaType(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null) ?? throw new InvalidOperationException("Install Luna Multiplayer 0.29.2 and Harmony through CKAN, then restart KSP.");
	void Prepare() {
		// GenerateModControlFile(true) hashes the parts/resources that are loaded right now.
		var sys = LunaType("LmpClient.Systems.Mod.ModSystem");
		var singleton = sys.GetProperty("Singleton", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)!.GetValue(null);
		sys.GetMethod("GenerateModControlFile")!.Invoke(singleton, new object[] { true });
		status = "Pack prepared using loaded parts/resources. Host will require exact plugin hashes. Compare CFG files in the hosting window.";
	}
	void Connect(string host, int gamePort) {
		// Sends the password typed in the form with the host and port.
		LunaType("LmpClient.Network.NetworkConnection").GetMethod("ConnectToServer", new[] { typeof(string), typeof(int), typeof(string) })!.Invoke(null, new object[] { host, gamePort, password });
		status = "Connecting via Luna. If rejected, check its mod-control report and compare pack manifests.";
	}
	/// <summary>
	/// Reflection failures are unwrapped so the status shows the inner message, while the full
	/// exception goes to the log.
	/// </summary>
	void Run(Action action) { try { action(); } catch (Exception exc) { status = exc is System.Reflection.TargetInvocationException && exc.InnerException != null ? exc.InnerException.Message : exc.Message; Debug.LogError("[KerbalTogether] " + exc); } }
}
