using System;
using System.IO;

namespace OpenWaters
{
    internal enum SidecarStatus
    {
        Missing,
        Valid,
        Invalid
    }

    internal interface ISidecarStorage
    {
        bool Exists(string path);
        string Read(string path);
        void Write(string path, string text);
        void Delete(string path);
        void Move(string source, string destination);
        string[] GetDirectories(string path);
    }

    /// <summary>
    /// Each world's settings, kept in a sidecar file beside the world's save files; the choices made
    /// in the world creation UI for the next new world; and the server's snapshot on a client.
    /// </summary>
    internal static class WorldSettingsStore
    {
        public const string PreviewWorldName = "OpenWatersPreview";
        private const string SidecarExtension = ".openwaters";

        private static readonly RemoteSettingsState _remote = new RemoteSettingsState();

        private static readonly ISidecarStorage Storage = new FileSidecarStorage();

        /// <summary>
        /// Why the last ValidateForLoad gave its status.
        /// </summary>
        public static string LastMessage { get; private set; } = string.Empty;

        // The world creation UI's choices. They start as Vanilla's.
        public static int IslandAmount = WorldSettings.Vanilla.IslandAmount;
        public static int StartBiomeLimit = WorldSettings.Vanilla.StartBiomeLimit;
        public static bool ExcludeMountains = WorldSettings.Vanilla.ExcludeMountains;

        /// <summary>
        /// The UI's choices with the config's Few and Medium profile values. Nothing offers a world
        /// radius or a biome limit, so they keep their defaults.
        /// </summary>
        public static WorldSettings CreateNewWorldSettings()
        {
            return new WorldSettings(IslandAmount, WorldSettings.DefaultWorldRadius, 0, StartBiomeLimit, ExcludeMountains,
                OpenWatersPlugin.PluginVersion,
                OpenWatersPlugin.FewLandFractionConfig.Value, OpenWatersPlugin.FewFrequencyScaleConfig.Value,
                OpenWatersPlugin.FewPeakProtectionConfig.Value, OpenWatersPlugin.FewDetailDampingConfig.Value,
                OpenWatersPlugin.FewMountainCompressionStartConfig.Value, OpenWatersPlugin.FewMountainCompressionFactorConfig.Value,
                OpenWatersPlugin.MediumLandFractionConfig.Value, OpenWatersPlugin.MediumFrequencyScaleConfig.Value,
                OpenWatersPlugin.MediumPeakProtectionConfig.Value, OpenWatersPlugin.MediumDetailDampingConfig.Value);
        }

        /// <summary>
        /// Settings that affect generation are written to a temporary file that is then moved into
        /// place; other settings get no sidecar, and a stale one under that name is removed.
        /// </summary>
        public static bool TryWriteForNewWorld(string name, string seed, out string reason)
        {
            reason = null;
            WorldSettings settings = CreateNewWorldSettings();
            string path = SidecarPath(World.GetWorldSavePath(), name);
            try
            {
                if (!settings.AffectsGeneration)
                {
                    if (Storage.Exists(path)) Storage.Delete(path);
                    OpenWatersPlugin.Log.LogInfo($"[Settings] World '{name}' uses vanilla settings; no sidecar is written.");
                    return true;
                }

                string temporary = path + ".tmp";
                Storage.Write(temporary, WorldSettingsCodec.Serialize(settings, seed));
                // Move throws where the destination exists.
                if (Storage.Exists(path)) Storage.Delete(path);
                Storage.Move(temporary, path);
                OpenWatersPlugin.Log.LogInfo($"[Settings] Wrote {GetDisplayName(settings)} settings for world '{name}' to {path}.");
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A sidecar that does not parse for the world's seed, or that names an unsupported generator
        /// version, is Invalid; no sidecar at all is a vanilla world.
        /// </summary>
        public static SidecarStatus ValidateForLoad(World world)
        {
            string[] directories = Storage.GetDirectories(World.SaveDataPath);
            WorldSettings settings = ReadSidecar(world, directories);
            if (settings != null && !settings.IsGeneratorCompatible)
            {
                LastMessage = $"World '{world.m_worldName}' was made with generator version {settings.GeneratorVersionValue}; " +
                    $"this version of Open Waters supports {WorldSettings.SupportedVersionsText}.";
                return SidecarStatus.Invalid;
            }
            if (settings != null)
            {
                LastMessage = $"World '{world.m_worldName}' uses the {GetDisplayName(settings)} settings.";
                return SidecarStatus.Valid;
            }
            foreach (string directory in directories)
            {
                if (!Storage.Exists(SidecarPath(directory, world.m_worldName))) continue;
                LastMessage = $"The settings file of world '{world.m_worldName}' is damaged or belongs to another world.";
                return SidecarStatus.Invalid;
            }
            LastMessage = $"World '{world.m_worldName}' has no Open Waters settings; it loads as a vanilla world.";
            return SidecarStatus.Missing;
        }

        /// <summary>
        /// The settings a world is generated with.
        /// </summary>
        public static WorldSettings Apply(World world)
        {
            WorldSettings settings;
            string source;
            if (!OpenWatersSettings.Enabled || world.m_menu)
            {
                settings = WorldSettings.Vanilla;
                source = OpenWatersSettings.Enabled ? "the menu world" : "Open Waters disabled";
            }
            else if (world.m_worldName == PreviewWorldName)
            {
                settings = CreateNewWorldSettings();
                source = "the world creation choices";
            }
            else if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                RemoteSettingsStatus status = _remote.Resolve(world.m_seedName, out WorldSettings remote);
                settings = status == RemoteSettingsStatus.Accepted ? remote : WorldSettings.Vanilla;
                source = "the server (" + status + ")";
            }
            else
            {
                settings = ReadSidecar(world, Storage.GetDirectories(World.SaveDataPath));
                source = settings != null ? "the sidecar" : "no sidecar";
                settings ??= WorldSettings.Vanilla;
            }
            OpenWatersPlugin.Log.LogInfo($"[Settings] World '{world.m_worldName}': {GetDisplayName(settings)} from {source}.");
            return settings;
        }

        public static string GetDisplayName(WorldSettings settings)
        {
            switch (settings.IslandAmount)
            {
                case WorldSettings.FewIslands: return "Few";
                case WorldSettings.MediumIslands: return "Medium";
                default: return "Vanilla";
            }
        }

        public static void ClearRemoteSnapshot() => _remote.Clear();
        public static void MarkPeerInfoReceived() => _remote.MarkPeerInfoReceived();
        public static void MarkRemotePayloadInvalid() => _remote.MarkPayloadInvalid();
        public static void SetRemoteSnapshot(WorldSettings settings, string seed) => _remote.Set(settings, seed);

        /// <summary>
        /// Null when no world folder holds a sidecar of this world that parses for its seed.
        /// </summary>
        private static WorldSettings ReadSidecar(World world, string[] directories)
        {
            // FindBySeed returns right after the read that parsed, so text is that sidecar's.
            string text = null;
            string path = SidecarLocator.FindBySeed(directories, world.m_seedName, file => text = Storage.Read(file),
                directory => SidecarPath(directory, world.m_worldName));
            if (path == null) return null;
            WorldSettingsCodec.TryParse(text, world.m_seedName, out WorldSettings settings);
            return settings;
        }

        private static string SidecarPath(string directory, string worldName)
        {
            return Path.Combine(directory, worldName + SidecarExtension);
        }
    }
}
