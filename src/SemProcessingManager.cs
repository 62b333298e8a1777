/*
 * Buffers processing tasks per tile layer and feeds them to the processing manager service from
 * one background thread. It also runs queued abort and clean-up actions and per-layer stack
 * updates on that thread. Callers add tasks through queueAccessManager, whose events route them
 * into one of three per-layer buffers (live, priority, normal). Adds, abort requests, updates and
 * the service becoming available only set an AutoResetEvent, and QueueHandlingLoop does the work
 * when that event wakes it. Actions run in order, and one that returns false stays first, holding
 * back those behind it; update functions are kept one per layer until they return true. Project
 * changes start or cancel a background reload of the service's data, and Dispose stops the thread
 * before releasing the events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing;
using Maps.LoggingService;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// The buffers below are touched both by callers and by the scheduling thread, so they are
    /// concurrent collections, and the public methods mostly just fill them and signal.
    /// </summary>
    public class SemProcessingManager : ISemProcessingManager, IDisposable
    {
        private readonly IProcessingManagerService processingManager;
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly ILayersManagerService layerManagerService;
        private readonly DataStorageSettings dataStorage;
        private readonly ISemProjectHelper semProjectHelper;
        /// <summary>
        /// Replaced by a new instance in the constructor before its events are wired, so only that
        /// second instance delivers tasks here.
        /// </summary>
        private readonly QueueAccessManager queueAccessManager = new QueueAccessManager();

        /// <summary>
        /// Pending actions such as aborts and clean-up enqueues; AbortTasks runs them first-in
        /// first-out and drops one only after it has returned true.
        /// </summary>
        private readonly ConcurrentQueue<Func<bool>> functions = new ConcurrentQueue<Func<bool>>();

        /// <summary>
        /// Tasks not yet handed to the service, one FIFO queue per layer; skipped while processing
        /// is suspended.
        /// </summary>
        private readonly ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>>
            normalTasks = new ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>>();

        /// <summary>
        /// Same shape as normalTasks, sent before it in each pass and also held back while
        /// suspended.
        /// </summary>
        private readonly ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>>
            priorityTasks = new ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>>();

        /// <summary>
        /// Live tasks are sent first in every pass and even while processing is suspended.
        /// </summary>
        private readonly ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>>
            liveTasks = new ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>>();

        /// <summary>
        /// At most one pending update per layer; a newer call to UpdateTasksForTileLayer replaces
        /// the older one, and removing the layer drops it.
        /// </summary>
        private readonly ConcurrentDictionary<TileLayerInfo, Func<bool>> updates =
            new ConcurrentDictionary<TileLayerInfo, Func<bool>>();

        private ManualResetEvent exitEvent;
        private AutoResetEvent checkTasksQueueRequestEvent;
        private AutoResetEvent checkActionsQueueRequestEvent;
        private AutoResetEvent checkUpdatesQueueRequestEvent;
        private Thread schedulingThread;


        /// <summary>
        /// Order matters: WaitAny returns the lowest signalled index, so exit wins over everything,
        /// then tasks, actions and updates.
        /// </summary>
        private readonly WaitHandle[] processingWaitHandles = new WaitHandle[4];

        /// <summary>
        /// Only gates the priority and normal buffers in TryEnqueueTasks.
        /// </summary>
        private bool processingSuspended;
        /// <summary>
        /// Recreated on each project change and cancelled when the next change begins.
        /// </summary>
        private CancellationTokenSource reloadCancelation;
        private Task reloadingTask;

        public SemProcessingManager(IProcessingManagerService processingManager,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ILayersManagerService layerManagerService,
            DataStorageSettings dataStorage, ISemProjectHelper semProjectHelper)
        {
            this.processingManager = processingManager;
            this.tileLayerDataCache = tileLayerDataCache;
            this.layerManagerService = layerManagerService;
            this.dataStorage = dataStorage;
            this.semProjectHelper = semProjectHelper;
            layerManagerService.LayerRemoved += LayerManagerService_LayerRemoved;
            semProjectHelper.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
            semProjectHelper.CurrentProjectChanging += SemProjectHelper_CurrentProjectChanging;
            processingManager.AvailabilityChanged += ProcessingManager_AvailabilityChanged;
            checkTasksQueueRequestEvent = new AutoResetEvent(false);
            checkActionsQueueRequestEvent = new AutoResetEvent(false);
            checkUpdatesQueueRequestEvent = new AutoResetEvent(false);
            exitEvent = new ManualResetEvent(false);
            // These indexes must match the checks in QueueHandlingLoop.
            processingWaitHandles[0] = exitEvent;
            processingWaitHandles[1] = checkTasksQueueRequestEvent;
            processingWaitHandles[2] = checkActionsQueueRequestEvent;
            processingWaitHandles[3] = checkUpdatesQueueRequestEvent;
            // A background thread, so it does not keep the process alive if Dispose is never
            // called.
            schedulingThread = new Thread(QueueHandlingLoop)
            {
                IsBackground = true
            };
            schedulingThread.Name = "SemProcessingManager QueueHandlingLoop ";
            schedulingThread.Start();
            // The handlers below tie this instance's events to the internal add methods, which is
            // the only way the public add methods reach the buffers.
            this.queueAccessManager = new QueueAccessManager();
            this.queueAccessManager.OnAddTasksToQueue += this.QueueAccessManager_OnAddTasksToQueue;
            this.queueAccessManager.OnAddTilesetCleanUpTask += this.QueueAccessManager_OnAddTilesetCleanUpTask;
        }
        
        /// <summary>
        /// Receives the clean-up requests that queueAccessManager passes on: Item1 is the layer,
        /// Item2 its parameters.
        /// </summary>
        void QueueAccessManager_OnAddTilesetCleanUpTask(object sender, Tuple<ITileLayer, ProcessingParametersHolder> e)
        {
            this.AddTilesetCleanUpTaskInternal(e.Item1, e.Item2);
        }

        /// <summary>
        /// Receives the task batches that queueAccessManager passes on: layer, tasks and priority.
        /// </summary>
        void QueueAccessManager_OnAddTasksToQueue(
            object sender, 
            Tuple<ITileLayer, List<TaskParameters>, TaskPriority> e)
        {
            this.AddTasksToQueueInternal(e.Item1, e.Item2, e.Item3);
        }

        /// <summary>
        /// Each change replaces reloadCancelation, so the Changing handler cancels the reload
        /// started for the project being left. The token goes both to Task.Run, which skips
        /// starting if already cancelled, and to LoadDataIfConnected.
        /// </summary>
        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            reloadCancelation = new CancellationTokenSource();
            reloadingTask = Task.Run(() => { processingManager.LoadDataIfConnected(reloadCancelation.Token); },
                reloadCancelation.Token);
        }

        private void SemProjectHelper_CurrentProjectChanging(object sender, EventArgs e)
        {
            // reloadCancelation is null before the first project change;
            // null?.IsCancellationRequested == false is false, so nothing runs then, and an
            // already cancelled source is not cancelled again.
            if (reloadCancelation?.IsCancellationRequested == false)
            {
                reloadCancelation.Cancel();
            }
        }

        private void LayerManagerService_LayerRemoved(object sender, LayerEventArgs e)
        {
            // Only the pending update for the layer is dropped; its buffered tasks and queued
            // actions stay.
            if (e.Layer is ITileLayer tileLayer)
            {
                updates.TryRemove(tileLayer.ToInfo(), out _);
            }
        }

        private void ProcessingManager_AvailabilityChanged(object sender, EventArgs<bool> e)
        {
            // Only the change to available wakes the loop, which then drains all three kinds of
            // work; the loop's 2-second timeout alone does nothing.
            if (e.Data)
            {
                AskForActionQueueRecheck();
                AskForTaskQueueRecheck();
                AskForUpdateQueueRecheck();
            }
        }

        private void AskForTaskQueueRecheck()
        {
            checkTasksQueueRequestEvent.Set();
        }

        private void AskForActionQueueRecheck()
        {
            checkActionsQueueRequestEvent.Set();
        }

        private void AskForUpdateQueueRecheck()
        {
            checkUpdatesQueueRequestEvent.Set();
        }

        /// <summary>
        /// accessObject is passed on to queueAccessManager untouched; the tasks reach the buffers
        /// through AddTasksToQueueInternal when that manager raises OnAddTasksToQueue.
        /// </summary>
        public void AddTasksToQueue(ITileLayer tileLayer, List<TaskParameters> newTasks, TaskPriority taskPriority = TaskPriority.Normal, IDisposable accessObject = null)
        {
            this.queueAccessManager.AddTasksToQueue(tileLayer, newTasks, taskPriority, accessObject);
        }
        
        /// <summary>
        /// Null entries are dropped first; if none remain, nothing is stored and no signal is sent.
        /// Example: [a, null, b] with Priority creates or extends the layer's priority queue with a
        /// then b, behind any tasks already waiting there.
        /// </summary>
        private void AddTasksToQueueInternal(ITileLayer tileLayer, List<TaskParameters> newTasks, TaskPriority taskPriority = TaskPriority.Normal)
        {
            var tasksToAdd = newTasks.Where(x => x != null).ToList();
            if (tasksToAdd.Any())
            {
                Log.Trace(this, $"Adding {tasksToAdd.Count} tasks to {taskPriority} queue.");
                // AddOrUpdate either stores a fresh queue for the layer or appends to the existing
                // one in place, so the scheduling thread keeps draining the same queue object.
                GetCorrectQueueBasedOnPriority(taskPriority).AddOrUpdate(tileLayer.ToInfo(),
                    new ConcurrentQueue<TaskParameters>(tasksToAdd),
                    (key, oldTasks) =>
                    {
                        foreach (var task in tasksToAdd)
                        {
                            oldTasks.Enqueue(task);
                        }

                        return oldTasks;
                    }
                );

                // Both the enqueueing pass and the update pass are woken after an add.
                AskForTaskQueueRecheck();
                AskForUpdateQueueRecheck();
            }
        }

        /// <summary>
        /// Any value other than Priority or Live, including undefined ones, selects the normal
        /// buffer.
        /// </summary>
        private ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>> GetCorrectQueueBasedOnPriority(TaskPriority taskPriority)
        {
            var taskSource = normalTasks;
            switch (taskPriority)
            {
                case TaskPriority.Normal:
                    taskSource = normalTasks;
                    break;
                case TaskPriority.Priority:
                    taskSource = priorityTasks;
                    break;
                case TaskPriority.Live:
                    taskSource = liveTasks;
                    break;
                default:
                    taskSource = normalTasks;
                    break;
            }

            return taskSource;
        }


        /// <summary>
        /// Returns a task that completes when the service aborts the layer's task group. The action
        /// clears only the local normal buffer; priority and live buffers are kept. If
        /// AbortTaskGroup throws or returns false, the action stays first in functions, clearing
        /// the normal buffer again on each retry, and the returned task stays incomplete until an
        /// attempt succeeds.
        /// </summary>
        public Task AbortTasksForTileLayerAsync(ITileLayer tileLayer)
        {
            var tileLayerInfo = tileLayer.ToInfo();
            Log.Trace(this, $"Adding abort function for tilelayer {tileLayerInfo.DisplayName}.");
            // Without a task group for the layer, the layer's local normal tasks are dropped and
            // the returned task completes at once.
            var taskGroup = processingManager.TaskGroups.FirstOrDefault(x => x.LayerGuid == tileLayerInfo.Guid);
            var tcs = new TaskCompletionSource<object>();
            if (taskGroup != null)
            {
                functions.Enqueue(
                    () =>
                    {
                        Log.Trace(this, $"Aborting tasks for tilelayer {tileLayerInfo.DisplayName}.");
                        // Removed before the abort so buffered normal tasks of the layer are not
                        // sent to the service after its group is aborted.
                        normalTasks.TryRemove(tileLayerInfo, out _);
                        bool result = false;
                        try
                        {
                            result = processingManager.AbortTaskGroup(taskGroup);
                        }
                        catch
                        {
                            Log.Warning(this, $"Unable to abort tasks for tilelayer {tileLayerInfo.DisplayName}. Will retry.");
                        }

                        Log.Trace(this, $"Tasks for tilelayer {tileLayerInfo.DisplayName} aborted: {result}.");
                        if (result)
                        {
                            tcs.TrySetResult(null);
                        }

                        return result;
                    });

                AskForActionQueueRecheck();
            }
            else
            {
                normalTasks.TryRemove(tileLayerInfo, out _);
                tcs.TrySetResult(null);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Aborts only tasks whose parameters are of exactly the given type, locally and in the
        /// service; subclasses are not matched. Unlike the other overload the group is found via
        /// tileLayer.Guid, and with no group the returned task completes at once without touching
        /// the local buffer.
        /// </summary>
        public Task AbortTasksForTileLayerAsync(ITileLayer tileLayer, Type type)
        {
            var tileLayerInfo = tileLayer.ToInfo();
            Log.Trace(this, $"Adding abort function for task of {type.Name} type and tilelayer {tileLayerInfo.DisplayName}.");
            var taskGroup = processingManager.TaskGroups.FirstOrDefault(x => x.LayerGuid == tileLayer.Guid);
            var tcs = new TaskCompletionSource<object>();
            if (taskGroup != null)
            {
                functions.Enqueue(
                    () =>
                    {
                        // The normal buffer is taken out and tasks of other types are put back at
                        // normal priority through AddTasksToQueue, so they end up behind any tasks
                        // added for the layer in between; an empty remainder is dropped without a
                        // signal.
                        if (normalTasks.TryRemove(tileLayerInfo, out var tasks))
                        {
                            var tasksToKeep = new List<TaskParameters>();
                            foreach (var task in tasks)
                            {
                                if (task.GetType() != type)
                                {
                                    tasksToKeep.Add(task);
                                }
                            }

                            this.AddTasksToQueue(tileLayer, tasksToKeep);
                        }

                        bool result = false;
                        try
                        {
                            // Exceptions are swallowed and count as false, which keeps the action
                            // queued for a retry.
                            result = processingManager.AbortTasks(
                                taskGroup.Tasks.Where(x => x.Parameters.GetType() == type));
                        }
                        catch
                        {
                        }

                        if (result)
                        {
                            tcs.TrySetResult(null);
                        }

                        return result;
                    });

                AskForActionQueueRecheck();
            }
            else
            {
                tcs.TrySetResult(null);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Sets the named properties of buffered tasks in place, reading the queue through a
        /// ToArray snapshot so the queue itself is not changed. A task matches when its runtime
        /// type's short name is in taskParametersNames. A key with no public property of that name
        /// gives a null PropertyInfo, and adding it to the dictionary throws ArgumentNullException.
        /// Empty values or no matches change nothing.
        /// </summary>
        public static void UpdateAllTasksForApplicationIdTag(
            ConcurrentQueue<TaskParameters> queue,
            List<string> taskParametersNames,
            Dictionary<string, object> values)
        {
            var propertyChangeValues = new Dictionary<PropertyInfo, object>();
            // A deferred query over one array snapshot; Any, First and the loop below each run the
            // filter on it again.
            var tasksToUpdate =
                queue.ToArray().Where(tp => taskParametersNames.Any(name => name == tp.GetType().Name));
            if (tasksToUpdate.Any())
            {
                // all tasks within the same tilelayer should be of the same type but in order to be sure
                var type = tasksToUpdate.First().GetType();
                foreach (var kVal in values)
                {
                    var propInfo = type.GetProperty(kVal.Key);
                    propertyChangeValues.Add(propInfo, kVal.Value);
                }

                foreach (var task in tasksToUpdate)
                {
                    foreach (var kVal in propertyChangeValues)
                    {
                        kVal.Key.SetValue(task, kVal.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Stores one update function for the layer that sets the Stack property of its matching
        /// tasks, first in the local normal buffer and then in the service's task group.
        /// numberOfSlices is read from the stack now, at call time, and used for logging and the
        /// resize task.
        /// </summary>
        public void UpdateTasksForTileLayer(ITileLayer tileLayer, List<string> taskParametersNames, BraroTec.ProcessingService.TaskDefinitions.DataStructures.Stack stack)
        {
            var tileLayerInfo = tileLayer.ToInfo();
            var numberOfSlices = stack.NumberOfSlicesIncludingGaps;
            var data = new Dictionary<string, object>()
            {
                { "Stack", stack }
            };
            // Runs on the scheduling thread; returning true removes it from updates, false keeps
            // it to run again on the next update signal.
            Func<bool> queueUpdateFunction = () =>
            {
                var result = false;

                // The queue is taken out while it is being modified so the enqueueing pass skips
                // this layer meanwhile, and then it is put back, also when the update fails, with
                // the tasks added for the layer meanwhile after its own.
                if (normalTasks.TryRemove(tileLayerInfo, out var tasks))
                {
                    try
                    {
                        if (tasks.Any())
                        {
                            Log.Trace(this,
                                $"Updating {tasks.Count} task parameters in local cache - NumberOfSlices={numberOfSlices}.");
                        }

                        UpdateAllTasksForApplicationIdTag(tasks, taskParametersNames, data);
                    }
                    finally
                    {
                        // Example: if t3 was stored for the layer while t1 and t2 were being
                        // updated, TryAdd fails, t3 is moved onto the end of this queue, and the
                        // next TryAdd puts back t1, t2, t3.
                        while (!normalTasks.TryAdd(tileLayerInfo, tasks))
                        {
                            if (normalTasks.TryRemove(tileLayerInfo, out var addedMeanwhile))
                            {
                                foreach (var added in addedMeanwhile)
                                {
                                    tasks.Enqueue(added);
                                }
                            }
                        }
                    }
                }

                // Without a task group the update counts as done and is removed, although only the
                // local buffer was changed.
                var taskGroup = processingManager.TaskGroups.FirstOrDefault(x => x.LayerGuid == tileLayer.Guid);
                if (taskGroup == null)
                {
                    Log.Warning(this, "No processing info available, skipping this update.");
                    return true;
                }

                // A null result leaves result false, so the whole update, local part included,
                // runs again later.
                var updatedTasks = processingManager.UpdateTasksInGroup(taskGroup, taskParametersNames, data);
                if (updatedTasks != null)
                {
                    var semParameters = tileLayerDataCache.GetParameters(tileLayer);
                    // Any service task updated makes the update succeed, even when some entries
                    // report false; those are only logged as a warning.
                    result = updatedTasks.Any();
                    if (result)
                    {
                        var updatedTaskTexts = updatedTasks.Select(x => "id:" + x.Key + "=" + x.Value)
                            .ToArray();
                        if (updatedTasks.Values.Any(x => !x))
                        {
                            Log.Warning(this, $"Tasks in PS NOT successfully updated: {updatedTaskTexts.Aggregate((x, y) => x + ", " + y)} , NumberOfSlices={numberOfSlices}.");
                        }
                        else
                        {
                            Log.Trace(this, $"Tasks in PS successfully updated: {updatedTaskTexts.Aggregate((x, y) => x + ", " + y)} , NumberOfSlices={numberOfSlices}.");
                        }
                    }
                    else if (semProjectHelper.SemSettingsService.Settings.Processing.AmiraPrecomputeEnabled && !semParameters.ProcessingParameters.AmiraPrecomputeSuspended)
                    {
                        // With no task to update in the service, the layer's hybrid LDM is resized
                        // to the planned slice count instead, but only when precompute is enabled
                        // in settings and not suspended for the layer.
                        Log.Trace(this, $"No tasks parameters to update in PS, sending LdmResizeTask - NumberOfSlices={numberOfSlices}.");
                        var minSlice = 0;
                        var maxSlice = 0;
                        // minSlice and maxSlice start at 0 and are filled by the helper; only
                        // minSlice is used, as the start slice index.
                        EnergyHelper.GetAcquiredSlicesRange(tileLayer, semParameters, ref minSlice, ref maxSlice);
                        // over-simplified solution to the problem with Amira precompute still working on an old tilelayer structure
                        // more sophisticated solution would require information about currently used PS id from DIP
                        var ldmResizeTask = new HybridLdmResizingTaskParameters()
                        {
                            HybridLdmFileDirectoryPath =
                                dataStorage.GetTilesetSubDirPath(tileLayer.Guid,
                                    TilesetSubDirs.Processed,
                                    VsVersion.V2),
                            ProcessedImagesDirectoryPath = dataStorage.GetTilesetSubDirPath(tileLayer.Guid, TilesetSubDirs.Processed, VsVersion.V2),
                            NumberOfPlannedSlices = numberOfSlices,
                            NumberOfEnergies = semParameters.MeaSettings.NumberOfUsedEnergyLevels,
                            StartSliceIndex = minSlice
                        };
                        // Sent straight to the service at Live priority, bypassing the local
                        // buffers; its success becomes the update's result.
                        result = processingManager.TryEnqueueTask(tileLayerInfo, ldmResizeTask, out var taskParametrs,
                            TaskPriority.Live);
                        Log.Trace(this, $"Ldm resized: {result}.");
                    }
                    else
                    {
                        // result stays false on this path, so the update stays in updates and is
                        // tried again on each later update signal.
                        Log.Trace(this, "Amira precompute disabled, LdmResizeTask skipped.");
                    }
                }

                return result;
            };

            // Replaces any older pending update for the layer, so only the latest stack is
            // applied.
            updates.TryRemove(tileLayerInfo, out var _);
            updates.TryAdd(tileLayerInfo, queueUpdateFunction);
            AskForUpdateQueueRecheck();
        }

        /// <summary>
        /// Like AddTasksToQueue, this goes through queueAccessManager and arrives in
        /// AddTilesetCleanUpTaskInternal via its event.
        /// </summary>
        public void AddTilesetCleanUpTask(ITileLayer tileLayer, ProcessingParametersHolder paramsHolder, IDisposable accessObject = null)
        {
            this.queueAccessManager.AddTilesetCleanUpTask(tileLayer, paramsHolder, accessObject);
        }

        /// <summary>
        /// Does nothing when the layer has no task group in the service or the tileset name is null
        /// or empty. Directory paths are computed now from paramsHolder.DataStorage, not from the
        /// injected dataStorage, and the hybrid LDM directory is the processed directory. The task
        /// itself is created and sent only when the action runs.
        /// </summary>
        private void AddTilesetCleanUpTaskInternal(ITileLayer tileLayer, ProcessingParametersHolder paramsHolder)
        {
            var tileLayerInfo = tileLayer.ToInfo();
            var taskGroup = processingManager.TaskGroups.FirstOrDefault(x => x.LayerGuid == tileLayerInfo.Guid);
            var name = paramsHolder.TilesetParameters.Name;
            if (taskGroup != null && !string.IsNullOrEmpty(name))
            {
                var liveTrackingDirectoryPath = paramsHolder.DataStorage.GetTilesetSubDirPath(paramsHolder.TilesetParameters.Name, TilesetSubDirs.LiveMode, paramsHolder.TilesetProcessingOptions.VsVersion);
                var processedDirectoryPath = paramsHolder.DataStorage.GetTilesetSubDirPath(paramsHolder.TilesetParameters.Name, TilesetSubDirs.Processed, paramsHolder.TilesetProcessingOptions.VsVersion);
                var hybridLdmFileDirectoryPath = processedDirectoryPath;
                functions.Enqueue(
                    () =>
                    {
                        var result = false;
                        try
                        {
                            var task = ProcessingTaskCreator.CreateTilesetCleanUpTask(paramsHolder, 
                                hybridLdmFileDirectoryPath, 
                                liveTrackingDirectoryPath, 
                                processedDirectoryPath);
                            // Enqueued directly with the service; a throw or false keeps the
                            // action first in functions, holding back actions queued after it.
                            result = processingManager.TryEnqueueTask(tileLayerInfo, task, out _);
                        }
                        catch
                        {
                        }
                        return result;
                    });

                AskForActionQueueRecheck();
            }
        }

        /// <summary>
        /// Live tasks still go out while suspended, and nothing already sent is stopped.
        /// </summary>
        public void SuspendProcessing()
        {
            Log.Trace(this, "Suspending processing.");
            processingSuspended = true;
        }

        /// <summary>
        /// Only the task pass is signalled, which sends the priority and normal tasks held back
        /// meanwhile.
        /// </summary>
        public void ResumeProcessing()
        {
            Log.Trace(this, "Resuming processing.");
            processingSuspended = false;
            AskForTaskQueueRecheck();
        }

        /// <summary>
        /// WaitAny resets only the AutoResetEvent it returns, so other requests stay signalled and
        /// are handled in following iterations. A timeout returns WaitHandle.WaitTimeout, which
        /// matches none of the branches, so the loop just waits again; failed work is retried only
        /// on a new signal.
        /// </summary>
        private void QueueHandlingLoop()
        {
            while (true)
            {
                var signaledHandleIndex = WaitHandle.WaitAny(processingWaitHandles, 2000);
                // exitEvent is a ManualResetEvent and stays set, so once Dispose sets it every
                // later wait returns 0 at once.
                if (signaledHandleIndex == 0)
                {
                    return;
                }

                if (signaledHandleIndex == 1)
                {
                    TryEnqueueTasks();
                }

                if (signaledHandleIndex == 2)
                {
                    AbortTasks();
                }

                if (signaledHandleIndex == 3)
                {
                    UpdateTasks();
                }
            }
        }

        /// <summary>
        /// The inner calls' results are ignored, so a failure in the live buffer still lets the
        /// priority and normal buffers be tried.
        /// </summary>
        private void TryEnqueueTasks()
        {
            Log.Trace(this, "[+] TryEnqueueTasks ...");
            Log.Trace(this, "    Live tasks ...");
            TryEnqueueTasks(liveTasks, TaskPriority.Live);
            if (!processingSuspended)
            {
                Log.Trace(this, "    Priority tasks ...");
                TryEnqueueTasks(priorityTasks, TaskPriority.Priority);
                Log.Trace(this, "    Normal tasks ...");
                TryEnqueueTasks(normalTasks, TaskPriority.Normal);
            }

            Log.Trace(this, "[-] TryEnqueueTasks successfully finished.");
        }

        /// <summary>
        /// Runs queued actions in order. Peeking first keeps an action queued until it has returned
        /// true; a false result or an exception stops the pass with that action still first, so it
        /// and those behind it wait for the next action signal.
        /// </summary>
        private void AbortTasks()
        {
            while (functions.TryPeek(out var func))
            {
                try
                {
                    if (func() && functions.TryDequeue(out _))
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Runs each stored update once per pass over a snapshot of the keys; an update removed
        /// meanwhile is skipped by TryGetValue. Exceptions from an update are swallowed and leave
        /// it stored.
        /// </summary>
        private void UpdateTasks()
        {
            Log.Trace(this, "[+] TryUpdateTasks ...");
            foreach (var tileLayer in updates.Keys)
            {
                Log.Trace(this, $"    TryUpdateTasks for tileLayer {tileLayer.DisplayName}");
                if (updates.TryGetValue(tileLayer, out var func))
                {
                    try
                    {
                        if (func())
                        {
                            // Only this update is removed: a newer one stored for the layer
                            // meanwhile stays and runs.
                            if (!((ICollection<KeyValuePair<TileLayerInfo, Func<bool>>>)updates).Remove(new KeyValuePair<TileLayerInfo, Func<bool>>(tileLayer, func)))
                            {
                                // Caught by the empty catch below, so the pass just moves on to
                                // the next layer.
                                throw new ArgumentException("task parameters removed");
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            Log.Trace(this, "[-] TryUpdateTasks successfully finished.");
        }

        /// <summary>
        /// Sends each layer's buffered tasks in FIFO order while the service is available. A task
        /// is peeked, enqueued with the service and only then dequeued, so a failed one stays
        /// first. The first failure returns false and skips the remaining layers of this buffer.
        /// Example: with a, b, c queued and b refused, a is sent, b and c stay, and the pass stops.
        /// Stopping because the service became unavailable still returns true.
        /// </summary>
        private bool TryEnqueueTasks(ConcurrentDictionary<TileLayerInfo, ConcurrentQueue<TaskParameters>> taskSource, TaskPriority priority)
        {
            foreach (var tileLayer in taskSource.Keys)
            {
                Log.Trace(this, $"    TryEnqueueTasks for tileLayer {tileLayer.DisplayName}");
                if (taskSource.TryGetValue(tileLayer, out var currentTasks))
                {
                    // IsAvailable is checked before every task; once it is false, this and later
                    // layers send nothing until AvailabilityChanged wakes the loop.
                    while (currentTasks.TryPeek(out var task) &&
                           processingManager.IsAvailable)
                    {
                        ITaskInfo taskInfo = null;
                        var success = false;
                        var error = "The service wasn't able to enqueue the task.";
                        try
                        {
                            Log.Trace(this, $"    [+] Enqueing task {task.GetType().Name}" +
                                            $" with priority '{priority}': {task.ShowInfo()} ...");
                            success = processingManager.TryEnqueueTask(tileLayer, task, out taskInfo, priority);
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            success = false;
                        }

                        if (!success)
                        {
                            Log.Warning(this, $"    [-] Enqueing task {task.GetType().Name}" +
                                              $": {task.ShowInfo()} failed: {error}");
                            Log.Warning(this, "     Giving up enqueueing of the remaining tasks.");
                            Log.Warning(this, "[-] TryEnqueueTasks failed.");
                            return false;
                        }

                        var msg =
                            $"    [-] Enqueing task {task.GetType().Name}" +
                            $": {task.ShowInfo()} succeeded,";

                        if (taskInfo == null)
                        {
                            // A WCF client can execute commands on proxy objects remotely. Due to that the
                            // application id and the client name required by a task shall be set by the
                            // application. Due to that the application has to take the TaskInfo object
                            // returned by the call TryEnqueueTask and can't have it returned directly to
                            // the client. That approach doesn't scale for large number of tasks but this
                            // is not an issue here because the tasks are not enqueued frequently.
                            msg += " but taskId is unknown.";
                        }
                        else
                        {
                            msg += $" taskId = {taskInfo.ID}.";
                        }

                        Log.Trace(this, msg);

                        if (!currentTasks.TryDequeue(out _))
                        {
                            Log.Error(this,
                                "    The task couldn't be removed from the local task buffer" +
                                ", it will be attempted to be enqueued again despite it was already enqueued!");
                        }
                    }
                }
            }

            return true;
        }

        public IDisposable GetExclusiveAccess(ITileLayer tileLayer)
        {
            // Access control is delegated entirely to queueAccessManager for the given layer.
            return queueAccessManager.GetExclusiveAccess(tileLayer);
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Makes Dispose run OnDispose(true) once; repeated calls do nothing.
        /// </summary>
        bool disposed;

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        #region Implementation of Dispose Pattern

        /// <summary>
        /// Only the disposing path does work, so the finalizer's call with false releases nothing.
        /// Handlers are unsubscribed first so they cannot signal events about to be disposed, then
        /// the exit event stops the loop. Join is skipped when Dispose runs on the scheduling
        /// thread itself, since a thread joining itself would never return.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                layerManagerService.LayerRemoved -= LayerManagerService_LayerRemoved;
                semProjectHelper.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
                semProjectHelper.CurrentProjectChanging -= SemProjectHelper_CurrentProjectChanging;
                processingManager.AvailabilityChanged -= ProcessingManager_AvailabilityChanged;
                exitEvent.Set();
                if (Thread.CurrentThread != schedulingThread)
                {
                    schedulingThread.Join();
                }

                // Free any other managed objects here.
                checkActionsQueueRequestEvent.Dispose();
                checkActionsQueueRequestEvent = null;
                checkTasksQueueRequestEvent.Dispose();
                checkTasksQueueRequestEvent = null;
                checkUpdatesQueueRequestEvent.Dispose();
                checkUpdatesQueueRequestEvent = null;
                exitEvent.Dispose();
                exitEvent = null;
            }
        }

        #endregion

        #region Implementation of Destructor Pattern

        ~SemProcessingManager()
        {
            OnDispose(false);
        }

        #endregion
    }
}
