// Stand-in for the Kerbalism mod, not Kerbalism: its scenario, vessel and kerbal databases, storms and caches as Kerbal Together names them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KERBALISM
{
    /// <summary>Simulates every vessel whose data says so, and the storms of the solar system.</summary>
    public class Kerbalism : ScenarioModule
    {
        static readonly CelestialBody sun = new CelestialBody { bodyName = "Sun" };

        void FixedUpdate()
        {
            Storm.Update(sun, Time.fixedDeltaTime);
            foreach (var vessel in FlightGlobals.Vessels)
            {
                if (Cache.NotSimulated.Contains(vessel.id)) continue;
                if (vessel.protoVessel == null) { Cache.NotSimulated.Add(vessel.id); continue; }
                var data = DB.KerbalismData(vessel);
                if (!data.IsSimulated) continue;
                data.supplies -= Time.fixedDeltaTime * 0.01; ResourceCache.Supplies[vessel.id] = data.supplies;
                foreach (var crew in vessel.GetVesselCrew()) DB.Kerbal(crew.name).stress += Time.fixedDeltaTime * 0.001;
            }
        }

        public override void OnSave(ConfigNode node) => DB.Save(node);
        public override void OnLoad(ConfigNode node) => DB.Load(node);
    }

    public class VesselData
    {
        public Guid VesselId { get; }
        public double supplies = 100;
        public bool IsSimulated => FlightGlobals.FindVessel(VesselId)?.loaded == true;
        public VesselData(ProtoVessel protoVessel, ConfigNode node) { VesselId = protoVessel.vesselID; node.TryGetValue("supplies", ref supplies); }
        public void Save(ConfigNode node) => node.AddValue("supplies", supplies);
    }

    public class KerbalData
    {
        public double stress;
        public KerbalData(ConfigNode node) => node.TryGetValue("stress", ref stress);
        public void Save(ConfigNode node) => node.AddValue("stress", stress);
    }

    public static class DB
    {
        public static Dictionary<Guid, VesselData> vessels = new Dictionary<Guid, VesselData>();
        public static Dictionary<string, KerbalData> kerbals = new Dictionary<string, KerbalData>();
        /// <summary>The panel the local player keeps open.</summary>
        public static string uiPanel = "vessels";

        public static VesselData KerbalismData(Vessel vessel)
        {
            if (!vessels.TryGetValue(vessel.id, out var data)) vessels[vessel.id] = data = new VesselData(vessel.protoVessel, new ConfigNode());
            return data;
        }

        public static KerbalData Kerbal(string name)
        {
            if (!kerbals.TryGetValue(name, out var data)) kerbals[name] = data = new KerbalData(new ConfigNode());
            return data;
        }

        public static void Save(ConfigNode node)
        {
            node.AddValue("storm", Storm.elapsed);
            var vesselsNode = node.AddNode("vessels2");
            foreach (var pair in vessels) pair.Value.Save(vesselsNode.AddNode(pair.Key.ToString()));
            var kerbalsNode = node.AddNode("kerbals");
            foreach (var pair in kerbals) pair.Value.Save(kerbalsNode.AddNode(pair.Key.Replace(" ", "___")));
            node.AddNode("ui").AddValue("panel", uiPanel);
        }

        public static void Load(ConfigNode node)
        {
            node.TryGetValue("storm", ref Storm.elapsed);
            vessels.Clear(); kerbals.Clear();
            foreach (var vesselNode in node.GetNode("vessels2")?.nodes ?? new List<ConfigNode>())
            {
                var protoVessel = FlightGlobals.FindVessel(new Guid(vesselNode.name))?.protoVessel;
                if (protoVessel != null) vessels[protoVessel.vesselID] = new VesselData(protoVessel, vesselNode);
            }
            foreach (var kerbalNode in node.GetNode("kerbals")?.nodes ?? new List<ConfigNode>()) kerbals[kerbalNode.name.Replace("___", " ")] = new KerbalData(kerbalNode);
            uiPanel = node.GetNode("ui")?.GetValue("panel") ?? uiPanel;
        }
    }

    public static class Storm
    {
        /// <summary>Seconds of space weather simulated.</summary>
        public static double elapsed;
        /// <summary>
        /// Only adds the step to one running total and ignores the body it is given, unlike
        /// Kerbalism, which tracks storms per body.
        /// </summary>
        public static void Update(CelestialBody body, double elapsedSeconds) => elapsed += elapsedSeconds;
    }

    /// <summary>Vessels found unfit for simulation, remembered until cleared.</summary>
    public static class Cache
    {
        public static readonly HashSet<Guid> NotSimulated = new HashSet<Guid>();
        public static void Clear() => NotSimulated.Clear();
    }

    public static class ResourceCache
    {
        public static readonly Dictionary<Guid, double> Supplies = new Dictionary<Guid, double>();
        public static void Clear() => Supplies.Clear();
    }
}
