/*
 * Keeps the EMproject.emxml description in the project folder in step with layers, processing
 * tasks, job settings and the viewer rotation. Event handlers pass through StoreAmiraInfoFile.
 * Urgent changes call SaveAmiraInfo directly, and the others raise SomethingHappened, while the
 * RateLimiter's Elapsed event also leads to SaveAmiraInfo. SaveAmiraInfo queues a save closure and
 * wakes a background writer thread, which runs the closure and retries it every 2 s while it
 * fails. Dispose unhooks the events, stops the limiter, joins the thread and only then releases
 * the wait handles.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Timers;
using Rendario.Applications.Perseus.Base.Types;
using Plugin.SEM.AmiraInteroperability;
using Plugin.SEM.Model.Project;
using Maps.Common.PerseusBase;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Infrastructure.Shared;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Services;
using ApplicationId = global::Plugin.SEM.AmiraInteroperability.ApplicationId;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// General-purpose Amira (and Avizo) Interoperability manager class
    /// </summary>
    public class AmiraInteroperabilityManager : IDisposable
    {
        private readonly IApplicationService applicationService;
        private readonly ILayersManagerService layersManagerService;
        private readonly DataStorageSettings dataStorage;
        private readonly IProcessingManagerService processingManager;
        private readonly IConfigurationProvider configurationProvider;
        private readonly ISemProjectHelper semProjectHelper;
        private readonly IImageDataService imageDataService;
        private readonly IViewerService viewerService;
        private readonly ISemTileLayerListService semTileLayerListService;
        private readonly SbfiJobManager sbfiJobManager;
        private readonly DataContractResolver resolver;
        /// <summary>
        /// Holds at most one closure whenever SaveAmiraInfo is the only producer, because that
        /// method enqueues only into an empty queue. The writer thread removes a closure only after
        /// it succeeds.
        /// </summary>
        private readonly ConcurrentQueue<Func<bool>> saveActions = new();
        /// <summary>
        /// Index 0 is the stop event and index 1 the save request. WaitAny reports the lowest
        /// signalled index, so a stop wins when both are signalled.
        /// </summary>
        private readonly WaitHandle[] notificationWaitHandles = new WaitHandle[2];
        private Thread writerThread;
        private IVsJobSettings vsJobSettings;
        /// <summary>
        /// An auto-reset event: several Sets before the writer wakes collapse into a single
        /// wake-up, and one pass empties the queue anyway.
        /// </summary>
        private AutoResetEvent saveInfoRequestEvent = new(false);
        /// <summary>
        /// A manual-reset event stays signalled, so the retry waits in the writer loop also see a
        /// stop request.
        /// </summary>
        private ManualResetEvent notifyStopEvent = new(false);
        private bool notifyStopRequested;
        /// <summary>
        /// Holds the last rotation converted by ToAmiraRadian. GenerateAmiraInfo reuses it instead
        /// of reading the viewer while a job is racing.
        /// </summary>
        private double lastUsedAngle;
        private readonly RateLimiter limiter;
        private bool disposed;

        /// <summary>
        /// Emitted when something relevant to inter-process operability happened
        /// </summary>
        public event EventHandler SomethingHappened;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationService">Maps Application Service</param>
        /// <param name="configurationProvider">Maps Configuration Provider</param>
        /// <param name="layersManagerService">Maps Layer Manager</param>
        /// <param name="processingManager">Maps Processing Manager</param>
        /// <param name="semProjectHelper">ProjectHelper for simple access to Plugin related data storage services</param>
        /// <param name="imageDataService">Maps Image Data Service</param>
        /// <param name="viewerService">Maps Viewer Service</param>
        /// <param name="semTileLayerListService">Tile layer list service</param>
        /// <param name="sbfiJobManager">SBFI job manager</param>
        /// <param name="resolver">Data contract resolver</param>
        public AmiraInteroperabilityManager(IApplicationService applicationService, IConfigurationProvider configurationProvider,
            ILayersManagerService layersManagerService, IProcessingManagerService processingManager,
            ISemProjectHelper semProjectHelper, IImageDataService imageDataService, IViewerService viewerService,
            ISemTileLayerListService semTileLayerListService, SbfiJobManager sbfiJobManager, DataContractResolver resolver)
        {
            this.semProjectHelper = semProjectHelper;
            this.layersManagerService = layersManagerService;
            this.configurationProvider = configurationProvider;
            this.applicationService = applicationService;
            this.processingManager = processingManager;
            this.imageDataService = imageDataService;
            this.viewerService = viewerService;
            this.semTileLayerListService = semTileLayerListService;
            this.sbfiJobManager = sbfiJobManager;
            this.resolver = resolver;
            dataStorage = new DataStorageSettings(applicationService, configurationProvider, layersManagerService, imageDataService);
            // Save requests that are not urgent reach SaveAmiraInfo through this limiter's Elapsed
            // event, with a 500 ms interval.
            limiter = new RateLimiter(TimeSpan.FromMilliseconds(500), nameof(SomethingHappened), this);
            limiter.Elapsed += Limiter_Elapsed;
            // A background thread, so it does not keep the process alive. It is started here, and
            // OnDispose joins it.
            writerThread = new Thread(SaveAmiraInfoLoop)
            {
                Name = "WatchdogThread",
                Priority = ThreadPriority.BelowNormal,
                IsBackground = true
            };
            writerThread.SetApartmentState(ApartmentState.MTA);
            writerThread.Start();

            PublicStates.S.SBFIJob_IsRunning.ValueChanged += SBFIJob_IsRunning_ValueChanged;
            layersManagerService.LayerAdded += LayersManagerService_LayerAdded;
            layersManagerService.LayerBeingRemoved += LayersManagerService_LayerRemoved;
            layersManagerService.LayerMoved += LayersManagerService_LayerMoved;
            layersManagerService.TileLayerResized += LayersManagerService_LayerResized;
            layersManagerService.TileLayerReset += LayersManagerService_LayerReset;
            applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
            applicationService.Closing += ApplicationService_Closing;
            processingManager.TaskGroupAdded += ProcessingManager_TaskGroupAdded;
            processingManager.TaskProcessingChanged += ProcessingManager_TaskProcessingChanged;
            viewerService.ViewerRotationChanged += ViewerService_RotationChanged;
        }

        /// <summary>
        /// A change in whether the SBFI job is running is saved without rate limiting.
        /// </summary>
        private void SBFIJob_IsRunning_ValueChanged()
        {
            StoreAmiraInfoFile(true);
        }

        private void ApplicationService_Closing(object sender, EventArgs e)
        {
            // Signals the writer loop to end after its current pass.
            notifyStopEvent.Set();
        }

        private void ProcessingManager_TaskProcessingChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskInfo> e)
        {
            StoreAmiraInfoFile();
        }

        // ReSharper disable once UnusedParameter.Local
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SaveAmiraInfo();
        }

        /// <summary>
        /// Waits for a stop or save signal. The 2 s timeout returns neither index, so the loop only
        /// re-checks the stop flag and waits again.
        /// </summary>
        private void SaveAmiraInfoLoop()
        {
            notificationWaitHandles[0] = notifyStopEvent;
            notificationWaitHandles[1] = saveInfoRequestEvent;

            while (true)
            {
                var handle = WaitHandle.WaitAny(notificationWaitHandles, 2000);
                if (handle == 0)
                {
                    notifyStopRequested = true;
                    // The stop event is reset after the flag is set, and the loop ends at the
                    // check below.
                    notifyStopEvent.Reset();
                }
                else if (handle == 1)
                {
                    // The loop peeks first and dequeues only after a successful run, so a failed
                    // save stays at the head and is retried every 2 s until it returns true, or
                    // until a stop is requested.
                    while (saveActions.TryPeek(out var saveAction))
                    {
                        try
                        {
                            if (saveAction?.Invoke() == true)
                            {
                                saveActions.TryDequeue(out saveAction);
                            }
                            else if (notifyStopEvent.WaitOne(2000)) break;
                        }
                        catch
                        {
                            // An exception is handled like a false result: the closure stays
                            // queued and is retried after 2 s unless a stop arrives first.
                            if (notifyStopEvent.WaitOne(2000)) break;
                        }
                    }
                }

                // When a retry wait was cut short by a stop, the event is still set. The next
                // WaitAny returns 0 at once, sets this flag, and the loop ends.
                if (notifyStopRequested) break;
            }
        }

        private void SaveAmiraInfo()
        {
            // A new closure is added only to an empty queue. Because the closure calls
            // GenerateAmiraInfo when it runs, a pending save already includes later changes, and
            // three quick requests produce one write. The event is set in every case.
            if (!saveActions.Any() && applicationService.CurrentProject != null)
            {
                // The project and its location are read when the closure runs, not when it is
                // queued.
                saveActions.Enqueue(() => 
                    global::Plugin.SEM.AmiraInteroperability.AmiraInteroperability.SaveProjectInfo(Path.Combine(applicationService.CurrentProject.FileSystemLocation, "EMproject.emxml"), GenerateAmiraInfo()));
            }

            saveInfoRequestEvent.Set();
        }

        private void ProcessingManager_TaskGroupAdded(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskGroupInfo> e)
        {
            // A task group triggers a save only if its layer exists in the layer manager.
            if (layersManagerService.FindLayer(e.Data.LayerGuid) != null)
            {
                StoreAmiraInfoFile();
            }
        }

        private void LayersManagerService_LayerMoved(object sender, Maps.Plugins.Interfaces.LayerEventArgs e)
        {
            StoreAmiraInfoFile();
        }

        private void LayersManagerService_LayerResized(object sender, Maps.Plugins.Interfaces.LayerEventArgs e)
        {
            // Resizing a layer is saved at once, without the limiter.
            StoreAmiraInfoFile(true);
        }

        private void LayersManagerService_LayerReset(object sender, Maps.Plugins.Interfaces.LayerEventArgs e)
        {
            // Resetting a layer is saved at once as well.
            StoreAmiraInfoFile(true);
        }

        private void LayersManagerService_LayerAdded(object sender, Maps.Plugins.Interfaces.LayerEventArgs e)
        {
            // The new layer, and its tileset parameters, get the property handler so later edits
            // to them also trigger saves.
            StoreAmiraInfoFile();
            RegisterLayerChanges(e.Layer);
        }

        /// <summary>
        /// Hooks TileLayer_PropertyChanged onto the layer and onto its tileset parameters whenever
        /// either raises PropertyChanged.
        /// </summary>
        private void RegisterLayerChanges(ILayer layer)
        {
            if (layer is INotifyPropertyChanged newTileLayer)
            {
                newTileLayer.PropertyChanged += TileLayer_PropertyChanged;
            }

            var layerParameters = semProjectHelper.GetTilesetParameters(layer as ITileLayer);
            if (layerParameters is INotifyPropertyChanged newParameters)
            {
                newParameters.PropertyChanged += TileLayer_PropertyChanged;
            }
        }

        /// <summary>
        /// Only tile layers are handled. Their parameters are fetched again through the
        /// configuration provider, and the handler is removed only when they are a
        /// SerializableBase.
        /// </summary>
        private void UnregisterLayerChanges(ILayer layer)
        {
            if (layer is ITileLayer prevTileLayer)
            {
                if (layer is INotifyPropertyChanged oldTileLayer)
                {
                    oldTileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                }
                
                var oldParameters = configurationProvider.GetLayerData<SemAcquisitionParameters>(PluginGuidHolder.Guid, prevTileLayer, resolver);
                if (oldParameters is SerializableBase serializable)
                    serializable.PropertyChanged -= TileLayer_PropertyChanged;
            }
        }

        private void LayersManagerService_LayerRemoved(object sender, Maps.Plugins.Interfaces.LayerEventArgs e)
        {
            StoreAmiraInfoFile();
            // The handler is removed from the layer and its parameters, because this is the
            // LayerBeingRemoved event.
            UnregisterLayerChanges(e.Layer);
        }

        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            ReloadCurrentProjectSettings();
            StoreAmiraInfoFile(true);

            // Every layer is unregistered and then registered again, so each handler ends up
            // attached once even if it was already attached.
            layersManagerService.GetAllLayers().ToList().ForEach(x => UnregisterLayerChanges(x));
            layersManagerService.GetAllLayers().ToList().ForEach(x => RegisterLayerChanges(x));
        }

        private void ReloadCurrentProjectSettings()
        {
            // Moves the property subscription from the previous project's job settings to the
            // current project's. Either side may be null.
            if (vsJobSettings != null) vsJobSettings.PropertyChanged -= TileLayer_PropertyChanged;
            vsJobSettings = semProjectHelper.SemProjectSettings?.VsJobSettings;
            if (vsJobSettings != null) vsJobSettings.PropertyChanged += TileLayer_PropertyChanged;
        }

        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            // The handlers are detached from the old project's layers before that project is
            // replaced.
            if (applicationService.CurrentProject != null)
                layersManagerService.GetAllLayers().ToList().ForEach(x => UnregisterLayerChanges(x));
        }

        /// <summary>
        /// One handler serves the layers, their parameters and the job settings. Only the listed
        /// property names queue a rate-limited save, and every other property is ignored.
        /// </summary>
        private void TileLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ITileLayer.DisplayName):
                case nameof(ISemAcquisitionParameters.MeaSettings):
                case nameof(ITileLayer.AcquisitionProgress):
                case nameof(ITileLayer.AllTilesAreAcquired):
                case nameof(ITileLayer.TileHfw):
                case nameof(ITileLayer.TotalHfw):
                case nameof(ITileLayer.Origin):
                case nameof(ITileLayer.HasAcquiredTiles):
                case nameof(IVsJobSettings.NumberOfSlicesToPerform):
                case nameof(IVsJobSettings.SliceThickness):
                case nameof(ISemAcquisitionParameters.ReducedAreaParameters):
                case nameof(ISemAcquisitionParameters.IsSelectedForAcquisition):
                    StoreAmiraInfoFile();
                    break;
            }
        }

        private void ViewerService_RotationChanged(object sender, EventArgs e)
        {
            // Rotation changes are saved at once, and only while a project is open.
            if (applicationService.CurrentProject != null)
                StoreAmiraInfoFile(true);
        }

        private void Limiter_Elapsed(object sender, EventArgs e)
        {
            SaveAmiraInfo();
        }

        /// <summary>
        /// Immediate requests bypass the limiter. All others only raise SomethingHappened.
        /// </summary>
        private void StoreAmiraInfoFile(bool immediate = false)
        {
            if (immediate)
            {
                SaveAmiraInfo();
                return;
            }

            SomethingHappened?.Invoke(this, EventArgs.Empty);
        }

        private EMProject GenerateAmiraInfo()
        {
            var info = new EMProject();

            // While the job director is racing, the last converted angle is reused instead of
            // reading the viewer.
            if (semProjectHelper.Maps.JobDirector.State == JobState.Racing)
            {
                info.ViewerRotation = lastUsedAngle;
            }
            else
            {
                info.ViewerRotation = ToAmiraRadian(viewerService.ViewerRotation);                
            }

            var allLayers = layersManagerService.GetAllLayers();

            // Layers hidden in the tree view are excluded, both from the datasets and from the
            // index-based ids below.
            var tileLayers = allLayers.Where(x => x is ITileLayer && x.HiddenInTreeview == false ).Cast<ITileLayer>().ToList();
            var imageLayers = allLayers.Where(x => x is IImageLayer && x.HiddenInTreeview == false).Cast<IImageLayer>().ToList();

            foreach (var tileLayer in tileLayers)
            {
                var tilesetParam = semProjectHelper.GetTilesetParameters(tileLayer);
                // Only tile layers whose job type is Bulk, and that are selected or already have
                // tiles, become datasets.
                if (tilesetParam.CurrentJobType != JobType.Bulk)
                    continue;
                
                if (tilesetParam.IsSelectedForAcquisition || tileLayer.HasAcquiredTiles)
                {
                    info.Datasets.Add(tileLayer.ToAmiraDatasetInfo(dataStorage, processingManager, vsJobSettings, tilesetParam, semTileLayerListService, sbfiJobManager));
                    // The id is the layer's position in the visible tile-layer list plus 1, so
                    // skipped layers leave gaps; with tile layers A, B and C and B skipped, the
                    // ids are 1 and 3.
                    info.Datasets.Last().Id = tileLayers.IndexOf(tileLayer) + 1; //ID counted from 1 (Zero reserved for other purposes)
                }
            }

            foreach (var imageLayer in imageLayers)
            {
                if (imageLayer.OriginalFilename != null)
                {
                    info.Datasets.Add(imageLayer.ToAmiraDatasetInfo(dataStorage, processingManager, vsJobSettings, imageDataService));
                    // Image ids start after every visible tile layer: with 3 tile layers, the
                    // first image layer gets id 4 whether or not the tile layers were written.
                    info.Datasets.Last().Id = tileLayers.Count + imageLayers.IndexOf(imageLayer) + 1; //ID counted from 1 (Zero reserved for other purposes)
                }
            }

            info.ApplicationName = "Maps";
            info.ApplicationVersion = applicationService.Version.ToString();
            info.ApplicationId = ApplicationId.MAPS;
            // Reads CurrentProject when the closure runs. SaveAmiraInfo checked it for null only
            // when the closure was queued.
            info.ProjectName = applicationService.CurrentProject.DisplayName;
            info.ZCutSpacing = semProjectHelper.SemProjectSettings.VsJobSettings.SliceThickness;

            return info;
        }
        
        private double ToAmiraRadian(Angle angle)
        {
            // The angle is normalised and converted to radians. The result is also stored in
            // lastUsedAngle for use while a job is racing.
            lastUsedAngle = MathEx.Deg2Rad(MathEx.NormalizeAngleToRange_180plus180(angle.Degrees));
            return lastUsedAngle;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return at once, so the thread is not joined again and the handles are
            // not disposed twice.
            if (disposed) return;
            OnDispose(true);
            disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">True if disposing</param>
        protected virtual void OnDispose(bool disposing)
        {
            // The finalizer passes false, so in that case nothing is unhooked, joined or disposed.
            if (!disposing) return;


            // The events are left and the writer thread stopped before the wait handles are
            // released.
            PublicStates.S.SBFIJob_IsRunning.ValueChanged -= SBFIJob_IsRunning_ValueChanged;
            layersManagerService.LayerAdded -= LayersManagerService_LayerAdded;
            layersManagerService.LayerBeingRemoved -= LayersManagerService_LayerRemoved;
            layersManagerService.LayerMoved -= LayersManagerService_LayerMoved;
            layersManagerService.TileLayerResized -= LayersManagerService_LayerResized;
            layersManagerService.TileLayerReset -= LayersManagerService_LayerReset;
            applicationService.CurrentProjectChanging -= ApplicationService_CurrentProjectChanging;
            applicationService.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
            applicationService.Closing -= ApplicationService_Closing;
            processingManager.TaskGroupAdded -= ProcessingManager_TaskGroupAdded;
            processingManager.TaskProcessingChanged -= ProcessingManager_TaskProcessingChanged;
            viewerService.ViewerRotationChanged -= ViewerService_RotationChanged;
            limiter.Elapsed -= Limiter_Elapsed;
            // The limiter is unhooked and disposed first, so it cannot raise Elapsed or queue new
            // saves.
            limiter.Dispose();
            notifyStopEvent.Set();
            // Blocks until the writer loop ends: if it is running a save closure, the wait lasts
            // until that closure returns.
            writerThread.Join();
            notifyStopEvent.Dispose();
            notifyStopEvent = null;
            saveInfoRequestEvent.Dispose();
            // Both events are disposed and set to null only after the thread has exited, so the
            // writer never waits on a released handle.
            saveInfoRequestEvent = null;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~AmiraInteroperabilityManager()
        {
            // Calls OnDispose with false, which returns at once.
            OnDispose(false);
        }
    }
}
