// Stand-in for the host's project and layers (Maps.Host): the open project, the project's layers
// kept in memory, a tile layer that tells its property changes, the image files of image layers,
// the selection and the dispatcher, which runs work at once.
using System.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>What a new tile layer is made from: its name, grid and place.</summary>
    public class TileLayerCreationParameters
    {
        public string Name { get; set; }
        public uint Rows { get; set; }
        public uint Columns { get; set; }
        public Position AreaPosition { get; set; }
        public Angle AreaRotation { get; set; }
        public Length? TileHfw { get; set; }
    }
}

namespace Maps.Host
{
    /// <summary>A tile layer of the project; a change of a property is told by its name.</summary>
    public class TileLayer : ITileLayer, INotifyPropertyChanged
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get => Get<string>(); set => Set(value); }
        public uint Columns { get => Get<uint>(); set => Set(value); }
        public uint Rows { get => Get<uint>(); set => Set(value); }
        public double HorizontalOverlap { get => Get<double>(); set => Set(value); }
        public double VerticalOverlap { get => Get<double>(); set => Set(value); }
        public PluginLength TileHfw { get => Get<PluginLength>(); set => Set(value); }
        public PluginLength TotalHfw { get => Get<PluginLength>(); set => Set(value); }
        public PluginLength TotalVfw { get => Get<PluginLength>(); set => Set(value); }
        public int TilePixelWidth { get => Get<int>(); set => Set(value); }
        public int TilePixelHeight { get => Get<int>(); set => Set(value); }
        public Position Origin { get => Get<Position>(); set => Set(value); }
        public Angle ScanRotation { get => Get<Angle>(); set => Set(value); }
        public IReadOnlyDictionary<int, IPlaneInfo> PlaneInfos { get; } = new Dictionary<int, IPlaneInfo>();
        public PluginLength PlaneSpacing { get => Get<PluginLength>(); set => Set(value); }
        public bool HasAcquiredTiles { get => Get<bool>(); set => Set(value); }

        public void SetScanResolution(int width, int height)
        {
            TilePixelWidth = width;
            TilePixelHeight = height;
        }

        public void GetScanResolution(out int width, out int height)
        {
            width = TilePixelWidth;
            height = TilePixelHeight;
        }

        T Get<T>([CallerMemberName] string name = null) => values.TryGetValue(name, out var value) ? (T)value : default(T);

        void Set(object value, [CallerMemberName] string name = null)
        {
            if (values.TryGetValue(name, out var old) && Equals(old, value))
            {
                return;
            }
            values[name] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The project's layers, in the order they were added.</summary>
    public class LayersManagerService : ILayersManagerService
    {
        readonly List<ILayer> layers = new List<ILayer>();

        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;

        public object FindLayer(Guid guid) => layers.FirstOrDefault(l => l.Guid == guid);

        public IEnumerable<ILayer> GetAllLayers() => layers.ToList();

        public ITileLayer CreateNewTileLayer(TileLayerCreationParameters creationParameters)
        {
            var layer = new TileLayer
            {
                DisplayName = creationParameters.Name,
                Rows = creationParameters.Rows,
                Columns = creationParameters.Columns,
                Origin = creationParameters.AreaPosition,
                ScanRotation = creationParameters.AreaRotation,
                TileHfw = new PluginLength(creationParameters.TileHfw?.Meters ?? 100e-6)
            };
            layer.PropertyChanged += (sender, e) => TileLayerPropertyChanged?.Invoke(this, new TileLayerChangeEventArgs(layer, e.PropertyName));
            layers.Add(layer);
            return layer;
        }
    }

    /// <summary>A project: its name and its folder.</summary>
    public class Project : IProject
    {
        public Project(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
            DisplayName = Path.GetFileName(fileSystemLocation);
        }

        public string DisplayName { get; }
        public string FileSystemLocation { get; }
    }

    /// <summary>The open project; opening another tells the change.</summary>
    public class ApplicationService : IApplicationService
    {
        IProject currentProject;

        public event EventHandler CurrentProjectChanged;

        public IProject CurrentProject
        {
            get => currentProject;
            set
            {
                currentProject = value;
                CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>An image layer's file, in the open project's image folder.</summary>
    public class ImageDataService : IImageDataService
    {
        readonly IApplicationService applicationService;

        public ImageDataService(IApplicationService applicationService)
        {
            this.applicationService = applicationService;
        }

        public string GetImagePath(Guid imageLayerGuid) =>
            Path.Combine(applicationService.CurrentProject.FileSystemLocation, "Images", imageLayerGuid + ".tif");
    }

    /// <summary>The selected layer; setting it tells the change.</summary>
    public class SelectionService : ISelectionService
    {
        ILayer currentLayer;

        public event EventHandler CurrentLayerChanged;

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Runs the action at once, on the caller's thread.</summary>
    public class DispatcherService : IDispatcherService
    {
        public void BeginInvoke(Action action) => action();
    }
}
