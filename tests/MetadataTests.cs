/*
 * Tests the image and layer metadata providers from the plug-in start. Metadata builds one
 * quantified record with a stage X value and a custom section, and WriteTiff makes a small blank
 * TIFF to carry it. The first test writes the record into an image and reads it back through the
 * same open stream. The second test attaches the record to a tile that the image data service
 * marks as acquired for a source layer, then copies all of that layer's metadata to a second
 * layer.
 */
using System;
using System.Drawing;
using System.IO;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Rendario.Common.Metadata;
using Xunit;
using Length = Rendario.Common.Quantities.Length;

/// <summary>The acquisition metadata of images and layers, through the providers as the start registers them.</summary>
[Collection("Instrument")]
public class MetadataTests
{
    static MetadataQuantified Metadata()
    {
        // The stage X of 1e-3 and the section text "Tile 0 0" are the values both tests read back.
        var metadata = new MetadataQuantified();
        metadata.StageSettings.StagePosition.X = new Length(1e-3);
        metadata.CustomSections.Add(new CustomSection("Maps", "Tile 0 0"));
        return metadata;
    }

    static void WriteTiff(string path)
    {
        // A 4 × 4 bitmap is enough for a valid TIFF that carries no such metadata of its own.
        using (var bitmap = new Bitmap(4, 4))
        {
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Tiff);
        }
    }

    [Fact]
    public void MetadataWrittenToAnImagesPrivateTagReadsBackAndAnImageWithoutItHasNone()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            var provider = start.Host.GetService<IImageMetadataProvider>();
            var path = Path.Combine(folder.Path, "image.tif");
            WriteTiff(path);
            using (var stream = File.Open(path, FileMode.Open))
            {
                // A fresh TIFF has no metadata tag, so the provider returns null instead of an
                // empty record.
                Assert.Null(provider.GetMetadata<MetadataQuantified>(stream));

                provider.SetMetadata(stream, Metadata());
                // Read from the same still-open stream it was written to.
                var read = provider.GetMetadata<MetadataQuantified>(stream);
                Assert.Equal(1e-3, read.StageSettings.StagePosition.X.Value);
                Assert.Equal("Tile 0 0", read.CustomSections[0].Text);
            }
        }
    }

    [Fact]
    public void ALayerTakesTheMetadataOfItsSourceLayersAcquiredTileAsFiles()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(folder.Path);
            var layers = start.Host.GetService<ILayersManagerService>();
            var (source, target) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            // Makes the source layer's acquisition parameters in the cache before a tile is
            // acquired into it.
            start.Host.GetService<Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<Plugin.SEM.Model.Project.SemAcquisitionParameters>>().GetOrCreateParameters(source);
            var image = Path.Combine(folder.Path, "tile.tif");
            WriteTiff(image);
            using (var stream = File.Open(image, FileMode.Open))
            {
                start.Host.GetService<IImageMetadataProvider>().SetMetadata(stream, Metadata());
            }
            ((ImageDataService)start.Host.GetService<IImageDataService>()).TileAcquired(image, source.Guid, 0, 0, 0, 0, 0, null, true);
            var provider = start.Host.GetService<ILayerMetadataProvider>();
            // The target has no metadata until StoreAllLayerMetadata copies it from the source
            // layer's acquired tile file.
            Assert.False(provider.CheckMetadata(target.Guid));

            provider.StoreAllLayerMetadata(source.Guid, target.Guid);

            Assert.True(provider.CheckMetadata(target.Guid));
            Assert.Equal(1e-3, provider.GetMetadata<MetadataQuantified>(target.Guid).StageSettings.StagePosition.X.Value);
        }
    }
}
