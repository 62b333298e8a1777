/*
 * Tests the SEM tile layer manager in a started plug-in host with a mocked microscope manager,
 * each test in its own temporary folder. Each test resolves the manager from the host before
 * driving other host services. It then checks the effects: the tasks queued after a plane reset,
 * the reasons acquisition is refused, the folders that remain after a layer is deleted, and the
 * autofunction group of a new layer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraroTec.ProcessingService.TaskDefinitions;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.SAL;
using Xunit;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BeamType = Rendario.Common.Metadata.BeamType;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using TaskState = Maps.Plugins.Interfaces.Services.TaskState;

/// <summary>The tile layer manager as the start registers it, over a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class TileLayerManagerTests
{
    [Fact]
    public void ResettingAProcessedPlaneCleansItsCutAndProcessesTheNeighbouringCutsAgain()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            parameters.MeaSettings.UsedEnergyLevels = new List<ISemMeaEnergyLevel> { new SemMeaEnergyLevel() };
            foreach (var plane in Enumerable.Range(0, 4))
            {
                // Planes 0 to 3 are all marked as processed, so plane 2 has a processed neighbour
                // on each side.
                parameters.ProcessingParameters.PlaneInfos[plane] = new SemPlaneInfo(plane, false, false) { IsProcessed = true };
            }
            var sent = new List<TaskParameters>();
            ((ProcessingManagerService)start.Host.GetService<IProcessingManagerService>()).TaskProcessingChanged +=
                (s, e) => { if (e.Data.State == TaskState.Inserted) lock (sent) sent.Add(e.Data.Parameters); };
            // The manager is resolved before the reset so that it reacts to it.
            start.Host.GetService<SemTileLayerManager>();

            ((ZStackBrowserService)start.Host.GetService<IZStackBrowserService>()).ResetPlanes(layer, new[] { 2 });

            // Four tasks are expected: two clean-ups of cut 2, and stitching of the neighbouring
            // cuts 1 and 3.
            ProcessingQueueTests.WaitFor(() => { lock (sent) return sent.Count == 4; });
            Assert.True(parameters.ProcessingParameters.PlaneInfos[2].IsDeleted);
            // The reset also sets the flag that suspends precomputing.
            Assert.True(parameters.ProcessingParameters.AmiraPrecomputeSuspended);
            Assert.Equal(2, sent.OfType<LiveTrackerPlaneCleanUpTaskParameters>().Single().CutIndex);
            Assert.Equal(2, sent.OfType<PlaneCleanUpTaskParameters>().Single().CutIndex);
            Assert.Equal(new[] { 1, 3 }, sent.OfType<StitchingAndStackRegistrationTaskParameters>().Select(t => t.CutIndex).OrderBy(c => c));
        }
    }

    [Fact]
    public void ALayerIsAcquiredOnlyWithTheMicroscopeConnectedAndItsAxesAvailable()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            // Members left unset return mocks, and IsConnected stays false until it is set below.
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            microscope.Setup(m => m.AvailableBeams).Returns(new[] { BeamType.Electron }.ToList().AsReadOnly());
            // Only the X axis is available.
            microscope.Setup(m => m.AvailableAxes).Returns(StageAxisMask.XAxis);
            start.UseMockMicroscope(microscope.Object);
            // The layer is placed at a 30 degree angle; with only X available, the refusal names Y
            // and R.
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters
            {
                Name = "A",
                AreaPosition = new Position(BaseLength.Empty, BaseLength.Empty, null, BaseAngle.FromDegrees(30))
            });
            start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            var manager = start.Host.GetService<Maps.Plugins.Interfaces.ITileLayerManager>() as SemTileLayerManager;

            // A disconnected microscope is reported first, so the axis reason appears only once
            // IsConnected returns true.
            Assert.False(manager.CanBeAcquired(layer, out var reason));
            Assert.Equal("Microscope not available.", reason);

            microscope.Setup(m => m.IsConnected).Returns(true);
            Assert.False(manager.CanBeAcquired(layer, out reason));
            Assert.Equal("The tile set cannot be acquired. Axes Y, R required for the acquisition are locked or not available.", reason);
        }
    }

    [Fact]
    public void ARemovedLayerLeavesOnlyTheImagesThatTheViewerReadsForTheProcessingServerToRemove()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layers = start.Host.GetService<ILayersManagerService>();
            var layer = layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });
            start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            // The layer's folder gets raw, live-mode and processed subfolders.
            foreach (var sub in new[] { "Raws", "LiveMode", "Processed" })
            {
                Directory.CreateDirectory(Path.Combine(folder.Path, "A", sub));
            }
            start.Host.GetService<SemTileLayerManager>();

            // Deleting the layer removes its Raws folder but leaves LiveMode and Processed in
            // place.
            layers.DeleteLayer(layer);

            Assert.Equal(new[] { "LiveMode", "Processed" }, Directory.GetDirectories(Path.Combine(folder.Path, "A")).Select(Path.GetFileName).OrderBy(x => x));
        }
    }

    [Fact]
    public void ANewLayersAutofunctionsWithAReducedAreaShowItInTheLayersAutofunctionGroup()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            // The manager is resolved before the layer is created so that it handles the new
            // layer.
            start.Host.GetService<SemTileLayerManager>();

            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });

            // The autofunctions that carry a reduced area Guid are the ones expected in the group.
            var withArea = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetParameters(layer).AutofunctionsDefinitions.Where(x => x.ReducedAreaGuid.HasValue).ToList();
            Assert.NotEmpty(withArea);
            var group = layer.Layers.OfType<Maps.Plugins.Interfaces.ILayerGroup>().Single(x => x.DisplayName == "Autofunctions");
            // The group's layers match those Guids exactly, in any order.
            Assert.Equal(withArea.Select(x => x.ReducedAreaGuid.Value).OrderBy(x => x), group.Layers.Select(x => x.Guid).OrderBy(x => x));
        }
    }
}
