/*
 * Tests the analytics consumer that the plug-in start registers over its mock microscope. Imaging
 * settings are read from a layer's cached acquisition parameters and round-tripped through a file.
 * Template registrations feed the datasets of a provider.
 */
using System;
using System.IO;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Model.Project;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.Analytics;
using Rendario.Applications.SAL;
using Xunit;

/// <summary>The plug-in's part in the analytics, as the start registers it, over a mock of the microscope manager.</summary>
[Collection("Instrument")]
public class AnalyticsTests
{
    [Fact]
    public void ALayersImagingSettingsComeFromItsDetectorAndCustomBeamAndReadBackFromTheirFile()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var consumer = start.Host.GetService<IAnalyticsConsumer>();
            var layers = start.Host.GetService<ILayersManagerService>();
            // Layer A gets a detector and a custom beam current; layer B keeps default parameters.
            var (withDetector, without) = (layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" }), layers.CreateNewTileLayer(new TileLayerCreationParameters { Name = "B" }));
            var cache = start.Host.GetService<ILayerDataCache<SemAcquisitionParameters>>();
            var parameters = cache.GetOrCreateParameters(withDetector);
            parameters.VsAcquisitionParameters.Quads[0].Detector = new Detector { Name = "ETD", Gain = 0.4, Offset = 0.3 };
            parameters.VsAcquisitionParameters.UseCustomBeamCurrent = true;
            parameters.MeaSettings.ReferenceEnergyLevel = new SemMeaEnergyLevel(2000, 1e-10);
            cache.GetOrCreateParameters(without);

            var settings = (SemAnalyticsConsumerImagingSettings)consumer.GetImagingSettingsForTileLayer(withDetector);
            // The detector's gain of 0.4 is reported as its contrast, and the reference energy
            // level's 2000 and 1e-10 are reported as high voltage and beam current.
            Assert.Equal(("ETD", 0.4, 2000.0, 1e-10), (settings.DetectorName, settings.DetectorContrast.Value, settings.HighVoltage, settings.BeamCurrent));
            var file = Path.Combine(folder.Path, "settings.xml");
            settings.Save(file);
            // Saving to a file and loading it back through the consumer yields settings equal to
            // the original.
            Assert.True(consumer.LoadImagingSettings(file).AreEqual(settings));

            var other = (SemAnalyticsConsumerImagingSettings)consumer.GetImagingSettingsForTileLayer(without);
            // Without a detector, the settings report the name INVALID and a high voltage of −1.
            Assert.Equal(("INVALID", -1.0), (other.DetectorName, other.HighVoltage));
            Assert.False(other.AreEqual(settings));
        }
    }

    [Fact]
    public void EachRegisteredTemplateGetsItsDatasetMadeByItsAction()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var consumer = start.Host.GetService<IAnalyticsConsumer>();
            var template = new TileSetTemplate(Guid.NewGuid(), new TileLayer { DisplayName = "T" });
            var made = 0;
            consumer.RegisterTemplateCreation(template, dataset => made += 10);
            // Registering the same template twice leaves only the second action running: made ends
            // at 1, not 11.
            consumer.RegisterTemplateCreation(template, dataset => made++);
            var provider = new AnalyticsProvider();

            consumer.CreateTemplateDatasets(provider);

            Assert.Equal(1, made);
            // The provider holds the template under its Guid, with the template's own analytics
            // dataset id.
            Assert.Equal(template.AnalyticsTemplateDatasetId, provider.Templates[template.Guid].Id);
        }
    }
}
