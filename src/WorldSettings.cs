/*
 * Holds the settings that shape one world's generation and converts them to and from key=value
 * sidecar text tied to one world seed. It also searches directories for the sidecar that matches a
 * seed. Serialize writes every field plus a Base64 copy of the seed. TryParse requires all of
 * those keys, the current sidecar version and the same seed, then range-checks the values before
 * building a WorldSettings. SidecarLocator uses TryParse only as a match test, so a sidecar for
 * another seed, an unreadable file or a malformed one is passed over.
 */
using System;
using System.Collections.Generic;

namespace OpenWaters
{
    /// <summary>
    /// Immutable settings of a world, captured by the host when that world is first
    /// created.
    /// </summary>
    internal sealed class WorldSettings
    {
        /// <summary>
        /// TryParse accepts only SidecarVersion as the format version, and GeneratorVersion must be
        /// listed below for IsGeneratorCompatible to hold.
        /// </summary>
        public const int SidecarVersion = 1;
        public const int GeneratorVersion = 1;
        private static readonly int[] _supportedGeneratorVersions = { 1 };

        public static string SupportedVersionsText
        {
            // Joined as a comma-separated list, for example "1" for the single supported version.
            get { return string.Join(", ", _supportedGeneratorVersions); }
        }

        /// <summary>
        /// TryParse accepts islandAmount only from FewIslands to VanillaIslands, so a new value also
        /// needs that range changed.
        /// </summary>
        public const int FewIslands = 0;
        public const int MediumIslands = 1;
        public const int VanillaIslands = 2;

        /// <summary>
        /// TryParse rejects radii outside 6000 to 10000; the default equals the maximum.
        /// </summary>
        public const int MinWorldRadius = 6000;
        public const int MaxWorldRadius = 10000;
        public const int DefaultWorldRadius = 10000;

        /// <summary>
        /// Both biome limits must lie between 0 and this value; only StartBiomeLimit counts towards
        /// AffectsGeneration.
        /// </summary>
        public const int MaxBiomeLimit = 3;

        public readonly int IslandAmount;
        public readonly int WorldRadius;
        public readonly int BiomeLimit;
        public readonly int StartBiomeLimit;
        public readonly bool ExcludeMountains;

        /// <summary>
        /// Filled from the parsed text, so a loaded snapshot reports the versions it was written
        /// with.
        /// </summary>
        public readonly int SidecarFormatVersion;
        public readonly int GeneratorVersionValue;
        public readonly string ModVersion;

        // Auto mode profile values. These affect only the transient build seed.
        public readonly float FewLandFraction;
        public readonly float FewFrequencyScale;
        public readonly float FewPeakProtection;
        public readonly float FewDetailDamping;
        public readonly float FewMountainCompressionStart;
        public readonly float FewMountainCompressionFactor;

        /// <summary>
        /// Only the Few profile carries mountain compression values; the Medium profile has just
        /// these four.
        /// </summary>
        public readonly float MediumLandFraction;
        public readonly float MediumFrequencyScale;
        public readonly float MediumPeakProtection;
        public readonly float MediumDetailDamping;

        /// <summary>
        /// TryParse passes every argument explicitly, so the defaults here apply to settings built
        /// in code, such as Vanilla.
        /// </summary>
        public WorldSettings(int islandAmount, int worldRadius, int biomeLimit, int startBiomeLimit, bool excludeMountains,
            string modVersion = "0.1.0",
            float fewLandFraction = 0.27f, float fewFrequencyScale = 0.60f, float fewPeakProtection = 0.20f,
            float fewDetailDamping = 0.35f, float fewMountainCompressionStart = 0.34f, float fewMountainCompressionFactor = 0.55f,
            float mediumLandFraction = 0.50f, float mediumFrequencyScale = 0.70f, float mediumPeakProtection = 0.60f, float mediumDetailDamping = 0.35f,
            int sidecarFormatVersion = SidecarVersion, int generatorVersion = GeneratorVersion)
        {
            IslandAmount = islandAmount;
            WorldRadius = worldRadius;
            BiomeLimit = biomeLimit;
            StartBiomeLimit = startBiomeLimit;
            ExcludeMountains = excludeMountains;
            ModVersion = modVersion;
            FewLandFraction = fewLandFraction;
            FewFrequencyScale = fewFrequencyScale;
            FewPeakProtection = fewPeakProtection;
            FewDetailDamping = fewDetailDamping;
            FewMountainCompressionStart = fewMountainCompressionStart;
            FewMountainCompressionFactor = fewMountainCompressionFactor;
            MediumLandFraction = mediumLandFraction;
            MediumFrequencyScale = mediumFrequencyScale;
            MediumPeakProtection = mediumPeakProtection;
            MediumDetailDamping = mediumDetailDamping;
            SidecarFormatVersion = sidecarFormatVersion;
            GeneratorVersionValue = generatorVersion;
        }

