/*
 * Tests the SEM tile layer limits against a Moq microscope manager whose limits depend on the
 * beam: for the ion beam, each minimum and the working distance maximum are twice the electron
 * value. The fixture's layer has 4 rows, 5 columns and a 1536 by 1024 scan resolution. The tests
 * check the fixed offline values and the live values for the layer's beam. They also check that
 * limit changes are followed only for that beam, and that the scan rotation offset is applied once
 * and reset once.
 */
using System.Collections.ObjectModel;
using Maps.Plugins.Interfaces;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.EventArgs;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Common.Quantities;
using Xunit;
using BeamType = Rendario.Common.Metadata.BeamType;

public class TileLayerLimitsTests
{
    readonly Mock<ISemMicroscopeManager> manager = new Mock<ISemMicroscopeManager>();
    readonly Mock<IAcquisition> acquisition = new Mock<IAcquisition>();
    readonly Mock<ITileLayer> layer = new Mock<ITileLayer>();
    readonly SemAcquisitionParameters parameters = new SemAcquisitionParameters { BeamType = BeamType.Electron };
    /// <summary>
    /// These are fields because Moq hands back the values they hold at setup through the out
    /// parameters of GetScanResolution.
    /// </summary>
    int width = 1536, height = 1024;

    public TileLayerLimitsTests()
    {
        layer.Setup(l => l.Rows).Returns(4);
        layer.Setup(l => l.Columns).Returns(5);
        // The mocked call gives back width and height as they are now, 1536 and 1024.
        layer.Setup(l => l.GetScanResolution(out width, out height));
        manager.Setup(m => m.AvailableBeams).Returns(new ReadOnlyCollection<BeamType>(new[] { BeamType.Electron, BeamType.Ion }));
        manager.Setup(m => m.Acquisition).Returns(acquisition.Object);
        manager.Setup(m => m.MicroscopeModel).Returns("Helios 5 DualBeam");
        foreach (var beam in new[] { BeamType.Electron, BeamType.Ion })
        {
            double scale = beam == BeamType.Electron ? 1 : 2;
            manager.Setup(m => m.GetHfwLimits(beam)).Returns(new Limits<Length>(new Length(scale * 1e-6), new Length(3e-3)));
            manager.Setup(m => m.GetWorkingDistanceLimits(beam)).Returns(new Limits<Length>(new Length(1e-3), new Length(scale * 50e-3)));
            manager.Setup(m => m.GetBeamHighVoltageLimits(beam)).Returns(new Limits<Voltage>(new Voltage(scale * 200), new Voltage(30000)));
            acquisition.Setup(a => a.GetDwellTimeLimits(beam)).Returns(new Limits<Time>(new Time(scale * 25e-9), new Time(25e-3)));
        }
    }

    [Fact]
    public void LimitsAreTheMicroscopesForTheLayersBeamAndFixedOnesOffline()
    {
        // IsConnected is false by default, so these are fixed offline limits rather than the
        // mocked ones: 500 to 6000 V, a 0.1 µm minimum field width, and up to 2500 by 2000 tiles.
        var offline = new SemTileLayerLimits(layer.Object, manager.Object, parameters);
        Assert.Equal((500.0, 6000.0), (offline.HighVoltageMin.Value, offline.HighVoltageMax.Value));
        Assert.Equal(0.1, offline.TileHfwMin.Micrometers, 9);
        Assert.Equal((2500u, 2000u), (offline.ColumnsMax, offline.RowsMax));

        // Once the manager is connected, the limits come from it for the electron beam, for
        // example 1e-6 m and 25e-9 s.
        manager.Setup(m => m.IsConnected).Returns(true);
        var limits = new SemTileLayerLimits(layer.Object, manager.Object, parameters);
        Assert.Equal(1e-6, limits.TileHfwMin.Meters, 12);
        Assert.Equal(25e-9, limits.DwellTimeMinSeconds, 15);
        Assert.False(limits.LineIntegrationSupported);
        // The API wrapper reports the same minimums.
        var api = new SemApiTileLayerLimits(limits);
        Assert.Equal((1e-6, 25e-9), (api.TileHfwLimits.Min, api.DwellTimeSecondsLimits.Min));

        // The limits object reads the beam from the shared parameters each time, so switching to
        // Ion changes the values at once: 2 µm field width, a working distance maximum of 2 × 50
        // mm = 0.1 m, and 400 V.
        parameters.BeamType = BeamType.Ion;
        Assert.Equal(2e-6, limits.TileHfwMin.Meters, 12);
        Assert.Equal(0.1, limits.WorkingDistanceMax.Meters, 12);
        Assert.Equal(400.0, limits.HighVoltageMin.Value);

        int bigSnapshotWidth = 32768;
        // With a 32768 pixel wide snapshot, only one column and one row are allowed.
        layer.Setup(l => l.GetScanResolution(out bigSnapshotWidth, out height));
        Assert.Equal((1u, 1u), (limits.ColumnsMax, limits.RowsMax));
        // Without a microscope manager no model is spared the big snapshot's limit.
        var withoutMicroscope = new SemTileLayerLimits(layer.Object, null, parameters);
        Assert.Equal((1u, 1u), (withoutMicroscope.ColumnsMax, withoutMicroscope.RowsMax));
    }

    [Fact]
    public void ALimitChangeOfTheLayersBeamIsFollowedAndOtherBeamsIgnored()
    {
        manager.Setup(m => m.IsConnected).Returns(true);
        // The limits object follows the manager's field width change event.
        var limits = new SemTileLayerLimits(layer.Object, manager.Object, parameters);
        int changes = 0;
        limits.TileHfwLimitsChanged += (s, e) => changes++;
        manager.Setup(m => m.GetHfwLimits(BeamType.Electron)).Returns(new Limits<Length>(new Length(5e-6), new Length(1e-3)));

        // A change for the ion beam is ignored: no event is raised and the 1e-6 m minimum stays,
        // even though the mock now returns new electron values.
        manager.Raise(m => m.HfwLimitsChanged += null, new LimitsChangeEventArgs<Length>(BeamType.Ion, null));
        Assert.Equal((0, 1e-6), (changes, limits.TileHfwMin.Meters));

        // A change for the electron beam re-reads the limits, now 5e-6 to 1e-3 m, and raises
        // TileHfwLimitsChanged once.
        manager.Raise(m => m.HfwLimitsChanged += null, new LimitsChangeEventArgs<Length>(BeamType.Electron, null));
        Assert.Equal(1, changes);
        Assert.Equal((5e-6, 1e-3), (limits.TileHfwMin.Meters, limits.TileHfwMax.Meters));

        // After Dispose, changes from the manager are no longer passed on.
        limits.Dispose();
        manager.Raise(m => m.HfwLimitsChanged += null, new LimitsChangeEventArgs<Length>(BeamType.Electron, null));
        Assert.Equal(1, changes);
    }

    [Fact]
    public void TheScanRotationCalibrationOffsetStaysAppliedUntilDisposedOnce()
    {
        // Constructing the object applies the offset once.
        var offset = new CurrentScanRotationCalibrationOffset(manager.Object);
        manager.Verify(m => m.ApplyCurrentScanRotationCalibrationOffset(), Times.Once);

        offset.Dispose();
        // A second Dispose resets nothing more.
        offset.Dispose();

        manager.Verify(m => m.ResetCurrentScanRotationCalibrationOffset(), Times.Once);
    }
}
