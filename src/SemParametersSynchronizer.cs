/*
 * Relays acquisition events from the SEM plugin into the tile layers, the image data service, the
 * processing planner and the shared job settings, so that layer planes, tileset parameters and
 * slice counters stay in step. The main path is SendImageToMapsAndSetVizualizationPlane: it runs
 * plane setup and tile delivery on the dispatcher, blocks until that work finishes, rethrows any
 * failure on the calling thread, then queues processing and may write a per-cut info file. Most
 * other methods read or change the VsJobSettings held by semProjectHelper, or the tileset
 * parameters found through it. The UI-side synchronizer is optional: it is bound after
 * construction through BindXTUISynchronizer, and every call to it is guarded against null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.SAL;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Infrastructure;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Common.Metadata;
using Maps.Common.Extensions;
using Maps.LoggingService;
using Maps.Plugins.DataTypes.Parameters.TileLayerParameters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Model.Project;
using Plugin.SEM.Model.Project.Material;
using Plugin.SEM.Interfaces.Enums;
using OpticalSettings = Plugin.SEM.Interfaces.DataStructures.AbsoluteOpticalSettings;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// This class encapsulates all logic that synchronizes the parameters among: 
    /// a. MAPS app layer(tileset parameters in layers). 
    /// b. The used instance of ISemProjectHelper (a singleton class, shared by all SEM plugins that work on the same MAPS project). 
    /// c. The MAPS Asynchronous Data file (data in file project.xml in the MAPS HighResData directory).
    /// </summary>
    public class SemParametersSynchronizer : ISemParametersSynchronizer
    {
        /// <summary>
        /// Only stores the dependencies and checks none of them for null, so a null argument fails
        /// later, when the method that uses it runs.
        /// </summary>
        public SemParametersSynchronizer(ISemProjectHelper semProjectHelper,
            IDispatcherService dispatcherService,
            IImageDataService imageDataService,
            ISemMicroscopeManager microscopeManager,
            ILayersManagerService layersManagerService,
            SemNavCamManager navcamManager,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache,
            ProcessingPlannerService processingPlanner,
            HtmlOfflineData HTMLOfflineData,
            DataStorageSettings dataStorage,
            HtmlEmailReportManager htmlEmailReportManager)
        {
            this.navcamManager = navcamManager;
            this.semProjectHelper = semProjectHelper;
            this.dispatcherService = dispatcherService;
            this.imageDataService = imageDataService;
            this.layersManagerService = layersManagerService;
            this.microscopeManager = microscopeManager;
            this.tileLayerDataCache = tileLayerDataCache;
            this.processingPlanner = processingPlanner;
            this.HTMLOfflineData = HTMLOfflineData;
            this.dataStorage = dataStorage;
            this.htmlEmailReportManager = htmlEmailReportManager;
        }

        /// <summary>
        /// Until this is called, UpdateCutIndex, NotifyStateToUI and the slicer lock methods skip
        /// their UI updates. Calling it again replaces the earlier synchronizer.
        /// </summary>
        public void BindXTUISynchronizer(IXtuiParametersSynchronizer xtuiParameterSynchronizer)
        {
            this.xtuiParameterSynchronizer = xtuiParameterSynchronizer;
        }

        public void NotifyNavcamImageAcquired(string filename)
        {
            navcamManager.ImportNavCamImage(filename);
        }

        public void OnJobStarted()
        {
            semProjectHelper.SemProjectSettings.JobStarted();
        }

        public void OnJobEnded()
        {
            semProjectHelper.SemProjectSettings.JobEnded();
        }

        /// <summary>
        /// The service takes the row before the column, so index.Y goes first; TileFinished and
        /// TileAcquired use the same order.
        /// </summary>
        public void NotifyMapsCoreTileAcquiringStarted(Guid tilesetGuid, Pair<int> index)
        {
            imageDataService.TileStarted(tilesetGuid, index.Y, index.X);
        }

        public void NotifyMapsCoreTileAcquiringFinished(Guid tilesetGuid, Pair<int> index)
        {
            imageDataService.TileFinished(tilesetGuid, index.Y, index.X);
        }
        
        /// <summary>
        /// Callers can pass autoNotifyStarted instead of calling NotifyMapsCoreTileAcquiringStarted
        /// themselves; the start notice then runs on the dispatcher, just before the plane and
        /// image updates.
        /// </summary>
        public void SendImageToMapsAndSetVizualizationPlane(Guid tilesetGuid, string imageLocation, Pair<int> index, int plane, int channel, int cutIndex, double energyDepth, int energyIndex, int numberOfEnergies, Rectangle subRect, bool autoNotifyStarted = false, double focusPlane = 0)
        {
            // The event, wasSuccessful and e are captured by the lambda and written on the
            // dispatcher thread. The calling thread reads them only after WaitOne returns.
            var evt = new AutoResetEvent(false);
            bool wasSuccessful = true;
            Exception e = null;

            dispatcherService.BeginInvoke(() =>
            {
                try
                {
                    if (autoNotifyStarted)
                        NotifyMapsCoreTileAcquiringStarted(tilesetGuid, index);
                    // The plane is registered in PlaneInfos before the image is delivered, so the
                    // DisplayPlaneIndex that SendImageToMaps sets always points at a plane the
                    // layer already knows.
                    SetPlaneInfo(tilesetGuid, plane, energyDepth, energyIndex, numberOfEnergies, focusPlane);
                    SendImageToMaps(tilesetGuid, index, plane, imageLocation, channel, cutIndex, energyIndex, subRect);
                }
                catch (Exception ex)
                {
                    e = ex;
                    wasSuccessful = false;
                }
                finally
                {
                    // Signalling in finally releases the waiting thread even when either step
                    // throws; without it WaitOne would block forever.
                    evt.Set();
                }
            });
            // We need to repeat the plane configuration in the preProcessing scene (or maybe multiple scenes) of the processing service, and 
            // this utilizes the image content, as images are sorted there based on the image content, so we need to make sure the image is in place before this one completes.
            // Given the way processing works, I don't think this really is so important and can create other issues like skipped tiles being written forever and other troubles
            // if there is a timeout or an image format conversion problem.
            // Hence - let's be sure not to break things and wait untill connection with the Maps App is satisfied.
            evt.WaitOne();
            // Disposing is safe at this point because the dispatcher delegate has already called
            // Set and no longer touches the event.
            evt.Dispose();
            // The dispatcher-side exception becomes the inner exception. Throwing here also skips
            // the processing and info-file steps below for this tile.
            if (!wasSuccessful) throw new Exception("Error during sending acquired image to Maps.", e);

            // this is not important, but in case something happens to the job,
            // then needs to keep the channel order (in Maps) in the same as the order in the processing service
            // so we have to submit the processing tasks after we submit the image to maps
            // This should not take long anyway.
            TrySendImageToProcessingService(tilesetGuid, index, plane, imageLocation, channel);

            // this one is not that important,
            // but I'd like to write it as soon as possible
            GenerateFilesForAmira(tilesetGuid, index, cutIndex, energyIndex, channel, numberOfEnergies);
        }

        /// <summary>
        /// Writes an info file only when the setting is on, the energy is the reference energy and
        /// the tile is (0,0). For example, with reference energy index 2, energy 2 at tile (0,0)
        /// gets a file, while energy 2 at tile (1,0) or energy 0 at (0,0) gets none. This runs on
        /// the calling thread after the dispatcher work has finished.
        /// </summary>
        private void GenerateFilesForAmira(Guid tilesetGuid, Pair<int> tileCoordinates, int cutIndex, int energyIndex, int channel, int numberOfEnergies)
        {
            var tilelayer = semProjectHelper.FindTilelayer(tilesetGuid);
            var tilesetParameters = semProjectHelper.GetTilesetParameters(tilelayer);
            int x = tileCoordinates.X;
            int y = tileCoordinates.Y;

            bool isRequestedEnergyReferenceEnergy = energyIndex == tilesetParameters.MeaSettings.UsedEnergiesReferenceEnergyIndex;
            bool isTile00 = x == 0 && y == 0;

            // an .info file is written for every first tile of cut.
            // this is conceptually wrong as one can define multiple channels or multiple energies.
            // so this will result in info files that don't describe all tiles.
            // it doesn't crash Amira and loads the channels defined in info file, but does not load all channels defined in VolumeShop.
            // the user would have to manually add the other channels via Amira Add Module - Subset, or by changing entries in channels[]
            // it would be good to support multiple energies and channels, by adding rows in channels[] loop.
            // however, this has not been implemented as it is requires validation and this information will not be used, as we currently don't have equipment for Amira.
            // If you are going to use AmiraHelper.CreateInfoFileContent an Amira file with multiple channels defined, be careful that only the first tile is saved.
            // Not doing this will result in Amira crashing with an attempt to load missing files.
            if (semProjectHelper.SemSettingsService.Settings.Processing.GenerateAmiraInfoFiles && isRequestedEnergyReferenceEnergy && isTile00)
            {
                // Only the file name of this image path is used, inside the info content, so the
                // file can refer to the tile image by name.
                var dataPath = dataStorage.GetTileImagePath(tilelayer.DisplayName, TilesetSubDirs.Image, cutIndex, energyIndex,
                            numberOfEnergies, channel, tileCoordinates.X, tileCoordinates.Y);

                // Put file to the last cut's directory, so that it doesn't gather in Image directory and has the lates transform defined
                string amiraInfoContent = AmiraHelper.CreateInfoFileContent(tilelayer, tilesetParameters, Path.GetFileName(dataPath),
                                                                       tileCoordinates, semProjectHelper.SemProjectSettings.VsJobSettings.TotalDepthOfCuts, cutIndex);
                // Built from the same cut, energy, channel and tile arguments as dataPath, but
                // under the info-file subdirectory instead of the image one.
                var amiraPath = dataStorage.GetTileImagePath(tilelayer.DisplayName, TilesetSubDirs.AmiraInfoFiles, cutIndex, energyIndex,
                            numberOfEnergies, channel, tileCoordinates.X, tileCoordinates.Y);

                // Some file sharing operations by network drive software may throw IOExceptions,
                // so the retry logic is added. If the writing of file fails 30 times, then it returns in final case
                bool writeSucceeded = true;
                Exception finalEx = null;
                // Makes up to 30 attempts. The 200 ms sleep runs only after a failed attempt,
                // because a successful one breaks out first, so the worst case blocks for about 6
                // seconds.
                for (int i = 0; i < 30; ++i)
                {
                    try
                    {
                        using (StreamWriter writer = new StreamWriter(amiraPath))
                        {
                            writer.WriteLine(amiraInfoContent);
                        }
                        // Reset after a success so that an earlier failed attempt in the loop does
                        // not leave the flag false.
                        writeSucceeded = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        finalEx = ex;
                        writeSucceeded = false;
                    }
                    Thread.Sleep(200);
                }

                // A write that keeps failing is only logged with the last exception. Acquisition
                // carries on without the file.
                if (!writeSucceeded)
                {
                    Log.Warning(this, $"Unable to write tile info file: {finalEx}");
                }
            }   
        }

        /// <summary>
        /// Every exception, including a failed layer lookup, is logged and swallowed, so a
        /// processing problem never stops the acquisition that calls this.
        /// </summary>
        public void TrySendImageToProcessingService(Guid tilesetGuid, Pair<int> tileCoordinates, int plane, string imageLocation, int channel)
        {
            try
            {
                var tilelayer = layersManagerService.FindLayer(tilesetGuid) as ITileLayer;
                processingPlanner.ProcessTileIfRequired(tilelayer, tileCoordinates, plane, imageLocation, channel);
            }
            catch (Exception e)
            {
                Log.Error(this, "Error when trying to send task to processing service.", e);
            }
        }

        /// <summary>
        /// Used during acquisition: it passes the cut and energy info string and the sub-rectangle,
        /// lets the source file go unless KeepAcquiredImagesInPluginData is set, then shows the
        /// plane just received.
        /// </summary>
        private void SendImageToMaps(Guid tilesetGuid, Pair<int> index, int plane, string imageLocation, int channel, int cutIndex, int energyIndex, Rectangle subRect)
        {
            var tilelayer = layersManagerService.FindLayer(tilesetGuid) as ITileLayer;
            // The bracket shows the valid plane range, from 0 to Planes - 1.
            Log.Trace(this, $"    image of tileset='{tilelayer.DisplayName}', yx={index.Y},{index.X}, plane={plane},  NumberOfPlanesInTile={tilelayer.Planes}  [{0},{tilelayer.Planes-1}]");

            bool keepImageInPluginData = semProjectHelper.SemSettingsService.Settings.Acquisition.KeepAcquiredImagesInPluginData;    
            string tilePluginInfoForCore = DataStorageSettings.GetTilePluginInfoForCore(cutIndex, energyIndex);
            // The negated setting fills the same parameter that the public overload passes as
            // delete: false, so the image file is given up only when the plugin is not asked to
            // keep it.
            imageDataService.TileAcquired(imageLocation, tilesetGuid, index.Y, index.X, plane, channel, 0, tilePluginInfoForCore, !keepImageInPluginData, subRect: subRect);
            tilelayer.DisplayPlaneIndex = plane;
        }

        /// <summary>
        /// Unlike the private overload, this one sends no plugin info string, never deletes the
        /// file, and changes neither plane info nor DisplayPlaneIndex.
        /// </summary>
        public void SendImageToMaps(Guid tilesetGuid, Pair<int> index, string imageLocation, int channel, int plane)
        {
            var tilelayer = layersManagerService.FindLayer(tilesetGuid) as ITileLayer;
            Log.Trace(this, $"    image of tileset='{tilelayer.DisplayName}', yx={index.Y},{index.X}, plane={plane},  NumberOfPlanesInTile={tilelayer.Planes}");
            imageDataService.TileAcquired(imageLocation, tilesetGuid, index.Y, index.X, plane, channel, 0, null, delete: false);
        }

        public void SendPreviewImageToMaps(Guid tilesetGuid, Position stagePosition, double hfw, string imageLocation)
        {
            var tilelayer = layersManagerService.FindLayer(tilesetGuid) as ITileLayer;
            // The preview takes the layer's scan rotation, so it lines up with the tiles of the
            // same layer.
            imageDataService.AddPreviewTileToProject(imageLocation, tilelayer, stagePosition, new Length(hfw), tilelayer.ScanRotation.ToBaseType());
        }

        /// <summary>
        /// The snapshot Z is the current cut depth plus half a slice. For example, TotalDepthOfCuts
        /// 1e-6 and SliceThickness 5e-8 give z = 1.025e-6. When hv is given, the half slice is
        /// replaced by the interaction depth that the material for the current vacuum mode predicts
        /// for that voltage.
        /// </summary>
        public FovRectangle SendSnapshotToMaps(string imageLocation, BeamType beamType, Position stagePosition, Length hfv, Angle? rotation = null, double? hv = null)
        {
            double z = semProjectHelper.SemProjectSettings.VsJobSettings.TotalDepthOfCuts + semProjectHelper.SemProjectSettings.VsJobSettings.SliceThickness / 2;

            if (hv != null)
            {
                IMaterial material = MaterialManager.Get.TryGetMaterialBasedOnVacuumState(microscopeManager.GetVacuumMode());
                // HV predicted depth of interaction
                z = semProjectHelper.SemProjectSettings.VsJobSettings.TotalDepthOfCuts + material.GetDepth(hv.Value) * 1e-9;
            }

            var zLength = new Length(z);
            // Only Z is replaced; X, Y, rotation and tilts come from the given stage position.
            Position newStagePosition = new Position(stagePosition.X, stagePosition.Y, zLength, stagePosition.R, stagePosition.AT, stagePosition.BT);
            // The last argument is true only for Mea jobs.
            return imageDataService.AddSnapshotToProject(imageLocation, GetSnapshotGroupDescriptor(beamType), newStagePosition, hfv, rotation,
                                                  semProjectHelper.JobTypeService.JobType == JobType.Mea);
        }

        /// <summary>
        /// Shared static instances: every electron snapshot is filed under the same descriptor
        /// object, and every ion snapshot under the other.
        /// </summary>
        public static readonly ImageGroupDescriptor ElectronSnapshotGroupDescriptor = new ImageGroupDescriptor("Electron");

        public static readonly ImageGroupDescriptor IonSnapshotGroupDescriptor = new ImageGroupDescriptor("Ion");

        /// <summary>
        /// Beam types other than Electron and Ion throw NotSupportedException, so
        /// SendSnapshotToMaps fails for them before anything is added.
        /// </summary>
        public static ImageGroupDescriptor GetSnapshotGroupDescriptor(BeamType beamType)
        {
            if (beamType == BeamType.Electron)
                return ElectronSnapshotGroupDescriptor;
            if (beamType == BeamType.Ion)
                return IonSnapshotGroupDescriptor;
            throw new NotSupportedException();
        }

        /// <summary>
        /// Does nothing when no project settings or job settings are loaded.
        /// </summary>
        public void UpdateCurrentSliceInSBFIJob(int actualCut)
        {
            var jobSettings = semProjectHelper.SemProjectSettings?.VsJobSettings;
            if (jobSettings != null) jobSettings.CurrentSliceInSBFIJob = actualCut;
        }

        /// <summary>
        /// Returns 0 when no job settings are loaded, just as GetActualCuttingVelocity does.
        /// </summary>
        public int GetNumberOfPlannedCutsInSBFIJob()
        {
            var jobSettings = semProjectHelper.SemProjectSettings?.VsJobSettings;
            return jobSettings?.NumberOfSlicesToPerform ?? 0;
        }

        public double GetActualCuttingVelocity()
        {
            var jobSettings = semProjectHelper.SemProjectSettings?.VsJobSettings;
            return jobSettings?.CuttingVelocity ?? 0;
        }

        /// <summary>
        /// Counts one finished slice. For example, with SliceThickness 50 nm,
        /// TotalNumberOfSlicesPerformed goes from 10 to 11 and TotalDepthOfCuts from 500 to 550 nm.
        /// The user and total counters and the feed position all advance together.
        /// </summary>
        public void UpdateCutIndex()
        {
            var jobSettings = semProjectHelper.SemProjectSettings?.VsJobSettings;
            if (jobSettings != null)
            {
                jobSettings.TotalNumberOfSlicesPerformed++;
                jobSettings.UserNumberOfSlicesPerformed++;
                jobSettings.TotalDepthOfCuts += jobSettings.SliceThickness;
                jobSettings.UserDepthOfCuts += jobSettings.SliceThickness;
                jobSettings.FeedLastCuttingPosition += jobSettings.SliceThickness;
            }

            // The UI status refresh runs even when no job settings are loaded.
            if (xtuiParameterSynchronizer != null)
                 xtuiParameterSynchronizer.Update_SampleSlicingStatus();
        }

        /// <summary>
        /// Job start and job stop both re-check every tile layer through the same path; at start
        /// the stop is never premature.
        /// </summary>
        public void OnSBFIJobStarting()
        {
            OnNumberOfSlicesChanged(false);
        }

        /// <summary>
        /// Both the premature-stop flag and forceUpdate go straight to the planner. Calls made
        /// through OnNumberOfSlicesChanged always pass forceUpdate as false.
        /// </summary>
        public void OnTileLayerIncludedExcluded(ITileLayer tileLayer, bool stoppedPrematurely, bool forceUpdate)
        {
            processingPlanner.EnqueueTasksForLastCutOnceMoreIfNeeded(tileLayer, stoppedPrematurely, forceUpdate);
        }

        public void OnSBFIJobStopped(bool stoppedPrematurely)
        {
            // Tasks are re-queued before processing is marked suspended. Suspension is set only
            // when the stop was premature and the SuspendProcessingWhenManualStop setting is on.
            OnNumberOfSlicesChanged(stoppedPrematurely);
            if (stoppedPrematurely && semProjectHelper.SemSettingsService.Settings.Processing.SuspendProcessingWhenManualStop)
            {
                semProjectHelper.SemProjectSettings.VsJobSettings.IsProcessingSuspended = true;
            }
        }
        
        private void OnNumberOfSlicesChanged(bool stoppedPrematurely)
        {
            // The layers are copied to a list first, so the loop works on a fixed snapshot of the
            // tile layers.
            var tileLayers = layersManagerService.GetAllLayers().OfType<ITileLayer>().ToList();

            foreach (var tileLayer in tileLayers)
                OnTileLayerIncludedExcluded(tileLayer, stoppedPrematurely, false);
        }

        /// <summary>
        /// Builds the PlaneInfo for one plane from the layer origin and the depth, stores it on the
        /// layer, then recomputes the plane count, first plane, reference plane, first-plane
        /// distance and spacing. It also makes sure the tileset parameters have an entry for the
        /// plane.
        /// </summary>
        private void SetPlaneInfo(Guid tilesetGuid, int plane, double energyDepth, int energyIndex, int numberOfEnergies, double focusPlane = 0)
        {
            var tilelayer = semProjectHelper.FindTilelayer(tilesetGuid);
            var tilesetParameters = semProjectHelper.GetTilesetParameters(tilelayer);
            var layerPosition = tilelayer.Origin.ToBaseType();
            // When the origin carries a rotation, its stage X/Y are turned into a beam shift for
            // that angle and negated. R is set to null here, and the plane position below takes
            // the layer's scan rotation instead.
            if (layerPosition.R.HasValue)
            {
                var correction = new StageXYCorrection(layerPosition.X.Value.Meters, layerPosition.Y.Value.Meters);
                var beamShift = correction.ToBeamShift(layerPosition.R!.Value.Degrees);
                layerPosition = new Position(
                    new Length(-beamShift.DeltaX, UOM.Meters),
                    new Length(-beamShift.DeltaY, UOM.Meters),
                    layerPosition.Z,
                    null,
                    layerPosition.AT,
                    layerPosition.BT
                );
            }
            var planeInfo = new PlaneInfo
            {
                Label = plane.ToString(),
                Position = new Position(
                    layerPosition.X,
                    layerPosition.Y,
                    layerPosition.Z,
                    tilelayer.ScanRotation.ToBaseType(),
                    layerPosition.AT,
                    layerPosition.BT)
            };
            SetPlaneInfoDepth(planeInfo, energyDepth, tilesetParameters, focusPlane);
            // Planes is the span of the keys, not how many there are. Keys {0, 1, 4} give 4 - 0 +
            // 1 = 5. It is recomputed only when a new plane is added; replacing an existing plane
            // leaves it as it was.
            if (!tilelayer.PlaneInfos.ContainsKey(plane))
            {
                tilelayer.PlaneInfos.Add(plane, planeInfo);
                var planeRange = tilelayer.PlaneInfos.Keys.ToList();
                tilelayer.Planes = (uint) (planeRange.Max() - planeRange.Min() + 1);
            }
            else
            {
                tilelayer.PlaneInfos[plane] = planeInfo;
            }

            // Add/update the plane info in tileset parameters
            tilesetParameters.ProcessingParameters.PlaneInfos.AddOrUpdate(plane, new SemPlaneInfo(plane, true, true),
                                                                          (key, current) => current);

            var planeInfos = tilelayer.PlaneInfos.ToList();
            // The lowest plane key becomes both the first plane and the reference plane.
            var first = planeInfos.Min(x => x.Key);
            tilelayer.FirstPlaneIndex = first;
            tilelayer.ReferencePlaneIndex = tilelayer.FirstPlaneIndex;
            tilelayer.FirstPlaneDistance = tilelayer.PlaneInfos[first].PlaneDepth;
            // Spacing is the absolute depth difference between the first two entries in
            // PlaneInfos' enumeration. Depths of 100 nm and 150 nm give 50 nm. With a single plane
            // the earlier spacing is left unchanged.
            if (tilelayer.Planes > 1)
            {
                tilelayer.PlaneSpacing = Math.Abs(planeInfos.First().Value.PlaneDepth.Meters - planeInfos.Skip(1).First().Value.PlaneDepth.Meters).ToLength().ToPluginType();
            }
        }

        /// <summary>
        /// Depth is the total cut depth plus the energy's depth. For example, 2e-6 plus 3e-8 gives
        /// 2.03e-6. With focus stacking on, focusPlane replaces it entirely, and the cut depth is
        /// then not included.
        /// </summary>
        private void SetPlaneInfoDepth(PlaneInfo planeInfo, double energyDepth, ISemAcquisitionParameters acqParams, double focusPlane = 0)
        {
            var depthOfCuts = semProjectHelper.SemProjectSettings.VsJobSettings.TotalDepthOfCuts;
            planeInfo.Depth = (depthOfCuts + energyDepth).ToLength();
            if (acqParams != null && acqParams.IsFocusStackEnabled)
            {
                planeInfo.Depth = focusPlane.ToLength();
            }
        }

        /// <summary>
        /// onlySelectedEnergies decides whether EnergyIndex counts into UsedEnergyLevels or into
        /// all EnergyLevels. An index beyond the chosen collection makes ElementAt throw before
        /// anything is changed.
        /// </summary>
        public void UpdateEnergySettings(Guid tilesetGuid, int EnergyIndex, OpticalSettings newAbsoluteSettings, Dictionary<AutoFunctionInfo, AutofunctionResult> autofunctionsResults, bool onlySelectedEnergies)
        {
            var tilelayer = semProjectHelper.FindTilelayer(tilesetGuid);
            var tilesetParameters = semProjectHelper.GetTilesetParameters(tilelayer);
            IEnumerable<ISemMeaEnergyLevel> energyLevels = null;
            if (onlySelectedEnergies)
            {
                energyLevels = tilesetParameters.MeaSettings.UsedEnergyLevels;
            }
            else
            {
                energyLevels = tilesetParameters.MeaSettings.EnergyLevels;
            }

            UpdateSemMeaEnergyLevelSettingParameters(energyLevels, EnergyIndex, newAbsoluteSettings, tilelayer.ScanRotation.ToBaseType().Degrees);
            UpdateSemMeaEnergyAligningResults(energyLevels, EnergyIndex, autofunctionsResults);
        }

        /// <summary>
        /// Contrast is stored as Gain and Brightness as Offset. Pair values that are null stay
        /// null, and the others are stored as new DoublePair instances.
        /// </summary>
        private void UpdateSemMeaEnergyLevelSettingParameters(IEnumerable<ISemMeaEnergyLevel> energyLevels, int energyIndex, OpticalSettings newAbsoluteSettings, double scanRotation_deg)
        {
            var energySettings = energyLevels.ElementAt(energyIndex).SemMeaEnergyLevelOptics;
            energySettings.SourceTilt = newAbsoluteSettings.SourceTilt == null ? null : new DoublePair(newAbsoluteSettings.SourceTilt);
            energySettings.Gain = newAbsoluteSettings.Contrast;
            energySettings.Offset = newAbsoluteSettings.Brightness;
            energySettings.WorkingDistance = newAbsoluteSettings.WD;
            energySettings.LensAlignment = newAbsoluteSettings.LensAlign == null ? null : new DoublePair(newAbsoluteSettings.LensAlign);
            energySettings.StigmatorCenteringX = newAbsoluteSettings.StigmatorCenteringX == null ? null : new DoublePair(newAbsoluteSettings.StigmatorCenteringX);
            energySettings.StigmatorCenteringY = newAbsoluteSettings.StigmatorCenteringY == null ? null : new DoublePair(newAbsoluteSettings.StigmatorCenteringY);
            energySettings.Stigmator = newAbsoluteSettings.Stigmator == null ? null : new DoublePair(newAbsoluteSettings.Stigmator);
            // The image shift is turned into stage coordinates using the layer's scan rotation
            // before it is stored as PositionShift.
            var stagePosition = newAbsoluteSettings.ImageShift.ToStage(scanRotation_deg);
            energySettings.PositionShift = new DoublePair(stagePosition.DeltaX, stagePosition.DeltaY);
        }

        private void UpdateSemMeaEnergyAligningResults(IEnumerable<ISemMeaEnergyLevel> energyLevels, int energyIndex, Dictionary<AutoFunctionInfo, AutofunctionResult> autofunctionsResults)
        {
            var semMeaEnergyLevel = energyLevels.ElementAt(energyIndex);
            // Replaces the whole results dictionary reference rather than merging it into earlier
            // results.
            semMeaEnergyLevel.SemMeaAligningResults = autofunctionsResults;
        }

        public bool RefreshChannels(Guid tilesetGuid)
        {
            var tileLayer = semProjectHelper.FindTilelayer(tilesetGuid);
            var parameters = semProjectHelper.GetTilesetParameters(tileLayer);
            return RefreshChannels(tileLayer, parameters);
        }

        public bool RefreshChannels(ITileLayer tileLayer, ISemAcquisitionParameters parameters)
        {
            // Returns false, changing nothing, when the layer or parameters are missing or the
            // layer already holds acquired tiles, so channels can no longer change once data
            // exists.
            if (tileLayer == null || parameters == null || tileLayer.HasAcquiredTiles) return false;

            // Channels are rebuilt from scratch every time, in the order of the enabled quads.
            tileLayer.ClearChannels();
            var beamType = parameters.BeamType;
            // Only enabled quads count. Each channel's index is its position in this filtered
            // list, which is what ReferenceChannelIndex is set to below.
            var quads = parameters.VsAcquisitionParameters.Quads.Where(x => x.Enabled).ToList();
            var bitDepth = tileLayer.PixelFormat.BitsPerPixel;
            var minPixelIntensity = (ushort) (bitDepth == 16 ? 0 : 0);
            // 16-bit layers get the range 0..65535; any other bit depth gets 0..255.
            var maxPixelIntensity = (ushort) (bitDepth == 16 ? ushort.MaxValue : byte.MaxValue);
            // With no enabled quads, a single channel is made from the beam's default detector and
            // becomes the reference channel.
            if (quads.Count == 0)
            {
                CreateChannelForDetector(tileLayer, minPixelIntensity, maxPixelIntensity, microscopeManager.Imaging.GetDetectorSettings(beamType));
                tileLayer.ReferenceChannelIndex = 0;
                return true;
            }

            for (int index = 0; index < quads.Count; index++)
            {
                var quad = quads[index];
                // A detector set on the quad comes first; otherwise the microscope is asked for
                // the detector at that quad's index.
                var detector = quad.Detector ?? microscopeManager.Imaging.GetDetectorSettings(beamType, quad.QuadIndex);
                CreateChannelForDetector(tileLayer, minPixelIntensity, maxPixelIntensity, detector);
                // If no enabled quad matches ReferenceQuad, ReferenceChannelIndex keeps whatever
                // value it had before.
                if (parameters.VsAcquisitionParameters?.ReferenceQuad != null && parameters.VsAcquisitionParameters.ReferenceQuad.QuadIndex == quad.QuadIndex)
                    tileLayer.ReferenceChannelIndex = index;
            }

            return true;
        }

        /// <summary>
        /// Fluorescent detectors give additive channels tinted with the detector colour; other
        /// channels keep the default colours from CreateChannel. Zero-valued pixels are shown as
        /// transparent.
        /// </summary>
        private static IChannelDefinition CreateChannelForDetector(ITileLayer tileLayer, ushort minPixelIntensity, ushort maxPixelIntensity, Detector detector)
        {
            var channel = tileLayer.CreateChannel(minPixelIntensity, maxPixelIntensity);
            channel.DisplayName = detector.DisplayName();
            channel.DisplayOrder = 0;
            channel.ZeroIsTransparent = true;
            channel.IsAdditive = detector.IsFluorescent();
            if (channel.IsAdditive)
            {
                channel.IntensityColor = detector.Color();
                channel.DisplayColor = detector.Color();
            }

            tileLayer.AddChannel(channel);
            return channel;
        }

        public void RefreshHTMLOfflineData()
        {
            // Does nothing when no offline data object was supplied.
            HTMLOfflineData?.RefreshHTMLOfflineData();
        }

        /// <summary>
        /// With a tile index, the last correction is stored per tile under that index; without one,
        /// it becomes the overview correction. The long-term drift is overwritten in both cases,
        /// keeping only its X and Y deltas.
        /// </summary>
        public void StoreDriftCorrection(Guid tilesetGuid, BeamShiftXYCorrection longTermCorrection, BeamShiftXYCorrection lastCorrection, Pair<int> tileIndex = null)
        {
            var tilelayer = semProjectHelper.FindTilelayer(tilesetGuid);
            var tilesetParameters = semProjectHelper.GetTilesetParameters(tilelayer);

            if (tileIndex != null)
            {
                // Add/update the last tile correction in tileset parameters
                tilesetParameters.VsAcquisitionParameters.LastCorrections[tileIndex] =
                    new BeamShiftXYCorrection(lastCorrection);
            }
            else
            {
                tilesetParameters.VsAcquisitionParameters.LastOverviewCorrection =
                    new BeamShiftXYCorrection(lastCorrection);
            }

            // Add/update the long-term correction in tileset parameters
            tilesetParameters.VsAcquisitionParameters.LongTermDriftCorrection =
                        new DoublePair(longTermCorrection.DeltaX, longTermCorrection.DeltaY);
        }

        public void NotifyUserJobStoppedDueToRegistrationIssues(int failedRegistrationsInRow)
        {
            // The report manager is told about the failure before the error dialog is shown.
            htmlEmailReportManager.OnRegistrationFailed();
            semProjectHelper.Maps.DialogService.ShowMessage("Job stopped",
                "Image stabilization failed. Data acquisition was stopped. \r\n" +
                "Check the dataset.\r\n\r\n" +
                "Remark: Job restart may result in the acquisition of the data being off the original position.\r\n" +
                "Creation of a new tileset at the region of interest is highly recommended.",
                MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
        }

        /// <summary>
        /// Keeps at most one warning dialog open: if the task passed in is still running, it is
        /// returned as is. A null or finished task starts a new dialog on the thread pool. Callers
        /// must keep the returned task and pass it back on the next call.
        /// </summary>
        public Task NotifyUserAboutRegistrationIssues(Task oldTask)
        {
            if (oldTask != null && !oldTask.IsCompleted) return oldTask;

            return Task.Run(() =>
            {
                semProjectHelper.Maps.DialogService.ShowMessage("Warning",
                "Image stabilization failed. Data acquisition continues. \r\n" +
                "Check the dataset.\r\n\r\n" +
                "Remark: Job restart may result in the acquisition of the data being off the original position.\r\n" +
                "Creation of a new tileset at the region of interest is highly recommended.",
                MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
            });
        }

        public void NotifyStateToUI(SemPluginState state)
        {
            // Ignored until a UI synchronizer has been bound, as are both slicer lock methods.
            xtuiParameterSynchronizer?.NotifyState(state);
        }

        public void LockSlicerControls()
        {
            xtuiParameterSynchronizer?.LockSlicerControls();
        }

        public void UnlockSlicerControls()
        {
            xtuiParameterSynchronizer?.UnlockSlicerControls();
        }

        /// <summary>
        /// Returns a new object built from the current job settings; later changes to the settings
        /// do not reach it.
        /// </summary>
        public BriefAlignmentTriggerSettings GetBriefAlignmentTriggerSettings()
        {
            var jobSettings = semProjectHelper.SemProjectSettings.VsJobSettings;
            return new BriefAlignmentTriggerSettings()
            {
                DoBriefAlignmentsAfterSeveralSlices = jobSettings.AlignAfterMSlices,
                NumberOfCutsToDoBriefAlignments = jobSettings.MSlices,
                DoBriefAlignmentsAfterSeveralMinutes = jobSettings.AlignAfterNMinutes,
                NumberOfMinutesToDoBriefAlignments = jobSettings.NMinutes
            };
        }

        public bool GetCheckSurfaceAfterCut()
        {
            // Reads the project's job settings without a null check, unlike the getters above.
            return semProjectHelper.SemProjectSettings.VsJobSettings.CheckDebrisAfterCut;
        }

        /// <summary>
        /// Holds the project state shared by the SEM plugins; job settings, tile layers and tileset
        /// parameters are all reached through it.
        /// </summary>
        readonly ISemProjectHelper semProjectHelper;
        readonly IDispatcherService dispatcherService;
        readonly IImageDataService imageDataService;
        readonly ILayersManagerService layersManagerService;
        readonly SemNavCamManager navcamManager;
        readonly ISemMicroscopeManager microscopeManager;
        readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        readonly ProcessingPlannerService processingPlanner;
        /// <summary>
        /// Not readonly, because it is set after construction by BindXTUISynchronizer and stays
        /// null until then.
        /// </summary>
        private IXtuiParametersSynchronizer xtuiParameterSynchronizer;
        readonly HtmlOfflineData HTMLOfflineData;
        readonly DataStorageSettings dataStorage;
        readonly HtmlEmailReportManager htmlEmailReportManager;
    }
}
