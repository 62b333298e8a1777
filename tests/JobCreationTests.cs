/*
 * Tests how the plug-in turns tile layers into jobs and runs them, each inside a PluginStart host
 * on a temporary folder with a mocked or simulated microscope. Each layer's
 * SemAcquisitionParameters come from the ILayerDataCache. There, CurrentJobType decides whether
 * BaseTileLayerJobCreator gives the layer its own job or returns the shared SBFIJob from
 * SbfiJobManager. The same job type decides how the plane browser clears a shown plane. Translator
 * is checked for the aligning tileset and the snapshot job it builds. Jobs are run through the
 * acquisition job director and JobDirectorService, after which acquired tiles, plane keys, job
 * time and slice counters are asserted.
 */
using System.Linq;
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
            // Only the second layer is switched to Bulk below; the first keeps the default job
            // type, which this test treats as MEA.
            var (mea, bulk) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            // Makes the cache hold parameters for this layer before any job is created for it.
            cache.GetOrCreateParameters(mea);
            cache.GetOrCreateParameters(bulk).CurrentJobType = JobType.Bulk;
            var creator = start.Host.GetService<BaseTileLayerJobCreator>();

            var job = Assert.IsType<SemTilelayerAcquisitionJobParameters>(creator.CreateJobForTileLayer(mea));
            Assert.True(job.IsScheduled);
            // A second request for the same layer returns the same job object, and the tile layer
            // list service finds that object too, so each layer is registered once.
            Assert.Same(job, creator.CreateJobForTileLayer(mea));
            Assert.Same(job, start.Host.GetService<ISemTileLayerListService>().FindExistingJobForLayer(mea));
            // A Bulk layer gets no job of its own; the creator returns the SBFI job held by
            // SbfiJobManager.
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
            // Resolved ahead of the browser and of any ShowPlane call; the returned instance is
            // not used.
            start.Host.GetService<SemZStackService>();
            var layers = start.Host.GetService<ILayersManagerService>();
            var (mea, bulk) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            // Plane 0 of the first layer is marked as being processed in its SEM parameters, and
            // the layer gets a plane 0 entry so there is a plane to show.
            cache.GetOrCreateParameters(mea).ProcessingParameters.PlaneInfos[0] = new SemPlaneInfo(0, true, true) { IsBeingProcessed = true };
            mea.PlaneInfos[0] = new Maps.Plugins.DataTypes.Parameters.TileLayerParameters.PlaneInfo();
            cache.GetOrCreateParameters(bulk).CurrentJobType = JobType.Bulk;
            var browser = (ZStackBrowserService)start.Host.GetService<IZStackBrowserService>();

            // For a Bulk layer, clearing removes the whole tile layer and reset is on.
            browser.ShowPlane(bulk, 0);
            Assert.Equal((RemovalType.WholeTileLayer, true), (browser.RemovalType, browser.ResetPlaneActivated));

            // For the other layer, clearing works per plane; because plane 0 is being processed,
            // reset is off and the tooltip gives the reason.
            browser.ShowPlane(mea, 0);
            Assert.Equal((RemovalType.SinglePlane, false), (browser.RemovalType, browser.ResetPlaneActivated));
            Assert.Equal("This plane is being processed and cannot be currently cleared.", browser.ClearingTooltip);
        }
    }

    [Fact]
    public void ALayersParametersGiveATilesetThatOnlyAlignsItsEnergiesAndASnapshotJobOfItsScan()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var layers = start.Host.GetService<ILayersManagerService>();
            // Three columns, a count the aligning tileset is expected to carry over.
            var layer = layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A", Columns = 3 });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            // Selection and drift correction are turned on so the test can show that the aligning
            // tileset still has both acquisition and long-term drift correction off.
            parameters.IsSelectedForAcquisition = true;
            parameters.VsAcquisitionParameters.DriftCorrected = true;
            // Two energy levels, the second with 4 frames; the aligning tileset takes both levels.
            parameters.MeaSettings.EnergyLevels = new System.Collections.Generic.List<ISemMeaEnergyLevel> { new SemMeaEnergyLevel(), new SemMeaEnergyLevel { NumberOfFrames = 4 } };

            var tileset = Translator.PrepareInternalTilesetObjectForAligningEnergies(layer, parameters, false);
            Assert.Equal((layer.Guid, 3u, 2), (tileset.TilesetParameters.TilesetGuid, tileset.Columns, tileset.EnergyLevels.Count));
            Assert.False(tileset.TilesetParameters.DoAcquisitionFlag || tileset.TilesetParameters.UseLongTermDriftCorrection);
            // A layer group given in place of a tile layer yields null.
            Assert.Null(Translator.PrepareInternalTilesetObjectForAligningEnergies(layers.CreateLayerGroup("G", null), parameters));

            // Only the second level is marked as used, so the snapshot's frame list is just [4].
            parameters.MeaSettings.UsedEnergyLevels = new System.Collections.Generic.List<ISemMeaEnergyLevel> { parameters.MeaSettings.EnergyLevels[1] };
            var snapshot = Translator.CreateSnapshotJobParameters(parameters, null, new Rendario.Types.Length(50e-6));
            // VFV is the 50e-6 passed in; the 1536 by 1024 resolution is not set anywhere in this
            // test.
            Assert.Equal((1536, 1024, 50e-6), (snapshot.AcquisitionSettings.Resolution.X, snapshot.AcquisitionSettings.Resolution.Y, snapshot.AcquisitionSettings.VFV));
            Assert.Equal(new[] { 4 }, snapshot.AcquisitionSettings.NumberOfFrames);
            Assert.Equal((1, 0), (snapshot.Quad.Index, snapshot.CutIndex));
        }
    }

    [Fact]
    public void ALayersJobRunByTheDirectorTakesEveryTileOfTheNextCutWithTheMicroscopeAndCountsTheJobTime()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            // A simulated microscope rather than a mock, so the director really acquires tiles.
            start.UseSimulatedMicroscope();
            var creator = start.Host.GetService<BaseTileLayerJobCreator>();
            var helper = start.Host.GetService<ISemProjectHelper>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A", Columns = 2 });
            // A 16 by 8 scan per tile keeps each acquisition small.
            start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer).ScanResolution = new Rendario.Applications.SAL.ScanResolution(16, 8);
            var director = start.Host.GetService<Maps.Common.PerseusBase.IAcquisitionJobDirector>();
            // Set from AcquisitionCompleted; the test waits up to 10 s for it.
            var done = new System.Threading.AutoResetEvent(false);
            director.AcquisitionCompleted += (s, e) => done.Set();

            var job = creator.CreateJobForTileLayer(layer);
            director.QueueJob(job);
            director.Start();

            Assert.True(done.WaitOne(10000));
            Assert.Null(job.ErrorMessage);
            Assert.True(layer.Tiles.All(t => t.Acquired));
            // One run takes the next cut, which for a fresh layer gives only plane key 0.
            Assert.Equal(new[] { 0 }, layer.PlaneInfos.Keys);
            // The run's time is added to the project settings, so it is above zero afterwards.
            Assert.True(helper.SemProjectSettings.JobTime > System.TimeSpan.Zero);
        }
    }

    [Fact]
    public void TheSerialBlockFaceJobGathersTheBulkLayersJobsWhichAreSavedAndLoadBackWhileTheirLayerIsThere()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layers = start.Host.GetService<ILayersManagerService>();
            // Here the first layer is the Bulk one, the reverse of the first test.
            var (bulk, mea) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            cache.GetOrCreateParameters(bulk).CurrentJobType = JobType.Bulk;
            cache.GetOrCreateParameters(mea);
            var creator = start.Host.GetService<BaseTileLayerJobCreator>();
            var (sbfi, single) = (start.Host.GetService<SbfiJobManager>(), start.Host.GetService<SemJobManager>());

            creator.CreateJobForTileLayer(bulk);
            creator.CreateJobForTileLayer(mea);
            // Only the Bulk layer is gathered into the SBFI job; the other layer's job stays
            // separate.
            Assert.Equal(new[] { bulk.Guid }, sbfi.SBFIJob.ListTileLayersGuids);

            // After the save, the SBFI job lists one layer job GUID, and SemJobManager loads the
            // bulk layer's job by that GUID.
            sbfi.SaveJob(sbfi.SBFIJob);
            var bulkJob = sbfi.SBFIJob.ListTileLayersJobParsGuids.Single();
            Assert.Equal(bulk.Guid, ((SemTilelayerAcquisitionJobParameters)single.LoadJob(bulkJob)).TileLayerGuid);
            // Once the layer is deleted, loading its job returns null rather than a job without a
            // layer.
            layers.DeleteLayer(bulk);
            Assert.Null(single.LoadJob(bulkJob));
        }
    }

    [Fact]
    public void TheSerialBlockFaceJobHasEachBulkLayerTakeEachPlannedCutAndTellsTheUserInterfaceItsSlicing()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseSimulatedMicroscope();
            // As the start joins them.
            start.Host.GetService<ISemParametersSynchronizer>().BindXTUISynchronizer(start.Host.GetService<IXtuiParametersSynchronizer>());
            var helper = start.Host.GetService<ISemProjectHelper>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layers = start.Host.GetService<ILayersManagerService>();
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            // Two Bulk layers of two columns each with a 16 by 8 scan, so both join the SBFI job.
            var (a, b) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A", Columns = 2 }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B", Columns = 2 }));
            foreach (var layer in new[] { a, b })
            {
                var parameters = cache.GetOrCreateParameters(layer);
                parameters.ScanResolution = new Rendario.Applications.SAL.ScanResolution(16, 8);
                parameters.CurrentJobType = JobType.Bulk;
            }
            var settings = (VsJobSettings)helper.SemProjectSettings.VsJobSettings;
            // Three slices are planned, and each Bulk layer is expected to end with planes 0, 1
            // and 2, one per cut.
            settings.NumberOfSlicesToPerform = 3;
            var creator = start.Host.GetService<BaseTileLayerJobCreator>();
            creator.CreateJobForTileLayer(a);
            // For a Bulk layer the creator returns the shared SBFI job, now holding both layers;
            // that is the job started below.
            var job = (Maps.Common.PerseusBase.JobDescriptor)creator.CreateJobForTileLayer(b);

            // The returned task ends with the job; the test waits up to 20 s.
            var done = ((JobDirectorService)start.Host.GetService<IJobDirectorService>()).StartJobAsync(job);

            Assert.True(done.Wait(20000));
            Assert.Null(job.ErrorMessage);
            // Plane keys are sorted before comparing, since their order in the dictionary is not
            // relied on.
            Assert.All(new[] { a, b }, l => Assert.Equal(new[] { 0, 1, 2 }, l.PlaneInfos.Keys.OrderBy(k => k)));
            Assert.Equal((3, 3), (settings.TotalNumberOfSlicesPerformed, settings.CurrentSliceInSBFIJob));
            var xtui = (XTUI_MAPS.Interfaces.XTUIAPI_Connection)start.Host.GetService<XTUI_MAPS.Interfaces.IXTUIAPI_Connection>();
            // The slicing status on the UI connection may lag behind the job's task, so it is
            // polled until it reaches 3.
            ProcessingQueueTests.WaitFor(() => xtui.SampleSlicingStatus.PerformedSlices == 3);
            Assert.False(xtui.SlicerControlsLocked);
        }
    }
}
