/*
 * Tests against the shared SDB instrument and the public states that follow it. They check that
 * the connection reports the configured instrument, its beams and slicer, and that locking the
 * user interface goes through the connection. They also check how missing configuration files are
 * reported, and how a Slicer over a mocked ISemMicroscopeManager reports readiness and moves its
 * knife and feed. The last test builds its own SimulatedMicroscope to watch chamber state and
 * vacuum mode changes. Tests that change shared device or configuration state put it back in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using Moq;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.SAL;
using SlicerAxisState = Rendario.Applications.SAL.OptionalDevices.SlicerAxisState;
using Xunit;
using BeamType = Rendario.Common.Metadata.BeamType;
using VacuumMode = Rendario.Common.Metadata.VacuumMode;

/// <summary>The instrument reached through SDB, set up from the configuration files beside the plug-in.</summary>
[Collection("Instrument")]
public class InstrumentTests
{
    /// <summary>
    /// A mocked manager handed to Slicer and to the chamber watcher.
    /// </summary>
    readonly Mock<ISemMicroscopeManager> manager = new Mock<ISemMicroscopeManager>();

    public InstrumentTests()
    {
        // Returns takes a lambda, so SDB.Microscope is read on every call rather than once here,
        // and the mock follows whatever SDB holds at the time.
        manager.Setup(m => m.SalMicroscope).Returns(() => SDB.Microscope);
    }

    [Fact]
    public void TheInstrumentDescribedByTheConfigurationFilesIsConnected()
    {
        Assert.True(SDB.IsMicroscopeAvailable());
        Assert.True(SDB.CheckIsConnected());
        Assert.True(PublicStates.S.MicroscopeIsAvailable.Value);

        // The system type, the beam list and the slicer's presence all come from the instrument's
        // configuration, so changing it changes these expectations.
        Assert.Equal("Helios 5 DualBeam", SDB.Microscope.InstrumentServices.InstrumentInfo.SystemType);
        Assert.Equal(new[] { BeamType.Electron, BeamType.Ion }, SDB.Microscope.Beams.AvailableBeams.ToArray());
        Assert.True(SDB.Microscope.OptionalDevices.Slicer.IsAvailable);
    }

    [Fact]
    public void TheInstrumentsUserInterfaceIsLockedThroughTheConnection()
    {
        MicroscopeUI.LockUI(SDB.Connection);
        // Only the user interface lock is taken; the connection itself is expected to stay
        // unlocked.
        Assert.True(MicroscopeUI.IsUILocked(SDB.Connection, true));
        Assert.False(SDB.Connection.IsLocked);
    }

    [Fact]
    public void AMissingBaseFileMakesTheInstrumentUnavailableAndAMissingApplicationFileIsAConfigurationError()
    {
        var folder = Path.GetDirectoryName(typeof(SDB).Assembly.Location);
        var baseFile = Path.Combine(folder, "Common.SAL.MicroscopeSettings.config");
        var mapsFile = Path.Combine(folder, "Common.SAL.MicroscopeSettings.Maps.config");
        // Clearing Microscope.Config before each check makes that check read the files again; the
        // original is put back in finally.
        var config = Microscope.Config;
        try
        {
            Microscope.Config = null;
            // The file is renamed rather than deleted, so finally can move it back.
            File.Move(mapsFile, mapsFile + ".off");
            // With the base file present but the application file missing, the check throws
            // SalConfigurationException instead of returning false.
            Assert.Throws<SalConfigurationException>(() => SDB.IsMicroscopeAvailable());
            // And still so when asked again.
            Assert.Throws<SalConfigurationException>(() => SDB.IsMicroscopeAvailable());

            Microscope.Config = null;
            // With the base file missing as well, the check returns false without throwing, and
            // the public availability state follows it.
            File.Move(baseFile, baseFile + ".off");
            Assert.False(SDB.IsMicroscopeAvailable());
            Assert.False(PublicStates.S.MicroscopeIsAvailable.Value);
        }
        finally
        {
            // Only files actually moved aside are put back, so a failure after the first move
            // still restores every file moved.
            foreach (var file in new[] { baseFile, mapsFile }.Where(f => File.Exists(f + ".off")))
            {
                File.Move(file + ".off", file);
            }
            Microscope.Config = config;
        }
    }

    [Fact]
    public void TheMicrotomeIsReadyOnlyWithItsEncodersOnAndBothAxesIdle()
    {
        var microtome = SDB.Microscope.OptionalDevices.Slicer;
        // The Slicer reaches the same device as microtome, through the mock's SalMicroscope.
        var slicer = new Slicer(manager.Object);
        bool? readyChanged = null;
        // Keeps the last value raised; it stays null if the event never fires.
        slicer.ReadyForSBFIChanged += (s, ready) => readyChanged = ready;
        try
        {
            Assert.True(slicer.IsSlicerReadyForSBFI(out var message));
            Assert.Equal(string.Empty, message);

            // Two faults at once, encoders off and the knife axis moving; each adds its own line,
            // ended by CR LF, to the message.
            microtome.IsEnabled.ActualValue = false;
            microtome.Knife.State = SlicerAxisState.Moving;

            // The event has already fired with false before the check is called, so changing the
            // device state alone raises it.
            Assert.False(readyChanged);
            Assert.False(slicer.IsSlicerReadyForSBFI(out message));
            Assert.Equal("Microtome encoders are not switched on.\r\nMicrotome knife axis is in invalid state.\r\n", message);
            Assert.False(PublicStates.S.Slicer_EncodersOn.Value);
        }
        finally
        {
            // Putting the device back raises the event again with true, which the assertion after
            // finally checks.
            microtome.IsEnabled.ActualValue = true;
            microtome.Knife.State = SlicerAxisState.Ready;
        }
        Assert.True(readyChanged);
    }

    [Fact]
    public void TheMicrotomeCutsByMovingItsKnifeAndFeed()
    {
        var slicer = new Slicer(manager.Object);
        slicer.GetPosition(out var feed, out var knife);

        // Both moves are relative: 1e-3 for the knife at the first offered cutting velocity and
        // 50e-9 for the feed, each compared to 12 decimal places.
        slicer.MoveSlicerKnife(1e-3, slicer.GetCuttingVelocities().First());
        slicer.MoveSlicerFeed(50e-9);

        slicer.GetPosition(out var newFeed, out var newKnife);
        Assert.Equal(knife + 1e-3, newKnife, 12);
        Assert.Equal(feed + 50e-9, newFeed, 12);
        slicer.GetKnifePositionLimits(out var min, out var max);
        // The knife limits are expected to lie on both sides of zero.
        Assert.True(min < 0 && max > 0);
    }

    [Fact]
    public void ChamberStateAndVacuumModeChangesAreReported()
    {
        // A microscope of its own: a manager that a start under Mono left half built still
        // follows the shared one.
        Assert.NotNull(SDB.Microscope);
        // Built from the same Microscope.Config; the manager is pointed at this instance directly,
        // replacing the lambda set in the constructor.
        var microscope = new SimulatedMicroscope(Microscope.Config);
        manager.Setup(m => m.SalMicroscope).Returns(microscope);
        var chamber = microscope.Vacuum.Chamber;
        var watcher = new VacuumChamberStateWatcher(manager.Object);
        string state = null;
        VacuumMode? target = null;
        watcher.ChamberPumpingStateChanged += (s, e) => state = e.StateInfo();
        watcher.VacuumModeTargetValueChanged += (s, e) => target = e;
        // Changing the chamber's actual state raises ChamberPumpingStateChanged, and StateInfo
        // pairs the state with the vacuum mode, here HighVacuum.
        chamber.State.ActualValue = VacuumState.Venting;
        Assert.Equal("Venting HighVacuum", state);

        // Only the target vacuum mode is set, yet the watcher's State already reports LowVacuum.
        chamber.VacuumMode.TargetValue = VacuumMode.LowVacuum;
        Assert.Equal(VacuumMode.LowVacuum, target);
        Assert.Equal("Venting LowVacuum", watcher.State.StateInfo());
    }
}
