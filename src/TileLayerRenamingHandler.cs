/*
 * Keeps a tile layer's plugin-data folder in step with its display name. SelectionBase reports
 * model property changes to OnModelChanged. When the selected tile layer changes, its current name
 * is remembered. When the display name changes, the folder under the remembered name is moved to
 * the path built for the new name. Failures are logged and do not propagate.
 */
using Plugin.SEM.Infrastructure;
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Model.Project;
using Plugin.SEM.Interfaces;
using Maps.LoggingService;
using System.IO;
using Maps.Plugins.Services.Layers.DataCache;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class TileLayerRenamingHandler : SelectionBase
    {
        private readonly global::Plugin.SEM.Infrastructure.DataStorageSettings dataStorage;

        /// <summary>
        /// Name the folder was last known under. It is set on selection and updated only after a
        /// successful rename, so it holds the source folder name for the next move.
        /// </summary>
        private string lastTileLayerDisplayName;

        public TileLayerRenamingHandler(ISelectionService selectionService, ILayersManagerService layersManagerService,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ISemMicroscopeManager microscopeManager,
            IDispatcherService dispatcherService, DataStorageSettings dataStorage)
            : base(selectionService, layersManagerService, tileLayerDataCache, microscopeManager, dispatcherService)
        {
            this.dataStorage = dataStorage;
        }

        protected override void OnModelChanged(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(TileLayer):
                    // Captures the name when a layer is selected so that a later DisplayName
                    // change knows which folder to move. Null when nothing is selected.
                    lastTileLayerDisplayName = TileLayer?.DisplayName;
                    break;
                case nameof(ITileLayer.DisplayName):
                    TryRenameTilesetPluginFolder();
                    break;
            }
        }

        private void TryRenameTilesetPluginFolder()
        {
            try
            {
                if (TileLayer == null)
                {
                    return;
                }

                // The old name is kept until the folder has moved, so a rename that fails is
                // tried again from the same folder.
                var oldTileLayerFolderName = lastTileLayerDisplayName;

                // The old path is built from the remembered name, while the new path is built from
                // the layer itself with layout V4.
                var oldPluginDataPath = dataStorage.GetTilesetPluginDataDirPathOldDisplayName(oldTileLayerFolderName);
                var newPluginDataPath = dataStorage.GetTilesetPluginDataDirPath(TileLayer, VsVersion.V4);
                Log.Warning(this, $"Renaming Tilelayer {TileLayer.Guid}: {oldTileLayerFolderName} -> {TileLayer.DisplayName} ({oldPluginDataPath} -> {newPluginDataPath})");
                // If no folder exists under the old name there is nothing to move, but the
                // remembered name still advances.
                if (Directory.Exists(oldPluginDataPath))
                {
                    Directory.Move(oldPluginDataPath, newPluginDataPath);
                }
                lastTileLayerDisplayName = TileLayer.DisplayName;
            }
            catch (Exception e)
            {
                // Any failure, including a move onto an existing folder, ends up here, and the
                // remembered name stays unchanged.
                Log.Error(this, "Can't rename tileset plugindata folder", e);
            }
        }
    }
}
