// Stand-in for the host application (Maps.*): its service container and the services that the
// plug-in resolves from it, their state kept in memory or in files under one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Maps.Common.IoC;
using Maps.Plugins.Interfaces.Services;
using Unity;

namespace Maps.Common.IoC
{
    public interface IServiceLocator
    {
        T GetService<T>();
        IEnumerable<T> GetServices<T>();
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IConfigurationProvider
    {
        void Register(Guid pluginGuid, string shortName);
        T GetSettings<T>(Guid pluginGuid, DataContractResolver resolver, IEnumerable<Type> knownTypes) where T : class;
        void StoreSettings(Guid pluginGuid, object settings);
        Stream GetSettingsStream(Guid pluginGuid);
    }
}

namespace Maps.Host
{
    /// <summary>The host's part at start: the service container with the host's own services in it.</summary>
    public class HostApplication : IServiceLocator
    {
        public HostApplication(string dataFolder)
        {
            Container.RegisterInstance<IServiceLocator>(this);
            Container.RegisterInstance<IConfigurationProvider>(new ConfigurationStore(dataFolder));
            Container.RegisterInstance<DataContractResolver>(new TypeNameResolver());
        }

        public IUnityContainer Container { get; } = new UnityContainer();

        public T GetService<T>() => Container.Resolve<T>();

        public IEnumerable<T> GetServices<T>() => Container.ResolveAll<T>();
    }

    /// <summary>The configuration store: each plug-in's settings in one XML file under the data folder.</summary>
    public class ConfigurationStore : IConfigurationProvider
    {
        readonly string folder;
        readonly Dictionary<Guid, string> names = new Dictionary<Guid, string>();

        public ConfigurationStore(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        string SettingsFile(Guid pluginGuid) =>
            Path.Combine(folder, (names.TryGetValue(pluginGuid, out var name) ? name : pluginGuid.ToString()) + ".settings.xml");

        public void Register(Guid pluginGuid, string shortName) => names[pluginGuid] = shortName;

        public T GetSettings<T>(Guid pluginGuid, DataContractResolver resolver, IEnumerable<Type> knownTypes) where T : class
        {
            var file = SettingsFile(pluginGuid);
            if (!File.Exists(file))
            {
                return null;
            }
            var serializer = new DataContractSerializer(typeof(T), new DataContractSerializerSettings { DataContractResolver = resolver, KnownTypes = knownTypes });
            using (var stream = File.OpenRead(file))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        public void StoreSettings(Guid pluginGuid, object settings)
        {
            using (var writer = XmlWriter.Create(SettingsFile(pluginGuid), new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(settings.GetType()).WriteObject(writer, settings);
            }
        }

        public Stream GetSettingsStream(Guid pluginGuid) =>
            new FileStream(SettingsFile(pluginGuid), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    /// <summary>Resolves data contract types by their full name and assembly.</summary>
    public class TypeNameResolver : DataContractResolver
    {
        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace))
            {
                return true;
            }
            var dictionary = new XmlDictionary();
            typeName = dictionary.Add(type.FullName);
            typeNamespace = dictionary.Add(type.Assembly.GetName().Name);
            return true;
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver) =>
            knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null) ?? Type.GetType(typeName + ", " + typeNamespace);
    }
}

namespace Maps.Plugins.Interfaces
{
    public interface ITileLayer
    {
    }
}

namespace Maps.Plugins.Interfaces
{
    public enum MicroscopeMessageSeverity
    {
        Info,
        Warning,
        Error
    }

    /// <summary>A message about the microscope's state shown to the user.</summary>
    public class MicroscopeMessage
    {
        public MicroscopeMessage(MicroscopeMessageSeverity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public MicroscopeMessageSeverity Severity { get; }
        public string Message { get; }
    }
}
