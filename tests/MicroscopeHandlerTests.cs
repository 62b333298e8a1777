/*
 * Tests two handlers registered by the plug-in start that act on the microscope manager when host
 * state changes, with a Moq mock in its place. SleepModeWatcher and UiCorrectionService are
 * resolved from the container before the events they react to are raised. The first test runs jobs
 * through the acquisition job director and counts sleep actions. The second changes the selected
 * layer and checks the stage's UI position corrections.
 */
using System.Collections.Generic;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;

/// <summary>The handlers that drive the microscope when the host's state changes, with a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class MicroscopeHandlerTests
{
    [Fact]
    public void TheMicroscopeSleepsAfterEveryAcquisitionCompletedOrFailedWhileItIsConnected()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            microscope.Setup(m => m.IsConnected).Returns(true);
            start.UseMockMicroscope(microscope.Object);
            start.Host.GetService<SleepModeWatcher>();
            var director = start.Host.GetService<IAcquisitionJobDirector>();
            // One AutoResetEvent serves both outcomes, and each wait consumes one signal, so every
            // wait ends on the outcome of the job just started.
            var done = new AutoResetEvent(false);
            director.AcquisitionCompleted += (s, e) => done.Set();
            director.AcqusitionIdleAfterError += (s, e) => done.Set();

            director.QueueJob(new SemTilelayerAcquisitionJobParameters());
            director.Start();
            Assert.True(done.WaitOne(5000));
            // A job with an error message ends on the error path, and that path also leads to
            // sleep actions.
            director.QueueJob(new SemTilelayerAcquisitionJobParameters { ErrorMessage = "the stage stopped" });
            director.Start();
            Assert.True(done.WaitOne(5000));
            // Two jobs so far, one of each kind, each led to exactly one sleep call.
            microscope.Verify(m => m.PostActions.ExecuteSleepActions(), Times.Exactly(2));

            // Once the manager reports it is not connected, a finished job adds no sleep call, so
            // the count stays at two.
            microscope.Setup(m => m.IsConnected).Returns(false);
            director.QueueJob(new SemTilelayerAcquisitionJobParameters());
            director.Start();
            Assert.True(done.WaitOne(5000));
            microscope.Verify(m => m.PostActions.ExecuteSleepActions(), Times.Exactly(2));
        }
    }

    [Fact]
    public void SelectingALayerShiftsTheStageByItsLevelAtTheBeamsEnergyAndClearsTheShiftOtherwise()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            // Every beam reports 2000 V, matching the second energy level below.
            microscope.Setup(m => m.GetBeamHighVoltage(It.IsAny<Rendario.Common.Metadata.BeamType>())).Returns(2000);
            start.UseMockMicroscope(microscope.Object);
            start.Host.GetService<UiCorrectionService>();
            var layers = start.Host.GetService<ILayersManagerService>();
            var (shifted, plain) = (layers.CreateNewTileLayer(new TileLayerCreationParameters()), layers.CreateNewTileLayer(new TileLayerCreationParameters()));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            var level = new SemMeaEnergyLevel { BeamHighVoltage = new Rendario.Types.Volt(2000, Rendario.Types.VoltUnit.Volts) };
            level.SemMeaEnergyLevelOptics.PositionShift = new DoublePair(1e-6, -2e-6);
            // The 2000 V level sits after a default level in the shifted layer's list.
            cache.GetOrCreateParameters(shifted).MeaSettings.UsedEnergyLevels = new List<ISemMeaEnergyLevel> { new SemMeaEnergyLevel(), level };
            cache.GetOrCreateParameters(plain);
            var selection = (SelectionService)start.Host.GetService<ISelectionService>();

            // Selecting the shifted layer applies corrections of 1e-6 and -2e-6 m once, and
            // selecting the plain layer clears them.
            selection.CurrentLayer = shifted;
            selection.CurrentLayer = plain;

            microscope.Verify(m => m.Stage.SetUIPositionCorrections(BaseLength.FromMeters(1e-6), BaseLength.FromMeters(-2e-6)), Times.Once);
            // Two clears are expected across the two selection changes.
            microscope.Verify(m => m.Stage.ClearUIPositionCorrections(), Times.Exactly(2));
        }
    }
}
