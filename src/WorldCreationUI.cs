/*
 * Draws the plugin's world-creation controls while the menu's new-world panel is open and runs an
 * island preview of the typed seed. OnGUI writes the choices straight into WorldSettingsStore and
 * starts the preview. StartPreview generates the world with the next generation session deferred,
 * then starts IslandAnalysis. Update then feeds the analysis RowsPerFrame rows each frame. When
 * the analysis ends, Update marks the session ready and builds the result text. Closing the panel
 * or changing a choice cancels a running preview.
 */
using System;
using UnityEngine;

namespace OpenWaters
{
    /// <summary>
    /// The world creation controls, drawn while the main menu's new-world panel is open, and the
    /// island preview of the typed seed, whose analysis runs a few rows each frame.
    /// </summary>
    internal sealed class WorldCreationUI : MonoBehaviour
    {
        /// <summary>
        /// This is the number of analysis rows done per Update. A larger value finishes the preview
        /// in fewer frames but makes each of those frames longer.
        /// </summary>
        private const int RowsPerFrame = 16;
        // Indexed by WorldSettings.FewIslands, MediumIslands and VanillaIslands.
        private static readonly string[] IslandAmountLabels = { "Few", "Medium", "Vanilla" };
        // Indexed by StartBiomeLimit, as StartIslandModifier reads it.
        private static readonly string[] StartBiomeLabels = { "Any biomes", "Meadows", "Meadows and Black Forest" };

        /// <summary>
        /// This is true from a successful IslandAnalysis.Begin until the analysis finishes or
        /// CancelPreview runs. Update does nothing while it is false.
        /// </summary>
        private bool _previewRunning;
        private string _previewResult = "No preview yet.";

        private static bool PanelOpen
        {
            get
            {
                FejdStartup menu = FejdStartup.instance;
                // A missing menu or panel counts as closed, so OnGUI draws nothing and Update
                // cancels a running preview.
                return menu != null && menu.m_newWorldPanel != null && menu.m_newWorldPanel.activeInHierarchy;
            }
        }

        private void Update()
        {
            if (!_previewRunning) return;
            if (!PanelOpen)
            {
                CancelPreview("the panel was closed");
                return;
            }
            // SampleRows returns true while rows remain. The first call that returns false falls
            // through to finishing.
            if (IslandAnalysis.SampleRows(RowsPerFrame)) return;

            IslandAnalysis.Finish();
            GenerationSession.Current.MarkReady();
            _previewRunning = false;
            IslandInfo start = IslandAnalysis.StartIsland;
            // CellSize is squared and divided by 1e6 to give km² per cell. For example, a CellSize
            // of 100 gives 0.01 km² per cell, so 250 start cells show as "2.50 km²".
            float cellKm2 = IslandAnalysis.CellSize * IslandAnalysis.CellSize / 1e6f;
            _previewResult = $"Islands: {IslandAnalysis.Islands?.Count ?? 0}; start island: " + (start == null
                ? "none"
                : $"{IslandAnalysis.StartCells * cellKm2:0.00} km², mostly {start.DominantBiome} ({start.DominantShare:P0})");
        }

        private void OnGUI()
        {
            if (!PanelOpen) return;
            GUILayout.BeginArea(new Rect(20f, 20f, 420f, 280f));
            bool enabled = GUILayout.Toggle(OpenWatersSettings.Enabled, "Open Waters");
            // Comparing with the stored flag makes SetEnabled run only on an actual click, not on
            // every OnGUI call.
            if (enabled != OpenWatersSettings.Enabled) OpenWatersPlugin.SetEnabled(enabled);
            if (enabled)
            {
                GUILayout.Label("Islands");
                int amount = GUILayout.Toolbar(WorldSettingsStore.IslandAmount, IslandAmountLabels);
                GUILayout.Label("Start island biomes");
                int biomes = GUILayout.Toolbar(WorldSettingsStore.StartBiomeLimit, StartBiomeLabels);
                bool excludeMountains = GUILayout.Toggle(WorldSettingsStore.ExcludeMountains, "Exclude mountains");
                // The three values are written back only when one of them differs. An untouched
                // frame therefore never cancels a running preview.
                if (amount != WorldSettingsStore.IslandAmount || biomes != WorldSettingsStore.StartBiomeLimit
                    || excludeMountains != WorldSettingsStore.ExcludeMountains)
                {
                    WorldSettingsStore.IslandAmount = amount;
                    WorldSettingsStore.StartBiomeLimit = biomes;
                    WorldSettingsStore.ExcludeMountains = excludeMountains;
                    // A running analysis belongs to the old choices, so it is stopped rather than
                    // left to report them.
                    if (_previewRunning) CancelPreview("a choice changed");
                }
                if (GUILayout.Button("Preview")) StartPreview();
                GUILayout.Label(_previewRunning ? "Analysing islands..." : _previewResult);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Generates the preview world with the typed seed and the current choices, deferring its
        /// island analysis to the frames that follow.
        /// </summary>
        private void StartPreview()
        {
            // FejdStartup.instance is non-null here, because StartPreview is reached only from
            // OnGUI after PanelOpen checked it.
            var world = new World(WorldSettingsStore.PreviewWorldName, FejdStartup.instance.m_newWorldSeed.text);
            GenerationSession.DeferNextSession();
            try
            {
                WorldGenerator.Initialize(world);
            }
            catch (Exception ex)
            {
                // The deferral is undone on failure so that it does not carry over to the next
                // world generation.
                GenerationSession.ClearDeferredSession();
                OpenWatersPlugin.Log.LogError($"[UI] Preview failed: {ex}");
                _previewResult = "Preview failed: " + ex.Message;
                return;
            }

            GenerationSession session = GenerationSession.Current;
            session.BeginAnalysis();
            // The same radius NoiseModifier scans: 500 past the world radius.
            _previewRunning = IslandAnalysis.Begin(WorldGenerator.instance, session.Settings.WorldRadius + 500f);
            if (!_previewRunning) _previewResult = "Preview failed: the island analysis could not start.";
        }

        private void CancelPreview(string why)
        {
            // Afterwards the session stage is Idle and IslandAnalysis is no longer analysing,
            // which JobTests checks.
            NoiseModifier.Cancel();
            _previewRunning = false;
            _previewResult = $"Preview cancelled ({why}); run it again.";
        }
    }
}
