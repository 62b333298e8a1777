/*
 * Keeps the z-stack browser's settings, removal mode, related planes and plane-clearing button in
 * step with the SEM job type and the processing state. The constructor subscribes to events from
 * the z-stack browser, the processing status service and the job type service. Each handler
 * gathers the tileset parameters for a layer and ends in the five-argument
 * SetZStackClearingButton, which decides whether clearing is enabled and which tooltip and
 * confirmation question are shown. The browser's own TileLayer, Plane and RelatedPlanes are the
 * shared state that the parameterless overload reads back. Browser settings are first applied only
 * when the job type changes.
 */
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.EventArgs;
using Plugin.SEM.Interfaces.Enums;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// This service connects the ZStackBrowser from MAPS to the SemJobType.
    /// When the JobType changes planeclearing button appearance and functionality change too.
    /// </summary>
    public class SemZStackService
    {
        private readonly ISemProjectHelper semProjectHelper;
        private readonly IZStackBrowserService zStackService;
        private readonly IProcessingStatusService processingStatusService;
        private readonly Maps.Plugins.Interfaces.ITileLayerManager tileLayerManager;

        // currently the same size of ZStackBrowser in default settings is used for Bulk and Mosaic projects as well and this is how we distinguish automaticaly
        private readonly ZStackBrowserSettings zStackSettings = new ZStackBrowserSettings(1, 1, 8192, 8192);


        #region Constructors

        public SemZStackService(ISemProjectHelper semProjectHelper,
            IZStackBrowserService zStackService,
            IProcessingStatusService processingStatusService,
            Maps.Plugins.Interfaces.ITileLayerManager tileLayerManager)
        {
            this.semProjectHelper = semProjectHelper;
            this.zStackService = zStackService;
            this.processingStatusService = processingStatusService;
            this.tileLayerManager = tileLayerManager;

            this.zStackService.PlaneChanged += this.ZStackService_PlaneChanged;
            this.zStackService.TileLayerChanged += this.ZStackService_TileLayerChanged;

            // Both processing events refresh the button for the browser's current layer and plane
            // through the parameterless overload.
            this.processingStatusService.SemPlaneInfoChanged += ProcessingStatusService_SemPlaneInfoChanged;
            this.processingStatusService.PropertyChanged += ProcessingStatusService_PropertyChanged;
            this.semProjectHelper.JobTypeService.JobTypeChanged += this.JobTypeService_JobTypeChanged;
        }

        #endregion

        #region Event handlers

        private void JobTypeService_JobTypeChanged(object sender, System.EventArgs e)
        {
            // Mea (mosaic) uses the browser defaults, and every other job type uses the fixed 1x1, 8192
            // settings.
            if (this.semProjectHelper.JobTypeService.JobType == JobType.Mea)
            {
                this.zStackService.SetSettings(ZStackBrowserSettings.Default);
                return;
            }
            this.zStackService.SetSettings(this.zStackSettings);
        }

        private void ProcessingStatusService_SemPlaneInfoChanged(object sender, PlaneStatusUpdateEventArgs e)
        {
            // Updates for any layer other than the displayed one are ignored, and the button is
            // recomputed only when the reported planes include the current plane.
            if (e.TileLayer != this.zStackService.TileLayer)
                return;

            if (e.SemPlaneInfos.Any(x => x.PlaneIndex == this.zStackService.Plane))
            {
                this.SetZStackClearingButton();
            }
        }

        private void ProcessingStatusService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // While loading, the button is disabled whatever the plane state is, so each change of
            // this flag needs a refresh.
            if (e.PropertyName == nameof(IProcessingStatusService.IsProcessingLoading))
            {
                SetZStackClearingButton();
            }
        }

        private void ZStackService_TileLayerChanged(object sender, ZStackTileLayerChangedEventArgs e)
        {
            // Layers the tile layer manager cannot serve leave the current RemovalType untouched.
            // Bulk jobs clear the whole tile layer at once, and every other job type clears a
            // single plane.
            if (this.tileLayerManager.CanServe(e.NewLayer))
            {
                var parameters = this.semProjectHelper.GetTilesetParameters(e.NewLayer);
                if (parameters.CurrentJobType == JobType.Bulk)
                {
                    this.zStackService.RemovalType = RemovalType.WholeTileLayer;
                }
                else
                {
                    this.zStackService.RemovalType = RemovalType.SinglePlane;
                }
            }
        }

        private void ZStackService_PlaneChanged(object sender, ZStackPlaneChangedEventArgs e)
        {
            if (this.tileLayerManager.CanServe(e.TileLayer))
            {
                var parameters = this.semProjectHelper.GetTilesetParameters(e.TileLayer);
                var planeIndex = e.NewPlaneIndex;
                var relatedPlanes = new List<int>();
                // Planes are grouped in blocks of one per used energy level. Related planes are
                // only found when there is more than one level; otherwise there are none, so that
                // no previous layer's planes are kept.
                var meaLevels = parameters.MeaSettings.NumberOfUsedEnergyLevels;
                if (meaLevels > 1)
                {
                    // Integer division rounds down to the start of the block. For example, plane 7
                    // with 3 levels gives 7 / 3 * 3 = 6, so the related planes are 6, 7 and 8.
                    var firstPlane = planeIndex / meaLevels * meaLevels;
                    relatedPlanes = System.Linq.Enumerable.Range(firstPlane, meaLevels).ToList();
                }
                // Related planes are stored in the browser before the button is computed, so later
                // parameterless refreshes read the same block back through RelatedPlanes.
                this.zStackService.SetRelatedPlanes(relatedPlanes);
                var lastPlaneIndex = this.GetLastPlaneIndex();
                SetZStackClearingButton(e.TileLayer, parameters, planeIndex, relatedPlanes, lastPlaneIndex);
            }
        }

        /// <summary>
        /// Returns the index of the top plane of the browser's current layer; FirstPlaneIndex 10
        /// with 5 planes gives 14. It reads zStackService.TileLayer, not the layer passed to a
        /// handler.
        /// </summary>
        private uint GetLastPlaneIndex()
        {
            return
                ((uint)this.zStackService.TileLayer.FirstPlaneIndex) +
                this.zStackService.TileLayer.Planes - 1;
        }

        private void SetZStackClearingButton()
        {
            // Without a displayed layer there is nothing to evaluate, so the button state is left
            // as it is.
            if (this.zStackService.TileLayer == null)
            {
                return;
            }

            var parameters = this.semProjectHelper.GetTilesetParameters(this.zStackService.TileLayer);

            var lastPlaneIndex = this.GetLastPlaneIndex();
            this.SetZStackClearingButton(
                this.zStackService.TileLayer, parameters,
                this.zStackService.Plane,
                this.zStackService.RelatedPlanes, lastPlaneIndex);
        }

        /// <summary>
        /// Sets ResetPlaneActivated, ClearingTooltip and ClearingQuestion on the browser. Checks
        /// run in priority order and the first match wins: loading, plane being processed, plane
        /// deleted, last cut incomplete, then processed with Amira precompute active, which is
        /// enabled but with a warning question. Otherwise clearing is enabled with the defaults.
        /// Without SEM settings nothing is changed.
        /// </summary>
        private void SetZStackClearingButton(Maps.Plugins.Interfaces.ITileLayer tileLayer, ISemAcquisitionParameters parameters, int planeIndex,
            IEnumerable<int> relatedPlanes, uint lastPlaneIndex)
        {
            if (this.semProjectHelper.SemSettingsService.Settings == null)
            {
                return;
            }

            bool isProcessingLoading = processingStatusService.IsProcessingLoading;
            var appSettings = this.semProjectHelper.SemSettingsService.Settings;
            // Amira precompute counts as active only when it is enabled in the application
            // settings and not suspended for this tileset.
            var isAmiraPrecomputeActive = appSettings.Processing.AmiraPrecomputeEnabled && !parameters.ProcessingParameters.AmiraPrecomputeSuspended;
            var planeInfos = parameters.ProcessingParameters.PlaneInfos.ToList();
            // Plane state comes from the acquisition parameters, but only when the tile layer
            // itself has an entry for the plane. Otherwise all three flags below fall back to
            // false.
            var planeInfo = !tileLayer.PlaneInfos.Any(p => p.Key == planeIndex) ? null : planeInfos.Select(p => p.Value).FirstOrDefault(x => x.PlaneIndex == planeIndex);
            var isPlaneBeingProcessed = planeInfo?.IsBeingProcessed ?? false;
            var isPlaneProcessed = planeInfo?.IsProcessed ?? false;
            var isPlaneDeleted = planeInfo?.IsDeleted ?? false;
            // With several energy levels, a plane counts as last when its block holds the layer's
            // last index. For example, block 12 to 14 with last index 14 makes planes 12, 13 and
            // 14 all last. With one level, only the exact last index counts.
            var isLastPlane = ((parameters.MeaSettings.NumberOfUsedEnergyLevels > 1) ? relatedPlanes.ToList().Contains((int)lastPlaneIndex) :
                planeIndex == lastPlaneIndex);
            // The last cut is complete when the tile layer has plane infos for every related
            // plane; with no related planes, a last plane is taken as complete.
            var hasLastCompleted = isLastPlane && (
                !relatedPlanes.Any() || 
                relatedPlanes.All(p => tileLayer.PlaneInfos.ContainsKey(p))
            );

            if (isProcessingLoading)
            {
                zStackService.ResetPlaneActivated = false;
                zStackService.ClearingTooltip = "Loading data from Processing Service. No plane can be currently cleared.";
                zStackService.ClearingQuestion = zStackService.DefaultClearingQuestion;
                return;
            }
            if (isPlaneBeingProcessed)
            {
                zStackService.ResetPlaneActivated = false;
                zStackService.ClearingTooltip = "This plane is being processed and cannot be currently cleared.";
                zStackService.ClearingQuestion = zStackService.DefaultClearingQuestion;
                return;
            }
            if (isPlaneDeleted)
            {
                zStackService.ResetPlaneActivated = false;
                zStackService.ClearingTooltip = "This plane was already cleared.";
                zStackService.ClearingQuestion = zStackService.DefaultClearingQuestion;
                return;
            }
            if (isLastPlane && !hasLastCompleted)
            {
                zStackService.ResetPlaneActivated = false;
                zStackService.ClearingTooltip = "This plane cannot be cleared unless all planes for the last cut are acquired.";
                zStackService.ClearingQuestion = zStackService.DefaultClearingQuestion;
                return;
            }

            // Clearing stays allowed, but the confirmation warns that the tileset will no longer
            // be shown in Amira.
            if (isPlaneProcessed && isAmiraPrecomputeActive)
            {
                zStackService.ResetPlaneActivated = true;
                zStackService.ClearingTooltip = zStackService.DefaultClearingTooltip;
                zStackService.ClearingQuestion = "Data consistency will be compromised. Tileset " + tileLayer.DisplayName + " will not be shown in Amira anymore. " +
                                                 "\nDo you want to erase plane data anyway?";
                return;
            }

            zStackService.ResetPlaneActivated = true;
            zStackService.ClearingTooltip = zStackService.DefaultClearingTooltip;
            zStackService.ClearingQuestion = zStackService.DefaultClearingQuestion;
        }
        #endregion
    }
}
