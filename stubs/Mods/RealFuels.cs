// Stand-in for the RealFuels mod, not RealFuels: the engine, engine-configuration, tank and ullage types that Kerbal Together names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RealFuels
{
    public class ModuleEnginesRF : PartModule
    {
        public Ullage.UllageSet ullageSet = new Ullage.UllageSet();
        /// <summary>The engine configuration this engine runs, switched by ModuleEngineConfigs.</summary>
        public string activeConfiguration = "";
        public override void OnSave(ConfigNode node) => ullageSet.Save(node.AddNode("Ullage"));
        public override void OnLoad(ConfigNode node) { if (node.HasNode("Ullage")) ullageSet.Load(node.GetNode("Ullage")); }
    }

    public abstract class ModuleEngineConfigsBase : PartModule
    {
        [KSPField(isPersistant = true)] public string configuration = "";
        [KSPField(isPersistant = true)] public int techLevel;
        [KSPField(isPersistant = true)] public string activePatchName = "";
        /// <summary>The engines this configuration drives (the game stand-in gives each module a part of its own).</summary>
        IEnumerable<ModuleEnginesRF> Engines => vessel.parts.SelectMany(p => p.Modules).OfType<ModuleEnginesRF>();

        /// <summary>The player picked another configuration in the part's window.</summary>
        void Update() { if (Engines.Any(e => e.activeConfiguration != configuration)) SetConfiguration(configuration, false); }

        public void SetConfiguration(string newConfiguration, bool resetTechLevel)
        {
            configuration = newConfiguration; if (resetTechLevel) techLevel = 0;
            foreach (var engine in Engines) engine.activeConfiguration = configuration + (activePatchName == "" ? "" : "+" + activePatchName);
        }
    }

    public class ModuleEngineConfigs : ModuleEngineConfigsBase { }
}

namespace RealFuels.Ullage
{
    public class UllageSet
    {
        /// <summary>How settled the propellant is, from 0 to 1.</summary>
        public double stability = 1;
        public void Save(ConfigNode node) => node.AddValue("stability", stability);
        public void Load(ConfigNode node) => node.TryGetValue("stability", ref stability);
    }

    /// <summary>Unsettles the propellant of the vessel's engines while it coasts.</summary>
    public class UllageModule : VesselModule
    {
        double coasting;
        void FixedUpdate()
        {
            coasting += Time.fixedDeltaTime;
            // Stability here only decays with coasting time; RealFuels works it out from the
            // vessel's acceleration.
            foreach (var engine in GetComponent<Vessel>().parts.SelectMany(p => p.Modules).OfType<ModuleEnginesRF>()) engine.ullageSet.stability = Math.Exp(-coasting / 600);
        }
        protected override void OnSave(ConfigNode node) => node.AddValue("coasting", coasting);
        protected override void OnLoad(ConfigNode node) => node.TryGetValue("coasting", ref coasting);
    }
}

namespace RealFuels.Tanks
{
    public class FuelTank
    {
        public string name = "";
        public double amount { get; set; }
        public double maxAmount { get; set; }
        public void Save(ConfigNode node) { node.AddValue("name", name); node.AddValue("amount", amount); node.AddValue("maxAmount", maxAmount); }
        public void Load(ConfigNode node) { name = node.GetValue("name") ?? name; double value = amount, max = maxAmount; node.TryGetValue("amount", ref value); node.TryGetValue("maxAmount", ref max); amount = value; maxAmount = max; }
    }

    public class ModuleFuelTanks : PartModule
    {
        [KSPField(isPersistant = true)] public string type = "Default";
        [KSPField(isPersistant = true)] public double volume = 1000, totalVolume = 1000;
        [KSPField(isPersistant = true)] public float utilization = 100;
        /// <summary>
        /// The stub always starts with two 500-unit tanks; RealFuels builds the tank list from the
        /// tank definition named by type.
        /// </summary>
        public Dictionary<string, FuelTank> tanksDict = new[] { "Kerosene", "LqdOxygen" }.ToDictionary(n => n, n => new FuelTank { name = n, amount = 500, maxAmount = 500 });

        /// <summary>Sizes the tanks to the used share of the volume.</summary>
        void Update()
        {
            totalVolume = volume * utilization / 100;
            foreach (var tank in tanksDict.Values) { tank.maxAmount = totalVolume / tanksDict.Count; tank.amount = Math.Min(tank.amount, tank.maxAmount); }
        }

        public override void OnSave(ConfigNode node) { foreach (var tank in tanksDict.Values) tank.Save(node.AddNode("TANK")); }
        public override void OnLoad(ConfigNode node)
        {
            foreach (var tankNode in node.GetNodes("TANK"))
            {
                string name = tankNode.GetValue("name");
                if (!tanksDict.TryGetValue(name, out var tank)) tanksDict[name] = tank = new FuelTank();
                tank.Load(tankNode);
            }
        }
    }
}
