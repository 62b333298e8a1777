/*
 * Tests the SEM manager's acquisition, imaging, detector and post-action helpers directly against
 * a SimulatedInstrument. The instrument has electron and ion beams, four electron detectors and
 * three retractable devices. NewAcquisition and NewImaging build the real objects over the
 * instrument's mocked manager and register them as its Acquisition and Imaging, so code that
 * reaches them through the manager gets the same instance. NewImaging registers an acquisition
 * first. Each test changes instrument values or settings, then checks the resulting lists, images
 * or manager calls.
 */
using System.Collections.Generic;
using System.Linq;
using Moq;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Rendario;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.Helpers;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.RetractableDevices;
using Rendario.Common.Quantities;
using VacuumMode = Rendario.Common.Metadata.VacuumMode;
using Dwell = Rendario.Types.Dwell;
using Xunit;
using BeamType = Rendario.Common.Metadata.BeamType;
using Imaging = Rendario.Applications.Perseus.Plugin.SEM.Manager.Managers.Microscope.Imaging;

public class MicroscopeAcquisitionTests
{
    /// <summary>
    /// Each test gets a fresh instrument, since xUnit creates a new class instance for every test.
    /// </summary>
    readonly SimulatedInstrument instrument = new SimulatedInstrument("Beams=\"Electron,Ion\" ElectronDetectors=\"ETD,TLD,SED,ICE\" RetractableDevices=\"Bsed,Eds,Other\"");

    Acquisition NewAcquisition()
    {
        var acquisition = new Acquisition(instrument.Manager.Object, instrument.SettingsService.Object);
        instrument.Manager.Setup(m => m.Acquisition).Returns(acquisition);
        return acquisition;
    }

    Imaging NewImaging()
    {
        NewAcquisition();
        var imaging = new Imaging(instrument.Manager.Object, instrument.SettingsService.Object);
        instrument.Manager.Setup(m => m.Imaging).Returns(imaging);
        return imaging;
    }

    [Fact]
    public void ElectronResolutionsFollowTheSquareOversizedAndMeaRules()
    {
        var acquisition = NewAcquisition();
        var settings = instrument.Settings.Acquisition;
        var instrumentList = instrument.Microscope.Beams[BeamType.Electron].Scanning.Resolutions;

        // With default settings, the electron list is exactly the instrument's own list.
        Assert.Equal(instrumentList, acquisition.GetAvailableResolutions(BeamType.Electron, false));

        // Turning off square filtering admits square resolutions up to 40960, while 65536 stays
        // out until oversized resolutions are enabled below.
        settings.FilterSquareResolutions = false;
        var withSquares = acquisition.GetAvailableResolutions(BeamType.Electron, false);
        Assert.Contains(new ScanResolution(40960, 40960), withSquares);
        Assert.DoesNotContain(new ScanResolution(65536, 65536), withSquares);
        // Passing true narrows the squares further: 10240 × 10240 is left out while 8192 × 8192
        // remains.
        Assert.DoesNotContain(new ScanResolution(10240, 10240), acquisition.GetAvailableResolutions(BeamType.Electron, true));
        Assert.Contains(new ScanResolution(8192, 8192), acquisition.GetAvailableResolutions(BeamType.Electron, true));

        settings.EnableOversizedResolutions = true;
        Assert.Contains(new ScanResolution(65536, 65536), acquisition.GetAvailableResolutions(BeamType.Electron, false));
        // The ion beam's list is still the instrument's own, untouched by the electron settings.
        Assert.Equal(instrument.Microscope.Beams[BeamType.Ion].Scanning.Resolutions, acquisition.GetAvailableResolutions(BeamType.Ion, false));
    }

    [Fact]
    public void DwellTimesAreTheDefaultsWithinTheBeamsLimits()
    {
        var acquisition = NewAcquisition();
        // Limits the electron dwell time to 100 ns through 10 µs.
        instrument.Microscope.Beams[BeamType.Electron].Scanning.DwellTime.LogicalLimits = new Limits<Time>(new Time(100, SIPrefix.Nano), new Time(10, SIPrefix.Micro));

        // The default dwell times inside those limits, both ends included, are expected to be 100
        // ns, 300 ns, 1 µs, 3 µs and 10 µs.
        var dwells = acquisition.GetDwellTimeList(BeamType.Electron).Select(t => t.Value).ToList();

        // Rounded to 12 decimals so the floating-point values compare equal.
        Assert.Equal(new List<double> { 100e-9, 300e-9, 1e-6, 3e-6, 10e-6 }, dwells.Select(d => System.Math.Round(d, 12)).ToList());
    }

    [Fact]
    public void DetectorsPerBeamPutTheActiveOneFirstAndLeaveOutUnsupportedAndEtdWhereNotAllowed()
    {
        var imaging = NewImaging();
        // Makes ICE in Topography mode the active electron detector, with index 1.
        instrument.Microscope.Imaging.DetectorManager.SetDetector(BeamType.Electron, new Detector { DetType = DetectorType.ICE, Detectormode = DetectorMode.Topography }, 1);

        var detectors = DetectorHelper.GetSEMDetectors(false, instrument.Manager.Object, BeamType.Electron, false, 1);
        // The active ICE comes first, then TLD, and neither ETD nor SED appears.
        Assert.Equal(new List<DetectorType> { DetectorType.ICE, DetectorType.TLD }, detectors.Select(d => d.DetType).ToList());
        // The active ICE reports mode All, not the Topography it was set with, and TLD reports
        // backscatter electrons.
        Assert.Equal(new List<DetectorMode> { DetectorMode.All, DetectorMode.BackscatterElectrons }, detectors.Select(d => d.Detectormode).ToList());

        // A bulk job leaves ETD out, while a Mea job keeps it.
        Assert.DoesNotContain(imaging.GetAvailableDetectors(BeamType.Electron, JobType.Bulk, 1), d => d.DetType == DetectorType.ETD);
        Assert.Contains(imaging.GetAvailableDetectors(BeamType.Electron, JobType.Mea, 1), d => d.DetType == DetectorType.ETD);
    }