        public static WorldSettings Vanilla
        {
            // Vanilla island amount, full radius and both limits 0, so AffectsGeneration is false
            // for it.
            get { return new WorldSettings(VanillaIslands, DefaultWorldRadius, 0, 0, false); }
        }

        public bool AffectsGeneration
        {
            // WorldRadius and BiomeLimit do not count here.
            get { return IslandAmount != VanillaIslands || ExcludeMountains || StartBiomeLimit != 0; }
        }

        public bool IsGeneratorCompatible
        {
            // A version missing from the supported list, such as 2, makes a received snapshot
            // resolve as incompatible.
            get { return Array.IndexOf(_supportedGeneratorVersions, GeneratorVersionValue) >= 0; }
        }

        public float LandFraction
        {
            // Any amount other than Few or Medium, VanillaIslands included, gives 1, the full
            // vanilla land.
            get { return IslandAmount == FewIslands ? FewLandFraction : (IslandAmount == MediumIslands ? MediumLandFraction : 1f); }
        }

        public float FrequencyScale
        {
            // Unlike LandFraction, this getter and the two below fall back to the Medium values
            // for every amount other than FewIslands, VanillaIslands included.
            get { return IslandAmount == FewIslands ? FewFrequencyScale : MediumFrequencyScale; }
        }

        public float DetailDamping
        {
            get { return IslandAmount == FewIslands ? FewDetailDamping : MediumDetailDamping; }
        }

        public float PeakProtection
        {
            get { return IslandAmount == FewIslands ? FewPeakProtection : MediumPeakProtection; }
        }
    }

    /// <summary>
    /// Plain key=value text. Unknown keys are ignored; any parse failure
    /// makes the whole sidecar void.
    /// </summary>
    internal static class WorldSettingsCodec
    {
        public static string Serialize(WorldSettings settings, string seed)
        {
            var text = new System.Text.StringBuilder();
            // TryParse skips this comment line and splits on both '\r' and '\n', so the line
            // ending AppendLine uses does not matter.
            text.AppendLine("# Open Waters world settings");
            WriteInt(text, "version", settings.SidecarFormatVersion);
            WriteInt(text, "generatorVersion", settings.GeneratorVersionValue);
            WriteString(text, "modVersion", settings.ModVersion);
            // The seed is stored as Base64 of its UTF-8 bytes, so seeds containing '=', '#' or
            // line breaks survive the line format.
            WriteString(text, "seed", Encode(seed));
            WriteInt(text, "islandAmount", settings.IslandAmount);
            WriteInt(text, "worldRadius", settings.WorldRadius);
            WriteInt(text, "biomeLimit", settings.BiomeLimit);
            WriteInt(text, "startBiomeLimit", settings.StartBiomeLimit);
            WriteBool(text, "excludeMountains", settings.ExcludeMountains);
            WriteFloat(text, "fewLandFraction", settings.FewLandFraction);
            WriteFloat(text, "fewFrequencyScale", settings.FewFrequencyScale);
            WriteFloat(text, "fewPeakProtection", settings.FewPeakProtection);
            WriteFloat(text, "fewDetailDamping", settings.FewDetailDamping);
            WriteFloat(text, "fewMountainCompressionStart", settings.FewMountainCompressionStart);
            WriteFloat(text, "fewMountainCompressionFactor", settings.FewMountainCompressionFactor);
            WriteFloat(text, "mediumLandFraction", settings.MediumLandFraction);
            WriteFloat(text, "mediumFrequencyScale", settings.MediumFrequencyScale);
            WriteFloat(text, "mediumPeakProtection", settings.MediumPeakProtection);
            WriteFloat(text, "mediumDetailDamping", settings.MediumDetailDamping);
            return text.ToString();
        }

