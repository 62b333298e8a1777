// Stand-in for the processing server's task definitions (BraroTec.ProcessingService.*) and the
// acquisition engine's processing types (Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing).
namespace BraroTec.ProcessingService.TaskDefinitions
{
    public class TaskParameters
    {
    }

    /// <summary>The parameters of a task on the planes of a tile set.</summary>
    public class VsTaskParameters : TaskParameters
    {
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
