/*
 * Tracks processing tasks per project and tile layer in a two-level dictionary of status holders
 * guarded by one lock, and raises TileLayerProcessingChanged with the holders whose state may have
 * changed. TaskInfoChanged applies single updates incrementally, Reload replaces the whole state
 * from a full task list, and IsBeingProcessed queries it. Events are raised while the lock is
 * held, so handlers run under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.SEM.Interfaces;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class TileLayerProcessingWatcher
    {
        public event EventHandler<IReadOnlyList<ILayerProcessingStatus>> TileLayerProcessingChanged;

        /// <summary>
        /// The outer key is the project GUID and the inner key is the layer GUID.
        /// </summary>
        protected readonly Dictionary<Guid, Dictionary<Guid, TileLayerProcessingStatusHolder>> tileLayerProcessingTasks = new Dictionary<Guid, Dictionary<Guid, TileLayerProcessingStatusHolder>>();

        protected readonly object stateLocker = new object();

        /// <summary>
        /// A layer seen for the first time gets a new holder and always raises the event; an
        /// existing holder raises it only when IsBeingProcessed flips after the update.
        /// </summary>
        public virtual void TaskInfoChanged(TaskInfo taskInfo, Guid projectGuid, Guid layerGuid)
        {
            lock (this.stateLocker)
            {
                bool raiseEvent = false;
                TileLayerProcessingStatusHolder result;
                if (!this.tileLayerProcessingTasks.ContainsKey(projectGuid))
                {
                    result = new TileLayerProcessingStatusHolder(taskInfo, projectGuid, layerGuid);
                    this.tileLayerProcessingTasks[projectGuid] = new Dictionary<Guid, TileLayerProcessingStatusHolder>()
                    {
                        { layerGuid, result}
                    };
                    raiseEvent = true;
                }
                else if (!this.tileLayerProcessingTasks[projectGuid].ContainsKey(layerGuid))
                {
                    result = new TileLayerProcessingStatusHolder(taskInfo, projectGuid, layerGuid);
                    this.tileLayerProcessingTasks[projectGuid][layerGuid] = result;
                    raiseEvent = true;
                }
                else
                {
                    result = this.tileLayerProcessingTasks[projectGuid][layerGuid];
                    // A null entry is treated like a missing one and replaced by a new holder.
                    if (result == null)
                    {
                        result = new TileLayerProcessingStatusHolder(taskInfo, projectGuid, layerGuid);
                        this.tileLayerProcessingTasks[projectGuid][layerGuid] = result;
                        raiseEvent = true;
                    }
                    else
                    {
                        // Reading before the update fills the cache, and UpdateOrAddTask resets
                        // it, so the second read recomputes. For example, a layer that was idle
                        // and is now running raises the event, while one running before and after
                        // does not.
                        bool previousBeingProcessed = result.IsBeingProcessed;
                        result.UpdateOrAddTask(taskInfo);
                        raiseEvent = !(previousBeingProcessed == result.IsBeingProcessed);
                    }
                }

                if (raiseEvent)
                {
                    this.TileLayerProcessingChanged?.Invoke(this, new List<ILayerProcessingStatus>() { result } );
                }
            }
        }

        /// <summary>
        /// Rebuilds every holder from scratch and clears holders of layers that no longer appear.
        /// It then raises one event listing both the cleared holders and every newly built holder,
        /// even when their state is unchanged.
        /// </summary>
        public virtual void Reload(IEnumerable<Tuple<TaskInfo, Guid, Guid>> tasks)
        {
            lock (this.stateLocker)
            {
                // keep previous states for comparison
                var previousStates = this.tileLayerProcessingTasks.ToDictionary(p => p.Key, p => p.Value.ToDictionary(l => l.Key, l => l.Value));

                // The snapshot copies both dictionary levels, so clearing the live map still
                // leaves the old holder objects reachable for the comparison below.
                this.tileLayerProcessingTasks.Clear();
                foreach (var tuple in tasks)
                {
                    var taskInfo = tuple.Item1;
                    var projectGuid = tuple.Item2;
                    var layerGuid = tuple.Item3;
                    TileLayerProcessingStatusHolder layerStatus;
                    if (!this.tileLayerProcessingTasks.ContainsKey(projectGuid))
                    {
                        layerStatus = new TileLayerProcessingStatusHolder(taskInfo, projectGuid, layerGuid);
                        this.tileLayerProcessingTasks[projectGuid] = new Dictionary<Guid, TileLayerProcessingStatusHolder>()
                        {
                            { layerGuid, layerStatus}
                        };
                    }
                    else if (!this.tileLayerProcessingTasks[projectGuid].ContainsKey(layerGuid))
                    {
                        layerStatus = new TileLayerProcessingStatusHolder(taskInfo, projectGuid, layerGuid);
                        this.tileLayerProcessingTasks[projectGuid][layerGuid] = layerStatus;
                    }
                    else
                    {
                        layerStatus = this.tileLayerProcessingTasks[projectGuid][layerGuid];
                        if (layerStatus == null)
                        {
                            layerStatus = new TileLayerProcessingStatusHolder(taskInfo, projectGuid, layerGuid);
                            this.tileLayerProcessingTasks[projectGuid][layerGuid] = layerStatus;
                        }
                        // Later tasks for a layer already built in this pass are added to its
                        // holder.
                        layerStatus.UpdateOrAddTask(taskInfo);
                    }
                }

                var newStatesList = this.tileLayerProcessingTasks.SelectMany(p => p.Value.Values).ToList();
                foreach (var newStatus in newStatesList)
                {
                    // Layers that appear again are taken out of the snapshot; their old holders
                    // are dropped, not cleared.
                    if (previousStates.ContainsKey(newStatus.ProjectGuid) && previousStates[newStatus.ProjectGuid].ContainsKey(newStatus.LayerGuid))
                    {
                        previousStates[newStatus.ProjectGuid].Remove(newStatus.LayerGuid);
                    }
                }

                // now the remaining items have to be cleared because no tasks for them are running
                var removedStatesList = previousStates.SelectMany(p => p.Value.Values).ToList();
                foreach (var removedStatus in removedStatesList)
                {
                    // Clear forces IsBeingProcessed to false, so listeners see these layers as
                    // idle. For example, with layers A and B before and tasks for B and C on
                    // reload, A is cleared and the event lists A, B and C.
                    removedStatus.Clear();
                }

                var allChanged = removedStatesList.Concat(newStatesList).ToList();
                if (allChanged.Count > 0)
                {
                    this.TileLayerProcessingChanged?.Invoke(this, allChanged);
                }
            }
        }

        /// <summary>
        /// Unknown projects or layers report false.
        /// </summary>
        public bool IsBeingProcessed(Guid projectGuid, Guid tileLayerGuid)
        {
            lock (stateLocker)
            {
                var status = this.tileLayerProcessingTasks.ContainsKey(projectGuid) && this.tileLayerProcessingTasks[projectGuid].ContainsKey(tileLayerGuid) ?
                    this.tileLayerProcessingTasks[projectGuid][tileLayerGuid] : null;
                return status?.IsBeingProcessed ?? false;
            }
        }
    }
}
