/*
 * Reads and writes named values of a SavedNode, digests a whole tree with SHA-256 over its
 * CompatibilityPacket binary form, and turns persistent scalar field values into invariant-culture
 * text and back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace KerbalTogether.Core
{
    public static class StateTree
    {
        /// <summary>
        /// Takes the first value with that name, and gives null when the name is absent.
        /// </summary>
        public static string Value(SavedNode node, string name) => node.Values.FirstOrDefault(v => v.Name == name)?.Value;

        public static void Set(SavedNode node, string name, string value)
        {
            var existing = node.Values.FirstOrDefault(v => v.Name == name);
            // Only the first value with the name is overwritten, so later duplicates keep their
            // text; a missing name is appended at the end.
            if (existing != null) existing.Value = value; else node.Values.Add(new SavedValue { Name = name, Value = value });
        }

        /// <summary>A digest of the whole tree: equal trees give equal hashes.</summary>
        public static string Hash(SavedNode node)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) CompatibilityPacket.Write(writer, node);
            // Convert.ToHexString gives 64 upper-case hex digits for the 32-byte digest.
            return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
        }
    }

    /// <summary>The persistent field types that travel as text: bool, numeric primitives, string and enums.</summary>
    public static class PersistentScalar
    {
        /// <summary>
        /// char, IntPtr and UIntPtr are primitives but are refused here.
        /// </summary>
        public static bool Supports(Type type) => type.IsEnum || type == typeof(string) || type.IsPrimitive && type != typeof(char) && type != typeof(IntPtr) && type != typeof(UIntPtr);

        public static string Format(object value, Type type) => value == null ? null : type.IsEnum ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Null text gives null, but bad text throws, because Enum.Parse and Convert.ChangeType
        /// raise instead of returning null.
        /// </summary>
        public static object Parse(string text, Type type) => text == null ? null : type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
