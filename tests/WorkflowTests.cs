/*
 * Tests the arrowed volume workflow of a started host with a mocked microscope, from its start
 * through its steps to its end.
 */
using System.Linq;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Xunit;

/// <summary>The volume workflow as the start registers it, over a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class WorkflowTests
{
    [Fact]
    public void TheWorkflowSetsTheBulkJobTypeGoesThroughItsStepsInOrderAndGivesThePanelsBackAtTheEnd()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var workflow = start.Host.GetService<IWorkflowArrowed>();
            var helper = start.Host.GetService<ISemProjectHelper>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            // The workflow service keeps the panels that are hidden while the workflow runs.
            var panels = (WorkflowService)start.Host.GetService<IWorkflowService>();
            var steps = workflow.Steps.ToList();
            var finished = 0;
            workflow.WorkflowFinished += (s, e) => finished++;

            // Starting the workflow sets the bulk job type, marks the workflow as active, selects
            // the first step and hides two panels.
            workflow.StartWorkflow();
            Assert.Equal((JobType.Bulk, true, steps[0]), (helper.JobTypeService.JobType, helper.VsWorkflowActive, workflow.CurrentStep));
            Assert.Equal(2, panels.HiddenPanels.Count);

            workflow.MoveNext();
            workflow.MoveNext();
            Assert.Same(steps[2], workflow.CurrentStep);
            Assert.All(steps, step => Assert.True(step.IsCompleted && !step.IsLocked));
            // Moving past the third step raises WorkflowFinished once; moving back afterwards
            // lands on the second step.
            workflow.MoveNext();
            Assert.Equal(1, finished);
            workflow.MovePrevious();
            Assert.Same(steps[1], workflow.CurrentStep);

            // Ending the workflow gives the hidden panels back and clears the active flag.
            workflow.EndWorkflow(false);
            Assert.False(helper.VsWorkflowActive);
            Assert.Empty(panels.HiddenPanels);
        }
    }
}
