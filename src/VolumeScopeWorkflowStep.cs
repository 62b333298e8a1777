/*
 * Plain workflow step for the Volumescope stepper. It holds a name, an arrow resource name and a
 * position. Setting the completed and locked flags raises an event each time, whether or not the
 * value changed. Leaving a step is never refused, and the step is never skipped.
 */
using System;
using Maps.Plugins.Interfaces.Workflow;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class VolumeScopeWorkflowStep : IWorkflowArrowedStep
    {
        private bool isCompleted;

        private bool isLocked;

        public event EventHandler CompletedChanged;

        public event EventHandler LockedChanged;

        public event EventHandler NextStepChanged;

        /// <summary>
        /// Returns true for every direction, so the host never keeps the user on this step.
        /// </summary>
        public bool RequestLeaveStep(WorkflowStepDirection direction)
        {
            return true;
        }

        public bool IsCompleted
        {
            get
            {
                return this.isCompleted;
            }

            // VolumeScopeWorkflow sets this on entry to a step, and StartWorkflow later reads it
            // to decide which steps to unlock.
            set
            {
                this.isCompleted = value;
                this.OnCompletedChanged();
            }
        }

        public bool IsLocked
        {
            get
            {
                return this.isLocked;
            }

            set
            {
                this.isLocked = value;
                this.OnLockedChanged();
            }
        }

        public string Name { get; private set; }

        public bool SkipStep { get { return false; } }

        /// <summary>
        /// Position defaults to Normal when it is not given.
        /// </summary>
        public VolumeScopeWorkflowStep(string name, string arrowResourceName, StepPosition position = StepPosition.Normal)
        {
            this.Name = name;
            this.ArrowedStepperResourceName = arrowResourceName;
            this.Position = position;
        }

        private void OnCompletedChanged()
        {
            EventHandler handler = this.CompletedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnLockedChanged()
        {
            EventHandler handler = this.LockedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public string ArrowedStepperResourceName { get; private set; }

        public StepPosition Position { get; private set; }
    }
}