    [Fact]
    public void AnImageIsGrabbedWithTheGivenSettingsAndTheBeamSwitchedOn()
    {
        var imaging = NewImaging();

        var image = imaging.GrabImage(BeamType.Electron, new ScanResolution(768, 512), new Dwell(1e-6), 2);

        Assert.Equal((768, 512), (image.Image.Descriptor.Width, image.Image.Descriptor.Height));
        // Grabbing makes electron the current beam and turns that beam on.
        instrument.Manager.VerifySet(m => m.CurrentBeamType = BeamType.Electron);
        instrument.Manager.Verify(m => m.TurnBeam(BeamType.Electron, true));
    }

    [Fact]
    public void AnAskedFieldIsScannedInTheClosestLargerFrameAndCutBackToItsSize()
    {
        var imaging = NewImaging();
        instrument.Manager.Setup(m => m.GetHfwLimits(BeamType.Electron)).Returns(new Limits<Length>(new Length(1e-6), new Length(3e-3)));
        // Asks for 1000 × 700 pixels over a field of 100e-6 by 70e-6, which is 1e-7 per pixel.
        var asked = new AqSetting { Resolution = Pair.Create(1000, 700), HFV = 100e-6, VFV = 70e-6, DwellTime = 1e-6 };

        var image = imaging.GrabImageAdvanced(BeamType.Electron, asked, 0, 1);

        Assert.Equal((1000, 700), (image.Image.Descriptor.Width, image.Image.Descriptor.Height));
        // The field is widened to 102.4e-6, which is 1024 pixels at the asked 1e-7 per pixel. The
        // image still comes back cut to 1000 × 700.
        instrument.Manager.Verify(m => m.SetHfw(BeamType.Electron, It.Is<Length>(l => System.Math.Abs(l.Value - 102.4e-6) < 1e-12), true));
    }

    [Fact]
    public void AskedSettingsTakeTheInstrumentsFramesForZeroAndNoInterlacingOverALongReducedArea()
    {
        var imaging = NewImaging();
        instrument.Manager.Setup(m => m.GetHfwLimits(BeamType.Electron)).Returns(new Limits<Length>(new Length(1e-6), new Length(3e-3)));
        // Sets an average filter of 4 frames on the electron data source, and an asked frame count
        // of 0 takes this value.
        instrument.Microscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(BeamType.Electron).SetFilterSetting(Rendario.Applications.SAL.Imaging.FilterType.Average, 4);
        // 1000 × 700 pixels of 1 µs take 0.7 s, too long a frame to interlace.
        var asked = new AqSetting { Resolution = Pair.Create(1000, 700), HFV = 100e-6, VFV = 70e-6, DwellTime = 1e-6, ScanInterlacing = 2, UseNumberOfFrames = true, NumberOfFrames = new[] { 0 } };

        // Only the grab settings are checked, so the first output is discarded.
        imaging.CreateSettings(asked, BeamType.Electron, 0, out _, out var grab);

        Assert.Equal((4, 1), (grab.NumberOfFrames, grab.ScanInterlacing));
    }

    [Fact]
    public void PostActionsRunEachByItsOwnSetting()
    {
        var postActions = new PostActions(instrument.Manager.Object, instrument.SettingsService.Object);
        var settings = instrument.Settings.Instrument;
        var chamber = instrument.Microscope.Vacuum.Chamber;
        // Low vacuum in the chamber lets the pump action show as a switch to high vacuum.
        chamber.VacuumMode.ActualValue = VacuumMode.LowVacuum;
        settings.RetractDetectorsWhenDone = true;
        settings.PumpWhenDone = true;

        // First run with only retract and pump on: the beams stay on and the microscope stays
        // awake.
        postActions.ExecuteSleepActions();

        var retracted = instrument.Microscope.RetractableDevices.RetractableDeviceManager.DeviceList.Cast<RetractableDevice>().Where(d => d.IsRetracted);
        // Bsed and Eds retract, but the device of type Other does not.
        Assert.Equal(new List<RetractableDeviceType> { RetractableDeviceType.Bsed, RetractableDeviceType.Eds }, retracted.Select(d => d.DeviceType).ToList());
        Assert.Equal(VacuumMode.HighVacuum, chamber.VacuumMode.ActualValue);
        Assert.False(instrument.Microscope.Instrument.IsSleeping);
        instrument.Manager.Verify(m => m.TurnBeam(It.IsAny<BeamType>(), false), Times.Never);

        // Second run with all four settings on: the instrument sleeps and each beam is turned off.
        settings.TurnOffBeamsWhenDone = true;
        settings.MicroscopeSleepWhenDone = true;
        postActions.ExecuteSleepActions();

        Assert.True(instrument.Microscope.Instrument.IsSleeping);
        instrument.Manager.Verify(m => m.TurnBeam(BeamType.Electron, false));
        instrument.Manager.Verify(m => m.TurnBeam(BeamType.Ion, false));
    }
}
