/*
 * Serves tile-layer acquisition jobs to the job engine. It accepts only
 * SemTilelayerAcquisitionJobParameters, and on initialization binds each job to its live tile
 * layer, its cached acquisition parameters and the tile-layer manager, then reports the job to the
 * tile-layer list service.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Services.JobEngine;
    using Maps.Plugins.Services.Layers.DataCache;

    using Rendario.Applications.Perseus.Plugin.SEM.MEA;
    using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
    using global::Plugin.SEM.Interfaces;
    using global::Plugin.SEM.Model.Project;
    using Maps.Plugins.Interfaces;
    using Maps.Common.PerseusBase;

    public class SemJobManager: JobManagerBase<SemTilelayerAcquisitionJobParameters>
    {
        readonly ILayersManagerService layersManagerService;
        readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        readonly ISemTileLayerManager tileLayerManager;
        readonly ISemTileLayerListService tileLayerListService;

        public override bool CanServe(Maps.Common.PerseusBase.IJob job)
        {
            return job is SemTilelayerAcquisitionJobParameters;
        }

        public override SemTilelayerAcquisitionJobParameters InitializeJob(SemTilelayerAcquisitionJobParameters job)
        {
            // A job is initialized only when its TileLayerGuid resolves to a tile layer. A missing
            // layer, or one that is not a tile layer, returns null, leaving the job unbound and
            // unreported to the list service.
            if (layersManagerService.FindLayer(job.TileLayerGuid) is ITileLayer tileLayer)
            {
                var parameters = tileLayerDataCache.GetParameters(tileLayer);
                job.Initialize(tileLayer, tileLayerManager, parameters);
                // The job is reported only after Initialize has run, so the list service receives
                // a job already bound to its layer and parameters.
                tileLayerListService.TileLayerJobCreated(job);
                return job;
            }

            return null;
        }

        /// <summary>
        /// Stores the layer lookup, the parameter cache, the tile-layer manager and the list
        /// service that InitializeJob uses; the base class gets the plugin GUID and configuration
        /// provider.
        /// </summary>
        public SemJobManager(IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService, ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ISemTileLayerManager tileLayerManager, ISemTileLayerListService tileLayerListService)
            :
            base(PluginGuidHolder.Guid, configurationProvider)
        {
            this.layersManagerService = layersManagerService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.tileLayerManager = tileLayerManager;
            this.tileLayerListService = tileLayerListService;
        }
    }
}
