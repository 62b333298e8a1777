using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Maps.Plugins.Data.Holder;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Maps.LoggingService;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// The SEM implementation of the holder provider.
    /// </summary>
    public class SemHolderProvider: PluginHolderProvider<SemHolderDefinition>, IHolderProvider, IPluginDescriptor
    {
        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public SemHolderProvider(IPluginDescriptor pluginDescriptor)
        {
            this.pluginDescriptor = pluginDescriptor;
            // The folder path must be set before any holder definition can be resolved.
            LoadConfigs();
        }

        /// <summary>
        /// Load the requested holder definition
        /// </summary>
        /// <param name="holderDefinitionPath">The absolute path to the holder definiton file</param>
        protected override IHolderDefinition LoadHolderDefinition(string holderDefinitionPath)
        {
            return SemHolderDefinition.CreateFromFile(holderDefinitionPath);
        }

        /// <summary>
        /// Load the program settings.
        /// </summary>
        private void LoadConfigs()
        {
            // The settings come from the configuration file of the assembly that holds
            // SemMicroscopeManager, not from the host executable's own configuration.
            var settings =
                (AppSettingsSection)
                ConfigurationManager.OpenExeConfiguration(typeof (SemMicroscopeManager).Assembly.Location).
                    GetSection("appSettings");
            // Relative paths are resolved against the folder of the calling assembly, not the
            // process working directory.
            var assemblyPath = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var holderDefinitionFolderRelativePath = "SemHolders";

            // The configured folder overrides the default "SemHolders"; Path.Combine returns an
            // absolute configured path unchanged.
            if (settings.Settings["HolderDefinitionsFolderPath"] != null)
            {
                holderDefinitionFolderRelativePath = settings.Settings["HolderDefinitionsFolderPath"].Value;
            }

            holderDefinitionFolderPath = Path.Combine(assemblyPath, holderDefinitionFolderRelativePath);
        }

        /// <summary>
        /// Read the Acquisition Parameters
        /// </summary>
        internal static SemFiducialParameters ReadAcquisitionParameters(XmlNode parametersNode, SemFiducialParameters masterParameters)
        {
            SemFiducialParameters parameters = new SemFiducialParameters();
            // Starts from a copy of the master parameters, so a parameter missing from the node
            // keeps the master value; with a null node the result is a plain copy.
            parameters.CopyFrom(masterParameters);
            ISemAcquisitionParameters acqisitionParameters = parameters.AcquisitionParameters;
            if (parametersNode != null)
            {
                // Parsing runs under the invariant culture so decimal points in the XML read the
                // same on every machine; the saved culture is put back in the finally block even
                // when a parameter fails.
                CultureInfo savedCultureInfo = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                try
                {
                    foreach (XmlNode parameterNode in parametersNode.SelectNodes("Parameter"))
                    {
                        if (parametersNode.Attributes == null)
                            throw new Exception("No attributes defined for a parameter.");
                        if (parameterNode.Attributes["Name"] == null)
                            throw new Exception("Missing Name attribute of a parameter.");
                        var name = parameterNode.Attributes["Name"].Value;
                        if (parameterNode.Attributes["Value"] == null)
                            throw new Exception(string.Format("Missing Value attribute of parameter {0}.", name));
                        var text = parameterNode.Attributes["Value"].Value;
                        try
                        {
                            switch (name)
                            {
                                case "GainOffset":
                                    parameters.GainOffset = Convert.ToDouble(text);
                                    break;
                                case "BeamType":
                                    BeamType beamType;
                                    if (!Enum.TryParse(text, out beamType))
                                        throw new Exception();
                                    acqisitionParameters.BeamType = beamType;
                                    break;
                                case "Hfw":
                                    acqisitionParameters.Hfw = new Length(text);
                                    break;
                                case "NumberOfFrames":
                                    acqisitionParameters.MeaSettings.ReferenceNumberOfFrames = Convert.ToInt32(text);
                                    break;
                                case "DwellTime":
                                    acqisitionParameters.DwellTime = new Dwell(text);
                                    break;
                                case "ScanResolution":
                                    // The resolution is written as width and height separated by x
                                    // or X, for example "1024x768" gives width 1024 and height
                                    // 768; text after a second separator is ignored.
                                    var elements = text.Split(new[] { 'x', 'X' });
                                    if (elements.Length < 2)
                                        throw new Exception();
                                    acqisitionParameters.ScanResolution = new ScanResolution(Convert.ToInt32(elements[0]), Convert.ToInt32(elements[1]));
                                    break;
                                case "BeamHighVoltage":
                                    acqisitionParameters.MeaSettings.ReferenceEnergyLevel.BeamHighVoltage = new Volt(text);
                                    break;
                                case "BeamCurrent":
                                    acqisitionParameters.MeaSettings.ReferenceEnergyLevel.BeamCurrent = new Ampere(text);
                                    break;
                                default:
                                    throw new KeyNotFoundException(string.Format("Unknown or unsupported parameter '{0}.", name));
                            }
                        }
                        catch (KeyNotFoundException)
                        {
                            throw;
                        }
                        catch (Exception e)
                        {
                            var message = string.Format("Invalid specification '{0}' of parameter {1}.", text, name);
                            Log.Error(typeof(SemHolderProvider), message + " Error message: " + e.Message);
                            throw new Exception(message, e);
                        }
                    }
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = savedCultureInfo;
                }
            }
            return parameters;
        }
        #endregion

        #region explicit interface implementation of IHolderProvider

        /// <summary>
        /// Returns a holder definition. If the definition is not stored in the local 
        /// store, it will first be loaded from the project archive, and it will be 
        /// stored in local store afterwards
        /// </summary>
        /// <param name="holder">
        /// Information about the holder
        /// </param>
        /// <param name="projectHolderDefinitionPath">
        /// Where the project-specific holder definition is stored inside the archive
        /// </param>
        IHolderDefinition IHolderProvider.GetHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            return base.GetHolderDefinition(holder, projectHolderDefinitionPath);
        }

        /// <summary>
        /// Returns a holder definition. 
        /// </summary>
        /// <param name="holder">
        /// Information about the holder
        /// </param>
        /// <param name="localStoredDefinitionStream">
        /// The stream providing the locally stored holder definition
        /// </param>
        IHolderDefinition IHolderProvider.GetHolderDefinition(IHolderInfo holder, Stream localStoredDefinitionStream)
        {
            return base.GetHolderDefinition(holder, localStoredDefinitionStream);
        }

        /// <summary>
        /// Stores the given holder's definition. This is expected to store to the local machine and
        /// to the project archive.
        /// </summary>
        /// <param name="holder">
        /// Information about the holder
        /// </param>
        /// <param name="projectHolderDefinitionPath">
        /// Where the project-specific holder definition is expected to be stored inside the archive
        /// </param>
        void IHolderProvider.SaveHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            base.SaveHolderDefinition(holder, projectHolderDefinitionPath);
        }

        /// <summary>
        /// Stores the given holder's definition. This is expected to store to the local machine and
        /// to the project archive.
        /// </summary>
        /// <param name="holder">
        /// Information about the holder
        /// </param>
        /// <param name="holderDefinition">The holder definition to be saved</param>
        /// <param name="projectHolderDefinitionPath">
        /// Where the project-specific holder definition is expected to be stored inside the archive
        /// </param>
        void IHolderProvider.SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, string projectHolderDefinitionPath)
        {
            base.SaveHolderDefinition(holder, holderDefinition, projectHolderDefinitionPath);

        }

        /// <summary>
        /// Stores the given holder's definition. This is expected to store to the local machine and
        /// to the project archive.
        /// </summary>
        /// <param name="holder">
        /// Information about the holder
        /// </param>
        /// <param name="holderDefinition">The holder definition to be saved</param>
        /// <param name="localStoredDefinitionStream">
        /// The stream where the project-specific holder definition is expected to be stored
        /// </param>
        void IHolderProvider.SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, Stream localStoredDefinitionStream)
        {
            base.SaveHolderDefinition(holder, holderDefinition, localStoredDefinitionStream);

        }
        #endregion

        #region IPluginDescriptor

        /// <summary>
        /// Gets the GUID of the plugin.
        /// </summary>
        Guid IPluginDescriptor.PluginGuid
        {
            get { return PluginGuid; }
        }
        #endregion

    }
}
