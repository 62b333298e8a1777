/*
 * Keeps per-project SEM settings in step with the Maps project, and offers tile layer, annotation
 * and template helpers to its callers. The constructor subscribes to project switches and to cache
 * parameter changes. On each switch the settings are loaded through the configuration provider, or
 * created with an estimated job type and stored at once. Edits to the settings are written back by
 * a one-shot one-second timer, or right away when the project is about to change. Tile layer
 * queries start from the layers manager, keep only layers with parameters in the shared data
 * cache, then filter on job type, tile count or flags in those parameters. Dispose detaches every
 * handler the constructor attached and clears the static scripting reference.
 */
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels.Messaging;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure.Shared;
using Plugin.SEM.Model.Project;
using Plugin.SEM.Services.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Timers;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces.Services;
using Maps.Common;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Helpers;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class SemProjectHelper : ISemProjectHelper, IProcessingHelper, IProcessingHelperNoExtDep, IDisposable
    {
        public SemProjectHelper(IConfigurationProvider configurationProvider, IApplicationService applicationService,
                                ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, IMapsInteroperability maps,
                                ReducedAreaManager semReducedAreaManager, ITileSetTemplatesService templateService, ISemSettingsService semSettingsService,
                                ISemMicroscopeManager microscopeManager, IJobDirectorService jobDirectorService, ILayersManagerService layersManagerService, DataContractResolver resolver,
                                IEventAggregator eventAggregator, AutofunctionsManager autofunctionsManager, IMailService mailService)
        {
            // The injected services are kept for the helper's lifetime. currentProject and
            // semProjectSettings stay null until the first CurrentProjectChanged event arrives,
            // because the constructor does not read a project that is already open.
            this.configurationProvider = configurationProvider;
            this.applicationService = applicationService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.maps = maps;
            this.semReducedAreaManager = semReducedAreaManager;
            this.templateService = templateService;
            this.semSettingsService = semSettingsService;
            this.microscopeManager = microscopeManager;
            this.resolver = resolver;

            // retrieve the global services of Maps
            var services = global::Maps.Common.Services.MapsServices.Current;
            // This creation service is used in this class only by CopyAndUpdateTileLayer.
            tileLayerCreationService = services.GetService<ITileLayerCreationService>();

            // Taken from the static MapsServices accessor rather than from the services instance
            // fetched just above.
            FocalReferencePlaneService = global::Maps.Common.Services.MapsServices.GetService<IFocalReferencePlaneService>();

            // These handlers are detached in OnDispose.
            this.applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            this.applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
            
            JobDirectorService = jobDirectorService;
            MailService = mailService;
            // The selection service is handed this helper so it can call back into it, and is
            // exposed through JobAcquisitionSelectionService.
            acquisitionSelectionService = new JobAcquisitionSelectionService(this);
            
            // With AutoReset false, Elapsed fires once, one second after Start, and fires again
            // only after a later Start from another settings change.
            timer = new Timer{ Interval = 1000, AutoReset = false };
            timer.Elapsed += Timer_Elapsed;

            // The cast requires the injected cache to also implement ITileLayerDataCache;
            // otherwise the constructor throws InvalidCastException. microscopeManager?.Slicer
            // passes null when no microscope manager is injected.
            JobTypeService = new JobTypeService(this, layersManagerService, (ITileLayerDataCache<SemAcquisitionParameters>)tileLayerDataCache, templateService, eventAggregator, autofunctionsManager, microscopeManager?.Slicer);

            // Cache parameter changes are passed on unchanged as SomeAcqSettingsChanged.
            tileLayerDataCache.ParametersChanged += TileLayerDataCache_ParametersChanged;

            // Static hook for the Python scanning code, where the last constructed helper wins.
            // OnDispose clears it only while it still points at this instance, so a newer helper
            // stays registered.
            PythonScanning.SemProjectHelper = this;
        }

        #region ISemProjectHelper Inter
        #region Public Variable

        /// <summary>
        /// Raised with a property name for single setting edits, and twice on a project switch:
        /// once named "SemProjectSettings" and once with parameterless event args.
        /// </summary>
        public event EventHandler<global::Rendario.Applications.Perseus.Base.Types.EventArgs<string>> SemProjectSettingsChanged;
        public event EventHandler<PropertyChangedEventArgs> SomeAcqSettingsChanged;
        public event EventHandler<bool> VsWorkflowActivatedChanged;

        public IProject CurrentProject
        {
            get { return currentProject; }
        }

        public ISemProjectSettings SemProjectSettings
        {
            get { return semProjectSettings; }
        }

        public IApplicationService ApplicationService
        {
            get { return applicationService; }
        }

        public IMapsInteroperability Maps
        {
            get { return maps; }
        }

        public ISemSettingsService SemSettingsService
        {
            get { return semSettingsService; }
        }

        public IJobAcquisitionSelectionService JobAcquisitionSelectionService
        {
            get { return acquisitionSelectionService; }
        }

        public ITileSetTemplate ActiveTemplate
        {
            get
            {
                // Read through to the template service on every call; nothing is cached here.
                return templateService.ActivateTemplate;
            }
        }

        public bool IsSomeJobRunning
        {
            get
            {
                // Every JobDirector state except Idle and Archived counts as a running job.
                return (maps.JobDirector.State != JobState.Idle &&
                        maps.JobDirector.State != JobState.Archived);
            }
        }

        public IJobDirectorService JobDirectorService { get; }

        public IMailService MailService { get; }

        public IJobTypeService JobTypeService { get; }

        /// <summary>
        /// Handlers go straight to Maps.ApplicationService, so this helper keeps no list of them.
        /// Its own project handlers are a separate subscription on the injected applicationService.
        /// </summary>
        public event EventHandler CurrentProjectChanged
        {
            add { Maps.ApplicationService.CurrentProjectChanged += value; }
            remove { Maps.ApplicationService.CurrentProjectChanged -= value; }
        }

        public event EventHandler CurrentProjectChanging
        {
            add { Maps.ApplicationService.CurrentProjectChanging += value; }
            remove { Maps.ApplicationService.CurrentProjectChanging -= value; }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Server-side implementation of FindTilelayer (client-side interface).
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public ITileLayer FindTilelayer(Guid guid)
        {
            // Returns null both when no layer has this guid and when the layer found is not a tile
            // layer.
            return Maps.LayersManagerService.FindLayer(guid) as ITileLayer;
        }

        /// <summary>
        /// Server-side implementation of FindTilelayer (client-side interface).
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public ITileLayer FindTilelayer(Guid guid, out ISemAcquisitionParameters parameters)
        {
            // Cleared first so callers see null parameters whenever null is returned.
            parameters = null;
            var tileLayer = FindTilelayer(guid);
            if (null == tileLayer)
            {
                return null;
            }

            // Uses the cache's GetOrCreateParameters, unlike the layer queries below, which call
            // GetParameters.
            parameters = GetTilesetParameters(tileLayer);
            return tileLayer;
        }


        /// <summary>
        /// client-side function for implementing "Reference Energies" dialog.
        /// </summary>
        /// <param name="parameters">out: parameters of SEM tileset with highest energy.</param>
        /// <returns>null, if no custom SEM tileset exists</returns>
        public ITileLayer FindTilesetAndParametersWithHighestReferenceEnergy(out ISemAcquisitionParameters parameters)
        {
            // Only tile layers with cached parameters are scanned. Of these, only layers with
            // custom MEA settings that have a reference energy level and a beam high voltage take
            // part.
            var tileLayers = GetAllTileLayers();
            ITileLayer tileLayerWithHighestEnergy = null;
            ISemAcquisitionParameters tileLayerWithHighestEnergyParameters = null;
            double maxEnergyRawValue = 0.0;
            // Counts the qualifying layers so the first match is taken whatever its voltage, even
            // zero or negative.
            int sbfiInactive = 0;

            foreach (var tileLayer in tileLayers)
            {
                var tileLayerParameters = GetTilesetParameters(tileLayer);
                if (null != tileLayerParameters.MeaSettings
                    && tileLayerParameters.MeaSettings.IsCustom 
                    && null != tileLayerParameters.MeaSettings.ReferenceEnergyLevel
                    && null != tileLayerParameters.MeaSettings.ReferenceEnergyLevel.BeamHighVoltage)
                {
                    // get beam high voltage
                    var beamHighVoltage = tileLayerParameters.MeaSettings.ReferenceEnergyLevel.BeamHighVoltage.RawValue;
                    sbfiInactive++;

                    // if new highest found, store it
                    if (1 == sbfiInactive || beamHighVoltage > maxEnergyRawValue)
                    {
                        tileLayerWithHighestEnergy = tileLayer;
                        tileLayerWithHighestEnergyParameters = tileLayerParameters;
                        maxEnergyRawValue = beamHighVoltage;
                    }
                }
            }

            parameters = tileLayerWithHighestEnergyParameters;
            return tileLayerWithHighestEnergy;
        }

        public ISemAcquisitionParameters GetTilesetParameters(ITileLayer srcLayer)
        {
            // The explicit IProcessingHelperNoExtDep implementation below forwards here too, so
            // both interfaces see the same cache entries.
            return tileLayerDataCache.GetOrCreateParameters(srcLayer);
        }
        #endregion

        #endregion

        #region Private Variables

        private readonly IConfigurationProvider configurationProvider;
        private readonly IApplicationService applicationService;
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly IMapsInteroperability maps;
        private readonly ReducedAreaManager semReducedAreaManager;
        private readonly ITileSetTemplatesService templateService;
        private readonly ISemSettingsService semSettingsService;
        private readonly ISemMicroscopeManager microscopeManager;
        private readonly DataContractResolver resolver;
        private readonly ITileLayerCreationService tileLayerCreationService;
        private readonly IJobAcquisitionSelectionService acquisitionSelectionService;

        /// <summary>
        /// Replaced on each project switch and null while no project is open. Its PropertyChanged
        /// handler is attached only while it is the current object.
        /// </summary>
        private SemProjectSettings semProjectSettings;
        /// <summary>
        /// Set to null in OnDispose, which is why the handlers reach it through null-conditional
        /// calls.
        /// </summary>
        private Timer timer;

        private IProject currentProject;
        /// <summary>
        /// Held in memory only; it is not written with the project settings.
        /// </summary>
        private bool vsWorkflowActive;

        #endregion

        #region Private Events

        private void TileLayerDataCache_ParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            SomeAcqSettingsChanged?.Invoke(this, e);
        }

        private void ApplicationService_CurrentProjectChanging(object sender, System.EventArgs e)
        {
            // Saves pending changes right away before the project switches, and stops the debounce
            // timer, which could otherwise fire after the old settings were swapped out.
            timer?.Stop();
            StoreVSJobSettings();
        }

        private void OnSettingsChanged(string propertyName)
        {
            SemProjectSettingsChanged?.Invoke(this, new global::Rendario.Applications.Perseus.Base.Types.EventArgs<string>(propertyName));
        }

        private void OnSemProjectSettingsChanged()
        {
            SemProjectSettingsChanged?.Invoke(this, new global::Rendario.Applications.Perseus.Base.Types.EventArgs<string>());
        }

        private void ApplicationService_CurrentProjectChanged(object sender, System.EventArgs e)
        {
            // Read from the injected service, not from the sender, each time a project change is
            // reported.
            currentProject = applicationService.CurrentProject;
            if (null != semProjectSettings)
            {
                // Detached from the old settings first, so edits to an object from a closed
                // project no longer start the store timer.
                semProjectSettings.PropertyChanged -= SemProjectSettings_PropertyChanged;
            }

            // With no project open the settings are dropped, but both settings-changed
            // notifications still fire below.
            if (null == currentProject)
            {
                semProjectSettings = null;
            }
            else
            {
                // Loaded per project under the plugin's guid, with the resolver passed for data
                // contract deserialization.
                semProjectSettings = configurationProvider.GetProjectData<SemProjectSettings>(PluginGuidHolder.Guid, resolver);
                if (null == semProjectSettings)
                {
                    // create default job settings if none exist.
                    semProjectSettings = new SemProjectSettings();
                    // Called before the handler is attached, so the job type chosen here for a new
                    // project is not seen as a settings change; it is called again at line 300
                    // after attaching. The estimate leaves a service that already has the job type
                    // as it is, so the settings take the service's job type before they are stored.
                    TryEstimateWhatUsecaseUserWantsToDo();
                    semProjectSettings.JobType = JobTypeService.JobType;
                    // Stored right away so the next load of this project finds settings and skips
                    // this branch.
                    configurationProvider.StoreProjectData(PluginGuidHolder.Guid, semProjectSettings);
                }
                else
                {
                    // For a project with stored settings, their saved job type is pushed to the
                    // job type service.
                    JobTypeService.JobType = semProjectSettings.JobType;
                }

                // Attached only now, so setting the job type and storing above start no store
                // timer and raise no change events.
                semProjectSettings.PropertyChanged += SemProjectSettings_PropertyChanged;
                // Runs for loaded and new projects alike; it changes the job type service only
                // when no tile layer has cached parameters.
                TryEstimateWhatUsecaseUserWantsToDo();

                if (null != microscopeManager)
                {
                    // The stage receives the new settings and their stored stage history; this is
                    // skipped when no microscope manager is injected.
                    microscopeManager.Stage.SetStageSettingsAndHistory(semProjectSettings, semProjectSettings.StageSettingsHistory);
                }
            }

            // Sent whether a project was opened or closed, with settings possibly null.
            OnSettingsChanged("SemProjectSettings");
            OnSemProjectSettingsChanged();
        }

        private void SemProjectSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Listeners hear of the edit at once, while storing waits for the timer.
            OnSettingsChanged(e.PropertyName);

            // Start on a running one-shot timer does not queue a second Elapsed, so edits made
            // before it fires are written by a single store.
            timer?.Start();
        }

        private void StoreVSJobSettings()
        {
            // Read once, as the project may close on another thread meanwhile.
            var settings = semProjectSettings;
            if (null == settings)
            {
                return;
            }

            // Writes the whole settings object, not only the property that changed.
            configurationProvider.StoreProjectData(PluginGuidHolder.Guid, settings);
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, since the timer has no synchronizing object set.
            StoreVSJobSettings();
        }
        #endregion


        #region Private Functions

        /// <summary>
        /// Returns all tile layers in the current project.
        /// </summary>
        /// <returns></returns>
        public List<ITileLayer> GetAllTileLayers()
        {
            // Tile layers for which the cache's GetParameters returns null are left out, so the
            // list holds only layers the SEM cache has parameters for.
            ILayersManagerService layersManager = Maps.LayersManagerService;
            var tileLayers = new List<ITileLayer>();

            var allLayers = layersManager.GetAllLayers();
            foreach (var item in allLayers)
            {
                if (item is ITileLayer)
                {
                    var tileLayer = item as ITileLayer;
                    var parameters = tileLayerDataCache.GetParameters(tileLayer);
                    if (null != parameters)
                    {
                        tileLayers.Add(tileLayer);
                    }
                }
            }

            return tileLayers;
        }

        public List<ITileLayer> GetSBFITileLayers()
        {
            ILayersManagerService layersManager = Maps.LayersManagerService;
            var list = new List<ITileLayer>();

            var allLayers = layersManager.GetAllLayers();
            foreach (var layer in allLayers)
            {
                if (layer is ITileLayer)
                {
                    var tileLayer = layer as ITileLayer;
                    var parameters = tileLayerDataCache.GetParameters(tileLayer);
                    // The SBFI getters select layers by the Bulk job type; a layer whose job
                    // type changes drops out of all of them.
                    if (null != parameters
                    && parameters.CurrentJobType == JobType.Bulk)
                    {
                        list.Add(tileLayer);
                    }
                }
            }

            return list;
        }

        public List<ITileLayer> GetSBFITileLayersConvenientForDebrisAnalysis()
        {
            var list = GetSBFITileLayers();
            var subList = new List<ITileLayer>();
            foreach (var layer in list)
            {
                // Keeps single-tile layers: 1 row by 1 column gives 1 and passes, while 1 by 2
                // gives 2 and is dropped.
                if (layer.Rows * layer.Columns == 1)
                {
                    subList.Add(layer);
                }
            }
            return subList;
        }

        public List<ITileLayer> GetSBFITileLayersCheckedForUsageForDebrisAnalysis()
        {
            var list = GetSBFITileLayers();
            var subList = new List<ITileLayer>();
            foreach (var layer in list)
            {
                // The list holds only layers whose GetParameters result was non-null in
                // GetSBFITileLayers; this lookup repeats that call.
                var parameters = tileLayerDataCache.GetParameters(layer);
                if (parameters.IsUsedInDebrisAnalysis)
                {
                    subList.Add(layer);
                }
            }
            return subList;
        }

        /// <summary>
        /// Returns all SBFI tile layers that is selected for acquisition.
        /// </summary>
        /// <returns></returns>
        public List<ITileLayer> GetSBFITileLayersCheckedForAcquisition()
        {
            var list = GetSBFITileLayers();
            var subList = new List<ITileLayer>();
            foreach (var layer in list)
            {
                var parameters = tileLayerDataCache.GetParameters(layer);
                // Same filter pattern as the debris-analysis getter, here on
                // IsSelectedForAcquisition.
                if (parameters.IsSelectedForAcquisition)
                {
                    subList.Add(layer);
                }
            }
            return subList;
        }


        /// <summary>
        /// Comparison for sorting by OrderInAcquisition in ascending order. Orders 2 and 5 give -3,
        /// so x sorts first; equal orders give 0.
        /// </summary>
        public int CompareTilelayersWithRespectToAcquisitionOrder(ITileLayer x, ITileLayer y)
        {
            ISemAcquisitionParametersNoExtDep xParameters = GetTilesetParameters(x);
            ISemAcquisitionParametersNoExtDep yParameters = GetTilesetParameters(y);
            return xParameters.OrderInAcquisition - yParameters.OrderInAcquisition;
        }


        public bool IsSurfaceAnalysisAreaDefined()
        {
            // True only when the settings hold surface analysis parameters and a layer with their
            // AreaGuid exists as an annotation layer.
            return null != GetSurfaceAnalysisArea(out ISurfaceAnalysisAreaParameters parameters) && parameters != null;
        }

        public void ShowOrHideSurfaceAnalysisAreaIfExists(bool show)
        {
            var layer = GetSurfaceAnalysisArea(out ISurfaceAnalysisAreaParameters parameters);
            if (null != layer && null != parameters)
            {
                // Does nothing when no area is defined or its layer cannot be found.
                layer.Visible = show;
            }
        }

        public IAnnotationLayer GetSurfaceAnalysisArea(out ISurfaceAnalysisAreaParameters parameters)
        {
            parameters = null;

            // Returns null until a project has been opened through CurrentProjectChanged, even if
            // Maps already has one open.
            if (null == currentProject || null == semProjectSettings) 
                return null;
            
            parameters = semProjectSettings?.VsJobSettings?.SurfaceAnalysisAreaParameters;
            
            if (null == parameters) 
                return null;
            
            // If the stored guid names a deleted layer or a layer that is not an annotation layer,
            // this returns null while parameters stay set; IsSurfaceAnalysisAreaDefined treats
            // that as undefined.
            return Maps.LayersManagerService.FindLayer(parameters.AreaGuid) as IAnnotationLayer;
        }

        public IAnnotationLayer CreateAnnotationLayer(ILayerGroup grp, string name, double x, double y, double r, double hfv, double vfv, double scanrot_deg)
        {
            // x, y, hfv and vfv are in meters, and r and scanrot_deg are in degrees. r goes into
            // the position's rotation and scanrot_deg into the area rotation, with no Z value. The
            // layer is tied to the reduced area manager.
            return Maps.LayersManagerService.CreateAnnotationLayer(name, grp, new Position(new Length(x, Length.LengthUnit.Meter),
                                                                new Length(y, Length.LengthUnit.Meter),
                                                                default(Length?),
                                                                new Angle(Convert.ToDouble(r), Angle.AngleUnit.Degree)),
                                                                new Angle(Convert.ToDouble(scanrot_deg), Angle.AngleUnit.Degree),
                                                                new Length(Convert.ToDouble(hfv), Length.LengthUnit.Meter),
                                                                new Length(Convert.ToDouble(vfv), Length.LengthUnit.Meter), semReducedAreaManager, false, true,false, true);
        }

        public ILayerGroup FindOrCreateCanvas(string nameGroup)
        {
            // Forwards to FindOrCreateLayerGroup with the same name.
            return FindOrCreateLayerGroup(nameGroup);
        }

        public ILayerGroup FindOrCreateLayerGroup(string nameGroup)
        {
            ILayerGroup group = null;
            // Takes the first group whose display name matches exactly, including case; later
            // groups with the same name are ignored.
            foreach (var index in Maps.LayersManagerService.GetAllLayers())
            {
                if (index is ILayerGroup && index.DisplayName == nameGroup)
                {
                    group = index as ILayerGroup;
                    break;
                }
            }

            if (null == group)
            {
                // A missing group is created with a null parent and then passed to MoveLayerBack.
                group = Maps.LayersManagerService.CreateLayerGroup(nameGroup, null, false, null);
                Maps.LayersManagerService.MoveLayerBack(group);
            }
            // Applied to found and new groups alike, so every call resets an existing group's
            // permissions to None.
            group.Permissions = LayerPermission.None;
            return group;
        }

        public void DrawPoint(ILayerGroup grp, string name, double x, double y, double radius = 1e-6)
        {
            // Drawn as an annotation whose width and height both equal radius (default 1e-6 m),
            // with no rotation. Unlike CreateAnnotationLayer, the layer is not returned.
            Maps.LayersManagerService.CreateAnnotationLayer(name, grp, new Position(new Length(x, Length.LengthUnit.Meter),
                                                                new Length(y, Length.LengthUnit.Meter),
                                                                default(Length?),
                                                                new Angle(Convert.ToDouble(0), Angle.AngleUnit.Degree)),
                                                                new Angle(0, Angle.AngleUnit.Degree),
                                                                new Length(Convert.ToDouble(radius), Length.LengthUnit.Meter),
                                                                new Length(Convert.ToDouble(radius), Length.LengthUnit.Meter), semReducedAreaManager, false, true, false, true);
        }

        public void DrawRectangle(ILayerGroup grp, string name, double x, double y, double hfv, double vfv, double scanrot_deg)
        {
            // Matches CreateAnnotationLayer with a zero position rotation, but returns nothing.
            Maps.LayersManagerService.CreateAnnotationLayer(name, grp, new Position(new Length(x, Length.LengthUnit.Meter),
                                                                new Length(y, Length.LengthUnit.Meter),
                                                                default(Length?),
                                                                new Angle(0, Angle.AngleUnit.Degree)),
                                                                new Angle(scanrot_deg, Angle.AngleUnit.Degree),
                                                                new Length(Convert.ToDouble(hfv), Length.LengthUnit.Meter),
                                                                new Length(Convert.ToDouble(vfv), Length.LengthUnit.Meter), semReducedAreaManager, false, true, false, true);
        }


        public void DeleteLayerGroups(string nameGroup)
        { 
            // This is a prefix match, so any layer, group or not, whose name starts with nameGroup
            // is deleted; "Debris" also removes "Debris2". Enumerable.Reverse buffers all layers
            // first, so deleting inside the loop leaves the enumeration intact, and later layers
            // are deleted first.
            foreach (var item in Maps.LayersManagerService.GetAllLayers().Reverse())
            {
                if (item.DisplayName.StartsWith(nameGroup))
                {
                    Maps.LayersManagerService.DeleteLayer(item);
                }
            }
        }
        #endregion


        /// <summary>
        /// Creates a new Tile layer.
        /// </summary>
        /// <param name="resolution"></param>
        /// <param name="hfw">Meter</param>
        /// <param name="position">Centerposition in the Tileset. Meter </param>
        /// <returns></returns>
        public ITileLayer CreateTileLayer(Pair<int> resolution, double hfw, AcquisitionPosition position, string name, double stageRot_deg)
        {
            // One tile (1 row by 1 column) at position.X and position.Y in meters. The stage
            // rotation goes into the position and ScanRotation_Deg into the area rotation.
            // Resolution and hfw are set on the layer after it is created.
            var creationParams = new TileLayerCreationParameters
            {
                Name = name,
                Rows = 1,
                Columns = 1,
                AreaPosition = new Position(
                    new Length(position.X, Length.LengthUnit.Meter),
                    new Length(position.Y, Length.LengthUnit.Meter),
                    default(Length?),
                    new Angle(stageRot_deg, Angle.AngleUnit.Degree)),
                AreaRotation = new Angle(position.ScanRotation_Deg, Angle.AngleUnit.Degree)
            };

            var layer = Maps.LayersManagerService.CreateNewTileLayer(creationParams);
            layer.SetScanResolution(resolution.X, resolution.Y);
            // hfw in meters is turned into the plugin's length type.
            layer.TileHfw = new Length(hfw, Length.LengthUnit.Meter).ToPluginType();
            return layer;
        }
        
        /// <summary>
        /// Copies a given tile layer. Parameters (besides name) and size are the same. The position is modified
        /// but can should be reverted by the caller method by setting the former position again.
        /// </summary>
        /// <param name="tileLayerToCopy">Source tile layer.</param>
        /// <param name="position">position of new tile layer</param>
        /// <returns></returns>
        public ITileLayer CopyAndUpdateTileLayer(ITileLayer tileLayerToCopy, Position position)
        {
            // The copy is requested with an empty name, null as the second argument, the given
            // position, the source layer's plugin guid and the default copy options.
            var tileCreationParams = new TileCopyParameters(
                                      String.Empty, 
                                      null, 
                                      position, 
                                      tileLayerToCopy.PluginGuid, 
                                      AcquisitionParameterCopyOptions.Default);

            // create a new tile layer
            var dstLayer = tileLayerCreationService.CreateCopyOfTileLayer(tileCreationParams, tileLayerToCopy);

            return dstLayer;
        }

        public ITileLayer CreateTileLayerFromTemplate(ITileSetTemplate template, AcquisitionPosition position, string name, Length? hfw, double stageRot_deg)
        {
            // Same layout as CreateTileLayer, but the template is passed in and hfw may be null.
            var creationParams = new TileLayerCreationParameters
            {
                TileSetTemplate = template,
                Name = name,
                Rows = 1,
                Columns = 1,
                AreaPosition = new Position(
                    new Length(position.X, Length.LengthUnit.Meter),
                    new Length(position.Y, Length.LengthUnit.Meter),
                    default(Length?),
                    new Angle(stageRot_deg, Angle.AngleUnit.Degree)),
                AreaRotation = new Angle(position.ScanRotation_Deg, Angle.AngleUnit.Degree),
                TileHfw = hfw
            };

            return Maps.LayersManagerService.CreateNewTileLayer(creationParams);
        }

        #region Templates

        #region Public     

        public IEnumerable<ITileSetTemplate> GetTemplatesForMode(VacuumMode mode)
        {
            // The query is deferred: it re-reads the service's templates each time it is
            // enumerated, and skips templates whose parameters are not SemAcquisitionParameters.
            return templateService.Templates.Where(x => x.PluginParametersObject is SemAcquisitionParameters).Where(x => ((SemAcquisitionParameters)x.PluginParametersObject).TemplateVacuumMode == mode);
        }

        public ITileSetTemplate GetDefaultTemplateForMode(VacuumMode vacuumMode)
        {
            var templates = SemSettingsService.Settings.TemplatesSettings.DefaultTemplates;
            // A configured default for the mode wins even if no template has its guid; null is
            // then returned with no fallback.
            if (templates.ContainsKey(vacuumMode))
            {
                return templateService.Templates.FirstOrDefault(x => x.Guid == templates[vacuumMode]);
            }

            var modeTemplates = GetTemplatesForMode(vacuumMode);
            // Fallback order: first factory template for the mode, then the first template for the
            // mode, else null. With templates [A user, B factory], B is returned.
            ITileSetTemplate modeTemplate = modeTemplates.FirstOrDefault(x => x.IsFactory);
            if (null == modeTemplate)
            {
                modeTemplate = modeTemplates.FirstOrDefault();
            }

            return modeTemplate;
        }

        public bool IsSemPluginOnline()
        {
            // Reads the static Online flag of SemMicroscopeManager, not the injected
            // microscopeManager.
            return SemMicroscopeManager.Online;
        }
        public void CreateAndAddTemplateFromTileLayer(ITileLayer tileLayer, string templateName)
        {
            // The new template is renamed before it is added. Duplicate names are not checked
            // here; IsTemplateAvailable tests for an exact display name.
            var template = templateService.CreateTemplateFromTileLayer(tileLayer);
            template.DisplayName = templateName;
            templateService.AddTemplate(template);
        }

        public bool IsTemplateAvailable(string name)
        {
            return templateService.Templates.Any(x => x.DisplayName == name);
        }
        #endregion

        #region Private
        private ITileSetTemplate GetTemplateWithName(string name)
        {
            // Null or empty names return null without searching.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            return templateService.Templates.FirstOrDefault(x => x.DisplayName == name);
        }
        private ITileSetTemplate GetDefaultTemplate()
        {
            // Returns the first template flagged IsDefault, or null if there is none.
            return templateService.Templates.FirstOrDefault(x => x.IsDefault);
        }
        #endregion
        #endregion

        public bool IsMicroscopeConnected()
        {
            if (!IsSemPluginOnline())
            {
                // SEM plugin is not initialized
                return false;
            }

            // check if it is really connected as we can access it
            return SDB.CheckIsConnected();
        }

        public bool IsMicrotomeAvailable()
        {
            if (!IsMicroscopeConnected())
            {
                return false;
            }

            if (null != microscopeManager && !microscopeManager.IsVolumeScope && microscopeManager.Slicer.IsAvailable)
            {
                return false;
            }

            try
            {
                // Any exception while reading the slicer state is logged and reported as not
                // available.
                var slicer = SDB.Microscope.OptionalDevices.Slicer;
                // Requires both availability and an actual enabled value of true.
                return slicer.IsAvailable && slicer.IsEnabled.ActualValue;
            }
            catch (Exception e)
            {
                global::Maps.LoggingService.Log.Error(this, "Microtome device not available on microscope", e);
            }

            return false;
        }

        /// <summary>
        /// Tries to set the SEM job type if the current project is "new"
        /// </summary>
        private void TryEstimateWhatUsecaseUserWantsToDo()
        {
            // Counts only tile layers with cached parameters, so a project holding only other
            // layers still counts as new and gets Bulk when a microtome is available, else
            // Mea.
            if (GetAllTileLayers().Count == 0)
            {
                JobTypeService.JobType = IsMicrotomeAvailable() ? JobType.Bulk : JobType.Mea;
            }
        }

        /// <summary>
        /// These explicit implementations give IProcessingHelperNoExtDep callers the same
        /// parameters and settings service, typed as their narrower interfaces.
        /// </summary>
        ISemAcquisitionParametersNoExtDep IProcessingHelperNoExtDep.GetTilesetParameters(ITileLayer tileLayer)
        {
            return GetTilesetParameters(tileLayer);
        }

        ISemSettingsServiceNoExtDep IProcessingHelperNoExtDep.SemSettingsService => SemSettingsService;

        /// <inheritdoc />
        public bool VsWorkflowActive
        {
            get => vsWorkflowActive;
            set
            {
                // The event fires on every set, even when the value does not change.
                vsWorkflowActive = value;
                VsWorkflowActivatedChanged?.Invoke(this, vsWorkflowActive);
            }
        }

        /// <summary>
        /// Assigned once, in the constructor.
        /// </summary>
        public IFocalReferencePlaneService FocalReferencePlaneService { get; private set; }

        #region Dispose
        /// <summary>
        /// Guards Dispose so that handlers and the timer are released only once.
        /// </summary>
        private bool disposed = false;

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);

                disposed = true;
                // Called after cleanup, so the finalizer does not run for a disposed helper.
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            // With disposing false, as when called from the finalizer, nothing is done.
            if (disposing)
            {
                this.applicationService.CurrentProjectChanging -= ApplicationService_CurrentProjectChanging;
                this.applicationService.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
                // Detaching lets the cache's event no longer reference this helper.
                tileLayerDataCache.ParametersChanged -= TileLayerDataCache_ParametersChanged;
                if (PythonScanning.SemProjectHelper == this)
                {
                    PythonScanning.SemProjectHelper = null;
                }

                if (null != timer)
                {
                    // Elapsed is detached before disposal, so any elapse after this point runs no
                    // store.
                    timer.Elapsed -= Timer_Elapsed;
                }

                timer?.Dispose();

                timer = null;
            }
        }

        /// <summary>
        /// Finalize
        /// </summary>
        ~SemProjectHelper()
        {
            // Runs only if Dispose was never called, and then passes false, so no cleanup happens.
            OnDispose(false);
        }
        #endregion
    }
}
