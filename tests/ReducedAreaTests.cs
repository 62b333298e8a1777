/*
 * Checks how ReducedAreaManager lays a tile layer's reduced area out as an annotation layer and
 * keeps it in step with the layer. Setup makes a one-tile layer centred at the origin and 100 µm
 * wide, with a square 1000 × 1000 scan resolution. Its stored location spans 0.25 to 0.75 across
 * and 0 to 0.5 down. The tests then read the annotation's place in micrometres.
 */
using Maps.Host;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

/// <summary>A tile layer's reduced area, an annotation layer laid out on the layer's first tile.</summary>
[Collection("Instrument")]
public class ReducedAreaTests
{
    static Length Um(double micrometers) => Length.FromMicrometers(micrometers);

    static (TileLayer layer, SemAcquisitionParameters parameters, ReducedAreaManager manager) Setup(PluginStart start)
    {
        var host = start.Host;
        var layer = (TileLayer)host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters
        {
            Name = "A", Rows = 1, Columns = 1, AreaPosition = new Position(Um(0), Um(0), null), AreaRotation = Angle.FromDegrees(0), TileHfw = Um(100)
        });
        var parameters = host.GetService<ILayerDataCache<SemAcquisitionParameters>>().GetOrCreateParameters(layer);
        layer.SetScanResolution(1000, 1000);
        parameters.ReducedAreaParameters.Location = new ReducedAreaLoc(0.25, 0, 0.75, 0.5);
        return (layer, parameters, host.GetService<ReducedAreaManager>());
    }

    static void AssertPlace(IAnnotationLayer area, double x, double y, double width)
    {
        // Compared to six decimal places, so tiny floating-point differences in the micrometre
        // values still count as equal.
        Assert.Equal(x, area.Origin.X.Value.Micrometers, 6);
        Assert.Equal(y, area.Origin.Y.Value.Micrometers, 6);
        Assert.Equal(width, area.Width.Micrometers, 6);
    }

    [Fact]
    public void TheDataAreaIsLaidOutOnTheFirstTileAndFollowsItsLayersResizeAndMove()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var (layer, parameters, manager) = Setup(start);

            var area = manager.CreateReducedAreaForData(layer, parameters);
            // Width is (0.75 − 0.25) × 100 = 50 µm; the origin fits the area's centre measured
            // from the tile centre with y pointing up: x = 0.5 × 100 − 50 = 0, y = 50 − 0.25 × 100
            // = 25.
            AssertPlace(area, 0, 25, 50);
            Assert.Equal(area.Guid, parameters.ReducedAreaParameters.ReducedAreaGuid);
            // The new area starts hidden.
            Assert.False(area.Visible);

            layer.TileHfw = new PluginLength(200e-6);
            // Doubling the tile width to 200 µm doubles every figure while the stored fractions
            // stay the same.
            AssertPlace(area, 0, 50, 100);

            layer.Origin = new Position(Um(1000), Um(0), null);
            AssertPlace(area, 1000, 50, 100);
            // Tile00Center is in metres: the 1000 µm move gives 1e-3.
            Assert.Equal(1e-3, parameters.Tile00Center.X, 9);

            layer.Rows = 3;
            // Changing the row count resets the stored location to the full height, 0 to 1.
            Assert.Equal((0.0, 1.0), (parameters.ReducedAreaParameters.Location.Top, parameters.ReducedAreaParameters.Location.Bottom));

            var layers = start.Host.GetService<ILayersManagerService>();
            layers.DeleteLayer(layer);
            // Deleting the tile layer also removes its reduced area annotation.
            Assert.Null(layers.FindLayer(area.Guid));
        }
    }

    [Fact]
    public void ADragPastTheFirstTileIsHeldAtItsEdgeAndAnAcquiredLayersAreaDoesNotMove()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var (layer, parameters, manager) = Setup(start);
            // No area exists yet, so this call creates one and stores its guid, which the next
            // line looks up.
            manager.FixReducedAreaForData_CreateIfNot(layer);
            var area = (AnnotationLayer)start.Host.GetService<ILayersManagerService>().FindLayer(parameters.ReducedAreaParameters.ReducedAreaGuid.Value);

            area.Drag(new PreviewLayerDraggingEventArgs { XDelta = new PluginLength(100e-6) });
            // A 100 µm drag would push the 50 µm wide area past the tile's edge at +50 µm, so its
            // centre is held at 50 − 25 = 25.
            AssertPlace(area, 25, 25, 50);
            ((LayerToReducedAreaLink)start.Host.GetService<ILayerToReducedAreaLink>()).RecalculateReducedArea(area, layer, parameters);
            var location = parameters.ReducedAreaParameters.Location;
            // Recalculating writes the held place back as fractions: a centre at 25 µm with width
            // 50 gives left (25 − 25 + 50) / 100 = 0.5 and right 1.0.
            Assert.Equal((0.5, 0.0, 1.0, 0.5), (location.Left, location.Top, location.Right, location.Bottom));

            area.Drag(new PreviewLayerDraggingEventArgs { XDelta = new PluginLength(-10e-6), WDelta = new PluginLength(20e-6) });
            // Moving 10 µm left while widening by 20 µm gives centre 15 and width 70, whose right
            // edge at 15 + 35 = 50 still sits on the tile's edge.
            AssertPlace(area, 15, 25, 70);

            layer.HasAcquiredTiles = true;
            area.Drag(new PreviewLayerDraggingEventArgs { XDelta = new PluginLength(-10e-6), YDelta = new PluginLength(-5e-6) });
            // Once the layer has acquired tiles, a drag leaves the area where it was.
            AssertPlace(area, 15, 25, 70);
        }
    }
}
