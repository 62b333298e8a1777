/*
 * Builds Dataset descriptions from tile layers and image layers, filling the box centre, box size,
 * grid, overlap, cut count, path and status fields. For a tile layer, the Z extent and centre come
 * from the job settings, the span of the MEA energy levels and the depths of planes already in
 * PlaneInfos. While a job is running, only some of those planes count as previously processed.
 * GetTilelayerStatus combines the suspension flag, the acquired tiles, processing progress from
 * the processing manager and the running-job flag. An image layer always yields a flat 2D dataset
 * with Ready status and a path to its image folder.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing;
using Maps.Common.Extensions;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.AmiraInteroperability;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using System.Drawing.Imaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// The tile layer overload reads the shared flag PublicStates.S.SBFIJob_IsRunning several
    /// times, so its result depends on when it is called during a job.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Works in metres throughout. previouslyCutSlicesThickness becomes the box Z size and
        /// currentZ the box Z centre, and both are rounded to 12 decimals only when written into
        /// the dataset.
        /// </summary>
        public static Dataset ToAmiraDatasetInfo(this ITileLayer tilelayer, DataStorageSettings dataStorage, IProcessingManagerService processingManager, IVsJobSettings jobSettings, ISemAcquisitionParameters acquisitionParameters, ISemTileLayerListService semTileLayerService, SbfiJobManager sbfiJobManager)
        {
            var dataset = new Dataset();

            // Starts as every plane key; a running job narrows it further down.
            var processedPlanes = tilelayer.PlaneInfos.Keys;

            Length previouslyCutSlicesThickness = new Length(0.0, Length.LengthUnit.meter);
            Length currentZ = new Length(0.0, Length.LengthUnit.meter);

            // Expected cuts count only for a layer selected for acquisition; a null
            // NumberOfSlicesToPerform gives 0.
            int currentNumberOfCuts = acquisitionParameters.IsSelectedForAcquisition ? jobSettings.NumberOfSlicesToPerform.GetValueOrDefault() : 0;

            // Once planes exist and no job is running, no more cuts are expected, so the cut count
            // is rebuilt only from the recorded planes.
            if (processedPlanes.Any() && !PublicStates.S.SBFIJob_IsRunning.Value)
            {
                currentNumberOfCuts = 0;
            }

            // A positive count here means cuts are still expected from the job; the box thickness
            // below is sized from it.
            bool cutsExpected = currentNumberOfCuts > 0;

            //Calculation of the optical stack thickness.
            Double semStackThickness = 0.0;
            // The stack thickness is the depth of the last used level minus that of the first;
            // with no used levels it stays 0.
            if (acquisitionParameters.MeaSettings.UsedEnergyLevels.Any())
            {
                semStackThickness = acquisitionParameters.MeaSettings.UsedEnergyLevels.Last().Depth.RawValue - acquisitionParameters.MeaSettings.UsedEnergyLevels.First().Depth.RawValue;
            }
            Length thicknessOfAcquiredPlanesNotIncludedInPreviousAmiraSlices = new Length(0.0, Length.LengthUnit.meter);
            if (cutsExpected) //If acquisition is completed on the Sem side we use the number of acquired planes to define the total box thickness.
            {
                // Example: 5 cuts, SliceThickness 50e-9 m and a stack of 40e-9 m give 4 * 50e-9 +
                // 40e-9 = 240e-9 m.
                thicknessOfAcquiredPlanesNotIncludedInPreviousAmiraSlices = new Length((currentNumberOfCuts - 1) * jobSettings.SliceThickness + semStackThickness, Length.LengthUnit.meter);
            }

            if (acquisitionParameters.IsSelectedForAcquisition)
            {
                previouslyCutSlicesThickness = thicknessOfAcquiredPlanesNotIncludedInPreviousAmiraSlices;
                // With no recorded planes, the centre sits half the expected thickness beyond
                // TotalDepthOfCuts.
                currentZ = new Length(jobSettings.TotalDepthOfCuts, Length.LengthUnit.meter) + previouslyCutSlicesThickness / 2;
            }
            // While the job runs, plane indices below (StartingCutPlane - 1) times the level count
            // belong to earlier work, and the rest belong to the current run.
            if (PublicStates.S.SBFIJob_IsRunning.Value && acquisitionParameters.IsSelectedForAcquisition)
            {
                int startingPlane = sbfiJobManager.SBFIJob.CuttingParameters.StartingCutPlane;

                var processedPlanesList = tilelayer.PlaneInfos.Keys.ToList();


                // Example: StartingCutPlane 4 and 3 energy levels keep indices 0 to 8 as
                // previously processed.
                processedPlanes = processedPlanesList.Where(x => x < (startingPlane - 1) * acquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels).ToList();

                var cutPlanes = processedPlanesList.Except(processedPlanes);

                if (cutPlanes.Any())
                {
                    var minCutPlane = cutPlanes.Min(x => x);
                    // The centre is anchored at the depth of the lowest plane of the current run,
                    // plus half the expected thickness.
                    currentZ = tilelayer.PlaneInfos[minCutPlane].PlaneDepth.ToBaseType() + thicknessOfAcquiredPlanesNotIncludedInPreviousAmiraSlices / 2;
                }
            }

            // If any previously processed planes remain, the thickness, cut count and centre are
            // rebuilt from their depth range, replacing the currentZ set above.
            if (processedPlanes.Any())
            {
                var processedPlanesMinIndex = processedPlanes.Min(x => x);
                var processedPlanesMaxIndex = processedPlanes.Max(x => x);

                Length currIndexZ = tilelayer.PlaneInfos[processedPlanesMinIndex].PlaneDepth.ToBaseType();
                Length lastIndexZ = tilelayer.PlaneInfos[processedPlanesMaxIndex].PlaneDepth.ToBaseType();

                // Counts every plane info flagged IsDeleted in the processing parameters; the
                // null-forgiving access throws if PlaneInfos is null.
                var deletedPlanes = acquisitionParameters.ProcessingParameters.PlaneInfos!.Values.ToList().Where(x => x.IsDeleted).Count();
                // The depth span from the first to the last processed plane, reduced by one
                // PlaneSpacing per deleted plane.
                Length thicknessOfAlreadyCutAmiraSlices = lastIndexZ - currIndexZ - deletedPlanes * tilelayer.PlaneSpacing.ToBaseType();

                // Uses integer division. Example: indices 0 to 8, no deletions and 3 levels add 9
                // / 3 = 3 cuts.
                currentNumberOfCuts += (processedPlanesMaxIndex - processedPlanesMinIndex - deletedPlanes + 1) / acquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels;

                // A partial last group adds one more cut, with the remainder taken on the full
                // index range. Example: indices 0 to 9 with 3 levels give 10 / 3 = 3, then 4.
                if ((processedPlanesMaxIndex - processedPlanesMinIndex + 1) % acquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
                {
                    currentNumberOfCuts++;
                }

                if (acquisitionParameters.IsSelectedForAcquisition)
                {
                    // For a selected layer, the recorded span is added to the thickness still
                    // expected from the job.
                    previouslyCutSlicesThickness += thicknessOfAlreadyCutAmiraSlices;
                    if (cutsExpected)
                    {
                        // This equals SliceThickness minus the stack thickness, and rounding drops
                        // floating-point residue. Example: slice 50e-9 and stack 40e-9 give 10e-9.
                        double thicknessForOptStackOffset = (acquisitionParameters.MeaSettings.UsedEnergyLevels.First().Depth.RawValue - (acquisitionParameters.MeaSettings.UsedEnergyLevels.Last().Depth.RawValue - jobSettings.SliceThickness));
                        thicknessForOptStackOffset = Math.Round(thicknessForOptStackOffset, 12);
                        previouslyCutSlicesThickness += new Length(thicknessForOptStackOffset, Length.LengthUnit.meter);
                    }
                    // The centre is measured from the depth of the first processed plane.
                    currentZ = currIndexZ + previouslyCutSlicesThickness / 2;
                }
                else
                {
                    // A layer not selected for acquisition uses only the recorded span, discarding
                    // the expected thickness.
                    previouslyCutSlicesThickness = thicknessOfAlreadyCutAmiraSlices;
                    currentZ = currIndexZ + previouslyCutSlicesThickness / 2;
                }
            }
            dataset.Name = tilelayer.DisplayName;
            dataset.Is2d = false;
            // X and Y come from the layer origin; the null-forgiving Value access throws if either
            // coordinate is null.
            dataset.BoxCenter = new BoxCenter()
            {
                CenterX = tilelayer.Origin.X!.Value.Meters,
                CenterY = tilelayer.Origin.Y!.Value.Meters,
                CenterZ = Math.Round(currentZ.Meters, 12)
            };
            // With a reduced area, the X and Y sizes multiply the full field width and height by
            // the location's Width and Height.
            if (acquisitionParameters.ReducedAreaParameters.IsUsed)
            {
                dataset.BoxSize = new BoxSize()
                {
                    SizeX = tilelayer.TotalHfw.Meters * acquisitionParameters.ReducedAreaParameters.Location.Width,
                    SizeY = tilelayer.TotalVfw.Meters * acquisitionParameters.ReducedAreaParameters.Location.Height,
                    SizeZ = Math.Round(previouslyCutSlicesThickness.Meters, 12)
                };
            }
            else
            {
                dataset.BoxSize = new BoxSize()
                {
                    SizeX = tilelayer.TotalHfw.Meters,
                    SizeY = tilelayer.TotalVfw.Meters,
                    SizeZ = Math.Round(previouslyCutSlicesThickness.Meters, 12)
                };
            }


            dataset.RotationAngle = tilelayer.ScanRotation.Radians;
            dataset.Rows = (uint)tilelayer.Rows;
            dataset.Columns = (uint)tilelayer.Columns;
            // Overlaps are multiplied by 100, so 0.1 is written as 10.0.
            dataset.OverlapY = tilelayer.VerticalOverlap * 100.0;
            dataset.OverlapX = tilelayer.HorizontalOverlap * 100.0;
            dataset.NumberOfCuts = (uint)currentNumberOfCuts;
            dataset.EnergyLevels = (uint)acquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels;

            dataset.LiveAcquisition = new LiveAcquisition()
            {
                DisplayedEnergyLevel = (uint)acquisitionParameters.MeaSettings.ReferenceEnergyIndex,
                ImagesPath = dataStorage.GetTilesetRelativePath(tilelayer, TilesetSubDirs.Raws),
                TileColumn = 0,
                TileRow = 0,
            };

            // Progress is looked up by the layer's Guid and name and may be null, a case
            // GetTilelayerStatus handles.
            var tileLayerProcessingInfo = processingManager.GetTaskGroupInfo(tilelayer.ToInfo());

            dataset.Status = GetTilelayerStatus(tilelayer, acquisitionParameters, tileLayerProcessingInfo);


            dataset.FinalImages = string.Empty;

            // Final images are considered only for Error or Ready status; for any other status the
            // field stays empty.
            if (dataset.Status == DatasetStatus.Error || dataset.Status == DatasetStatus.Ready)
            {
                // include final images only when actually present
                var finalImagesPath = dataStorage.GetTilesetSubDirPath(tilelayer, TilesetSubDirs.FinalImages, VsVersion.v2_8);
                // At least one .tif file must exist somewhere under the version-specific final
                // image folder.
                if (Directory.Exists(finalImagesPath) && Directory.EnumerateFiles(finalImagesPath, "*.tif", SearchOption.AllDirectories).Any())
                {
                    dataset.FinalImages = dataStorage.GetTilesetRelativePath(tilelayer, TilesetSubDirs.FinalImages);
                }
            }

            //Status of live only AMIRA dataset is used this way :
            //Ready = ready in amira
            //Run = being acquired
            //Error = processing in progress.
            //Stop = processing suspended.

            return dataset;
        }

        /// <summary>
        /// Identity used to look up the layer's processing task group.
        /// </summary>
        internal static TileLayerInfo ToInfo(this ITileLayer tileLayer)
        {
            return new TileLayerInfo(tileLayer.Guid, tileLayer.DisplayName);
        }

        
        /// <summary>
        /// An image layer has no cuts or tiles, so it is always written as a single 2D tile with a
        /// Z size of 0 and Ready status.
        /// </summary>
        public static Dataset ToAmiraDatasetInfo(this IImageLayer imagelayer, DataStorageSettings dataStorage, IProcessingManagerService processingManager, IVsJobSettings jobSettings, IImageDataService imageDataService)
        {
            var dataset = new Dataset();


            dataset.Name = imagelayer.DisplayName;
            dataset.Is2d = true;
            dataset.RotationAngle = imagelayer.LayerRotation.Radians;
            dataset.Rows = 1;
            dataset.Columns = 1;
            dataset.OverlapY = 0.0;
            dataset.OverlapX = 0.0;
            dataset.NumberOfCuts = 0;
            dataset.EnergyLevels = 1;

            dataset.BoxCenter = new BoxCenter()
            {
                CenterX = imagelayer.StagePosition.X!.Value.Meters,
                CenterY = imagelayer.StagePosition.Y!.Value.Meters,
                CenterZ = imagelayer.StagePosition.Z?.Meters ?? new Length().Meters
            };
            dataset.BoxSize = new BoxSize()
            {
                SizeX = Math.Round(imagelayer.Width.Meters, 12),
                SizeY = Math.Round(imagelayer.Height.Meters, 12),
                SizeZ = 0.0,
            };

            dataset.LiveAcquisition = new LiveAcquisition()
            {
                DisplayedEnergyLevel = 0,
                ImagesPath = String.Empty,
                TileColumn = 0,
                TileRow = 0,
            };

            dataset.Status = DatasetStatus.Ready;

            // FinalImages is the folder of the layer's image file, made relative to data storage.
            dataset.FinalImages = dataStorage.MakePathRelative(Path.GetDirectoryName(imageDataService.GetImagePath(imagelayer.Guid)));

            return dataset;
        }
        /// <summary>
        /// The order of checks matters. Suspension returns Stop at once. Acquired tiles give Error
        /// while the processed count is below the task count, and Ready otherwise. A running job on
        /// a selected layer then overrides this with Run, or Error once any task is processed. With
        /// no acquired tiles and no running job, Stop remains.
        /// </summary>
        private static DatasetStatus GetTilelayerStatus(this ITileLayer tilelayer, ISemAcquisitionParameters acquisitionParameters, Maps.Plugins.Interfaces.Services.ITaskGroupInfo tileLayerProcessingInfo)
        {
            DatasetStatus status = DatasetStatus.Stop;

            if (acquisitionParameters.ProcessingParameters.AmiraPrecomputeSuspended)
            {
                status = DatasetStatus.Stop;

                // Other states should not be considered when AmiraPrecomputeSuspended is true
                return status;
            }

            if (tilelayer.HasAcquiredTiles)
            {
                // A null task group is treated as fully processed.
                if (tileLayerProcessingInfo != null && tileLayerProcessingInfo.AlreadyProcessedCount < tileLayerProcessingInfo.TaskCount)
                {
                    status = DatasetStatus.Error;
                }
                else
                {
                    status = DatasetStatus.Ready;
                }
            }

            if (PublicStates.S.SBFIJob_IsRunning.Value && acquisitionParameters.IsSelectedForAcquisition)
            {
                status = DatasetStatus.Run;

                if (tileLayerProcessingInfo != null && tileLayerProcessingInfo.AlreadyProcessedCount > 0)
                {
                    status = DatasetStatus.Error;
                }
            }

            return status;
        }


    }
}
