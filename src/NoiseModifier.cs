/*
 * Reads the world generator's noise offsets by reflection and stores them on the current
 * GenerationSession. It then either prepares only the start-island analysis, on the vanilla island
 * preset, or builds a custom NoiseField and calibrates a height offset against the generator's own
 * GetBaseHeight. SetWorld must begin a session before Build runs. After that, ApplyGlobal turns
 * the session's field and offset into a height and passes it through StartIslandModifier. The
 * logging helpers read generator fields by name and return sentinel values when a field is absent.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OpenWaters
{
    internal static class NoiseModifier
    {
        /// <summary>
        /// A vanilla base height above this value counts as land when the calibrator compares
        /// vanilla land with the custom field.
        /// </summary>
        private const float OceanThreshold = 0.02f;

        public static bool Active => GenerationSession.Current.Active;
        public static bool UsesGlobalNoise => GenerationSession.Current.UsesGlobalNoise;
        public static float HeightOffset => GenerationSession.Current.HeightOffset;

        /// <summary>
        /// Reads GenerationSession.Current rather than a passed session. Inside CreateConfig,
        /// called from Build, that is the same session Build fetched.
        /// </summary>
        private static bool IsFew => GenerationSession.Current.Settings.IslandAmount == WorldSettings.FewIslands;

        public static void SetWorld(World world, WorldSettings settings)
        {
            GenerationSession.Begin(world, settings);
        }

        public static void Cancel()
        {
            GenerationSession.Current.Cancel();
        }

        /// <summary>
        /// Missing world data is logged as the names "none", seed 0 and version -1, so a log line
        /// is produced even before a world is set.
        /// </summary>
        public static void LogGeneratorState(string scope, WorldGenerator generator)
        {
            if ((object)generator == null)
            {
                OpenWatersPlugin.Log.LogWarning("[Gen] Generator state (" + scope + "): no generator.");
                return;
            }

            World world = generator.m_world;
            string worldName = (object)world != null ? world.m_worldName : "none";
            string seedName = (object)world != null ? world.m_seedName : "none";
            int seed = (object)world != null ? world.m_seed : 0;
            int version = (object)world != null ? world.m_worldGenVersion : -1;

            OpenWatersPlugin.Log.LogInfo(
                "[Gen] Generator state: scope=" + scope + ", world='" + worldName + "', seedName='" + seedName + "', " +
                string.Format("seed={0}, version={1}, ", seed, version) +
                string.Format("offset0={0:0.0000}, ", ReadFloat(generator, "m_offset0")) +
                string.Format("offset1={0:0.0000}, ", ReadFloat(generator, "m_offset1")) +
                string.Format("riverSeed={0}, ", ReadInt(generator, "m_riverSeed")) +
                string.Format("streamSeed={0}, ", ReadInt(generator, "m_streamSeed")) +
                string.Format("rivers={0}, ", ReadCount(generator, "m_rivers")) +
                string.Format("streams={0}, ", ReadCount(generator, "m_streams")) +
                string.Format("lakes={0}.", ReadCount(generator, "m_lakes")));
        }

        private static float ReadFloat(WorldGenerator generator, string field)
        {
            FieldInfo info = AccessTools.Field(typeof(WorldGenerator), field);
            // NaN marks a field that was not found under that name, so it cannot be mistaken for a
            // real offset.
            return info != null ? (float)info.GetValue(generator) : float.NaN;
        }

        private static int ReadInt(WorldGenerator generator, string field)
        {
            FieldInfo info = AccessTools.Field(typeof(WorldGenerator), field);
            return info != null ? (int)info.GetValue(generator) : -1;
        }

        private static int ReadCount(WorldGenerator generator, string field)
        {
            FieldInfo info = AccessTools.Field(typeof(WorldGenerator), field);
            // -1 means the field does not exist. 0 below means it exists but its value is null or
            // not an ICollection.
            if (info == null)
            {
                return -1;
            }

            return info.GetValue(generator) is ICollection collection ? collection.Count : 0;
        }

        public static void Build(WorldGenerator generator)
        {
            GenerationSession session = GenerationSession.Current;
            // BeginBuild runs before any early return, so it is called even for menu worlds and
            // for settings that do not affect generation.
            session.BeginBuild();
            WorldSettings settings = session.Settings;
            World world = session.World;
            if ((object)world == null || world.m_menu || !settings.AffectsGeneration)
            {
                return;
            }

            // Start of the timing reported in the log lines; it covers reflection, calibration and
            // island analysis.
            long started = DateTime.UtcNow.Ticks;
            try
            {
                FieldInfo offset0Field = AccessTools.Field(typeof(WorldGenerator), "m_offset0");
                FieldInfo offset1Field = AccessTools.Field(typeof(WorldGenerator), "m_offset1");
                FieldInfo minDistanceField = AccessTools.Field(typeof(WorldGenerator), "m_minMountainDistance");
                // A missing offset field makes GetValue throw on a null FieldInfo, which the catch
                // turns into a logged error and a return without MarkReady.
                session.Offset0 = (float)offset0Field.GetValue(generator);
                session.Offset1 = (float)offset1Field.GetValue(generator);
                // Only the mountain distance is optional; 1000 is used when the field is absent.
                session.MinMountainDistance =
                    minDistanceField != null ? (float)minDistanceField.GetValue(generator) : 1000f;
            }
            catch (Exception exception)
            {
                OpenWatersPlugin.Log.LogError(string.Format("[Gen] Could not read noise offsets: {0}", exception));
                return;
            }

            MethodInfo original = AccessTools.Method(typeof(WorldGenerator), "GetBaseHeight");
            if (original == null)
            {
                OpenWatersPlugin.Log.LogError("[Gen] Could not find WorldGenerator.GetBaseHeight.");
                return;
            }

            GetBaseHeightDelegate callOriginal;
            try
            {
                // Binds GetBaseHeight to this generator instance so the calibrator can sample
                // vanilla heights with menuTerrain set to false.
                callOriginal = (GetBaseHeightDelegate)Delegate.CreateDelegate(
                    typeof(GetBaseHeightDelegate), generator, original);
            }
            catch (Exception exception)
            {
                OpenWatersPlugin.Log.LogError(string.Format("[Gen] Could not bind GetBaseHeight: {0}", exception));
                return;
            }

            // Any island preset other than vanilla switches heights over to the custom noise
            // field.
            session.UsesGlobalNoise = settings.IslandAmount != WorldSettings.VanillaIslands;

            // The field is built and stored before the branch, so the session holds it on the
            // vanilla path too.
            NoiseField field = new NoiseField(new UnityNoise(), CreateConfig(session));
            session.Field = field;
            float radius = settings.WorldRadius;

            if (!session.UsesGlobalNoise)
            {
                // On the vanilla preset with neither start-island option set, nothing else is
                // needed, and the session is left without MarkReady.
                if (!settings.ExcludeMountains && settings.StartBiomeLimit == 0)
                {
                    return;
                }

                // The analysis area reaches 500 units past the world radius.
                IslandAnalysis.Build(generator, radius + 500f);
                session.MarkReady();
                long quickMilliseconds = (DateTime.UtcNow.Ticks - started) / TimeSpan.TicksPerMillisecond;
                OpenWatersPlugin.Log.LogInfo(
                    string.Format("[Gen] Start island only: preset=Vanilla, startIsland={0}, ", IslandAnalysis.StartCells) +
                    string.Format("biomeLimit={0}, time={1} ms.", settings.StartBiomeLimit, quickMilliseconds));
                return;
            }

            LandCalibrator calibrator = new LandCalibrator(radius);
            // Calibration compares the custom field with vanilla land, where vanilla land means a
            // GetBaseHeight result above OceanThreshold. The resulting Offset becomes the
            // session's HeightOffset.
            calibrator.Run(field, (wx, wy) => callOriginal(wx, wy, false) > OceanThreshold);
            session.HeightOffset = calibrator.Offset;
            session.MarkReady();

            int startCells = 0;
            // Island analysis runs only when an option needs it; otherwise the log reports
            // startIsland=0.
            if (settings.ExcludeMountains || settings.StartBiomeLimit != 0)
            {
                IslandAnalysis.Build(generator, radius + 500f);
                startCells = IslandAnalysis.StartCells;
            }

            long milliseconds = (DateTime.UtcNow.Ticks - started) / TimeSpan.TicksPerMillisecond;
            OpenWatersPlugin.Log.LogInfo(
                "[Gen] Noise frequency: preset=" + WorldSettingsStore.GetDisplayName(settings) + ", " +
                string.Format("scale={0:0.00}, detail={1:0.00}, ", field.FrequencyScale, field.DetailDamping) +
                string.Format("peak={0:0.00}, vanillaLand={1}, ", field.PeakProtection, calibrator.VanillaLand) +
                string.Format("target={0}, actual={1}, ", calibrator.TargetLand, calibrator.ActualLand) +
                string.Format("mountains={0} ", calibrator.ActualMountains) +
                string.Format("({0:0}% of land), ",
                    calibrator.ActualLand > 0 ? 100f * calibrator.ActualMountains / calibrator.ActualLand : 0f) +
                string.Format("startIsland={0}, offset={1:0.000}, time={2} ms.",
                    startCells, calibrator.Offset, milliseconds));
        }

        private static NoiseFieldConfig CreateConfig(GenerationSession session)
        {
            // Mountain compression is neutral (start 0, factor 1) unless the island amount is
            // FewIslands.
            bool few = IsFew;
            WorldSettings settings = session.Settings;
            return new NoiseFieldConfig
            {
                FrequencyScale = settings.FrequencyScale,
                LandFraction = settings.LandFraction,
                DetailDamping = settings.DetailDamping,
                PeakProtection = settings.PeakProtection,
                MountainCompressionStart = few ? settings.FewMountainCompressionStart : 0f,
                MountainCompressionFactor = few ? settings.FewMountainCompressionFactor : 1f,
                Offset0 = session.Offset0,
                Offset1 = session.Offset1,
                MinMountainDistance = session.MinMountainDistance
            };
        }

        public static float ApplyGlobal(GenerationSession session, float wx, float wy)
        {
            NoiseField field = session.Field;
            // Adds the calibrated offset to the field's base height and compresses the result.
            // StartIslandModifier then applies the mountain cap on the start island.
            float value = field.Compress(field.BaseHeight(wx, wy, session.HeightOffset));
            return StartIslandModifier.Apply(value, wx, wy);
        }

        // The only Unity dependency in this file.
        private sealed class UnityNoise : INoise
        {
            public float Perlin(double x, double y)
            {
                // Narrows the coordinates to float because Mathf.PerlinNoise takes float
                // arguments.
                return Mathf.PerlinNoise((float)x, (float)y);
            }
        }

        /// <summary>
        /// Matches GetBaseHeight's parameters and return type, which Delegate.CreateDelegate
        /// requires in order to bind it.
        /// </summary>
        private delegate float GetBaseHeightDelegate(float wx, float wy, bool menuTerrain);
    }
}
