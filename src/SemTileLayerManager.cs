/*
 * Manages SEM tile layers for the host application. It decides which layers this plugin serves,
 * and it initialises, copies, splits and resets their acquisition parameters. It checks whether
 * the connected microscope can acquire a layer and estimates data size and acquisition time.
 * Per-layer parameters live in the layer data cache, and most calls read them from there on
 * demand. The constructor subscribes to layer-manager, application, microscope, z-stack and
 * settings events, so reset and removal of planes and layers drive task aborts, file deletion or
 * renaming, and queued cleanup. Limit objects are created lazily, cached by layer Guid under a
 * lock, and disposed on layer removal or project change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.Helpers;
using Rendario.Types;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.Plugin.SEM.API;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.Interfaces.Services.JobControl;
using Plugin.SEM.Datastructures.Enums;
using Rendario.Common.Metadata;
using LoggingService = Maps.LoggingService.Log;
using Rendario.Applications.SAL;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using ScanResolution = Rendario.Applications.SAL.ScanResolution;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Implements the tile-layer plugin contract for SEM layers. It also implements the
    /// template-manager members further down, most of which forward to the template manager. Any
    /// layer whose PluginGuid differs from this plugin's Guid is rejected or ignored by the guarded
    /// members.
    /// </summary>
    public class SemTileLayerManager : ISemTileLayerManager
    {
        #region Member Variables

        /// <summary>
        /// Source of the SEM acquisition parameters for each layer. GetParameters can return null
        /// for a layer without data, while GetOrCreateParameters creates an entry, so callers pick
        /// one depending on whether absence is acceptable.
        /// </summary>
        readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;

        readonly ISemSettingsService semSettingsService;

        readonly IJobTypeService jobTypeService;

        readonly ISemMicroscopeManager semMicroscopeManager;

        readonly IServiceLocator serviceFactory;

        readonly ILayersManagerService layerManagerService;

        readonly ReducedAreaManager semReducedAreaManager;

        readonly DataStorageSettings dataStorage;
        
        private readonly SemProcessingManager processingManager;

        private readonly ProcessingPlannerService processingPlannerService;
      
        private readonly ISemTileLayerListService tileLayerListService;

        private readonly AutofunctionsManager autofunctionsManager;

        private readonly TemplateManager templateManager;

        private readonly DataContractResolver dataContractResolver;

        private readonly ISemProjectHelper semProjectHelper;

        private readonly IFocalReferencePlaneService focalReferencePlaneService;

        private readonly IZStackBrowserService zStackService;

        private readonly IProcessingStatusService processingStatusService;

        private readonly IDispatcherService dispatcher;
    




        private readonly ITileSetTemplatesService templateService;

        // Locker to prevent race conditions when accessing the tile layer limits cache.
        private readonly object limitsCacheLocker = new object();

        // Caches tile layer limit properties so they are not newly created each time they are requested.
        private Dictionary<Guid, ISemTileLayerLimits> limitsCache = new Dictionary<Guid, ISemTileLayerLimits>();

        /// <summary>
        /// Created in the constructor from the data cache, project helper and image data service;
        /// it backs the processing-space and data-size estimates.
        /// </summary>
        readonly SpaceEstimator spaceEstimator;

        /// <summary>
        /// Created in the constructor from the data cache, project helper and microscope manager;
        /// it backs the single-tile, whole-tileset and SBFI time estimates.
        /// </summary>
        readonly ITimeEstimator timeEstimator;

        readonly ISelectionService selectionService;

        readonly IJobControlTimeEstimationService jobControlTimeEstimationService;

        /// <summary>
        /// Tileset subdirectories whose per-tile images are deleted outright when a plane is reset.
        /// </summary>
        private readonly List<TilesetSubDirs> toDelete = new List<TilesetSubDirs>()
        {
            TilesetSubDirs.ProcessedHybridInLambda
        };

        /// <summary>
        /// Tileset subdirectories whose per-tile images are kept but renamed with a ".deleted"
        /// suffix when a plane is reset.
        /// </summary>
        private readonly List<TilesetSubDirs> toRename = new List<TilesetSubDirs>()
        {
            TilesetSubDirs.Tiles,
            TilesetSubDirs.ProcessedHybrid,
            TilesetSubDirs.Processed,

        };

        #endregion // Member variables


        #region ISemTileLayerManager Members

        /// <summary>
        /// Every service is stored as given; only the microscope manager is null-checked before use
        /// here. The z-stack service, settings service, layer manager and the service locator's
        /// application service are dereferenced right away, so they must be non-null.
        /// </summary>
        public SemTileLayerManager(ISemMicroscopeManager semMicroscopeManager,
                                   IServiceLocator serviceFactory,
                                   ISemSettingsService semSettingsService,
                                   IJobTypeService jobTypeService,
                                   ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache,
                                   ILayersManagerService layerManagerService,
                                   ReducedAreaManager semReducedAreaManager,
                                   DataStorageSettings dataStorage,
                                   SemProcessingManager processingManager,
                                   ProcessingPlannerService processingPlannerService,
                                   ISemTileLayerListService tileLayerListService,
                                   ISemProjectHelper semProjectHelper,
                                   IFocalReferencePlaneService focalReferencePlaneService,
                                   TemplateManager templateManager,
                                   ITileSetTemplatesService templateService,
                                   AutofunctionsManager autofunctionsManager,
                                   IZStackBrowserService zStackService,
                                   IProcessingStatusService processingStatusService,
                                   DataContractResolver dataContractResolver,
                                   IJobControlTimeEstimationService jobControlTimeEstimationService)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.semSettingsService = semSettingsService;
            this.jobTypeService = jobTypeService;
            this.serviceFactory = serviceFactory;
            this.semMicroscopeManager = semMicroscopeManager;
            this.layerManagerService = layerManagerService;
            this.dataStorage = dataStorage;
            this.processingManager = processingManager;
            this.processingPlannerService = processingPlannerService;
            this.tileLayerListService = tileLayerListService;
            this.semProjectHelper = semProjectHelper;
            this.focalReferencePlaneService = focalReferencePlaneService;
            this.templateManager = templateManager;
            this.templateService = templateService;
            this.autofunctionsManager = autofunctionsManager;
            this.zStackService = zStackService;
            this.processingStatusService = processingStatusService;
            this.semReducedAreaManager = semReducedAreaManager;
            this.dataContractResolver = dataContractResolver;
            this.jobControlTimeEstimationService = jobControlTimeEstimationService;

            // The dispatcher and selection service are resolved from the locator, not injected
            // like the other dependencies.
            dispatcher = serviceFactory.GetService<IDispatcherService>();

            spaceEstimator = new SpaceEstimator(tileLayerDataCache, semProjectHelper,
                                                serviceFactory.GetService<IImageDataService>());

            timeEstimator = new TimeEstimator(tileLayerDataCache, semProjectHelper, semMicroscopeManager);

            // These subscriptions route layer resets, additions and removals, and plane resets to
            // the handlers below. That is how on-disk data and queued tasks stay in step with the
            // layer list.
            layerManagerService.TileLayerReset += LayerManagerService_TileLayerReset;
            layerManagerService.LayerAdded += LayerManagerService_LayerAdded;
            layerManagerService.LayerBeingRemoved += LayerManagerService_LayerBeingRemoved;
            layerManagerService.LayerRemoved += LayerManagerService_LayerRemoved;
            layerManagerService.TileLayerPlaneReset += LayerManagerService_TileLayerPlaneReset;

            var applicationService = serviceFactory.GetService<IApplicationService>();
            // Limits are disposed before the project switches and layers are re-fixed after it, so
            // the two handlers are registered as a pair.
            applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
            selectionService = serviceFactory.GetService<ISelectionService>();

            // Axis availability and connection changes both raise AcquisitionConditionChanged, so
            // listeners can re-run CanBeAcquired. Without a microscope manager no such events are
            // hooked.
            if (semMicroscopeManager != null)
            {
                semMicroscopeManager.AvailableAxesChanged += (o, e) => OnAcquisitionConditionChanged();
                semMicroscopeManager.ConnectionStateChanged += (o, e) => OnAcquisitionConditionChanged();
            }
            zStackService.PlanesResetFinished += ZStackService_PlanesResetFinished;
            semSettingsService.Settings.PropertyChanged += Settings_PropertyChanged;
        }

        /// <summary>
        /// Runs after the z-stack service has reset a set of planes. It marks the matching
        /// processing plane infos as deleted and unprocessed, then queues cleanup tasks.
        /// Reprocessing tasks are queued only if some plane had been processed or was being
        /// processed.
        /// </summary>
        private void ZStackService_PlanesResetFinished(object sender, EventArgs<ITileLayer> e)
        {
            var acquisitionParameters = this.semProjectHelper.GetTilesetParameters(e.Data);
            // Filter on plane index; since the loop below does not change PlaneIndex,
            // re-enumerating this lazy query yields the same planes each time.
            var planes = acquisitionParameters.ProcessingParameters.PlaneInfos.Values
                .Where(x => zStackService.RelatedPlanes.Contains(x.PlaneIndex));
            int maps = 1;
            // Must be evaluated before the loop clears the flags; afterwards it would always be
            // false and the hybrid abort, cleanup and neighbour reprocessing would never be
            // queued.
            bool anyPlaneProcessed = planes.Any(x => x.IsProcessed || x.IsBeingProcessed);
            foreach (var plane in planes)
            {
                plane.IsProcessed = false;
                plane.IsBeingProcessed = false;
                plane.IsDeleted = true;
            }
            processingPlannerService.EnqueueTasksForLastCutOnceMoreIfNeeded(e.Data, false, false);
            processingStatusService.TriggerSemPlaneInfoChanged(planes, e.Data);

            // The map index is the first related plane index divided by the energy level count,
            // using integer division. For example, with 3 energy levels and first related plane 7,
            // maps is 2. With no energy levels it stays 1.
            if (acquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
            {
                maps = zStackService.RelatedPlanes.First() / acquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels;
            }
            LoggingService.Trace(this, $"Enqueuing LiveTracker plane cleanup task for {e.Data.DisplayName}.");
            processingPlannerService.EnqueueTaskForLiveTrackerPlaneCleanup(e.Data, maps);
            if (anyPlaneProcessed)
            {
                // Amira precomputation is suspended before the hybrid file generation is aborted
                // and cleanup and neighbour reprocessing are queued.
                acquisitionParameters.ProcessingParameters.AmiraPrecomputeSuspended = true;
                LoggingService.Trace(this, $"Aborting hybrid file generation for {e.Data.DisplayName}.");
                processingPlannerService.AbortHybridFileGeneration(e.Data);
                LoggingService.Trace(this, $"Enqueuing plane cleanup task for {e.Data.DisplayName}.");
                processingPlannerService.EnqueueTaskForPlaneCleanup(e.Data, maps);
                LoggingService.Trace(this, $"Enqueuing tasks for neighbor reprocessing for {e.Data.DisplayName}.");
                processingPlannerService.EnqueueTasksForNeighborsReprocessing(e.Data, maps);
            }
        }

        /// <summary>
        /// Handles a reset of a single plane by walking every column, row and channel of the layer.
        /// For each tile it deletes files in the toDelete folders and renames files in the toRename
        /// folders to keep them as ".deleted" copies.
        /// </summary>
        private void LayerManagerService_TileLayerPlaneReset(object sender, TileLayerPlaneEventArgs e)
        {
            if (e.TileLayer !=null)
            {
                var parameters = this.semProjectHelper.GetTilesetParameters(e.TileLayer);
                int map = 0;
                int plane = -1;
                // The flat plane index is split into map and plane within the map. With 2 energy
                // levels and e.Plane 5, map is 2 and plane is 1. Without energy levels, map stays
                // 0 and plane stays -1.
                if (parameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
                {
                    map = e.Plane / parameters.MeaSettings.NumberOfUsedEnergyLevels;
                    plane = e.Plane % parameters.MeaSettings.NumberOfUsedEnergyLevels;
                }
                for (int column = 0; column < e.TileLayer.Columns; column++)
                {
                    for (int row = 0; row < e.TileLayer.Rows; row++)
                    {
                        for (int ch = 0; ch < e.TileLayer.ChannelDefinitions.Count; ch++)
                        {
                            //DELETE
                            foreach(var directory in toDelete)
                            {
                                // GetImagePath yields a sequence of paths for one tile, channel
                                // and folder, which may be empty.
                                var files = this.dataStorage.GetImagePath(e.TileLayer.DisplayName, directory, map, plane,
                                   parameters.MeaSettings.NumberOfUsedEnergyLevels, ch, column, row);
                                foreach (var f in files)
                                {
                                    // File.Delete does not throw when the file is absent, so paths
                                    // without a file are tolerated here.
                                    File.Delete(f);
                                }
                                // Aggregate without a seed throws on an empty sequence, so the log
                                // line is only built when at least one path was returned.
                                if (files.Any())
                                {
                                    LoggingService.Info(this, "Deleted files: " + files.Aggregate((current, next) => current + ", " + next));
                                }
                            }
                            //RENAME
                            foreach (var directory in toRename)
                            {
                                var files = this.dataStorage.GetImagePath(e.TileLayer.DisplayName, directory, map, plane,
                                   parameters.MeaSettings.NumberOfUsedEnergyLevels, ch, column, row);
                                foreach (var f in files)
                                {
                                    var deletedFile = f + ".deleted";
                                    // An earlier ".deleted" copy is removed first because
                                    // File.Move throws if the destination already exists. The
                                    // Exists check skips paths that have no current file.
                                    if (File.Exists(f)) { 
                                        File.Delete(deletedFile);
                                        File.Move(f, deletedFile);
                                    }
                                }
                                if (files.Any())
                                {
                                    LoggingService.Info(this, "Renamed files: " + files.Aggregate((current, next) => current + ", " + next) + " to .deleted");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a change of the Instrument setting raises AcquisitionConditionChanged; other
        /// setting changes are ignored here.
        /// </summary>
        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ISemAppSettings.Instrument))
            {
                OnAcquisitionConditionChanged();
            }
        }

        /// <summary>
        /// Get SEM Manager plugin Guid
        /// </summary>
        public Guid PluginGuid => PluginGuidHolder.Guid;

        /// <summary>
        /// For newly added layers served by this plugin, it repairs autofunction definitions and
        /// reduced areas and starts watching reduced areas for autofocus. Layers of other plugins
        /// and non-tile layers are left alone.
        /// </summary>
        private void LayerManagerService_LayerAdded(object sender, LayerEventArgs e)
        {
            if (e.Layer is ITileLayer)
            {
                var tileLayer = e.Layer as ITileLayer;
                var serviceSupported = CanServe(tileLayer);
                if (serviceSupported)
                {
                    FixListOfAutofuctionsDefinition(tileLayer);
                    semReducedAreaManager.FixReducedAreaForData_CreateIfNot(tileLayer);
                    semReducedAreaManager.FixPositionOfAllReducedAreasAfterCreationFromTemplate(tileLayer);
                    semReducedAreaManager.WatchReducedAreasForAF(tileLayer);
                    FixJobTypeBasedOnActualUsecaseSelection(tileLayer);
                }
            }
        }

        /// <summary>
        /// Runs before a layer is removed. Running tasks are aborted first, then a tileset cleanup
        /// task is queued for data still owned by this layer.
        /// </summary>
        private void LayerManagerService_LayerBeingRemoved(object sender, LayerEventArgs e)
        {
            var layer = e.Layer as ITileLayer;
            if (layer != null && layer.PluginGuid == this.PluginGuid)
            {
                this.RemoveProcessingTasks(layer); // Bug 2329801
                this.TryRemovePluginDataUsedByAmira(layer);
            }
        }

        /// <summary>
        /// Runs after removal. It deletes the remaining plugin data, drops the layer's job from the
        /// queue, and removes and disposes its cached limits under the same lock GetLimits uses.
        /// </summary>
        private void LayerManagerService_LayerRemoved(object sender, LayerEventArgs e)
        {
            var layer = e.Layer as ITileLayer;
            if (layer != null && layer.PluginGuid == this.PluginGuid)
            {
                this.TryRemovePluginDataNotUsedByAmira(layer);
                this.AutomaticallyRemoveTilelayerFromJobQueue(layer);
                lock (this.limitsCacheLocker)
                {
                    if (this.limitsCache.ContainsKey(e.Layer.Guid))
                    {
                        var limit = this.limitsCache[e.Layer.Guid];
                        this.limitsCache.Remove(e.Layer.Guid);
                        limit.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Disposes and clears every cached limit under the lock, so no limit built for a layer of
        /// the outgoing project is returned after the switch.
        /// </summary>
        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            lock (this.limitsCacheLocker)
            {
                foreach (var limit in this.limitsCache)
                {
                    limit.Value.Dispose();
                }

                this.limitsCache.Clear();
            }
        }
        /// <summary>
        /// After a project is loaded, each served tile layer is brought up to date: autofunction
        /// definitions, reduced areas and their visibility, plane infos, and the legacy acquisition
        /// order. The active template is then set from the resulting state.
        /// </summary>
        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            foreach (ITileLayer layer in this.layerManagerService.GetAllLayers().Where(x => x is ITileLayer && CanServe((ITileLayer)x)))
            {
                FixListOfAutofuctionsDefinition(layer);
                semReducedAreaManager.WatchReducedAreasForAF(layer);
                semReducedAreaManager.FixReducedAreaForData_CreateIfNot(layer);
                semReducedAreaManager.UpdateReducedAreaVisisbilityIfNeeded(layer);
                this.FixSemPlaneInfosIfNeeded(layer);
                this.UpgradeAcquisitionOrderIfNeeded(layer);
            }
            templateManager.SetActiveTemplateAccordingToCurrentState();
        }

        /// <summary>
        /// Converts the acquisition order stored in the obsolete VsAcquisitionParameters into the
        /// layer's TileAcquisitionOrder. The AcquisitionOrderIsUpgraded flag makes this a one-time
        /// step per layer, so later user changes to the layer's order are not overwritten.
        /// </summary>
        private void UpgradeAcquisitionOrderIfNeeded(ITileLayer tileLayer)
        {
            var parameters = this.tileLayerDataCache.GetParameters(tileLayer);

            if (parameters != null)
            {
                #pragma warning disable 612  // obsolete member VsAcquisitionParameters
                if (parameters.VsAcquisitionParameters != null)
                {
                    var vsAcquisitionParameters = parameters.VsAcquisitionParameters as VsAcquisitionParameters;
                    if (vsAcquisitionParameters != null && !vsAcquisitionParameters.AcquisitionOrderIsUpgraded)
                    {
                        tileLayer.TileAcquisitionOrder = this.ToTileAcquisitionOrder(vsAcquisitionParameters.AcquisitionOrder);
                        vsAcquisitionParameters.AcquisitionOrderIsUpgraded = true;
                    }
                }
                #pragma warning restore 612
            }
        }

        /// <summary>
        /// Maps the legacy order enum onto the layer's order enum. Any value not listed explicitly,
        /// including ColumnAndReverse itself, becomes ColumnAndReverse.
        /// </summary>
        private TileAcquisitionOrder ToTileAcquisitionOrder(AcquisitionOrder acquisitionOrder)
        {
            switch (acquisitionOrder)
            {
                case AcquisitionOrder.RowAndAlternate:
                    return TileAcquisitionOrder.RowAndAlternate;
                case AcquisitionOrder.RowAndReverse:
                    return TileAcquisitionOrder.RowAndReverse;
                case AcquisitionOrder.ColumnAndAlternate:
                    return TileAcquisitionOrder.ColumnAndAlternate;
                default:
                    return TileAcquisitionOrder.ColumnAndReverse;
            }
        }

        /// <summary>
        /// Layers without cached parameters are skipped; otherwise the plane info repair is left to
        /// ProcessingHelpers.
        /// </summary>
        private void FixSemPlaneInfosIfNeeded(ITileLayer tileLayer)
        {
            var parameters = this.tileLayerDataCache.GetParameters(tileLayer);
            if (parameters != null)
            {
                ProcessingHelpers.FixPlaneInfos(tileLayer, parameters);
            }
        }

        /// <summary>
        /// Drops the job queued for this layer, if one exists, through the tile layer list service.
        /// A null layer or a missing list service makes this a no-op.
        /// </summary>
        private void AutomaticallyRemoveTilelayerFromJobQueue(ITileLayer tilelayer)
        {
            if (tilelayer == null || this.tileLayerListService == null)
            {
                return;
            }
            LoggingService.Info(this, $"Automatically Remove Tilelayer From JobQueue: {tilelayer.DisplayName}");

            var relatedJob = this.tileLayerListService.FindExistingJobForLayer(tilelayer);
            if (relatedJob != null)
            {
                this.tileLayerListService.TileLayerJobRemoved(relatedJob);
            }
        }

        /// <summary>
        /// Deletes in the plugin data store directory all data for the tile layer
        /// </summary>
        /// <param name="tileLayer"></param>
        public void DeleteProcessedData(ITileLayer tileLayer)
        {
            // Order matters: running tasks are aborted before a cleanup task is queued and files
            // are deleted, so no task writes new output into folders being cleared. Unlike the two
            // Try helpers, the .info deletion is not wrapped in a catch, so its IO errors reach
            // the caller.
            this.RemoveProcessingTasks(tileLayer);
            this.TryRemovePluginDataUsedByAmira(tileLayer);
            RemoveAllLayersDataFilesForAmira(tileLayer);
            this.TryRemovePluginDataNotUsedByAmira(tileLayer);
        }

        /// <summary>
        /// Handles a whole-layer reset for served layers that have parameters. It clears acquired
        /// state and data, restores single-plane defaults, and aligns the layer's job type with the
        /// current one.
        /// </summary>
        private void LayerManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
        {
            // BUG 19405: remove acquired tiles
            SemAcquisitionParameters sem = this.tileLayerDataCache.GetParameters(e.TileLayer);
            if (this.CanServe(e.TileLayer) && sem != null)
            {
                // After a reset the layer may only be moved or repositioned.
                e.TileLayer.Permissions = LayerPermission.AllowMoveReposition;
                // Remove tiles and RemoveProcessingAndTilesTasks
                sem.ResetAcquisition();
                // Same order as DeleteProcessedData: abort tasks, queue cleanup, delete .info flag
                // files, then remove the remaining data.
                this.RemoveProcessingTasks(e.TileLayer); // Bug 2329801
                this.TryRemovePluginDataUsedByAmira(e.TileLayer);
                RemoveAllLayersDataFilesForAmira(e.TileLayer);
                this.TryRemovePluginDataNotUsedByAmira(e.TileLayer);
                // Not set by reader
                FixTileLayer(e.TileLayer);

                //Fix job type consistency
                if (jobTypeService != null && sem.CurrentJobType != jobTypeService.JobType)
                {
                    sem.MeaSettings.SwitchMeaSettingsToCustom();
                    // Do not reload the template because we want to keep it, 
                    // but we set the param so that the tileAreas are validated according to the latest usecase.
                    // And the isMapsTileset is turned off.
                    jobTypeService.UpdateTileLayerToJobType(e.TileLayer, jobTypeService.JobType, sem.CurrentJobType != jobTypeService.JobType);
                }

                this.tileLayerListService?.NotifyTileLayerReset();
            } 
        }

        /// <summary>
        /// Restores single-plane defaults: one plane, no plane infos, every plane index at 0, and
        /// zero spacing and first-plane distance. It is used after reset, copy and split.
        /// </summary>
        private void FixTileLayer(ITileLayer tileLayer)
        {
            // Fixes properties which are not in the SEM plugin settings and missed from the project.

            tileLayer.Planes = 1;
            tileLayer.PlaneInfos.Clear();
            tileLayer.FirstPlaneIndex = 0;
            tileLayer.ReferencePlaneIndex = 0;
            tileLayer.DisplayPlaneIndex = 0;
            tileLayer.PlaneSpacing = default(Base.Types.Length).ToPluginType();
            tileLayer.FirstPlaneDistance = default(Base.Types.Length).ToPluginType();
        }

        /// <summary>
        /// Exceptions from the data storage are caught so that a failing delete does not escape
        /// into the event handler that triggered it.
        /// </summary>
        private void TryRemovePluginData(ITileLayer tileLayer)
        {
            if (tileLayer != null)
            {
                try
                {
                    this.dataStorage?.RemoveAllTilesetPluginData(tileLayer);
                }
                catch
                {
                    // Do not throw up plugin callbacks.
                }
            }
        }

        /// <summary>
        /// Deletes only the *.info files in the ProcessedHybridInLambda folder of the tileset;
        /// other files there are left for the cleanup task. A missing folder is skipped.
        /// </summary>
        private void RemoveAllLayersDataFilesForAmira(ITileLayer tileLayer)
        {
            var flaggerFilesFolderPath = new DirectoryInfo(dataStorage.GetTilesetSubDirPath(tileLayer,
                    TilesetSubDirs.ProcessedHybridInLambda, VsVersion.Vs15));
            if (flaggerFilesFolderPath.Exists)
            {
                foreach (var fileInfo in flaggerFilesFolderPath.EnumerateFiles(@"*.info"))
                {
                    fileInfo.Delete();
                }
            }
        }

        /// <summary>
        /// Removes the tileset data that Amira processing does not use, right away. Exceptions are
        /// caught so they do not leave the calling event handler.
        /// </summary>
        private void TryRemovePluginDataNotUsedByAmira(ITileLayer tileLayer)
        {
            if (tileLayer != null)
            {
                try
                {
                    this.dataStorage?.RemoveAllTilesetPluginDataNotUsedByAmira(tileLayer);
                }
                catch
                {
                    // Do not throw up plugin callbacks.
                }
            }
        }

        /// <summary>
        /// AbortTasksForTileLayerAsync is started without awaiting, so the abort may still be
        /// running when the caller continues.
        /// </summary>
        private void RemoveProcessingTasks(ITileLayer tileLayer)
        {
            if (tileLayer == null || this.processingManager == null)
            {
                return;
            }

            this.processingManager.AbortTasksForTileLayerAsync(tileLayer);
        }

        /// <summary>
        /// The Amira-related data is not deleted directly; a tileset cleanup task is queued with
        /// the processing planner. The guard requires a processing manager although the planner
        /// does the work.
        /// </summary>
        private void TryRemovePluginDataUsedByAmira(ITileLayer tileLayer)
        {
            if (tileLayer == null || this.processingManager == null)
            {
                return;
            }
            var sem = this.tileLayerDataCache.GetParameters(tileLayer);
            // Layers without SEM parameters, and Maps tilesets, are skipped.
            if (sem == null || sem.IsMapsTileset)
            {
                // Do not try to delete data belonging to non-SEM tilesets (e.g. MAPS light microscope tilelayer or navigation image).
                return;
            }

            this.processingPlannerService.EnqueueTaskForTilesetCleanup(tileLayer);
        }

        /// <summary>
        /// True only when a microscope manager exists and reports a connection.
        /// </summary>
        private bool MicroscopeAvailable => semMicroscopeManager != null && semMicroscopeManager.IsConnected;

        /// <summary>
        /// Is the plugin able to serve specified tile layer (true) or not (false)
        /// </summary>
        /// <param name="layer">Layer to serve</param>
        /// <returns></returns>
        public virtual bool CanServe(ITileLayer layer)
        {
            // A null layer yields a null Guid, which never equals PluginGuid, so null is not
            // served.
            return layer?.PluginGuid == PluginGuid;
        }

        /// <summary>
        /// Only base alignment is reported as possible; every other alignment type returns false.
        /// </summary>
        public bool CanAlign(AlignmentType alignmentType, ITileLayer layer)
        {
            if (alignmentType == AlignmentType.Base)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the acquisition preconditions in a fixed order and stops at the first failure, with
        /// a message in reasonWhyNot. The order is: microscope connected, parameters present,
        /// interpolated focus points valid, beam type, detectors, stage axes, scan rotation, beam
        /// mode, focus-stack limits, then external validations. On success reasonWhyNot stays
        /// empty.
        /// </summary>
        public bool CanBeAcquired(ITileLayer tileSet, out string reasonWhyNot)
        {
            reasonWhyNot = string.Empty;

            if (!MicroscopeAvailable)
            {
                reasonWhyNot = "Microscope not available.";
                return false;
            }

            var sem = tileLayerDataCache.GetParameters(tileSet);
            if (sem == null)
            {
                reasonWhyNot = "No acquisition parameters available for the layer.";
                return false;
            }
            
            if (!IsWDPointSets(tileSet))
            {
                reasonWhyNot = "One or more interpolated focus points has not been set.";
                return false;
            }

            if (!CheckBeamType(tileSet))
            {
                reasonWhyNot = $"Tile set requires beam type {sem.BeamType}, which is not available in the microscope.";
                return false;
            }

            if (!CheckQuadDetectors(tileSet, out var unavailableDetectors))
            {
                reasonWhyNot = $"Tile set requires unavailable or unsupported detector(s): {unavailableDetectors}";
                return false;
            }

            // The message lists the unavailable axes in X, Y, R order and switches to plural when
            // a separator was added. For example, X and R unavailable gives "Axes X, R required
            // for the acquisition are locked or not available."
            if (!CheckAxes(tileSet, out var unavailableAxes))
            {
                var unavailableAxesStr = new StringBuilder();
                var multipleAxes = false;
                if (unavailableAxes.HasFlag(StageAxisMask.XAxis))
                {
                    unavailableAxesStr.Append(StageAxis.X);
                }
                if (unavailableAxes.HasFlag(StageAxisMask.YAxis))
                {
                    if (unavailableAxesStr.Length > 0)
                    {
                        unavailableAxesStr.Append(", ");
                        multipleAxes = true;
                    }
                    unavailableAxesStr.Append(StageAxis.Y);
                }
                if (unavailableAxes.HasFlag(StageAxisMask.RotationAxis))
                {
                    if (unavailableAxesStr.Length > 0)
                    {
                        unavailableAxesStr.Append(", ");
                        multipleAxes = true;
                    }
                    unavailableAxesStr.Append(StageAxis.R);
                }
                reasonWhyNot =
                    $"The tile set cannot be acquired. {(multipleAxes ? "Axes" : "Axis")} {unavailableAxesStr} required for the acquisition {(multipleAxes ? "are" : "is")} locked or not available.";
                return false;
            }
            
            if (!CheckScanRotation(tileSet))
            {
                reasonWhyNot =
                    $"The tile set cannot be acquired. It requires the scan rotation angle {tileSet.ScanRotation.ToBaseType().Degrees}°. The angle cannot be set.";
                return false;
            }

            {
                //BUG19873 - Server and proxy donot throw RegionException when Custom beam mode is selected.
                //This custom beam mode has been removed from BeamMode enum and from microscope service (as separate method).
                //since this bug has been fixed in the microscope service, after an update we want to prevent use of custom beam mode, displaying proper message.
                if (!CheckBeamMode(tileSet))
                {
                    var beamMode = sem.VsAcquisitionParameters?.BeamMode;
                    reasonWhyNot = $"The tile set cannot be acquired. It requires beam mode '{beamMode}', which is not available in the microscope.";
                    return false;
                }

                // Focus-stack limits: without a focus strategy or autofocus, both top and bottom
                // planes must be set. With one, the total depth must lie between 1 nm and 2 mm. In
                // both cases the plane count must be 2 to 100.
                if (sem.IsFocusStackEnabled)
                {
                    if (!sem.FocusSettings.FocusStackingData.IsFocusStrategyOrAutoFocusSelected)
                    {
                        if (sem.FocusSettings.FocusStackingData.TopFocusPlane == Length.Empty || sem.FocusSettings.FocusStackingData.BottomFocusPlane == Length.Empty)
                        {
                            reasonWhyNot = "Focus stack top and bottom planes must be set!";
                            return false;
                        }
                    }

                    if (sem.FocusSettings.FocusStackingData.IsFocusStrategyOrAutoFocusSelected)
                    {
                        if (sem.FocusSettings.FocusStackingData.TotalStackDepth < Length.FromNanometers(1) || sem.FocusSettings.FocusStackingData.TotalStackDepth > Length.FromMillimeters(2))
                        {
                            reasonWhyNot = "Focus stack total depth must be between  2 mm";
                            return false;
                        }
                    }

                    if (sem.FocusSettings.FocusStackingData.NumberOfPlanes < 2 || sem.FocusSettings.FocusStackingData.NumberOfPlanes > 100)
                    {
                        reasonWhyNot = "Focus stack must have between 2 and 100 planes";
                        return false;
                    }
                }

                // Each registered external validation can veto acquisition; the first refusal ends
                // the loop and its reason, passed back through the ref argument, becomes the
                // message.
                string validationReason = null;
                var validations = SemApi.Current.ExternalTileSetValidationService.Validations;
                foreach (var validation in validations)
                {
                    if (!validation.CanAcquire(tileSet.Guid, ref validationReason))
                    {
                        reasonWhyNot = validationReason;
                        return false;
                    }
                }

                return true;
            }
        }

        public bool CanBeExported(ITileLayer layer)
        {
            // We accept all layers for export.
            return true;
        }

        /// <summary>
        /// Splitting is refused as soon as one dependent manager that depends on this plugin and
        /// serves the layer says the layer cannot be split. With no such managers the answer is
        /// true.
        /// </summary>
        public bool CanBeSplit(ITileLayer layer)
        {
            var dependentManagers = serviceFactory.GetServices<IDependentTileLayerManager>();
            foreach (var service in dependentManagers)
            {
                if (service.DependsOn(this.PluginGuid))
                {
                    if (service.CanServe(layer))
                    {
                        if (!service.CanBeSplit(layer))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only the AutofocusWithInterpolationFocus strategy requires valid interpolation data; any
        /// other strategy, or no focus settings, passes. The parameters must exist, since sem is
        /// dereferenced without a check; CanBeAcquired checks for null before calling this.
        /// </summary>
        public bool IsWDPointSets(ITileLayer layer)
        {
            SemAcquisitionParameters sem = tileLayerDataCache.GetParameters(layer);

            IFocusSettings focusSettings = null;
            if (sem.FocusSettings != null)
            {
                if (sem.FocusSettings.CurrentFocusStrategy == FocusStrategy.AutofocusWithInterpolationFocus)
                {
                    focusSettings = sem.FocusSettings;
                }
            }

            return focusSettings == null || focusSettings.FocusInterpolationData.AreValid;
        }

        public bool IsStitchingSupported(ITileLayer layer)
        {
            //SEM's stitching does not support MAPS. It does have its own mapping but that is handled differently
            //in the main program, this just prevents the Stitch menu shortcut / option from showing.
            var sem = this.tileLayerDataCache.GetParameters(layer);
            // Stitching is offered only for layers with parameters, at most one used energy level,
            // and a job type other than Bulk.
            if (sem == null ||
                sem.MeaSettings.NumberOfUsedEnergyLevels > 1 ||
                sem.CurrentJobType == JobType.Bulk) 
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects missing stage axes as flags and returns true only when none are missing.
        /// Without a microscope manager, every axis is reported missing.
        /// </summary>
        public bool CheckAxes(ITileLayer tileLayer, out StageAxisMask unavailableAxes)
        {
            if (this.semMicroscopeManager == null)
            {
                unavailableAxes = StageAxisMask.All;
                return false;
            }
            unavailableAxes = StageAxisMask.None;

            if (!this.semMicroscopeManager.AvailableAxes.HasFlag(StageAxisMask.XAxis))
            {
                unavailableAxes = unavailableAxes | StageAxisMask.XAxis;
            }
            if (!this.semMicroscopeManager.AvailableAxes.HasFlag(StageAxisMask.YAxis))
            {
                unavailableAxes = unavailableAxes | StageAxisMask.YAxis;
            }
            // An unavailable rotation axis counts as missing only when the layer needs a specific
            // R. In that case the stage must already sit within the configured precision of that
            // R. A layer without an R origin accepts a locked rotation axis.
            if (!this.semMicroscopeManager.AvailableAxes.HasFlag(StageAxisMask.RotationAxis))
            {
                if (tileLayer.Origin.R.HasValue)
                {
                    if (!this.semMicroscopeManager.CurrentStagePosition.R.HasValue)
                    {
                        LoggingService.Warning(this, "Tool R axis is null");
                        unavailableAxes = unavailableAxes | StageAxisMask.RotationAxis;
                    }
                    else {
                        // A difference above 180 degrees is measured the short way round. For
                        // origin R 5 degrees and stage R 355 degrees, the raw difference 350
                        // degrees becomes 10 degrees before comparison with RPrecision_deg.
                        double currentR = Math.Abs(tileLayer.Origin.R.Value.Radians -
                                            this.semMicroscopeManager.CurrentStagePosition.R.Value.Radians);
                        // round to [0; 360) so we test only the absolute value of the difference
                        if (currentR > Math.PI)
                        {
                            currentR = Math.PI * 2 - currentR;
                        }
                        var precision = new Rendario.Types.Angle(semSettingsService.Settings.Stage.RPrecision_deg, AngleUnit.Degrees);
                        if (currentR > precision.GetValue(AngleUnit.Radians))
                        {
                            LoggingService.Warning(this,
                                $"Required R: {tileLayer.Origin.R}, actual R: {this.semMicroscopeManager.CurrentStagePosition.R}");
                            unavailableAxes = unavailableAxes | StageAxisMask.RotationAxis;
                        }
                    }
                }
            }

            return (unavailableAxes == StageAxisMask.None);
        }

        /// <summary>
        /// Compares the layer's scan rotation with the microscope's current value for the layer's
        /// beam type. Without scan rotation for that beam the target is 0 degrees. The check passes
        /// if the two differ by no more than ScanRotationPrecision_deg, or if the microscope can
        /// set scan rotation for that beam. A null microscope manager fails the check.
        /// </summary>
        public bool CheckScanRotation(ITileLayer tileLayer)
        {
            if (this.semMicroscopeManager == null)
            {
                return false;
            }

            // Beam type does presently not change in the middle of acquisition, so just use the selected beam type.
            var beamType = tileLayerDataCache.GetParameters(tileLayer).BeamType;
            double targetScanRotationDeg = 0; // Set it to zero in case the target beam type does not have rotation available
            if (this.semMicroscopeManager.GetScanRotationAvailable(beamType))
            {
                targetScanRotationDeg = semMicroscopeManager.GetScanRotationDeg(beamType);
            }

            // For example, a layer rotated 30 degrees against a target of 0 with a precision of
            // 0.5 degrees fails the angle test, and passes only if scan rotation is controllable.
            double currentScanRotationRad = Math.Abs(tileLayer.ScanRotation.Radians -
                                                     new Rendario.Types.Angle(targetScanRotationDeg, AngleUnit.Degrees)
                                                         .GetValue(AngleUnit.Radians));
            // BUG #18227, #18260: moved the value to the config file shared with the FMA.
            var precision = new Rendario.Types.Angle(semSettingsService.Settings.Stage.ScanRotationPrecision_deg, AngleUnit.Degrees);
            return (currentScanRotationRad <= precision.GetValue(AngleUnit.Radians) ||
                    this.semMicroscopeManager.GetScanRotationControllable(beamType));
        }

        /// <summary>
        /// The beam mode is checked only for electron-beam layers that store a beam mode, have
        /// UseBeamMode set, and run on an instrument that can change beam mode. Every other case
        /// returns true.
        /// </summary>
        public bool CheckBeamMode(ITileLayer tileLayer)
        {
            SemAcquisitionParameters sem = tileLayerDataCache.GetParameters(tileLayer);
            if (sem != null && sem.VsAcquisitionParameters != null)
            {
                if (sem.BeamType == Rendario.Common.Metadata.BeamType.Electron)
                {
                    if (sem.VsAcquisitionParameters.BeamMode.HasValue && sem.VsAcquisitionParameters.UseBeamMode && semSettingsService.Settings.Instrument.CanChangeBeamMode)
                    {
                        return this.semMicroscopeManager.IsElectronBeamModeAvailable(sem.VsAcquisitionParameters.BeamMode.Value);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Check beam type availability.
        /// </summary>
        /// <param name="tileLayer">Layer to be checked.</param>
        /// <returns>True if a beam is available, false otherwise.</returns>
        public bool CheckBeamType(ITileLayer tileLayer)
        {
            SemAcquisitionParameters sem = tileLayerDataCache.GetParameters(tileLayer);
            // Layers without parameters pass. The microscope manager is used without a null check,
            // so callers must have one; CanBeAcquired ensures this through MicroscopeAvailable.
            return sem == null || this.semMicroscopeManager.AvailableBeams.Contains(sem.BeamType);
        }


        /// <summary>
        /// Builds a comma-separated list of detector types for enabled quads whose detector is
        /// unavailable, for example "BSD, ETD". It returns true only when nothing was appended,
        /// which includes layers without VS parameters.
        /// </summary>
        public bool CheckQuadDetectors(ITileLayer tileLayer, out string reasonWhyNot)
        {
            reasonWhyNot = null;
            SemAcquisitionParameters sem = tileLayerDataCache.GetParameters(tileLayer);
            if (sem?.VsAcquisitionParameters != null)
            {
                // Outside Bulk jobs the first BSD quad may always be used; in Bulk jobs only when
                // the instrument reports EDT as available in SBFI.
                var useBsdQ0 = sem.CurrentJobType != JobType.Bulk || semSettingsService.Settings.Instrument.IsEdtAvailableInSbfi; // In SBFI, we can use multi-bsd only if EDT can be used.
                var runningInSbfiMode = sem.CurrentJobType == JobType.Bulk;

                foreach (var quad in sem.VsAcquisitionParameters.Quads)
                {
                    if (quad.Enabled && quad.Detector != null && 
                        !DetectorHelper.CheckDetectorAvailability(semMicroscopeManager, sem.BeamType, quad.Detector, useBsdQ0, runningInSbfiMode))
                    {
                        if (!string.IsNullOrEmpty(reasonWhyNot))
                        {
                            reasonWhyNot += ", ";
                        }
                        reasonWhyNot += quad.Detector.DetType;
                    }
                }
            }
            return (reasonWhyNot == null);
        }

        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            this.semMicroscopeManager.ApplyMicroscopeSettings(tileLayer);
        }

        /// <summary>
        /// Requires cached parameters for served layers, since IsMapsTileset is read without a null
        /// check.
        /// </summary>
        public bool CanBeSparse(ITileLayer layer)
        {
            return CanServe(layer) && this.tileLayerDataCache.GetParameters(layer).IsMapsTileset;
        }

        public bool CanReacquireTiles(ITileLayer layer)
        {
            return true;
        }

        /// <summary>
        /// Selected layers are outlined in lime, others in yellow.
        /// </summary>
        public Color GetOutlineColor(ITileLayer layer)
        {
            if (layer.IsSelected)
            {
                return Color.Lime;
            }
            return Color.Yellow;
        }

        public event EventHandler<OutlineEventArgs> OutlineColorChanged;
        public event EventHandler SomeTilesetTimeEstimationChanged;

        public event EventHandler AcquisitionConditionChanged;

        public event EventHandler<bool> CanCreateTilesetChanged;

        private void OnAcquisitionConditionChanged()
        {
            AcquisitionConditionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The handler is read into a local before the null check, so an unsubscription between the
        /// check and the call cannot cause a null invocation.
        /// </summary>
        private void OnOutlineColorChanged(ITileLayer layer)
        {
            var copy = this.OutlineColorChanged;
            if (copy != null)
            {
                Color newValue = this.GetOutlineColor(layer);
                copy(this, new OutlineEventArgs(layer, newValue));
            }
        }

        /// <summary>
        /// Initialize tileset's data by default.
        /// </summary>
        /// <param name="layer">Tile set to be initialized</param>
        /// <returns>True: Layer created and recognized, False: Layer not created</returns>
        public virtual bool OnCreateNewTileLayer(ITileLayer layer, ITileSetTemplate template)
        {
            if (layer.PluginGuid != this.PluginGuid)
            {
                return false;
            }
            
            layer.PixelFormat = System.Windows.Media.PixelFormats.Gray8;

            var sem = tileLayerDataCache.GetOrCreateParameters(layer);

            sem.CurrentJobType = jobTypeService?.JobType ?? JobType.Mea;

            // Parameter changes are forwarded as the layer's AcquisitionParameterChanged event,
            // with the layer as sender.
            sem.PropertyChanged += (sender, args) =>
                layer.AcquisitionParameterChanged?.Invoke(layer, args);

            if (MicroscopeAvailable)
            {
                sem.BeamType = semMicroscopeManager.CurrentBeamType;
                sem.DwellTime = semMicroscopeManager.Acquisition.GetDwellTime(sem.BeamType).ToRendarioType();
                sem.MeaSettings.ReferenceNumberOfFrames =
                    (int) semMicroscopeManager.Acquisition.GetNumberOfFrames(sem.BeamType);
                sem.ScanResolution = semMicroscopeManager.Acquisition.GetScanResolution(sem.BeamType);
                layer.SetScanResolution(sem.ScanResolution.Width, sem.ScanResolution.Height);
                if (Length.Empty == layer.TileHfw.ToBaseType())
                {
                    layer.TileHfw = semMicroscopeManager.CurrentFov.Width;
                }
            }
            else
            {
                sem.BeamType = Rendario.Common.Metadata.BeamType.Electron;
                // Offline defaults: electron beam, 768 by 512 pixels, and a 100 micrometre field
                // width when the layer has none.
                sem.ScanResolution = new ScanResolution(768, 512); // Default value
                layer.SetScanResolution(sem.ScanResolution.Width, sem.ScanResolution.Height);
                if (Length.Empty == layer.TileHfw.ToBaseType())
                {
                    layer.TileHfw = Length.FromMicrometers(100).ToPluginType();
                }
            }

            // Display intensity ranges follow the pixel depth; with the Gray8 format set above the
            // range becomes 0 to 255.
            foreach (var channelDefinition in layer.ChannelDefinitions)
            {
                // Improve default settings
                if (layer.PixelFormat.BitsPerPixel == 16)
                {
                    // 16 bit
                    channelDefinition.UserMinPixelIntensity = 0;
                    channelDefinition.UserMaxPixelIntensity = UInt16.MaxValue;
                }
                else
                {
                    // 8 bit
                    channelDefinition.UserMinPixelIntensity = 0;
                    channelDefinition.UserMaxPixelIntensity = byte.MaxValue;
                }
            }
            return true;
        }

        /// <summary>
        /// Get limits for the specified layer
        /// </summary>
        /// <param name="layer">Layer to get limits</param>
        /// <returns>
        /// Limits or
        /// Null: No data for the layer, but the plugin can serve it.
        /// Limits have to reside in the cache when data storage is deleted.
        /// </returns>
        public ITileLayerLimits GetLimits(ITileLayer layer)
        {
            ISemTileLayerLimits limits = null;
            if (layer != null)
            {
                // The parameters may be null here; they are passed into the new limits as they
                // are.
                var sem = tileLayerDataCache.GetParameters(layer);
                lock (this.limitsCacheLocker)
                {
                    // Create limits if they do not exist.
                    if (!limitsCache.TryGetValue(layer.Guid, out limits))
                    {
                        if (semMicroscopeManager != null)
                        {
                            limits = new SemTileLayerLimits(layer, semMicroscopeManager, sem);
                            limitsCache.Add(layer.Guid, limits);
                        }
                        // No microscope and limit not in the cache => no limits are available.
                    }
                }
            }
            return limits;
        }

        /// <summary>
        /// Computes the tileset's total width and height from columns, rows, tile field width and
        /// overlaps. The tile height is derived from the field width and the layer's scan
        /// resolution aspect ratio. Without a layer field width and without a connected microscope
        /// there is no size.
        /// </summary>
        public SizeLength? GetSize(ITileLayer layer)
        {
            // try to count it from current layer definition.
            layer.GetScanResolution(out int scanResolutionWidth, out int scanResolutionHeight);
            Length hfw;
            if (layer.TileHfw.ToBaseType() != Length.Empty)
            {
                hfw = layer.TileHfw.ToBaseType();
            }
            else if (MicroscopeAvailable)
            {
                hfw = semMicroscopeManager.Hfw;
            }
            else
            {
                return null;
            }
            // For example, a 100 micrometre field width at 768 by 512 pixels gives a tile height
            // of about 66.7 micrometres.
            var vfw = hfw * scanResolutionHeight / scanResolutionWidth;

            var width = StagePositioning.GetTotalSize(layer.Columns, hfw.ToRendarioType(),
                layer.HorizontalOverlap.ToRendarioType());
            var height = StagePositioning.GetTotalSize(layer.Rows, vfw.ToRendarioType(),
                layer.VerticalOverlap.ToRendarioType());
            var imageSize = new SizeLength(width.ToBaseType(), height.ToBaseType());
            return imageSize;
        }

        /// <summary>
        /// Calculate tile set size(s) for template (list).
        /// Used by template combo box.
        /// </summary>
        /// <param name="template">Tile set template. This parameter is mandatory.</param>
        /// <returns></returns>
        public SizeLength? CalculateTileLayerTemplateSize(ITileSetTemplate template)
        {
            var layer = template.TileLayer;
            var hfw = layer.TileHfw.ToRendarioType();

            if (hfw != Rendario.Types.Length.Empty)
            {
                hfw = layer.TileHfw.ToRendarioType();
            }
            else if (MicroscopeAvailable)
            {
                hfw = semMicroscopeManager.Hfw.ToRendarioType();
            }
            else
            {
                return null;
            }
            layer.GetScanResolution(out var scanResolutionWidth, out var scanResolutionHeight);

            var templateParameters = template.PluginParametersObject as SemAcquisitionParameters;
            var vfw = hfw * templateParameters.ScanResolution.Height / templateParameters.ScanResolution.Width;

            var width = StagePositioning.GetTotalSize(layer.Columns, hfw, layer.HorizontalOverlap.ToRendarioType());
            var height = StagePositioning.GetTotalSize(layer.Rows, vfw, layer.VerticalOverlap.ToRendarioType());

            return new SizeLength(width.ToBaseType(), height.ToBaseType());
        }

        /// <summary>
        /// Get display name of the tile set plugin.
        /// </summary>
        public virtual string DisplayName => @"SEM Tile Set";

        /// <summary>
        /// Default name for a new tile layer.
        /// </summary>
        public virtual string TileLayerDefaultName => "SEM Tile Set";

        /// <summary>
        /// Is plugin supporting stage rotation
        /// </summary>
        public bool IsStageRotationSupported => true;

        /// <summary>
        /// Is plugin supporting stage rotation
        /// </summary>
        public bool IsScanRotationSupported => true;

        /// <summary>
        /// Is plugin supporting tileset publisher
        /// </summary>
        public bool IsUserCreatable => true;

        /// <summary>
        /// Can create new tileset
        /// </summary>
        public bool CanCreateTileset => true;

        public TimeSpan CriticalTileAcquisitionTime
        {
            // Reading tolerates missing settings and yields a zero TimeSpan; writing requires the
            // settings object to exist.
            get { return semSettingsService.Settings?.Acquisition.CriticalTileAcquisitionTime ?? default; }
            set { semSettingsService.Settings.Acquisition.CriticalTileAcquisitionTime = value; }
        }

        public bool DisplayCriticalAcquisitionTimeWarning
        {
            get { return semSettingsService.Settings?.Acquisition.DisplayCriticalAcquisitionTimeWarning ?? false; }
            set { semSettingsService.Settings.Acquisition.DisplayCriticalAcquisitionTimeWarning = value; }
        }

        /// <summary>
        /// Import grid nad set tile layer (optional)
        /// </summary>
        /// <param name="layer">Layer to be initialized</param>
        /// <param name="template">Source PluginParametersObject</param>
        /// <returns>True: Layer created and recognized, False: Layer not recognized</returns>
        public virtual bool OnImportGrid(ITileLayer layer, ITileSetTemplate template)
        {
            return layer.PluginGuid == PluginGuid;
        }


        /// <summary>
        /// Copy grid and pluginData to destLayer
        /// </summary>
        /// <param name="srcLayer">Source SEM layer</param>
        /// <param name="destLayer">Destination SEM layer</param>
        /// <returns>True: Copy is allowed processed</returns>
        public virtual bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer)
        {
            // Can only handle own data
            if (srcLayer.PluginGuid != PluginGuid)
            {
                return false;
            }

            var sourceParameters = tileLayerDataCache.GetParameters(srcLayer);
            var targetParameters = tileLayerDataCache.GetOrCreateParameters(destLayer);
            targetParameters.CopyFrom(sourceParameters);
            targetParameters.CurrentJobType = sourceParameters.CurrentJobType;
            
            semReducedAreaManager.FixReducedAreaGuids(srcLayer, sourceParameters, destLayer, targetParameters);
            destLayer.SetScanResolution(sourceParameters.ScanResolution.Width, sourceParameters.ScanResolution.Height);
            // A copied layer without dwell time takes the microscope's current value for its beam
            // type; without a microscope manager it stays null.
            if (targetParameters.DwellTime == null)
            {
                if (semMicroscopeManager != null)
                {
                    targetParameters.DwellTime = semMicroscopeManager.Acquisition.GetDwellTime(targetParameters.BeamType).ToRendarioType();
                }
            }

            // Don't copy processing parameters, as this might cause trouble 
            // because of NeedsAmiraProcessing being set to true, while nothing was acquired yet
            // -> BUG 13332: Copying a Tileset retains the processing when acquiring the new tileset.
            targetParameters.ProcessingParameters.ResetProcessing(true);
            targetParameters.ProcessingParameters.ResetAcquisition();
            // Plane settings are reset to single-plane defaults after the parameters are copied.
            this.FixTileLayer(destLayer);

            targetParameters.PropertyChanged += (sender, args) =>
                destLayer.AcquisitionParameterChanged?.Invoke(destLayer, args);

            // External copy handlers run last, after the destination parameters and layer are
            // complete.
            foreach (var copyHandler in SemApi.Current.ExternalActionService.GetExternalTileSetCopyHandlers())
            {
                copyHandler.Copy(srcLayer, destLayer);
            }
            return true;
        }

        /// <summary>
        /// Nothing is stored unless both the source and the target project already hold SEM
        /// parameters for the layers. Only the target parameters, after their reduced-area Guids
        /// are repaired, are written back.
        /// </summary>
        public virtual void OnExportLayer(ITileLayer sourceLayer, ITileLayer targetLayer, IConfigurationProvider targetProjectConfigurationProvider)
        {
            var sourceSemAcquisitionParameters = tileLayerDataCache.GetParameters(sourceLayer);
            var targetSemAcquisitionParameters =
                targetProjectConfigurationProvider.GetLayerData<SemAcquisitionParameters>(PluginGuid, targetLayer);

            if (sourceSemAcquisitionParameters == null || targetSemAcquisitionParameters == null)
            {
                return;
            }

            semReducedAreaManager.FixReducedAreaGuids(sourceLayer, sourceSemAcquisitionParameters, targetLayer, targetSemAcquisitionParameters);
            targetProjectConfigurationProvider.StoreLayerData(PluginGuid, targetLayer,
                targetSemAcquisitionParameters);
        }

        /// <summary>
        /// Split tile set channels into multi-layer
        /// </summary>
        /// <param name="source">Tile set to be split</param>
        /// <param name="targets">Destination set</param>
        public void OnSplitChannels(ITileLayer source, ITileLayer[] targets)
        {
            var semSourceParameters = tileLayerDataCache.GetParameters(source);
            int selectedQuadIndex = -1;
            foreach (var layer in targets)
            {
                bool quadFound = false;
                var sem = tileLayerDataCache.GetOrCreateParameters(layer);
                sem.CopyFrom(semSourceParameters);
                sem.CurrentJobType = semSourceParameters.CurrentJobType;
                sem.HfwCorrectionMultiplier = semSourceParameters.HfwCorrectionMultiplier;
                sem.ScanRotationCorrectionOffset = semSourceParameters.ScanRotationCorrectionOffset;
                // For example, with enabled quads 0, 2 and 3 and three targets, they keep quad 0,
                // 2 and 3 respectively. A fourth target would end with every quad disabled.
                for (int i = 0; i < sem.VsAcquisitionParameters.Quads.Count; i++)
                {
                    if (sem.VsAcquisitionParameters.Quads[i].Enabled && i>selectedQuadIndex && !quadFound)
                    {
                        selectedQuadIndex = i;
                        quadFound = true;
                    }
                    else
                    {
                        sem.VsAcquisitionParameters.Quads[i].Enabled = false;
                    }
                }
                semReducedAreaManager.FixReducedAreaGuids(source, semSourceParameters, layer, sem);
                layer.SetScanResolution(semSourceParameters.ScanResolution.Width, semSourceParameters.ScanResolution.Height);
                FixTileLayer(layer);
            }
        }

        public bool ClearOnDisplayPlaneChange(ITileLayer layer)
        {
            return false;
        }

        #endregion

        #region ITileSetTemplateManager Members

        public bool CanServe(ITileSetTemplate template)
        {
            return templateManager.CanServe(template);
        }

        public bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template)
        {
            return templateManager.CanApplyTemplateOn(tileLayer, template);
        }

        public bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            return templateManager.OnCreateTemplate(tileLayer, template);
        }

        public bool OnUpdateTemplate(ITileSetTemplate targetTemplate, ITileSetTemplate sourcetemplate)
        {
            return false;
        }

        public List<ITileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> factoryTemplateCreation)
        {
            return templateManager.CreateFactoryTemplates(mode, factoryTemplateCreation);
        }

        public bool OnLoadTemplate(ITileSetTemplate template)
        {
            return templateManager.OnLoadTemplate(template);
        }

        public bool OnSaveTemplate(ITileSetTemplate template)
        {
            return templateManager.OnSaveTemplate(template);
        }

        /// <summary>
        /// Creates a layer from a template of this plugin; both layers must belong to it and the
        /// template must carry parameters.
        /// </summary>
        public bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != this.PluginGuid ||
                template.TileLayer.PluginGuid != this.PluginGuid || template.PluginParametersObject == null)
            {
                return false;
            }

            var acqParams = this.tileLayerDataCache.GetOrCreateParameters(tileLayer);

            // The template is applied before the job type is set, so the job type reflects the
            // current service value and not the template's stored one.
            ApplyTemplate(tileLayer, template);

            // #ENG-1668: the following is called after a template is loaded to ensure that the template has 
            //            the maps/sbfi mode already resolved ('currentJobType must not be none').
            acqParams.CurrentJobType = this.jobTypeService?.JobType ?? JobType.Mea;

            // Bulk jobs need at least one energy level, so zero or negative counts are raised to
            // 1.
            if ((this.jobTypeService?.JobType == JobType.Bulk) &&
                  (acqParams.MeaSettings.NumberOfEnergyLevels <= 0) )
            {
                acqParams.MeaSettings.NumberOfEnergyLevels = 1;
            }


            if (acqParams.DwellTime == null)
            {
                if (semMicroscopeManager != null)
                {
                    acqParams.DwellTime = semMicroscopeManager.Acquisition.GetDwellTime(acqParams.BeamType).ToRendarioType();
                }
            }

            // This call was also present in older versions but was missing in v2.9 and raised 
            //  a bug in v2.10 about the acquisition order - read the dictionnary format and convert it to the new enum based one.
            UpgradeAcquisitionOrderIfNeeded(tileLayer);
            return true;
         }

        private void ApplyTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            templateManager.ApplyTemplate(tileLayer, template);
        }

        public bool OnApplyTileLayer(ITileLayer tileLayer, ITileSetTemplate template)
        {
            return templateManager.OnApplyTilesetToTemplate(tileLayer, template);
        }

        /// <summary>
        /// Bulk layers report an SBFI mode derived from beam type and template vacuum mode; all
        /// others report the beam type name. The layer must have parameters.
        /// </summary>
        public string GetModeForTileLayer(ITileLayer layerAdapter)
        {
            var semParameters = tileLayerDataCache.GetParameters(layerAdapter);

            if (semParameters.CurrentJobType == JobType.Bulk)
            {
                return SemMicroscopeManager.GetSBFIModeForVacuumMode(semParameters.BeamType, semParameters.TemplateVacuumMode);
            }
            else
            {
                return semParameters.BeamType.ToString();
            }
        }

        /// <summary>
        /// Adjusts a requested preview placement to what the plugin supports. Rotation is moved
        /// between layer and stage, and the position is rotated to compensate. Both support
        /// properties return true, so only PreferScanRotationForCreate changes the result here.
        /// </summary>
        public PreviewTileLayerCreationParameters GetValidTileLayerCreationParameters(PreviewTileLayerCreationParameters parameters)
        {
            var x = parameters.X;
            var y = parameters.Y;
            var layerRotation = parameters.LayerRotation;
            var stageRotation = parameters.StageRotation;

            if (!IsStageRotationSupported)
            {
                var result = CompensateLocationWithoutStageR(parameters.X, parameters.Y, parameters.StageRotation);
                x = result.X.Value;
                y = result.Y.Value;
                if (IsScanRotationSupported)
                {
                    layerRotation = new Angle(parameters.LayerRotation.Degrees + parameters.StageRotation.Degrees, Angle.AngleUnit.Degrees);
                }
                else
                {
                    layerRotation = new Angle(0.0, Angle.AngleUnit.Degrees);
                }
            }
            else if (!IsScanRotationSupported)
            {
                layerRotation = Angle.FromDegrees(0);
            }
            else if (!semSettingsService.Settings.PreferScanRotationForCreate)
            {
                layerRotation = Angle.FromDegrees(0);
                var result = CompensateLocationWithoutStageR(parameters.X, parameters.Y, -parameters.LayerRotation);
                x = result.X.Value;
                y = result.Y.Value;
                stageRotation = new Angle(parameters.LayerRotation.Degrees + parameters.StageRotation.Degrees,
                                              Angle.AngleUnit.Degrees);
            }

            return new PreviewTileLayerCreationParameters(x, y, layerRotation, parameters.Width, parameters.Height, stageRotation);
        }

        /// <summary>
        /// Rotates the position about the origin with a WPF Matrix, in micrometres. For example,
        /// (10, 0) rotated by 90 degrees becomes (0, 10). The result has no Z and zero R.
        /// </summary>
        private Position CompensateLocationWithoutStageR(Length x, Length y, Angle stageRotation)
        {
            var point = new Point(x.Micrometers, y.Micrometers);
            Matrix m = new Matrix();
            m.Rotate(stageRotation.Degrees);
            point = m.Transform(point);
            return new Position(new Length(point.X, Length.LengthUnit.Micrometer),
                new Length(point.Y, Length.LengthUnit.Micrometer),
                Length.Empty, Angle.FromDegrees(0), Angle.Empty, Angle.Empty);
        }

        #endregion //ITileSetTemplateManager

        #region Autofunctions related code

        /// <summary>
        /// Autofunction definitions are only rebuilt while the layer has no acquired tiles. The
        /// reduced areas that back existing definitions are recreated in every case.
        /// </summary>
        private void FixListOfAutofuctionsDefinition(ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                return;
            }
            LoggingService.Trace(this, $"FixListOfAutofuctionsDefinition  Tilelayer: {tileLayer.DisplayName}");

            // GetOrCreateParameters makes sure a parameters object exists even for layers loaded
            // without one.
            var parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            
            if (!tileLayer.HasAcquiredTiles)
            {
                CreateOrUpdateAfDefinitions(parameters);
            }

            // Even if the current acquisition has already started and we have no ability to chage current Afs,
            // we still need to re-read and create ReducedAreaPlugin-based AF definitions from the tileset.
            if (parameters.AutofunctionsDefinitions.Count > 0)
            {
                autofunctionsManager.CreateReducedAreasIfNotPresent(tileLayer, parameters.AutofunctionsDefinitions);
            }
        }

        /// <summary>
        /// The definitions are updated for the parameters' current job type; the final argument is
        /// passed as true.
        /// </summary>
        private void CreateOrUpdateAfDefinitions(SemAcquisitionParameters parameters)
        {
            this.autofunctionsManager.CreateOrUpdateAFSettings(parameters.AutofunctionsDefinitions, parameters.CurrentJobType, true);
        }

        #endregion

        #region UsecaseBasedAF

        /// <summary>
        /// Null layers and a missing job type service end the call early; otherwise only the layer
        /// name is logged.
        /// </summary>
        private void FixJobTypeBasedOnActualUsecaseSelection(ITileLayer tilelayer)
        {
            if (tilelayer == null || this.jobTypeService == null)
            {
                return;
            }

            LoggingService.Info(this, "FixJobTypeBasedOnActualUsecaseSelection  Tilelayer: " + tilelayer.DisplayName);
        }

        #endregion
        #region Processing
        /// <summary>
        /// Throws NotSupportedException for layers this plugin does not serve.
        /// </summary>
        public long ComputeSpaceNeededForProcessingService(ITileLayer layer)
        {
            this.ThrowIfNotSupported(layer);
            return this.spaceEstimator.ComputeSpaceNeededForProcessingService(layer);
        }
        #endregion

        #region Estimation Stuff

        /// <summary>
        /// Estimates dataSize including pyramids
        /// </summary>
        public async Task<DataSize> EstimateDataSizeAsync(ITileLayer layer, CancellationToken cancellationToken)
        {
            this.ThrowIfNotSupported(layer);
            var channels = this.NumberOfChannelsToEstimate(layer);

            var dataSize =
                await EstimateDataSize(layer, cancellationToken, channels);
            var acquiredSize = dataSize.Acquired;
            var wholeSize = dataSize.Total;

            // now add pyramid data size
            var pyramidDataSize =
                await layerManagerService.EstimatePyramidDataSize(layer, cancellationToken, channels);
            acquiredSize += pyramidDataSize.Acquired;
            wholeSize += pyramidDataSize.Total;

            // now add external plugin estimates
            var externalSize = GetExternalSizeEstimate(layer);

            acquiredSize += externalSize.Acquired;
            wholeSize += externalSize.Total;

            // The third component of the returned size is set to 0.
            return new DataSize(acquiredSize, wholeSize, 0);
        }

        /// <summary>
        /// Adds up the space estimates of every registered external disk-space estimator; with none
        /// registered the result is zero.
        /// </summary>
        private DataSize GetExternalSizeEstimate(ITileLayer tileLayer)
        {
            var size = new DataSize(0L, 0L, 0L);
            foreach (var externalDiskSpaceEstimation in SemApi.Current.ExternalDiskSpaceEstimationService.GetExternalDiskSpaceEstimations())
            {
                size += externalDiskSpaceEstimation.GetSpaceEstimation(tileLayer);
            }

            return size;
        }

        /// <summary>
        /// Runs on the thread pool. It stores a new estimate only when a queued job exists for the
        /// layer; otherwise nothing is recorded.
        /// </summary>
        public async Task EstimateTimeNeededAsync(ITileLayer layer)
        {
            this.ThrowIfNotSupported(layer);
            await Task.Run(() =>
            {
                var job = this.tileLayerListService.FindExistingJobForLayer(layer);
                if (job != null)
                {
                    var timeSpan = this.EstimateTilesetAcquisitionTime(layer);
                    jobControlTimeEstimationService.SetTimeEstimation(job.Guid, timeSpan);
                }
            });
        }

        private async Task<DataSize> EstimateDataSize(ITileLayer layer, CancellationToken cancellationToken, int? channelsToProcess = null)
        {
            this.ThrowIfNotSupported(layer);

            return await this.spaceEstimator.EstimateDataSize(layer, cancellationToken, channelsToProcess).ConfigureAwait(false);
        }

        public TimeSpan EstimateSBFITotalAcquisitionTime()
        {
            var seconds = this.timeEstimator.EstimateTotalSBFIAcquisitionTime();
            return TimeSpan.FromSeconds((double)seconds);
        }

        /// <summary>
        /// SomeTilesetTimeEstimationChanged is raised on every call, even if the value did not
        /// change.
        /// </summary>
        public TimeSpan EstimateSingleTileAcquisitionTime(ITileLayer layer)
        {
            this.ThrowIfNotSupported(layer);
            var seconds = this.timeEstimator.EstimateSingleTileAcquisitionTime(layer.Guid);
            var estimation = TimeSpan.FromSeconds(seconds);
            SomeTilesetTimeEstimationChanged?.Invoke(this, EventArgs.Empty);
            return estimation;
        }

        private TimeSpan EstimateTilesetAcquisitionTime(ITileLayer tileLayer)
        {
            this.ThrowIfNotSupported(tileLayer);
            var seconds = this.timeEstimator.EstimateTotalTilesetAcquisitionTime(tileLayer.Guid);
            return TimeSpan.FromSeconds((double)seconds);
        }

        private void ThrowIfNotSupported(ITileLayer layer)
        {
            if (!this.CanServe(layer))
            {
                throw new NotSupportedException("Only supports SEM platforms.");
            }
        }

        /// <summary>
        /// Registration is reported only for layers whose job type is Mea. The layer must have
        /// parameters.
        /// </summary>
        public bool IsRegistrationSupported(ITileLayer tileLayer)
        {
            // Registration is supported for MAPS-based tile sets only.
            var semParams = tileLayerDataCache.GetParameters(tileLayer);
            var isMaps = semParams.CurrentJobType == JobType.Mea;
            return isMaps;
        }

        public void HandleTilesDeQueuedByUser(List<(int Row, int Col)> tileRowCols, ITileLayer tileLayer)
        {
            // Previously, we marked stitched rectangles to force their reprocessing because of intermediate files deletion.
            // With the new architecture, we can use the more efficient targetted processing
        }

        /// <summary>
        /// Counts channels minus those whose metadata has an "Element" key. For example, five
        /// channels with two such channels give three.
        /// </summary>
        private int NumberOfChannelsToEstimate(ITileLayer tileLayer)
        {
            var numberOfChannels = tileLayer.ChannelDefinitions.Count;

            const string ElementMetadata = "Element";
            foreach (var channelDefinition in tileLayer.ChannelDefinitions)
            {
                if (channelDefinition.Metadata != null && channelDefinition.Metadata.ContainsKey(ElementMetadata))
                {
                    // One channel of STEM-CL based EDS.
                    numberOfChannels--;
                }
            }

            return numberOfChannels;
        }

        #endregion
    }
}
