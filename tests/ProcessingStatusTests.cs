/*
 * Checks how the processing status service turns tasks at the processing server into per-plane
 * state for the selected tile layer. The test registers plane indexes both on the layer and in its
 * SEM acquisition parameters, then selects the layer. Each SemPlaneInfoChanged event is recorded
 * as a string, and each PropertyChanged event as the current processing ranges. Tasks are enqueued
 * and then run through ProcessQueuedTasks, and the recorded sequences are compared in full right
 * after.
 */
using System.Collections.Generic;
using System.Linq;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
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

/// <summary>The planes' processing state, followed from the processing server's tasks, with a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class ProcessingStatusTests
{
    [Fact]
    public void ACutsPlanesAreInProcessingWhileItsLastTaskRunsAndProcessedWhenItEnds()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var status = (ProcessingStatusService)start.Host.GetService<IProcessingStatusService>();
            var project = new Project(folder.Path);
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = project;
            // A layer with no acquisition parameters selected has no planes in processing.
            var selection = (SelectionService)start.Host.GetService<ISelectionService>();
            selection.CurrentLayer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "Q" });
            Assert.Empty(status.ProcessingPlanesRanges);
            var layer = (TileLayer)start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            // Each index goes into the layer's plane dictionary with a null value and into the
            // processing parameters as a SemPlaneInfo, so both places know planes 0 to 3.
            foreach (var plane in new[] { 0, 1, 2, 3 })
            {
                ((Dictionary<int, IPlaneInfo>)layer.PlaneInfos)[plane] = null;
                parameters.ProcessingParameters.PlaneInfos[plane] = new SemPlaneInfo(plane, true, true);
            }
            layer.Planes = 4;
            selection.CurrentLayer = layer;
            var seen = new List<string>();
            // Each event becomes one character per plane: P for processed, r for being processed,
            // a dot for neither.
            status.SemPlaneInfoChanged += (s, e) => seen.Add(string.Concat(e.SemPlaneInfos.Select(p => p.IsProcessed ? "P" : p.IsBeingProcessed ? "r" : ".")));
            var ranges = new List<string>();
            // Each change is logged as comma-joined Min-Max ranges, so an empty string means no
            // plane is in processing.
            status.PropertyChanged += (s, e) => ranges.Add(string.Join(",", status.ProcessingPlanesRanges.Select(r => $"{r.Min}-{r.Max}")));
            var server = (ProcessingManagerService)start.Host.GetService<IProcessingManagerService>();

            server.TryEnqueueTask(new TileLayerInfo(layer.Guid, "A"), new StitchingAndStackRegistrationTaskParameters { CutIndex = 1, NumberOfEnergies = 1 }, out _, TaskPriority.Normal);
            server.ProcessQueuedTasks();

            // Cut 1 with one energy covers planes 0 to 2: they show as running while the task runs
            // and as processed after it, while plane 3 is never touched; the ranges go from 0-2 to
            // empty.
            Assert.Equal(new[] { "....", "rrr.", "PPP." }, seen);
            Assert.Equal(new[] { "0-2", "" }, ranges);
            // Once the task has ended, the layer as a whole no longer counts as being processed.
            Assert.False(status.IsBeingProcessed(project.Guid, layer.Guid));

            // A two-energy layer that holds only a cut's second plane has no plane of the cut in processing.
            var second = (TileLayer)start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" });
            var secondParameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(second);
            secondParameters.MeaSettings.NumberOfEnergyLevels = 2;
            secondParameters.MeaSettings.UsedEnergyLevels = new List<ISemMeaEnergyLevel> { new SemMeaEnergyLevel(), new SemMeaEnergyLevel() };
            ((Dictionary<int, IPlaneInfo>)second.PlaneInfos)[5] = null;
            secondParameters.ProcessingParameters.PlaneInfos[5] = new SemPlaneInfo(5, true, true);
            (second.FirstPlaneIndex, second.Planes) = (5, 1);
            server.TryEnqueueTask(new TileLayerInfo(second.Guid, "B"), new StitchingAndStackRegistrationTaskParameters { CutIndex = 2, NumberOfEnergies = 2 }, out _, TaskPriority.Normal);
            server.ProcessQueuedTasks();
            // The first three entries belong to layer A; the three later events each list a single
            // plane, which shows neither mark.
            Assert.Equal(new[] { ".", ".", "." }, seen.Skip(3));

            // Asked while the server loads, the answer comes once the load ends.
            System.Threading.Tasks.Task<bool> answer = null;
            // The handler asks only when loading turns true, so the asynchronous answer is started
            // while the load is in progress.
            server.LoadingStatusChanged += (s, loading) => { if (loading) answer = status.IsBeingProcessedAsync(project.Guid, layer.Guid); };
            server.LoadDataIfConnected(System.Threading.CancellationToken.None);
            // Wait returns false if the answer has not completed within two seconds, which fails
            // the assertion.
            Assert.True(answer.Wait(2000));
        }
    }
}
