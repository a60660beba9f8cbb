// Stand-in for the RP-1 career mod (RP0), not RP-1: the space-centre and crew scenarios that Kerbal Together guards and replicates.
using UnityEngine;

namespace RP0
{
    public class SpaceCenterManagement : ScenarioModule
    {
        public static SpaceCenterManagement Instance;
        [Persistent] public string activeKSC = "Cape Canaveral";
        [Persistent] public double buildProgress;
        [Persistent] public int launchComplexes = 1;
        /// <summary>The space centre whose buildings are shown, rebuilt from activeKSC.</summary>
        public string ActiveSC = "";

        void Awake() => Instance = this;
        void FixedUpdate() => ProgressBuildTime();
        public void ProgressBuildTime() => buildProgress += Time.fixedDeltaTime;
        public void SetActiveKSCToRSS() => ActiveSC = activeKSC;
        public override void OnSave(ConfigNode node) => ConfigNode.CreateConfigFromObject(this, node);
        public override void OnLoad(ConfigNode node) { ConfigNode.LoadObjectFromConfig(this, node); SetActiveKSCToRSS(); }
    }

    /// <summary>Launch-complex efficiencies, linked to the space centre's complexes.</summary>
    public static class LCEfficiency
    {
        public static int LinkedComplexes;
        public static void RelinkAll() => LinkedComplexes = SpaceCenterManagement.Instance.launchComplexes;
    }

    public class CrewHandler : ScenarioModule
    {
        [Persistent] public double trainingProgress;
        void FixedUpdate() => Process();
        public void Process() => trainingProgress += Time.fixedDeltaTime;
        public override void OnSave(ConfigNode node) => ConfigNode.CreateConfigFromObject(this, node);
        public override void OnLoad(ConfigNode node) => ConfigNode.LoadObjectFromConfig(this, node);
    }
}
