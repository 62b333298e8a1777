/*
 * Checks, against a mock microscope in a temporary folder, how the synchronizer links the
 * instrument's user interface connection to the current project. Making the connection available
 * should announce the project path, slicing status and cutting parameters from the interface
 * should reach the project's job settings, and polishing state should switch the shared running
 * flag.
 */
using System.Linq;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using pvector_csharp;
using XTUI_MAPS.Interfaces;
using Xunit;

/// <summary>The parameters kept in step with the instrument's user interface, as the start registers the synchronizer.</summary>
[Collection("Instrument")]
public class XtuiTests
{
    [Fact]
    public void TheUserInterfaceLearnsTheProjectWhenItComesAndItsSlicingAndPolishingReachTheProject()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            // The returned instance is unused; resolving it here creates it before the connection
            // is made available.
            start.Host.GetService<IXtuiParametersSynchronizer>();
            var helper = start.Host.GetService<ISemProjectHelper>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var xtui = (XTUIAPI_Connection)start.Host.GetService<IXTUIAPI_Connection>();

            xtui.SetAvailable(true);
            Assert.True(PublicStates.S.XTUIConnected.Value);
            // The message payload is a serialized PVector whose projectpath entry is read back.
            var project = xtui.Messages.Last(m => m.Id == "application_project_changed");
            Assert.Equal(folder.Path, PVector.CreateFromByteArray(project.Data).GetString("projectpath"));

            xtui.ChangeSampleSlicingStatus(new SampleSlicingStatus { PerformedSlices = 7, TotalDepth = 3.5e-7, LastCuttingPosition = 2e-6 });
            xtui.ChangeSlicerCuttingParameters(new SlicerCuttingParameters { KnifeCameraCenter = 1e-4, KnifeParkPosition = -3e-3 });
            var job = helper.SemProjectSettings.VsJobSettings;
            // Tuples compare all three at once: 7 slices, 3.5e-7 depth and 2e-6 position map to
            // the user slice count, depth of cuts and feed position.
            Assert.Equal((7, 3.5e-7, 2e-6), (job.UserNumberOfSlicesPerformed, job.UserDepthOfCuts, job.FeedLastCuttingPosition));
            Assert.Equal((1e-4, -3e-3), (job.KnifeCameraCenter, job.KnifeParkPosition));

            xtui.ChangePolishingState(TaskState.Active);
            Assert.True(PublicStates.S.PolishingIsRunning.Value);
            // Completed should clear the flag that Active set.
            xtui.ChangePolishingState(TaskState.Completed);
            Assert.False(PublicStates.S.PolishingIsRunning.Value);
        }
    }
}
