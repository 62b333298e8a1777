/*
 * Connects the SEM plugin to the tile set template service. It builds factory templates, copies
 * acquisition parameters between tile layers and templates, and re-selects the active template
 * when the job type or vacuum mode changes. A template carries its parameters twice: as a
 * SemAcquisitionParameters object in PluginParametersObject, and as that object's DataContract
 * serialization in Base64 in SerializedPluginParameters. Creating a template sets both, applying a
 * tileset or saving refreshes the string from the object, and loading rebuilds the object from the
 * string. Per-layer parameters come from the layer data cache, and ReducedAreaManager re-maps
 * reduced-area ids whenever parameters move between a layer and a template. Registered external
 * template handlers are also called in the create, apply, apply-tileset and save paths, and for
 * modes that name no vacuum mode.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.Utils;
using Maps.LoggingService;
using Maps.Plugin.SEM.API;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public partial class TemplateManager
    {
        private readonly global::Plugin.SEM.Interfaces.ISemMicroscopeManager semMicroscopeManager;
        private readonly Maps.Licensing.Interfaces.ILicenseService licenseService;
        private readonly global::Plugin.SEM.Interfaces.IJobTypeService jobTypeService;
        private readonly global::Plugin.SEM.Interfaces.ISemProjectHelper semProjectHelper;
        private readonly ITileSetTemplatesService templateService;
        private readonly AutofunctionsManager autofunctionsManager;
        /// <summary>
        /// Holds acquisition parameters per tile layer; CanApplyTemplateOn checks GetParameters for
        /// null before ApplyTemplate copies into its result.
        /// </summary>
        private readonly ILayerDataCache<global::Plugin.SEM.Model.Project.SemAcquisitionParameters> tileLayerDataCache;
        private readonly ReducedAreaManager semReducedAreaManager;
        private readonly System.Runtime.Serialization.DataContractResolver dataContractResolver;

        public TemplateManager(
            global::Plugin.SEM.Interfaces.ISemMicroscopeManager semMicroscopeManager, 
            Maps.Licensing.Interfaces.ILicenseService licenseService,
            global::Plugin.SEM.Interfaces.IJobTypeService jobTypeService, 
            global::Plugin.SEM.Interfaces.ISemProjectHelper semProjectHelper,
            ITileSetTemplatesService templateService,
            AutofunctionsManager autofunctionsManager,
            ILayerDataCache<global::Plugin.SEM.Model.Project.SemAcquisitionParameters> tileLayerDataCache,
            ReducedAreaManager semReducedAreaManager,
            System.Runtime.Serialization.DataContractResolver dataContractResolver)
        {
            this.semMicroscopeManager = semMicroscopeManager;
            this.licenseService = licenseService;
            this.jobTypeService = jobTypeService;
            this.semProjectHelper = semProjectHelper;
            this.templateService = templateService;
            this.autofunctionsManager = autofunctionsManager;
            this.tileLayerDataCache = tileLayerDataCache;
            this.semReducedAreaManager = semReducedAreaManager;
            this.dataContractResolver = dataContractResolver;
            // The microscope manager is optional: without it no vacuum-mode subscription is made
            // and template re-selection returns at once. The job type service is dereferenced
            // below without a check, so it must not be null. Both events lead to the same
            // re-selection, so the active template follows the current job type and vacuum mode.
            if (semMicroscopeManager != null)
            {
                semMicroscopeManager.VacuumModeChanged += SemMicroscopeManager_VacuumModeChanged;
            }
            jobTypeService.JobTypeChanging += JobTypeService_JobTypeChanging;
        }

        private void JobTypeService_JobTypeChanging(object sender, EventArgs e)
        {
            SetActiveTemplateAccordingToCurrentState();
        }

        private void SemMicroscopeManager_VacuumModeChanged(object sender, EventArgs e)
        {
            SetActiveTemplateAccordingToCurrentState();
        }

        /// <summary>
        /// For job type Mea the current vacuum mode is looked up in the settings' DefaultTemplates
        /// map and the template with that Guid is activated; a vacuum mode with no entry leaves the
        /// active template unchanged. For any other job type the first template this plugin serves
        /// that is marked default and whose Mode equals the string for the current beam type is
        /// activated. In either branch First throws InvalidOperationException when no template
        /// matches.
        /// </summary>
        public void SetActiveTemplateAccordingToCurrentState()
        {
            // Without a microscope manager or an open project there is no state to match, so
            // nothing changes.
            if (semMicroscopeManager == null || semProjectHelper.CurrentProject == null)
                return;
            if (jobTypeService != null && jobTypeService.JobType == global::Plugin.SEM.Interfaces.Enums.JobType.Mea)
            {
                var defaultTemplates = semProjectHelper.SemSettingsService.Settings.TemplatesSettings.DefaultTemplates;
                var currentVacuumMode = semMicroscopeManager.GetVacuumMode();
                if (defaultTemplates.ContainsKey(currentVacuumMode))
                {
                    var desiredTemplate = templateService.Templates.First(x => x.Guid == defaultTemplates[currentVacuumMode]);
                    templateService.ActivateTemplate = desiredTemplate;
                }
            }
            else
            {
                var currentModeString = SemMicroscopeManager.GetMode(semMicroscopeManager.CurrentBeamType);
                var desiredTemplate = templateService.Templates.First(x => CanServe(x) && x.IsDefault && x.Mode == currentModeString);
                templateService.ActivateTemplate = desiredTemplate;
            }
        }

        /// <summary>
        /// A template belongs to this plugin when its tile layer carries this plugin's Guid; the
        /// non-Mea default search relies on this filter.
        /// </summary>
        public bool CanServe(ITileSetTemplate template)
        {
            return template.TileLayer.PluginGuid == PluginGuid;
        }

        /// <summary>
        /// True only when layer and template both belong to this plugin, the layer has cached
        /// parameters, and the template's Mode equals the active template's Mode.
        /// </summary>
        public bool CanApplyTemplateOn(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid == PluginGuid && template.TileLayer.PluginGuid == PluginGuid)
            {
                // A layer without cached parameters would give ApplyTemplate nothing to copy into,
                // so it is refused. With no active template the left side of the Mode comparison
                // is null, so it holds only for a template whose Mode is also null.
                if (tileLayerDataCache.GetParameters(tileLayer) != null)
                {
                    // check suitability for type of template
                    return templateService.ActivateTemplate?.Mode == template.Mode;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// With no current project, a default-constructed parameter set is used and the cache is
        /// not touched; otherwise the cache supplies the layer's parameters, creating an entry if
        /// needed. ApplyParametersToTemplate then stores a new parameter object filled by CopyFrom
        /// rather than the cached one itself.
        /// </summary>
        public bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != PluginGuid || template.TileLayer.PluginGuid != PluginGuid)
                return false;

            global::Plugin.SEM.Model.Project.SemAcquisitionParameters srcParams;
            if (semProjectHelper.CurrentProject == null)
                srcParams = new global::Plugin.SEM.Model.Project.SemAcquisitionParameters();
            else
                srcParams = tileLayerDataCache.GetOrCreateParameters(tileLayer);

            ApplyParametersToTemplate(template, tileLayer, srcParams);

            return true;
        }

        /// <summary>
        /// Spaces are removed and the result is searched for the VacuumMode enum names, High first.
        /// For example GetSBFIModeForVacuumMode(Electron, Low) gives "Electron SBFI Low Vacuum",
        /// which becomes "ElectronSBFILowVacuum", contains "Low" and yields one template with the
        /// low-vacuum id, updated for low vacuum. A mode naming neither gets every external
        /// handler's templates followed by one standard template.
        /// </summary>
        public List<ITileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> factoryTemplateCreation)
        {
            var factoryTemplatesForMode = new List<ITileSetTemplate>();
            var sanitizedMode = mode.Replace(" ", string.Empty);
            if (sanitizedMode.Contains(global::Plugin.SEM.Datastructures.Enums.VacuumMode.High.ToString()))
            {
                // The standard template is built first because UpdateFactoryTemplateForVacuumMode
                // clears and rewrites the parameter object that creation stored on it.
                var newTemplate = CreateStandardSEMFactoryTemplate(factoryTemplateCreation, HighVacBaseFactoryTemplateId);
                UpdateFactoryTemplateForVacuumMode(newTemplate, global::Plugin.SEM.Datastructures.Enums.VacuumMode.High);
                factoryTemplatesForMode.Add(newTemplate);
            }
            else if (sanitizedMode.Contains(global::Plugin.SEM.Datastructures.Enums.VacuumMode.Low.ToString()))
            {
                var newTemplate = CreateStandardSEMFactoryTemplate(factoryTemplateCreation, LowVacBaseFactoryTemplateId);
                UpdateFactoryTemplateForVacuumMode(newTemplate, global::Plugin.SEM.Datastructures.Enums.VacuumMode.Low);
                factoryTemplatesForMode.Add(newTemplate);
            }
            else
            {
                CreateExternalFactoryTemplatesIfNeeded(mode, ref factoryTemplatesForMode, factoryTemplateCreation);
                var newTemplate = CreateStandardSEMFactoryTemplate(factoryTemplateCreation, SEMBaseFactoryTemplateId);
                factoryTemplatesForMode.Add(newTemplate);
            }
            return factoryTemplatesForMode;
        }

        /// <summary>
        /// Creates a template through the caller's delegate with the given fixed id, and stores a
        /// parameter set whose autofunction definitions exist but have none selected. The beam type
        /// is set only when the template's Mode is exactly a BeamType name. No source layer is
        /// passed on, so reduced-area ids and external handlers are left alone.
        /// </summary>
        private ITileSetTemplate CreateStandardSEMFactoryTemplate(Func<Guid, ITileSetTemplate> basicTemplateCreation, Guid templateId)
        {
            var newTemplate = basicTemplateCreation(templateId);
            // The resolution is set on the layer first and then read back, so the parameters carry
            // the layer's pixel width and height exactly as the layer stored them.
            newTemplate.TileLayer.TileHfw = Length.Empty.ToPluginType();
            newTemplate.TileLayer.SetScanResolution(1768, 2048);

            var parameters = new global::Plugin.SEM.Model.Project.SemAcquisitionParameters()
            {
                ScanResolution = new Rendario.Applications.SAL.ScanResolution(newTemplate.TileLayer.TilePixelWidth, newTemplate.TileLayer.TilePixelHeight)
            };

            var beamType = BeamTypeFromMode(newTemplate.Mode);
            if (beamType != Rendario.Common.Metadata.BeamType.Unspecified)
            {
                parameters.BeamType = beamType;
            }
            CreateAfDefinitions(parameters);
            // A factory template starts with no autofunction selected.
            foreach (var item in parameters.AutofunctionsDefinitions)
            {
                item.AlignSelected = false;
                item.BriefSelected = false;
                item.LocalSelected = false;
                item.OnceSelected = false;
                item.SelectedTilesListGuid = null;
            }

            ApplyParametersToTemplate(newTemplate, null, parameters);
            return newTemplate;
        }

        /// <summary>
        /// Matches the mode against each enum name exactly and case-sensitively: "Electron" gives
        /// Electron, while "Electron SBFI High Vacuum" matches nothing and gives Unspecified.
        /// </summary>
        private Rendario.Common.Metadata.BeamType BeamTypeFromMode(string mode)
        {
            foreach (Rendario.Common.Metadata.BeamType item in Enum.GetValues(typeof(Rendario.Common.Metadata.BeamType)))
            {
                if (item.ToString() == mode)
                {
                    return item;
                }
            }

            return Rendario.Common.Metadata.BeamType.Unspecified;
        }

        /// <summary>
        /// Turns a standard factory template into the one for a vacuum mode: a single tile at a
        /// TileHfw of 20.48 mm, 2048 by 1768 pixels, Gray16, named for example "Factory Template
        /// (Low)". The stored parameter object is cleared and rebuilt in place, so it must already
        /// be a SemAcquisitionParameters because the cast is used unchecked.
        /// SerializedPluginParameters is not rewritten here and keeps the string written at
        /// creation until the template is next serialized. Returns true on every path that
        /// completes.
        /// </summary>
        private bool UpdateFactoryTemplateForVacuumMode(ITileSetTemplate template, global::Plugin.SEM.Datastructures.Enums.VacuumMode mode)
        {
            Log.Info(this, "CreateOrUpdateFactoryTemplates");
            template.TileLayer.Columns = 1;
            template.TileLayer.Rows = 1;
            template.TileLayer.TileHfw = new Length(20.48, Length.LengthUnit.millimeters).ToPluginType();
            template.TileLayer.SetScanResolution(2048, 1768);
            template.TileLayer.PixelFormat = System.Windows.Media.PixelFormats.Gray16;
            template.DisplayName = "Factory Template (" + mode.ToString() + ")";

            var parameters = template.PluginParametersObject as global::Plugin.SEM.Model.Project.SemAcquisitionParameters;
            parameters.Clear();
            // The job type is set before CreateAfDefinitions because the autofunctions manager
            // builds the definitions for CurrentJobType.
            parameters.CurrentJobType = global::Plugin.SEM.Interfaces.Enums.JobType.Mea;
            parameters.TemplateVacuumMode = mode;
            // Width, then height, as in CreateStandardSEMFactoryTemplate.
            parameters.ScanResolution = new Rendario.Applications.SAL.ScanResolution(template.TileLayer.TilePixelWidth, template.TileLayer.TilePixelHeight);
            parameters.VsAcquisitionParameters.BeamMode = Rendario.Applications.SAL.BeamMode.Image;
            parameters.VsAcquisitionParameters.UseBeamMode = true;
            parameters.VsAcquisitionParameters.UseCustomBeamCurrent = true;
            parameters.ProcessingParameters.ResetProcessing(true);

            // SetAFFactorySettings can only change definitions that already exist, so it must run
            // after CreateAfDefinitions.
            CreateAfDefinitions(parameters);
            SetAFFactorySettings(parameters);

            UpdateAfSettingsBasedOnVacuumMode(mode, parameters);
            
            // framerate, these are the vendor factory suggestions
            if (mode == global::Plugin.SEM.Datastructures.Enums.VacuumMode.Low)
            {
                parameters.DwellTime = new Rendario.Types.Dwell(2, Rendario.Types.TimeUnit.MicroSeconds);
                // The landing energy argument is 25 here and 10.0 in the other branch, with 5
                // energy levels here and 6 there; the reference index is 1 in both.
                parameters.MeaSettings.StartingEnergy = parameters.MeaSettings.Material.GetLandingEnergy(25);
                parameters.MeaSettings.NumberOfEnergyLevels = 5;
                parameters.MeaSettings.ReferenceEnergyIndex = 1;
                // UDD
                var udd = (parameters.VsAcquisitionParameters.ReferenceQuad.Detector = new Rendario.Applications.SAL.Detector());
                // udd is the detector just assigned to ReferenceQuad.Detector, so these settings
                // land on the reference quad; the same holds for bsed below.
                udd.DetType = Rendario.Applications.SAL.DetectorType.DetectorUserDefined;
                udd.Detectormode = Rendario.Applications.SAL.DetectorMode.Current;
                udd.Name = Rendario.Applications.SAL.DetectorType.DetectorUserDefined.ToString();
            }
            else
            {
                parameters.DwellTime = new Rendario.Types.Dwell(1, Rendario.Types.TimeUnit.MicroSeconds);
                parameters.MeaSettings.StartingEnergy = parameters.MeaSettings.Material.GetLandingEnergy(10.0d);
                parameters.MeaSettings.NumberOfEnergyLevels = 6;
                parameters.MeaSettings.ReferenceEnergyIndex = 1;
                // BSED
                var bsed = parameters.VsAcquisitionParameters.ReferenceQuad.Detector = new Rendario.Applications.SAL.Detector();
                bsed.DetType = Rendario.Applications.SAL.DetectorType.DetectorBse;
                bsed.Detectormode = Rendario.Applications.SAL.DetectorMode.MixedAll;
                bsed.Name = Rendario.Applications.SAL.DetectorType.DetectorBse.ToString();
            }

            // The template becomes the default for its vacuum mode only when no entry exists yet,
            // so an existing entry is kept; SetActiveTemplateAccordingToCurrentState reads this
            // map for job type Mea.
            var templates = semProjectHelper.SemSettingsService.Settings.TemplatesSettings;
            if (!templates.DefaultTemplates.ContainsKey(mode))
            {
                templates.DefaultTemplates[mode] = template.Guid;
            }
            return true;
        }

        // Set Factory Settings.
        private static void SetAFFactorySettings(global::Plugin.SEM.Model.Project.SemAcquisitionParameters acq)
        {
            // Definitions are found by display name, and a missing one is skipped. Both alignment
            // settings are set to prefer registration robustness, and only the rough one also gets
            // its HFWsToUse array.
            var roughAlignmentFactory = acq.AutofunctionsDefinitions.FirstOrDefault(x => x.Name == global::Plugin.SEM.Interfaces.AutofunctionsHelper.roughPositionAlignmentInfo.DisplayName);
            if (roughAlignmentFactory != null)
            {
                var settings = roughAlignmentFactory.Settings as global::Plugin.SEM.Interfaces.IPositionAlignmentSettings;
                settings.HFWsToUse = new double[] { 0.0001, 0 };
                settings.PreferRegistrationRobustnessOverSpeed = true;
            }

            var fineAlignmentFactory = acq.AutofunctionsDefinitions.FirstOrDefault(x => x.Name == global::Plugin.SEM.Interfaces.AutofunctionsHelper.finePositionAlignmentInfo.DisplayName);
            if (fineAlignmentFactory != null)
            {
                var settings = fineAlignmentFactory.Settings as global::Plugin.SEM.Interfaces.IPositionAlignmentSettings;
                settings.PreferRegistrationRobustnessOverSpeed = true;
            }
        }

        /// <summary>
        /// Copies the template's parameters onto the layer's cached entry in place and resets its
        /// processing. It then re-maps reduced-area ids from the template layer to the target
        /// layer, copies resolution and pixel format to the layer, and lets external handlers apply
        /// their part last. The cache must already hold parameters for the layer, as
        /// CanApplyTemplateOn checks.
        /// </summary>
        public void ApplyTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            var desiredParams = template.PluginParametersObject as global::Plugin.SEM.Model.Project.SemAcquisitionParameters;
            var dest = tileLayerDataCache.GetParameters(tileLayer);
            dest.CopyFrom(desiredParams);
            dest.ProcessingParameters.ResetProcessing(true);

            // Apply areas with right guids..., otherwise this can cause wrong results, after the user is pasting template (e.g.)
            semReducedAreaManager.FixReducedAreaGuids(template.TileLayer, desiredParams, tileLayer, dest);

            // A template whose stored width is 0 or less leaves the layer's resolution as it was.
            if (desiredParams.ScanResolution.Width > 0)
            {
                tileLayer.SetScanResolution(desiredParams.ScanResolution.Width, desiredParams.ScanResolution.Height);
            }
            tileLayer.PixelFormat = template.TileLayer.PixelFormat;
            ApplyExternalTemplate(template.Guid, tileLayer);
        }

        /// <summary>
        /// Stores a new parameter object filled from srcParams, with processing reset, and writes
        /// its Base64 DataContract form so both forms agree. A null srcParams leaves the template
        /// untouched. With a source layer, reduced-area ids are re-mapped onto the template layer
        /// and external handlers prepare the template; factory creation passes null and skips both.
        /// </summary>
        private void ApplyParametersToTemplate(ITileSetTemplate template, ITileLayer srcLayer, global::Plugin.SEM.Model.Project.SemAcquisitionParameters srcParams)
        {
            if (srcParams != null)
            {
                var clone = new global::Plugin.SEM.Model.Project.SemAcquisitionParameters();
                clone.CopyFrom(srcParams);
                clone.ProcessingParameters.ResetProcessing(true);

                // Create new Guids for reduced areas (copy & paste...)
                if (srcLayer != null)
                {
                    semReducedAreaManager.FixReducedAreaGuids(srcLayer, srcParams, template.TileLayer, clone);
                    PrepareExternalTemplateForSaving(template, srcLayer);
                }

                template.PluginParametersObject = clone;
                using (var outputStream = new MemoryStream())
                {
                    DataContractSerializer.Serialize(outputStream, clone);
                    template.SerializedPluginParameters = Convert.ToBase64String(outputStream.ToArray());
                }
            } 
        }

        /// <summary>
        /// Rebuilds PluginParametersObject from the Base64 string using the injected resolver.
        /// Templates of other plugins, or templates without a string, are refused. A string that is
        /// not valid Base64 makes Convert.FromBase64String throw FormatException, while a null
        /// deserialization result returns false and leaves the previous object in place.
        /// </summary>
        public bool OnLoadTemplate(ITileSetTemplate template)
        {
            if (template.TileLayer.PluginGuid != PluginGuid || template.SerializedPluginParameters == null)
                return false;
            using (var inputStream = new MemoryStream(Convert.FromBase64String(template.SerializedPluginParameters)))
            {
                var deserialized = DataContractSerializer.Deserialize<global::Plugin.SEM.Model.Project.SemAcquisitionParameters>(inputStream, dataContractResolver);
                if (deserialized == null)
                    return false;

                template.PluginParametersObject = deserialized;
            }
            return true;
        }

        /// <summary>
        /// Overwrites the template's existing parameter object in place with the layer's cached
        /// parameters; unlike ApplyParametersToTemplate, no new object is built and processing is
        /// not reset. The cast is used directly, so the object must be a SemAcquisitionParameters.
        /// The string form is refreshed afterwards, and then external handlers update the template.
        /// </summary>
        public bool OnApplyTilesetToTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            if (tileLayer.PluginGuid != PluginGuid || template.TileLayer.PluginGuid != PluginGuid)
                return false;

            var srcParams = tileLayerDataCache.GetParameters(tileLayer);
            var templateParameters = template.PluginParametersObject as global::Plugin.SEM.Model.Project.SemAcquisitionParameters;
            templateParameters.CopyFrom(srcParams);

            // Create new area Guids, otherwise we can get inconsistent templates.
            semReducedAreaManager.FixReducedAreaGuids(tileLayer, srcParams, template.TileLayer, templateParameters);

            using (MemoryStream outputStream = new MemoryStream())
            {
                DataContractSerializer.Serialize(outputStream, templateParameters);
                template.SerializedPluginParameters = Convert.ToBase64String(outputStream.ToArray());
            }
            ApplyTilesetToExternalTemplateIfNeeded(tileLayer, template);

            return true;
        }

        /// <summary>
        /// Both forms must already exist, which holds once creation, loading or applying a tileset
        /// has run. The string is rebuilt from the object so edits made since are kept, and then
        /// external handlers save their state.
        /// </summary>
        public bool OnSaveTemplate(ITileSetTemplate template)
        {
            // ensure that parameters can be saved on OnCreate / SetTemplate events.
            if (template.TileLayer.PluginGuid != PluginGuid || template.PluginParametersObject == null || template.SerializedPluginParameters == null)
                return false;

            using (var outputStream = new MemoryStream())
            {
                DataContractSerializer.Serialize(outputStream, template.PluginParametersObject as global::Plugin.SEM.Model.Project.SemAcquisitionParameters);
                template.SerializedPluginParameters = Convert.ToBase64String(outputStream.ToArray());
            }

            SaveExternalTemplateIfNeeded(template);
            return true;
        }

        #region Helpers
        /// <summary>
        /// The autofunctions manager fills the definitions list for the parameters' CurrentJobType,
        /// so that value must be set before this call.
        /// </summary>
        private void CreateAfDefinitions(global::Plugin.SEM.Model.Project.SemAcquisitionParameters acq)
        {
            autofunctionsManager.CreateAFSettings(acq.AutofunctionsDefinitions, acq.CurrentJobType);
        }

        /// <summary>
        /// Compared against each tile layer's PluginGuid to decide which templates and layers this
        /// class handles.
        /// </summary>
        public Guid PluginGuid => global::Plugin.SEM.Interfaces.PluginGuidHolder.Guid;
        /// <summary>
        /// Where is lazy, so the name filter runs only when the caller enumerates the result.
        /// </summary>
        private IEnumerable<global::Plugin.SEM.Interfaces.IAutofunctionDefinition> GetAFsOfType(global::Plugin.SEM.Interfaces.ISemAcquisitionParameters acq, string type)
        {
            return acq.AutofunctionsDefinitions.Where(x => x.AutofunctionDescription.Name == type);
        }

        /// <summary>
        /// Electron with High gives "Electron SBFI High Vacuum"; a vacuum mode other than High or
        /// Low gives just the beam name. CreateFactoryTemplates recognises such strings by the
        /// "High" or "Low" inside them.
        /// </summary>
        private string GetSBFIModeForVacuumMode(Rendario.Common.Metadata.BeamType beam, global::Plugin.SEM.Datastructures.Enums.VacuumMode vacuumMode)
        {
            switch (vacuumMode)
            {
                case global::Plugin.SEM.Datastructures.Enums.VacuumMode.High:
                    return (beam.ToString() + " SBFI High Vacuum");
                case global::Plugin.SEM.Datastructures.Enums.VacuumMode.Low:
                    return (beam.ToString() + " SBFI Low Vacuum");
                default:
                    return beam.ToString();                   
            }
        }

        #endregion


        #region Factory templates

        /// <summary>
        /// Fixed ids handed to the creation delegate, so the standard, low-vacuum and high-vacuum
        /// factory templates keep the same Guid across calls, and DefaultTemplates can refer to the
        /// vacuum ones by id.
        /// </summary>
        private readonly Guid SEMBaseFactoryTemplateId = new Guid("{98E79E37-6EF0-443F-B110-14B3606C87BA}");
        private readonly Guid LowVacBaseFactoryTemplateId = new Guid("{413BA84E-838B-4C16-ACC2-3B72DDBECDBE}");
        private readonly Guid HighVacBaseFactoryTemplateId = new Guid("{A60539E6-F6C1-4F08-BB7E-613D494C532E}");

        /// <summary>
        /// Asks every external handler for factory templates for the mode; a handler returning null
        /// adds nothing. Each returned template gets its name, resolution, TileHfw in micrometres
        /// and acquisition order on the layer, plus a fresh parameter set with the same resolution,
        /// an Electron beam and the handler's dwell time. Templates are appended to the caller's
        /// list ahead of the standard template that CreateFactoryTemplates adds afterwards.
        /// </summary>
        private void CreateExternalFactoryTemplatesIfNeeded(string mode, ref List<ITileSetTemplate> factoryTemplatesForMode, Func<Guid, ITileSetTemplate> factoryTemplateCreation)
        {
            var externalTemplateHandlers = SemApi.Current.ExternalTileSetTemplateService.GetAllExternalTileSetTemplateHandlers();
            foreach (var externalTemplateHandler in externalTemplateHandlers)
            {
                // create factory templates for external services
                var externalTemplatesToCreate = externalTemplateHandler.CreateFactoryTemplates(mode, factoryTemplateCreation);
                if (externalTemplatesToCreate != null)
                {
                    foreach (var externalTemplate in externalTemplatesToCreate)
                    {
                        var tileSetTemplate = externalTemplate.TileSetTemplate;
                        tileSetTemplate.DisplayName = externalTemplate.DesiredTemplateName;

                        tileSetTemplate.TileLayer.SetScanResolution(externalTemplate.ScanResolution.Width, externalTemplate.ScanResolution.Height);
                        tileSetTemplate.TileLayer.TileHfw = new Length(externalTemplate.TileHfwInMicrons, Length.LengthUnit.Micrometer).ToPluginType();

                        // set beamtype and dwell time
                        var parameters = new global::Plugin.SEM.Model.Project.SemAcquisitionParameters();
                        parameters.ScanResolution = new Rendario.Applications.SAL.ScanResolution(externalTemplate.ScanResolution.Width, externalTemplate.ScanResolution.Height);
                        parameters.BeamType = Rendario.Common.Metadata.BeamType.Electron;
                        parameters.DwellTime = new Rendario.Types.Dwell(externalTemplate.DwellTimeInMicoSeconds, Rendario.Types.TimeUnit.MicroSeconds);

                        // set tile acquisition order
                        tileSetTemplate.TileLayer.TileAcquisitionOrder = externalTemplate.TileAcquisitionOrder;

                        // CurrentJobType stays at the new parameter object's default here, so the
                        // definitions are built for that job type.
                        CreateAfDefinitions(parameters);

                        // set focus to once on template
                        if (externalTemplate.PerformAutoFocusOnFirstTile)
                        {
                            // The first definition whose lower-cased name contains "focus" gets
                            // OnceSelected; the result is used unchecked, so such a definition
                            // must exist whenever PerformAutoFocusOnFirstTile is set.
                            var foundFocus = parameters.AutofunctionsDefinitions.FirstOrDefault(af => af.Name.ToLower().Contains("focus"));
                            foundFocus.OnceSelected = true;
                        }

                        // apply parameters and add template
                        ApplyParametersToTemplate(tileSetTemplate, null, parameters);
                        factoryTemplatesForMode.Add(tileSetTemplate);
                    }
                }
            }
        }

        /// <summary>
        /// Each handler receives the source layer id together with the template layer id and the
        /// template id.
        /// </summary>
        private void PrepareExternalTemplateForSaving(ITileSetTemplate template, ITileLayer srcLayer)
        {
            // Bit hacky... fix set and apply template of SparseTilesetTemplateService...
            var externalTemplateHandlers = SemApi.Current.ExternalTileSetTemplateService.GetAllExternalTileSetTemplateHandlers();
            foreach (var externalTemplateHandler in externalTemplateHandlers)
            {
                externalTemplateHandler.PrepareTileSetTemplate(srcLayer.Guid, template.TileLayer.Guid, template.Guid);
            }
        }

        /// <summary>
        /// Handlers save by the template layer's Guid, not the template's own Guid.
        /// </summary>
        private void SaveExternalTemplateIfNeeded(ITileSetTemplate template)
        {
            // Bit hacky... fix set and apply template of SparseTilesetTemplateService...
            var externalTemplateHandlers = SemApi.Current.ExternalTileSetTemplateService.GetAllExternalTileSetTemplateHandlers();
            foreach (var externalTemplateHandler in externalTemplateHandlers)
            {
                externalTemplateHandler.SaveTileSetTemplate(template.TileLayer.Guid);
            }
        }

        /// <summary>
        /// Runs after the SEM parameters have been copied and serialized, so handlers see the
        /// updated template.
        /// </summary>
        private void ApplyTilesetToExternalTemplateIfNeeded(ITileLayer tileLayer, ITileSetTemplate template)
        {
            // Bit hacky... fix set and apply template of SparseTilesetTemplateService...
            var externalTemplateHandlers = SemApi.Current.ExternalTileSetTemplateService.GetAllExternalTileSetTemplateHandlers();
            foreach (var externalTemplateHandler in externalTemplateHandlers)
            {
                externalTemplateHandler.ApplyTileSetToTemplate(tileLayer, template);
            }
        }

        /// <summary>
        /// Handlers identify the template by its Guid and receive the target layer; ApplyTemplate
        /// calls this after the resolution and pixel format are set.
        /// </summary>
        private void ApplyExternalTemplate(Guid semTemplateGuid, ITileLayer tileSet)
        {
            // Bit hacky... fix set and apply template of SparseTilesetTemplateService...
            var externalTemplateHandlers = SemApi.Current.ExternalTileSetTemplateService.GetAllExternalTileSetTemplateHandlers();
            foreach (var externalTemplateHandler in externalTemplateHandlers)
            {
                externalTemplateHandler.ApplyTemplateToTileSet(semTemplateGuid, tileSet);
            }
        }

        #endregion
    }
}
