/*
 * Carries a world's Open Waters settings from server to client inside Valheim's peer-info
 * handshake by transpiling ZNet.SendPeerInfo and ZNet.RPC_PeerInfo. On send, a client appends a
 * support marker, and a server appends the serialized settings for marked clients while rejecting
 * unmarked ones when the settings affect generation. On receive, a prefix records which
 * connections carried the marker, and an injected call reads and validates the server payload
 * before WorldGenerator.Initialize, storing it through WorldSettingsStore. The three hook flags,
 * set when the transpilers run, gate every send so neither side advertises or sends data it cannot
 * handle. Failures are reported through a custom error RPC, a popup and a disconnect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace OpenWaters;

// Multiplayer contract carried in ZNet.SendPeerInfo/RPC_PeerInfo.
//
// Transport:
// - a client that loaded Open Waters appends an OWC1 marker as the last part
//   of its peer info;
// - a server with affecting settings appends, only for such a client:
//       "OWS1:" + WorldSettingsCodec.Serialize(settings, seed)
//
// Compatibility:
// - server with settings requires the OWC1 marker; a plain vanilla client is
//   refused before the seed is written;
// - client without marker can join only a default/no-sidecar world and keeps
//   vanilla generation;
// - client with marker sends its marker only when Open Waters is enabled;
// - if Open Waters is disabled, neither side sends extension data.
//
// If this stops working on a new Valheim version, suspect the
// SendPeerInfo/RPC_PeerInfo IL first.
internal static class WorldSettingsSync
{
    /// <summary>
    /// Prefix of the server payload; ReadPeerInfo strips exactly its length before parsing.
    /// </summary>
    private const string Marker = "OWS1:";
    /// <summary>
    /// ClientMarker is a const, so this initializer sees its value even though it is declared
    /// below.
    /// </summary>
    private static readonly byte[] ClientMarkerBytes = System.Text.Encoding.UTF8.GetBytes(ClientMarker);
    private const string ClientMarker = "OWC1";
    /// <summary>
    /// Name of the string RPC that both sides register in OnNewConnection to report a rejected
    /// handshake.
    /// </summary>
    private const string ErrorRpc = "OpenWatersError";

    /// <summary>
    /// All three start false and are set only by the transpilers; the SendPeerInfo transpiler sets
    /// the first two together, so they are either both true or both false.
    /// </summary>
    internal static bool ClientMarkerHookActive { get; private set; }
    internal static bool SettingsWriteHookActive { get; private set; }
    internal static bool SettingsReadHookActive { get; private set; }

    // Both insertion points are matched by short IL sequences; if either is
    // missing, no hook is installed and an error is logged.
    [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
    internal static class SendPeerInfoPatch
    {
        /// <summary>
        /// Finds two places in SendPeerInfo: a Write(int) followed by loading the package local and
        /// writing this.m_netTime, and the rpc-then-"PeerInfo" pair that begins pushing the
        /// arguments of the PeerInfo invoke. The settings call goes right after the Write(int),
        /// before the net time is written; the marker call goes just before the invoke, so OWC1 is
        /// the last thing written.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase method)
        {
            MethodInfo writeInt = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(int) });
            MethodInfo writeDouble = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(double) });
            MethodInfo append = AccessTools.Method(typeof(WorldSettingsSync), nameof(AppendPeerInfo));
            MethodInfo appendClient = AccessTools.Method(typeof(WorldSettingsSync), nameof(AppendClientMarker));
            FieldInfo netTime = AccessTools.Field(typeof(ZNet), "m_netTime");
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            // The locals come from the method body, so the package load is recognized by the
            // local's type rather than by a fixed slot number.
            LocalVariableInfo[] locals = GetLocals(method);
            int integerWriteIndex = FindSequence(list,
                instruction => instruction.opcode == OpCodes.Callvirt && Equals(instruction.operand, writeInt),
                instruction => IsPackageLoad(instruction, locals),
                instruction => instruction.opcode == OpCodes.Ldarg_0,
                instruction => instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, netTime),
                instruction => instruction.opcode == OpCodes.Callvirt && Equals(instruction.operand, writeDouble));
            int peerInfoPushIndex = FindSequence(list,
                instruction => instruction.opcode == OpCodes.Ldarg_1,
                instruction => instruction.opcode == OpCodes.Ldstr && string.Equals("PeerInfo", instruction.operand as string, StringComparison.Ordinal));
            if (integerWriteIndex < 0)
            {
                OpenWatersPlugin.Log.LogError(
                    "[Network] SendPeerInfo settings pattern not found; no hooks installed.");
            }
            if (peerInfoPushIndex < 0)
            {
                OpenWatersPlugin.Log.LogError(
                    "[Network] SendPeerInfo client marker pattern not found; no hooks installed.");
            }
            if (integerWriteIndex < 0 || peerInfoPushIndex < 0)
            {
                SettingsWriteHookActive = false;
                ClientMarkerHookActive = false;
                return list;
            }

            // The matched ldloc of the ZPackage local is reused, so the injected calls act on the
            // same package that is being sent.
            CodeInstruction packageLoad = list[integerWriteIndex + 1].Clone();
            // Injected as pkg, rpc, call AppendPeerInfo; the call returns void and consumes both
            // values, so the evaluation stack is left as it was.
            list.InsertRange(integerWriteIndex + 1, new[]
            {
                packageLoad.Clone(),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, append)
            });
            // The first insertion added three instructions, so a marker site after it has moved by
            // three, e.g. a match at 40 with the settings write at 20 is now at 43.
            int markerPackageLoad = peerInfoPushIndex > integerWriteIndex ? peerInfoPushIndex + 3 : peerInfoPushIndex;
            list.InsertRange(markerPackageLoad, new[]
            {
                packageLoad.Clone(),
                new CodeInstruction(OpCodes.Call, appendClient)
            });
            SettingsWriteHookActive = true;
            ClientMarkerHookActive = true;
            OpenWatersPlugin.Log.LogInfo("[Network] SendPeerInfo hooks installed.");
            return list;
        }
    }

    // Remembers which connections sent the OWC1 tail. Filled before
    // RPC_PeerInfo runs and read when the server writes its own peer info.
    private static readonly ConditionalWeakTable<ZRpc, object> _moddedClients =
        new ConditionalWeakTable<ZRpc, object>();
    /// <summary>
    /// One shared sentinel is stored for every connection; only whether a ZRpc is a key matters,
    /// and the weak table drops the entry once that ZRpc object is collected.
    /// </summary>
    private static readonly object _moddedMarker = new object();

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class PeerInfoMarkerPatch
    {
        /// <summary>
        /// Runs before RPC_PeerInfo's body. On a client it only records that peer info arrived; on
        /// a server it tags the connection when the package ends with OWC1. Errors are caught and
        /// logged, so a failure here does not keep the vanilla handler from running.
        /// </summary>
        private static void Prefix(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                ZNet znet = ZNet.instance;
                if (znet == null || rpc == null || pkg == null) return;
                if (!OpenWatersSettings.Enabled) return;
                if (!znet.IsServer())
                {
                    WorldSettingsStore.MarkPeerInfoReceived();
                    return;
                }
                if (!HasClientMarker(pkg)) return;
                // GetValue adds the sentinel only when the rpc is not yet a key, so a repeated
                // marker is harmless.
                _moddedClients.GetValue(rpc, _ => _moddedMarker);
                OpenWatersPlugin.Log.LogInfo("[Network] Client advertises Open Waters support.");
            }
            catch (Exception ex)
            {
                OpenWatersPlugin.Log.LogWarning("[Network] Could not read the client marker: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class PeerInfoPatch
    {
        /// <summary>
        /// Inserts a call to ReadPeerInfo(rpc, pkg) immediately before the first
        /// WorldGenerator.Initialize call, so the server payload is read and stored before the
        /// generator is initialized. Initialize's arguments are already on the stack there; the
        /// injected call consumes only its own two values and returns nothing, leaving them intact.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo initialize = AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.Initialize));
            MethodInfo read = AccessTools.Method(typeof(WorldSettingsSync), nameof(ReadPeerInfo));
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            int index = FindSequence(list, instruction => instruction.opcode == OpCodes.Call && Equals(instruction.operand, initialize));
            if (index < 0)
            {
                SettingsReadHookActive = false;
                OpenWatersPlugin.Log.LogError(
                    "[Network] RPC_PeerInfo settings pattern not found; server settings will be ignored.");
                return list;
            }

            list.InsertRange(index, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Call, read)
            });
            SettingsReadHookActive = true;
            OpenWatersPlugin.Log.LogInfo("[Network] RPC_PeerInfo settings hook installed.");
            return list;
        }
    }

    // Registered for every new connection so either side can receive the
    // error RPC.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class RegisterErrorRpcPatch
    {
        private static void Postfix(ZNetPeer peer)
        {
            if (peer == null || peer.m_rpc == null) return;
            try
            {
                peer.m_rpc.Register<string>(WorldSettingsSync.ErrorRpc, WorldSettingsSync.OnRemoteError);
            }
            catch (Exception ex)
            {
                OpenWatersPlugin.Log.LogWarning("[Network] Could not register the error RPC: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class OnDestroyPatch
    {
        /// <summary>
        /// Drops any settings received from a server when ZNet is destroyed, so a later session
        /// starts without them.
        /// </summary>
        private static void Postfix()
        {
            WorldSettingsStore.ClearRemoteSnapshot();
        }
    }

    // ---- patch-side IL helpers ---------------------------------------------

    private static int FindSequence(List<CodeInstruction> code, params Func<CodeInstruction, bool>[] pattern)
    {
        // Returns the first index where every predicate matches consecutive instructions, or -1.
        // For example, a 5-predicate pattern over 120 instructions tries starts 0 through 115, and
        // a pattern longer than the code tries none.
        for (int start = 0; start <= code.Count - pattern.Length; start++)
        {
            bool match = true;
            for (int offset = 0; offset < pattern.Length; offset++)
            {
                if (!pattern[offset](code[start + offset]))
                {
                    match = false;
                    break;
                }
            }

            if (match) return start;
        }

        return -1;
    }

    /// <summary>
    /// Copies the declared locals of the original method. A null method or one without a body gives
    /// an empty array, so IsPackageLoad then never matches and the SendPeerInfo hooks are not
    /// installed.
    /// </summary>
    private static LocalVariableInfo[] GetLocals(MethodBase method)
    {
        MethodBody body = method?.GetMethodBody();
        if (body == null) return Array.Empty<LocalVariableInfo>();
        IList<LocalVariableInfo> variables = body.LocalVariables;
        LocalVariableInfo[] result = new LocalVariableInfo[variables.Count];
        variables.CopyTo(result, 0);
        return result;
    }

    /// <summary>
    /// Returns the local slot an ldloc reads: 0 to 3 for the short forms, and the operand for ldloc
    /// and ldloc.s whether it is a LocalBuilder or a raw int. Any other instruction gives null.
    /// </summary>
    private static int? LocalIndex(CodeInstruction instruction)
    {
        OpCode opcode = instruction.opcode;
        if (opcode == OpCodes.Ldloc_0) return 0;
        if (opcode == OpCodes.Ldloc_1) return 1;
        if (opcode == OpCodes.Ldloc_2) return 2;
        if (opcode == OpCodes.Ldloc_3) return 3;
        if (opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S)
        {
            if (instruction.operand is LocalBuilder local) return local.LocalIndex;
            if (instruction.operand is int index) return index;
        }

        return null;
    }

    /// <summary>
    /// True only for a load of a local declared as ZPackage; an index outside the locals array is
    /// rejected rather than thrown on.
    /// </summary>
    private static bool IsPackageLoad(CodeInstruction instruction, LocalVariableInfo[] locals)
    {
        int? index = LocalIndex(instruction);
        return index.HasValue && index.Value >= 0 && index.Value < locals.Length &&
            locals[index.Value].LocalType == typeof(ZPackage);
    }

    // Runs on the main thread when a peer sends the ErrorRpc payload.
    private static void OnRemoteError(ZRpc rpc, string message)
    {
        // On the server the report is only logged; on a client it shows the popup and leaves.
        ZNet znet = ZNet.instance;
        if (znet != null && znet.IsServer())
        {
            OpenWatersPlugin.Log.LogWarning("[Network] A client rejected the world settings: " + message);
            return;
        }

        ShowError(message);
    }

    // Client side of a failed handshake: tells the server, then leaves.
    private static void RejectWithMessage(ZRpc rpc, string message)
    {
        // The report goes out before ShowError disconnects; a failed send is logged and the client
        // still leaves.
        if (rpc != null)
        {
            try
            {
                rpc.Invoke(ErrorRpc, message);
            }
            catch (Exception ex)
            {
                OpenWatersPlugin.Log.LogWarning("[Network] Could not report the rejection to the server: " + ex.Message);
            }
        }

        ShowError(message);
    }

    private static void ShowError(string message)
    {
        // The popup and the disconnect sit in separate try blocks, so a failed popup still leads
        // to the disconnect.
        try
        {
            UnifiedPopup.Push(new WarningPopup(
                "Open Waters: incompatible world settings",
                message,
                UnifiedPopup.Pop,
                false));
        }
        catch (Exception ex)
        {
            OpenWatersPlugin.Log.LogWarning("[Network] Could not show the world settings error: " + ex.Message);
        }

        try
        {
            ZNet znet = ZNet.instance;
            if (znet != null)
            {
                // SendDisconnect is looked up by reflection with no parameters; if it is not
                // found, only an error is logged and the client stays in the world.
                MethodInfo sendDisconnect = AccessTools.Method(typeof(ZNet), "SendDisconnect", Type.EmptyTypes);
                if (sendDisconnect != null) sendDisconnect.Invoke(znet, null);
                else OpenWatersPlugin.Log.LogError("[Network] SendDisconnect() not found; could not leave an incompatible world.");
            }
        }
        catch (Exception ex)
        {
            OpenWatersPlugin.Log.LogWarning("[Network] Could not disconnect after a world settings error: " + ex.Message);
        }
    }

    // ---- patched methods ---------------------------------------------------

    public static void AppendClientMarker(ZPackage pkg)
    {
        ZNet znet = ZNet.instance;
        if (znet == null || znet.IsServer() || pkg == null) return;
        if (!OpenWatersSettings.Enabled) return;
        // Without the read hook this client could not apply a server payload, so it does not
        // advertise support; a server whose settings affect generation then treats it as vanilla
        // and refuses it.
        if (!SettingsReadHookActive)
        {
            OpenWatersPlugin.Log.LogError(
                "[Network] Settings read hook is not active; not advertising Open Waters.");
            return;
        }

        // Written immediately before the PeerInfo invoke, which makes OWC1 the package tail that
        // HasClientMarker checks for.
        pkg.Write(ClientMarker);
        OpenWatersPlugin.Log.LogInfo("[Network] Sent client marker.");
    }

    public static void AppendPeerInfo(ZPackage pkg, ZRpc rpc)
    {
        // The server checks run in a fixed order. No payload is sent when the mod is disabled, the
        // write hook is missing, the world is the menu or OpenWatersPreview, or the settings do
        // not affect generation. Only after those checks is an unmarked client rejected, so
        // vanilla clients can still join default worlds.
        ZNet znet = ZNet.instance;
        if (znet == null || !znet.IsServer() || pkg == null) return;
        if (!OpenWatersSettings.Enabled)
        {
            OpenWatersPlugin.Log.LogInfo("[Network] Open Waters is disabled; no settings payload is sent.");
            return;
        }
        if (!SettingsWriteHookActive)
        {
            OpenWatersPlugin.Log.LogError(
                "[Network] SendPeerInfo hook is not active; no settings payload is sent.");
            return;
        }

        GenerationSession session = GenerationSession.Current;
        World world = session?.World;
        if (world == null || world.m_menu || world.m_worldName == "OpenWatersPreview")
        {
            OpenWatersPlugin.Log.LogWarning(
                "[Network] AppendPeerInfo skipped: world='" + (world == null ? "none" : world.m_worldName) + "', " +
                $"menu={world != null && world.m_menu}.");
            return;
        }

        WorldSettings settings = session.Settings;
        if (!settings.AffectsGeneration)
        {
            OpenWatersPlugin.Log.LogInfo("[Network] Vanilla world; no settings payload is sent.");
            return;
        }
        // Without the marker hook no client could ever be tagged, so enforcement is skipped
        // instead of refusing everyone.
        if (!ClientMarkerHookActive)
        {
            OpenWatersPlugin.Log.LogError(
                "[Network] Client marker hook is not active; skipping settings and client enforcement.");
            return;
        }
        if (!IsClientModded(rpc))
        {
            OpenWatersPlugin.Log.LogWarning("[Network] Rejecting a client without Open Waters; the server requires the mod.");
            RejectClient(rpc);
            return;
        }
        if (string.IsNullOrEmpty(world.m_seedName))
        {
            OpenWatersPlugin.Log.LogError("[Network] Server world has no seed; skipping the settings payload.");
            return;
        }

        // The written text is OWS1: followed by the serialized settings and seed; the logged bytes
        // value counts the characters of the serialized part only, without the marker.
        string payload = WorldSettingsCodec.Serialize(settings, world.m_seedName);
        pkg.Write(Marker + payload);
        OpenWatersPlugin.Log.LogInfo(
            "[Network] Sending world settings: world='" + world.m_worldName + "', seed='" + world.m_seedName + "', " +
            $"preset={settings.IslandAmount}, radius={settings.WorldRadius}, " +
            $"biomes={settings.StartBiomeLimit}, mountains={settings.ExcludeMountains}, " +
            $"generatorVersion={settings.GeneratorVersionValue}, modVersion={settings.ModVersion}, " +
            $"bytes={payload.Length}.");
    }

    private static bool HasClientMarker(ZPackage pkg)
    {
        // OWC1 is written last, so it must be the tail of the package.
        return PeerInfoProtocol.EndsWith(pkg.GetArray(), pkg.Size(), ClientMarkerBytes);
    }

    private static bool IsClientModded(ZRpc rpc)
    {
        // False for a null rpc or for any connection whose peer info did not end with OWC1.
        return rpc != null && _moddedClients.TryGetValue(rpc, out _);
    }

    // Sends vanilla's version-mismatch error, then kicks the peer so the
    // refusal is explicit.
    private static void RejectClient(ZRpc rpc)
    {
        if (rpc == null) return;
        try
        {
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        }
        catch (Exception ex)
        {
            OpenWatersPlugin.Log.LogWarning("[Network] Could not reject the client: " + ex.Message);
        }

        try
        {
            ZNet znet = ZNet.instance;
            // GetPeer(ZRpc) is reached by reflection; when it or ZNet is missing, the peer stays
            // null and only a warning is logged.
            MethodInfo getPeer = AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });
            ZNetPeer peer = znet != null && getPeer != null
                ? getPeer.Invoke(znet, new object[] { rpc }) as ZNetPeer
                : null;
            if (peer != null)
            {
                znet.Disconnect(peer);
                OpenWatersPlugin.Log.LogWarning("[Network] Kicked a client without Open Waters.");
            }
            else
            {
                OpenWatersPlugin.Log.LogWarning("[Network] Could not find the peer to kick; the client may stay connected.");
            }
        }
        catch (Exception ex)
        {
            OpenWatersPlugin.Log.LogWarning("[Network] Could not disconnect the client: " + ex.Message);
        }
    }

    public static void ReadPeerInfo(ZRpc rpc, ZPackage pkg)
    {
        // Reads from the package's current read position, so it sees whatever follows the fields
        // vanilla has read so far.
        ZNet znet = ZNet.instance;
        if (znet == null || znet.IsServer() || pkg == null)
        {
            OpenWatersPlugin.Log.LogInfo("[Network] ReadPeerInfo skipped: not a client.");
            return;
        }
        if (!OpenWatersSettings.Enabled)
        {
            // A disabled client drops any stored server settings and keeps vanilla generation.
            WorldSettingsStore.ClearRemoteSnapshot();
            return;
        }
        WorldSettingsStore.MarkPeerInfoReceived();
        try
        {
            int startPos = pkg.GetPos();
            int size = pkg.Size();
            PeerInfoPayloadKind kind = PeerInfoPayload.Read(pkg.GetArray(), startPos, size, Marker,
                out string text, out int bytesConsumed);
            OpenWatersPlugin.Log.LogInfo(
                $"[Network] ReadPeerInfo: position={startPos}, remaining={size - startPos}, kind={kind}.");
            // Advancing past the consumed extension lets the vanilla code after this call continue
            // reading at the bytes that follow it; when nothing was consumed, the position is left
            // unchanged.
            if (bytesConsumed > 0) pkg.SetPos(startPos + bytesConsumed);

            // NoExtension, EmptyExtension and OtherMod set no snapshot and play vanilla. Malformed
            // and UnsupportedVersion mark the payload invalid and leave the server. Any other kind
            // falls through to parsing.
            switch (kind)
            {
                case PeerInfoPayloadKind.NoExtension:
                    OpenWatersPlugin.Log.LogInfo("[Network] Server does not use Open Waters; playing a vanilla world.");
                    return;
                case PeerInfoPayloadKind.EmptyExtension:
                    OpenWatersPlugin.Log.LogWarning("[Network] PeerInfo extension is empty.");
                    return;
                case PeerInfoPayloadKind.OtherMod:
                    OpenWatersPlugin.Log.LogInfo("[Network] PeerInfo extension belongs to another mod; using vanilla generation.");
                    return;
                case PeerInfoPayloadKind.Malformed:
                    OpenWatersPlugin.Log.LogWarning("[Network] PeerInfo extension is malformed.");
                    WorldSettingsStore.MarkRemotePayloadInvalid();
                    RejectWithMessage(rpc, "The server sent a malformed Open Waters payload.");
                    return;
                case PeerInfoPayloadKind.UnsupportedVersion:
                    OpenWatersPlugin.Log.LogError("[Network] Server sent an unsupported Open Waters payload version.");
                    WorldSettingsStore.MarkRemotePayloadInvalid();
                    RejectWithMessage(rpc, "The server uses an Open Waters payload version this client does not support.");
                    return;
            }

            // Removes the first five characters, the length of OWS1:, so OWS1:abc becomes abc.
            string settingsText = text.Substring(Marker.Length);
            // m_world is read as a static field by passing null as the target; with no world
            // loaded, an empty seed is passed on.
            FieldInfo worldField = AccessTools.Field(typeof(ZNet), "m_world");
            World currentWorld = worldField != null ? worldField.GetValue(null) as World : null;
            string seed = currentWorld != null ? currentWorld.m_seedName : string.Empty;
            // The client's own seed is handed to TryParse with the text and is stored together
            // with the parsed settings in the snapshot.
            if (!WorldSettingsCodec.TryParse(settingsText, seed, out WorldSettings parsed))
            {
                OpenWatersPlugin.Log.LogError("[Network] Server sent invalid Open Waters settings.");
                WorldSettingsStore.MarkRemotePayloadInvalid();
                RejectWithMessage(rpc, "The server sent invalid Open Waters world settings.");
                return;
            }
            // A payload that parses but names a generator version this client cannot build is
            // refused the same way as a bad payload.
            if (!parsed.IsGeneratorCompatible)
            {
                OpenWatersPlugin.Log.LogError(
                    $"[Network] Server generator version {parsed.GeneratorVersionValue} is not supported " +
                    $"({WorldSettings.SupportedVersionsText}).");
                WorldSettingsStore.MarkRemotePayloadInvalid();
                RejectWithMessage(rpc,
                    $"The server uses generator version {parsed.GeneratorVersionValue}; " +
                    $"this client supports {WorldSettings.SupportedVersionsText}.");
                return;
            }

            WorldSettingsStore.SetRemoteSnapshot(parsed, seed);
            OpenWatersPlugin.Log.LogInfo(
                "[Network] Received world settings from server for seed '" + seed + "': " +
                $"preset={parsed.IslandAmount}, generatorVersion={parsed.GeneratorVersionValue}.");
        }
        catch (Exception ex)
        {
            // Exceptions are only logged; no rejection is sent and the client is not disconnected
            // here.
            OpenWatersPlugin.Log.LogWarning("[Network] Could not read world settings: " + ex.Message);
        }
    }
}
