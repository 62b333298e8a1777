using System.IO;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Moq;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

/// <summary>The files through which the 3D viewer follows the project, as the start registers their writers.</summary>
[Collection("Instrument")]
public class ViewerExchangeTests
{
    /// <summary>The file's text, or none while it is missing or being written.</summary>
    static string Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    [Fact]
    public void TheViewerFindsTheProjectsBulkTileSetsInItsDescriptionFiles()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var microscope = new Mock<ISemMicroscopeManager> { DefaultValue = DefaultValue.Mock };
            // The microscope's own slicer stands in the microtome's place, so the new project is a Mea project.
            microscope.Setup(m => m.Slicer.IsAvailable).Returns(true);
            start.UseMockMicroscope(microscope.Object);
            start.Host.GetService<AmiraInteroperabilityManager>();
            var project = Path.Combine(folder.Path, "Cells");
            Directory.CreateDirectory(project);
            var application = (ApplicationService)start.Host.GetService<IApplicationService>();
            application.CurrentProject = new Project(project);
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "Block" });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            parameters.CurrentJobType = JobType.Bulk;
            parameters.IsSelectedForAcquisition = true;

            var description = Path.Combine(project, "EMproject.emxml");
            ProcessingQueueTests.WaitFor(() => Read(description).Contains("<Name>Block</Name>"));

            start.Host.GetService<AmiraInfoGenerator>().GenerateMainInfoFile();
            var info = File.ReadAllText(Path.Combine(folder.Path, "volumescope.info"));
            Assert.Contains("TilesetInfo_1=Block;1x1x1;", info);

            // Closing the project leaves the viewer's writer with no settings, and no error.
            application.CurrentProject = null;

            // A disposed writer no longer follows the project.
            start.Host.GetService<AmiraInteroperabilityManager>().Dispose();
            application.CurrentProject = new Project(project);
        }
    }
}