        public static bool TryParse(string text, string seed, out WorldSettings settings)
        {
            settings = null;
            if (string.IsNullOrEmpty(text) || seed == null) return false;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Empty entries are dropped and each line is trimmed, so blank lines and indentation
            // are ignored.
            foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var separator = line.IndexOf('=');
                // A line without '=' or with nothing before it voids the whole text.
                if (separator <= 0) return false;
                var key = line.Substring(0, separator).Trim();
                // Keys are compared ignoring case, so "Seed" after "seed" counts as a repeat and
                // also voids the text.
                if (values.ContainsKey(key)) return false;
                // Only the first '=' splits the line, so values such as Base64 with '=' padding
                // stay whole.
                values[key] = line.Substring(separator + 1).Trim();
            }

            int version, generatorVersion, amount, radius, biomeLimit, startBiomeLimit;
            bool excludeMountains;
            string modVersion, encodedSeed;
            float fewLandFraction, fewFrequencyScale, fewPeakProtection, fewDetailDamping;
            float fewCompressionStart, fewCompressionFactor;
            float mediumLandFraction, mediumFrequencyScale, mediumPeakProtection, mediumDetailDamping;
            string decodedSeed;
            // Every written key must be present and parse, and version must equal SidecarVersion.
            // The decoded seed must match the requested seed exactly, so a sidecar from another
            // world fails here.
            if (!TryGetInt(values, "version", out version) || version != WorldSettings.SidecarVersion ||
                !TryGetInt(values, "generatorVersion", out generatorVersion) ||
                !TryGetString(values, "modVersion", out modVersion) ||
                !values.TryGetValue("seed", out encodedSeed) ||
                !TryDecode(encodedSeed, out decodedSeed) || decodedSeed != seed ||
                !TryGetInt(values, "islandAmount", out amount) ||
                !TryGetInt(values, "worldRadius", out radius) ||
                !TryGetInt(values, "biomeLimit", out biomeLimit) ||
                !TryGetInt(values, "startBiomeLimit", out startBiomeLimit) ||
                !TryGetBool(values, "excludeMountains", out excludeMountains) ||
                !TryGetFloat(values, "fewLandFraction", out fewLandFraction) ||
                !TryGetFloat(values, "fewFrequencyScale", out fewFrequencyScale) ||
                !TryGetFloat(values, "fewPeakProtection", out fewPeakProtection) ||
                !TryGetFloat(values, "fewDetailDamping", out fewDetailDamping) ||
                !TryGetFloat(values, "fewMountainCompressionStart", out fewCompressionStart) ||
                !TryGetFloat(values, "fewMountainCompressionFactor", out fewCompressionFactor) ||
                !TryGetFloat(values, "mediumLandFraction", out mediumLandFraction) ||
                !TryGetFloat(values, "mediumFrequencyScale", out mediumFrequencyScale) ||
                !TryGetFloat(values, "mediumPeakProtection", out mediumPeakProtection) ||
                !TryGetFloat(values, "mediumDetailDamping", out mediumDetailDamping)) return false;

