/*
 * Turns one compatibility message into bytes and back: Encode and Decode share a fixed header
 * field order, followed by the State tree, which Write emits recursively as name, then values each
 * with a null flag, then children. Decode refuses unknown kinds, nesting past depth 32, counts
 * above the bytes left and trailing bytes, and wraps end-of-data, format and argument errors in
 * InvalidDataException. Key names a snapshot's slot from kind, vessel, part, module index and
 * module type, leaving out the sender and ordering fields.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace KerbalTogether.Core
{
    /// <summary>
    /// Encode writes each member's int value, so reordering or inserting members changes the wire
    /// numbers; Decode refuses any int that names no member.
    /// </summary>
    public enum CompatibilityKind { CapabilityHello, CapabilityAccept, Reject, SimulationState, PartState, ScenarioState, VesselModuleState, Iva }

    public sealed class SavedValue
    {
        /// <summary>
        /// Value may be null: Write sends a flag before it, so null and empty text stay distinct
        /// after a round trip.
        /// </summary>
        public string Name, Value;
    }

    public sealed class SavedNode
    {
        public string Name = "";
        public List<SavedValue> Values = new List<SavedValue>();
        public List<SavedNode> Children = new List<SavedNode>();
    }

    /// <summary>One snapshot or negotiation message on the "KerbalTogether.Compatibility.v2" channel.</summary>
    public sealed class CompatibilityPacket
    {
        public CompatibilityKind Kind;
        public string Owner = "", ModuleType = "";
        /// <summary>
        /// SnapshotOrdering.Newer compares Epoch first and Sequence only within one epoch: epoch 3
        /// sequence 1 beats epoch 2 sequence 900.
        /// </summary>
        public long Sequence, Epoch;
        public Guid Vessel;
        public uint Part;
        public int ModuleIndex;
        public SavedNode State = new SavedNode();
        public bool Bootstrap, ScenarioAuthority;

        /// <summary>The slot a snapshot fills: a newer snapshot of the same slot replaces it, whoever sent it.</summary>
        public string Key => (int)Kind + "|" + Vessel + "|" + Part + "|" + ModuleIndex + "|" + ModuleType;

        /// <summary>
        /// The writer is disposed in its own block so its output is flushed into the stream before
        /// ToArray copies it.
        /// </summary>
        public byte[] Encode()
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((int)Kind); writer.Write(Owner ?? ""); writer.Write(Sequence); writer.Write(Epoch); writer.Write(Vessel.ToByteArray());
                writer.Write(Part); writer.Write(ModuleIndex); writer.Write(ModuleType ?? ""); writer.Write(Bootstrap); writer.Write(ScenarioAuthority);
                Write(writer, State);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Only the first count bytes are read, so a buffer longer than the message can be passed.
        /// </summary>
        public static CompatibilityPacket Decode(byte[] bytes, int count)
        {
            try
            {
                using var reader = new BinaryReader(new MemoryStream(bytes, 0, count));
                var packet = new CompatibilityPacket { Kind = (CompatibilityKind)reader.ReadInt32() };
                if (!Enum.IsDefined(packet.Kind)) throw new InvalidDataException("Unknown compatibility packet kind.");
                // If fewer than 16 bytes remain, ReadBytes returns a short array and the Guid
                // constructor throws ArgumentException, which the catch below rethrows as
                // InvalidDataException.
                packet.Owner = reader.ReadString(); packet.Sequence = reader.ReadInt64(); packet.Epoch = reader.ReadInt64(); packet.Vessel = new Guid(reader.ReadBytes(16));
                packet.Part = reader.ReadUInt32(); packet.ModuleIndex = reader.ReadInt32(); packet.ModuleType = reader.ReadString(); packet.Bootstrap = reader.ReadBoolean(); packet.ScenarioAuthority = reader.ReadBoolean();
                packet.State = Read(reader, 0);
                if (reader.BaseStream.Position != count) throw new InvalidDataException("Compatibility packet has trailing bytes.");
                return packet;
            }
            catch (Exception exception) when (exception is EndOfStreamException || exception is FormatException || exception is ArgumentException)
            {
                throw new InvalidDataException("Malformed compatibility packet: " + exception.Message, exception);
            }
        }

        internal static void Write(BinaryWriter writer, SavedNode node)
        {
            writer.Write(node.Name ?? ""); writer.Write(node.Values.Count);
            foreach (var value in node.Values) { writer.Write(value.Name ?? ""); writer.Write(value.Value != null); if (value.Value != null) writer.Write(value.Value); }
            writer.Write(node.Children.Count);
            foreach (var child in node.Children) Write(writer, child);
        }

        /// <summary>
        /// Depth is 0 at the root, so nodes down to depth 32 are read and one deeper is refused,
        /// which bounds the recursion however deeply the input nests.
        /// </summary>
        static SavedNode Read(BinaryReader reader, int depth)
        {
            if (depth > 32) throw new InvalidDataException("Saved node exceeds supported depth.");
            var node = new SavedNode { Name = reader.ReadString() };
            for (int i = Count(reader); i > 0; i--) node.Values.Add(new SavedValue { Name = reader.ReadString(), Value = reader.ReadBoolean() ? reader.ReadString() : null });
            for (int i = Count(reader); i > 0; i--) node.Children.Add(Read(reader, depth + 1));
            return node;
        }

        /// <summary>
        /// Each value or child takes at least one byte, so a count above the bytes remaining cannot
        /// be valid and is refused before any loop runs, e.g. 1000 with 40 bytes left.
        /// </summary>
        static int Count(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Saved node count is out of range.");
            return count;
        }
    }
}
