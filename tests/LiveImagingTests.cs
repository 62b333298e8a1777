using System.Threading;
using Maps.Plugins.Interfaces;
using Rendario.Common.Metadata;
using Xunit;

/// <summary>The live images as the start registers them, over the simulated instrument.</summary>
[Collection("Instrument")]
public class LiveImagingTests
{
    [Fact]
    public void StartedLiveImagingDeliversTheBeamsFramesUntilItIsStopped()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var instrument = new SimulatedInstrument();
            instrument.Manager.Setup(m => m.CurrentBeamType).Returns(BeamType.Electron);
            instrument.Manager.Setup(m => m.GetWorkingDistance(BeamType.Electron)).Returns(new Rendario.Common.Quantities.Length(4e-3));
            instrument.Manager.Setup(m => m.GetWorkingDistanceLimits(BeamType.Electron)).Returns(
                new Rendario.Common.Quantities.Limits<Rendario.Common.Quantities.Length>(new Rendario.Common.Quantities.Length(1e-3), new Rendario.Common.Quantities.Length(50e-3)));
            start.UseMockMicroscope(instrument.Manager.Object);
            var live = start.Host.GetService<ILiveImagingSource>();
            var frame = new AutoResetEvent(false);
            NewFrameAvailableEventArgs last = null;
            live.NewFrameAvailable += (s, e) => { last = e; frame.Set(); };

            live.Start();
            Assert.True(live.IsRunning);
            Assert.True(frame.WaitOne(2000));
            var resolution = instrument.Microscope.Beams[BeamType.Electron].Scanning.Resolution;
            Assert.Equal((resolution.Width, resolution.Height), (last.PixelSize.Width, last.PixelSize.Height));

            live.Stop();
            Assert.False(live.IsRunning);
            frame.Reset();
            Assert.False(frame.WaitOne(300));
        }
    }
}
