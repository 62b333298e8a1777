/*
 * Reads and writes SEM image metadata kept in two private TIFF tags: an XML form parsed into
 * MetadataQuantified and a raw ini text. Each tag access copies the stream into memory and works
 * on the copy with LibTiff while a RendarioTiffTagExtender is alive. It then rewinds the caller's
 * stream to position 0, so several calls can run on one stream in a row. Read failures are logged
 * and give null, and write failures are logged and give false. CopyImageMetadataWithParameters
 * combines a read and a write to carry metadata from one image file to another with new geometry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using BitMiracle.LibTiff.Classic;
using Rendario.Common.Metadata;
using Maps.Common.Extensions;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.Utils;
using Maps.LoggingService;
using Length = Rendario.Common.Quantities.Length;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Providers
{
  public class SemMetadataProvider : IImageMetadataProvider
  {
    /// <summary>
    /// These names are also the dictionary keys returned by GetAllImageMetadata, and
    /// SemLayerMetadataProvider uses those keys as file names on disk.
    /// </summary>
    public const string xmlMetadataFilename = "SemMetadataTIFF.xml";
    public const string iniMetadataFilename = "SemMetadataTIFF.ini";

    /// <summary>
    /// Private tag numbers; they must match the tags registered by RendarioTiffTagExtender or
    /// LibTiff will not know their type.
    /// </summary>
    private const TiffTag IniMetadataTiffTag = (TiffTag) 34682;
    private const TiffTag XmlMetadataTiffTag = (TiffTag) 34683;

    public bool CanServe(Type metadataType)
    {
      return metadataType == typeof(MetadataQuantified);
    }

    public T GetMetadata<T>(Stream inputStream) where T : class
    {
      return GetRendarioTiffTagXml(inputStream) as T;
    }

    /// <summary>
    /// A metaData that is not a MetadataQuantified becomes null here. The write then fails on
    /// Serialize before the stream is touched, and the failure is logged.
    /// </summary>
    public void SetMetadata<T>(Stream targetStream, T metaData) where T : class
    {
      SetRendarioTiffTagXml(targetStream, metaData as MetadataQuantified);
    }

    /// <summary>
    /// Updates and injects RENDARIO Metadata from the source image into the target image with new additional parameters
    /// </summary>
    /// <param name="additionalMapsMetadata"> string with additional information for the MAPS app. Preferably use a metadata key (or a group of metadata keys) as the first line and the value as the rest of the lines.
    /// </param>
    public bool CopyImageMetadataWithParameters(string sourceImageFilePath,
      string targetImageFilePath,
      System.Drawing.Size targetImageSize,
      System.Windows.Point targetPhysicalPixelSize,
      System.Windows.Point stagePositionInMeters,
      string additionalMapsMetadata)
    {
      // Returns false when the source has no readable xml tag. Otherwise the target file, which
      // must already exist because it is opened with FileMode.Open, receives the source metadata
      // with the new values.
      MetadataQuantified metadata = null;

      using (var sourceReader = new FileStream(sourceImageFilePath, FileMode.Open))
      {
        metadata = GetMetadata<MetadataQuantified>(sourceReader);
      }

      if (metadata != null)
      {
        // The image size is replaced only when the source already had one.
        if (metadata.BinaryResult.ImageSize != null)
          metadata.BinaryResult.ImageSize = new PointUInt((uint) targetImageSize.Width, (uint) targetImageSize.Height);

        // The field of view is pixel size times pixel count on each axis; for example, a pixel
        // size of 0.01 in X over 2000 pixels gives 20.
        metadata.Optics.FullScanFieldOfView = new Rendario.Common.Quantities.Point<Length>()
        {
          X = new Length(targetPhysicalPixelSize.X * targetImageSize.Width),
          Y = new Length(targetPhysicalPixelSize.Y * targetImageSize.Height)
        };

        // Only X and Y of the stage position are replaced; Z, rotation and tilt are kept from the
        // source.
        var stagePosition = metadata.StageSettings.StagePosition;

        metadata.StageSettings.StagePosition = new StagePositionQuantified()
        {
          X = new Length(stagePositionInMeters.X),
          Y = new Length(stagePositionInMeters.Y),
          Z = stagePosition.Z,
          Rotation = stagePosition.Rotation,
          Tilt = stagePosition.Tilt
        };

        metadata.BinaryResult.PixelSize =
          new Rendario.Common.Quantities.Point<Rendario.Common.Quantities.Quantity>(new Length(
              targetPhysicalPixelSize.X),
            new Length(targetPhysicalPixelSize.Y));


        // The extra text is added as a custom section named Maps, alongside any sections the
        // source already had.
        metadata.CustomSections.Add(new CustomSection("Maps", additionalMapsMetadata));

        using (var targetWriter = new FileStream(targetImageFilePath, FileMode.Open))
        {
          return SetRendarioTiffTagXml(targetWriter, metadata);
        }
      }

      return false;
    }

    /// <summary>
    /// Gets all metadata retrieved from image as pairs of metadata file name and content.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> GetAllImageMetadata(Stream inputStream)
    {
      var metadataDictionary = new Dictionary<string, string>();

      // The stream is read twice. The first read leaves it at position 0, so the ini read also
      // starts from the beginning. An entry is left out when its tag is missing or empty.
      var metadata = GetRendarioTiffTagXml(inputStream);
      if(metadata != null)
        metadataDictionary.Add(xmlMetadataFilename, metadata.Serialize());

      var iniMetadata = GetRendarioTiffTag(inputStream, IniMetadataTiffTag);
      if (!string.IsNullOrEmpty(iniMetadata))
        metadataDictionary.Add(iniMetadataFilename, iniMetadata);

      return metadataDictionary;
    }

    /// <summary>
    /// A failed tag read passes null into Deserialize. Any exception is logged at info level and
    /// yields null.
    /// </summary>
    private static MetadataQuantified GetRendarioTiffTagXml(Stream inputStream)
    {
      try
      {
        return MetadataQuantified.Deserialize(GetRendarioTiffTag(inputStream, XmlMetadataTiffTag));
      }
      catch (Exception ex)
      {
        Log.Info(typeof(SemMetadataProvider), "Could not retrieve MetadataQuantified for the image:" + Environment.NewLine + ex.Message);
        return null;
      }
    }

    /// <summary>
    /// CopyTo reads from the stream's current position onward. The lock on the stream object keeps
    /// callers that share it from interleaving their copy and rewind. The first value of the tag is
    /// returned as text.
    /// </summary>
    private static string GetRendarioTiffTag(Stream inputStream, TiffTag tiffTag)
    {
      try
      {
        using (new RendarioTiffTagExtender())
        {
          lock (inputStream)
          {
            MemoryStream memoryStream = new MemoryStream();
            inputStream.CopyTo(memoryStream);
            memoryStream.Position = 0;
            inputStream.Position = 0;

            using (Tiff reader =
              Tiff.ClientOpen("GetRendarioTiffTag", "r", memoryStream, new TiffStream()))
            {
              FieldValue[] value = reader.GetField(tiffTag);
              // A null or empty field array, or a first entry with no value, throws
              // TiffTagNotFoundException, which the catch below turns into a logged null.
              ThrowIfFieldValueIsEmpty(value);

              return value[0].ToString();
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Info(typeof(SemMetadataProvider), $"Could not retrieve metadata tag {tiffTag} for the image:{Environment.NewLine}{ex.Message}");
        return null;
      }
    }

    /// <summary>
    /// Appends the xml tag to directory 0 in memory, then writes the whole buffer back over the
    /// stream starting at position 0. Returns whether the tag was written.
    /// </summary>
    private static bool SetRendarioTiffTagXml(Stream inputStream, MetadataQuantified metaData)
    {
      try
      {
        using (new RendarioTiffTagExtender())
        {
          string rawMetadata = metaData.Serialize();

          lock (inputStream)
          {
            MemoryStream memoryStream = new MemoryStream();
            inputStream.CopyTo(memoryStream);
            memoryStream.Position = 0;
            inputStream.Position = 0;


            // Append mode lets LibTiff add the tag to directory 0 of the in-memory copy.
            // CheckpointDirectory writes that directory into the buffer before the buffer is
            // copied over the caller's stream.
            using (Tiff writer =
              Tiff.ClientOpen("SetRendarioTiffTagXml", "a", memoryStream, new TiffStream()))
            {
              // We must verify if the directory opened. If it did not, a null object was returned.
              if (writer == null)
              {
                Log.Warning(typeof(SemMetadataProvider),
                  "Attempt to append rendario metadata to image failed because opening it failed.");
                return false;
              }

              writer.SetDirectory(0);
              writer.SetField(XmlMetadataTiffTag, rawMetadata);
              writer.CheckpointDirectory();
              memoryStream.Position = 0;
              memoryStream.CopyTo(inputStream);
            }

            inputStream.Position = 0;
          }
        }
        return true;
      }
      catch (NullReferenceException ex)
      {
        Log.Error(typeof(SemMetadataProvider), "Error trying to set RENDARIO metadata into Tiff image; The metadata object is null.", ex);
      }
      catch (Exception ex)
      {
        Log.Error(typeof(SemMetadataProvider), "Error trying to set RENDARIO metadata into Tiff image.", ex);
      }
      return false;
    }

    private static void ThrowIfFieldValueIsEmpty(FieldValue[] value)
    {
      if (value == null || value.Length == 0 || value[0].Value == null)
        throw new TiffTagNotFoundException();
    }
  }

  public class TiffTagNotFoundException : Exception
  {
  }
}
