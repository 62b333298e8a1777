using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Implementation;
using Maps.Common.PerseusBase;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Composite SBFI/SEM job creator
    /// Internally uses an SBFI job creator to determine whether to run SBFI 
    /// on the layer.  Otherwise run a regular SEM/sync job.
    /// </summary>
    public class SemTilesetJobCreator : BaseTileLayerJobCreator
    {
        /// <summary>
        /// The data cache that the created jobs look up their state from
        /// </summary>
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;

        /// <summary>
        /// The parent tile layer manager
        /// </summary>
        private readonly ISemTileLayerManager tileLayerManager;

        /// <summary>
        /// The tile layer list service.
        /// </summary>
        private readonly ISemTileLayerListService tileLayerListService;

        /// <summary>
        /// The SBFI Job Manager object.
        /// </summary>
        private readonly SbfiJobManager sbfiJobManager;

        /// <summary>
        /// SEM job creator c-tor
        /// </summary>
        public SemTilesetJobCreator(IAcquisitionJobDirector jobDirector, ILayersManagerService layersManagerService,
            Guid pluginGuid,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache,
            ISemTileLayerManager tileLayerManager,
            ISemTileLayerListService tileLayerListService, SbfiJobManager sbfiJobManager)
            : base(jobDirector, layersManagerService)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.tileLayerManager = tileLayerManager;
            this.tileLayerListService = tileLayerListService;
            this.sbfiJobManager = sbfiJobManager;
            PluginGuid = pluginGuid;
        }

        /// <summary>
        /// Creates a new job for the given tile layer
        /// </summary>
        /// <param name="tileLayer">layer to create job for</param>
        /// <returns>new tileset job to acquire given layer</returns>
        public override IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer)
        {
            // An existing job for the layer is reused and reset, so each layer never gets more
            // than one SEM job in the list.
            var job = GetExistingAcquisitionJobForTileLayerOrNull(tileLayer) as SemTilelayerAcquisitionJobParameters;
            // The parameters may be null. In that case the SBFI check is skipped and the SEM job
            // is returned.
            SemAcquisitionParameters semAcquisitionParameters = this.tileLayerDataCache.GetParameters(tileLayer);

            if (job == null)
            {
                job = new SemTilelayerAcquisitionJobParameters(tileLayer, tileLayerManager, semAcquisitionParameters);
                // A job is registered with the list service only when it is newly created.
                tileLayerListService.TileLayerJobCreated(job);
            }

            job.JobState = JobState.Pending;
            job.Progress = 0;


            // While the director is running, the job is added unscheduled; otherwise it is
            // scheduled. This happens before any SBFI switch, so the SEM job is reset and
            // registered even when the SBFI job is returned.
            if (jobDirector.State == JobState.Racing)
            {
                job.IsScheduled = false;
            }
            else
            {
                job.IsScheduled = true;
            }

            if(semAcquisitionParameters != null)
            {
                // Check if we should return an SBFI job
                if(semAcquisitionParameters.CurrentJobType == JobType.Bulk
                    || (!tileLayer.HasAcquiredTiles && sbfiJobManager.JobType == JobType.Bulk))
                {
                    // The shared SBFI job is returned when the layer is already in SBFI mode, or
                    // when it has no acquired tiles and the manager is set to SBFI.
                    return sbfiJobManager.SBFIJob;
                }
            }
            return job;
        }

        /// <inheritdoc />
        public override bool ShouldCreateJobForTileLayer(ITileLayer tileLayer)
        {
            // A job is always created for tilesets that are not Maps tilesets. Maps tilesets
            // follow the base-class rule. GetOrCreateParameters creates cache entries as a side
            // effect.
            return !tileLayerDataCache.GetOrCreateParameters(tileLayer).IsMapsTileset
                   || base.ShouldCreateJobForTileLayer(tileLayer);
        }

        /// <summary>
        /// Returns a job for the given tile layer if there already is one otherwise null.
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <returns></returns>
        private ISemTilelayerAcquisitionJobParameters GetExistingAcquisitionJobForTileLayerOrNull(ITileLayer tileLayer)
        {
            return tileLayerListService.FindExistingJobForLayer(tileLayer);
        }
    }
}
