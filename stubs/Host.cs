// Stand-in for the host application (Maps.*): its service container and the services that the
// plug-in resolves from it, their state kept in memory or in files under one folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Unity;

namespace Maps.Plugins.Interfaces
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
        /// <summary>A plug-in's data of the open project, or null when it has none.</summary>
        T GetProjectData<T>(Guid pluginGuid, DataContractResolver resolver) where T : class;
        void StoreProjectData(Guid pluginGuid, object data);
        /// <summary>The folder of a layer's metadata files in the open project.</summary>
        string GetLayerMetaDataFolder(ILayerPluginInfo layer);
        /// <summary>A plug-in's data of a layer, or null when it has none.</summary>
        T GetLayerData<T>(Guid pluginGuid, ILayer layer) where T : class;
        T GetLayerData<T>(Guid pluginGuid, ILayer layer, DataContractResolver resolver) where T : class;
        void StoreLayerData(Guid pluginGuid, ILayer layer, object data);
    }
}

namespace Maps.Host
{
    /// <summary>The host's part at start: the service container with the host's own services in it.</summary>
    public class HostApplication : IServiceLocator
    {
        public HostApplication(string dataFolder)
        {
            MapsServices.Current = this;
            Container.RegisterInstance<IServiceLocator>(this);
            var applicationService = new ApplicationService();
            Container.RegisterInstance<IApplicationService>(applicationService);
            Container.RegisterInstance<IConfigurationProvider>(new ConfigurationStore(dataFolder, applicationService));
            Container.RegisterInstance<DataContractResolver>(new TypeNameResolver());
            Container.RegisterSingleton(typeof(ILayerDataCache<>), typeof(LayerDataCache<>));
            Container.RegisterSingleton<ISystemLockService, SystemLockService>();
            Container.RegisterSingleton<IViewerService, ViewerService>();
            Container.RegisterSingleton<IDialogService, DialogService>();
            Container.RegisterSingleton<IImageDataService, ImageDataService>();
            Container.RegisterSingleton<LayersManagerService>();
            Container.RegisterType<ILayersManagerService, LayersManagerService>();
            Container.RegisterType<ITileLayerCreationService, LayersManagerService>();
            Container.RegisterSingleton<IMapsInteroperability, MapsInteroperability>();
            Container.RegisterSingleton<IFocalReferencePlaneService, FocalReferencePlaneService>();
            Container.RegisterSingleton<Maps.Licensing.Interfaces.ILicenseService, LicenseService>();
            Container.RegisterSingleton<IProcessingManagerService, ProcessingManagerService>();
            Container.RegisterSingleton<ISelectionService, SelectionService>();
            Container.RegisterSingleton<ITileSetTemplatesService, TileSetTemplatesService>();
            Container.RegisterSingleton<Maps.Plugins.ViewModels.Messaging.IEventAggregator, EventAggregator>();
            Container.RegisterSingleton<IDispatcherService, DispatcherService>();
            Container.RegisterSingleton<AcquisitionJobDirector>();
            Container.RegisterType<Maps.Common.PerseusBase.IAcquisitionJobDirector, AcquisitionJobDirector>();
            Container.RegisterType<Maps.Common.PerseusBase.IJobDirector, AcquisitionJobDirector>();
            Container.RegisterSingleton<IZStackBrowserService, ZStackBrowserService>();
            Container.RegisterType<SystemInterface.IO.IFile, SystemInterface.IO.FileWrap>();
            Container.RegisterSingleton<Maps.Plugins.Interfaces.Workflow.IWorkflowService, WorkflowService>();
            Container.RegisterSingleton<ILayerLockService, LayerLockService>();
            Container.RegisterSingleton<IViewerInteractionService, ViewerInteractionService>();
            Container.RegisterSingleton<ILayoutService, LayoutService>();
            Container.RegisterSingleton<Maps.Plugins.Interfaces.Services.JobControl.IJobControlTimeEstimationService, JobControlTimeEstimationService>();
        }

        public IUnityContainer Container { get; } = new UnityContainer();

        public T GetService<T>() => Container.Resolve<T>();

        public IEnumerable<T> GetServices<T>() => Container.ResolveAll<T>();
    }

    /// <summary>
    /// The configuration store: each plug-in's settings in one XML file under the data folder, and
    /// its data of the open project in one XML file in the project's folder.
    /// </summary>
    public class ConfigurationStore : IConfigurationProvider
    {
        readonly string folder;
        readonly IApplicationService applicationService;
        readonly Dictionary<Guid, string> names = new Dictionary<Guid, string>();

