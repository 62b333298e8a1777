// Stand-in for the processing server's task definitions (BraroTec.ProcessingService.*) and the
// acquisition engine's processing types (Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing).
namespace BraroTec.ProcessingService.TaskDefinitions
{
    public class TaskParameters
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
}

namespace Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing
{
    public class ProcessingParametersHolder
    {
    }
}
