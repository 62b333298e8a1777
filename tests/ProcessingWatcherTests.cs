/*
 * Feeds task reports straight into the tile layer processing watchers, with no host, and checks
 * which layers count as being processed and which change events fire. Report builds a TaskInfo of
 * type Stitching whose parameters default to VsTaskParameters, the kind the filtered watcher
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

/// <summary>Whether each tile layer is being processed, followed from the processing server's task reports.</summary>
public class ProcessingWatcherTests
{
    readonly Guid project = Guid.NewGuid(), layer = Guid.NewGuid(), task = Guid.NewGuid();

    static TaskInfo Report(Guid id, TaskState state, TaskParameters parameters = null) =>
        new TaskInfo { Id = id, Status = state, TaskType = "Stitching", TaskParameters = parameters ?? new VsTaskParameters() };

    [Fact]
    public void ALayerIsBeingProcessedFromItsTasksQueuingToItsEndAndAReloadDropsLayersNoLongerListed()
    {
        var watcher = new TileLayerProcessingWatcher();
        var changes = new List<ILayerProcessingStatus>();
        watcher.TileLayerProcessingChanged += (s, e) => changes.AddRange(e);

        watcher.TaskInfoChanged(Report(task, TaskState.Pending), project, layer);
        watcher.TaskInfoChanged(Report(task, TaskState.Running), project, layer);
        Assert.True(watcher.IsBeingProcessed(project, layer));
        // Only one change event is raised across the Pending and Running reports of the same task.
        Assert.Single(changes);

        watcher.TaskInfoChanged(Report(task, TaskState.Finished), project, layer);
        Assert.False(watcher.IsBeingProcessed(project, layer));
        // The Finished report ends processing for the layer and raises the second change.
        Assert.Equal(2, changes.Count);

        var other = Guid.NewGuid();
        // Reload replaces the whole picture with the listed tasks: the unlisted layer drops out
        // and the listed one comes in, and the dropped layer's change is raised first.
        watcher.Reload(new[] { Tuple.Create(Report(Guid.NewGuid(), TaskState.Running), project, other) });
        Assert.True(watcher.IsBeingProcessed(project, other));
        Assert.False(watcher.IsBeingProcessed(project, layer));
        Assert.Equal(new[] { layer, other }, changes.Skip(2).Select(c => c.LayerGuid));
    }

    [Fact]
    public void TheFilteredWatcherFollowsOnlyTheTasksOnTheTileSetsPlanes()
    {
        var watcher = new TileLayerProcessingWatcherFiltered();

        // A report whose parameters are a plain TaskParameters is ignored, both as a live change
        // and through Reload; only the VsTaskParameters default of Report is followed.
        watcher.TaskInfoChanged(Report(task, TaskState.Running, new TaskParameters()), project, layer);
        Assert.False(watcher.IsBeingProcessed(project, layer));
        watcher.Reload(new[] { Tuple.Create(Report(task, TaskState.Running, new TaskParameters()), project, layer) });
        Assert.False(watcher.IsBeingProcessed(project, layer));

        watcher.TaskInfoChanged(Report(task, TaskState.Running), project, layer);
        Assert.True(watcher.IsBeingProcessed(project, layer));
    }
}