            // Allowed ranges: island amount 0 to 2, radius 6000 to 10000, both biome limits 0 to
            // 3, land fractions 0.01 to 1, frequency scales 0.1 to 2 and the other floats 0 to 1.
            // generatorVersion is not checked here, so an unsupported one still parses and is
            // caught later by IsGeneratorCompatible.
            if (amount < WorldSettings.FewIslands || amount > WorldSettings.VanillaIslands || radius < WorldSettings.MinWorldRadius || radius > WorldSettings.MaxWorldRadius ||
                biomeLimit < 0 || biomeLimit > WorldSettings.MaxBiomeLimit ||
                startBiomeLimit < 0 || startBiomeLimit > WorldSettings.MaxBiomeLimit ||
                !IsInRange(fewLandFraction, 0.01f, 1f) || !IsInRange(fewFrequencyScale, .1f, 2f) ||
                !IsInRange(fewPeakProtection, 0f, 1f) || !IsInRange(fewDetailDamping, 0f, 1f) ||
                !IsInRange(fewCompressionStart, 0f, 1f) || !IsInRange(fewCompressionFactor, 0f, 1f) ||
                !IsInRange(mediumLandFraction, 0.01f, 1f) || !IsInRange(mediumFrequencyScale, .1f, 2f) ||
                !IsInRange(mediumPeakProtection, 0f, 1f) || !IsInRange(mediumDetailDamping, 0f, 1f)) return false;
            // The parsed version and generator version are passed through, so the result reports
            // what the text held.
            settings = new WorldSettings(amount, radius, biomeLimit, startBiomeLimit, excludeMountains, modVersion, fewLandFraction, fewFrequencyScale, fewPeakProtection, fewDetailDamping, fewCompressionStart, fewCompressionFactor, mediumLandFraction, mediumFrequencyScale, mediumPeakProtection, mediumDetailDamping, version, generatorVersion);
            return true;
        }

        private static bool IsInRange(float value, float min, float max)
        {
            // A NaN value fails and is rejected; bounds are inclusive, so 0.01 and 1 are both
            // accepted as land fractions.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
        }

        private static string Encode(string value)
        {
            // The seed must not be null, since Encoding.UTF8.GetBytes throws on null.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
        }

        private static bool TryDecode(string value, out string decoded)
        {
            decoded = null;
            try
            {
                // Malformed Base64 throws FormatException and fails the parse; the default UTF-8
                // decoder replaces invalid byte sequences rather than throwing.
                var bytes = Convert.FromBase64String(value);
                decoded = System.Text.Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch (FormatException) { return false; }
        }

        private static void WriteInt(System.Text.StringBuilder text, string key, int value)
        {
            text.Append(key).Append('=').Append(value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        }

        private static void WriteBool(System.Text.StringBuilder text, string key, bool value)
        {
            // Writes lowercase true or false, which bool.TryParse accepts.
            text.Append(key).Append('=').Append(value ? "true" : "false").Append('\n');
        }

        private static void WriteFloat(System.Text.StringBuilder text, string key, float value)
        {
            // The "R" round-trip format writes enough digits for float.TryParse to restore the
            // same value, for example 0.27.
            text.Append(key).Append('=').Append(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        }

        private static void WriteString(System.Text.StringBuilder text, string key, string value)
        {
            // Writes the value unchanged; the seed is already Base64-encoded when it is passed
            // here.
            text.Append(key).Append('=').Append(value).Append('\n');
        }

        private static bool TryGetString(Dictionary<string, string> values, string key, out string value)
        {
            // A key that is present but empty counts as missing, so a line reading "modVersion="
            // voids the sidecar.
            return values.TryGetValue(key, out value) && !string.IsNullOrEmpty(value);
        }

        private static bool TryGetInt(Dictionary<string, string> values, string key, out int value)
        {
            value = 0;
            string raw;
            return values.TryGetValue(key, out raw) &&
                   int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetBool(Dictionary<string, string> values, string key, out bool value)
        {
            value = false;
            string raw;
            // bool.TryParse ignores letter case, so True and TRUE also parse.
            return values.TryGetValue(key, out raw) && bool.TryParse(raw, out value);
        }

        private static bool TryGetFloat(Dictionary<string, string> values, string key, out float value)
        {
            value = 0f;
            string raw;
            return values.TryGetValue(key, out raw) &&
                   float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Finds the first sidecar in the given directories whose stored seed matches.
    /// </summary>
    internal static class SidecarLocator
    {
        public static string FindBySeed(string[] directories, string seed,
            Func<string, string> read, Func<string, string> toSidecarPath)
        {
            // A null directory list or an empty seed finds nothing.
            if (directories == null || string.IsNullOrEmpty(seed)) return null;
            foreach (var directory in directories)
            {
                // Any exception from mapping or reading one directory's path is swallowed, and the
                // search moves on to the next directory.
                try
                {
                    var path = toSidecarPath(directory);
                    WorldSettings settings;
                    // The first directory in array order whose sidecar parses for this seed wins;
                    // its path is returned, not the settings.
                    if (WorldSettingsCodec.TryParse(read(path), seed, out settings)) return path;
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
