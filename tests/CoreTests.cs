/*
 * Unit tests of the core types, run without a game: packet encoding and decoding, the slot key,
 * culture-independent scalar text, freshness by epoch and sequence, and expiry in the IVA presence
 * tracker. Every packet comes from the Packet helper, so all of them share one vessel, part,
 * module index and module type and differ only in owner, sequence, epoch and the bootstrap flag.
 * No test depends on another, and none needs a host or a network.
 */
using System;
using System.IO;
using System.Linq;
using KerbalTogether.Core;
using Xunit;

namespace KerbalTogether.Tests
{
    public sealed class CoreTests
    {
        /// <summary>
        /// Builds a SimulationState packet for one fixed module slot. Epoch defaults to 0 and
        /// bootstrap to false, so a call such as Packet("Alice", 5) varies only the ordering
        /// fields.
        /// </summary>
        static CompatibilityPacket Packet(string owner, long sequence, long epoch = 0, bool bootstrap = false) =>
            new CompatibilityPacket { Kind = CompatibilityKind.SimulationState, Owner = owner, Sequence = sequence, Epoch = epoch, Bootstrap = bootstrap, Vessel = Guid.Parse("9667d176-fab5-99da-68ee-2530ea43ddc3"), Part = 7, ModuleIndex = 2, ModuleType = "Mod:Engine" };

        [Fact]
        public void PacketSurvivesEncodeDecodeAndBrokenBytesThrow()
        {
            var packet = Packet("Alice", 41, 3, true); packet.ScenarioAuthority = true;
            // The state holds a null value and a child nested two levels deep, so the round trip
            // covers both null values and nesting.
            packet.State.Values.Add(new SavedValue { Name = "configuration", Value = "LR87 = 5" }); packet.State.Values.Add(new SavedValue { Name = "unset", Value = null });
            packet.State.Children.Add(new SavedNode { Name = "TANK", Children = { new SavedNode { Name = "inner", Values = { new SavedValue { Name = "amount", Value = "1.5" } } } } });
            var bytes = packet.Encode();
            var decoded = CompatibilityPacket.Decode(bytes, bytes.Length);
            // Encoding the decoded packet again must give exactly the same bytes. This checks
            // every header field, not only the state tree that the hash below compares.
            Assert.Equal(bytes, decoded.Encode());
            Assert.Equal(StateTree.Hash(packet.State), StateTree.Hash(decoded.State));
            Assert.Null(StateTree.Value(decoded.State, "unset"));
            Assert.Equal("1.5", StateTree.Value(decoded.State.Children[0].Children[0], "amount"));
            // A buffer one byte short and a buffer with one trailing byte both throw, so Decode
            // must consume exactly the given length.
            Assert.Throws<InvalidDataException>(() => CompatibilityPacket.Decode(bytes, bytes.Length - 1));
            Assert.Throws<InvalidDataException>(() => CompatibilityPacket.Decode(bytes.Concat(new byte[1]).ToArray(), bytes.Length + 1));
            // The test treats byte 0 as the kind, and the value 99 must be refused as an unknown
            // kind.
            var unknownKind = (byte[])bytes.Clone(); unknownKind[0] = 99;
            Assert.Throws<InvalidDataException>(() => CompatibilityPacket.Decode(unknownKind, bytes.Length));
            var deep = new CompatibilityPacket(); var node = deep.State;
            // Each pass adds a new child and then moves into it, which gives a chain 41 nodes deep
            // counting the root. Encode writes it, but Decode refuses it, so decoding enforces a
            // depth limit below that.
            for (int i = 0; i < 40; i++) node.Children.Add(node = new SavedNode());
            var deepBytes = deep.Encode();
            Assert.Throws<InvalidDataException>(() => CompatibilityPacket.Decode(deepBytes, deepBytes.Length));
        }

        [Fact]
        public void KeyTellsSlotsApartButNotOwnersOrSequences()
        {
            // Owner, sequence and epoch all differ here, yet the keys match, so Key names only the
            // slot.
            Assert.Equal(Packet("Alice", 1).Key, Packet("Bob", 9, 4).Key);
            // Changing only the module index, or below only the kind, gives a different key.
            var other = Packet("Alice", 1); other.ModuleIndex = 3;
            Assert.NotEqual(Packet("Alice", 1).Key, other.Key);
            other = Packet("Alice", 1); other.Kind = CompatibilityKind.PartState;
            Assert.NotEqual(Packet("Alice", 1).Key, other.Key);
        }

