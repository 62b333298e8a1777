/*
 * Grants one exclusive access token per tile layer and decides, for each task batch or tileset
 * clean-up request, whether to forward it at once through OnAddTasksToQueue or
 * OnAddTilesetCleanUpTask or to hold it back. A request goes out immediately when the layer is
 * free or when the caller passes the token currently held for that layer. Other requests are
 * queued inside that token. They are replayed in arrival order when the token is disposed. Every
 * read and write of the token dictionary happens under accessObjectsLock.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing;
using Maps.Plugins.Interfaces;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public sealed class QueueAccessManager
    {
        public event EventHandler<Tuple<ITileLayer, List<TaskParameters>, TaskPriority>> OnAddTasksToQueue;
        public event EventHandler<Tuple<ITileLayer, ProcessingParametersHolder>> OnAddTilesetCleanUpTask;
        /// <summary>
        /// At most one token per layer, and a present key means the layer is held. Keys are matched
        /// by the ITileLayer's own equality.
        /// </summary>
        readonly Dictionary<ITileLayer, AccessObject> accessObjects = new Dictionary<ITileLayer, AccessObject>();
        readonly object accessObjectsLock = new object();

        /// <summary>
        /// Does not wait or nest: a second call for a layer whose token has not been disposed
        /// throws. The caller owns the returned token and must dispose it to release the layer and
        /// flush deferred requests.
        /// </summary>
        public IDisposable GetExclusiveAccess(ITileLayer tileLayer)
        {
            lock (accessObjectsLock)
            {
                if (accessObjects.ContainsKey(tileLayer))
                {
                    throw new InvalidOperationException("Access already granted");
                }

                var acquisitionAccessObject = new AccessObject(tileLayer, OnClearAccess);
                accessObjects.Add(tileLayer, acquisitionAccessObject);
                return acquisitionAccessObject;
            }
        }

        /// <summary>
        /// Called from AccessObject.Dispose. It removes the layer first and then replays the queued
        /// requests in FIFO order, with both kinds interleaved as they arrived. For example, a
        /// Common batch queued before a CleanUp fires OnAddTasksToQueue before
        /// OnAddTilesetCleanUpTask. The events run while the lock is held.
        /// </summary>
        void OnClearAccess(AccessObject accessObject)
        {
            lock (accessObjectsLock)
            {
                accessObjects.Remove(accessObject.TileLayer);

                foreach (var task in accessObject.TasksQueue)
                {
                    if (task.Item1 == AccessObject.TaskType.Common)
                    {
                        OnAddTasksToQueue?.Invoke(this, Tuple.Create(task.Item2, task.Item3, task.Item4));
                    }

                    if (task.Item1 == AccessObject.TaskType.CleanUp)
                    {
                        OnAddTilesetCleanUpTask?.Invoke(this, Tuple.Create(task.Item2, task.Item5));
                    }
                }
            }
        }

        /// <summary>
        /// If the layer is free, the event is raised now. If it is held and accessObject is that
        /// very token (by reference), the event is also raised now, so the holder's own work is not
        /// deferred. A null or different token gets its request queued until release.
        /// </summary>
        public void AddTasksToQueue(ITileLayer tileLayer, List<TaskParameters> newTasks, TaskPriority taskPriority = TaskPriority.Normal, IDisposable accessObject = null)
        {
            lock (accessObjectsLock)
            {
                if (accessObjects.ContainsKey(tileLayer))
                {
                    if (accessObject != null)
                    {
                        var accessObjectImpl = accessObjects[tileLayer];
                        if (ReferenceEquals(accessObject, accessObjectImpl))
                        {
                            OnAddTasksToQueue?.Invoke(this, Tuple.Create(tileLayer, newTasks, taskPriority));
                            return;
                        }
                    }

                    // The holder slot is null because only clean-up entries use it.
                    accessObjects[tileLayer].TasksQueue.Enqueue(Tuple.Create(AccessObject.TaskType.Common, tileLayer, newTasks, taskPriority, (ProcessingParametersHolder)null));
                    return;
                }

                OnAddTasksToQueue?.Invoke(this, Tuple.Create(tileLayer, newTasks, taskPriority));
            }
        }

        /// <summary>
        /// Follows the same three paths as AddTasksToQueue. Deferred entries carry a null task list
        /// and Normal priority only as unused slots.
        /// </summary>
        public void AddTilesetCleanUpTask(ITileLayer tileLayer, ProcessingParametersHolder paramsHolder, IDisposable accessObject = null)
        {
            lock (accessObjectsLock)
            {
                if (accessObjects.ContainsKey(tileLayer))
                {
                    if (accessObject != null)
                    {
                        var accessObjectImpl = accessObjects[tileLayer];
                        if (ReferenceEquals(accessObject, accessObjectImpl))
                        {
                            OnAddTilesetCleanUpTask?.Invoke(this, Tuple.Create(tileLayer, paramsHolder));
                            return;
                        }
                    }

                    accessObjects[tileLayer].TasksQueue.Enqueue(Tuple.Create(AccessObject.TaskType.CleanUp, tileLayer, (List<TaskParameters>)null,
                                                                             TaskPriority.Normal, paramsHolder));
                    return;
                }

                OnAddTilesetCleanUpTask?.Invoke(this, Tuple.Create(tileLayer, paramsHolder));
            }
        }

        /// <summary>
        /// Private so callers can only dispose it. The manager recognises it solely by reference.
        /// </summary>
        private class AccessObject : IDisposable
        {
            public ITileLayer TileLayer { get; }

            /// <summary>
            /// The tuple holds the kind and the layer, then the task list and priority (Common
            /// only), then the parameters holder (CleanUp only).
            /// </summary>
            public Queue<Tuple<TaskType, ITileLayer, List<TaskParameters>, TaskPriority, ProcessingParametersHolder>> TasksQueue { get; } =
                new Queue<Tuple<TaskType, ITileLayer, List<TaskParameters>, TaskPriority, ProcessingParametersHolder>>();

            public AccessObject(ITileLayer tileLayer, Action<AccessObject> onDispose)
            {
                TileLayer = tileLayer;
                this.onDispose = onDispose;
            }

            private Action<AccessObject> onDispose;

            /// <summary>
            /// Clearing after the callback makes each queued item replay once. Nulling the callback
            /// makes a repeated Dispose leave the dictionary untouched, even if a newer token now
            /// holds the same layer.
            /// </summary>
            public void Dispose()
            {
                onDispose?.Invoke(this);
                TasksQueue.Clear();
                onDispose = null;
            }

            public enum TaskType
            {
                Common,
                CleanUp
            }
        }
    }
}
