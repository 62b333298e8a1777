/*
 * Tests SemParametersSynchronizer as the plug-in start registers it, with a mocked microscope
 * manager. The first test feeds two acquired 8 × 8 tiles into a two-column layer and listens on
 * the processing manager's TaskProcessingChanged event for inserted tasks. The sent list is locked
 * because both the handler and the polling read it. The second test sends optical settings for
 * energy level 0 of a layer rotated by 90°, then reads back the level's working distance and
 * position shift.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BraroTec.ProcessingService.TaskDefinitions;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Model.Project;
using Rendario;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;
using BaseAngle = Rendario.Applications.Perseus.Base.Types.Angle;
using TaskState = Maps.Plugins.Interfaces.Services.TaskState;

/// <summary>What the acquisition engine hands the plug-in, through the parameters synchronizer as the start registers it.</summary>
[Collection("Instrument")]
public class ParametersSynchronizerTests
{
    [Fact]
    public void AnAcquiredImageGivesTheLayerItsPlaneAndTheTileAndTheLastTileOfACutQueuesTheCutsProcessing()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var synchronizer = (SemParametersSynchronizer)start.Host.GetService<ISemParametersSynchronizer>();
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A", Columns = 2 });
            var parameters = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
            // Processing after acquisition is on, so completing the cut queues a processing task.
            parameters.ProcessingParameters.ProcessAfterAcquisition = true;
            var sent = new List<TaskParameters>();
            ((ProcessingManagerService)start.Host.GetService<IProcessingManagerService>()).TaskProcessingChanged +=
                (s, e) => { if (e.Data.State == TaskState.Inserted) lock (sent) sent.Add(e.Data.Parameters); };
            var image = Path.Combine(folder.Path, "tile.tif");

            // Each pass rewrites the same file as a fresh TIFF for the next tile.
            foreach (var column in new[] { 0, 1 })
            {
                using (var bitmap = new Bitmap(8, 8))
                {
                    bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Tiff);
                }
                // Nothing is queued before the last tile arrives, checked before column 0 and
                // again before column 1.
                Assert.Empty(sent);
                // Sends the tile at (column, 0). The asserts below show the 3 given here becoming
                // the layer's first plane index and the cut index.
                synchronizer.SendImageToMapsAndSetVizualizationPlane(layer.Guid, image, new Pair<int>(column, 0), 3, 0, 3, 0, 0, 1, Rectangle.Empty);
            }

            Assert.Equal((1u, 3), (layer.Planes, layer.FirstPlaneIndex));
            Assert.True(layer.Tiles.All(t => t.Acquired));
            // The task is inserted asynchronously, so the test polls until exactly one inserted
            // task appears.
            ProcessingQueueTests.WaitFor(() => { lock (sent) return sent.Count == 1; });
            Assert.Equal(3, ((StitchingAndStackRegistrationTaskParameters)sent.Single()).CutIndex);
        }
    }

    [Fact]
    public void AnEnergyLevelsImageShiftIsKeptInTheStageFrameOfTheLayersScanRotation()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var synchronizer = (SemParametersSynchronizer)start.Host.GetService<ISemParametersSynchronizer>();
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A", AreaRotation = BaseAngle.FromDegrees(90) });
            var level = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer).MeaSettings.UsedEnergyLevels[0];

            // An image shift of 1e-6 along X, with a working distance of 4e-3, for energy level 0.
            synchronizer.UpdateEnergySettings(layer.Guid, 0, new AbsoluteOpticalSettings { ImageShift = new BeamShiftXYCorrection(1e-6, 0), WD = 4e-3 }, null, true);

            Assert.Equal(4e-3, level.SemMeaEnergyLevelOptics.WorkingDistance);
            // Under the 90° scan rotation the shift lands on the stage's Y axis, so X becomes 0
            // and Y becomes 1e-6, compared to 12 decimals.
            Assert.Equal(0, level.SemMeaEnergyLevelOptics.PositionShift.X, 12);
            Assert.Equal(1e-6, level.SemMeaEnergyLevelOptics.PositionShift.Y, 12);
        }
    }
}
