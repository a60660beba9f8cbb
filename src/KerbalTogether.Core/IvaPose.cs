/*
 * Moves a player's IVA pose through Iva packets and tracks which players keep sending them.
 * IvaPose writes each public field as a named text value, and TryRead looks each one up by name,
 * failing with a null pose on another kind, a missing field or a parse error. IvaPresenceTracker
 * accepts only packets newer than each owner's last one and reports owners unheard for too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace KerbalTogether.Core
{
    /// <summary>Where a player's kerbal stands inside a part, relative to the part's interior.</summary>
    public sealed class IvaPose
    {
        public bool Active, Buckled, Helmet;
        public string Kerbal = "";
        public float X, Y, Z, Qx, Qy, Qz, Qw, Crouch;
        /// <summary>
        /// GetFields returns public fields only, so this private static array is left out; any
        /// public field added joins the saved values and becomes required by TryRead.
        /// </summary>
        static readonly FieldInfo[] fields = typeof(IvaPose).GetFields();

        public SavedNode Save()
        {
            var node = new SavedNode { Name = "IvaPose" };
            foreach (var field in fields) node.Values.Add(new SavedValue { Name = field.Name, Value = PersistentScalar.Format(field.GetValue(this), field.FieldType) });
            return node;
        }

        public static bool TryRead(CompatibilityPacket packet, out IvaPose pose)
        {
            pose = null;
            if (packet.Kind != CompatibilityKind.Iva) return false;
            var read = new IvaPose();
            try
            {
                foreach (var field in fields)
                {
                    string text = StateTree.Value(packet.State, field.Name);
                    if (text == null) return false;
                    field.SetValue(read, PersistentScalar.Parse(text, field.FieldType));
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException) { return false; }
            pose = read;
            return true;
        }
    }

    /// <summary>Accepts each peer's poses in order and tells which peers have gone quiet.</summary>
    public sealed class IvaPresenceTracker
    {
        readonly Dictionary<string, CompatibilityPacket> last = new Dictionary<string, CompatibilityPacket>();
        readonly Dictionary<string, double> heard = new Dictionary<string, double>();

        /// <summary>
        /// With epoch 2 sequence 5 stored, a repeat of 2/5 or an older 2/4 is refused, while 2/6 or
        /// 3/0 is accepted; an owner's first packet always is.
        /// </summary>
        public bool Accept(CompatibilityPacket packet, double now)
        {
            if (last.TryGetValue(packet.Owner, out var previous) && !SnapshotOrdering.Newer(packet, previous)) return false;
            last[packet.Owner] = packet; heard[packet.Owner] = now;
            return true;
        }

        public IEnumerable<string> Expire(double now, double seconds)
        {
            // Only gaps longer than seconds expire: heard at 4, now 10, seconds 5 gives 6 > 5.
            // ToList ends the scan before removal, and last is kept, so a returning owner must
            // still send a newer packet.
            var expired = heard.Where(p => now - p.Value > seconds).Select(p => p.Key).ToList();
            foreach (var owner in expired) heard.Remove(owner);
            return expired;
        }

        public void Clear() { last.Clear(); heard.Clear(); }
    }
}
