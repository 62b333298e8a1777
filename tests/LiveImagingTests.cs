/*
 * Exercises the live imaging source and the NavCam manager from the plug-in start, with the
 * instrument replaced by mocks. Live frames signal an AutoResetEvent, so each wait times out
 * instead of hanging. The NavCam test counts begin and end events around two imports. One import
 * is from a file, which is consumed and named after the microscope model. The other is from a
 * quadrant, which finds no image and throws.
 */
using System.Linq;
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
            // Makes electron the current beam, with a working distance of 4e-3 inside its limits
            // of 1e-3 to 50e-3.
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
            // The delivered frame's pixel size equals the simulated electron beam's scanning
            // resolution.
            Assert.Equal((resolution.Width, resolution.Height), (last.PixelSize.Width, last.PixelSize.Height));

            live.Stop();
            Assert.False(live.IsRunning);
            // Reset drops any signal raised before Stop returned, so the 300 ms wait sees only
            // frames produced after stopping.
            frame.Reset();
            Assert.False(frame.WaitOne(300));
        }
    }

    [Fact]
    public void ANavCamImageIsAddedToTheProjectAndAnImportEndsAlsoWhenNoImageComes()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            // With DefaultValue.Mock, members left unset return further mocks instead of null, so
            // chained calls on Imaging and others do not throw.
            var microscope = new Moq.Mock<Plugin.SEM.Interfaces.ISemMicroscopeManager> { DefaultValue = Moq.DefaultValue.Mock };
            microscope.Setup(m => m.MicroscopeModel).Returns("Scope");
            // The navigation beam's copy yields null, and the quadrant import below is expected to
            // throw NoNavCamImageAvailableException because of it.
            microscope.Setup(m => m.Imaging.CopyImageFromXTUI(BeamType.Navigation, 0)).Returns((Rendario.Imaging.AdornedImage)null);
            start.UseMockMicroscope(microscope.Object);
            ((Maps.Host.ApplicationService)start.Host.GetService<Maps.Plugins.Interfaces.Services.IApplicationService>()).CurrentProject = new Maps.Host.Project(folder.Path);
            var navCam = start.Host.GetService<Rendario.Applications.Perseus.Plugin.SEM.Manager.SemNavCamManager>();
            var (begun, ended) = (0, 0);
            navCam.NavCamImportBegin += (s, e) => begun++;
            navCam.NavCamImportEnd += (s, e) => ended++;
            var file = System.IO.Path.Combine(folder.Path, "navcam.tif");
            System.IO.File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

            navCam.ImportNavCamImage(file);
            Assert.Equal("Scope NavCam", ((Maps.Host.ImageDataService)start.Host.GetService<Maps.Plugins.Interfaces.Services.IImageDataService>()).NavigationImages.Values.Single());
            Assert.False(System.IO.File.Exists(file));

            Assert.Throws<Rendario.Applications.Perseus.Plugin.SEM.Manager.NoNavCamImageAvailableException>(() => navCam.ImportNavCamImageFromQuad(0));
            // Each import raised begin and end once, including the one that threw.
            Assert.Equal((2, 2), (begun, ended));
        }
    }
}
