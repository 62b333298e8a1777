/*
 * Tests sample holder definitions and holder alignment, each run inside a PluginStart host built
 * on a temporary folder. The first test reads the Standard definition and saves it under a new
 * random name. It then checks that saving writes a local copy beside the SemHolderDefinition
 * assembly, that a later read writes that copy again, and that a definition survives a round trip
 * through a stream. The second test drives an IHolderAcquisition through start, fiducial
 * preparation, image grab and finish against a mocked microscope. It then verifies the move and
 * beam calls made, and that the ion beam and its field width are set back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Maps.Host;
using Maps.Plugins.Data.Holder;
using Maps.Plugins.Interfaces.Services;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Imaging;
using Rendario.Imaging.RawImage;
using Xunit;
using BeamType = Rendario.Common.Metadata.BeamType;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using ScanResolution = Rendario.Applications.SAL.ScanResolution;

/// <summary>Sample holders: their definitions and their alignment on the microscope.</summary>
[Collection("Instrument")]
public class HolderTests
{
    /// <summary>
    /// A minimal IHolderInfo with only a name; the local copy checked below is a file named after
    /// it.
    /// </summary>
    class Holder : IHolderInfo
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Finds the one fiducial with this name. Single throws when none or several match, and Cast
    /// throws on a value that is not a SemFiducialDefinition, so either problem fails here rather
    /// than in an assertion.
    /// </summary>
    static SemFiducialDefinition Fiducial(IHolderDefinition definition, string name) =>
        definition.FiducialDefinitions.Values.Cast<SemFiducialDefinition>().Single(f => f.Name == name);

    [Fact]
    public void AHolderDefinitionIsReadFromTheHolderFolderOrTheProjectAndStoredToBoth()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var provider = start.Host.GetService<IHolderProvider>();

            // Shows that acquisition parameters are loaded per fiducial: Cross has Hfw 5e-4 m, and
            // Corner has 2e-3 m with a 1024-wide scan.
            var standard = provider.GetHolderDefinition(new Holder { Name = "Standard" }, "Holders/Standard.xml");
            Assert.Equal(5e-4, Fiducial(standard, "Cross").Parameters.AcquisitionParameters.Hfw.Meters);
            Assert.Equal(2e-3, Fiducial(standard, "Corner").Parameters.AcquisitionParameters.Hfw.Meters);
            Assert.Equal(1024, Fiducial(standard, "Corner").Parameters.AcquisitionParameters.ScanResolution.Width);

            // A GUID-based name keeps the local file from clashing with an existing holder file or
            // with another run.
            var holder = new Holder { Name = "Test" + Guid.NewGuid().ToString("N") };
            // Where saving is expected to put a local copy: a SemHolders folder next to the
            // assembly that holds SemHolderDefinition.
            var local = Path.Combine(Path.GetDirectoryName(typeof(SemHolderDefinition).Assembly.Location), "SemHolders", holder.Name + ".xml");
            try
            {
                // Changing GainOffset in memory to 0.25 marks this save, so the value read back
                // below can be traced to it.
                Fiducial(standard, "Cross").Parameters.GainOffset = 0.25;
                provider.SaveHolderDefinition(holder, standard, "Holders/Test.xml");
                Assert.True(File.Exists(local));
                // With the local copy deleted, the next read must come from Holders/Test.xml in
                // the project, and the assertion after it shows that this read writes the local
                // copy again.
                File.Delete(local);

                var read = provider.GetHolderDefinition(holder, "Holders/Test.xml");
                Assert.Equal(0.25, Fiducial(read, "Cross").Parameters.GainOffset);
                Assert.True(File.Exists(local));

                var stream = new MemoryStream();
                provider.SaveHolderDefinition(holder, read, stream);
                // The stream is rewound to zero first; otherwise the read would start at the end
                // of what was just written.
                stream.Position = 0;
                Assert.Equal(2e-3, Fiducial(provider.GetHolderDefinition(holder, stream), "Corner").Parameters.AcquisitionParameters.Hfw.Meters);
            }
            finally
            {
                // Runs even when an assertion fails, so no test holder file stays beside the
                // assembly; File.Delete does nothing if the file is already gone.
                File.Delete(local);
            }
        }
    }

    [Fact]
    public void AligningAHolderTakesEachFiducialWithItsParametersAndPutsTheBeamAndFieldBack()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            // DefaultValue.Mock makes members not set up below, such as the MoveTo target, return
            // mocks rather than null.
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            // The field the microscope reports before alignment is 100 µm wide by 50 µm high; its
            // width is what SetHfw is expected to get back at the end.
            var fov = new FovRectangle(Length.Empty, Length.Empty, Length.FromMicrometers(100), Length.FromMicrometers(50), Angle.FromDegrees(0), Angle.FromDegrees(0));
            // SetupProperty lets the property keep values assigned to it, starting at Ion, so the
            // last assertion sees whatever beam the aligner left set.
            microscope.SetupProperty(m => m.CurrentBeamType, BeamType.Ion);
            microscope.Setup(m => m.CanRotateStage).Returns(false);
            microscope.Setup(m => m.GetCurrentFov(It.IsAny<BeamType>())).Returns(fov);
            // Each grab returns a fresh 4 by 2 image, which matches the 4 by 2 scan resolution
            // reported on the next line.
            microscope.Setup(m => m.Imaging.GrabImage()).Returns(() => new AdornedImage(new GrayImage(4, 2, 8), null, null, null));
            microscope.Setup(m => m.Acquisition.GetScanResolution(It.IsAny<BeamType>())).Returns(new ScanResolution(4, 2));
            start.UseMockMicroscope(microscope.Object);
            var aligner = start.Host.GetService<IHolderAcquisition>();
            var holder = new Holder { Name = "Standard" };
            var definition = new SemHolderDefinition();
            var fiducial = new Mock<IFiducialInfo>();
            fiducial.Setup(f => f.FiducialGuid).Returns(Guid.NewGuid());
            var parameters = new SemFiducialParameters();
            // The fiducial asks for the electron beam while the microscope starts on the ion beam,
            // so a switch and a restore can be told apart.
            parameters.AcquisitionParameters.BeamType = BeamType.Electron;
            // The same key goes to every aligner call and is expected on the MoveTo and
            // ApplyAcquisitionParameters calls that the aligner makes.
            var key = new object();

            aligner.OnStartHolderWork(holder, definition, definition, false, key);
            // With CanRotateStage set up as false, the 0.5 in the fourth place is expected to be
            // dropped: the MoveTo verified below has null there.
            aligner.PrepareFiducialAcquisition(holder, fiducial.Object, new Position(1e-3, 2e-3, null, 0.5, null, null), parameters, null, true, true, key);
            var image = aligner.AcquireFiducialImage(holder, fiducial.Object, key);
            Assert.Null(aligner.OnFinishHolderWork(holder, key));

            microscope.Verify(m => m.MoveTo(key, new Position(1e-3, 2e-3, null, null, null, null)));
            microscope.Verify(m => m.ApplyAcquisitionParameters(key, It.Is<SemAcquisitionParameters>(p => p.BeamType == BeamType.Electron)));
            microscope.Verify(m => m.TurnBeam(BeamType.Electron, true));
            // The image is written to a file whose path the result carries; the file is deleted at
            // the end.
            Assert.True(File.Exists(image.ImagePath));
            Assert.Equal(BeamType.Ion, microscope.Object.CurrentBeamType);
            // The width is compared within 1e-12 of 100e-6 rather than exactly, since it is a
            // floating-point length.
            microscope.Verify(m => m.SetHfw(BeamType.Ion, It.Is<Rendario.Common.Quantities.Length>(l => Math.Abs(l.Value - 100e-6) < 1e-12), false));
            File.Delete(image.ImagePath);
        }
    }
}
