// Stand-in for the processing server (BraroTec.ProcessingService.*): its task definitions, and the
// server as the host reaches it.
namespace BraroTec.ProcessingService.TaskDefinitions
{
    public class TaskParameters
    {
        /// <summary>The task in a line of the log.</summary>
        public virtual string ShowInfo() => GetType().Name;
    }

    /// <summary>Resizes the 3D viewer's data of a tile set to the slices planned.</summary>
    public class HybridLdmResizingTaskParameters : TaskParameters
    {
        public string HybridLdmFileDirectoryPath { get; set; }
        public string ProcessedImagesDirectoryPath { get; set; }
        public int NumberOfPlannedSlices { get; set; }
        public int NumberOfEnergies { get; set; }
        public int StartSliceIndex { get; set; }
    }

    /// <summary>Removes a tile set's processing data: the 3D viewer's data, the live images and the processed images.</summary>
    public class TilesetCleanUpTaskParameters : TaskParameters
    {
        public string HybridLdmFileDirectoryPath { get; set; }
        public string LiveTrackingDirectoryPath { get; set; }
        public string ProcessedDirectoryPath { get; set; }
    }

    /// <summary>Removes the live images of a cut.</summary>
    public class LiveTrackerPlaneCleanUpTaskParameters : TaskParameters
    {
        public int CutIndex { get; set; }
        public int NumberOfEnergies { get; set; }
        public string LiveTrackingDirectoryPath { get; set; }
    }

    /// <summary>Removes the processed images and the 3D viewer's data of a cut.</summary>
    public class PlaneCleanUpTaskParameters : TaskParameters
    {
        public int CutIndex { get; set; }
        public int NumberOfEnergies { get; set; }
        public string ProcessedDirectoryPath { get; set; }
        public string HybridLdmFileDirectoryPath { get; set; }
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

namespace BraroTec.ProcessingService.TaskDefinitions.DataStructures
{
    /// <summary>The slices of a stack, counting the gaps between those acquired.</summary>
    public class Stack
    {
        public int NumberOfSlicesIncludingGaps { get; set; }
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
            public Guid LayerGuid { get; set; }
            public int TaskCount { get; set; }
            public int AlreadyProcessedCount { get; set; }
        }

        class TaskGroup : ITaskGroup
        {
            public Guid LayerGuid { get; set; }
            public IEnumerable<ITaskInfo> Tasks { get; set; }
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
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskGroupInfo>> TaskGroupAdded;

        public bool IsAvailable => true;

        /// <summary>The tasks of each layer of the open project.</summary>
        public IEnumerable<ITaskGroup> TaskGroups => ProjectTasks().GroupBy(t => t.LayerGuid).Select(g => new TaskGroup { LayerGuid = g.Key, Tasks = g.ToList() }).ToList();

        public bool TryEnqueueTask(TileLayerInfo tileLayer, TaskParameters parameters, out ITaskInfo taskInfo, TaskPriority priority = TaskPriority.Normal)
        {
            var task = new ProcessingTask
            {
                LayerGuid = tileLayer.Guid, Parameters = parameters, Priority = priority,
                GroupingTag = $"{applicationService.CurrentProject?.Guid}/{tileLayer.Guid}"
            };
            bool newGroup = !ProjectTasks().Any(t => t.LayerGuid == tileLayer.Guid);
            tasks.Add(task);
            if (newGroup)
            {
                TaskGroupAdded?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskGroupInfo>(GetTaskGroupInfo(tileLayer)));
            }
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

        public bool AbortTaskGroup(ITaskGroup taskGroup) => AbortTasks(taskGroup.Tasks);

        /// <summary>Tasks not yet finished are aborted.</summary>
        public bool AbortTasks(IEnumerable<ITaskInfo> tasksToAbort)
        {
            foreach (var task in tasksToAbort.OfType<ProcessingTask>().Where(t => t.State == HostTaskState.Inserted || t.State == HostTaskState.Active).ToList())
            {
                Tell(task, HostTaskState.Cancelled, ServerTaskState.Aborted);
            }
            return true;
        }

        /// <summary>The queued tasks of the named parameter types take the values; each task's Guid tells whether it took them.</summary>
        public IDictionary<Guid, bool> UpdateTasksInGroup(ITaskGroup taskGroup, List<string> taskParametersNames, Dictionary<string, object> values)
        {
            var result = new Dictionary<Guid, bool>();
            foreach (var task in taskGroup.Tasks.OfType<ProcessingTask>().Where(t => taskParametersNames.Contains(t.Parameters.GetType().Name)))
            {
                result[task.ID] = task.State == HostTaskState.Inserted;
                if (result[task.ID])
                {
                    foreach (var value in values)
                    {
                        task.Parameters.GetType().GetProperty(value.Key)?.SetValue(task.Parameters, value.Value);
                    }
                }
            }
            return result;
        }

        /// <summary>Tells the tasks of the open project, as when the server has loaded them.</summary>
        public void LoadDataIfConnected(System.Threading.CancellationToken cancellationToken)
        {
            LoadingStatusChanged?.Invoke(this, true);
            TasksLoaded?.Invoke(this, ProjectTasks().Select(Report).ToList());
            LoadingStatusChanged?.Invoke(this, false);
        }

        public ITaskGroupInfo GetTaskGroupInfo(TileLayerInfo tileLayer)
        {
            var group = tasks.Where(t => t.LayerGuid == tileLayer.Guid).ToList();
            return group.Count == 0 ? null : new TaskGroupInfo { LayerGuid = tileLayer.Guid, TaskCount = group.Count, AlreadyProcessedCount = group.Count(t => t.State == HostTaskState.Completed) };
        }

        public bool TryParseTag(string groupingTag, out Guid projectGuid, out Guid layerGuid)
        {
            var parts = (groupingTag ?? string.Empty).Split('/');
            projectGuid = layerGuid = Guid.Empty;
            return parts.Length == 2 && Guid.TryParse(parts[0], out projectGuid) && Guid.TryParse(parts[1], out layerGuid);
        }

        IEnumerable<ProcessingTask> ProjectTasks() => tasks.Where(t => t.GroupingTag.StartsWith($"{applicationService.CurrentProject?.Guid}/"));

        static TaskInfo Report(ProcessingTask task) => new TaskInfo
        {
            Id = task.ID, TaskType = task.Parameters.GetType().Name, Status = ServerState(task.State), TaskParameters = task.Parameters, GroupingTag = task.GroupingTag
        };

        static ServerTaskState ServerState(HostTaskState state) =>
            state == HostTaskState.Active ? ServerTaskState.Running : state == HostTaskState.Completed ? ServerTaskState.Finished
            : state == HostTaskState.Cancelled ? ServerTaskState.Aborted : ServerTaskState.Pending;

        void Tell(ProcessingTask task, HostTaskState hostState, ServerTaskState serverState)
        {
            task.State = hostState;
            TaskStateChanged?.Invoke(this, new TaskEventArgs(Report(task)));
            TaskProcessingChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskInfo>(task));
        }
    }
}
