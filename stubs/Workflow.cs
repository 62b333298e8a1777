// Stand-in for the host's workflows (Maps.Plugins.Interfaces.Workflow): a workflow guides the user
// through its steps, shown as arrows, and the host's panels are sized and shown as it asks; the
// host's layout and viewer services.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Workflow
{
    public enum WorkflowStepDirection
    {
        Forward,
        Backward
    }

    /// <summary>Where a step's arrow stands among the others.</summary>
    public enum StepPosition
    {
        First,
        Normal,
        Last
    }

    public class StepChangedEventArgs : EventArgs
    {
        public StepChangedEventArgs(WorkflowStepDirection direction)
        {
            Direction = direction;
        }

        public WorkflowStepDirection Direction { get; }
    }

    public interface IWorkflowStep
    {
        event EventHandler CompletedChanged;
        event EventHandler LockedChanged;

        string Name { get; }
        bool IsCompleted { get; set; }
        bool IsLocked { get; set; }
        bool SkipStep { get; }

        /// <summary>Whether the user may leave the step in that direction.</summary>
        bool RequestLeaveStep(WorkflowStepDirection direction);
    }

    /// <summary>A step shown as an arrow in the stepper.</summary>
    public interface IWorkflowArrowedStep : IWorkflowStep
    {
        string ArrowedStepperResourceName { get; }
        StepPosition Position { get; }
    }

    /// <summary>A workflow that the host offers the user and drives through its steps.</summary>
    public interface IWorkflowArrowed
    {
        event EventHandler<StepChangedEventArgs> CurrentStepChanged;
        event EventHandler WorkflowFinished;

        Guid Id { get; }
        string NameUid { get; }
        IEnumerable<IWorkflowStep> Steps { get; }
        IWorkflowStep CurrentStep { get; }

        void StartWorkflow();
        void MoveNext();
        void MovePrevious();
        void GoToStep(IWorkflowArrowedStep step);
        void EndWorkflow(bool interupt);
    }

    public enum RequestedWorkflowPanelSize
    {
        Small,
        Big
    }

    public enum RequestedWorkflowStepperSize
    {
        Small,
        Big
    }

    public enum RequestedPanel
    {
        NavigationPanel,
        UndockableMapsWindow
    }

    /// <summary>The host's panels as a workflow asks for them.</summary>
    public interface IWorkflowService
    {
        void ChangePanelSize(RequestedWorkflowPanelSize size);
        void ChangeSteppersSize(RequestedWorkflowStepperSize size);
        void ChangePanelVisibility(RequestedPanel panel, bool visible);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>Locks of layers against the user's edits.</summary>
    public interface ILayerLockService
    {
    }

    /// <summary>The viewer's mouse and keyboard control.</summary>
    public interface IViewerInteractionService
    {
        /// <summary>The viewer goes back to its default control.</summary>
        void RequestResetToDefaultControl();
    }

    /// <summary>The layout of the host's window, and the z-stack viewer's layout among those it offers.</summary>
    public interface ILayoutService
    {
        object ActualLayout { get; }
        object ZStackViewerLayout { get; }
    }
}

namespace Maps.Host
{
    using System.Linq;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;

    /// <summary>The host's panels: their size, the steppers' size and which panels show.</summary>
    public class WorkflowService : IWorkflowService
    {
        public RequestedWorkflowPanelSize PanelSize { get; private set; } = RequestedWorkflowPanelSize.Big;
        public RequestedWorkflowStepperSize SteppersSize { get; private set; } = RequestedWorkflowStepperSize.Small;
        public ISet<RequestedPanel> HiddenPanels { get; } = new HashSet<RequestedPanel>();

        public void ChangePanelSize(RequestedWorkflowPanelSize size) => PanelSize = size;

        public void ChangeSteppersSize(RequestedWorkflowStepperSize size) => SteppersSize = size;

        public void ChangePanelVisibility(RequestedPanel panel, bool visible)
        {
            if (visible)
            {
                HiddenPanels.Remove(panel);
            }
            else
            {
                HiddenPanels.Add(panel);
            }
        }
    }

    public class LayerLockService : ILayerLockService
    {
    }

    /// <summary>The viewer's control: the default one until a plug-in takes another.</summary>
    public class ViewerInteractionService : IViewerInteractionService
    {
        public bool IsDefaultControl { get; set; } = true;

        public void RequestResetToDefaultControl() => IsDefaultControl = true;
    }

    /// <summary>The host's layouts: the standard one is shown.</summary>
    public class LayoutService : ILayoutService
    {
        public object ActualLayout { get; set; } = "Standard";
        public object ZStackViewerLayout { get; } = new object();
    }
}