        public ConfigurationStore(string folder, IApplicationService applicationService)
        {
            this.folder = folder;
            this.applicationService = applicationService;
            Directory.CreateDirectory(folder);
        }

        string Name(Guid pluginGuid) => names.TryGetValue(pluginGuid, out var name) ? name : pluginGuid.ToString();

        string SettingsFile(Guid pluginGuid) => Path.Combine(folder, Name(pluginGuid) + ".settings.xml");

        string ProjectDataFile(Guid pluginGuid) => Path.Combine(applicationService.CurrentProject.FileSystemLocation, Name(pluginGuid) + ".project.xml");

        public void Register(Guid pluginGuid, string shortName) => names[pluginGuid] = shortName;

        public T GetSettings<T>(Guid pluginGuid, DataContractResolver resolver, IEnumerable<Type> knownTypes) where T : class =>
            Read<T>(SettingsFile(pluginGuid), new DataContractSerializerSettings { DataContractResolver = resolver, KnownTypes = knownTypes });

        public void StoreSettings(Guid pluginGuid, object settings) => Write(SettingsFile(pluginGuid), settings);

        public Stream GetSettingsStream(Guid pluginGuid) =>
            new FileStream(SettingsFile(pluginGuid), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        public T GetProjectData<T>(Guid pluginGuid, DataContractResolver resolver) where T : class =>
            Read<T>(ProjectDataFile(pluginGuid), new DataContractSerializerSettings { DataContractResolver = resolver });

        public void StoreProjectData(Guid pluginGuid, object data) => Write(ProjectDataFile(pluginGuid), data);

        public string GetLayerMetaDataFolder(ILayerPluginInfo layer) =>
            Path.Combine(applicationService.CurrentProject.FileSystemLocation, "Metadata", layer.Guid.ToString());

        public T GetLayerData<T>(Guid pluginGuid, ILayer layer) where T : class =>
            layerData.TryGetValue((pluginGuid, layer.Guid), out var data) ? data as T : null;

        public T GetLayerData<T>(Guid pluginGuid, ILayer layer, DataContractResolver resolver) where T : class => GetLayerData<T>(pluginGuid, layer);

        public void StoreLayerData(Guid pluginGuid, ILayer layer, object data) => layerData[(pluginGuid, layer.Guid)] = data;

        readonly Dictionary<(Guid, Guid), object> layerData = new Dictionary<(Guid, Guid), object>();

        static T Read<T>(string file, DataContractSerializerSettings settings) where T : class
        {
            if (!File.Exists(file))
            {
                return null;
            }
            using (var stream = File.OpenRead(file))
            {
                return (T)new DataContractSerializer(typeof(T), settings).ReadObject(stream);
            }
        }

        static void Write(string file, object data)
        {
            using (var writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(data.GetType()).WriteObject(writer, data);
            }
        }
    }

    /// <summary>The identity of a loaded plug-in.</summary>
    public class PluginDescriptor : IPluginDescriptor
    {
        public PluginDescriptor(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }
    }

    /// <summary>Each layer's parameters, created on first use and kept in memory; their changes are passed on.</summary>
    public class LayerDataCache<T> : ITileLayerDataCache<T> where T : class, new()
    {
        readonly Dictionary<Guid, T> parameters = new Dictionary<Guid, T>();

        public event System.ComponentModel.PropertyChangedEventHandler ParametersChanged;

        /// <summary>No layer has no parameters.</summary>
        public T GetParameters(ILayer layer)
        {
            if (layer == null)
            {
                return null;
            }
            lock (parameters)
            {
                return parameters.TryGetValue(layer.Guid, out var value) ? value : null;
            }
        }

        /// <summary>No layer has no parameters.</summary>
        public T GetOrCreateParameters(ITileLayer layer)
        {
            if (layer == null)
            {
                return null;
            }
            lock (parameters)
            {
                if (!parameters.TryGetValue(layer.Guid, out var value))
                {
                    parameters[layer.Guid] = value = new T();
                    if (value is System.ComponentModel.INotifyPropertyChanged notifying)
                    {
                        notifying.PropertyChanged += (sender, e) => ParametersChanged?.Invoke(sender, e);
                    }
                }
                return value;
            }
        }
    }

