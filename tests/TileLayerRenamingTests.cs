/*
 * Checks that renaming the selected tile layer moves its data folder within the project, through
 * the rename handler of a started host with a mocked microscope. A rename whose old folder no
 * longer exists creates no folder.
 */
using System.IO;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Moq;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Unity;
using Xunit;

// The start reaches the instrument.
[Collection("Instrument")]
public class TileLayerRenamingTests
{
    [Fact]
    public void RenamingTheSelectedLayerMovesItsDataFolderAndANameWithoutFolderMovesNothing()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var host = start.Host;
            start.UseMockMicroscope();
            // Resolving the handler lets it follow changes of the layer's display name.
            host.GetService<TileLayerRenamingHandler>();
            ((ApplicationService)host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layer = (TileLayer)host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });
            // Creating the Raws subfolder gives the layer a folder "A" to move.
            Directory.CreateDirectory(host.GetService<DataStorageSettings>().GetTilesetSubDirPath(layer, TilesetSubDirs.Raws, VsVersion.NotSpecified));

            ((SelectionService)host.GetService<ISelectionService>()).CurrentLayer = layer;
            layer.DisplayName = "B";

            Assert.True(Directory.Exists(Path.Combine(folder.Path, "B", "Raws")));
            Assert.False(Directory.Exists(Path.Combine(folder.Path, "A")));

            Directory.Delete(Path.Combine(folder.Path, "B"), true);
            // With folder B removed, renaming to C and then to D moves nothing and creates
            // nothing.
            layer.DisplayName = "C";
            layer.DisplayName = "D";
            Assert.Empty(Directory.GetDirectories(folder.Path));
        }
    }
}
