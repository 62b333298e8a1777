/*
 * Tests the space and time estimators resolved from a plug-in start over its mock microscope,
 * driven by tile layers whose tiles are marked acquired or queued. Space counts the acquired tiles
 * and all tiles still to come. It shrinks with a reduced area and grows with thumbnails for a
 * volume job, and the project estimate adds fixed extras. Time is estimated for one tile, for the
 * queued tiles of a layer and for a serial job's cuts.
 */
using System.Collections.Generic;
using System.Threading;
using Maps.Host;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Unity;
using Xunit;

/// <summary>The disk space that a tile layer and the project take, with a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class EstimateTests
{
    [Fact]
    public void SpaceIsCountedForTheAcquiredTilesAndNeededForAllTilesToComeAndTheProjectAddsItsExtras()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var estimator = start.Host.GetService<SpaceEstimator>();
            // One row of two tiles: the tile at 0, 0 is marked acquired and the tile at 1, 0
            // queued.
            var layer = (TileLayer)start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Rows = 1, Columns = 2 });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            layer.SetScanResolution(1000, 1000);
            ((Dictionary<int, IPlaneInfo>)layer.PlaneInfos)[0] = null;
            ((Tile)layer.Tiles[0, 0]).Acquired = true;
            ((Tile)layer.Tiles[1, 0]).Queued = true;

            var size = estimator.EstimateDataSize(layer, CancellationToken.None).Result;
            // At 1000 × 1000 each tile counts 1,038,000 bytes: the one acquired tile gives the
            // acquired figure, and both tiles give the total.
            Assert.Equal((1038000L, 2076000L), (size.Acquired, size.Total));
            // The project estimate is the layer's total plus 10,240 and 4,000,000 bytes.
            Assert.Equal(2076000L + 10240 + 4000000, estimator.EstimateProjectDataSize(null, new List<ITileLayer> { layer }, CancellationToken.None).Result);

            parameters.ReducedAreaParameters.IsUsed = true;
            parameters.ReducedAreaParameters.Location = new ReducedAreaLoc(0, 0, 0.5, 1);
            // Half the width halves only the 1,000,000 part of each tile: 1,038,000 − 500,000 =
            // 538,000, over two tiles.
            Assert.Equal(2 * 538000L, estimator.EstimateDataSize(layer, CancellationToken.None).Result.Total);

            // A volume job of 1000 cuts over 10 × 10 tiles takes a 512 × 512 thumbnail of each tile at each cut.
            var helper = start.Host.GetService<ISemProjectHelper>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var volume = (TileLayer)start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Rows = 10, Columns = 10 });
            start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(volume).CurrentJobType = Plugin.SEM.Interfaces.Enums.JobType.Bulk;
            volume.SetScanResolution(1000, 1000);
            // Queuing all 100 tiles makes the whole volume count as still to come.
            foreach (Tile tile in volume.Tiles)
            {
                tile.Queued = true;
            }
            ((VsJobSettings)helper.SemProjectSettings.VsJobSettings).NumberOfSlicesToPerform = 1000;
            helper.SemSettingsService.Settings.Processing.ThumbnailsWidth = 512;
            // Measured first without thumbnails, so the difference below isolates the thumbnail
            // share.
            var withoutThumbnails = estimator.EstimateDataSize(volume, CancellationToken.None).Result.Total;
            helper.SemSettingsService.Settings.Processing.CreateThumbnails = true;
            // That share is 512 × 512 bytes per thumbnail, at each of 1000 cuts, for all 100
            // tiles.
            Assert.Equal(512L * 512 * 1000 * 100, estimator.EstimateDataSize(volume, CancellationToken.None).Result.Total - withoutThumbnails);
        }
    }

    [Fact]
    public void TimeIsEstimatedForATileTheTilesToComeAndTheSerialJobsCuts()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var estimator = start.Host.GetService<ITimeEstimator>();
            var helper = start.Host.GetService<ISemProjectHelper>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layer = (TileLayer)start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Rows = 1, Columns = 2 });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            parameters.IsSelectedForAcquisition = true;
            parameters.DwellTime = new Rendario.Types.Dwell(1e-6);
            parameters.ScanResolution = new Rendario.Applications.SAL.ScanResolution(1000, 1000);
            foreach (Tile tile in layer.Tiles)
            {
                tile.Queued = true;
            }

            // A 1 µs dwell over 1000 × 1000 pixels is 1 s of dwell; the estimate for one tile is
            // 1.35 s, and the two queued tiles give a layer total of 7.
            Assert.Equal(1.35, estimator.EstimateSingleTileAcquisitionTime(layer.Guid), 9);
            Assert.Equal(7, estimator.EstimateTotalTilesetAcquisitionTime(layer.Guid));

            parameters.CurrentJobType = Plugin.SEM.Interfaces.Enums.JobType.Bulk;
            ((VsJobSettings)helper.SemProjectSettings.VsJobSettings).NumberOfSlicesToPerform = 10;
            // As a bulk job of 10 cuts, the serial estimate is 237.
            Assert.Equal(237, estimator.EstimateTotalSBFIAcquisitionTime());

            parameters.CurrentJobType = Plugin.SEM.Interfaces.Enums.JobType.Mea;
            foreach (Tile tile in layer.Tiles)
            {
                (tile.Queued, tile.Acquired) = (false, true);
            }
            // With every tile acquired and none queued, nothing is left to estimate.
            Assert.Equal(0, estimator.EstimateTotalTilesetAcquisitionTime(layer.Guid));
            // A layer the project does not hold takes no time.
            Assert.Equal(0, estimator.EstimateTotalTilesetAcquisitionTime(System.Guid.NewGuid()));
        }
    }
}
