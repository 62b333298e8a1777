// Stand-in for the host's sample holder framework (Maps.Plugins.Data.Holder): a holder, its
// fiducials, the acquisition of a holder's fiducials, and the base of a plug-in's holder provider,
// which keeps each holder's definition in a local store (the plug-in's holder folder) and in the
// open project's archive (its folder).
using System;
using System.Collections.Generic;
using System.IO;
using Maps.Common.Services;
using Maps.Plugins.Data.Holder;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Data.Holder
{
    /// <summary>A sample holder, known by its name.</summary>
    public interface IHolderInfo
    {
        string Name { get; }
    }

    /// <summary>A mark on a holder that the holder is aligned by.</summary>
    public interface IFiducialInfo
    {
        Guid FiducialGuid { get; }
        string Name { get; }
    }

    /// <summary>A holder's definition: how each of its fiducials is acquired.</summary>
    public interface IHolderDefinition
    {
        IDictionary<Guid, object> FiducialDefinitions { get; }

        void Save(Stream stream);
    }

    /// <summary>A fiducial's image and the conditions it was taken with.</summary>
    public interface IFiducialAcquisitionInfo
    {
        string ImagePath { get; }
    }

    /// <summary>The plug-in part that aligns a holder by acquiring its fiducials.</summary>
    public interface IHolderAcquisition : IPluginDescriptor
    {
        event EventHandler<Rendario.EventArgs<string>> CurrentActivityChanged;

        bool CanAlign { get; }
        string CurrentActivityDescription { get; }

        void OnStartHolderWork(IHolderInfo holderInfo, IHolderDefinition holderDefinition, IHolderDefinition holderCalibration, bool noStagePositioning, object lockKey);
        void PrepareFiducialAcquisition(IHolderInfo holderInfo, IFiducialInfo fiducial, Rendario.Applications.Perseus.Base.Types.Position? position,
            object definedAcquisitionParameters, object calibratedAcquisitionParameters, bool moveStage, bool setParameters, object lockKey);
        IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holderInfo, IFiducialInfo fiducial, object lockKey);
        IHolderDefinition OnFinishHolderWork(IHolderInfo holderInfo, object lockKey);
        string GetPrepareDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo);
        string GetFailedDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo);
    }

    /// <summary>The plug-in part that reads and stores holder definitions.</summary>
    public interface IHolderProvider
    {
        IHolderDefinition GetHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath);
        IHolderDefinition GetHolderDefinition(IHolderInfo holder, Stream localStoredDefinitionStream);
        void SaveHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath);
        void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, string projectHolderDefinitionPath);
        void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, Stream localStoredDefinitionStream);
    }

    /// <summary>
    /// The base of a plug-in's holder provider. A holder's definition is read from the local store
    /// (the holder folder, one file per holder name) or, when it is not there, from the open
    /// project's archive, and then kept in the local store; it is stored to both.
    /// </summary>
    public abstract class PluginHolderProvider<T> where T : IHolderDefinition
    {
        readonly Dictionary<string, IHolderDefinition> definitions = new Dictionary<string, IHolderDefinition>();

        protected IPluginDescriptor pluginDescriptor;

        /// <summary>The local store of the holder definitions.</summary>
        protected string holderDefinitionFolderPath;

        public Guid PluginGuid => pluginDescriptor.PluginGuid;

        protected abstract IHolderDefinition LoadHolderDefinition(string holderDefinitionPath);

        string LocalPath(IHolderInfo holder) => Path.Combine(holderDefinitionFolderPath, holder.Name + ".xml");

        static string ArchivePath(string projectHolderDefinitionPath) =>
            Path.Combine(MapsServices.GetService<IApplicationService>().CurrentProject.FileSystemLocation, projectHolderDefinitionPath);

        protected IHolderDefinition GetHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath)
        {
            if (!File.Exists(LocalPath(holder)))
            {
                Store(LoadHolderDefinition(ArchivePath(projectHolderDefinitionPath)), LocalPath(holder));
            }
            return definitions[holder.Name] = LoadHolderDefinition(LocalPath(holder));
        }

        protected IHolderDefinition GetHolderDefinition(IHolderInfo holder, Stream localStoredDefinitionStream)
        {
            var file = Path.GetTempFileName();
            try
            {
                using (var copy = File.Create(file))
                {
                    localStoredDefinitionStream.CopyTo(copy);
                }
                return definitions[holder.Name] = LoadHolderDefinition(file);
            }
            finally
            {
                File.Delete(file);
            }
        }

        protected void SaveHolderDefinition(IHolderInfo holder, string projectHolderDefinitionPath) =>
            SaveHolderDefinition(holder, definitions[holder.Name], projectHolderDefinitionPath);

        protected void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, string projectHolderDefinitionPath)
        {
            definitions[holder.Name] = holderDefinition;
            Store(holderDefinition, LocalPath(holder));
            Store(holderDefinition, ArchivePath(projectHolderDefinitionPath));
        }

        protected void SaveHolderDefinition(IHolderInfo holder, IHolderDefinition holderDefinition, Stream localStoredDefinitionStream)
        {
            definitions[holder.Name] = holderDefinition;
            holderDefinition.Save(localStoredDefinitionStream);
        }

        static void Store(IHolderDefinition holderDefinition, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
            {
                holderDefinition.Save(file);
            }
        }
    }
}

namespace Maps.Common.Annotations
{
    /// <summary>The value is never null.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}
