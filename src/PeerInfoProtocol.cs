/*
 * Decides whether a PeerInfo package carries data after its vanilla part, and tracks what the
 * host's settings payload turned out to be. RemoteSettingsState is moved by its Mark and Set
 * methods as payloads arrive. Resolve then combines that state with the local seed into one
 * status, checked in a fixed order.
 */
using System;

namespace OpenWaters
{
    // A vanilla PeerInfo ends with 8 trailing bytes; anything beyond them is an extension.
    internal static class PeerInfoProtocol
    {
        public const int VanillaTrailingBytes = 8;

        public static bool ShouldReadServerExtension(int packageSize, int position)
        {
            // Example: with package size 100, position 92 leaves exactly 8 bytes and no extension
            // is read, while position 91 leaves 9.
            return packageSize - position > VanillaTrailingBytes;
        }

        public static bool EndsWith(byte[] bytes, int length, byte[] suffix)
        {
            if (bytes == null || suffix == null) return false;
            // An empty suffix gives false, as does a length shorter than the suffix or longer than
            // the buffer; only the first length bytes are compared.
            if (suffix.Length == 0 || length < suffix.Length || length > bytes.Length) return false;
            var start = length - suffix.Length;
            for (var i = 0; i < suffix.Length; i++)
            {
                if (bytes[start + i] != suffix[i]) return false;
            }
            return true;
        }
    }

    internal enum RemoteSettingsStatus
    {
        NotReceived,
        InvalidPayload,
        NoSnapshot,
        SeedMismatch,
        IncompatibleGenerator,
        Accepted
    }

    /// <summary>
    /// Stores only the latest successfully decoded host snapshot.
    /// </summary>
    internal sealed class RemoteSettingsState
    {
        private WorldSettings _settings;
        private string _seed;
        private bool _received;
        private bool _invalid;

        public void Clear()
        {
            _settings = null;
            _seed = null;
            _received = false;
            _invalid = false;
        }

        /// <summary>
        /// Each Mark or Set call replaces whatever was stored before, so only the latest outcome is
        /// kept.
        /// </summary>
        public void MarkPeerInfoReceived()
        {
            _settings = null;
            _seed = null;
            _invalid = false;
            _received = true;
        }

        public void MarkPayloadInvalid()
        {
            _settings = null;
            _seed = null;
            _invalid = true;
            _received = true;
        }

        public void Set(WorldSettings settings, string seed)
        {
            _settings = settings;
            _seed = seed;
            _invalid = false;
            _received = true;
        }

        /// <summary>
        /// Checks run in this order: nothing received, an invalid payload, a PeerInfo without a
        /// snapshot, a seed that differs by ordinal comparison, then an unsupported generator
        /// version. settings is returned even when the status is not Accepted.
        /// </summary>
        public RemoteSettingsStatus Resolve(string seed, out WorldSettings settings)
        {
            settings = _settings;
            if (!_received) return RemoteSettingsStatus.NotReceived;
            if (_invalid) return RemoteSettingsStatus.InvalidPayload;
            if (_settings == null) return RemoteSettingsStatus.NoSnapshot;
            if (!string.Equals(_seed, seed, StringComparison.Ordinal)) return RemoteSettingsStatus.SeedMismatch;
            if (!_settings.IsGeneratorCompatible) return RemoteSettingsStatus.IncompatibleGenerator;
            return RemoteSettingsStatus.Accepted;
        }
    }
}
