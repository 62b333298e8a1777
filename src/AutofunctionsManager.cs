/*
 * Builds the ordered list of automatic tuning steps that a SEM acquisition job runs, and keeps
 * their settings in step with earlier user values, the active tile-set template and the
 * stabilization settings. CreateCollectionOfAutofunctionsDefinitions picks the steps from the job
 * type and from the microscope's column type and multi-energy support. Each step is resolved
 * through GetAvailableAutofunctions and built by CreateAutofunction. CreateOrUpdateAFSettings and
 * CreateAFSettings empty and refill a caller's list, then carry over values from the previous
 * entries or the template, matching entries by display name. UpdateAFsFromSettingsFile runs at the
 * end of each rebuild so that position alignment steps take their thresholds from the settings
 * service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using AutoFunctionLibrarySem;
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Structures;
using Plugin.SEM.Autofunctions;
using Plugin.SEM.Autofunctions.ACB;
using Plugin.SEM.Autofunctions.Focus;
using Plugin.SEM.Autofunctions.Stigmator;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Autofunctions;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class AutofunctionsManager
    {
        private readonly ISemMicroscopeManager microscope = null;
        /// <summary>
        /// Built once in the constructor and used both to list the library's autofunctions and to
        /// create an instance for each library-backed step.
        /// </summary>
        private readonly AutoFunctionLibrary afLibrary = null;
        private readonly ILayersManagerService layerManagerService = null;
        private readonly ReducedAreaManager semReducedAreaManager = null;
        private readonly IAcquisitionManager acquisitionManager = null;
        private readonly ISemSettingsService semSettingsService = null;
        /// <summary>
        /// Display name of the layer group that holds reduced-area layers;
        /// CreateReducedAreasIfNotPresent looks for an existing group with this name before it
        /// creates one.
        /// </summary>
        private static readonly string autofunctionsLayerGroup = "Autofunctions";
        private readonly IFocalReferencePlaneService focalReferencePlaneService;
        private readonly ITileSetTemplatesService templateService;

        public AutofunctionsManager(ILayersManagerService layerManagerService,
                                    ReducedAreaManager semReducedAreaManager,
                                    ISemMicroscopeManager microscope,
                                    IAcquisitionManager acquisitionManager,
                                    ISemSettingsService semSettingsService,
                                    IFocalReferencePlaneService focalReferencePlaneService,
                                    ITileSetTemplatesService templateService)
        {
            this.layerManagerService = layerManagerService;
            this.semReducedAreaManager = semReducedAreaManager;
            this.acquisitionManager = acquisitionManager;
            this.microscope = microscope;
            this.semSettingsService = semSettingsService;
            this.focalReferencePlaneService = focalReferencePlaneService;
            this.templateService = templateService;
            // With no microscope, the library receives null for both the microscope and the
            // connection, matching the null checks on microscope elsewhere in the class.
            afLibrary = new AutoFunctionLibrary(microscope?.SalMicroscope, microscope?.SalConnection, AutofunctionsFactory.LocalSettingsPath);
        }

        /// <summary>
        /// Returns a new list whose order is the run order, or null when no descriptions are
        /// available. Example: a non-Mea job with no microscope or an Unknown column gets 6 steps:
        /// contrast-brightness, focus, stigmator, focus, contrast-brightness, focus. A Mea job with
        /// multi-energy on a STEM column gets 13: source tilt, then those steps plus lens alignment
        /// with its focus, stigmator centering, and rough, fine and final position alignment.
        /// </summary>
        public NotifyingList<IAutofunctionDefinition> CreateCollectionOfAutofunctionsDefinitions(
                  JobType jobType)
        {
            var afDescriptions = this.GetAvailableAutofunctions();
            if (afDescriptions == null)
                return null;

            // Multi-energy handling applies only to multi-energy (Mea) jobs on a microscope that reports it. For
            // other jobs every align and brief flag below is false.
            bool multiMicroscope = microscope != null && microscope.IsMultiEnergyAvailable && jobType == JobType.Mea;
            // Any known column type adds stigmator centering; an Unknown type or a missing
            // microscope leaves it out.
            bool stigmatorOrAlignment = microscope != null && microscope.ElectronColumnType != ElectronColumnType.Unknown;
            // Three column types count as STEM, and only they add lens alignment followed by its
            // own focus step.
            bool isSTEM = microscope != null &&
                          (microscope.ElectronColumnType == ElectronColumnType.STEM || microscope.ElectronColumnType == ElectronColumnType.TitanOrchestratorStem || microscope.ElectronColumnType == ElectronColumnType.TFSbealn);
            NotifyingList<IAutofunctionDefinition> definitions = new NotifyingList<IAutofunctionDefinition>();

            //Source Tilt
            if (jobType == JobType.Mea)
            {
                // Source tilt exists only for multi-energy jobs and starts with all selection flags off.
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.SourceTilt, jobType, new[] { AutofunctionsHelper.sourceTiltInfo, AutofunctionsHelper.sourceTiltMapsInfo }, false, false, false));
            }


            //Brightness-Contrast
            definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.ContrastBrightness, AutofunctionsHelper.contrastBrightnessInfo, multiMicroscope, multiMicroscope, false));

            //Focus
            definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.Focus, jobType, new[] { AutofunctionsHelper.focusInfo, AutofunctionsHelper.focusMapsInfo }, multiMicroscope, multiMicroscope, false));

            if (isSTEM)
            {
                //Lens Alignment
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.LensAlignment, AutofunctionsHelper.lensAlignmentInfo, multiMicroscope, false, false));

                //Focus
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.Focus, jobType, new[] { AutofunctionsHelper.focusAfterLensAlignmentInfo, AutofunctionsHelper.focusAfterLensAlignmentMapsInfo }, multiMicroscope, false, false));
            }

            if (stigmatorOrAlignment)
            {
                //StigmatorCentering
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.StigmatorCentering, jobType, new[] { AutofunctionsHelper.stigmatorCenteringInfo, AutofunctionsHelper.stigmatorCenteringMapsInfo }, multiMicroscope, false, false));
            }

            //Stigmator
            definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.Stigmator, AutofunctionsHelper.stigmatorInfo, multiMicroscope, multiMicroscope, false));

            //Focus
            definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.Focus, jobType, new[] { AutofunctionsHelper.focusAfterStigmatorInfo, AutofunctionsHelper.focusAfterStigmatorMapsInfo }, multiMicroscope, false, false));

            
            // A Mea job without multi-energy support still gets source tilt, but no position
            // alignment step of any kind.
            if (multiMicroscope)
            {
                //Rough Position Alignment
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.PositionAlignment, AutofunctionsHelper.roughPositionAlignmentInfo, multiMicroscope, false, false));
            }


            //Brightness-Contrast
            definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.ContrastBrightness, AutofunctionsHelper.finalContrastBrightnessInfo, multiMicroscope, false, false));

            //Focus
            definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.Focus, jobType, new[] { AutofunctionsHelper.finalFocusInfo, AutofunctionsHelper.finalFocusMapsInfo }, false, false, false));

            // The final position alignment is the only step created with the local flag set.
            if (multiMicroscope)
            {
                //Fine Position Alignment
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.PositionAlignment, AutofunctionsHelper.finePositionAlignmentInfo, multiMicroscope, false, false));

                //Position Alignment
                definitions.Add(CreateAutofunction(afDescriptions, AutofunctionType.PositionAlignment, AutofunctionsHelper.positionAlignmentInfo, false, false, true));
            }

            // Applied here so that a fresh list already carries the stabilization thresholds and
            // the rough and fine prefixes; it changes nothing when no position alignment step was
            // added.
            UpdateAFsFromSettingsFile(definitions);

            return definitions;
        }

        /// <summary>
        /// Used for steps whose class and display name differ between multi-energy jobs and all
        /// other jobs.
        /// </summary>
        private IAutofunctionDefinition CreateAutofunction(IEnumerable<IAutofunctionDescription> autofunctionsDescriptions, AutofunctionType autofunctionType, JobType jobType, AutoFunctionInfo[] autoFunctionInfo, bool alignSelected, bool briefSelected, bool localSelected)
        {
            // Multi-energy jobs take element 0 of the info pair and every other job type takes element 1,
            // so each array passed here needs at least two entries.
            if (jobType == JobType.Mea)
                return CreateAutofunction(autofunctionsDescriptions, autofunctionType, autoFunctionInfo[0], alignSelected, briefSelected, localSelected);
            else
                return CreateAutofunction(autofunctionsDescriptions, autofunctionType, autoFunctionInfo[1], alignSelected, briefSelected, localSelected);
        }

        private IAutofunctionDefinition CreateAutofunction(IEnumerable<IAutofunctionDescription> autofunctionsDescriptions, AutofunctionType autofunctionType, AutoFunctionInfo autoFunctionInfo, bool alignSelected, bool briefSelected, bool localSelected)
        {
            // The culture is switched only while the library looks up and creates the function and
            // its settings, so their behaviour does not depend on the user's regional settings.
            var savedCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // A description matches only when both its type and its Name equal the info's
                // ClassName, so the same class name registered under another type is not picked.
                IAutofunctionDescription autofunctionDescription = autofunctionsDescriptions.FirstOrDefault(a => a.Type == autofunctionType && a.Name == autoFunctionInfo.ClassName);
                if (autofunctionDescription == null)
                {
                    // A missing description aborts the whole list build, because the exception
                    // passes through CreateCollectionOfAutofunctionsDefinitions to its caller.
                    throw new ApplicationException("Required autofunction '" + autoFunctionInfo.DisplayName + "' (" + autoFunctionInfo.ClassName + ") not found.");
                }

                IAutofunction function;

                if (autofunctionType == AutofunctionType.ContrastBrightness)
                {
                    function = new AutoContrastBrightness(microscope?.SalMicroscope, afLibrary.CreateAutoFunction(autofunctionDescription.Name));
                }
                else if (autofunctionType == AutofunctionType.Focus)
                {
                    function = new AutoFocus(microscope?.SalMicroscope, afLibrary.CreateAutoFunction(autofunctionDescription.Name));
                }
                else if (autofunctionType == AutofunctionType.Stigmator)
                {
                    function = new Stigmator(microscope?.SalMicroscope, afLibrary.CreateAutoFunction(autofunctionDescription.Name));
                }
                else if (autofunctionType == AutofunctionType.PositionAlignment)
                {
                    // Position alignment is built from the microscope manager and acquisition
                    // manager rather than from the library, which is why GetAvailableAutofunctions
                    // adds its description by hand.
                    function = new PositionAlignment(microscope, acquisitionManager);
                }
                else
                {
                    // Every other type, such as source tilt, lens alignment and stigmator
                    // centering, is wrapped in the generic adapter around the library instance.
                    function = new AutofunctionAdapter(afLibrary.CreateAutoFunction(autofunctionDescription.Name));
                }

                // Name holds the display name, not the class name. This is the key that every
                // later match by Name uses, and it is what tells apart the several focus and
                // contrast-brightness steps.
                return new AutofunctionDefinition
                {
                    AutofunctionDescription = autofunctionDescription,
                    Settings = function.Settings,
                    Name = autoFunctionInfo.DisplayName,
                    AlignSelected = alignSelected,
                    BriefSelected = briefSelected,
                    LocalSelected = localSelected,
                    OnceSelected = false,
                    SelectedTilesListGuid = null
                };
            }
            finally
            {
                // Restored in finally, so the caller's culture returns even when the description
                // is missing and the exception above is thrown.
                System.Threading.Thread.CurrentThread.CurrentCulture = savedCulture;
            }
           }

        /// <summary>
        /// Changes the settings object in place and returns that same object; callers use only the
        /// side effect.
        /// </summary>
        private IPositionAlignmentSettings UpdatePositionAlignmentSettingsFromSettingFile(ISettings autofunctionSettings)
        {
            IPositionAlignmentSettings positionAlignmentSettings = autofunctionSettings as IPositionAlignmentSettings;
            if (!(autofunctionSettings is IPositionAlignmentSettings))
            {
                throw new Exception("Autofunction is not PositionAlignment");
            }
            
            // Five stabilization values are copied, so edits to these values in the settings
            // service override whatever the step held before.
            positionAlignmentSettings.MaxInterRegistrationDifference = semSettingsService.Settings.Stabilization.MaxInterRegistrationDifference;
            positionAlignmentSettings.RegistrationMethodDifferenceThreshold = semSettingsService.Settings.Stabilization.RegistrationMethodDifferenceThreshold;
            positionAlignmentSettings.MinConfidenceThreshold = semSettingsService.Settings.Stabilization.MinConfidenceThreshold;
            positionAlignmentSettings.ElasticTransformationMaxThreshold = semSettingsService.Settings.Stabilization.ElasticTransformationMaxThreshold;
            positionAlignmentSettings.ImagesToTryRegisterBackwards = semSettingsService.Settings.Stabilization.ImagesToTryRegisterBackwards;
            
            return positionAlignmentSettings;
        }

        /// <summary>
        /// Does nothing when no descriptions are available. Otherwise it replaces the list contents
        /// with freshly built steps, and no earlier values are carried over.
        /// </summary>
        internal void CreateAFSettings(NotifyingList<IAutofunctionDefinition> autofunctionsDefinitions, JobType jobType)
        {
            if (this.GetAvailableAutofunctions() == null)
            {
                return;
            }

            autofunctionsDefinitions.Clear();
            autofunctionsDefinitions.AddRange(CreateCollectionOfAutofunctionsDefinitions(jobType));
            UpdateAFsFromSettingsFile(autofunctionsDefinitions);
        }

        /// <summary>
        /// Rebuilds the caller's list in place. preserveUserSettings keeps the previous entries'
        /// values, including reduced areas; otherwise, values come from the active template and
        /// only the reduced-area GUIDs come from the previous entries.
        /// </summary>
        public void CreateOrUpdateAFSettings(NotifyingList<IAutofunctionDefinition> autofunctionsDefinitions, JobType jobType, bool preserveUserSettings)
        {
            if (this.GetAvailableAutofunctions() == null)
            {
                return;
            }

            // The old entries are read before Clear, because the same list object is emptied and
            // refilled on the next lines.
            List<IAutofunctionDefinition> oldAutofunctions = autofunctionsDefinitions.ToSafeList();
            autofunctionsDefinitions.Clear();
            autofunctionsDefinitions.AddRange(CreateCollectionOfAutofunctionsDefinitions(jobType));
            if (preserveUserSettings)
            {
                // Passing true also carries over reduced areas, so user-drawn regions survive the
                // rebuild.
                UpdateAFsAccordingTo(autofunctionsDefinitions, oldAutofunctions, true);
            }
            else
            {
                // Template values are copied without reduced areas; the GUID copy that follows
                // keeps each step linked to its existing reduced-area layer.
                UpdateAFsAccordingToTemplate(autofunctionsDefinitions, templateService.ActivateTemplate);
                CopyReducedAreaGuids(autofunctionsDefinitions, oldAutofunctions);
            }

            // Runs after the copies, so the stabilization thresholds and prefixes it writes are
            // the values left on the position alignment steps.
            UpdateAFsFromSettingsFile(autofunctionsDefinitions);
        }

        /// <summary>
        /// Matches by display name. With duplicate names the first old entry wins, and a new step
        /// with no old match keeps its GUID and only logs a warning.
        /// </summary>
        private void CopyReducedAreaGuids(IEnumerable<IAutofunctionDefinition> autofunctionsDefinitions, IEnumerable<IAutofunctionDefinition> oldAutofunctions)
        {
           foreach (IAutofunctionDefinition item in autofunctionsDefinitions)
            {
                IAutofunctionDefinition prev = oldAutofunctions.FirstOrDefault(x => x.Name == item.Name);

                if (prev != null)
                    item.ReducedAreaGuid = prev.ReducedAreaGuid;
                else
                    Log.Warning(this, "Autofunction " + item.Name + " RA guid could not be updated.");
            }
        }

        /// <summary>
        /// Each step with a reduced area gets its annotation layer, in the tile layer's group of
        /// autofunctions, unless the layer is there already.
        /// </summary>
        public void CreateReducedAreasIfNotPresent(ITileLayer tileLayer, IEnumerable<IAutofunctionDefinition> autofunctionsDefinitions)
        {
            // Resolved at most once, and only when some step has a reduced area, so no empty group
            // is created.
            ILayerGroup group = null;
            foreach (var autofunction in autofunctionsDefinitions)
            {
                // Reflection picks the first property of the settings whose type implements
                // IReducedAreaLocation and whose value is not null; steps without one are skipped.
                var reducedArea = autofunction.Settings.GetType().GetProperties()
                    .Where(x => typeof(IReducedAreaLocation).IsAssignableFrom(x.PropertyType))
                    .Select(x => x.GetValue(autofunction.Settings) as IReducedAreaLocation)
                    .FirstOrDefault(x => x != null);
                if (reducedArea == null)
                {
                    continue;
                }
                // Only the tile layer's direct child groups are searched by display name; when
                // none matches, a new group is created under the tile layer and then reused for
                // later steps.
                group = group ?? tileLayer.Layers.OfType<ILayerGroup>().FirstOrDefault(x => x.DisplayName == autofunctionsLayerGroup)
                    ?? layerManagerService.CreateLayerGroup(autofunctionsLayerGroup, tileLayer);
                // The manager decides whether the annotation already exists; this method only
                // supplies the group and the colour.
                semReducedAreaManager.CreateReducedAreaForAutofunctionIfNotPresent(tileLayer, group, autofunction, reducedArea, System.Drawing.Color.Orange);
            }
        }

        /// <summary>
        /// Copies the template's values into steps with the same display name, leaving reduced
        /// areas as they are.
        /// </summary>
        public void UpdateAFsAccordingToTemplate(IEnumerable<IAutofunctionDefinition> autofunctionsDefinitions, ITileSetTemplate template)
        {
            var templateParameters = template.PluginParametersObject as SemAcquisitionParameters;
            UpdateAFsAccordingTo(autofunctionsDefinitions, templateParameters.AutofunctionsDefinitions.ToSafeList(), false);
        }

        /// <summary>
        /// Each new step takes its values from the first old entry with the same display name.
        /// Unmatched steps keep the values they were created with, and a warning is logged.
        /// </summary>
        private void UpdateAFsAccordingTo(IEnumerable<IAutofunctionDefinition> autofunctionsDefinitions, IEnumerable<IAutofunctionDefinition> oldAutofunctions, bool copyReducedAreas)
        {
            foreach (IAutofunctionDefinition item in autofunctionsDefinitions)
            {
                IAutofunctionDefinition prev = oldAutofunctions.FirstOrDefault(x => x.Name == item.Name);

                if (prev != null)
                    item.CopyFrom(prev, copyReducedAreas);
                else
                    Log.Warning(this, "Autofunction " + item.Name + " could not be updated to new definition.");
            }
        }

        /// <summary>
        /// Copies only reduced-area bounds from the matching template step, one property at a time
        /// by property name. The template's settings must have each property under the same name
        /// with a non-null value.
        /// </summary>
        public void UpdateAfRaSettingsAccordingToCurrentTemplate(IAutofunctionDefinition af)
        {
            IAutofunctionDefinition template = GetAfFromCurrentTemplate(af);

            if (template != null)
            {
                System.Reflection.PropertyInfo[] properties = af.Settings.GetType().GetProperties();

                var reducedAreaProperties = properties.Where(x => typeof(IReducedAreaLocation).IsAssignableFrom(x.PropertyType));

                foreach (System.Reflection.PropertyInfo property in reducedAreaProperties)
                {
                    // Set writes Left, Top, Right and Bottom into the step's existing location
                    // object rather than replacing the property, so the step keeps the same
                    // object.
                    IReducedAreaLocation reducedValue = template.Settings.GetType().GetProperty(property.Name).GetValue(template.Settings) as IReducedAreaLocation;
                    (property.GetValue(af.Settings) as IReducedAreaLocation).Set(reducedValue.Left, reducedValue.Top, reducedValue.Right, reducedValue.Bottom);
                }
            }
            else
                Log.Warning(this, "Autofunction " + af.Name + " RA settings could not be updated to template definition.");
        }

        /// <summary>
        /// Copies the whole settings object from the template step with the same display name. When
        /// there is no match, the step is left unchanged and a warning is logged.
        /// </summary>
        public void UpdateAfSettingsAccordingToCurrentTemplate(IAutofunctionDefinition af)
        {
            IAutofunctionDefinition template = GetAfFromCurrentTemplate(af);

            if (template != null)
            {
                af.Settings.CopyFrom(template.Settings);
            }
            else
                Log.Warning(this, "Autofunction " + af.Name + " settings could not be updated to template definition.");
        }

        /// <summary>
        /// Looks the step up by display name among the autofunction definitions of the active
        /// template; a null step gives null.
        /// </summary>
        private IAutofunctionDefinition GetAfFromCurrentTemplate(IAutofunctionDefinition item)
        {
            if (item == null)
                return null;

            var template = templateService.ActivateTemplate.PluginParametersObject as SemAcquisitionParameters;
            return template.AutofunctionsDefinitions.FirstOrDefault(x => x.Name == item.Name);
        }

        /// <summary>
        /// Turns the library's descriptions into this plugin's description type, converting each
        /// type value with As, and then appends position alignment.
        /// </summary>
        private List<IAutofunctionDescription> GetAvailableAutofunctions()
        {
            if (this.afLibrary == null)
                return null;

            List<IAutoFunctionDescription> libraryDescriptions = this.afLibrary.GetAutoFunctions();

            List<IAutofunctionDescription> functions = new List<IAutofunctionDescription>();

            foreach (IAutoFunctionDescription item in libraryDescriptions)
            {
                functions.Add(new AutofunctionDescription()
                {
                    Type = item.Type.As<AutofunctionType>(),
                    ClassName = item.ClassName,
                    Description = item.Description,
                    Name = item.Name,
                    Owner = item.Owner
                });
            }

            // Position alignment does not come from the library, so its description is added here.
            // This lets CreateAutofunction find it under the position alignment class name.
            functions.Add(new AutofunctionDescription()
            {
                Type = AutofunctionType.PositionAlignment,
                Name = AutofunctionsHelper.positionAlignmentInfo.ClassName
            });
            return functions;
        }

        /// <summary>
        /// Finds the rough, fine and final position alignment steps by display name. These exist
        /// only in multi-energy Mea lists, so for other lists nothing changes.
        /// </summary>
        private void UpdateAFsFromSettingsFile(IEnumerable<IAutofunctionDefinition> autofunctionsDefinitions)
        {
            IAutofunctionDefinition definition = autofunctionsDefinitions.FirstOrDefault(x => x.Name == AutofunctionsHelper.roughPositionAlignmentInfo.DisplayName);
            if (definition != null)
            {
                // The rough and fine steps share the same thresholds and differ only in the prefix
                // set next. NotifyChanged then tells listeners that the definition changed.
                UpdatePositionAlignmentSettingsFromSettingFile(definition.Settings);
                ((PositionAlignmentSettings)definition.Settings).Prefix = "rough";
                definition.NotifyChanged();
            }

            definition = autofunctionsDefinitions.FirstOrDefault(x => x.Name == AutofunctionsHelper.finePositionAlignmentInfo.DisplayName);
            if (definition != null)
            {
                UpdatePositionAlignmentSettingsFromSettingFile(definition.Settings);
                ((PositionAlignmentSettings)definition.Settings).Prefix = "fine";
                definition.NotifyChanged();
            }

            // The final position alignment step receives the thresholds but keeps whatever prefix
            // its settings already have.
            definition = autofunctionsDefinitions.FirstOrDefault(x => x.Name == AutofunctionsHelper.positionAlignmentInfo.DisplayName);
            if (definition != null)
            {
                UpdatePositionAlignmentSettingsFromSettingFile(definition.Settings);
                definition.NotifyChanged();
            }
        }
    }
}
