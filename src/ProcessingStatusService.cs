/*
 * Tracks which planes of SEM tile layers are being processed by listening to events of the
 * processing manager, the selection service and the current project. Each task progress event is
 * mapped to a window of planes around the task's highest plane. Those planes' IsProcessed and
 * IsBeingProcessed flags are set from the task's state and its place among a cut's tasks, and
 * SemPlaneInfoChanged is raised. For the selected layer, ProcessingPlanesRanges is then rebuilt as
 * runs of consecutive planes in progress. Selecting a layer or a change in availability reloads or
 * clears those ranges, and changes to the selected layer, the ranges and the availability and
 * loading flags are announced through PropertyChanged. Loaded tasks and task state changes of the
 * current project go to a watcher that answers IsBeingProcessed queries; the async form first
 * waits until processing is available and not loading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System.Runtime.CompilerServices;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.EventArgs;
using Plugin.SEM.Model.Project;
using BraroTec.ProcessingService.TaskDefinitions;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Events;
using BraroTec.ProcessingService.TaskDefinitions.Utils;
using EventArgs = System.EventArgs;
using TaskState = Maps.Plugins.Interfaces.Services.TaskState;
using Utils = BraroTec.ProcessingService.TaskDefinitions.Utils.StackIndex;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class ProcessingStatusService : IProcessingStatusService, INotifyPropertyChanged
    {
        private readonly object processingInfoLock = new object();
        /// <summary>
        /// Guards writes of IsProcessingAvailable and IsProcessingLoading and the combined check of
        /// both at the start of AwaitProcessingIsAvailableAndNotLoading, so that check reads the
        /// pair consistently with the setters.
        /// </summary>
        private readonly object availabilityLock = new object();
        /// <summary>
        /// Serializes plane status updates from task events with range reloads; C# locks are
        /// reentrant, so Reload can take it again while the availability handler already holds it
        /// on the same thread.
        /// </summary>
        private readonly object propertiesUpdateLock = new object();

        private readonly IProcessingManagerService processingManagerService;
        private readonly ILayersManagerService layersManagerService;
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly ISemProjectHelper semProjectHelper;
        private readonly ISelectionService selectionService;
        /// <summary>
        /// Holds the per-layer task state that TasksLoaded and TaskStateChanged feed and that
        /// IsBeingProcessed reads; it also owns the TileLayerProcessingChanged event.
        /// </summary>
        private readonly TileLayerProcessingWatcherFiltered tileLayerProcessingWatcher;

        /// <summary>
        /// Starts out as an empty list from ResetAll; UpdateProcessingPlanesRanges passes it to
        /// SequenceEqual, which throws on null, so it must never be null.
        /// </summary>
        private IEnumerable<Limits<int>> processingPlanesRanges;
        private ITileLayer selectedTileLayer;
        private bool isProcessingAvailable;
        private bool isProcessingLoading;


        public ProcessingStatusService(
            IProcessingManagerService processingManagerService,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, 
            ILayersManagerService layersManagerService,
            ISemProjectHelper semProjectHelper,
            ISelectionService selectionService)
        {
            this.processingManagerService = processingManagerService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.layersManagerService = layersManagerService;
            this.semProjectHelper = semProjectHelper;
            this.selectionService = selectionService;

            tileLayerProcessingWatcher = new TileLayerProcessingWatcherFiltered();

            // ResetAll runs first so ProcessingPlanesRanges is an empty list before
            // UpdateCurrentLayer sets the layer and Reload compares ranges against it;
            // subscriptions come last so no handler runs before the fields are set.
            ResetAll();
            UpdateCurrentLayer();
            SetSubscription(true);
        }

        private void UpdateCurrentLayer()
        {
            // A current layer that is not a tile layer gives null; if that differs from the stored
            // layer the setter runs Reload, which skips a null layer and so leaves the ranges as
            // they are while processing is available.
            SelectedTileLayer = this.selectionService.CurrentLayer as ITileLayer;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PlaneStatusUpdateEventArgs> SemPlaneInfoChanged;

        /// <summary>
        /// Add and remove go straight to the watcher's event, so subscribers are invoked by the
        /// watcher and receive whatever sender it passes.
        /// </summary>
        public event EventHandler<IReadOnlyList<ILayerProcessingStatus>> TileLayerProcessingChanged
        {
            add => this.tileLayerProcessingWatcher.TileLayerProcessingChanged += value;
            remove => this.tileLayerProcessingWatcher.TileLayerProcessingChanged -= value;
        }

        public IEnumerable<Limits<int>> ProcessingPlanesRanges
        {
            get => this.processingPlanesRanges;
            set
            {
                // The comparison is by reference, so any new collection raises PropertyChanged
                // even when it holds the same ranges.
                if (value != this.processingPlanesRanges)
                {
                    this.processingPlanesRanges = value;
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Lets other code raise SemPlaneInfoChanged with its own plane infos and layer, the same
        /// event the task handler raises after updating plane flags.
        /// </summary>
        public void TriggerSemPlaneInfoChanged(IEnumerable<ISemPlaneInfo> semPlaneInfos, ITileLayer tileLayer)
        {
            SemPlaneInfoChanged?.Invoke(this, new PlaneStatusUpdateEventArgs(semPlaneInfos, tileLayer));
        }

        public ITileLayer SelectedTileLayer
        {
            get => this.selectedTileLayer;
            private set
            {
                if (value != this.selectedTileLayer)
                {
                    this.selectedTileLayer = value;
                    // Reload runs before the notification, so when listeners learn of the new
                    // layer its ranges have already been recomputed, provided processing is
                    // available.
                    this.Reload();
                    OnPropertyChanged();
                }
            }
        }

        public bool IsProcessingAvailable
        {
            get => this.isProcessingAvailable;
            private set
            {
                if (value != this.isProcessingAvailable)
                {
                    // The lock covers only the write; PropertyChanged is raised outside it so
                    // handlers do not run while holding availabilityLock.
                    lock (availabilityLock)
                    {
                        this.isProcessingAvailable = value;
                    }
                    OnPropertyChanged();
                }
            }
        }

        public bool IsProcessingLoading
        {
            get => this.isProcessingLoading;
            private set
            {
                if (value != this.isProcessingLoading)
                {
                    lock (availabilityLock)
                    {
                        this.isProcessingLoading = value;
                    }
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Both branches name the same seven handlers and must stay in step, or a handler would
        /// stay attached after unsubscribing.
        /// </summary>
        private void SetSubscription(bool trueToSubscribe)
        {
            if (trueToSubscribe)
            {
                this.processingManagerService.AvailabilityChanged += ProcessingManagerService_AvailabilityChanged;
                this.processingManagerService.TaskProcessingChanged += ProcessingManagerService_TaskProcessingChanged;
                this.processingManagerService.LoadingStatusChanged += ProcessingManagerService_LoadingStatusChanged;
                this.processingManagerService.TasksLoaded += ProcessingManagerService_TasksLoaded;
                this.processingManagerService.TaskStateChanged += ProcessingManagerService_TaskStateChanged;
                this.semProjectHelper.ApplicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
                this.selectionService.CurrentLayerChanged += SelectionService_CurrentLayerChanged;
            }
            else
            {
                this.processingManagerService.AvailabilityChanged -= ProcessingManagerService_AvailabilityChanged;
                this.processingManagerService.TaskProcessingChanged -= ProcessingManagerService_TaskProcessingChanged;
                this.processingManagerService.LoadingStatusChanged -= ProcessingManagerService_LoadingStatusChanged;
                this.processingManagerService.TasksLoaded -= ProcessingManagerService_TasksLoaded;
                this.processingManagerService.TaskStateChanged -= ProcessingManagerService_TaskStateChanged;
                this.semProjectHelper.ApplicationService.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
                this.selectionService.CurrentLayerChanged -= SelectionService_CurrentLayerChanged;
            }
        }

        private void ProcessingManagerService_TaskStateChanged(object sender, TaskEventArgs e)
        {
            // Only tasks whose grouping tag parses into a project and layer GUID, with the project
            // being the current one, reach the watcher; all others are dropped.
            if (this.processingManagerService.TryParseTag(e.TaskInfo.GroupingTag, out var projectGuid, out var layerGuid) &&
                this.semProjectHelper?.CurrentProject?.Guid == projectGuid)
            {
                this.tileLayerProcessingWatcher.TaskInfoChanged(e.TaskInfo, projectGuid, layerGuid);
            }
        }

        private void ProcessingManagerService_TasksLoaded(object sender, IList<TaskInfo> e)
        {
            var currentProjectGuid = this.semProjectHelper?.CurrentProject?.Guid;

            // Null tasks, unparsable tags and tasks of other projects become null and are filtered
            // out, leaving (task, project GUID, layer GUID) tuples; without AsOrdered, PLINQ does
            // not keep the input order in the list.
            var processingTasks = e
                .AsParallel()
                .Select(t =>
                {
                    if (t == null) return null;
                    if (this.processingManagerService.TryParseTag(t.GroupingTag, out var projectGuid,
                            out var layerGuid))
                    {
                        if (projectGuid == currentProjectGuid)
                        {
                            return Tuple.Create(t, projectGuid, layerGuid);
                        }
                    }
                    return null;
                })
                .Where(t => t != null)
                .ToList();

            // The watcher gets the filtered tasks as one list, unlike TaskStateChanged, which
            // passes one task per call.
            this.tileLayerProcessingWatcher.Reload(processingTasks);
        }

        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            UpdateCurrentLayer();
        }

        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            // Selecting the layer first reloads the ranges for the new project's layer;
            // consolidation then runs over the tile layers the layers manager returns.
            UpdateCurrentLayer();
            ConsolidateProjectProcessing();
        }

        private void ProcessingManagerService_LoadingStatusChanged(object sender, bool e)
        {
            IsProcessingLoading = e;
            // Reads the field just written by the setter; consolidation runs only when loading
            // starts, not when it ends.
            if (this.isProcessingLoading)
                ConsolidateProjectProcessing();
        }

        private void ProcessingManagerService_TaskProcessingChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskInfo> e)
        {
            // Events without task parameters are ignored before the lock is taken.
            if (e?.Data?.Parameters == null)
                return;

            lock (this.propertiesUpdateLock)
            {
                var taskInfo = e.Data;
                // Only a tile layer found by the task's layer GUID and having plane infos gets
                // past the check below.
                var tileLayer = this.layersManagerService.FindLayer(taskInfo.LayerGuid) as ITileLayer;

                var parameters = this.tileLayerDataCache.GetParameters(tileLayer);
                if (tileLayer?.PlaneInfos?.Keys == null)
                    return;

                if (parameters != null)
                {
                    // Only VsTaskParameters are handled; their cut index and energy count give the
                    // highest affected plane index, and other parameter types leave plane flags
                    // untouched.
                    if (taskInfo.Parameters is VsTaskParameters taskParameters)
                    {
                        var highestAffectedPlaneIndex = Utils.GetLastEnergySliceIndex(taskParameters.CutIndex, taskParameters.NumberOfEnergies);

                        // A task whose highest plane is not among the layer's plane infos changes
                        // nothing and raises no event.
                        if (tileLayer.PlaneInfos.Keys.Contains(highestAffectedPlaneIndex))
                        {
                            var affectedPlanes = GetAffectedPlanes(tileLayer, parameters, highestAffectedPlaneIndex);

                            // The returned list holds every plane info of the parameters in index
                            // order, not only the affected ones, so the event and the range update
                            // see all of them.
                            var changedPlanes = SetPlanesStatus(tileLayer, parameters, affectedPlanes, taskInfo.State, taskParameters);
                            
                            if (changedPlanes.Any())
                                SemPlaneInfoChanged?.Invoke(this, new PlaneStatusUpdateEventArgs(changedPlanes, tileLayer));

                            // Ranges are rebuilt only when the task's layer is the selected one;
                            // UpdateProcessingPlanesRanges returns otherwise.
                            UpdateProcessingPlanesRanges(changedPlanes, tileLayer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a contiguous window of plane indexes around the task's highest plane, clamped to
        /// the layer's planes and never below 0; MEA parameters (more than one used energy level)
        /// get a wider window than single-energy ones.
        /// </summary>
        private static IEnumerable<int> GetAffectedPlanes(ITileLayer tileLayer, ISemAcquisitionParameters parameters, int highestAffectedPlaneIndex)
        {
            var affectedPlanes = new List<int>();
            bool isMea = parameters.MeaSettings.NumberOfUsedEnergyLevels > 1;
            var firstTileLayerPlaneIndex = tileLayer.FirstPlaneIndex;
            // Inclusive last plane; for example FirstPlaneIndex 10 with 20 planes gives 29.
            var lastTileLayerPlaneIndex = firstTileLayerPlaneIndex + tileLayer.Planes - 1;
            
            if (isMea)
            {
                // Takes the block of NumberOfEnergyLevels planes that holds the last plane,
                // starting at the multiple of that count at or below it; for example 4 levels and
                // last plane 11 give planes 8 to 11.
                var lastSections = Enumerable.Range((int)((lastTileLayerPlaneIndex / parameters.MeaSettings.NumberOfEnergyLevels) * parameters.MeaSettings.NumberOfEnergyLevels),
                    parameters.MeaSettings.NumberOfEnergyLevels);

                // When any plane of that last block has no plane info, the block counts as
                // incomplete and the window stops just before it, at plane 7 in the example above.
                if (!lastSections.All(y => parameters.ProcessingParameters.PlaneInfos.ContainsKey(y)))
                    lastTileLayerPlaneIndex = lastSections.First() - 1;

                // The window reaches back three times the used energy levels, counting the highest
                // plane itself; for example 3 used levels, highest 8 and first layer plane 0 give
                // 8 − 9 + 1 = 0, and the upper end 8 + 3 = 11, capped at 11, gives planes 0 to 11.
                var firstAffectedPlaneIndex = Math.Max(highestAffectedPlaneIndex - (3 * parameters.MeaSettings.NumberOfUsedEnergyLevels) +
                                                       1, firstTileLayerPlaneIndex);
                if (firstAffectedPlaneIndex < 0)
                    firstAffectedPlaneIndex = 0;

                highestAffectedPlaneIndex += parameters.MeaSettings.NumberOfUsedEnergyLevels;
                highestAffectedPlaneIndex =
                    (int)Math.Min(highestAffectedPlaneIndex, lastTileLayerPlaneIndex);
                // If the caps push the upper bound below the start, no plane is affected.
                affectedPlanes = Enumerable
                    .Range(firstAffectedPlaneIndex,
                        Math.Max(0, highestAffectedPlaneIndex - firstAffectedPlaneIndex + 1)).ToList();
            }
            else
            {
                // The single-energy window is one plane on either side; with layer planes 10 to
                // 29, highest 10 gives 10 to 11 and highest 29 gives 28 to 29.
                var firstAffectedPlaneIndex = Math.Max(highestAffectedPlaneIndex - 1, firstTileLayerPlaneIndex);
                if (firstAffectedPlaneIndex < 0)
                    firstAffectedPlaneIndex = 0;

                highestAffectedPlaneIndex += 1;
                highestAffectedPlaneIndex =
                    (int)Math.Min(highestAffectedPlaneIndex, lastTileLayerPlaneIndex);
                affectedPlanes = Enumerable
                    .Range(firstAffectedPlaneIndex,
                        highestAffectedPlaneIndex - firstAffectedPlaneIndex + 1).ToList();
            }
            
            return affectedPlanes;
        }

        /// <summary>
        /// Updates the flags of each given plane from the task's state and its role among a cut's
        /// tasks, then returns every plane info of the parameters sorted by index; the list is
        /// empty when the layer or parameters are null.
        /// </summary>
        private List<ISemPlaneInfo> SetPlanesStatus(ITileLayer tileLayer, ISemAcquisitionParameters parameters, IEnumerable<int> planes, TaskState taskState, VsTaskParameters taskParameters)
        {
            var changedPlanes = new List<ISemPlaneInfo>();

            if (tileLayer != null && parameters != null)
            {
                foreach (var plane in planes)
                {

                    // A plane without a plane info gets a new one added to the parameters, with a
                    // warning logged, and then takes the same status update as the others.
                    if (!parameters.ProcessingParameters.PlaneInfos.TryGetValue(plane, out var currentPlaneInfo))
                    {
                        Log.Warning(this, $"SemPlaneInfo missing for plane {plane}, creating new record during task status change from PS.");
                        currentPlaneInfo = new SemPlaneInfo(plane, true, true);
                        parameters.ProcessingParameters.PlaneInfos.AddOrUpdate(plane, currentPlaneInfo,
                            (key, current) => currentPlaneInfo);
                    }

                    // Deleted planes keep their flags.
                    if (currentPlaneInfo.IsDeleted)
                        continue;

                    var isMea = parameters.MeaSettings.NumberOfUsedEnergyLevels > 1;

                    // Amira counts as on only when the setting is enabled and not suspended for
                    // these parameters; this decides which task ends a cut.
                    var isAmiraEnabled = this.semProjectHelper.SemSettingsService.Settings.Processing.AmiraPrecomputeEnabled &&
                                         !parameters.ProcessingParameters.AmiraPrecomputeSuspended;
                    
                    // TileStackRegistration task is first
                    if ( isMea && taskParameters is TileStackRegistrationTaskParameters || 
                        !isMea && isAmiraEnabled && taskParameters is StitchingAndStackRegistrationTaskParameters)
                    {
                        // For non-MEA parameters with Amira on, StitchingAndStackRegistration is
                        // matched here as the first task and never reaches the last-task branch;
                        // with Amira off the same task is the last one.
                        HandleFirstTaskInACut(taskState, currentPlaneInfo);
                    }
                        // last task is HybridLDMFeedTask if Amira on, StitchingAndStackRegistrationTask if Amira off
                    else if (isAmiraEnabled && taskParameters is HybridLdmFeedTaskParameters ||
                             !isAmiraEnabled && taskParameters is StitchingAndStackRegistrationTaskParameters)
                    {
                        HandleLastTaskInACut(taskState, currentPlaneInfo);
                    }
                        // any other task is the in-between task
                    else if (isAmiraEnabled || !(taskParameters is HybridLdmFeedTaskParameters))
                    {
                        // HybridLdmFeed with Amira off matches no branch and leaves the plane
                        // unchanged; every other task type counts as in-between.
                        HandleTasksInACut(taskState, currentPlaneInfo);
                    }
                }

                // Read after the loop so it includes plane infos created above.
                changedPlanes = parameters.ProcessingParameters.PlaneInfos.Values.OrderBy(x => x.PlaneIndex).ToList();
            }

            return changedPlanes;
        }

        /// <summary>
        /// A running, finished or skipped in-between task marks the plane as in progress, since
        /// later tasks still follow; failure or cancellation clears both flags, and other states
        /// leave them as they are.
        /// </summary>
        private static void HandleTasksInACut(Maps.Plugins.Interfaces.Services.TaskState taskState, ISemPlaneInfo currentPlaneInfo)
        {
            switch (taskState)
            {
                case Maps.Plugins.Interfaces.Services.TaskState.Active:
                case Maps.Plugins.Interfaces.Services.TaskState.Completed:
                case Maps.Plugins.Interfaces.Services.TaskState.Skipped:
                    currentPlaneInfo.IsProcessed = false;
                    currentPlaneInfo.IsBeingProcessed = true;
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Failed:
                case Maps.Plugins.Interfaces.Services.TaskState.Cancelled:
                    currentPlaneInfo.IsProcessed = false;
                    currentPlaneInfo.IsBeingProcessed = false;
                    break;
            }
        }

        /// <summary>
        /// Same as the in-between task, except that Unknown and Inserted also clear IsProcessed
        /// while leaving IsBeingProcessed unchanged.
        /// </summary>
        private static void HandleFirstTaskInACut(Maps.Plugins.Interfaces.Services.TaskState taskState, ISemPlaneInfo currentPlaneInfo)
        {
            switch (taskState)
            {
                case Maps.Plugins.Interfaces.Services.TaskState.Active:
                case Maps.Plugins.Interfaces.Services.TaskState.Completed:
                case Maps.Plugins.Interfaces.Services.TaskState.Skipped:
                    currentPlaneInfo.IsProcessed = false;
                    currentPlaneInfo.IsBeingProcessed = true;
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Unknown:
                case Maps.Plugins.Interfaces.Services.TaskState.Inserted:
                    currentPlaneInfo.IsProcessed = false;
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Failed:
                case Maps.Plugins.Interfaces.Services.TaskState.Cancelled:
                    currentPlaneInfo.IsProcessed = false;
                    currentPlaneInfo.IsBeingProcessed = false;
                    break;
            }
        }

        /// <summary>
        /// Only the final task marks a plane as processed: Completed or Skipped sets IsProcessed
        /// and clears IsBeingProcessed, while Active keeps the plane in progress.
        /// </summary>
        private static void HandleLastTaskInACut(Maps.Plugins.Interfaces.Services.TaskState taskState, ISemPlaneInfo currentPlaneInfo)
        {
            switch (taskState)
            {
                case Maps.Plugins.Interfaces.Services.TaskState.Active:
                    currentPlaneInfo.IsProcessed = false;
                    currentPlaneInfo.IsBeingProcessed = true;
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Completed:
                case Maps.Plugins.Interfaces.Services.TaskState.Skipped:
                    currentPlaneInfo.IsProcessed = true;
                    currentPlaneInfo.IsBeingProcessed = false;
                    break;
                case Maps.Plugins.Interfaces.Services.TaskState.Failed:
                case Maps.Plugins.Interfaces.Services.TaskState.Cancelled:
                    currentPlaneInfo.IsProcessed = false;
                    currentPlaneInfo.IsBeingProcessed = false;
                    break;
            }
        }

        /// <summary>
        /// Merges the planes being processed into ranges of consecutive plane indexes for the
        /// selected layer; calls for other layers, or made without a current project, are ignored.
        /// </summary>
        private void UpdateProcessingPlanesRanges(IEnumerable<ISemPlaneInfo> planes, ITileLayer tileLayer)
        {
            if (this.semProjectHelper.CurrentProject == null ||
                this.SelectedTileLayer == null ||
                this.SelectedTileLayer != tileLayer)
                return;
            
            var orderedProcessingPlanes = planes
                .Where(p => p.IsBeingProcessed)
                .OrderBy(p => p.PlaneIndex)
                .ToList();

            // Each plane is mapped to the first index of its consecutive run, and each group of
            // equal starts becomes one range; for example indexes 3, 4, 5, 9 map to 3, 3, 3, 9 and
            // give 3–5 and 9–9. Each element walks back to its run start, so a run of n planes
            // takes on the order of n² steps.
            var result = Enumerable
                .Range(0, orderedProcessingPlanes.Count)
                .Select(i => GetRangeStartPlaneIndex(orderedProcessingPlanes,i))
                .GroupBy(p => p)
                .Select(g => new Limits<int>
                {
                    Min = g.Key,
                    Max = g.Skip(1).Any() ? g.Key + g.Count() - 1 : g.Key
                })
                .ToList();
            
            if (!result.SequenceEqual(ProcessingPlanesRanges))
                ProcessingPlanesRanges = result;
        }
        
        private void Reload()
        {
            // When processing is unavailable the ranges are cleared instead of recomputed; with no
            // selected layer they stay as they were.
            if (this.processingManagerService.IsAvailable)
            {
                lock (this.propertiesUpdateLock)
                {
                    if (SelectedTileLayer != null)
                    {
                        // A layer that the cache has no parameters for has no planes in processing.
                        var semPlanes = this.tileLayerDataCache.GetParameters(SelectedTileLayer)?.ProcessingParameters.PlaneInfos.Values;
                        
                        UpdateProcessingPlanesRanges(semPlanes ?? Enumerable.Empty<ISemPlaneInfo>(), SelectedTileLayer);
                    }
                }
            }
            else
            {
                ResetAll();
            }
        }

        private void ResetAll()
        {
            ProcessingPlanesRanges = new List<Limits<int>>();
            // The flag is copied from the service rather than passed in, so it follows what the
            // service reports at this moment.
            IsProcessingAvailable = this.processingManagerService.IsAvailable;
        }

        private void ConsolidateProjectProcessing()
        {
            if (this.semProjectHelper.CurrentProject != null)
            {
                // Nothing happens without a current project; only tile layers whose cache holds
                // parameters are consolidated.
                foreach (var tileLayer in this.layersManagerService
                    .GetAllLayers()
                    .Where(x => x is ITileLayer))
                {
                    var parameters = this.tileLayerDataCache.GetParameters(tileLayer);

                    if (parameters != null)
                    {
                        parameters.ProcessingParameters.ConsolidateProcessing();
                    }
                }
            }
        }

        private void ProcessingManagerService_AvailabilityChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<bool> e)
        {
            // When processing returns, the flag is set before the ranges are rebuilt; when it goes
            // away, ResetAll empties the ranges and reads availability back from the service.
            if (e.Data)
            {
                IsProcessingAvailable = true;

                lock (this.propertiesUpdateLock)
                {
                    Reload();
                }
            }
            else
            {
                lock (this.propertiesUpdateLock)
                {
                    ResetAll();
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Answers at once from the watcher, even while tasks are loading or processing is
        /// unavailable; IsBeingProcessedAsync waits for both conditions first.
        /// </summary>
        public bool IsBeingProcessed(Guid projectGuid, Guid tileLayerGuid) =>
            this.tileLayerProcessingWatcher.IsBeingProcessed(projectGuid, tileLayerGuid);

        public async Task<bool> IsBeingProcessedAsync(Guid projectGuid, Guid tileLayerGuid)
        {
            await this.AwaitProcessingIsAvailableAndNotLoading();
            return this.tileLayerProcessingWatcher.IsBeingProcessed(projectGuid, tileLayerGuid);
        }

        /// <summary>
        /// Completes at once when processing is available and not loading; otherwise it waits for
        /// either event to report that state, with no timeout or cancellation.
        /// </summary>
        private async Task AwaitProcessingIsAvailableAndNotLoading()
        {
            lock (this.availabilityLock)
            {
                if (this.IsProcessingAvailable && !this.IsProcessingLoading)
                    return;
            }

            var tcs = new TaskCompletionSource<object>();

            // Reads availability from the event data but loading from the property.
            void AvailabilitySubscriber(object sender, Base.Types.EventArgs<bool> e)
            {
                if (e.Data && !this.IsProcessingLoading)
                    tcs.TrySetResult(null);
            }

            void LoadingSubscriber(object sender, bool e)
            {
                // The result is set when the loading event reports the end of loading while
                // processing is available, as the check at the top of this method asks.
                if (!e && this.IsProcessingAvailable)
                    tcs.TrySetResult(null);
            }

            this.processingManagerService.AvailabilityChanged += AvailabilitySubscriber;
            this.processingManagerService.LoadingStatusChanged += LoadingSubscriber;

            // Checked again after subscribing so that a change between the first check and the
            // subscription is not missed; TrySetResult tolerates a second completion from a
            // handler.
            if (this.IsProcessingAvailable && !this.IsProcessingLoading)
                tcs.TrySetResult(null);

            // Without RunContinuationsAsynchronously, the code after this await may run
            // synchronously on the thread that raised the completing event, inside its handler.
            await tcs.Task;

            // Handlers are detached only once the wait has ended.
            this.processingManagerService.AvailabilityChanged -= AvailabilitySubscriber;
            this.processingManagerService.LoadingStatusChanged -= LoadingSubscriber;
        }

        /// <summary>
        /// Walks back from currentIndex while each entry's plane index is one more than the
        /// previous entry's, and returns the plane index where that run begins; the list must be
        /// sorted by plane index and currentIndex must be a valid position. For 3, 4, 5, 9 and
        /// position 2 it steps to 1, then 0, and returns 3.
        /// </summary>
        internal static int GetRangeStartPlaneIndex(List<ISemPlaneInfo> semPlanes, int currentIndex)
        {
            while (ContinuesPreviousPlane(currentIndex, ref semPlanes)) currentIndex--;
            return semPlanes[currentIndex].PlaneIndex;
        }

        /// <summary>
        /// False at position 0, which stops the walk at the start of the list.
        /// </summary>
        private static bool ContinuesPreviousPlane(int index, ref List<ISemPlaneInfo> semPlanes)
        {
            return index > 0 && semPlanes[index].PlaneIndex == semPlanes[index - 1].PlaneIndex + 1;
        }
    }
}
