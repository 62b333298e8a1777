using System;
using System.Collections.Generic;
using System.Linq;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// This version of TileLayerProcessingWatcher ignores all TaskInfos of tasks that are not instances of <see cref="VsTaskParameters"/>.
    /// In other words it ignors SEM ParametersTasks as they do not belong to SEM TileLayer but rather to whole SEM Project.
    /// </summary>
    public class TileLayerProcessingWatcherFiltered : TileLayerProcessingWatcher
    {
        public override void TaskInfoChanged(TaskInfo taskInfo, Guid projectGuid, Guid layerGuid)
        {
            // Tasks with other parameter types are dropped before reaching the base state.
            if (taskInfo.TaskParameters is VsTaskParameters)
                base.TaskInfoChanged(taskInfo, projectGuid, layerGuid);
        }

        public override void Reload(IEnumerable<Tuple<TaskInfo, Guid, Guid>> tasks)
        {
            // The null check also drops tuples without a TaskInfo. Layers whose only tasks are
            // filtered out end up cleared.
            base.Reload(tasks.Where(t => t.Item1?.TaskParameters is VsTaskParameters));
        }
    }
}
