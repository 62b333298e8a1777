/*
 * Checks QueueAccessManager's exclusive access per tile layer. While one caller holds the access,
 * task lists and tile set clean-up tasks from other callers for that layer are held, and disposing
 * the access releases them. The constructor records the payload of both release events into one
 * list, so the tests can compare order across the two kinds. xUnit builds a new instance, and with
 * it a new manager, for each test.
 */
using System;
using System.Collections.Generic;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using Maps.Plugins.Interfaces;
using Moq;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing;
using Xunit;

public class QueueAccessManagerTests
{
    readonly QueueAccessManager manager = new QueueAccessManager();
    readonly List<object> released = new List<object>();

    public QueueAccessManagerTests()
    {
        manager.OnAddTasksToQueue += (s, e) => released.Add(e.Item2);
        manager.OnAddTilesetCleanUpTask += (s, e) => released.Add(e.Item2);
    }

    [Fact]
    public void TasksOfOtherCallersWaitForTheHolderThenFollowInArrivalOrder()
    {
        var layer = Mock.Of<ITileLayer>();
        var first = new List<TaskParameters> { new TaskParameters() };
        var cleanUp = new ProcessingParametersHolder();
        var last = new List<TaskParameters> { new TaskParameters() };

        var access = manager.GetExclusiveAccess(layer);
        manager.AddTasksToQueue(layer, first);
        manager.AddTilesetCleanUpTask(layer, cleanUp);
        manager.AddTasksToQueue(layer, last, TaskPriority.Live);
        Assert.Empty(released);

        access.Dispose();
        // Disposing releases the held items in arrival order across both kinds, and the Live
        // priority of the last list does not move it ahead.
        Assert.Equal(new object[] { first, cleanUp, last }, released);

        // A second dispose releases nothing more.
        access.Dispose();
        Assert.Equal(3, released.Count);
    }

    [Fact]
    public void TheHolderPassesAtOnceAndASecondHolderIsRefused()
    {
        var layer = Mock.Of<ITileLayer>();
        var own = new List<TaskParameters>();
        var access = manager.GetExclusiveAccess(layer);

        Assert.Throws<InvalidOperationException>(() => manager.GetExclusiveAccess(layer));
        // Passing the access object lets the holder's own tasks through at once, and a different
        // layer is not held at all.
        manager.AddTasksToQueue(layer, own, TaskPriority.Normal, access);
        manager.AddTasksToQueue(Mock.Of<ITileLayer>(), new List<TaskParameters>());

        Assert.Equal(2, released.Count);
        Assert.Same(own, released[0]);
    }
}
