/*
 * Connects SEM microscope and project state to the analytics service: it reports which layers it
 * serves, sets a tile layer's field width and pixel size, and builds imaging settings from the
 * live microscope, from a saved file, or from a tile layer's stored acquisition parameters.
 * Template datasets are made in two steps. RegisterTemplateCreation stores one action per
 * template, and CreateTemplateDatasets later runs each stored action on a dataset taken from that
 * template's tile layer and hands it to the provider. The microscope manager and project helper
 * come in through the constructor and are shared by all methods.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Analytics
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services.AnalyticsService;
    using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
    using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
    using Maps.Plugins.Services.AnalyticsService;
    using global::Plugin.SEM.Interfaces;

    public class SemAnalyticsConsumer : IAnalyticsConsumer
    {
        /// <summary>
        /// AnalyticsAvailableForLayer compares each layer's plugin GUID against this value, so only
        /// layers created under the same GUID get analytics.
        /// </summary>
        public Guid PluginGuid => PluginGuidHolder.Guid;

        private ISemMicroscopeManager microscopeManager;

        private ISemProjectHelper semProjectHelper;

        /// <summary>
        /// Holds at most one creation action per template, because RegisterTemplateCreation
        /// replaces an existing entry instead of adding a second one.
        /// </summary>
        private Dictionary<ITileSetTemplate, Action<IAnalyticsDataset>> factoryTemplateCreationAction =
            new Dictionary<ITileSetTemplate, Action<IAnalyticsDataset>>();

        public SemAnalyticsConsumer(
            ISemMicroscopeManager microscopeManager,
            ISemProjectHelper semProjectHelper)
        {
            this.microscopeManager = microscopeManager;
            this.semProjectHelper = semProjectHelper;
        }

        public bool AnalyticsAvailableForLayer(ILayerPluginInfo layer)
        {
            // Non-tile layers are rejected, and so are tile layers whose GUID differs.
            return layer is ITileLayer tileLayer && tileLayer.PluginGuid == this.PluginGuid;
        }

        public void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult)
        {
            // The horizontal field width always comes from the microscope's current field of view,
            // not from the setup result.
            tileLayer.TileHfw = this.microscopeManager.CurrentFov.Width;

            // Pixel size is changed only when both width and height are present; if either is
            // null, the layer keeps its previous pixel dimensions.
            if (setupResult.ResolutionWidth.HasValue &&
                setupResult.ResolutionHeight.HasValue)
            {
                tileLayer.TilePixelWidth = setupResult.ResolutionWidth.Value;
                tileLayer.TilePixelHeight = setupResult.ResolutionHeight.Value;
            }
        }

        public IAnalyticsConsumerImagingSettings GetCurrentImagingSettings()
        {
            var settings = new SemAnalyticsConsumerImagingSettings();
            // Every value is read from the microscope at the moment of this call, so the result is
            // a snapshot of the live state.
            settings.LoadFromMicroscope(this.microscopeManager);
            return settings;
        }

        public IAnalyticsConsumerImagingSettings LoadImagingSettings(string file)
        {
            var serializer = new DataContractSerializer(typeof(SemAnalyticsConsumerImagingSettings));
            // FileMode.Open throws if the file does not exist; the file is expected to hold XML
            // written by SemAnalyticsConsumerImagingSettings.Save.
            using (var fileStream = new FileStream(file, FileMode.Open))
            {
                return (SemAnalyticsConsumerImagingSettings)serializer.ReadObject(fileStream);
            }
        }

        public IAnalyticsConsumerImagingSettings GetImagingSettingsForTileLayer(ITileLayer tileLayer)
        {
            var settings = new SemAnalyticsConsumerImagingSettings();

            var acqParams = this.semProjectHelper.GetTilesetParameters(tileLayer);

            // The detector values come only from enabled quads that name a detector, unlike
            // GetUsedDetectors, which falls back to the microscope's active detector.
            var detector = this.GetFirstUsedDetector(acqParams, this.microscopeManager);
            if (detector != null)
            {
                settings.DetectorName = detector.Name;
                settings.DetectorBrightness = detector.Offset;
                settings.DetectorContrast = detector.Gain;
            }
            else
            {
                // With no detector found, the name "INVALID" and -1 values are stored in place of
                // real values.
                settings.DetectorName = "INVALID";
                settings.DetectorBrightness = -1;
                settings.DetectorContrast = -1;
            }

            var refEnergyLevel = acqParams.MeaSettings.ReferenceEnergyLevel;
            // Voltage and current are both taken from the reference energy level only when custom
            // beam current is enabled; otherwise both are set to -1.
            if (refEnergyLevel != null && acqParams.VsAcquisitionParameters.UseCustomBeamCurrent)
            {
                settings.HighVoltage = refEnergyLevel.BeamHighVoltage.RawValue;
                settings.BeamCurrent = refEnergyLevel.BeamCurrent.RawValue;
            }
            else
            {
                settings.HighVoltage = -1;
                settings.BeamCurrent = -1;
            }

            // We ignore the rest (magnification, brightness, focus), because we can not reasonably load this
            // accurately from a vsproj file.
            return settings;
        }

        /// <summary>
        /// This method is called by the plugin to create analytics dataset template for all
        /// registered templates.
        /// </summary>
        /// <param name="provider">
        /// The IAnalyticsProvider instance on which to create the new dataset templates in.
        /// </param>
        public void CreateTemplateDatasets(IAnalyticsProvider provider)
        {
            // Dictionary enumeration order is not defined, so templates are created in no
            // particular order.
            foreach (var registration in this.factoryTemplateCreationAction)
            {
                var template = registration.Key;
                var datasetCreation = registration.Value;

                var dataset = template.TileLayer.GetAnalyticsDataset();
                // The registered action fills the dataset before the provider sees it.
                datasetCreation(dataset);

                provider.CreateTemplate(template.Guid, dataset);

                // The dataset's Id is written back onto the template only after the provider has
                // created the template.
                template.AnalyticsTemplateDatasetId = dataset.Id;
            }
        }

        /// <summary>
        /// Registers an action that will create a template dataset for a certain templates.
        /// </summary>
        /// <param name="template">
        /// The template for which the template dataset is needed.
        /// </param>
        /// <param name="datasetCreation">
        /// The action that should be used to create the template dataset.
        /// </param>
        public void RegisterTemplateCreation(
            ITileSetTemplate template,
            Action<IAnalyticsDataset> datasetCreation)
        {
            // When the same template is registered again, the new action replaces the old one.
            if (!this.factoryTemplateCreationAction.ContainsKey(template))
            {
                this.factoryTemplateCreationAction.Add(template, datasetCreation);
            }
            else
            {
                this.factoryTemplateCreationAction[template] = datasetCreation;
            }
        }

        private Rendario.Applications.SAL.Detector GetFirstUsedDetector(
            ISemAcquisitionParameters acqParams,
            ISemMicroscopeManager microscopeManager)
        {
            // Enabled quads whose detector is null are skipped, so an enabled quad later in the
            // list can still supply the result; if none has a detector, the result is null.
            foreach (var quad in acqParams.VsAcquisitionParameters.Quads.Where(q => q.Enabled))
            {
                if (quad.Detector != null)
                {
                    return quad.Detector;
                }
            }
            return null;
        }
    }
}
