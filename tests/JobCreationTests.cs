using Maps.Host;
using Maps.Plugins.Interfaces.Implementation;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

/// <summary>The jobs made for tile layers and the plane browser's clearing, as the start registers them, over a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class JobCreationTests
{
    [Fact]
    public void AMeaLayerGetsItsOwnScheduledJobOnceAndABulkLayerTheSerialBlockFaceJob()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layers = start.Host.GetService<ILayersManagerService>();
            var (mea, bulk) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            cache.GetOrCreateParameters(mea);
            cache.GetOrCreateParameters(bulk).CurrentJobType = JobType.Bulk;
            var creator = start.Host.GetService<BaseTileLayerJobCreator>();

            var job = Assert.IsType<SemTilelayerAcquisitionJobParameters>(creator.CreateJobForTileLayer(mea));
            Assert.True(job.IsScheduled);
            Assert.Same(job, creator.CreateJobForTileLayer(mea));
            Assert.Same(job, start.Host.GetService<ISemTileLayerListService>().FindExistingJobForLayer(mea));
            Assert.Same(start.Host.GetService<SbfiJobManager>().SBFIJob, creator.CreateJobForTileLayer(bulk));
        }
    }

    [Fact]
    public void ClearingTheShownPlaneFollowsTheJobTypeAndWaitsForItsProcessing()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            start.Host.GetService<SemZStackService>();
            var layers = start.Host.GetService<ILayersManagerService>();
            var (mea, bulk) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            cache.GetOrCreateParameters(mea).ProcessingParameters.PlaneInfos[0] = new SemPlaneInfo(0, true, true) { IsBeingProcessed = true };
            mea.PlaneInfos[0] = new Maps.Plugins.DataTypes.Parameters.TileLayerParameters.PlaneInfo();
            cache.GetOrCreateParameters(bulk).CurrentJobType = JobType.Bulk;
            var browser = (ZStackBrowserService)start.Host.GetService<IZStackBrowserService>();

            browser.ShowPlane(bulk, 0);
            Assert.Equal((RemovalType.WholeTileLayer, true), (browser.RemovalType, browser.ResetPlaneActivated));

            browser.ShowPlane(mea, 0);
            Assert.Equal((RemovalType.SinglePlane, false), (browser.RemovalType, browser.ResetPlaneActivated));
            Assert.Equal("This plane is being processed and cannot be currently cleared.", browser.ClearingTooltip);
        }
    }
}
