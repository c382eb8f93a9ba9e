/*
 * Holds the per-world generation state that the terrain hooks read through the static Current
 * instance. Begin replaces Current with a fresh session, takes over any one-shot defer flag and
 * clears island analysis. BeginBuild, BeginAnalysis and MarkReady then move Stage forward, and
 * Cancel drops back to Idle while wiping the noise field and the analysis results. Current starts
 * as a session with no world and vanilla settings, so hooks can read it before any world is set.
 */
using UnityEngine;

namespace OpenWaters
{
    /// <summary>
    /// Idle and Calibrating leave the height and biome hooks vanilla; Analyzing lets island analysis
    /// sample the built terrain; Ready applies every change.
    /// </summary>
    internal enum GenerationStage
    {
        Idle,
        Calibrating,
        Analyzing,
        Ready
    }

    internal sealed class GenerationSession
    {
        /// <summary>
        /// One-shot flag. DeferNextSession sets it, and Begin copies it into the next session and
        /// resets it, so it only affects that one session.
        /// </summary>
        private static bool _deferNextSession;

        public readonly World World;
        public readonly WorldSettings Settings;
        public float Offset0, Offset1, HeightOffset;
        public bool Active, UsesGlobalNoise;
        public NoiseField Field;
        public GenerationStage Stage { get; private set; }

        public float MinMountainDistance = 1000f;
        public bool DeferIslandAnalysis { get; set; }

        public GenerationSession(World world, WorldSettings settings)
        {
            World = world;
            // A null settings argument falls back to the vanilla settings, so Settings is never
            // null.
            Settings = settings ?? WorldSettings.Vanilla;
        }

        public static GenerationSession Current { get; private set; } = new(null, WorldSettings.Vanilla);

        public static void DeferNextSession()
        {
            _deferNextSession = true;
        }

        public static void ClearDeferredSession()
        {
            _deferNextSession = false;
        }

        public static void Begin(World world, WorldSettings settings)
        {
            Current = new GenerationSession(world, settings) { DeferIslandAnalysis = _deferNextSession };
            _deferNextSession = false;
            IslandAnalysis.Clear();
        }

        public void BeginBuild()
        {
            Stage = GenerationStage.Calibrating;
            Active = false;
            HeightOffset = 0f;
            Field = null;
        }

        public void BeginAnalysis() => Stage = GenerationStage.Analyzing;

        public void MarkReady()
        {
            Stage = GenerationStage.Ready;
            Active = true;
        }

        public void Cancel()
        {
            Stage = GenerationStage.Idle;
            Active = false;
            HeightOffset = 0f;
            UsesGlobalNoise = false;
            Field = null;
            DeferIslandAnalysis = false;
            IslandAnalysis.Clear();
        }
    }
}
