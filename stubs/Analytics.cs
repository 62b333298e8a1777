// Stand-in for the host's analytics (Maps.Plugins.Interfaces.Services.AnalyticsService,
// Maps.Plugins.Services.AnalyticsService): an analysis runs on a dataset made from a tile layer; a
// plug-in's consumer tells the imaging settings that the analysis was set up with, and keeps
// template datasets for the tile set templates; the analytics provider keeps the datasets.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    /// <summary>The data an analysis runs on.</summary>
    public interface IAnalyticsDataset
    {
        Guid Id { get; }
    }

    public class AnalyticsDataset : IAnalyticsDataset
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider
{
    /// <summary>The analytics engine: it keeps the template datasets, by the template they are for.</summary>
    public interface IAnalyticsProvider
    {
        void CreateTemplate(Guid templateGuid, IAnalyticsDataset dataset);
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    /// <summary>The scan that an analysis set up for a tile layer.</summary>
    public interface IAnalyticsSetupResult
    {
        int? ResolutionWidth { get; }
        int? ResolutionHeight { get; }
    }

    /// <summary>The imaging settings an analysis was made with, kept in a file and compared with others.</summary>
    public interface IAnalyticsConsumerImagingSettings
    {
        void Save(string file);
        bool AreEqual(IAnalyticsConsumerImagingSettings otherImagingSettings);
    }

    /// <summary>A plug-in's part in the analytics: its layers and their imaging settings.</summary>
    public interface IAnalyticsConsumer
    {
        Guid PluginGuid { get; }

        bool AnalyticsAvailableForLayer(ILayerPluginInfo layer);
        void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult);
        IAnalyticsConsumerImagingSettings GetCurrentImagingSettings();
        IAnalyticsConsumerImagingSettings LoadImagingSettings(string file);
        IAnalyticsConsumerImagingSettings GetImagingSettingsForTileLayer(ITileLayer tileLayer);
        void CreateTemplateDatasets(IAnalyticsProvider provider);
        void RegisterTemplateCreation(ITileSetTemplate template, Action<IAnalyticsDataset> datasetCreation);
    }
}

namespace Maps.Plugins.Services.AnalyticsService
{
    public static class AnalyticsDatasetExtensions
    {
        /// <summary>A dataset of the layer's images, named after the layer.</summary>
        public static IAnalyticsDataset GetAnalyticsDataset(this ITileLayer tileLayer) => new AnalyticsDataset { Name = tileLayer.DisplayName };
    }
}

namespace Maps.Host
{
    /// <summary>The analytics engine's template datasets, by their template.</summary>
    public class AnalyticsProvider : IAnalyticsProvider
    {
        public IDictionary<Guid, IAnalyticsDataset> Templates { get; } = new Dictionary<Guid, IAnalyticsDataset>();

        public void CreateTemplate(Guid templateGuid, IAnalyticsDataset dataset) => Templates[templateGuid] = dataset;
    }
}
