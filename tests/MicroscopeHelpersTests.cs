/*
 * Tests static helpers of the SEM manager with no host or plug-in start. These cover run
 * formatting of integer lists, the supported-detector table, beam-mode listing, and locking the
 * instrument's user interface. They run against a SimulatedMicroscope or a Moq connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Infrastructure;
using Xunit;

public class MicroscopeHelpersTests
{
    [Fact]
    public void NumbersAreWrittenAsAscendingRuns()
    {
        // Consecutive ascending values collapse into a run, so 1, 2, 3, 5, 7, 8 gives 1-3, 5, 7-8.
        Assert.Equal("1-3, 5, 7-8", new[] { 1, 2, 3, 5, 7, 8 }.ToContinuousIncreasingRangesString());
        // A repeated value is not a step of one, so it starts a new entry.
        Assert.Equal("2, 2", new[] { 2, 2 }.ToContinuousIncreasingRangesString());
        // Input order is kept: 3 stands alone, then 1-2 forms a run.
        Assert.Equal("3, 1-2", new[] { 3, 1, 2 }.ToContinuousIncreasingRangesString());
        // An empty input gives an empty string.
        Assert.Equal(string.Empty, new int[0].ToContinuousIncreasingRangesString());
    }

    [Fact]
    public void DetectorTableKeepsAllowedModesFallsBackToTheFirstAndOrdersByImportance()
    {
        Assert.True(SupportedDetector.IsSupported(DetectorType.ETD));
        Assert.False(SupportedDetector.IsSupported(DetectorType.SED));
        Assert.Equal(DetectorMode.SecondaryElectrons, SupportedDetector.GetValidatedMode(DetectorType.ETD, DetectorMode.SecondaryElectrons));
        // Topography is not allowed for ETD, so the first allowed mode, backscatter electrons, is
        // returned.
        Assert.Equal(DetectorMode.BackscatterElectrons, SupportedDetector.GetValidatedMode(DetectorType.ETD, DetectorMode.Topography));
        Assert.Equal(DetectorMode.All, SupportedDetector.GetDefaultSupportedMode(DetectorType.VsCBS));

        var detectors = new List<Detector> { new Detector { DetType = DetectorType.ETD }, new Detector { DetType = DetectorType.TLD }, new Detector { DetType = DetectorType.ICE } };
        // Sorts the list in place into TLD, ICE, ETD.
        SupportedDetector.ReorderByImportance(detectors);
        Assert.Equal(new List<DetectorType> { DetectorType.TLD, DetectorType.ICE, DetectorType.ETD }, detectors.Select(d => d.DetType).ToList());
    }

    [Fact]
    public void BeamModesAreDescribedWithTheMicroscopesNamesAndNoneWhenUnavailable()
    {
        var microscope = new SimulatedMicroscope(new SALConfiguration());

        var modes = SupportedBeamMode.GetAvailableSemBeamModes(microscope);
        Assert.Equal(new[] { "Standard", "Immersion" }, modes.Select(m => m.UserString));
        Assert.Equal(BeamMode.Immersion, modes[1].Mode);
        Assert.Equal(BeamMode.Standard, SupportedBeamMode.GetCurrentBeamMode(microscope).Mode);

        // With beam mode control unavailable, the list is empty and the current mode is null.
        microscope.Beams.ElectronBeam.BeamModeControl.IsAvailable = false;
        Assert.Empty(SupportedBeamMode.GetAvailableSemBeamModes(microscope));
        Assert.Null(SupportedBeamMode.GetCurrentBeamMode(microscope));
    }

    [Fact]
    public void TheInstrumentsUserInterfaceIsLockedUnderThisApplicationsNameAndUnlocked()
    {
        var connection = new SimulatedMicroscope(new SALConfiguration());

        MicroscopeUI.LockUI(connection);
        Assert.Equal(("Volumescope", true), (connection.ClientAppName, connection.IsLocked));

        // Called with true, the check reports the lock and unlocks the session. Called with false
        // afterwards, it reports not locked.
        Assert.True(MicroscopeUI.IsUILocked(connection, true));
        Assert.False(connection.IsLocked);
        Assert.False(MicroscopeUI.IsUILocked(connection, false));
    }

    [Fact]
    public void AFailingLockIsSwallowed()
    {
        var connection = new Mock<IConnection>();
        connection.Setup(c => c.LockSession()).Throws(new InvalidOperationException("server gone"));
        connection.Setup(c => c.UnlockSession()).Throws(new InvalidOperationException("server gone"));

        // Both calls return normally even though the connection throws on lock and unlock, and the
        // client name is still set.
        MicroscopeUI.LockUI(connection.Object);
        MicroscopeUI.UnLockUI(connection.Object);

        connection.Verify(c => c.SetClientAppName("Volumescope"));
    }
}