        [Fact]
        public void ScalarsRoundTripInvariantlyAndOthersAreRefused()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // German formats decimals with a comma, so any formatting that followed the current
            // culture would break the round trip. The finally block restores the culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // Covers every integer width, signed and unsigned, at extreme values, plus NaN,
                // infinity, a third, a string containing '=' and ';', and an enum.
                foreach (var value in new object[] { true, (byte)200, (sbyte)-5, (short)-300, (ushort)60000, -7, 4000000000u, long.MinValue, ulong.MaxValue, 0.1f, float.NaN, 1.0 / 3, double.NegativeInfinity, "a = b; c", CompatibilityKind.PartState })
                {
                    Assert.True(PersistentScalar.Supports(value.GetType()));
                    var parsed = PersistentScalar.Parse(PersistentScalar.Format(value, value.GetType()), value.GetType());
                    Assert.Equal(value.GetType(), parsed.GetType());
                    // Equal on boxed values compares type and value, and under Equals NaN equals
                    // NaN.
                    Assert.Equal(value, parsed);
                }
                Assert.Equal("0.1", PersistentScalar.Format(0.1, typeof(double)));
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            // A char, a pointer, a decimal, a vector, an array and a plain object must all be
            // refused.
            Assert.All(new[] { typeof(char), typeof(IntPtr), typeof(decimal), typeof(UnityEngine.Vector3), typeof(int[]), typeof(object) }, t => Assert.False(PersistentScalar.Supports(t)));
        }

        [Fact]
        public void OrderingRefusesStaleReplayedAndLateBootstrapButAcceptsANewOwner()
        {
            var ordering = new SnapshotOrdering();
            Assert.True(ordering.IsFresh(Packet("Alice", 5, 0, true)));
            // Records the owner Alice at epoch 1, sequence 5.
            ordering.Applied(Packet("Alice", 5, 1));
            // Same epoch and same sequence is stale. Epoch 0 with sequence 9 is also stale,
            // because a newer epoch outranks any sequence. Sequence 6 in epoch 1 is fresh, and
            // epoch 2 with sequence 1 is fresh.
            Assert.False(ordering.IsFresh(Packet("Alice", 5, 1)));
            Assert.False(ordering.IsFresh(Packet("Alice", 9, 0)));
            Assert.True(ordering.IsFresh(Packet("Alice", 6, 1)));
            Assert.True(ordering.IsFresh(Packet("Alice", 1, 2)));
            // A bootstrap packet is refused once the owner has a record, even at a newer sequence.
            Assert.False(ordering.IsFresh(Packet("Alice", 6, 1, true)));
            Assert.True(ordering.IsFresh(Packet("Bob", 1, 0)));
            ordering.Clear();
            // Clear forgets every owner, so a bootstrap packet is fresh again.
            Assert.True(ordering.IsFresh(Packet("Alice", 1, 0, true)));
        }

        [Fact]
        public void TrackerRefusesAReplayedPoseAfterItsOwnerExpired()
        {
            var tracker = new IvaPresenceTracker();
            Assert.True(tracker.Accept(Packet("Bob", 3), 10));
            Assert.True(tracker.Accept(Packet("Carol", 1), 12));
            // At time 13.5 with a timeout of 3, Bob was last seen 3.5 s earlier and expires, while
            // Carol, seen 1.5 s earlier, stays. The second call returns nothing, because Bob is
            // already gone.
            Assert.Equal(new[] { "Bob" }, tracker.Expire(13.5, 3));
            Assert.Empty(tracker.Expire(13.5, 3));
            // The replayed sequence 3 is still refused after expiry, so the tracker keeps the last
            // sequence past expiry. Sequence 4 is newer and is accepted.
            Assert.False(tracker.Accept(Packet("Bob", 3), 14));
            Assert.True(tracker.Accept(Packet("Bob", 4), 14));
            tracker.Clear();
            // Clear also drops the remembered sequences, so sequence 1 is accepted.
            Assert.True(tracker.Accept(Packet("Bob", 1), 15));
        }
    }
}
