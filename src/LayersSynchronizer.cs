/*
 * Listens for tile layer property changes and, when a layer's aggregated transform changes, moves
 * every reduced area linked to that layer. The constructor subscribes to the layers service event,
 * and the handler looks up the layer's cached SEM acquisition parameters, then passes them to the
 * shared link object.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Model.Project;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class LayersSynchronizer
    {
        private readonly ILayerDataCache<SemAcquisitionParameters> dataCache;
        private LayerToReducedAreaLink link = new LayerToReducedAreaLink();

        public LayersSynchronizer(ILayersManagerService layersService, ILayerDataCache<SemAcquisitionParameters> dataCache)
        {
            layersService.TileLayerPropertyChanged += LayersService_TileLayerPropertyChanged;
            this.dataCache = dataCache;
        }

        private void LayersService_TileLayerPropertyChanged(object sender, TileLayerChangeEventArgs e)
        {
            SemAcquisitionParameters acquisitionParameters = dataCache.GetParameters(e.TileLayer);

            // Only the "AggregatedTransform" property triggers the move; any other property name
            // leaves reduced areas where they are.
            if (e.PropertyName == "AggregatedTransform")
            {
                link.MoveAllReducedAreas(e.TileLayer, acquisitionParameters);
            }
        }
    }
}
