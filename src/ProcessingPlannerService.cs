namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using System.Collections.Generic;
    using System.Linq;
    using BraroTec.ProcessingService.TaskDefinitions;
    using BraroTec.ProcessingService.TaskDefinitions.Enums;
    using global::Plugin.SEM.Datastructures.Enums;
    using global::Plugin.SEM.Infrastructure;
    using global::Plugin.SEM.Interfaces;
    using global::Plugin.SEM.Model.Project;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Services.Layers.DataCache;
    using Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing;

    /// <summary>
    /// Plans the processing server's work on a tile set's cuts: a cut's tasks are the registration
    /// of its energy planes (with more than one energy level), its stitching and stack
    /// registration, and the feed of the 3D viewer's data while the viewer's precompute is on.
    /// </summary>
    public class ProcessingPlannerService
    {
        private readonly SemProcessingManager processingManager;
        private readonly DataStorageSettings dataStorage;
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly ISemSettingsService semSettingsService;
        private readonly IImageDataService imageDataService;

        public ProcessingPlannerService(SemProcessingManager processingManager, DataStorageSettings dataStorage,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ISemSettingsService semSettingsService, IImageDataService imageDataService)
        {
            this.imageDataService = imageDataService;
            this.processingManager = processingManager;
            this.dataStorage = dataStorage;
            this.tileLayerDataCache = tileLayerDataCache;
            this.semSettingsService = semSettingsService;
        }

        /// <summary>
        /// The tasks of the last cut that has planes left are queued once more when the
        /// acquisition stopped early, when asked, or when a plane of that cut is neither processed
        /// nor being processed.
        /// </summary>
        public void EnqueueTasksForLastCutOnceMoreIfNeeded(ITileLayer tileLayer, bool stoppedPrematurely, bool forceUpdate)
        {
            var parameters = tileLayerDataCache.GetParameters(tileLayer);
            var planes = parameters?.ProcessingParameters.PlaneInfos.Values.Where(x => !x.IsDeleted).ToList();
            if (planes == null || !planes.Any())
            {
                return;
            }
            int energies = NumberOfEnergies(parameters);
            int lastCut = planes.Max(x => x.PlaneIndex) / energies;
            if (stoppedPrematurely || forceUpdate ||
                planes.Any(x => x.PlaneIndex / energies == lastCut && !x.IsProcessed && !x.IsBeingProcessed))
            {
                processingManager.AddTasksToQueue(tileLayer, CreateCutTasks(parameters, lastCut));
            }
        }

        /// <summary>
        /// Once a tile brings the last image of a cut (its last energy level, in the first channel,
        /// every tile of the layer having it), the cut's tasks are queued, when the layer's planes
        /// are processed after acquisition.
        /// </summary>
        public void ProcessTileIfRequired(ITileLayer tileLayer, Rendario.Pair<int> tileCoordinates, int plane, string imageLocation, int channel)
        {
            var parameters = tileLayerDataCache.GetParameters(tileLayer);
            int energies = NumberOfEnergies(parameters);
            if (parameters == null || !parameters.ProcessingParameters.ProcessAfterAcquisition || channel != 0 || plane % energies != energies - 1 ||
                !tileLayer.Tiles.All(tile => imageDataService.HasTileImage(tile, plane, channel, 0)))
            {
                return;
            }
            processingManager.AddTasksToQueue(tileLayer, CreateCutTasks(parameters, plane / energies));
        }

        /// <summary>The live images of the cut are removed, before any other work of the layer.</summary>
        public void EnqueueTaskForLiveTrackerPlaneCleanup(ITileLayer tileLayer, int cut)
        {
            processingManager.AddTasksToQueue(tileLayer, new List<TaskParameters>
            {
                new LiveTrackerPlaneCleanUpTaskParameters
                {
                    CutIndex = cut,
                    NumberOfEnergies = NumberOfEnergies(tileLayerDataCache.GetParameters(tileLayer)),
                    LiveTrackingDirectoryPath = dataStorage.GetTilesetSubDirPath(tileLayer, TilesetSubDirs.LiveMode, VsVersion.NotSpecified)
                }
            }, TaskPriority.Priority);
        }

        /// <summary>The 3D viewer's feed of the layer stops: its tasks are taken out of the queue and aborted.</summary>
        public void AbortHybridFileGeneration(ITileLayer tileLayer)
        {
            processingManager.AbortTasksForTileLayerAsync(tileLayer, typeof(HybridLdmFeedTaskParameters));
        }

        /// <summary>The processed images and the 3D viewer's data of the cut are removed, before any other work of the layer.</summary>
        public void EnqueueTaskForPlaneCleanup(ITileLayer tileLayer, int cut)
        {
            var processedDirectoryPath = dataStorage.GetTilesetSubDirPath(tileLayer, TilesetSubDirs.Processed, VsVersion.NotSpecified);
            processingManager.AddTasksToQueue(tileLayer, new List<TaskParameters>
            {
                new PlaneCleanUpTaskParameters
                {
                    CutIndex = cut,
                    NumberOfEnergies = NumberOfEnergies(tileLayerDataCache.GetParameters(tileLayer)),
                    ProcessedDirectoryPath = processedDirectoryPath,
                    HybridLdmFileDirectoryPath = processedDirectoryPath
                }
            }, TaskPriority.Priority);
        }

        /// <summary>The cuts before and after the cut, where they have planes left, are processed again.</summary>
        public void EnqueueTasksForNeighborsReprocessing(ITileLayer tileLayer, int cut)
        {
            var parameters = tileLayerDataCache.GetParameters(tileLayer);
            if (parameters == null)
            {
                return;
            }
            int energies = NumberOfEnergies(parameters);
            var cuts = parameters.ProcessingParameters.PlaneInfos.Values.Where(x => !x.IsDeleted).Select(x => x.PlaneIndex / energies).ToList();
            var tasks = new[] { cut - 1, cut + 1 }.Where(cuts.Contains).SelectMany(x => CreateCutTasks(parameters, x)).ToList();
            processingManager.AddTasksToQueue(tileLayer, tasks);
        }

        /// <summary>The tile set's processing data is removed by the processing server.</summary>
        public void EnqueueTaskForTilesetCleanup(ITileLayer tileLayer)
        {
            processingManager.AddTilesetCleanUpTask(tileLayer, new ProcessingParametersHolder
            {
                TilesetParameters = new TilesetParameters { Name = tileLayer.DisplayName },
                TilesetProcessingOptions = new TilesetProcessingOptions { VsVersion = VsVersion.NotSpecified },
                DataStorage = dataStorage
            });
        }

        private List<TaskParameters> CreateCutTasks(SemAcquisitionParameters parameters, int cut)
        {
            int energies = NumberOfEnergies(parameters);
            var tasks = new List<TaskParameters>();
            if (energies > 1)
            {
                tasks.Add(new TileStackRegistrationTaskParameters { CutIndex = cut, NumberOfEnergies = energies });
            }
            tasks.Add(new StitchingAndStackRegistrationTaskParameters { CutIndex = cut, NumberOfEnergies = energies });
            if (semSettingsService.Settings.Processing.AmiraPrecomputeEnabled && !parameters.ProcessingParameters.AmiraPrecomputeSuspended)
            {
                tasks.Add(new HybridLdmFeedTaskParameters { CutIndex = cut, NumberOfEnergies = energies });
            }
            return tasks;
        }

        private static int NumberOfEnergies(SemAcquisitionParameters parameters) => System.Math.Max(1, parameters?.MeaSettings.NumberOfUsedEnergyLevels ?? 1);
    }
}
