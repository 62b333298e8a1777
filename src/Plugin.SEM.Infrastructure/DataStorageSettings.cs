namespace Plugin.SEM.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Plugin.SEM.Datastructures.Enums;

    /// <summary>
    /// Where the open project keeps its data: a folder for each tile set, named after it, under the
    /// project's folder, with a sub folder for each kind of data.
    /// </summary>
    public class DataStorageSettings
    {
        readonly IApplicationService applicationService;
        readonly ILayersManagerService layersManagerService;
        readonly Maps.ProjectManagement.IProjectInfo project;

        public DataStorageSettings(IApplicationService applicationService, IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService, IImageDataService imageDataService)
        {
            this.applicationService = applicationService;
            this.layersManagerService = layersManagerService;
        }

        /// <summary>The data of the given project, rather than of the open one.</summary>
        public DataStorageSettings(IApplicationService applicationService, IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService, IImageDataService imageDataService, Maps.ProjectManagement.IProjectInfo project)
            : this(applicationService, configurationProvider, layersManagerService, imageDataService)
        {
            this.project = project;
        }

        string ProjectFolder => (project ?? applicationService.CurrentProject).FileSystemLocation;

        /// <summary>The folder of the plug-in's data in the project.</summary>
        public string PluginDataStoragePath => ProjectFolder;

        /// <summary>The name of a tile set's overview image, taken with that line and frame averaging.</summary>
        public static string GetOverviewImageFilename(int lineAveraging, int frameAveraging) => $"Overview_LA{lineAveraging}_FA{frameAveraging}.tif";

        /// <summary>The small image of a tile's final image in a channel.</summary>
        public string GetFinalTileImageMiniPath(global::Plugin.SEM.Interfaces.DataStructures.TileInfo tile, int channel) =>
            Path.Combine(GetTilesetSubDirPath(tile.TilesetGuid, TilesetSubDirs.FinalImages, VsVersion.NotSpecified), "Mini",
                $"Tile_{tile.TileIndex.X:D3}-{tile.TileIndex.Y:D3}_{tile.CutIndex:D4}_{tile.EnergyInfo.EnergyIndex}_{channel}.tif");

        /// <summary>The folder of a tile set's data by the name that the tile set had.</summary>
        public string GetTilesetPluginDataDirPathOldDisplayName(string displayName) => Path.Combine(ProjectFolder, displayName);

        /// <summary>Every version named so far keeps the same layout.</summary>
        public string GetTilesetPluginDataDirPath(ITileLayer tileLayer, VsVersion version = VsVersion.NotSpecified) =>
            GetTilesetPluginDataDirPathOldDisplayName(tileLayer.DisplayName);

        public string GetTilesetSubDirPath(ITileLayer tileLayer, TilesetSubDirs subDir, VsVersion version = VsVersion.NotSpecified) =>
            GetTilesetSubDirPath(tileLayer.DisplayName, subDir, version);

        /// <summary>The folder of the tile layer with that Guid.</summary>
        public string GetTilesetSubDirPath(Guid tileLayerGuid, TilesetSubDirs subDir, VsVersion version) =>
            GetTilesetSubDirPath((ITileLayer)layersManagerService.FindLayer(tileLayerGuid), subDir, version);

        /// <summary>The folder of the tile set of that name.</summary>
        public string GetTilesetSubDirPath(string tilesetName, TilesetSubDirs subDir, VsVersion version) =>
            Path.Combine(GetTilesetPluginDataDirPathOldDisplayName(tilesetName), subDir.ToString());

        /// <summary>
        /// The files of a tile's image in a sub folder: the folder of the plane in the stack (with
        /// energy levels, the map's levels one after another), then the files named after the
        /// tile's column, row and channel, whatever their format.
        /// </summary>
        public IEnumerable<string> GetImagePath(string tilesetName, TilesetSubDirs subDir, int map, int plane, int numberOfEnergies, int channel, int column, int row)
        {
            var file = GetTileImagePath(tilesetName, subDir, map, plane, numberOfEnergies, channel, column, row);
            return Directory.Exists(Path.GetDirectoryName(file)) ? Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + ".*") : new string[0];
        }

        /// <summary>Where a tile's TIFF image of a plane and channel goes in a sub folder (see GetImagePath).</summary>
        public string GetTileImagePath(string tilesetName, TilesetSubDirs subDir, int cutIndex, int energyIndex, int numberOfEnergies, int channel, int column, int row)
        {
            int stackIndex = numberOfEnergies > 0 ? cutIndex * numberOfEnergies + energyIndex : cutIndex;
            return Path.Combine(GetTilesetSubDirPath(tilesetName, subDir, VsVersion.NotSpecified), stackIndex.ToString("D4"), $"Tile_{column:D3}-{row:D3}_{channel}.tif");
        }

        /// <summary>What the host keeps with a tile's image for the plug-in: its cut and energy level.</summary>
        public static string GetTilePluginInfoForCore(int cutIndex, int energyIndex) => $"Cut={cutIndex};Energy={energyIndex}";

        /// <summary>Deletes the tile set's data folder with all it holds.</summary>
        public void RemoveAllTilesetPluginData(ITileLayer tileLayer)
        {
            var folder = GetTilesetPluginDataDirPath(tileLayer);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Deletes the tile set's data but for the live and processed images, which the 3D viewer
        /// reads and which the processing server's clean-up removes.
        /// </summary>
        public void RemoveAllTilesetPluginDataNotUsedByAmira(ITileLayer tileLayer)
        {
            var folder = new DirectoryInfo(GetTilesetPluginDataDirPath(tileLayer));
            if (!folder.Exists)
            {
                return;
            }
            foreach (var file in folder.GetFiles())
            {
                file.Delete();
            }
            foreach (var subFolder in folder.GetDirectories())
            {
                if (subFolder.Name != TilesetSubDirs.LiveMode.ToString() && subFolder.Name != TilesetSubDirs.Processed.ToString())
                {
                    subFolder.Delete(true);
                }
            }
        }

        public string GetTilesetRelativePath(ITileLayer tileLayer, TilesetSubDirs subDir) =>
            MakePathRelative(GetTilesetSubDirPath(tileLayer, subDir, VsVersion.v2_8));

        /// <summary>The path relative to the project's folder; a path outside it stays as it is.</summary>
        public string MakePathRelative(string path)
        {
            var root = ProjectFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length) : path;
        }
    }
}
