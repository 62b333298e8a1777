/*
 * Collects the processing tasks reported for one tile layer of one project and answers whether
 * that layer is being processed. Tasks are grouped by Id, and the answer is cached until a task is
 * added or the holder is cleared.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using Plugin.SEM.Interfaces;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class TileLayerProcessingStatusHolder : ILayerProcessingStatus
    {
        /// <summary>
        /// Holds the cached result of IsBeingProcessed; null means it must be recomputed.
        /// </summary>
        private bool? isBeingProcessedLastValue;
        public TileLayerProcessingStatusHolder(TaskInfo taskInfo, Guid projectGuid, Guid layerGuid)
        {
            this.layerTasks.Add(taskInfo);
            this.ProjectGuid = projectGuid;
            this.LayerGuid = layerGuid;
        }

        public Guid ProjectGuid { get; }
        public Guid LayerGuid { get; }
        private readonly List<TaskInfo> layerTasks = new List<TaskInfo>();

        /// <summary>
        /// The layer counts as being processed when any task Id has all of its entries pending,
        /// pausing or running. For example, an Id with one Running entry and one entry in any other
        /// state does not count.
        /// </summary>
        public bool IsBeingProcessed
        {
            get
            {
                if (this.isBeingProcessedLastValue != null)
                    return this.isBeingProcessedLastValue.Value;

                // otherwise compute new value
                return (this.isBeingProcessedLastValue = this.layerTasks.GroupBy(t => t.Id).Any(IsRunning)).Value;
            }
        }

        public void UpdateOrAddTask(TaskInfo taskInfo)
        {
            // Only entries not already in the list, judged by TaskInfo equality, are added; the
            // cache is reset either way.
            if (!this.layerTasks.Contains(taskInfo))
                this.layerTasks.Add(taskInfo);
            
            this.isBeingProcessedLastValue = null;
        }

        public void Clear()
        {
            // A cleared holder reports false directly, without recomputing from the now empty
            // list.
            this.isBeingProcessedLastValue = false;
            this.layerTasks.Clear();
        }

        private bool IsRunning(IEnumerable<TaskInfo> taskInfos)
        {
            return taskInfos.All(t => t.Status == TaskState.Pending || t.Status == TaskState.Pausing || t.Status == TaskState.Running);
        }

        /// <summary>
        /// Builds a multi-line dump that lists the sorted statuses for each task Id and task type.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Project GUID:     {this.ProjectGuid}");
            sb.AppendLine($"Layer GUID:       {this.LayerGuid}");
            sb.AppendLine($"IsBeingProcessed  {this.IsBeingProcessed}");
            sb.AppendLine("Task details:");
            var taskDetails = string.Join("\r\n",
                this.layerTasks.GroupBy(t => t.Id).Select(t =>
                    $"ID = {t.Key}:\r\n" +
                    $"{string.Join("\r\n", t.GroupBy(task => task.TaskType).Select(i => $"\tType: {i.Key}\r\n\t\t" + string.Join(", ", i.OrderBy(v => v.Status).Select(v => v.Status))))}"));
            sb.AppendLine(taskDetails);
            
            return sb.ToString();
        }
    }
}
