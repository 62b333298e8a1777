/*
 * Checks that two tile layers added to one collection share their acquisition settings in both
 * directions, using the services the plug-in start registers. Each layer's parameters are made
 * through the parameter cache, and both layers join the same new collection before any setting
 * changes. The copy is therefore seen right after each assignment, and the asserts run with no
 * waiting.
 */
using System;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

/// <summary>The tile layers of a linked collection keep the same acquisition settings.</summary>
[Collection("Instrument")]
public class LinkedLayersTests
{
    [Fact]
    public void ASettingChangedOnEitherLinkedLayerIsCopiedToTheOtherButNotTheirOwnPlaces()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var layers = start.Host.GetService<ILayersManagerService>();
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            var synchronizer = start.Host.GetService<SemTileLayerCollectionSynchronizer>();
            // The two linked layers get different area positions (X of 0 and 1e-3), so their first
            // tile centres must differ. The third layer stays outside the collection.
            var (a, b, other) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Rows = 1, Columns = 1, AreaPosition = new Position(0.0, 0.0, null, null, null, null) }),
                layers.CreateNewTileLayer(new TileLayerCreationParameters { Rows = 1, Columns = 1, AreaPosition = new Position(1e-3, 0.0, null, null, null, null) }),
                layers.CreateNewTileLayer(new TileLayerCreationParameters()));
            var (pa, pb, po) = (cache.GetOrCreateParameters(a), cache.GetOrCreateParameters(b), cache.GetOrCreateParameters(other));
            var collection = Guid.NewGuid();
            synchronizer.AddToCollection(a, collection);
            synchronizer.AddToCollection(b, collection);

            pa.DwellTime = new Rendario.Types.Dwell(2e-6);
            pb.FocusSettings.FocusStackingData.NumberOfPlanes = 5;
            pa.ProcessingParameters.Deconvolution = true;
            // The reduced-area id belongs to each layer on its own: the assertions expect b's to
            // stay null after a's is set.
            pa.ReducedAreaParameters.ReducedAreaGuid = Guid.NewGuid();
            pa.MeaSettings.NumberOfEnergyLevels = 4;
            pb.MeaSettings.OpticalSpacing = 7.5;
            pa.MeaSettings.SwitchMeaSettingsToCustom();

            Assert.Equal(2e-6, pb.DwellTime.RawValue);
            Assert.Equal(5, pa.FocusSettings.FocusStackingData.NumberOfPlanes);
            Assert.True(pb.ProcessingParameters.Deconvolution);
            Assert.Null(pb.ReducedAreaParameters.ReducedAreaGuid);
            // Energy levels were set on a and optical spacing on b, so the tuple checks that the
            // copy goes both ways within the Mea settings.
            Assert.Equal((4, 7.5), (pb.MeaSettings.NumberOfEnergyLevels, pa.MeaSettings.OpticalSpacing));
            Assert.NotEqual(pa.Tile00Center.X, pb.Tile00Center.X);
            // The unlinked layer's dwell time is still unset, so the copy reaches only members of
            // the collection.
            Assert.Null(po.DwellTime);
        }
    }
}
