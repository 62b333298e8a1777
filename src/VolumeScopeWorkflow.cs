/*
 * Drives a fixed list of workflow steps for the host's arrowed stepper. The current step is
 * tracked by its index in Steps. Each move goes through MakeCurrentStep, which unlocks the target,
 * makes it current, raises CurrentStepChanged and marks it completed. StartWorkflow must run first
 * so that a current step exists; EndWorkflow restores panels and clears the Volumescope flag on
 * the project helper.
 */
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using System;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Volumescope workflow that moves through its steps in order, switches the job type to
    /// Bulk and rearranges panels while it runs.
    /// </summary>
    public class VolumeScopeWorkflow : IWorkflowArrowed
    {
        /// <summary>
        /// Fixed identity that the host uses to tell this workflow apart; it is returned by Id.
        /// </summary>
        private static Guid workflowId = new Guid("177ee60a-8c3b-42f3-af51-b3fcac679e1a");

        private readonly IWorkflowService workflowService;

        private readonly ILayersManagerService layersManagerService;

        private readonly ILayerLockService layerLockService;

        private readonly ISelectionService selectionService;

        private readonly IViewerInteractionService viewerInteractionService;

        private readonly ISemProjectHelper semProjectHelper;

        private readonly ILayoutService layoutService;

        private IWorkflowStep currentStep;

        private Dictionary<Guid, IDisposable> locks = new Dictionary<Guid, IDisposable>();

        private bool stepsExpanded;

        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        public event EventHandler WorkflowFinished;

        public Guid Id
        {
            get
            {
                return workflowId;
            }
        }

        public IWorkflowStep CurrentStep
        {
            get
            {
                return this.currentStep;
            }

            // Each assignment raises CurrentStepChanged, even when the same step is assigned
            // again.
            set
            {
                this.currentStep = value;
                this.OnCurrentStepChanged();
            }
        }

        public bool CanStartWorkflow
        {
            get
            {
                return true;
            }
        }

        public string CantStartWorkflowReason
        {
            get
            {
                return string.Empty;
            }
        }

        public string DescriptionUid
        {
            get
            {
                return "The Volumescope workflow contains steps that help setup tilesets for easy acquisition of a collection of Volumescope sample slices.";
            }
        }

        public string NameUid
        {
            get
            {
                return "Volumescope";
            }
        }

        public Guid PluginGuid
        {
            get
            {
                return PluginGuidHolder.Guid;
            }
        }

        public IEnumerable<IWorkflowStep> Steps { get; private set; }

        public bool StepsExpanded
        {
            get
            {
                return this.stepsExpanded;
            }

            set
            {
                this.stepsExpanded = value;
                this.OnStepsExpandedChanged();
            }
        }

        public EventHandler ExpandStepsChanged { get; set; }

        public VolumeScopeWorkflow(IEnumerable<IWorkflowStep> steps, ILayoutService layoutService, IWorkflowService workflowService, ILayersManagerService layersManagerService, ILayerLockService layerLockService, ISelectionService selectionService, IViewerInteractionService viewerInteractionService, ISemProjectHelper semProjectHelper)
        {
            this.Steps = steps;
            this.layoutService = layoutService;
            this.workflowService = workflowService;
            this.layersManagerService = layersManagerService;
            this.layerLockService = layerLockService;
            this.selectionService = selectionService;
            this.viewerInteractionService = viewerInteractionService;
            this.semProjectHelper = semProjectHelper;
        }

        public void MoveNext()
        {
            var steps = this.Steps.ToList();
            // IndexOf gives -1 when the current step is not in Steps, so the first step becomes
            // current. From the last step the workflow reports finished instead of moving.
            int currentIndex = steps.IndexOf(this.CurrentStep);
            if (currentIndex < steps.Count - 1)
            {
                this.MakeCurrentStep(steps[currentIndex + 1]);
            }
            else
            {
                this.OnWorkflowFinished();
            }
        }

        public bool NextStepAvailable()
        {
            return true;
        }

        /// <summary>
        /// Does nothing on the first step or when the current step is not in the list.
        /// </summary>
        public void MovePrevious()
        {
            var steps = this.Steps.ToList();
            int currentIndex = steps.IndexOf(this.CurrentStep);
            if (currentIndex > 0)
            {
                this.MakeCurrentStep(steps[currentIndex - 1]);
            }
        }

        public bool PreviousStepAvailable()
        {
            var steps = this.Steps.ToList();
            int currentIndex = steps.IndexOf(this.CurrentStep);
            return currentIndex > 0;
        }

        /// <summary>
        /// The step is marked completed when it is entered, not when it is left. This is why
        /// StartWorkflow can rely on completion flags to choose which steps to unlock.
        /// </summary>
        private void MakeCurrentStep(IWorkflowStep targetStep)
        {
            targetStep.IsLocked = false;
            this.CurrentStep = targetStep;
            this.CurrentStep.IsCompleted = true;
        }

        private void OnCurrentStepChanged()
        {
            var handler = this.CurrentStepChanged;
            if (handler != null)
            {
                // The direction is always reported as Forward, including for moves made through
                // MovePrevious and GoToStep.
                handler(this, new StepChangedEventArgs(WorkflowStepDirection.Forward));
            }
        }

        private void OnWorkflowFinished()
        {
            var handler = this.WorkflowFinished;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnStepsExpandedChanged()
        {
            var handler = this.ExpandStepsChanged;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        public void StartWorkflow()
        {
            // The job type is set to Bulk and the project helper is flagged before the first step
            // is entered, so handlers of CurrentStepChanged see the Volumescope settings.
            semProjectHelper.JobTypeService.JobType = JobType.Bulk;
            semProjectHelper.VsWorkflowActive = true;
            var steps = Steps.ToList();
            // Steps must hold at least one step, because index 0 is read directly.
            MakeCurrentStep(steps[0]);
            // Unlocks every step already marked completed, including ones from an earlier run, so
            // the user can jump back to them. The first step is always among them, since
            // MakeCurrentStep has just completed it.
            for (var i = 0; i < steps.Count; i++)
            {
                if (steps[i].IsCompleted)
                {
                    steps[i].IsLocked = false;
                }                
            }

            this.StepsExpanded = true;
            this.workflowService.ChangePanelSize(RequestedWorkflowPanelSize.Small);
            this.workflowService.ChangeSteppersSize(RequestedWorkflowStepperSize.Big);
            this.workflowService.ChangePanelVisibility(RequestedPanel.NavigationPanel, false);
            this.workflowService.ChangePanelVisibility(RequestedPanel.UndockableMapsWindow, false);
        }

        public void EndWorkflow(bool interupt)
        {
            viewerInteractionService.RequestResetToDefaultControl();
            var showPanels = true;
            // Panels are shown again unless the active layout has the same runtime type as the
            // Z-stack viewer layout. If either layout is null they are shown.
            if (this.layoutService.ActualLayout != null && this.layoutService.ZStackViewerLayout != null)
            {
                showPanels = !this.layoutService.ActualLayout.GetType().Equals(this.layoutService.ZStackViewerLayout.GetType());				   
            }
            this.workflowService.ChangePanelVisibility(RequestedPanel.NavigationPanel, showPanels);
            this.workflowService.ChangePanelVisibility(RequestedPanel.UndockableMapsWindow, showPanels);
            semProjectHelper.VsWorkflowActive = false;
        }

        /// <summary>
        /// With steps A, B and C and B current: going to C uses MoveNext, going to A jumps straight
        /// there, and a step not in the list (index -1) throws.
        /// </summary>
        public void GoToStep(IWorkflowArrowedStep step)
        {
            int currentIndex = this.Steps.ToList().IndexOf(this.CurrentStep);
            int targetIndex = this.Steps.ToList().IndexOf(step);
            if (targetIndex == currentIndex + 1)
            {
                this.MoveNext();
            }
            else if (targetIndex >= 0 && targetIndex < this.Steps.Count())
            {
                this.MakeCurrentStep(step);
            }
            else
            {
                throw new InvalidOperationException($"Impossible to go to step {step.Name}");
            }
        }

        public bool CanGoToStep(IWorkflowArrowedStep step)
        {
            return true;
        }
    }
}
