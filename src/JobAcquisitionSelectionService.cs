using System;
using System.Linq;

using Rendario.Applications.Perseus.Base.Types;

using Maps.LoggingService;
using Maps.Plugins.Interfaces;

using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Service for picking jobs based on semParameters
    /// </summary>
    public class JobAcquisitionSelectionService : IJobAcquisitionSelectionService
    {
        /// <summary>
        /// The sem project helper
        /// </summary>
        private readonly ISemProjectHelper semProjectHelper;

        /// <summary>
        /// Occurs when [checked for acquisition changed].
        /// </summary>
        public event EventHandler<EventArgs<ITileLayer>> CheckedForAcquisitionChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobAcquisitionSelectionService"/> class.
        /// </summary>
        /// <param name="semProjectHelper">The sem project helper.</param>
        public JobAcquisitionSelectionService(ISemProjectHelper semProjectHelper)
        {
            this.semProjectHelper = semProjectHelper;
        }

        /// <inheritdoc />
        public void SetFlag_IsPlannedForAcquisition(Guid tileLayerGuid, bool value)
        {
            // FindTilelayer and GetTilesetParameters are not null-checked here, so an unknown guid
            // or a layer without parameters fails when the flag is written below.
            var tileLayer = semProjectHelper.FindTilelayer(tileLayerGuid);
            var tilesetParameters = semProjectHelper.GetTilesetParameters(tileLayer);
            if (TryGetJobDetails(tileLayer, out var parentJob, out var tileLayers))
            {
                // This is read before the flag is written, so it tells whether any sibling layer
                // was already selected before this call.
                var isCheckedForAnyLayers = tileLayers
                      .Select(x => semProjectHelper.GetTilesetParameters(x))
                      .Where(a => a != null)
                      .Any(a => a.IsSelectedForAcquisition);

                // The parent job is marked scheduled only on the first selection among its layers;
                // selecting more layers or deselecting never clears it.
                if (value && !isCheckedForAnyLayers && !parentJob.IsScheduled)
                {
                    parentJob.IsScheduled = true;
                }
            }

            tilesetParameters.IsSelectedForAcquisition = value;
            Log.Trace(this, $"Tile layer {tileLayer} {(value ? "selected" : "deselected")} for acquisition");
            // Subscribers are raised synchronously on the caller's thread after the flag is
            // stored, so they see the new value.
            CheckedForAcquisitionChanged?.Invoke(this, new EventArgs<ITileLayer>(tileLayer));
        }

        /// <summary>
        /// Tries to get the parent job associated with the supplied tile layer. Returns true only when:
        ///     - the job is in the QueuedJobs list and it is a multi-layer job (i.e. it has child layers)
        ///     - the supplied layer is one of the child layers
        /// When true, the out params are not null.
        /// </summary>
        /// <param name="tileLayer">The tile layer.</param>
        /// <param name="parentJob">Null if job cannot be found</param>
        /// <param name="tileLayers">Will be null if parent job cannot be found.</param>
        /// <returns><c>true</c> if job was found and the supplied layer is a child layer; otherwise <c>false</c>.</returns>
        private bool TryGetJobDetails(
            ITileLayer tileLayer,
            out ISbfiJobParamaters parentJob,
            out System.Collections.Generic.IEnumerable<ITileLayer> tileLayers)
        {
            var jobs = semProjectHelper.JobDirectorService.AcquisitionJobDirector.QueuedJobs;
            // The first queued multi-layer job listing this guid wins; a null queue yields no job
            // rather than throwing.
            parentJob = jobs?.OfType<ISbfiJobParamaters>().FirstOrDefault(j => j.TileLayerGuids.Contains(tileLayer.Guid));
            // Lazy projection: FindTilelayer runs each time tileLayers is enumerated, here once
            // for Contains and again in the caller's Any.
            tileLayers = parentJob?.TileLayerGuids.Select(semProjectHelper.FindTilelayer);
            // Contains relies on FindTilelayer returning the same instance for a guid, since
            // ITileLayer equality is by reference unless overridden.
            return parentJob != null && tileLayers.Contains(tileLayer);
        }

        /// <inheritdoc />
        public bool GetFlag_IsPlannedForAcquisition(Guid tileLayerGuid)
        {
            var tileLayer = semProjectHelper.FindTilelayer(tileLayerGuid);
            var tilesetParameters = semProjectHelper.GetTilesetParameters(tileLayer);
            return tilesetParameters.IsSelectedForAcquisition;
        }
    }
}
