/*
 * Drives the SEM processing manager against the host's processing server and records, through the
 * server's TaskProcessingChanged event, each task parameter object that reaches the Inserted
 * state. The single test goes through suspend, resume, abort and update in order on shared host
 * state, so each step depends on what the earlier ones left behind. The first layer's task group
 * stays at the server, and the sent list keeps growing across the steps. WaitFor is also used by
 * other test classes to poll for background work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using TaskState = Maps.Plugins.Interfaces.Services.TaskState;
using Xunit;

/// <summary>The processing work of the tile layers, passed on to the processing server from one background thread.</summary>
[Collection("Instrument")]
public class ProcessingQueueTests
{
    /// <summary>
    /// An empty subclass, so each task is a distinct object that Assert.Same can compare by
    /// reference; its type name is also the name passed in the update step below.
    /// </summary>
    class Cut : VsTaskParameters
    {
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds, then checks once more, so a condition
    /// that turns true on the last pass still passes and one that never does fails the assertion.
    /// </summary>
    internal static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    [Fact]
    public void LiveTasksGoOnWhileProcessingIsSuspendedTheOthersWhenItResumesAndAnAbortEndsThemAll()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var manager = start.Host.GetService<SemProcessingManager>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });
            var server = (ProcessingManagerService)start.Host.GetService<IProcessingManagerService>();
            var sent = new List<TaskParameters>();
            // The handler can run on another thread, so the list is locked here and in every read
            // below.
            server.TaskProcessingChanged += (s, e) => { if (e.Data.State == TaskState.Inserted) lock (sent) sent.Add(e.Data.Parameters); };
            var (normal, live) = (new Cut { CutIndex = 1 }, new Cut { CutIndex = 2 });

            manager.SuspendProcessing();
            // Held while processing is suspended; only the live task added next is expected to
            // reach the server before the resume.
            manager.AddTasksToQueue(layer, new List<TaskParameters> { normal, null });
            manager.AddTasksToQueue(layer, new List<TaskParameters> { live }, TaskPriority.Live);
            WaitFor(() => { lock (sent) return sent.Count == 1; });
            Assert.Same(live, sent[0]);

            manager.ResumeProcessing();
            WaitFor(() => { lock (sent) return sent.Count == 2; });
            Assert.Same(normal, sent[1]);

            // Wait gives up after five seconds without throwing; the assertion then requires every
            // task in the server's one task group to have ended Cancelled.
            manager.AbortTasksForTileLayerAsync(layer).Wait(5000);
            Assert.All(server.TaskGroups.Single().Tasks, t => Assert.Equal(TaskState.Cancelled, t.State));

            // A layer with no task group at the server yet loses its held normal tasks too.
            var held = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "QC" });
            manager.SuspendProcessing();
            manager.AddTasksToQueue(held, new List<TaskParameters> { new Cut { CutIndex = 1 } });
            manager.AbortTasksForTileLayerAsync(held).Wait(5000);
            manager.ResumeProcessing();
            // A fixed pause rather than WaitFor, since nothing is expected to arrive; the server
            // must still hold only the first layer's task group.
            Thread.Sleep(500);
            Assert.Single(server.TaskGroups);

            // An update naming a parameter that the held tasks lack leaves them held.
            var kept = new Cut { CutIndex = 3 };
            manager.SuspendProcessing();
            manager.AddTasksToQueue(held, new List<TaskParameters> { kept });
            // An empty Stack is passed as the value for the named parameter.
            manager.UpdateTasksForTileLayer(held, new List<string> { nameof(Cut) }, new BraroTec.ProcessingService.TaskDefinitions.DataStructures.Stack());
            Thread.Sleep(500);
            manager.ResumeProcessing();
            WaitFor(() => { lock (sent) return sent.Contains(kept); });
            manager.Dispose();
        }
    }
}
