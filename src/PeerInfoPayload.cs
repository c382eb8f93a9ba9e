/*
 * Reads and writes a string prefixed with its UTF-8 byte length in 7-bit groups, the same layout
 * BinaryWriter.Write(string) produces with UTF-8. Read then sorts a received string into payload
 * kinds. Read bounds every access by size minus the vanilla trailing bytes, so the string can
 * never reach into them. TryReadString and TryRead7BitLength report truncated or oversized input
 * by returning false.
 */
using System;
using System.Text;

namespace OpenWaters
{
    internal enum PeerInfoPayloadKind
    {
        NoExtension,
        EmptyExtension,
        OtherMod,
        Malformed,
        UnsupportedVersion,
        OpenWaters
    }

    internal static class PeerInfoPayload
    {
        private const string VersionPrefix = "OWS";

        /// <summary>
        /// Reads an optional length-prefixed string that follows the vanilla PeerInfo data
        /// and classifies it by its marker.
        /// </summary>
        public static PeerInfoPayloadKind Read(byte[] bytes, int position, int size, string marker, out string text, out int consumed)
        {
            text = null;
            consumed = 0;
            // Arguments that would index outside the buffer are rejected before any byte is read.
            if (bytes == null || position < 0 || position > size || size > bytes.Length)
                return PeerInfoPayloadKind.Malformed;

            // Nothing beyond the vanilla trailing bytes means there is no extension.
            if (!PeerInfoProtocol.ShouldReadServerExtension(size, position))
                return PeerInfoPayloadKind.NoExtension;

            // The end passed in excludes the 8 vanilla trailing bytes, so the whole string must
            // fit before them.
            if (!TryReadString(bytes, position, size - PeerInfoProtocol.VanillaTrailingBytes, out text, out consumed))
                return PeerInfoPayloadKind.Malformed;
            if (string.IsNullOrEmpty(text))
                return PeerInfoPayloadKind.EmptyExtension;
            // The marker is checked before the general prefix, so a marker that itself begins with
            // the prefix still yields OpenWaters; both comparisons are ordinal.
            if (text.StartsWith(marker, StringComparison.Ordinal))
                return PeerInfoPayloadKind.OpenWaters;
            if (text.StartsWith(VersionPrefix, StringComparison.Ordinal))
                return PeerInfoPayloadKind.UnsupportedVersion;
            return PeerInfoPayloadKind.OtherMod;
        }

        public static byte[] EncodeString(string value)
        {
            if (value == null) throw new ArgumentNullException("value");
            var data = Encoding.UTF8.GetBytes(value);
            // Example: a 300-byte string gets the two-byte prefix 0xAC 0x02.
            var prefix = Encode7BitLength(data.Length);
            var result = new byte[prefix.Length + data.Length];
            Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
            Buffer.BlockCopy(data, 0, result, prefix.Length, data.Length);
            return result;
        }

        private static bool TryReadString(byte[] bytes, int position, int end, out string text, out int consumed)
        {
            text = null;
            consumed = 0;
            var index = position;
            // A length reaching past end means the string is truncated and fails.
            if (!TryRead7BitLength(bytes, end, ref index, out var length) || length < 0 || length > end - index)
                return false;

            try { text = Encoding.UTF8.GetString(bytes, index, length); }
            catch (DecoderFallbackException) { return false; }
            // consumed counts the prefix bytes plus the string bytes, for example 2 + 300 = 302.
            consumed = index + length - position;
            return true;
        }

        private static bool TryRead7BitLength(byte[] bytes, int end, ref int index, out int value)
        {
            value = 0;
            uint result = 0;
            var shift = 0;
            // At most 5 bytes of 7 bits each, enough for any 32-bit length; if a fifth byte still
            // has its high bit set, reading fails.
            for (var i = 0; i < 5; i++)
            {
                if (index >= end) return false;
                var b = bytes[index++];
                result |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    value = (int)result;
                    // Lengths of 2^31 or more fail here, even though value has already been set.
                    return result <= int.MaxValue;
                }
                shift += 7;
            }
            return false;
        }

        private static byte[] Encode7BitLength(int length)
        {
            var value = (uint)length;
            var scratch = new byte[5];
            var count = 0;
            // Emits the low 7-bit groups first and sets the high bit on every byte except the
            // last.
            while (value >= 0x80)
            {
                scratch[count++] = (byte)((value & 0x7F) | 0x80);
                value >>= 7;
            }
            scratch[count++] = (byte)value;
            var result = new byte[count];
            Buffer.BlockCopy(scratch, 0, result, 0, count);
            return result;
        }
    }
}
