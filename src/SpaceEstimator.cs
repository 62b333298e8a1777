/*
 * Estimates disk space in bytes for SEM tile layers, split into space already used by acquired
 * data and space still needed. EstimateDataSize derives a tile size from pixel format and tile
 * dimensions, multiplies it by planes, channels, frames and tiles for the needed space, and asks
 * the image data service which images exist for the used space. It then adds stabilization
 * reference-tile space and processing-service space from
 * ComputeProcessingServiceSpaceRequirements, which counts the stitched plane plus an HLDM pyramid
 * from EstimateHLDMSize. EstimateProjectDataSize sums the layers and adds autofocus and
 * background-image reserves. Bulk jobs multiply by the slice count from the project's volume
 * settings.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager;
/// <summary>
/// estimate space in bytes needed for the SEM project tile layers or given tilelayer.
/// </summary>
public class SpaceEstimator
{
    /// <summary>
    /// Supplies per-layer acquisition parameters; every public estimate returns zero or an empty
    /// DataSize when it has none for the layer.
    /// </summary>
    private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
    private readonly ISemProjectHelper semProjectHelper;
    private readonly IImageDataService imageDataService;

    public SpaceEstimator(ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache,
        ISemProjectHelper semProjectHelper, IImageDataService imageDataService)
    {
        this.tileLayerDataCache = tileLayerDataCache;
        this.semProjectHelper = semProjectHelper;
        this.imageDataService = imageDataService;
    }

    /// <summary>
    /// Computes space needed for the processing service in bytes
    /// </summary>
    public long ComputeSpaceNeededForProcessingService(ITileLayer? tileLayer)
    {
        var parameters = tileLayerDataCache.GetParameters(tileLayer)!;
        if (tileLayer == null || parameters == null)
        {
            return 0;
        }
        
        if (parameters.IsSelectedForAcquisition)
        {
            // Slices start as the energy level count; for Bulk jobs they are multiplied by the
            // slices to perform, so 3 levels and 50 slices give 150, and a missing slice count
            // gives 0 bytes.
            int slices = parameters.MeaSettings.NumberOfUsedEnergyLevels;
            if (parameters.CurrentJobType == JobType.Bulk)
            {
                slices *= semProjectHelper.SemProjectSettings.VsJobSettings.NumberOfSlicesToPerform ?? 0;
            }

            return ComputeProcessingServiceSpaceRequirements(parameters, tileLayer, slices);
        }

        return 0;
    }

    /// <summary>
    /// The whole estimate runs synchronously and is returned as a completed task; cancellation
    /// surfaces as an OperationCanceledException thrown from the loops.
    /// </summary>
    public Task<DataSize> EstimateDataSize(ITileLayer? tileLayer, CancellationToken cancellationToken, int? channelsToProcess = null)
    {
        #region fill edge values
        long acquiredSize = 0;
        long neededFreeSpace = 0;

        if (tileLayer == null || tileLayer.IsDestroyed)
        {
            return Task.FromResult(new DataSize(acquiredSize, neededFreeSpace, 0));
        }

        var tiles = tileLayer.Tiles.ToList();
        var parameters = tileLayerDataCache.GetParameters(tileLayer)!;
        if (tiles == null || parameters == null)
        {
            return Task.FromResult(new DataSize(acquiredSize, neededFreeSpace, 0));
        }
        // A layer with no used energy levels is counted as one channel, which keeps the products
        // nonzero and the later divisions by numberOfChannels valid.
        int numberOfChannels = parameters.MeaSettings.NumberOfUsedEnergyLevels == 0 ? 1 : parameters.MeaSettings.NumberOfUsedEnergyLevels;
        (int tileNativeWidth, int tileNativeHeight) = GetActualTileDimensions(parameters, tileLayer);
        // For example a 16-bit 1024×1024 tile gives 2,097,152 pixel bytes plus the 38,000-byte
        // header, 2,135,152 in total.
        long tileSize = (long)(tileLayer.PixelFormat.BitsPerPixel == 16 ? 2 : 1) * tileNativeWidth * tileNativeHeight + 38000;//38000 is the header size
        List<int> planes = tileLayer.PlaneInfos.Keys.ToList();
        // With no planes, minPlane is 0 and planeCount is 0, so the plane loop below is skipped.
        int minPlane = planes.DefaultIfEmpty(0).Min();
        // The count of plane indices from the lowest to the highest. Planes 2..5 give 4.
        int planeCount = planes.Any() ? planes.Max() - minPlane + 1 : 0;
        long sizeForPsSortedStacks = 0;
        long sizeForPs = 0;
        int thumbnailSize = 0;
        int totalPlanesNum;
        // Compensate VS data which is processed for each volume slice, not only for each energy level and plane: 
        if (parameters.CurrentJobType == JobType.Bulk)
        {
            // Example: 3 levels, 50 slices and planes 0..2 give 150 planes, 3 counted as already
            // sorted stacks and 147 only as future processing.
            totalPlanesNum = numberOfChannels * (semProjectHelper.SemProjectSettings.VsJobSettings.NumberOfSlicesToPerform ?? 0);
            sizeForPsSortedStacks = ComputeProcessingServiceSpaceRequirements(parameters, tileLayer, planeCount);
            sizeForPs = ComputeProcessingServiceSpaceRequirements(parameters, tileLayer, totalPlanesNum - planeCount);
            if (semProjectHelper.SemSettingsService.Settings.Processing.CreateThumbnails)
            {
                int thumbnailWidth = semProjectHelper.SemSettingsService.Settings.Processing.ThumbnailsWidth;
                // Thumbnail height keeps the tile aspect ratio with integer division, so a
                // 2048×1024 tile at width 256 gives 128 and a 32,768-byte thumbnail.
                int thumbnailHeight = tileNativeHeight * thumbnailWidth / tileNativeWidth;
                thumbnailSize = thumbnailWidth * thumbnailHeight;
            }
        }
        else
        {
            // Outside Bulk jobs each energy level is multiplied by the focus stack depth, or by 1
            // when focus stacking is off.
            int focusStackLength = parameters.IsFocusStackEnabled ? parameters.FocusSettings.FocusStackingData.NumberOfPlanes : 1;
            totalPlanesNum = numberOfChannels * focusStackLength;
        }

        // An explicit channelsToProcess replaces the layer's channel definition count for both the
        // needed and the acquired totals.
        var channels = channelsToProcess == null ? tileLayer.ChannelDefinitions.Count : (int)channelsToProcess;
        var frames = tileLayer.TimeFrames;
        var acquiredTilesCount = tiles.Where(x => x.Acquired).Count();
        // Include tiles which can be modified during acquisition:
        var tilesToProcess = tiles.Where(x => x.Acquired || x.Queued || x.InProgress).Count();
        // Needed space covers every plane, channel and frame of each tile that is acquired, queued
        // or in progress.
        neededFreeSpace += tileSize * totalPlanesNum * tilesToProcess * channels * frames;
        neededFreeSpace += (long)thumbnailSize * totalPlanesNum * tilesToProcess;
        #endregion fill edge values

        // Plane indices run contiguously from the lowest to the highest, so a gap in the plane set
        // is still queried.
        for (int plane_i = minPlane; plane_i < minPlane + planeCount; ++plane_i)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Trace(this, "EstimateDataSize task has been canceled.");
                cancellationToken.ThrowIfCancellationRequested();
            }
            foreach (var tile in tiles)
            {
                var tileNotEmpty = false;
                for (int frame_i = 0; frame_i < (long)frames; ++frame_i)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Log.Trace(this, "EstimateDataSize task has been canceled.");
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    for (int ch_i = 0; ch_i < channels; ++ch_i)
                    {
                        // A failing image check is logged and treated as no image, so one bad tile
                        // does not stop the estimate.
                        try
                        {
                            if (imageDataService.HasTileImage(tile, plane_i, ch_i, frame_i))
                            {
                                tileNotEmpty = true;
                                acquiredSize += tileSize;
                            }
                        }
                        catch (Exception exc)
                        {
                            Log.Error(this, "Exception has been thrown during space estimation.", exc);
                        }
                    }
                }
                // A thumbnail is counted once per tile and plane when any frame or channel of that
                // plane has an image.
                if (tileNotEmpty)
                {
                    acquiredSize += thumbnailSize;
                }
            }
        }
        if (numberOfChannels > 0)
        {
            // Dividing by numberOfChannels counts the reference tile once per plane rather than
            // once per energy level, so 150 planes over 3 channels give 50 reference tiles.
            long sizeForReferenceTile = ComputeStabilizationSpaceRequirementsPerReferenceTile(tileSize, parameters);
            // For all volume slices
            neededFreeSpace += sizeForReferenceTile * totalPlanesNum / numberOfChannels;
            // The current volume slice
            acquiredSize += sizeForReferenceTile * planeCount / numberOfChannels;
            if (parameters.CurrentJobType == JobType.Bulk)
            {
                // Compensate VS data which is processed for each volume slice, not only for each energy level and plane: 
                // For all volume slices:
                neededFreeSpace += sizeForReferenceTile * totalPlanesNum / numberOfChannels * tilesToProcess;
                // The current volume slice:
                acquiredSize += sizeForReferenceTile * planeCount / numberOfChannels * acquiredTilesCount;
            }
        }
        // The sorted-stack part counts as both acquired and needed, while the remaining processing
        // space counts only as needed.
        acquiredSize += sizeForPsSortedStacks;
        neededFreeSpace += sizeForPsSortedStacks + sizeForPs;
        return Task.FromResult(new DataSize(acquiredSize, neededFreeSpace, 0));
    }

    /// <summary>
    /// Computes the space needed for stabilization in bytes per a single tile
    /// in the currently selected reference tile.
    /// </summary>
    public long ComputeStabilizationSpaceRequirementsPerReferenceTile(long tileSize, SemAcquisitionParameters parameters)
    {
        long sizeForReferenceTile = 0;
        // Only a position alignment autofunction found by its display name, locally selected and
        // carrying position-alignment settings adds space; a 512×512 resolution gives (262,144 +
        // 10,000) × 0.67, truncated to 182,336 bytes.
        IAutofunctionDefinition? autofunctionDefinition = parameters.AutofunctionsDefinitions.FirstOrDefault(x => x.Name == AutofunctionsHelper.positionAlignmentInfo.DisplayName);
        if (autofunctionDefinition is { LocalSelected: true }
            && autofunctionDefinition.Settings is IPositionAlignmentSettings { } positionAlignmentSettings)
        {
            sizeForReferenceTile += (long)((positionAlignmentSettings.Resolution.Width * positionAlignmentSettings.Resolution.Height + 10000)
                * 0.67); // Weight set ad hoc
        }
        return sizeForReferenceTile;
    }

    /// <summary>
    /// Layers are estimated one after another, and each layer's DataSize total is added.
    /// </summary>
    internal async Task<long> EstimateProjectDataSize(IProject project, List<ITileLayer> layers, CancellationToken cancellationToken)
    {
        long totalSize = 0L;

        // Sum up the data size of all layers:
        foreach (var layer in layers)
        {
            DataSize dataSize = await EstimateDataSize(layer, cancellationToken).ConfigureAwait(false);
            totalSize = totalSize + dataSize.Total;
        }

        // Save space for stabilization:
        long autofocusSize = layers.Sum(x => x.PlaneInfos.Count) * 1024 * 10;

        // Save space for background image:
        long backgroundImageSize = 0;
        foreach (var layer in layers)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Trace(this, "EstimateProjectDataSize task has been canceled.");
                cancellationToken.ThrowIfCancellationRequested();
            }

            // A layer that the cache has no parameters for has nothing to estimate.
            var parameters = tileLayerDataCache.GetParameters(layer);
            if (parameters == null)
            {
                continue;
            }
            (int tileNativeWidth, int tileNativeHeight) = GetActualTileDimensions(parameters, layer);
            // The background-image reserve uses two bytes per pixel for each acquired, queued or
            // in-progress tile, so ten 1024×1024 tiles reserve 20,971,520 bytes.
            backgroundImageSize += (long)tileNativeWidth * tileNativeHeight * layer.Tiles.Where(x => x.Acquired || x.Queued || x.InProgress).Count() * 2;
        }
        // The autofocus reserve is 10 KiB for each plane entry of each layer, including layers
        // skipped above for lacking parameters.
        return totalSize + backgroundImageSize + autofocusSize;
    }

    /// <summary>
    /// With a reduced area, each dimension is scaled by its location fraction and rounded, so a
    /// 2048-pixel tile at fraction 0.25 becomes 512.
    /// </summary>
    private (int tileNativeWidth, int tileNativeHeight) GetActualTileDimensions(ISemAcquisitionParameters parameters, ITileLayer tileLayer)
    {
        var tileNativeWidth = tileLayer.TilePixelWidth;
        var tileNativeHeight = tileLayer.TilePixelHeight;
        if (parameters.ReducedAreaParameters.IsUsed)
        {
            tileNativeWidth = (int)Math.Round(tileNativeWidth * parameters.ReducedAreaParameters.Location.Width);
            tileNativeHeight = (int)Math.Round(tileNativeHeight * parameters.ReducedAreaParameters.Location.Height);
        }

        return (tileNativeWidth, tileNativeHeight);
    }

    /// <summary>
    /// Computes space needed for the processing service in bytes
    /// </summary>
    public long ComputeProcessingServiceSpaceRequirements(ISemAcquisitionParameters? parameters, ITileLayer? tileLayer, int numberOfSlices)
    {
        long neededSpace = 0;
        // Returns 0 without MEA settings or used energy levels; when parameters are present the
        // tile layer is dereferenced without a null check.
        if (parameters?.MeaSettings != null && parameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
        {
            (int tileNativeWidth, int tileNativeHeight) = GetActualTileDimensions(parameters, tileLayer!);
            int bytesPerPixel = tileLayer!.PixelFormat.BitsPerPixel == 16 ? 2 : 1;
            long entireTileSize = bytesPerPixel * tileNativeWidth * tileNativeHeight;
            long totalWidth = tileNativeWidth * tileLayer.Columns;
            // In order to prevent part of the plane being calculated twice we substract the overlap: 
            totalWidth -= (int)(tileNativeWidth * tileLayer.HorizontalOverlap * tileLayer.Columns);
            long totalHeight = tileNativeHeight * tileLayer.Rows;
            totalHeight -= (int)(tileNativeHeight * tileLayer.VerticalOverlap * tileLayer.Rows);
            long planeSize = bytesPerPixel * totalWidth * totalHeight;
            var tilesAffectedByScan = tileLayer.Tiles.Where(x => x.Queued || x.InProgress || x.Acquired).Count();
            // Nothing is counted unless processing after acquisition is enabled; deconvolution and
            // registration each add a full copy of every affected tile for each slice.
            if (parameters.ProcessingParameters.ProcessAfterAcquisition && parameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
            {
                if (parameters.ProcessingParameters.Deconvolution)
                {
                    // Memory needed by Deconvolution's in-memory mode and re-sorting:
                    neededSpace += entireTileSize * numberOfSlices * tilesAffectedByScan;
                }
                if (parameters.ProcessingParameters.Registration)
                {
                    // Memory needed by Registration and re-sorting (3D Registration needed to be counted):
                    neededSpace += entireTileSize * numberOfSlices * tilesAffectedByScan;
                }
                // Multiplier of 1.1 ensures safe memory allocation.
                neededSpace += (long)(planeSize * 1.1) * numberOfSlices
                    + EstimateHLDMSize((int)(totalWidth * 1.1), (int)(totalHeight * 1.1), numberOfSlices, bytesPerPixel); // space for HLDM pyramid files
            }
        }
        return neededSpace;
    }

    /// <summary>
    /// Counts pyramid levels from 1 up to levelCount − 1, where level L uses blocks of 128·2^L
    /// pixels per axis, each costing 128³·bytesPerPixel + 24 bytes; level 0 is not counted and a
    /// largest dimension up to 128 gives 0. Example 1024×1024×10 at 2 bytes: levelCount 4, blocks
    /// 16 + 4 + 1 = 21, times 4,194,328 bytes gives 88,080,888.
    /// </summary>
    public long EstimateHLDMSize(int width, int height, int depth, int bytesPerPixel)
    {
        float baseSize = 128; // HLDM default base size
        // The pyramid will continue until the volume of a smallest image become
        // less than baseSize*[baseSize*baseSize*bytesPerPixel + 24] bytes, where
        // 24 bytes is for arrangement of HLDM tree in files.

        int maxSize = Math.Max(Math.Max(width, height), depth);
        double levelCount = 1 + Math.Ceiling(Math.Log(maxSize / baseSize, 2));
        float tileSize = baseSize * baseSize * baseSize * bytesPerPixel + 24;
        double pyramidSize = 0;

        for (int level = 1; level < levelCount; ++level)
        {
            double blocksX = Math.Ceiling(width / (baseSize * Math.Pow(2, level)));
            double blocksY = Math.Ceiling(height / (baseSize * Math.Pow(2, level)));
            double blocksZ = Math.Ceiling(depth / (baseSize * Math.Pow(2, level)));
            pyramidSize += tileSize * blocksX * blocksY * blocksZ;
        }

        return (long)pyramidSize;
    }

}
