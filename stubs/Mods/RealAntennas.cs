// Stand-in for the RealAntennas mod, not RealAntennas: the antenna module and its target as Kerbal Together names them.
namespace RealAntennas
{
    public class RealAntenna
    {
        public float TxPower;
        public Targeting.AntennaTarget Target;
    }

    public class ModuleRealAntenna : PartModule
    {
        [KSPField(isPersistant = true)] public float TxPower = 30;
        /// <summary>The target the player picks in the antenna's window; empty for none.</summary>
        [KSPField] public string targetName = "";
        public RealAntenna RAAntenna = new RealAntenna();
        string picked = "";
        public Targeting.AntennaTarget Target { get => RAAntenna.Target; set => RAAntenna.Target = value; }

        void Update()
        {
            if (targetName != picked) Target = (picked = targetName) == "" ? null : new Targeting.AntennaTarget { name = targetName };
            RecalculateFields();
        }

        public void RecalculateFields() => RAAntenna.TxPower = TxPower;
        public override void OnSave(ConfigNode node) => Target?.Save(node.AddNode("TARGET"));
        public override void OnLoad(ConfigNode node) => Target = node.HasNode("TARGET") ? Targeting.AntennaTarget.LoadFromConfig(node.GetNode("TARGET"), RAAntenna) : null;
    }
}

namespace RealAntennas.Targeting
{
    public class AntennaTarget
    {
        public string name = "";
        public static AntennaTarget LoadFromConfig(ConfigNode config, RealAntenna antenna) => new AntennaTarget { name = config.GetValue("name") ?? "" };
        public void Save(ConfigNode node) => node.AddValue("name", name);
    }
}
