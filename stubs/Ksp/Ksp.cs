// Stand-in for Kerbal Space Program's own API (Assembly-CSharp), not KSP: only the types and members that Kerbal Together,
// the mod stand-ins and the game stand-in call. Modules save and load their [KSPField(isPersistant = true)] fields through ConfigNode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    /// <summary>
    /// This stub has only three of KSP's startup scenes; KSP also has others, such as the space
    /// centre and the editors.
    /// </summary>
    public enum Startup { Instantly, MainMenu, Flight }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class KSPField : Attribute
{
    public bool isPersistant;
}

/// <summary>Marks a field that ConfigNode.LoadObjectFromConfig and CreateConfigFromObject carry.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class Persistent : Attribute { }

public class ConfigNode
{
    public sealed class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();
    public ConfigNode(string name = "") => this.name = name;
    public void AddValue(string name, object value) => values.Add(new Value(name, value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture)));
    public string GetValue(string name) => values.FirstOrDefault(v => v.name == name)?.value;
    public bool TryGetValue(string name, ref double value)
    {
        if (!double.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));
    public bool HasNode(string name) => nodes.Any(n => n.name == name);
    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();
    public void RemoveNodes(string name) => nodes.RemoveAll(n => n.name == name);
    public static bool LoadObjectFromConfig(object target, ConfigNode node) { Load(target, node, f => f.IsDefined(typeof(Persistent))); return true; }
    public static ConfigNode CreateConfigFromObject(object target, ConfigNode node) { Save(target, node, f => f.IsDefined(typeof(Persistent))); return node; }
    internal static bool KspPersistent(FieldInfo field) => field.GetCustomAttribute<KSPField>()?.isPersistant == true;

    internal static void Save(object target, ConfigNode node, Func<FieldInfo, bool> carried)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(carried)) node.AddValue(field.Name, field.GetValue(target));
    }

    internal static void Load(object target, ConfigNode node, Func<FieldInfo, bool> carried)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(carried))
        {
            string text = node.GetValue(field.Name);
            // This stub parses only enums and the types that Convert.ChangeType handles. A field
            // such as a Vector3, which KSP reads, is skipped here with a warning.
            try { if (text != null) field.SetValue(target, field.FieldType.IsEnum ? Enum.Parse(field.FieldType, text) : Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture)); }
            catch (InvalidCastException) { Debug.LogWarning("No ConfigNode parser for " + field.FieldType.Name + " " + field.Name); }
        }
    }

    /// <summary>
    /// This stub prints one line with semicolons, unlike KSP, whose ConfigNode text puts each value
    /// and brace on its own line.
    /// </summary>
    public override string ToString()
    {
        var text = new StringBuilder(name + " {");
        foreach (var value in values) text.Append(" " + value.name + " = " + value.value + ";");
        foreach (var node in nodes) text.Append(" " + node);
        return text.Append(" }").ToString();
    }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel;
    public void Save(ConfigNode node) { node.AddValue("name", GetType().Name); ConfigNode.Save(this, node, ConfigNode.KspPersistent); OnSave(node); }
    public void Load(ConfigNode node) { ConfigNode.Load(this, node, ConfigNode.KspPersistent); OnLoad(node); }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnLoad(ConfigNode node) { }
}

public class ScenarioModule : MonoBehaviour
{
    public void Save(ConfigNode node) { ConfigNode.Save(this, node, ConfigNode.KspPersistent); OnSave(node); }
    public void Load(ConfigNode node) { ConfigNode.Load(this, node, ConfigNode.KspPersistent); OnLoad(node); }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnLoad(ConfigNode node) { }
}

public class VesselModule : MonoBehaviour
{
    protected virtual void OnSave(ConfigNode node) { }
    protected virtual void OnLoad(ConfigNode node) { }
}

public static class KSPUtil
{
    /// <summary>
    /// This is empty until the game stub sets it; in KSP it is the game's install folder.
    /// </summary>
    public static string ApplicationRootPath = "";
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight, LoadedSceneIsEditor;
}

public static class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static Vessel FindVessel(Guid id) => Vessels.FirstOrDefault(v => v.id == id);
}

public static class ScenarioRunner
{
    static readonly List<ScenarioModule> modules = new List<ScenarioModule>();
    /// <summary>The scenarios of the current scene; the game adds them and clears the list when the scene ends.</summary>
    public static List<ScenarioModule> GetLoadedModules() => modules;
}

public class Vessel : MonoBehaviour
{
    public Guid id;
    public string vesselName;
    public bool loaded;
    public List<Part> parts = new List<Part>();
    public ProtoVessel protoVessel;
    public List<ProtoCrewMember> GetVesselCrew() => parts.SelectMany(p => p.protoModuleCrew).ToList();
}

public class Part : MonoBehaviour
{
    public uint flightID;
    public Vessel vessel;
    public List<PartModule> Modules = new List<PartModule>();
    public InternalModel internalModel;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
}

public class ProtoVessel
{
    public Guid vesselID;
    public Vessel vesselRef;
}

public class ProtoCrewMember
{
    public string name;
    public Kerbal KerbalRef;
}

public class Kerbal : MonoBehaviour
{
    public ProtoCrewMember protoCrewMember;
    public Part InPart;
    public Transform eyeTransform;
}

public class InternalModel : MonoBehaviour { }

public class InternalCamera : MonoBehaviour
{
    public static InternalCamera Instance;
    void Awake() => Instance = this;
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode;
    public Kerbal IVACameraActiveKerbal;
    void Awake() => Instance = this;
}

public class CelestialBody
{
    public string bodyName;
}
