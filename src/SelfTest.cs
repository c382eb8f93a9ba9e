/*
 * Runs a fixed set of in-process checks on the peer-info payload reader, the settings codec and
 * the remote settings state, logging PASS or FAIL for each and then a final tally. Each check is a
 * lambda run through Check, which counts an exception as a failure, so one broken check does not
 * stop the rest. Package builds test packets by placing the encoded text ahead of the vanilla
 * trailing bytes the reader expects.
 */
using UnityEngine;

namespace OpenWaters
{
    // Covers packet parsing/version gates and seed guarding; nothing that needs a Valheim world.
    internal static class SelfTest
    {
        public static void Run(System.Action<string> log)
        {
            int passed = 0, failed = 0;
            log("[SelfTest] Running built-in checks...");

            Check(log, "no extension stays vanilla", ref passed, ref failed, () =>
            {
                PeerInfoPayloadKind kind = PeerInfoPayload.Read(
                    new byte[8], 0, 8, "OWS1:", out _, out _);
                return kind == PeerInfoPayloadKind.NoExtension;
            });

            Check(log, "valid OWS1 payload decodes and parses", ref passed, ref failed, () =>
            {
                WorldSettings source = Sample();
                // The settings are serialized against seed-a and must parse back with that same
                // seed once the "OWS1:" prefix is stripped from the returned text.
                byte[] packet = Package("OWS1:" + WorldSettingsCodec.Serialize(source, "seed-a"));
                PeerInfoPayloadKind kind = PeerInfoPayload.Read(packet, 0, packet.Length,
                    "OWS1:", out string settings, out _);
                return kind == PeerInfoPayloadKind.OpenWaters
                    && WorldSettingsCodec.TryParse(settings.Substring("OWS1:".Length), "seed-a", out _);
            });

            Check(log, "another mod's extension is ignored", ref passed, ref failed, () =>
            {
                byte[] packet = Package("OTHERMOD:data");
                return PeerInfoPayload.Read(packet, 0, packet.Length, "OWS1:",
                           out _, out _) == PeerInfoPayloadKind.OtherMod;
            });

            Check(log, "unsupported OWS version is detected", ref passed, ref failed, () =>
            {
                // A packet with the same prefix family but another version number must be reported
                // as unsupported, not as another mod's data.
                byte[] packet = Package("OWS2:data");
                return PeerInfoPayload.Read(packet, 0, packet.Length, "OWS1:",
                           out _, out _) == PeerInfoPayloadKind.UnsupportedVersion;
            });

            Check(log, "wrong seed invalidates the payload", ref passed, ref failed, () =>
            {
                string encoded = WorldSettingsCodec.Serialize(Sample(), "seed-a");
                return !WorldSettingsCodec.TryParse(encoded, "seed-b", out _);
            });

            Check(log, "unsupported generator version is detected", ref passed, ref failed, () =>
            {
                RemoteSettingsState state = new RemoteSettingsState();
                // Passes generator version 2 through Sample; Resolve must reject it even though
                // the seed matches.
                state.Set(Sample(generatorVersion: 2), "seed-a");
                return state.Resolve("seed-a", out _) == RemoteSettingsStatus.IncompatibleGenerator;
            });

            Check(log, "seed mismatch is detected", ref passed, ref failed, () =>
            {
                RemoteSettingsState state = new RemoteSettingsState();
                state.Set(Sample(), "seed-a");
                return state.Resolve("seed-b", out _) == RemoteSettingsStatus.SeedMismatch;
            });

            Check(log, "new peer info clears the previous snapshot", ref passed, ref failed, () =>
            {
                RemoteSettingsState state = new RemoteSettingsState();
                state.Set(Sample(), "seed-a");
                // Receiving new peer info must discard the stored settings, so Resolve finds no
                // snapshot even for the matching seed.
                state.MarkPeerInfoReceived();
                return state.Resolve("seed-a", out _) == RemoteSettingsStatus.NoSnapshot;
            });

            log($"[SelfTest] Done: {passed} passed, {failed} failed.");
        }

        private static WorldSettings Sample(int generatorVersion = 1)
        {
            // Fixed values keep every check repeatable; only the generator version can vary.
            return new WorldSettings(
                1, 8000, 0, 1, false, "0.1.2",
                0.27f, 0.60f, 0.20f, 0.35f, 0.34f, 0.55f,
                0.5f, 0.7f, 0.6f, 0.35f, 1, generatorVersion);
        }

        private static byte[] Package(string text)
        {
            byte[] textBytes = PeerInfoPayload.EncodeString(text);
            // The packet is the encoded text followed by room for the trailing bytes the reader
            // expects after it.
            byte[] packet = new byte[textBytes.Length + PeerInfoProtocol.VanillaTrailingBytes];
            System.Buffer.BlockCopy(textBytes, 0, packet, 0, textBytes.Length);
            return packet;
        }

        private static void Check(System.Action<string> log, string name, ref int passed, ref int failed,
            System.Func<bool> test)
        {
            bool result;
            // An exception is logged with its message and counted as a failure.
            try { result = test(); }
            catch (System.Exception ex) { result = false; log($"[SelfTest] {name} threw: {ex.Message}"); }
            if (result) { passed++; log($"[SelfTest] PASS: {name}"); }
            else { failed++; log($"[SelfTest] FAIL: {name}"); }
        }
    }
}
