using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Plugin.SEM.API;
using Maps.Plugin.SEM.API.Injectables;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Class used to estimate acquisition times
    /// </summary>
    public class TimeEstimator : ITimeEstimator
    {
        #region Private fields

        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly ISemProjectHelper semProjectHelper;
        private readonly ISemMicroscopeManager semMicroscopeManager;

        /// <summary>
        /// Knife travel speed for non-cutting moves. It is used as the divisor for knife distances
        /// in EstimateCuttingTime and EstimateDebrisRemoval.
        /// </summary>
        private static readonly double defaultKnifeSpeed = 0.003;

        #endregion

        public TimeEstimator(ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ISemProjectHelper semProjectHelper, ISemMicroscopeManager semMicroscopeManager)
        {
            this.tileLayerDataCache = tileLayerDataCache;
            this.semProjectHelper = semProjectHelper;
            this.semMicroscopeManager = semMicroscopeManager;
        }

        /// <summary>
        /// Provides estimated time of acquisition of single tile.
        /// </summary>
        /// <param name="layerGuid">Guid of grid</param>
        public double EstimateSingleTileAcquisitionTime(Guid layerGuid)
        {
            ITileLayer targetedTileLayer = semProjectHelper.FindTilelayer(layerGuid);
            SemAcquisitionParameters tileSetParameters = tileLayerDataCache.GetParameters(targetedTileLayer);
            return EstimateSingleTileAcquisitionTime(tileSetParameters, layerGuid);
        }

        /// <summary>
        /// Provides estimated time of acquisition of single cut tileset.
        /// </summary>
        /// <param name="layerGuid">Guid of grid</param>
        /// <param name="forceComputation">only for setting IResults, IResult acquisition tiles that were already acquired are not recalculated.
        /// Enabling this means that time required to acquire them is added as well, but it's still less than total time of one cut for full IResult.
        /// Reason for this is that thease tiles are not supposed to be part of the analysis, but we don't want to change current, working thing</param>
        public long EstimateSingleCutTilesetAcquisitionTime(Guid layerGuid, bool forceComputation = false)
        {
            return EstimateSingleCutAcquisitionTime(layerGuid, forceComputation);
        }

        /// <summary>
        /// Provides estimated time of acquisition of all tiles in the grid, taking all AFs and other processing time into account.
        /// </summary>
        /// <param name="layerGuid">Guid of grid</param>
        public long EstimateTotalTilesetAcquisitionTime(Guid layerGuid)
        {
            ITileLayer targetedTileLayer = semProjectHelper.FindTilelayer(layerGuid);
            SemAcquisitionParameters tileSetParameters = tileLayerDataCache.GetParameters(targetedTileLayer);

            // This guard matches the one in EstimateSingleCutAcquisitionTime, but forceComputation
            // is never applied here.
            if (targetedTileLayer == null || (targetedTileLayer.AllTilesAreAcquired && tileSetParameters.CurrentJobType == JobType.Mea) 
                || !tileSetParameters.IsSelectedForAcquisition)
            {
                return 0;
            }

            double estimatedSingleCutTimeInSeconds = EstimateSingleCutAcquisitionTime(layerGuid);
            int currentlyDefinedTilesAmount = targetedTileLayer.Tiles.Where(tile => IsTilePlannedForAcquisition(tile, tileSetParameters)).Count();
            // Autofunctions are repeated for every energy level. Zero or missing MEA settings
            // count as a single pass.
            int numberOfEnergyLevels = tileSetParameters.MeaSettings?.NumberOfUsedEnergyLevels > 0 ? tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels : 1;           
            List<IAutofunctionDefinition> autofunctions = tileSetParameters.AutofunctionsDefinitions.ToSafeList();
            List<ISelectedTileList> autofunctionSelectedTilesLists = tileSetParameters.AutofunctionSelectedTilesLists.ToSafeList();

            return (long)(estimatedSingleCutTimeInSeconds +
                /* Estimate autofunctions run once */
                EstimateAligningTime(autofunctions.Where(x => x.OnceSelected)) * numberOfEnergyLevels +

                /* Estimate autofunctions run locally */
                EstimateAligningTime(autofunctions.Where(x => x.LocalSelected)) * currentlyDefinedTilesAmount * numberOfEnergyLevels +                
                EstimateSelectedAligningTime(targetedTileLayer, autofunctions, autofunctionSelectedTilesLists, tileSetParameters) * numberOfEnergyLevels +
                EstimateStabilizationTimeForSingleCut(layerGuid, currentlyDefinedTilesAmount));
        }

        public double EnergySwitchTime => 5.0;

        public long EstimateTotalSBFIAcquisitionTime()
        {
            double estimatedSBFIAcquisitionTimeInSeconds = 0;
            IEnumerable<ITileLayer> tileSets = semProjectHelper.GetSBFITileLayersCheckedForAcquisition();
            foreach (ITileLayer tileSet in tileSets)
            {
                estimatedSBFIAcquisitionTimeInSeconds += EstimateTotalTilesetAcquisitionTime(tileSet.Guid);
            }

            // Cutting and debris detection happen once per slice. They are added before the
            // multiplication so that they scale with the slice count.
            estimatedSBFIAcquisitionTimeInSeconds += EstimateCuttingTime();
            estimatedSBFIAcquisitionTimeInSeconds += EstimateDebrisDetection();
            // A missing slice count gives 0, which makes the whole per-slice sum 0.
            estimatedSBFIAcquisitionTimeInSeconds *= semProjectHelper.SemProjectSettings.VsJobSettings.NumberOfSlicesToPerform.GetValueOrDefault();
            // Debris removal is added after the multiplication because it already scales with the
            // slice count itself.
            estimatedSBFIAcquisitionTimeInSeconds += EstimateDebrisRemoval();

            return (long)Math.Round(estimatedSBFIAcquisitionTimeInSeconds);
        }

        public double EstimateCuttingTime()
        {
            IVsJobSettings vsJobSettings = semProjectHelper.SemProjectSettings.VsJobSettings;
            // Cutting covers only the stroke from KnifeBeforeSlice to KnifeAfterSlice, at
            // CuttingVelocity.
            double distanceToMove = vsJobSettings.KnifeBeforeSlice - vsJobSettings.KnifeAfterSlice;
            double velocityToMoveWith = vsJobSettings.CuttingVelocity;
            double timeOfCutting = distanceToMove / velocityToMoveWith;

            // The return trip is the round trip between KnifeBeforeSlice and the park position,
            // minus the stroke already covered while cutting. It runs at defaultKnifeSpeed. For
            // example, before 0.010, after 0.004 and park 0.001 give a stroke of 0.006. The return
            // is (0.009 * 2 - 0.006) / 0.003 = 4 s.
            distanceToMove = vsJobSettings.KnifeBeforeSlice - vsJobSettings.KnifeParkPosition;
            velocityToMoveWith = defaultKnifeSpeed;
            distanceToMove *= 2;
            distanceToMove -= vsJobSettings.KnifeBeforeSlice - vsJobSettings.KnifeAfterSlice;
            double timeOfKnifeMoving = distanceToMove / velocityToMoveWith;

            return timeOfCutting + timeOfKnifeMoving;
        }
        public double EstimateDebrisDetection() => 8d;

        public double EstimateDebrisRemoval()
        {
            IVsJobSettings vsJobSettings = semProjectHelper.SemProjectSettings.VsJobSettings;
            var distanceToMove = vsJobSettings.KnifeBeforeSlice - vsJobSettings.KnifeParkPosition;
            var velocityToMoveWith = defaultKnifeSpeed;
            // The slice count is divided by 130 as an integer, so fewer than 130 slices add
            // nothing and 300 slices count as 2. Each unit is three knife moves from
            // KnifeBeforeSlice to the park position.
            return vsJobSettings.NumberOfSlicesToPerform.GetValueOrDefault() / 130 * (distanceToMove / velocityToMoveWith) * 3;
        }

        /// <summary>
        /// Provides estimation of time aligning time barely in selected tiles.
        /// </summary>
        public long EstimateLocalAligningTime(Guid layerGuid)
        {
            long aligningTime = 0;
            ITileLayer targetedTileLayer = semProjectHelper.FindTilelayer(layerGuid);
            SemAcquisitionParameters tileSetParameters = tileLayerDataCache.GetParameters(targetedTileLayer);
            // Only tiles that the current job type will actually acquire are counted.
            var tilesCount = targetedTileLayer.Tiles.Where(tile => IsTilePlannedForAcquisition(tile, tileSetParameters)).Count();
            List<IAutofunctionDefinition> autofunctions = tileSetParameters.AutofunctionsDefinitions.ToSafeList();
            List<ISelectedTileList> autofunctionsSelectedTilesLists = tileSetParameters.AutofunctionSelectedTilesLists.ToSafeList();

            aligningTime += EstimateAligningTime(autofunctions.Where(x => x.LocalSelected)) * tilesCount +
                EstimateSelectedAligningTime(targetedTileLayer, autofunctions, autofunctionsSelectedTilesLists, tileSetParameters);

            return aligningTime;
        }

        public long EstimateAligningTime(IEnumerable<IAutofunctionDefinition> afs)
        {
            long estimatedAligningTime = 0;

            foreach (IAutofunctionDefinition autofunction in afs)
            {
                estimatedAligningTime += EstimateAutofunctionTime(autofunction);
            }

            return estimatedAligningTime;
        }

        /// <summary>
        /// Per cut, this is two extra stabilizations plus one per tile per energy level. Unlike the
        /// cut estimate, zero energy levels here removes the per-tile part entirely.
        /// </summary>
        public long EstimateStabilizationTimeForSingleCut(Guid layerGuid, int tilesCount)
        {
            double stabilizationTimeBeforeZero = 0;
            ITileLayer targetedTileLayer = semProjectHelper.FindTilelayer(layerGuid);
            ISemAcquisitionParameters tileSetParameters = semProjectHelper.GetTilesetParameters(targetedTileLayer);

            double stabilizationTimePerTile = EstimateSingleStabilizationTime(layerGuid);
            double stabilizationTimeAfterZero = 2 * stabilizationTimePerTile;
            double stabilizationTimePerTilePerEnergy = stabilizationTimePerTile * tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels;
            double totalTimeOfStabilization = stabilizationTimeBeforeZero + stabilizationTimeAfterZero + stabilizationTimePerTilePerEnergy * tilesCount;

            return (long)totalTimeOfStabilization;
        }

        public double EstimateSingleStabilizationTime(Guid layerGuid)
        {
            ITileLayer targetedTileLayer = semProjectHelper.FindTilelayer(layerGuid);
            ISemAcquisitionParameters tileSetParameters = semProjectHelper.GetTilesetParameters(targetedTileLayer);

            var resultTime = 0.0;

            if (tileSetParameters.IsSelectedForAcquisition)
            {
                // Stabilization counts only when the position-alignment autofunction, matched by
                // its display name, is locally selected. Otherwise the result is 0.
                var currentStabilization = tileSetParameters.AutofunctionsDefinitions.ToSafeList().FirstOrDefault(x => x.Name == AutofunctionsHelper.positionAlignmentInfo.DisplayName);
                if (currentStabilization != null && currentStabilization.LocalSelected)
                {
                    var posStabilizationSettings = currentStabilization.Settings as IPositionAlignmentSettings;
                    // Raw scan time of the stabilization image is pixel count times dwell time. It
                    // is then scaled by the factor below.
                    resultTime = posStabilizationSettings.Resolution.Height * posStabilizationSettings.Resolution.Width * posStabilizationSettings.DwellTime;

                    var shorterSide = Math.Min(posStabilizationSettings.Resolution.Height, posStabilizationSettings.Resolution.Width);
                    // The shorter side is rounded down to a power of two. That value is halved
                    // again when the side is less than 1.5 times the power. For example, 1000
                    // gives 512 (512 + 256 <= 1000), and 700 gives 256.
                    var powerOfTwo = (int)Math.Log(shorterSide, 2);
                    var nearestSmallerPowerOfTwo = Math.Pow(2, powerOfTwo);

                    var pixelNumberOfStab = (int)nearestSmallerPowerOfTwo;

                    if (nearestSmallerPowerOfTwo + Math.Pow(2, powerOfTwo - 1) > shorterSide)
                    {
                        pixelNumberOfStab = (int)(nearestSmallerPowerOfTwo / 2);
                    }

                    var pixelNumberOfStabSquared = pixelNumberOfStab * pixelNumberOfStab;
                    // The factor is the square of that size relative to 128 * 128 * 8 pixels. For
                    // example, 512 gives 262144 / 131072 = 2.
                    var pixelNumberOfStabFactor = pixelNumberOfStabSquared / 128.0 / 128.0 / 8.0;
                    resultTime *= pixelNumberOfStabFactor;

                    // A fixed 1.5 s is added to every stabilization on top of the scanned time.
                    resultTime += 1.5;
                }
            }

            return resultTime;
        }

        #region Private methods

        /// <summary>
        /// Cut time for the tiles of one grid: each tile's scan time plus stage settling,
        /// multiplied by the number of planned tiles, plus energy-switch and per-tile-per-energy
        /// overhead. Returns 0 when the grid is missing, not selected, or has nothing left under
        /// the Mea job type, which takes the remaining tiles. forceComputation skips those checks and also counts tiles that are
        /// already acquired.
        /// </summary>
        private long EstimateSingleCutAcquisitionTime(Guid layerGuid, bool forceComputation = false)
        {
            ITileLayer targetedTileLayer = semProjectHelper.FindTilelayer(layerGuid);
            SemAcquisitionParameters tileSetParameters = tileLayerDataCache.GetParameters(targetedTileLayer);

            if (targetedTileLayer == null || (!forceComputation && ((targetedTileLayer.AllTilesAreAcquired && tileSetParameters.CurrentJobType == JobType.Mea) 
                || !tileSetParameters.IsSelectedForAcquisition)))
            {
                return 0;
            }

            int amountOfTiles = targetedTileLayer.Tiles.Where(tile => IsTilePlannedForAcquisition(tile, tileSetParameters, forceComputation)).Count();
            double estimatedTileAcquisitionTime = EstimateSingleTileAcquisitionTime(tileSetParameters, layerGuid);

            //Tile settling time.
            double settlingTime = (semProjectHelper.SemSettingsService.Settings?.Stage.SettlingTime_ms ?? 0) / 1000.0 + 1.0;
            // Settling is paid once per energy level on every tile. A grid with no energy levels
            // is still counted as one pass.
            estimatedTileAcquisitionTime += settlingTime * (tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels > 0 ? tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels : 1);
            estimatedTileAcquisitionTime *= amountOfTiles;

            //Time needed for switching energies in MeaScan.
            if (tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
            {
                // The EnergySwitchTime charge is added once per cut, not once per tile, and only
                // when there is more than one level to switch between.
                if (tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels > 1)
                    estimatedTileAcquisitionTime += tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels * EnergySwitchTime;

                // Adds 1 s for each tile at each energy level. For example, 10 tiles at 3 levels
                // adds 30 s.
                estimatedTileAcquisitionTime += amountOfTiles * tileSetParameters.MeaSettings.NumberOfUsedEnergyLevels;
            }
            else
            {
                // Without energy levels, the whole cut gets a single extra second rather than one
                // per tile.
                estimatedTileAcquisitionTime++;
            }

            return (long)estimatedTileAcquisitionTime;
        }

        /// <summary>
        /// Estimates acquisition single of single tile in seconds.
        /// </summary>
        /// <param name="parameters">Grid parameters set.</param>
        private double EstimateSingleTileAcquisitionTime(SemAcquisitionParameters parameters, Guid tileSetId)
        {
            // Acquisition time of single tile is calculate based on product of dwell time, scan resolution, line integration, set number of frames, sum factor.
            // Acquisition over whole tile parameters set is reckoned with extra constant to every tileset (0.3 s).
            // This time is estimated as mean additional time that is required for almost every tile acquisition - it covers time where RoI is moving etc.
            double acquisitionTime = 0;
            // Without a microscope manager, the electron beam is assumed, and a missing DwellTime
            // leaves the scan time at 0.
            BeamType beamType = semMicroscopeManager == null ? BeamType.Electron : semMicroscopeManager.CurrentBeamType;
            double dwellTimeInSeconds = 0;
            if (parameters.DwellTime != null)
            {
                dwellTimeInSeconds = parameters.DwellTime.GetValue(TimeUnit.Seconds);
            }
            else if (semMicroscopeManager != null)
            {
                dwellTimeInSeconds = (double)(Rendario.Common.Quantities.Quantity)semMicroscopeManager.Acquisition.GetDwellTime(beamType);
            }

            dwellTimeInSeconds *= parameters.ScanResolution.Width * parameters.ScanResolution.Height;

            if (parameters.ReducedAreaParameters.IsUsed)
            {
                // With reduced area in use, the scan time is further multiplied by the
                // reduced-area location's height and width.
                dwellTimeInSeconds *= parameters.ReducedAreaParameters.Location.Height;
                dwellTimeInSeconds *= parameters.ReducedAreaParameters.Location.Width;
            }

            dwellTimeInSeconds *= parameters.LineIntegration;

            // Frames are summed over all used energy levels, so the scan time covers every level
            // in one tile. Without levels, the reference frame count is used instead.
            if (parameters.MeaSettings.UseNumberOfFrames)
            {
                int numberOfFrames = 0;
                if (parameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
                {
                    foreach (ISemMeaEnergyLevel energyLevel in parameters.MeaSettings.UsedEnergyLevels)
                    {
                        numberOfFrames += energyLevel.NumberOfFrames;
                    }
                }
                else
                {
                    numberOfFrames = parameters.MeaSettings.ReferenceNumberOfFrames;
                }

                dwellTimeInSeconds *= numberOfFrames;
            }

            // Each enabled quad beyond the first adds 20 % to the scan time, so 6 quads double it.
            // Without VS parameters, one quad is assumed.
            var quadsCount = parameters.VsAcquisitionParameters?.Quads.Count(q => q.Enabled) ?? 1;
            dwellTimeInSeconds *= 1 + ((quadsCount - 1) / 5.0);

            acquisitionTime += dwellTimeInSeconds;

            //Time overhead of tile setting into position. 
            acquisitionTime += 0.3;

            //Encoding time.
            acquisitionTime += quadsCount * (1 + (parameters.ScanResolution.Width / 3000)) * 0.05;

            if (parameters.IsFocusStackEnabled)
            {
                //Stage settling time or something like that.
                acquisitionTime += (semProjectHelper.SemSettingsService.Settings?.Acquisition.SettlingTime_ms ?? 0) / 1000.0;
                // The plane count multiplies everything above it, including the 0.3 s positioning
                // and the encoding overhead. External estimations below are added only once.
                acquisitionTime *= parameters.FocusSettings.FocusStackingData.NumberOfPlanes;
            }

            foreach (IExternalTileTimeEstimation item in SemApi.Current.ExternalTimeEstimationService.GetExternalTileTimeEstimations())
            {
                acquisitionTime += item.GetEstimatedTimeForTile(tileSetId).TotalSeconds;
            }

            return acquisitionTime;
        }

        private long EstimateSelectedAligningTime(ITileLayer tileLayer, IList<IAutofunctionDefinition> autofunctions, IList<ISelectedTileList> tileLists, SemAcquisitionParameters parameters)
        {
            var aligningTime = 0L;
            foreach (var af in autofunctions)
            {
                ISelectedTileList selectedTileList = tileLists?.FirstOrDefault(list => list.Guid == af.SelectedTilesListGuid);
                if (selectedTileList != null)
                {
                    int tilesCount = 0;
                    foreach (TileCoord tileCoord in selectedTileList.SelectedTiles)
                    {
                        // Coordinates outside the current grid size are skipped, so a stale list
                        // cannot index past the tile array.
                        if (tileCoord.Column < tileLayer.Columns && tileCoord.Row < tileLayer.Rows)
                        {
                            ITile tile = tileLayer.Tiles[tileCoord.Column, tileCoord.Row];
                            if (IsTilePlannedForAcquisition(tile, parameters))
                            {
                                tilesCount++;
                            }
                        }
                    }

                    // Only autofunctions linked to an existing selected-tile list are counted
                    // here. This is independent of their Once and Local flags.
                    aligningTime += EstimateAutofunctionTime(af) * tilesCount;
                }
            }

            return aligningTime;
        }

        /// <summary>
        /// Estimates time of single autofunction dependent to its type.
        /// </summary>
        /// <param name="af">The IAutofunction.</param>
        private long EstimateAutofunctionTime(IAutofunctionDefinition af)
        {
            // This required time is estimated based on set of afs that will be implemented - it contains time that are required
            // for execution of the task as well as time that were necessary for performed of previous task so that AF can run.
            long estimatedTime = 0;

            // Values are in whole seconds. Types not listed here count as 0.
            switch (af.Settings.Type)
            {
                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Focus:
                    estimatedTime = 14;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Brightness:
                    estimatedTime = 4;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Contrast:
                    estimatedTime = 4;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Astigmatizm:
                    estimatedTime = 18;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Wobbler:
                    estimatedTime = 4;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.AutoWobbler:
                    estimatedTime = 12;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.Stigmation:
                    estimatedTime = 4;
                    break;

                case AutoFunctionLibrarySem.Interfaces.Types.AutoFunctionType.StageMovement:
                    estimatedTime = 5;
                    break;
            }

            return estimatedTime;
        }

        /// <summary>
        /// Determines if tile is planned for acquisition depending on current layer job type.
        /// </summary>
        /// <param name="tile">The tile to check.</param>
        /// <param name="parameters">Grid parameters set.</param>
        /// <param name="forceComputation">only for setting IResults, IResult acquisition tiles that were already acquired are not recalculated.
        /// Enabling this means that time required to acquire them is added as well, but it's still less than total time of one cut for full IResult.
        /// Reason for this is that thease tiles are not supposed to be part of the analysis, but we don't want to change current, working thing</param>
        private bool IsTilePlannedForAcquisition(ITile tile, SemAcquisitionParameters parameters, bool forceComputation = false)
        {
            // The Bulk job type, which takes every tile at each cut, and forced computation also
            // count tiles that are already acquired. Other
            // job types count only queued or running tiles.
            if (parameters.CurrentJobType == JobType.Bulk || forceComputation)
            {
                return tile.Queued || tile.InProgress || tile.Acquired;
            }
            else
            {
                return tile.Queued || tile.InProgress;
            }
        }
        #endregion
    }
}
