/*
 * Checks three behaviours of the acquisition manager that the plug-in start resolves from its
 * container. Each test registers a Moq microscope manager in that container before resolving the
 * manager, so the manager works over the mock. The behaviours are: detector gain and offset are
 * written only when they change, an energy level asking for zero frames keeps the instrument's
 * frame count, and a position correction splits into whole stage steps plus a beam shift
 * remainder. Each test runs inside a temporary folder and a plug-in start, both disposed on
 * leaving.
 */
using System;
using Moq;
using Plugin.SEM.Interfaces;
using Rendario;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.SAL;
using Unity;
using Xunit;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BeamType = Rendario.Common.Metadata.BeamType;
using DataStructures = Plugin.SEM.Interfaces.DataStructures;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

/// <summary>The acquisition manager as the start registers it, over a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class AcquisitionManagerTests
{
    /// <summary>
    /// Treats a null value as NaN, so a missing reading never counts as near; otherwise the
    /// absolute difference must be under 1e-12.
    /// </summary>
    static bool Near(double? a, double b) => Math.Abs(a.GetValueOrDefault(double.NaN) - b) < 1e-12;

    [Fact]
    public void TheDetectorIsRewrittenBeforeAcquisitionOnlyWhenItsGainOrOffsetDiffers()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            // DefaultValue.Mock makes nested members such as Imaging and Stage return mocks, which
            // the chained Setup and Verify calls below rely on.
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            microscope.Setup(m => m.Imaging.GetActiveDetector(BeamType.Electron, 1)).Returns(new Detector { Gain = 0.5, Offset = 0.2 });
            start.Host.Container.RegisterInstance(microscope.Object);
            var manager = start.Host.GetService<IAcquisitionManager>();

            // Contrast 0.5 and brightness 0.2 equal the active detector's gain 0.5 and offset 0.2,
            // so no detector write may happen.
            manager.SetSemEnergyLevelOpticalSettings(new DataStructures.AbsoluteOpticalSettings { Contrast = 0.5, Brightness = 0.2 }, BeamType.Electron, 1);
            microscope.Verify(m => m.Imaging.SetDetector(It.IsAny<BeamType>(), It.IsAny<int>(), It.IsAny<Detector>()), Times.Never);

            manager.SetSemEnergyLevelOpticalSettings(new DataStructures.AbsoluteOpticalSettings { Contrast = 0.7 }, BeamType.Electron, 1);
            // Only the contrast is given, as 0.7: the detector is written exactly once, with gain
            // 0.7 and the offset still at 0.2.
            microscope.Verify(m => m.Imaging.SetDetector(BeamType.Electron, 1, It.Is<Detector>(d => d.Gain == 0.7 && d.Offset == 0.2)), Times.Once);
        }
    }

    [Fact]
    public void AnEnergyLevelAskingForNoFramesKeepsTheInstrumentsFrameCount()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            microscope.Setup(m => m.Imaging.GetCurrentScanSettings(BeamType.Electron)).Returns(new ScanSettings());
            microscope.Setup(m => m.Acquisition.GetNumberOfFrames(BeamType.Electron)).Returns(4);
            microscope.Setup(m => m.Acquisition.IsScanInterlacingApplied(BeamType.Electron)).Returns(true);
            start.Host.Container.RegisterInstance(microscope.Object);

            start.Host.GetService<IAcquisitionManager>().SetSemImageAcquisitionSettings(
                new Plugin.SEM.Model.Project.SemAcquisitionParameters(), null, new Plugin.SEM.Model.Project.SemMeaEnergyLevel { NumberOfFrames = 0 });
            // The energy level's 0 frames are not written; the scan settings carry the 4 frames
            // the instrument reports.
            microscope.Verify(m => m.Imaging.SetCurrentScanSettings(BeamType.Electron, It.Is<ScanSettings>(s => s.NumberOfFrames == 4)));
        }
    }

    [Fact]
    public void ACorrectionMovesTheStageInWholeMinimalStepsAndTheBeamShiftCoversTheRest()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var stage = new Position(BaseLength.FromMeters(0), BaseLength.FromMeters(0), null);
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            // Returning through a lambda reads the stage variable on each call, so reassigning it
            // further down changes the position the manager sees.
            microscope.Setup(m => m.Stage.GetCurrentStagePosition(It.IsAny<SemPositionParameters>())).Returns(() => stage);
            microscope.Setup(m => m.Stage.GetBeamShift(BeamType.Electron)).Returns(new Pair<double>(0, 0));
            start.Host.Container.RegisterInstance(microscope.Object);
            var manager = (AcquisitionManager)start.Host.GetService<IAcquisitionManager>();
            var target = new DataStructures.AcquisitionPosition { X = 1e-3, Y = 2e-3 };
            // 2 µm steps: 5.3 µm takes two steps, -1 µm none.
            var correction = new DataStructures.BeamShiftXYCorrection(5.3e-6, -1e-6);

            // Worked through: x 5.3 µm makes two whole 2 µm steps, so the stage goes to 1.004 mm
            // and the beam shift takes the remaining 1.3 µm. Y −1 µm makes no step, so the stage
            // keeps 2 mm and the beam shift takes −1 µm. The mechanical correction recorded is the
            // stepped part, 4 µm and 0. The call returns true here, where the stage moved.
            Assert.True(manager.MoveViewToXY_WithOrWithoutCorrection(target, correction, true, BeamType.Electron));
            microscope.Verify(m => m.Stage.MoveTo(It.Is<Position>(p => Near(p.X.Value.Meters, 1.004e-3) && Near(p.Y.Value.Meters, 2e-3)), It.IsAny<SemPositionParameters>()), Times.Once);
            microscope.Verify(m => m.Stage.SetBeamShift(BeamType.Electron, It.Is<Pair<double>>(p => Near(p.X, 1.3e-6) && Near(p.Y, -1e-6))));
            microscope.Verify(m => m.Stage.SetMechanicalPositionCorrection(It.Is<BaseLength>(x => Near(x.Meters, 4e-6)), It.Is<BaseLength>(y => Near(y.Meters, 0))));

            // The stage stands where the whole steps take it: only the beam shift moves.
            stage = new Position(BaseLength.FromMeters(1.004e-3), BaseLength.FromMeters(2e-3), null);
            Assert.False(manager.MoveViewToXY_WithOrWithoutCorrection(target, correction, true, BeamType.Electron));
            // Times.Once counts calls over the whole test, so this shows the second correction
            // issued no further stage move.
            microscope.Verify(m => m.Stage.MoveTo(It.IsAny<Position>(), It.IsAny<SemPositionParameters>()), Times.Once);
        }
    }
}
