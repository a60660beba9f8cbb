using System.Collections.Generic;

namespace KerbalTogether.Core
{
    /// <summary>Remembers, per slot, the last snapshot applied, so that stale, replayed and late bootstrap snapshots are refused.</summary>
    public sealed class SnapshotOrdering
    {
        readonly Dictionary<string, CompatibilityPacket> applied = new Dictionary<string, CompatibilityPacket>();

        public bool IsFresh(CompatibilityPacket packet)
        {
            if (!applied.TryGetValue(packet.Key, out var last)) return true;
            return !packet.Bootstrap && (last.Owner != packet.Owner || Newer(packet, last));
        }

        public void Applied(CompatibilityPacket packet) => applied[packet.Key] = packet;

        public void Clear() => applied.Clear();

        internal static bool Newer(CompatibilityPacket packet, CompatibilityPacket than) => packet.Epoch > than.Epoch || packet.Epoch == than.Epoch && packet.Sequence > than.Sequence;
    }

    public static class RealismPolicy
    {
        static readonly HashSet<string> partAdapters = new HashSet<string> { "RealFuels.ModuleEnginesRF", "RealFuels.Tanks.ModuleFuelTanks", "RealFuels.ModuleEngineConfigs", "RealAntennas.ModuleRealAntenna", "RealismOverhaul.AdjustableCoMShifter" };

        /// <summary>Part modules whose state RealismAdapters captures and applies itself.</summary>
        public static bool HasPartAdapter(string fullName) => fullName != null && partAdapters.Contains(fullName);

        /// <summary>Scenarios that the global writer replicates without the host enabling scenario authority.</summary>
        public static bool AutomaticScenario(string fullName) => fullName == "KERBALISM.Kerbalism" || fullName != null && fullName.StartsWith("RP0.", System.StringComparison.Ordinal);
    }
}
