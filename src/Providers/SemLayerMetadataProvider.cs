/*
 * Stores and reads SEM layer metadata as text files in each layer's metadata folder, one file per
 * metadata kind, named by the SemMetadataProvider constants. Layers are looked up by Guid through
 * the layers manager. A Guid that finds nothing, or finds something that is not ILayerPluginInfo,
 * makes reads return false, empty or null, and makes writes do nothing. StoreAllLayerMetadata
 * pulls the metadata out of a SEM tile image and writes it to the target layer, where
 * CheckMetadata, GetAllLayerMetadata and GetMetadata can read it back. Every path goes through
 * GetMetadataFilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plugin.SEM.Interfaces;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using SystemInterface.IO;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Providers
{
  public class SemLayerMetadataProvider : ILayerMetadataProvider
  {
    private readonly IImageDataService imageDataService;
    private readonly IConfigurationProvider configurationProvider;
    private readonly IFile fileWrap;
    private readonly ILayersManagerService layersManagerService;
    private readonly IImageMetadataProvider semImageMetadataProvider;

    public SemLayerMetadataProvider(IImageMetadataProvider semImageMetadataProvider,
      IImageDataService imageDataService, IFile fileWrap, ILayersManagerService layersManagerService,
      IConfigurationProvider configurationProvider)
    {
      this.imageDataService = imageDataService;
      this.fileWrap = fileWrap;
      this.layersManagerService = layersManagerService;
      this.configurationProvider = configurationProvider;
      this.semImageMetadataProvider = semImageMetadataProvider;
    }

    public bool CanServe(Type metadataType)
    {
      return metadataType == typeof(MetadataQuantified);
    }

    /// <summary>
    /// Returns true when either the ini or the xml file exists for the layer. The ini file is
    /// checked first, so the xml path is only probed when the ini file is absent.
    /// </summary>
    public bool CheckMetadata(Guid layerGuid)
    {
      var layer = layersManagerService.FindLayer(layerGuid) as ILayerPluginInfo;

      if (layer != null)
      {
        var metadataPath = GetMetadataFilePath(layer, SemMetadataProvider.iniMetadataFilename);

        if (fileWrap.Exists(metadataPath))
          return true;

        var quantifiedMetadataPath = GetMetadataFilePath(layer, SemMetadataProvider.xmlMetadataFilename);

        if (fileWrap.Exists(quantifiedMetadataPath))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Builds a dictionary keyed by metadata file name, with the whole file text as the value, so
    /// it holds at most two entries. A missing file or an unknown layer just leaves entries out.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetAllLayerMetadata(Guid layerGuid)
    {
      var metadataDictionary = new Dictionary<string, string>();
      var sourceLayer = layersManagerService.FindLayer(layerGuid) as ILayerPluginInfo;

      void ReadAndAddMetadata(string metadataFileName)
      {
        var path = GetMetadataFilePath(sourceLayer, metadataFileName);

        if (fileWrap.Exists(path))
        {
          var content = fileWrap.ReadAllText(path);
          metadataDictionary.Add(metadataFileName, content);
        }
      }

      if (sourceLayer != null)
      {
        ReadAndAddMetadata(SemMetadataProvider.iniMetadataFilename);
        ReadAndAddMetadata(SemMetadataProvider.xmlMetadataFilename);
      }

      return metadataDictionary;
    }

    /// <summary>
    /// Only the xml file is read and deserialized. The as cast yields null when the deserialized
    /// object is not a T, and an unknown layer or a missing file also gives null.
    /// </summary>
    public T GetMetadata<T>(Guid layerGuid) where T : class
    {
      if (layersManagerService.FindLayer(layerGuid) is ILayerPluginInfo layer)
      {
        var metadataPath = GetMetadataFilePath(layer, SemMetadataProvider.xmlMetadataFilename);

        if (fileWrap.Exists(metadataPath))
          return MetadataQuantified.Deserialize(fileWrap.ReadAllText(metadataPath)) as T;
      }

      return default(T);
    }

    /// <summary>
    /// Acts only when the source is a tile layer whose PluginGuid equals PluginGuidHolder.Guid and
    /// the target is a plugin layer. Metadata is read from the first acquired tile, using the given
    /// plane and channel, or else FirstPlaneIndex and channel 0. Each returned key becomes a file
    /// name in the target folder. Because SemMetadataProvider keys its entries with the same file
    /// name constants, the read methods find these files.
    /// </summary>
    public void StoreAllLayerMetadata(Guid sourceLayerGuid, Guid targetLayerGuid, int? sourcePlane = null, int? sourceChannel = null)
    {
      var sourceLayer = layersManagerService.FindLayer(sourceLayerGuid) as ITileLayer;
      var targetLayer = layersManagerService.FindLayer(targetLayerGuid) as ILayerPluginInfo;

      // Check for SEM image
      if (sourceLayer?.PluginGuid == PluginGuidHolder.Guid && targetLayer != null)
      {
        var tile = sourceLayer.Tiles.FirstOrDefault(tl => tl.Acquired);
        if (tile != null)
        {
          using (var stream =
            imageDataService.GetTileImageStream(sourceLayerGuid, tile.Row, tile.Column,
              sourcePlane ?? sourceLayer.FirstPlaneIndex, sourceChannel ?? 0))
          {
            if (stream != null)
            {
              var metadataDictionary = semImageMetadataProvider.GetAllImageMetadata(stream);
              foreach (var valuePair in metadataDictionary)
              {
                var path = GetMetadataFilePath(targetLayer, valuePair.Key);
                fileWrap.WriteAllText(path, valuePair.Value);
              }
            }
          }
        }
      }
    }

    public void SetMetadata<T>(Guid layerGuid, T metaData) where T : class
    {
      if (metaData is MetadataQuantified quantifiedMetaData)
        if (layersManagerService.FindLayer(layerGuid) is ILayerPluginInfo layer)
        {
          var path = GetMetadataFilePath(layer, SemMetadataProvider.xmlMetadataFilename);
          fileWrap.WriteAllText(path, quantifiedMetaData.Serialize());
        }
    }

    /// <summary>
    /// Creates the layer's metadata folder when it is missing, so even the read-only checks can
    /// leave an empty folder behind.
    /// </summary>
    private string GetMetadataFilePath(ILayerPluginInfo layer, string metadataFileName)
    {
      var folder = configurationProvider.GetLayerMetaDataFolder(layer);

      var fullPath = Path.Combine(folder, metadataFileName);

      if (!Directory.Exists(folder))
        Directory.CreateDirectory(folder);

      return fullPath;
    }
  }
}