    /// <summary>One holder at a time: another holder waits until the lock is disposed; a holder may lock again.</summary>
    public class SystemLockService : ISystemLockService
    {
        readonly object gate = new object();
        object holder;
        int depth;

        public bool IsLocked
        {
            get
            {
                lock (gate)
                {
                    return holder != null;
                }
            }
        }

        public IDisposable Lock(object key)
        {
            lock (gate)
            {
                while (holder != null && !Equals(holder, key))
                {
                    System.Threading.Monitor.Wait(gate);
                }
                holder = key;
                depth++;
            }
            return new Release(this);
        }

        void Unlock()
        {
            lock (gate)
            {
                if (--depth == 0)
                {
                    holder = null;
                    System.Threading.Monitor.PulseAll(gate);
                }
            }
        }

        sealed class Release : IDisposable
        {
            SystemLockService service;

            public Release(SystemLockService service)
            {
                this.service = service;
            }

            public void Dispose()
            {
                service?.Unlock();
                service = null;
            }
        }
    }

    /// <summary>The viewer: not shown here, it keeps the label it is given.</summary>
    public class ViewerService : IViewerService
    {
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> ViewerIsInitializedChanged;

        public bool ViewerIsInitialized { get; private set; }

        public string FovLabel { get; private set; }

        public event EventHandler ViewerRotationChanged;

        Rendario.Applications.Perseus.Base.Types.Angle viewerRotation;

        /// <summary>The user turns the view.</summary>
        public Rendario.Applications.Perseus.Base.Types.Angle ViewerRotation
        {
            get => viewerRotation;
            set
            {
                viewerRotation = value;
                ViewerRotationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SetFovLabel(string label, System.Drawing.Color textColor, System.Drawing.Color backgroundColor) => FovLabel = label;

        public void Initialize()
        {
            ViewerIsInitialized = true;
            ViewerIsInitializedChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<bool>(true));
        }
    }

    /// <summary>Message dialogs, written to the console and kept, as no one is there to close them.</summary>
    public class DialogService : IDialogService
    {
        public List<string> Messages { get; } = new List<string>();

        public void ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            Messages.Add(title + ": " + message);
            Console.WriteLine($"[{icon}] {title}: {message}");
        }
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
    /// <summary>A layer of the project.</summary>
    public interface ILayer
    {
        Guid Guid { get; }
        string DisplayName { get; }
        bool Visible { get; set; }
        LayerPermission Permissions { get; set; }
        /// <summary>The layer is left out of the layer tree that the user sees.</summary>
        bool HiddenInTreeview { get; }
    }

    /// <summary>A layer as the plug-in that serves it is known by.</summary>
    public interface ILayerPluginInfo : ILayer
    {
        Guid PluginGuid { get; }
    }

    /// <summary>What the user may do with a layer.</summary>
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        ContentAccess = 1,
        Copy = 2,
        Rotate = 4,
        Move = 8,
        Reposition = 16,
        AllowMoveReposition = ContentAccess | Copy | Rotate | Move | Reposition
    }

    /// <summary>A layer that holds other layers.</summary>
    public interface ILayerGroup : ILayer
    {
        IEnumerable<ILayer> Layers { get; }
    }

    /// <summary>A drawn shape on the stage: a rectangle or an ellipse.</summary>
    public interface IAnnotationLayer : ILayer
    {
        /// <summary>Raised while the user drags or resizes the shape; a handler may change the deltas.</summary>
        event EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging;

