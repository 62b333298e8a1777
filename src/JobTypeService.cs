/*
 * Keeps the project's current job type and, when it changes, brings every tile layer's acquisition
 * parameters into line with it. The JobType setter stores the value, saves it to the project
 * settings, rewrites parameters on layers with no acquired tiles, then asks the SBFI job manager
 * to enqueue or dequeue its job and raises change events. The SBFI manager and the tile layer list
 * service arrive later through Bind; until then the setter skips the SBFI step and project changes
 * are ignored. Layer parameters are seeded from the active template when one exists, then adjusted
 * per job type.
 */
using System;
using System.Linq;

using Maps.LoggingService;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels.Messaging;

using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class JobTypeService : IJobTypeService
    {
        #region Private fields
        private readonly ISemProjectHelper semProjectHelper;
        private readonly ILayersManagerService layersManagerService;
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly ITileSetTemplatesService tileSetTemplatesService;
        private readonly IEventAggregator eventAggregator;
        private readonly AutofunctionsManager autofunctionsManager;
        private readonly ISlicer slicer;

        /// <summary>
        /// Null until Bind supplies it; the project-changed handler checks it before use.
        /// </summary>
        private ISemTileLayerListService semTileLayerListService;
        /// <summary>
        /// Null until Bind; the JobType setter calls it through a null-conditional, so it skips the
        /// SBFI step until Bind has run.
        /// </summary>
        private ISbfiJobManager sbfiJobManager;

        private JobType jobType;
        #endregion

        #region IJobTypeService

        public event EventHandler JobTypeChanging;
        public event EventHandler JobTypeChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public Guid PluginGuid => PluginGuidHolder.Guid;

        public JobType JobType
        {
            get
            {
                return jobType;
            }

            set
            {
                // Setting the same value does nothing, so no events fire and no layer is touched.
                if (jobType != value)
                {
                    Log.Trace(this, $"Changing job type to {value}");
                    // The field is assigned before JobTypeChanging fires, so handlers of the
                    // "changing" event already read the new value.
                    jobType = value;
                    JobTypeChanging?.Invoke(this, EventArgs.Empty);
                    semProjectHelper.SemProjectSettings.JobType = value;
                    // Runs after the settings are saved and before the SBFI step, so the job
                    // manager sees layers already converted to the new type.
                    UpdateTileLayersJobTypeAndRelatedSettings();
                    sbfiJobManager?.EnqueueOrDequeueSBFIJob();
                    JobTypeChanged?.Invoke(this, EventArgs.Empty);
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(JobType)));
                    // Whether the job type is Mea drives the main tab control's status on the UI thread.
                    eventAggregator.PublishOnUIThread(new MainTabControlViewModelStatusChanged(jobType == JobType.Mea));
                }
            }
        }
        #endregion

        #region Constructor
        public JobTypeService(
            ISemProjectHelper semProjectHelper,
            ILayersManagerService layersManagerService,
            ITileLayerDataCache<SemAcquisitionParameters> tileLayerDataCache,
            ITileSetTemplatesService tileSetTemplatesService,
            IEventAggregator eventAggregator,
            AutofunctionsManager autofunctionsManager,
            ISlicer slicer)
        {
            this.semProjectHelper = semProjectHelper;
            this.layersManagerService = layersManagerService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.semTileLayerListService = null;

            this.tileSetTemplatesService = tileSetTemplatesService;
            this.eventAggregator = eventAggregator;
            this.autofunctionsManager = autofunctionsManager;
            this.slicer = slicer;
            Initialize();
        }

        private void Initialize()
        {
            semProjectHelper.ApplicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;

            if (slicer != null)
            {
                slicer.ReadyForSBFIChanged += Slicer_ReadyForSBFIChanged;
            }
        }

        private void Slicer_ReadyForSBFIChanged(object sender, bool e)
        {
        }
        #endregion // Constructor

        #region Event handlers
        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            // Both bound services are required; before Bind a project change leaves layers and the
            // SBFI job as they were.
            if (semTileLayerListService != null && sbfiJobManager != null)
            {
                semTileLayerListService.InitializeAfterProjectChanged();
                sbfiJobManager.EnqueueOrDequeueSBFIJob();
            }
        }
        #endregion // Event handlers

        #region Implementation of IJobTypeService
        private void UpdateTileLayersJobTypeAndRelatedSettings()
        {
            foreach (var tileLayer in layersManagerService.GetAllLayers().OfType<ITileLayer>())
            {
                // The target type is read back through the project helper's job type service, not
                // from the field.
                UpdateTileLayerToJobTypeIfNeeded(tileLayer, semProjectHelper.JobTypeService.JobType, true);
            }
        }

        /// <summary>
        /// Converts one layer only when it has no acquired tiles, has cached parameters and its
        /// recorded type differs from jobType; otherwise it returns with nothing changed.
        /// </summary>
        private void UpdateTileLayerToJobTypeIfNeeded(ITileLayer tileLayer, JobType jobType, bool isJobTypeChanging)
        {
            var parameters = tileLayerDataCache.GetParameters(tileLayer);
            if (!tileLayer.HasAcquiredTiles
                && parameters != null
                && parameters.CurrentJobType != jobType)
            {
                // With no active template the copied values are skipped, but the autofunction and
                // per-type adjustments below still run.
                var activeTemplate = GetCurrentTemplate();
                if (activeTemplate != null)
                {
                    parameters.ProcessingParameters.ProcessAfterAcquisition = activeTemplate.ProcessingParameters.ProcessAfterAcquisition;
                    // Mea settings are switched to custom before the template's energy level count
                    // is written into them.
                    parameters.MeaSettings.SwitchMeaSettingsToCustom();
                    parameters.MeaSettings.NumberOfEnergyLevels = activeTemplate.MeaSettings.NumberOfEnergyLevels;
                    parameters.VsAcquisitionParameters.UseCustomBeamCurrent = activeTemplate.VsAcquisitionParameters.UseCustomBeamCurrent;
                    parameters.VsAcquisitionParameters.CopyQuadsFrom(activeTemplate.VsAcquisitionParameters);
                }

                // The last argument is the inverse of isJobTypeChanging, so the setter path, which
                // passes true, sends false here.
                autofunctionsManager.CreateOrUpdateAFSettings(parameters.AutofunctionsDefinitions, semProjectHelper.JobTypeService.JobType, !isJobTypeChanging);

                // Mea turns focus stacking off; every other type turns post-acquisition
                // processing off, overriding the template value copied above.
                if (jobType == JobType.Mea)
                {
                    parameters.FocusSettings.FocusStackingData.IsFocusStackEnabled = false;
                }
                else
                {
                    parameters.ProcessingParameters.ProcessAfterAcquisition = false;
                }

                // Recording the type makes a later call with the same type a no-op for this layer.
                // Example: a layer recorded as Mea and converted to another type gets
                // ProcessAfterAcquisition forced to false and the new type stored; a second call
                // with that type then returns early.
                parameters.CurrentJobType = semProjectHelper.JobTypeService.JobType;
            }
        }

        /// <summary>
        /// Publishes the Mea status for the requested type even when the layer was skipped as
        /// already converted or already acquired.
        /// </summary>
        public void UpdateTileLayerToJobType(ITileLayer tileLayer, JobType jobType, bool isJobTypeChanging)
        {
            UpdateTileLayerToJobTypeIfNeeded(tileLayer, jobType, isJobTypeChanging);
            eventAggregator.PublishOnUIThread(new MainTabControlViewModelStatusChanged(jobType == JobType.Mea));
        }

        /// <summary>
        /// Returns null when no template is active or when the active template's plugin object is
        /// not SEM acquisition parameters.
        /// </summary>
        private ISemAcquisitionParameters GetCurrentTemplate()
        {
            // first check if something is active
            var activeTemplate = tileSetTemplatesService.ActivateTemplate;
            if (activeTemplate != null)
            {
                return activeTemplate.PluginParametersObject as ISemAcquisitionParameters;
            }

            return null;
        }

        private int GetNumberOfEnergiesForCurrentTemplate()
        {
            if (tileSetTemplatesService.ActivateTemplate.PluginParametersObject is ISemAcquisitionParameters parameters)
                return parameters.MeaSettings.NumberOfEnergyLevels;

            return 1;
        }

        /// <summary>
        /// Must be called once the two services exist, for the project-change handler and the SBFI
        /// step in the setter to take effect.
        /// </summary>
        public void Bind(ISemTileLayerListService semTileLayerListService, ISbfiJobManager sbfiJobManager)
        {
            this.semTileLayerListService = semTileLayerListService;
            this.sbfiJobManager = sbfiJobManager;
        }
        #endregion // Implementation of IJobTypeService

        #region IDisposable

        private bool disposed = false;

        /// <summary>
        /// The flag makes repeated calls harmless; suppressing finalization stops the finalizer
        /// from running after an explicit dispose.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);

                disposed = true;

                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Only the disposing path detaches the project-changed and slicer handlers; called with
        /// false from the finalizer it changes nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                semProjectHelper.ApplicationService.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
                if (slicer != null)
                {
                    slicer.ReadyForSBFIChanged -= Slicer_ReadyForSBFIChanged;
                }
            }
        }

        ~JobTypeService()
        {
            OnDispose(false);
        }
        #endregion //IDisposable
    }
}
