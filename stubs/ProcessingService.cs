// Stand-in for the processing server's task definitions (BraroTec.ProcessingService.*) and the
// acquisition engine's processing types (Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing).
namespace BraroTec.ProcessingService.TaskDefinitions
{
    public class TaskParameters
    {
    }

    /// <summary>The parameters of a task on the planes of a tile set: the cut and its energies.</summary>
    public class VsTaskParameters : TaskParameters
    {
        public int CutIndex { get; set; }
        public int NumberOfEnergies { get; set; }
    }

    /// <summary>Registers the energy planes of a cut's tiles to each other.</summary>
    public class TileStackRegistrationTaskParameters : VsTaskParameters
    {
    }

    /// <summary>Stitches a cut's tiles and registers the stack.</summary>
    public class StitchingAndStackRegistrationTaskParameters : VsTaskParameters
    {
    }

    /// <summary>Feeds a cut's planes to the 3D viewer's data.</summary>
    public class HybridLdmFeedTaskParameters : VsTaskParameters
    {
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.Utils
{
    /// <summary>Where the planes of a cut lie in a stack that holds each cut's energies one after another.</summary>
    public static class StackIndex
    {
        /// <summary>The index of the cut's last energy plane: cut 2 with 3 energies gives 8.</summary>
        public static int GetLastEnergySliceIndex(int cutIndex, int numberOfEnergies) => (cutIndex + 1) * numberOfEnergies - 1;
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.Events
{
    using BraroTec.ProcessingService.TaskDefinitions.DataStructures;

    public class TaskEventArgs : System.EventArgs
    {
        public TaskEventArgs(TaskInfo taskInfo)
        {
            TaskInfo = taskInfo;
        }

        public TaskInfo TaskInfo { get; }
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.Enums
{
    public enum TaskPriority
    {
        Normal,
        Priority,
        Live
    }

    /// <summary>A task's life: queued, running (or pausing), then finished or aborted.</summary>
    public enum TaskState
    {
        Pending,
        Running,
        Pausing,
        Finished,
        Aborted
    }
}

namespace BraroTec.ProcessingService.TaskDefinitions.DataStructures
{
    using System;
    using BraroTec.ProcessingService.TaskDefinitions.Enums;

    /// <summary>A task as the server reports it at one moment; each report is a new object.</summary>
    public class TaskInfo
    {
        public Guid Id { get; set; }
        public string TaskType { get; set; }
        public TaskState Status { get; set; }
        public TaskParameters TaskParameters { get; set; }
        /// <summary>Names the project and the layer the task belongs to.</summary>
        public string GroupingTag { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing
{
    public class ProcessingParametersHolder
    {
    }
}

namespace Maps.Host
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BraroTec.ProcessingService.TaskDefinitions;
    using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
    using BraroTec.ProcessingService.TaskDefinitions.Enums;
    using BraroTec.ProcessingService.TaskDefinitions.Events;
    using Maps.Plugins.Interfaces.Services;
    using HostTaskState = Maps.Plugins.Interfaces.Services.TaskState;
    using ServerTaskState = BraroTec.ProcessingService.TaskDefinitions.Enums.TaskState;

    /// <summary>
    /// The processing server as the host reaches it: tasks submitted are kept with their layer,
    /// parameters and priority, grouped by project and layer, and when the server works through
    /// them each runs and then finishes; every step is told with the task's report.
    /// </summary>
    public class ProcessingManagerService : IProcessingManagerService
    {
        class ProcessingTask : ITaskInfo
        {
            public Guid ID { get; } = Guid.NewGuid();
            public Guid LayerGuid { get; set; }
            public TaskParameters Parameters { get; set; }
            public HostTaskState State { get; set; }
            public TaskPriority Priority { get; set; }
            public string GroupingTag { get; set; }
        }

        class TaskGroupInfo : ITaskGroupInfo
        {
            public int TaskCount { get; set; }
            public int AlreadyProcessedCount { get; set; }
        }

        readonly List<ProcessingTask> tasks = new List<ProcessingTask>();
        readonly IApplicationService applicationService;

        public ProcessingManagerService(IApplicationService applicationService)
        {
            this.applicationService = applicationService;
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> AvailabilityChanged;
        public event EventHandler<bool> LoadingStatusChanged;
        public event EventHandler<IList<TaskInfo>> TasksLoaded;
        public event EventHandler<TaskEventArgs> TaskStateChanged;
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskInfo>> TaskProcessingChanged;

        public bool IsAvailable => true;

        public bool TryEnqueueTask(TileLayerInfo tileLayer, TaskParameters parameters, out ITaskInfo taskInfo, TaskPriority priority)
        {
            var task = new ProcessingTask
            {
                LayerGuid = tileLayer.Guid, Parameters = parameters, Priority = priority,
                GroupingTag = $"{applicationService.CurrentProject?.Guid}/{tileLayer.Guid}"
            };
            tasks.Add(task);
            Tell(task, HostTaskState.Inserted, ServerTaskState.Pending);
            taskInfo = task;
            return true;
        }

        /// <summary>The server works through the queued tasks, those of higher priority first: each runs, then finishes.</summary>
        public void ProcessQueuedTasks()
        {
            foreach (var task in tasks.Where(t => t.State == HostTaskState.Inserted).OrderByDescending(t => t.Priority).ToList())
            {
                Tell(task, HostTaskState.Active, ServerTaskState.Running);
                Tell(task, HostTaskState.Completed, ServerTaskState.Finished);
            }
        }

        public ITaskGroupInfo GetTaskGroupInfo(TileLayerInfo tileLayer)
        {
            var group = tasks.Where(t => t.LayerGuid == tileLayer.Guid).ToList();
            return group.Count == 0 ? null : new TaskGroupInfo { TaskCount = group.Count, AlreadyProcessedCount = group.Count(t => t.State == HostTaskState.Completed) };
        }

        public bool TryParseTag(string groupingTag, out Guid projectGuid, out Guid layerGuid)
        {
            var parts = (groupingTag ?? string.Empty).Split('/');
            projectGuid = layerGuid = Guid.Empty;
            return parts.Length == 2 && Guid.TryParse(parts[0], out projectGuid) && Guid.TryParse(parts[1], out layerGuid);
        }

        void Tell(ProcessingTask task, HostTaskState hostState, ServerTaskState serverState)
        {
            task.State = hostState;
            var report = new TaskInfo { Id = task.ID, TaskType = task.Parameters.GetType().Name, Status = serverState, TaskParameters = task.Parameters, GroupingTag = task.GroupingTag };
            TaskStateChanged?.Invoke(this, new TaskEventArgs(report));
            TaskProcessingChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskInfo>(task));
        }
    }
}