        Guid PluginGuid { get; }
        Rendario.Applications.Perseus.Base.Types.Position Origin { get; set; }
        Rendario.Applications.Perseus.Base.Types.Angle Rotation { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length Width { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length Height { get; set; }
        System.Drawing.Color Color { get; set; }
        double FillOpacity { get; set; }
        bool IsEllipse { get; set; }
    }

    /// <summary>A drag of a shape, as a move of its centre and a change of its size.</summary>
    public class PreviewLayerDraggingEventArgs : EventArgs
    {
        public Maps.Plugins.DataTypes.PluginLength XDelta { get; set; }
        public Maps.Plugins.DataTypes.PluginLength YDelta { get; set; }
        public Maps.Plugins.DataTypes.PluginLength WDelta { get; set; }
        public Maps.Plugins.DataTypes.PluginLength HDelta { get; set; }
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
    }

    /// <summary>The plug-in part that owns a kind of annotation layer.</summary>
    public interface IAnnotationManager
    {
        string AnnotationDefaultName { get; }
        string DisplayName { get; }
        bool CanServe(IAnnotationLayer layer);
        bool OnCreateNewAnnotationLayer(IAnnotationLayer layer);
    }

    /// <summary>A layer of tiles in the project: its grid, its field of view and its scan size.</summary>
    public interface ITileLayer : ILayerGroup
    {
        /// <summary>The plug-in that serves the layer.</summary>
        Guid PluginGuid { get; }
        uint Columns { get; set; }
        uint Rows { get; set; }
        double HorizontalOverlap { get; }
        Maps.Plugins.DataTypes.PluginLength TileHfw { get; set; }
        Maps.Plugins.DataTypes.PluginLength TileVfw { get; }
        Maps.Plugins.DataTypes.PluginLength TotalHfw { get; set; }
        int TilePixelWidth { get; set; }
        int TilePixelHeight { get; set; }

        double VerticalOverlap { get; }
        Maps.Plugins.DataTypes.PluginLength TotalVfw { get; }
        Rendario.Applications.Perseus.Base.Types.Position Origin { get; }
        Rendario.Applications.Perseus.Base.Types.Angle ScanRotation { get; }
        /// <summary>The planes acquired so far, by plane index.</summary>
        IDictionary<int, IPlaneInfo> PlaneInfos { get; }
        Maps.Plugins.DataTypes.PluginLength PlaneSpacing { get; set; }
        Maps.Plugins.DataTypes.PluginLength FirstPlaneDistance { get; set; }
        int ReferencePlaneIndex { get; set; }
        int DisplayPlaneIndex { get; set; }
        bool IsSelected { get; }
        /// <summary>The plug-in tells through it that the layer's acquisition parameters changed.</summary>
        System.ComponentModel.PropertyChangedEventHandler AcquisitionParameterChanged { get; set; }
        bool HasAcquiredTiles { get; }
        Maps.Plugins.DataTypes.PluginPixelFormat PixelFormat { get; set; }
        TileAcquisitionOrder TileAcquisitionOrder { get; set; }
        /// <summary>The layer has been taken out of the project.</summary>
        bool IsDestroyed { get; }
        bool AllTilesAreAcquired { get; }
        /// <summary>The share of the tiles acquired, from 0 to 1.</summary>
        double AcquisitionProgress { get; }
        /// <summary>The index of the layer's first plane and the number of planes from it to the last.</summary>
        int FirstPlaneIndex { get; set; }
        uint Planes { get; set; }
        ITileCollection Tiles { get; }
        IList<IChannelDefinition> ChannelDefinitions { get; }
        int ReferenceChannelIndex { get; set; }
        void ClearChannels();
        IChannelDefinition CreateChannel(ushort minPixelIntensity, ushort maxPixelIntensity);
        void AddChannel(IChannelDefinition channel);
        /// <summary>The number of times each tile is taken.</summary>
        int TimeFrames { get; }

        void SetScanResolution(int width, int height);
        void GetScanResolution(out int width, out int height);
    }

    /// <summary>A tile of a layer and where its acquisition stands.</summary>
    public interface ITile
    {
        int Column { get; }
        int Row { get; }
        bool Acquired { get; }
        bool Queued { get; }
        bool InProgress { get; }
    }

    /// <summary>The place of a tile in its layer's grid.</summary>
    public struct TileCoord
    {
        public TileCoord(int column, int row)
        {
            Column = column;
            Row = row;
        }

        public int Column { get; set; }
        public int Row { get; set; }
    }

    /// <summary>The tiles of a layer, by column and row.</summary>
    public interface ITileCollection : IEnumerable<ITile>
    {
        ITile this[int column, int row] { get; }
    }

    /// <summary>A channel (a detector's image) of a tile layer.</summary>
    public interface IChannelDefinition
    {
        double UserMinPixelIntensity { get; set; }
        double UserMaxPixelIntensity { get; set; }
        /// <summary>What the channel shows, by key; null when nothing is told.</summary>
        IDictionary<string, string> Metadata { get; }
        string DisplayName { get; set; }
        int DisplayOrder { get; set; }
        bool ZeroIsTransparent { get; set; }
        /// <summary>The channel adds its colour to the others rather than covering them.</summary>
        bool IsAdditive { get; set; }
        Maps.Plugins.DataTypes.PluginColor IntensityColor { get; set; }
        Maps.Plugins.DataTypes.PluginColor DisplayColor { get; set; }
    }

    /// <summary>Bytes of a layer's data: those already on disk and those of the whole acquisition.</summary>
    public struct DataSize
    {
        public DataSize(long acquired, long total, long pyramid)
        {
            Acquired = acquired;
            Total = total;
            Pyramid = pyramid;
        }

        public long Acquired { get; }
        public long Total { get; }
        public long Pyramid { get; }

        public static DataSize operator +(DataSize a, DataSize b) => new DataSize(a.Acquired + b.Acquired, a.Total + b.Total, a.Pyramid + b.Pyramid);
    }

    /// <summary>The order in which a tile layer's tiles are taken.</summary>
    public enum TileAcquisitionOrder
    {
        RowAndAlternate,
        RowAndReverse,
        ColumnAndAlternate,
        ColumnAndReverse
    }

    /// <summary>An acquired plane of a tile layer.</summary>
    public interface IPlaneInfo
    {
        Maps.Plugins.DataTypes.PluginLength PlaneDepth { get; }
    }

    /// <summary>A group of the project's images, such as the snapshots of a beam.</summary>
    public class ImageGroupDescriptor
    {
        public ImageGroupDescriptor(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A single image in the project, placed on the stage.</summary>
    public interface IImageLayer
    {
        /// <summary>The file the image was imported from; null for an image made in the project.</summary>
        string OriginalFilename { get; }
        Guid Guid { get; }
        string DisplayName { get; }
        Rendario.Applications.Perseus.Base.Types.Angle LayerRotation { get; }
        Rendario.Applications.Perseus.Base.Types.Position StagePosition { get; }
        Maps.Plugins.DataTypes.PluginLength Width { get; }
        Maps.Plugins.DataTypes.PluginLength Height { get; }
    }

    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    /// <summary>The acquisition parameters that a plug-in keeps for a layer.</summary>
    public interface IAcquisitionParameters
    {
    }

    public interface ITileLayerLimits
    {
        uint TilesMax { get; }
    }

    public enum MicroscopeConnectionState
    {
        Disconnected,
        Connected
    }

    public class StagePositionChangedEventArgs : EventArgs
    {
        public StagePositionChangedEventArgs(Rendario.Applications.Perseus.Base.Types.Position newPosition)
        {
            NewPosition = newPosition;
        }

        public Rendario.Applications.Perseus.Base.Types.Position NewPosition { get; }
    }

    public class HfwChangedEventArgs : EventArgs
    {
        public HfwChangedEventArgs(Rendario.Applications.Perseus.Base.Types.Length hfw)
        {
            Hfw = hfw;
        }

        public Rendario.Applications.Perseus.Base.Types.Length Hfw { get; }
    }

    public interface IFovRectangle
    {
        Maps.Plugins.DataTypes.PluginLength Width { get; }
        Maps.Plugins.DataTypes.PluginLength Height { get; }
    }

    /// <summary>The microscope as the host drives it.</summary>
    public interface IMicroscopeManager
    {
    }

    /// <summary>What a plug-in offers other plug-ins.</summary>
    public interface IPluginInteroperability
    {
    }

    public interface IMicroscopeFocus
    {
    }

    public interface IStageGeometry
    {
    }

    public interface IStageDiameterGeometry
    {
    }

    public interface ISnapshot
    {
    }

    public interface IScanRotation
    {
    }
}

namespace Maps.Plugins.DataTypes
{
    /// <summary>A length as the host's layers keep it.</summary>
    public struct PluginLength
    {
        public PluginLength(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
    }

    /// <summary>
    /// A colour as its ARGB value; it converts to and from the WPF colour, so that what holds it
    /// loads where WPF does not.
    /// </summary>
    public struct PluginColor
    {
        readonly uint argb;

        PluginColor(uint argb)
        {
            this.argb = argb;
        }

        public static implicit operator PluginColor(System.Windows.Media.Color color) =>
            new PluginColor((uint)(color.A << 24 | color.R << 16 | color.G << 8 | color.B));

        public static implicit operator System.Windows.Media.Color(PluginColor color) =>
            System.Windows.Media.Color.FromArgb((byte)(color.argb >> 24), (byte)(color.argb >> 16), (byte)(color.argb >> 8), (byte)color.argb);
    }

    /// <summary>
    /// A tile layer's pixel format, kept as its name and bits per pixel. It converts to and from
    /// the WPF pixel format, so that a layer that holds it still loads where WPF does not run.
    /// </summary>
    public struct PluginPixelFormat
    {
        readonly string name;

        public PluginPixelFormat(string name, int bitsPerPixel)
        {
            this.name = name;
            BitsPerPixel = bitsPerPixel;
        }

        public int BitsPerPixel { get; }

        public static implicit operator PluginPixelFormat(System.Windows.Media.PixelFormat format) => new PluginPixelFormat(format.ToString(), format.BitsPerPixel);

        public static implicit operator System.Windows.Media.PixelFormat(PluginPixelFormat format) =>
            (System.Windows.Media.PixelFormat)typeof(System.Windows.Media.PixelFormats).GetProperty(format.name).GetValue(null);

        public override string ToString() => name;
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>Grants one holder at a time the right to drive the microscope.</summary>
    public interface ISystemLockService
    {
        /// <summary>Someone holds the lock.</summary>
        bool IsLocked { get; }

        IDisposable Lock(object key);
    }

    /// <summary>The host's viewer of the project.</summary>
    public interface IViewerService
    {
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> ViewerIsInitializedChanged;

        bool ViewerIsInitialized { get; }
        /// <summary>The turn of the viewer's view of the stage.</summary>
        Rendario.Applications.Perseus.Base.Types.Angle ViewerRotation { get; }
        event EventHandler ViewerRotationChanged;

        void SetFovLabel(string label, System.Drawing.Color textColor, System.Drawing.Color backgroundColor);
    }

    /// <summary>The host's global focal reference plane: a focus for each stage position.</summary>
    public interface IFocalReferencePlaneService
    {
        bool IsReferencePlaneSet { get; }

        Rendario.Applications.Perseus.Base.Types.Length GetFocus(Rendario.Applications.Perseus.Base.Types.Position position,
            Rendario.Applications.Perseus.Base.Types.Position fixedFocusPosition, Rendario.Applications.Perseus.Base.Types.Length fixedFocusValue);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>A project: its name and its folder.</summary>
    public interface IProject : Maps.ProjectManagement.IProjectInfo
    {
        Guid Guid { get; }
        string Description { get; }
    }

    /// <summary>The application: the open project and its changes.</summary>
    public interface IApplicationService
    {
        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;
        event EventHandler CurrentProjectHasBeenSaved;
        /// <summary>Raised when the application is about to close.</summary>
        event EventHandler Closing;

        IProject CurrentProject { get; }
        string Version { get; }
    }

    public class TileLayerEventArgs : LayerEventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer)
            : base(tileLayer)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; }
    }

    public class TileLayerResizedEventArgs : TileLayerEventArgs
    {
        public TileLayerResizedEventArgs(ITileLayer tileLayer)
            : base(tileLayer)
        {
        }
    }

    public class TileLayerChangeEventArgs : TileLayerEventArgs
    {
        public TileLayerChangeEventArgs(ITileLayer tileLayer, string propertyName)
            : base(tileLayer)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }

    /// <summary>The project's layers.</summary>
    public interface ILayersManagerService
    {
        /// <summary>Raised when a tile layer's acquired data is discarded.</summary>
        event EventHandler<TileLayerEventArgs> TileLayerReset;
        event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;
        /// <summary>Raised when a tile layer's grid or tile size changes.</summary>
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        event EventHandler<LayerEventArgs> LayerRemoved;
        event EventHandler<LayerEventArgs> LayerAdded;
        event EventHandler<LayerEventArgs> LayerBeingRemoved;
        /// <summary>A layer's place or turn on the stage changed.</summary>
        event EventHandler<LayerEventArgs> LayerMoved;
        /// <summary>Raised when the user resets a plane of a tile layer.</summary>
        event EventHandler<TileLayerPlaneEventArgs> TileLayerPlaneReset;

        object FindLayer(Guid guid);
        IEnumerable<ILayer> GetAllLayers();
        ITileLayer CreateNewTileLayer(TileLayerCreationParameters creationParameters);
        void DeleteLayer(ILayer layer);
        /// <summary>Puts the layer behind the others in the drawing order.</summary>
        void MoveLayerBack(ILayer layer);
        ILayerGroup CreateLayerGroup(string name, ILayerGroup parent, bool isExpanded = false, ILayer insertBefore = null);
        IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup group, Rendario.Applications.Perseus.Base.Types.Position origin,
            Rendario.Applications.Perseus.Base.Types.Angle rotation, Rendario.Applications.Perseus.Base.Types.Length width,
            Rendario.Applications.Perseus.Base.Types.Length height, IAnnotationManager annotationManager,
            bool isLocked, bool isVisible, bool isSelected, bool isInLayerTree);
        /// <summary>The closest layer of the type that holds the layer, or null.</summary>
        T FindNearestParentOfType<T>(Guid layerGuid) where T : class, ILayer;
        /// <summary>The bytes of the layer's image pyramids: those of the tiles on disk and those of all its tiles.</summary>
        System.Threading.Tasks.Task<DataSize> EstimatePyramidDataSize(ITileLayer layer, System.Threading.CancellationToken cancellationToken, int channels);
    }

    /// <summary>The layer that the user has selected.</summary>
    public interface ISelectionService
    {
        event EventHandler CurrentLayerChanged;

        ILayer CurrentLayer { get; }
    }

    /// <summary>Runs work on the host's user interface thread.</summary>
    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    /// <summary>The host's services as one plug-in reaches them.</summary>
    public interface IMapsInteroperability
    {
        ILayersManagerService LayersManagerService { get; }
        IApplicationService ApplicationService { get; }
        Maps.Common.PerseusBase.IJobDirector JobDirector { get; }
        Maps.Plugins.Interfaces.Services.DialogService.IDialogService DialogService { get; }
    }

    /// <summary>Makes tile layers as copies of others.</summary>
    public interface ITileLayerCreationService
    {
        ITileLayer CreateCopyOfTileLayer(TileCopyParameters copyParameters, ITileLayer source);
    }

    /// <summary>Which of a layer's acquisition parameters a copy takes.</summary>
    public enum AcquisitionParameterCopyOptions
    {
        Default
    }

    /// <summary>What a copy of a tile layer is made with: its name (empty: the source's), group, place and plug-in.</summary>
    public class TileCopyParameters
    {
        public TileCopyParameters(string name, ILayerGroup group, Rendario.Applications.Perseus.Base.Types.Position position, Guid pluginGuid, AcquisitionParameterCopyOptions copyOptions)
        {
            Name = name;
            Group = group;
            Position = position;
            PluginGuid = pluginGuid;
            CopyOptions = copyOptions;
        }

        public string Name { get; }
        public ILayerGroup Group { get; }
        public Rendario.Applications.Perseus.Base.Types.Position Position { get; }
        public Guid PluginGuid { get; }
        public AcquisitionParameterCopyOptions CopyOptions { get; }
    }

    /// <summary>The image files of the project's image layers.</summary>
    public interface IImageDataService
    {
        /// <summary>Adds a copy of the image file to the project as a navigation image of that name.</summary>
        void AddNavigationImageToProject(string imagePath, string displayName);
        /// <summary>A tile's image of a plane and channel as the host keeps it, or null when it has none.</summary>
        Stream GetTileImageStream(Guid tileLayerGuid, int row, int column, int plane, int channel);
        /// <summary>A tile's acquisition has started or finished.</summary>
        void TileStarted(Guid tileLayerGuid, int row, int column);
        void TileFinished(Guid tileLayerGuid, int row, int column);
        /// <summary>The image of an acquired tile, given to the host; the file is deleted when asked.</summary>
        void TileAcquired(string imagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int frame, string pluginInfo, bool delete,
            System.Drawing.Rectangle subRect = default(System.Drawing.Rectangle));
        void AddPreviewTileToProject(string imagePath, ITileLayer tileLayer, Rendario.Applications.Perseus.Base.Types.Position stagePosition,
            Rendario.Applications.Perseus.Base.Types.Length hfw, Rendario.Applications.Perseus.Base.Types.Angle rotation);
        /// <summary>Adds a snapshot to the project's images of the group; returns the field it shows.</summary>
        Rendario.Applications.Perseus.Base.Types.FovRectangle AddSnapshotToProject(string imagePath, ImageGroupDescriptor group,
            Rendario.Applications.Perseus.Base.Types.Position stagePosition, Rendario.Applications.Perseus.Base.Types.Length hfw,
            Rendario.Applications.Perseus.Base.Types.Angle? rotation, bool isCorrelative);
        string GetImagePath(Guid imageLayerGuid);
        bool HasTileImage(ITile tile, int plane, int channel, int frame);
    }

    /// <summary>A tile layer as the processing tasks name it.</summary>
    public class TileLayerInfo
    {
        public TileLayerInfo(Guid guid, string displayName)
        {
            Guid = guid;
            DisplayName = displayName;
        }

        public Guid Guid { get; }
        public string DisplayName { get; }

        public override bool Equals(object obj) => obj is TileLayerInfo other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>The processing tasks of one tile layer and how many of them are done.</summary>
    public interface ITaskGroupInfo
    {
        Guid LayerGuid { get; }
        int TaskCount { get; }
        int AlreadyProcessedCount { get; }
    }

    /// <summary>A task's state as the host tells it to plug-ins.</summary>
    public enum TaskState
    {
        Unknown,
        Inserted,
        Active,
        Completed,
        Skipped,
        Failed,
        Cancelled
    }

    /// <summary>A processing task as the host tells it to plug-ins: its layer, parameters and state.</summary>
    public interface ITaskInfo
    {
        Guid ID { get; }
        Guid LayerGuid { get; }
        BraroTec.ProcessingService.TaskDefinitions.TaskParameters Parameters { get; }
        TaskState State { get; }
    }

    /// <summary>The processing tasks of a layer.</summary>
    public interface ITaskGroup
    {
        Guid LayerGuid { get; }
        IEnumerable<ITaskInfo> Tasks { get; }
    }

    /// <summary>The processing server as the host hands it to plug-ins.</summary>
    public interface IProcessingManagerService
    {
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> AvailabilityChanged;
        event EventHandler<bool> LoadingStatusChanged;
        /// <summary>The tasks of the server, all at once, after it has loaded them.</summary>
        event EventHandler<IList<BraroTec.ProcessingService.TaskDefinitions.DataStructures.TaskInfo>> TasksLoaded;
        event EventHandler<BraroTec.ProcessingService.TaskDefinitions.Events.TaskEventArgs> TaskStateChanged;
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskInfo>> TaskProcessingChanged;
        /// <summary>A layer's first task has come, and with it the layer's group of tasks.</summary>
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<ITaskGroupInfo>> TaskGroupAdded;

        bool IsAvailable { get; }
        IEnumerable<ITaskGroup> TaskGroups { get; }

        bool TryEnqueueTask(TileLayerInfo tileLayer, BraroTec.ProcessingService.TaskDefinitions.TaskParameters parameters, out ITaskInfo taskInfo,
            BraroTec.ProcessingService.TaskDefinitions.Enums.TaskPriority priority = BraroTec.ProcessingService.TaskDefinitions.Enums.TaskPriority.Normal);
        bool AbortTaskGroup(ITaskGroup taskGroup);
        bool AbortTasks(IEnumerable<ITaskInfo> tasks);
        IDictionary<Guid, bool> UpdateTasksInGroup(ITaskGroup taskGroup, List<string> taskParametersNames, Dictionary<string, object> values);
        void LoadDataIfConnected(System.Threading.CancellationToken cancellationToken);

        /// <summary>The layer's task group, or null when no task was submitted for it.</summary>
        ITaskGroupInfo GetTaskGroupInfo(TileLayerInfo tileLayer);

        /// <summary>The project and the layer that a task's grouping tag names.</summary>
        bool TryParseTag(string groupingTag, out Guid projectGuid, out Guid layerGuid);
    }
}

namespace Maps.ProjectManagement
{
    /// <summary>A project as the list of projects knows it: its name and its folder.</summary>
    public interface IProjectInfo
    {
        string DisplayName { get; }
        string FileSystemLocation { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        Ok,
        OkCancel,
        YesNo
    }

    public enum DialogIcon
    {
        None,
        Information,
        Warning,
        Error
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

    public interface IDialogService
    {
        void ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon);
    }
}

namespace Maps.Plugins.Services.Layers.DataCache
{
    using Maps.Plugins.Interfaces;

    /// <summary>The parameters that a plug-in keeps for each of its layers.</summary>
    public interface ILayerDataCache<T> where T : class
    {
        /// <summary>Raised when a layer's parameters change; the sender is the parameters.</summary>
        event System.ComponentModel.PropertyChangedEventHandler ParametersChanged;

        /// <summary>The layer's parameters, or null when the plug-in keeps none for it.</summary>
        T GetParameters(ILayer layer);
        T GetOrCreateParameters(ITileLayer layer);
    }

    /// <summary>The parameters of tile layers.</summary>
    public interface ITileLayerDataCache<T> : ILayerDataCache<T> where T : class
    {
    }
}

namespace Maps.Common.Services
{
    /// <summary>The host's services, for code that is not handed them.</summary>
    public static class MapsServices
    {
        public static IServiceLocator Current { get; set; }

        public static T GetService<T>() => Current.GetService<T>();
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
