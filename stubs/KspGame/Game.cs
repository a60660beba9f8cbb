// Stand-in for Kerbal Space Program itself, not KSP: the program that loads the plug-ins installed under <root>/GameData,
// creates the [KSPAddon] classes of each scene as KSP does, runs frames and takes a player's actions, one a line:
//   click LABEL | type N TEXT | screen | flight NAME MODULE... | set MODULE FIELD VALUE | show | iva KERBAL | seat | wait SECONDS | menu | quit
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace KspGame
{
    public sealed class Game
    {
        public const float Step = 0.02f;
        readonly List<Type> types;
        readonly HashSet<Type> made = new HashSet<Type>();

        public Game(string root)
        {
            KSPUtil.ApplicationRootPath = root;
            string gameData = Path.Combine(root, "GameData");
            if (Directory.Exists(gameData))
                foreach (var file in Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == AssemblyName.GetAssemblyName(file).Name)) Assembly.LoadFrom(file);
            types = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == "Assembly-CSharp"))
                .SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
            // The game goes straight to the main menu after one frame, with no loading screen or
            // other start-up scenes in between.
            Scene(KSPAddon.Startup.Instantly); Scene(KSPAddon.Startup.MainMenu);
            Engine.Frame(Step);
        }

        /// <summary>Ends the scene and starts another, with its add-ons.</summary>
        void Scene(KSPAddon.Startup scene)
        {
            EndScene(false);
            HighLogic.LoadedSceneIsFlight = scene == KSPAddon.Startup.Flight;
            foreach (var type in types)
                if (type.GetCustomAttribute<KSPAddon>() is KSPAddon addon && addon.startup == scene && (!addon.once || made.Add(type))) new GameObject(type.Name).AddComponent(type);
        }

        public string Act(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length < 2 ? "" : line.Trim().Substring(words[0].Length + 1);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null: return "";
                    case "click":
                        GUI.PendingClick = rest; Engine.Frame(Step);
                        bool clicked = GUI.PendingClick == null; GUI.PendingClick = null;
                        if (!clicked) return "No button " + rest + "\n";
                        Engine.Frame(Step);
                        return Act("screen");
                    case "type": GUI.Typed[int.Parse(words[1])] = rest.Substring(words[1].Length).TrimStart(); Engine.Frame(Step); return "";
                    case "screen": return string.Join("\n", GUI.Screen) + "\n";
                    case "flight": Flight(words[1], words.Skip(2)); return "Flying " + words[1] + " " + FlightGlobals.ActiveVessel.id + "\n";
                    case "set": Set(words[1], words[2], string.Join(" ", words.Skip(3))); return "";
                    case "show": return Show();
                    case "iva": Iva(rest); return "";
                    case "seat": FreeIva("ReturnToSeat"); return "";
                    case "wait": for (int frames = (int)(float.Parse(words[1], CultureInfo.InvariantCulture) / Step); frames > 0; frames--) { Thread.Sleep(20); Engine.Frame(Step); } return "";
                    case "menu": Scene(KSPAddon.Startup.MainMenu); Engine.Frame(Step); return "";
                    default: return "Unknown action " + words[0] + "\n";
                }
            }
            catch (Exception exception) { return "Cannot " + line + ": " + (exception.InnerException ?? exception).Message + "\n"; }
        }

        /// <summary>The flight scene with one vessel: a crewed part with an interior, then a part per module. Its ids come from its name.</summary>
        void Flight(string name, IEnumerable<string> moduleNames)
        {
            var modules = moduleNames.Select(n => types.FirstOrDefault(t => typeof(PartModule).IsAssignableFrom(t) && (t.Name == n || t.FullName == n)) ?? throw new ArgumentException("no part module " + n)).ToList();
            Scene(KSPAddon.Startup.Flight);
            var cameras = new GameObject("Cameras"); cameras.AddComponent<CameraManager>(); cameras.AddComponent<InternalCamera>();
            // Every non-abstract ScenarioModule type found is started in flight, whereas KSP
            // chooses which scenarios to load.
            foreach (var type in types.Where(t => typeof(ScenarioModule).IsAssignableFrom(t))) ScenarioRunner.GetLoadedModules().Add((ScenarioModule)new GameObject(type.Name).AddComponent(type));
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(name));
            var vessel = new GameObject(name).AddComponent<Vessel>();
            // The id is the MD5 of the name, so the same name always gives the same vessel id. KSP
            // instead gives a new vessel a new random Guid.
            vessel.id = new Guid(hash); vessel.vesselName = name; vessel.loaded = true; vessel.protoVessel = new ProtoVessel { vesselID = vessel.id, vesselRef = vessel };
            Part AddPart(string partName)
            {
                var part = new GameObject(partName).AddComponent<Part>();
                // Flight ids are the first four hash bytes plus the part's index, wrapping on
                // overflow, rather than ids handed out by KSP.
                part.transform.SetParent(vessel.transform, false); part.vessel = vessel; part.flightID = unchecked(BitConverter.ToUInt32(hash, 0) + (uint)vessel.parts.Count);
                vessel.parts.Add(part);
                return part;
            }
            var cabin = AddPart("Cabin");
            cabin.internalModel = new GameObject("Interior").AddComponent<InternalModel>(); cabin.internalModel.transform.SetParent(cabin.transform, false);
            var kerbal = new GameObject("Jebediah Kerman").AddComponent<Kerbal>();
            kerbal.transform.SetParent(cabin.internalModel.transform, false); kerbal.transform.localPosition = new Vector3(0, 0, 0.5f); kerbal.InPart = cabin;
            kerbal.eyeTransform = Child(kerbal.transform, "eye", new Vector3(0, 0.6f, 0)).transform;
            Child(kerbal.transform, "body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            var helmet = Child(kerbal.transform, "helmet", new Vector3(0, 0.6f, 0)); helmet.AddComponent<MeshFilter>(); helmet.AddComponent<MeshRenderer>();
            kerbal.protoCrewMember = new ProtoCrewMember { name = kerbal.name, KerbalRef = kerbal }; cabin.protoModuleCrew.Add(kerbal.protoCrewMember);
            foreach (var type in modules)
            {
                var part = AddPart(type.Name);
                var module = (PartModule)part.gameObject.AddComponent(type); module.part = part; module.vessel = vessel; part.Modules.Add(module);
            }
            foreach (var type in types.Where(t => typeof(VesselModule).IsAssignableFrom(t))) vessel.gameObject.AddComponent(type);
            FlightGlobals.Vessels.Add(vessel); FlightGlobals.ActiveVessel = vessel;
            Engine.Frame(Step);
        }

        static GameObject Child(Transform parent, string name, Vector3 at)
        {
            var child = new GameObject(name); child.transform.SetParent(parent, false); child.transform.localPosition = at;
            return child;
        }

        void Set(string moduleName, string fieldName, string value)
        {
            var module = FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Modules).First(m => m.GetType().Name == moduleName || m.GetType().FullName == moduleName);
            var field = module.GetType().GetField(fieldName) ?? throw new ArgumentException("no field " + fieldName);
            field.SetValue(module, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, value) : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            Engine.Frame(Step);
        }

        string Show()
        {
            var text = new StringBuilder();
            foreach (var vessel in FlightGlobals.Vessels)
            {
                text.AppendLine("VESSEL " + vessel.vesselName + " " + vessel.id);
                foreach (var part in vessel.parts)
                {
                    foreach (var module in part.Modules) { var node = new ConfigNode("MODULE"); module.Save(node); text.AppendLine("  " + node); }
                    if (part.internalModel != null) text.AppendLine("  INTERIOR " + string.Join(", ", part.internalModel.transform.Cast<Transform>().Select(t => t.name)));
                }
                foreach (var module in vessel.GetComponents<VesselModule>())
                {
                    var node = new ConfigNode(module.GetType().Name); typeof(VesselModule).GetMethod("OnSave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(module, new object[] { node });
                    text.AppendLine("  VESSELMODULE " + node);
                }
            }
            foreach (var scenario in ScenarioRunner.GetLoadedModules()) { var node = new ConfigNode(scenario.GetType().FullName); scenario.Save(node); text.AppendLine("SCENARIO " + node); }
            return text.ToString();
        }

        /// <summary>The IVA view of a kerbal of the active vessel; with FreeIVA installed, the kerbal leaves its seat.</summary>
        void Iva(string kerbalName)
        {
            var kerbal = FlightGlobals.ActiveVessel.GetVesselCrew().First(c => c.name == kerbalName).KerbalRef;
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.IVA; CameraManager.Instance.IVACameraActiveKerbal = kerbal;
            InternalCamera.Instance.transform.SetPositionAndRotation(kerbal.eyeTransform.position, kerbal.eyeTransform.rotation);
            if (types.Any(t => t.FullName == "FreeIva.KerbalIvaAddon")) FreeIva("Unbuckle");
            Engine.Frame(Step);
        }

        void FreeIva(string method)
        {
            var addon = types.FirstOrDefault(t => t.FullName == "FreeIva.KerbalIvaAddon")?.GetProperty("Instance").GetValue(null) ?? throw new InvalidOperationException("FreeIVA is not running.");
            addon.GetType().GetMethod(method).Invoke(addon, null);
            Engine.Frame(Step);
        }

        static void EndScene(bool everything)
        {
            Engine.ClearScene(everything);
            FlightGlobals.Vessels.Clear(); FlightGlobals.ActiveVessel = null; ScenarioRunner.GetLoadedModules().Clear();
        }

        /// <summary>Closes the game: every object goes, as when KSP quits.</summary>
        public void Quit() => EndScene(true);
    }

    public static class Program
    {
        /// <summary>Usage: dotnet game/KspGame.dll -player NAME, then one action a line on standard input.</summary>
        public static void Main()
        {
            var game = new Game(AppContext.BaseDirectory);
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            Console.Write(game.Act("screen"));
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out var line, 20)) { if (line.Trim() == "quit") break; Console.Write(game.Act(line)); }
                else Engine.Frame(Game.Step);
            }
            game.Quit();
        }
    }
}
