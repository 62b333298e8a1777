// Stand-in for the host's project and layers (Maps.Host): the open project, the project's layers
// kept in memory, a tile layer that tells its property changes, the image files of image layers,
// the selection and the dispatcher, which runs work at once.
using System.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Maps.Common.Extensions;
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
        public Position? AreaPosition { get; set; }
        public Angle AreaRotation { get; set; }
        public Length? TileHfw { get; set; }
        public ITileSetTemplate TileSetTemplate { get; set; }
    }
}

namespace Maps.Host
{
    /// <summary>A layer: its name, visibility and permissions; a change of a property is told by its name.</summary>
    public abstract class Layer : ILayerPluginInfo, INotifyPropertyChanged
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public Guid PluginGuid { get; set; }
        public string DisplayName { get => Get<string>(); set => Set(value); }
        public bool Visible { get => Get<bool>(); set => Set(value); }
        public LayerPermission Permissions { get => Get<LayerPermission>(); set => Set(value); }
        public bool HiddenInTreeview { get => Get<bool>(); set => Set(value); }

        protected T Get<T>([CallerMemberName] string name = null) => values.TryGetValue(name, out var value) ? (T)value : default(T);

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            if (values.TryGetValue(name, out var old) && Equals(old, value))
            {
                return;
            }
            values[name] = value;
            OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class LayerGroup : Layer, ILayerGroup
    {
        public List<ILayer> Children { get; } = new List<ILayer>();

        public IEnumerable<ILayer> Layers => Children;
    }

    /// <summary>
    /// A tile layer of the project; its tiles' vertical field follows from the width and the
    /// scan's aspect, and a move or turn also tells that its placement (AggregatedTransform) changed.
    /// </summary>
    public class TileLayer : LayerGroup, ITileLayer
    {
        public uint Columns { get => Get<uint>(); set => Set(value); }
        public uint Rows { get => Get<uint>(); set => Set(value); }
        public double HorizontalOverlap { get => Get<double>(); set => Set(value); }
        public double VerticalOverlap { get => Get<double>(); set => Set(value); }
        public PluginLength TileHfw { get => Get<PluginLength>(); set => Set(value); }
        public PluginLength TileVfw => TilePixelWidth > 0 ? new PluginLength(TileHfw.Meters * TilePixelHeight / TilePixelWidth) : TileHfw;
        public PluginLength TotalHfw { get => Get<PluginLength>(); set => Set(value); }
        public PluginLength TotalVfw { get => Get<PluginLength>(); set => Set(value); }
        public int TilePixelWidth { get => Get<int>(); set => Set(value); }
        public int TilePixelHeight { get => Get<int>(); set => Set(value); }
        public Position Origin { get => Get<Position>(); set => SetPlacement(value); }
        public Angle ScanRotation { get => Get<Angle>(); set => SetPlacement(value); }
        public IDictionary<int, IPlaneInfo> PlaneInfos { get; } = new Dictionary<int, IPlaneInfo>();
        public PluginLength PlaneSpacing { get => Get<PluginLength>(); set => Set(value); }
        public PluginLength FirstPlaneDistance { get => Get<PluginLength>(); set => Set(value); }
        public int ReferencePlaneIndex { get => Get<int>(); set => Set(value); }
        public int DisplayPlaneIndex { get => Get<int>(); set => Set(value); }
        public bool IsSelected { get => Get<bool>(); set => Set(value); }
        public System.ComponentModel.PropertyChangedEventHandler AcquisitionParameterChanged { get; set; }
        public bool HasAcquiredTiles { get => Get<bool>(); set => Set(value); }
        public PluginPixelFormat PixelFormat { get => Get<PluginPixelFormat>(); set => Set(value); }
        public bool IsDestroyed { get => Get<bool>(); set => Set(value); }
        public IList<IChannelDefinition> ChannelDefinitions { get; } = new List<IChannelDefinition> { new ChannelDefinition() };
        public int ReferenceChannelIndex { get => Get<int>(); set => Set(value); }

        public void ClearChannels() => ChannelDefinitions.Clear();

        public IChannelDefinition CreateChannel(ushort minPixelIntensity, ushort maxPixelIntensity) =>
            new ChannelDefinition { UserMinPixelIntensity = minPixelIntensity, UserMaxPixelIntensity = maxPixelIntensity };

        public void AddChannel(IChannelDefinition channel) => ChannelDefinitions.Add(channel);
        public int TimeFrames { get; set; } = 1;
        public ITileCollection Tiles => tiles ?? (tiles = new TileCollection(this));
        public bool AllTilesAreAcquired => Tiles.All(t => t.Acquired);
        public double AcquisitionProgress => (double)Tiles.Count(t => t.Acquired) / Tiles.Count();
        public int FirstPlaneIndex { get => Get<int>(); set => Set(value); }
        public uint Planes { get => Get<uint>(); set => Set(value); }
        public TileAcquisitionOrder TileAcquisitionOrder { get => Get<TileAcquisitionOrder>(); set => Set(value); }

        TileCollection tiles;

        /// <summary>A move or a turn of the layer changes its placement on the stage as a whole.</summary>
        void SetPlacement(object value, [CallerMemberName] string name = null)
        {
            Set(value, name);
            OnPropertyChanged("AggregatedTransform");
        }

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
    }

    public class ChannelDefinition : IChannelDefinition
    {
        public double UserMinPixelIntensity { get; set; }
        public double UserMaxPixelIntensity { get; set; }
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }
        public bool ZeroIsTransparent { get; set; }
        public bool IsAdditive { get; set; }
        public PluginColor IntensityColor { get; set; }
        public PluginColor DisplayColor { get; set; }
    }

    /// <summary>A tile and where its acquisition stands.</summary>
    public class Tile : ITile
    {
        public Tile(TileLayer layer, int column, int row)
        {
            Layer = layer;
            Column = column;
            Row = row;
        }

        public TileLayer Layer { get; }
        public int Column { get; }
        public int Row { get; }
        public bool Acquired { get; set; }
        public bool Queued { get; set; }
        public bool InProgress { get; set; }
    }

    /// <summary>The tiles of the layer's grid, each made when first reached.</summary>
    public class TileCollection : ITileCollection
    {
        readonly TileLayer layer;
        readonly Dictionary<(int, int), Tile> tiles = new Dictionary<(int, int), Tile>();

        public TileCollection(TileLayer layer)
        {
            this.layer = layer;
        }

        public ITile this[int column, int row] => tiles.TryGetValue((column, row), out var tile) ? tile : tiles[(column, row)] = new Tile(layer, column, row);

        public IEnumerator<ITile> GetEnumerator()
        {
            for (int row = 0; row < layer.Rows; row++)
            {
                for (int column = 0; column < layer.Columns; column++)
                {
                    yield return this[column, row];
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
        public event EventHandler<PreviewLayerDraggingEventArgs> PreviewDragging;

        public Position Origin { get => Get<Position>(); set => Set(value); }
        public Angle Rotation { get => Get<Angle>(); set => Set(value); }
        public Length Width { get => Get<Length>(); set => Set(value); }
        public Length Height { get => Get<Length>(); set => Set(value); }
        public System.Drawing.Color Color { get => Get<System.Drawing.Color>(); set => Set(value); }
        public double FillOpacity { get => Get<double>(); set => Set(value); }
        public bool IsEllipse { get => Get<bool>(); set => Set(value); }

        /// <summary>The user drags the shape: the handlers may correct the drag before it is applied.</summary>
        public void Drag(PreviewLayerDraggingEventArgs drag)
        {
            PreviewDragging?.Invoke(this, drag);
            Origin = new Position(Origin.X + drag.XDelta.ToBaseType(), Origin.Y + drag.YDelta.ToBaseType(), Origin.Z, Origin.R, Origin.AT, Origin.BT);
            Width += drag.WDelta.ToBaseType();
            Height += drag.HDelta.ToBaseType();
        }
    }

    /// <summary>
    /// The project's layers, in the order they were added, each group with its own layers. New
    /// tile layers are served by the loaded plug-in; a layer has one tile at the stage origin
    /// unless it is told otherwise.
    /// </summary>
    public class LayersManagerService : ILayersManagerService, ITileLayerCreationService
    {
        static readonly string[] sizeProperties = { nameof(ITileLayer.Rows), nameof(ITileLayer.Columns), nameof(ITileLayer.TileHfw) };
        readonly List<ILayer> layers = new List<ILayer>();
        readonly Dictionary<Guid, LayerGroup> parents = new Dictionary<Guid, LayerGroup>();
        readonly IServiceLocator serviceLocator;

        public LayersManagerService(IServiceLocator serviceLocator)
        {
            this.serviceLocator = serviceLocator;
        }

        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        public event EventHandler<LayerEventArgs> LayerRemoved;
        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler<LayerEventArgs> LayerBeingRemoved;
        public event EventHandler<LayerEventArgs> LayerMoved;
#pragma warning disable CS0067 // raised by the host's plane browser, which is not stood in for
        public event EventHandler<TileLayerPlaneEventArgs> TileLayerPlaneReset;
#pragma warning restore CS0067

        public object FindLayer(Guid guid) => layers.FirstOrDefault(l => l.Guid == guid);

        public IEnumerable<ILayer> GetAllLayers() => layers.ToList();

        /// <summary>
        /// A layer made from a template takes the template's groups and reduced areas, and the
        /// plug-in's tile layer manager applies the template to it before it joins the project.
        /// </summary>
        public ITileLayer CreateNewTileLayer(TileLayerCreationParameters creationParameters)
        {
            var layer = NewTileLayer(creationParameters);
            var template = creationParameters.TileSetTemplate;
            if (template != null)
            {
                TileSetTemplatesService.CopyLayers((ILayerGroup)template.TileLayer, layer);
                serviceLocator.GetService<ITileLayerManager>().OnCreateTileLayer(layer, template);
            }
            return Add(Watch(layer), null);
        }

        TileLayer NewTileLayer(TileLayerCreationParameters creationParameters) => new TileLayer
        {
            PluginGuid = serviceLocator.GetService<IPluginDescriptor>().PluginGuid,
            DisplayName = creationParameters.Name,
            Rows = Math.Max(1u, creationParameters.Rows),
            Columns = Math.Max(1u, creationParameters.Columns),
            Origin = creationParameters.AreaPosition ?? new Position(Length.Empty, Length.Empty, null),
            ScanRotation = creationParameters.AreaRotation,
            TileHfw = new PluginLength(creationParameters.TileHfw?.Meters ?? 100e-6),
            Visible = true
        };

        TileLayer Watch(TileLayer layer)
        {
            layer.PropertyChanged += (sender, e) =>
            {
                TileLayerPropertyChanged?.Invoke(this, new TileLayerChangeEventArgs(layer, e.PropertyName));
                if (sizeProperties.Contains(e.PropertyName))
                {
                    TileLayerResized?.Invoke(this, new TileLayerResizedEventArgs(layer));
                }
                if (e.PropertyName == "AggregatedTransform")
                {
                    LayerMoved?.Invoke(this, new LayerEventArgs(layer));
                }
            };
            return layer;
        }

        /// <summary>
        /// A copy has the source's grid, tile size, scan, groups and reduced areas, at the given
        /// place; the plug-in's tile layer manager copies the source's parameters to it before it
        /// joins the project.
        /// </summary>
        public ITileLayer CreateCopyOfTileLayer(TileCopyParameters copyParameters, ITileLayer source)
        {
            var copy = NewTileLayer(new TileLayerCreationParameters
            {
                Name = string.IsNullOrEmpty(copyParameters.Name) ? source.DisplayName : copyParameters.Name,
                Rows = source.Rows, Columns = source.Columns, AreaPosition = copyParameters.Position, AreaRotation = source.ScanRotation,
                TileHfw = source.TileHfw.ToBaseType()
            });
            copy.PluginGuid = copyParameters.PluginGuid;
            copy.SetScanResolution(source.TilePixelWidth, source.TilePixelHeight);
            TileSetTemplatesService.CopyLayers((ILayerGroup)source, copy);
            serviceLocator.GetService<ITileLayerManager>().OnCopyGrid(source, copy);
            return Add(Watch(copy), null);
        }

        /// <summary>Takes the layer and the layers it holds out of the project.</summary>
        public void DeleteLayer(ILayer layer)
        {
            foreach (var child in (layer as ILayerGroup)?.Layers.ToList() ?? new List<ILayer>())
            {
                DeleteLayer(child);
            }
            LayerBeingRemoved?.Invoke(this, new LayerEventArgs(layer));
            layers.Remove(layer);
            if (parents.TryGetValue(layer.Guid, out var parent))
            {
                parent.Children.Remove(layer);
                parents.Remove(layer.Guid);
            }
            LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
        }

        /// <summary>Each tile image's pyramid takes a third of the image again, each level a quarter of the one below.</summary>
        public System.Threading.Tasks.Task<DataSize> EstimatePyramidDataSize(ITileLayer layer, System.Threading.CancellationToken cancellationToken, int channels)
        {
            long tileBytes = (long)layer.TilePixelWidth * layer.TilePixelHeight * Math.Max(1, layer.PixelFormat.BitsPerPixel / 8) * channels * Math.Max(1u, layer.Planes) / 3;
            return System.Threading.Tasks.Task.FromResult(new DataSize(tileBytes * layer.Tiles.Count(t => t.Acquired), tileBytes * layer.Tiles.Count(), 0));
        }

        public void MoveLayerBack(ILayer layer)
        {
            layers.Remove(layer);
            layers.Insert(0, layer);
        }

        public ILayerGroup CreateLayerGroup(string name, ILayerGroup parent, bool isExpanded = false, ILayer insertBefore = null) =>
            Add(new LayerGroup { DisplayName = name, Visible = true }, parent);

        public IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup group, Position origin, Angle rotation, Length width, Length height,
            IAnnotationManager annotationManager, bool isLocked, bool isVisible, bool isSelected, bool isInLayerTree)
        {
            var layer = Add(new AnnotationLayer
            {
                PluginGuid = (annotationManager as IPluginDescriptor)?.PluginGuid ?? Guid.Empty,
                DisplayName = name, Origin = origin, Rotation = rotation, Width = width, Height = height, Visible = isVisible
            }, group);
            annotationManager?.OnCreateNewAnnotationLayer(layer);
            return layer;
        }

        public T FindNearestParentOfType<T>(Guid layerGuid) where T : class, ILayer
        {
            for (var guid = layerGuid; parents.TryGetValue(guid, out var parent); guid = parent.Guid)
            {
                if (parent is T found)
                {
                    return found;
                }
            }
            return null;
        }

        T Add<T>(T layer, ILayerGroup parent) where T : ILayer
        {
            layers.Add(layer);
            if (parent is LayerGroup group)
            {
                group.Children.Add(layer);
                parents[layer.Guid] = group;
            }
            LayerAdded?.Invoke(this, new LayerEventArgs(layer));
            return layer;
        }
    }

    /// <summary>A project: its name and its folder.</summary>
    public class Project : IProject
    {
        /// <summary>A project is known by its folder, so opening the folder again gives the same Guid.</summary>
        public Project(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
            DisplayName = Path.GetFileName(fileSystemLocation);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                Guid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(fileSystemLocation))));
            }
        }

        public Guid Guid { get; }
        public string DisplayName { get; }
        public string FileSystemLocation { get; }
        public string Description { get; set; }
    }

    /// <summary>The open project; opening another tells the change before and after.</summary>
    public class ApplicationService : IApplicationService
    {
        IProject currentProject;

        public event EventHandler CurrentProjectChanging;
        public event EventHandler CurrentProjectChanged;
        public event EventHandler CurrentProjectHasBeenSaved;
        public event EventHandler Closing;

        public string Version => "1.0";

        /// <summary>The user saves the open project.</summary>
        public void SaveCurrentProject() => CurrentProjectHasBeenSaved?.Invoke(this, EventArgs.Empty);

        /// <summary>The user closes the application.</summary>
        public void Close() => Closing?.Invoke(this, EventArgs.Empty);

        public IProject CurrentProject
        {
            get => currentProject;
            set
            {
                CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
                currentProject = value;
                CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>The host's services as a plug-in reaches them.</summary>
    public class MapsInteroperability : IMapsInteroperability
    {
        public MapsInteroperability(ILayersManagerService layersManagerService, IApplicationService applicationService, Maps.Common.PerseusBase.IAcquisitionJobDirector jobDirector,
            Maps.Plugins.Interfaces.Services.DialogService.IDialogService dialogService)
        {
            LayersManagerService = layersManagerService;
            ApplicationService = applicationService;
            JobDirector = jobDirector;
            DialogService = dialogService;
        }

        public Maps.Plugins.Interfaces.Services.DialogService.IDialogService DialogService { get; }

        public ILayersManagerService LayersManagerService { get; }
        public IApplicationService ApplicationService { get; }
        public Maps.Common.PerseusBase.IJobDirector JobDirector { get; }
    }

    /// <summary>An image layer's file, in the open project's image folder, and which tile images there are.</summary>
    public class ImageDataService : IImageDataService
    {
        readonly IApplicationService applicationService;
        readonly ILayersManagerService layersManagerService;

        public ImageDataService(IApplicationService applicationService, ILayersManagerService layersManagerService)
        {
            this.applicationService = applicationService;
            this.layersManagerService = layersManagerService;
        }

        Tile FindTile(Guid tileLayerGuid, int row, int column) => (Tile)((TileLayer)layersManagerService.FindLayer(tileLayerGuid)).Tiles[column, row];

        public void TileStarted(Guid tileLayerGuid, int row, int column) => FindTile(tileLayerGuid, row, column).InProgress = true;

        public void TileFinished(Guid tileLayerGuid, int row, int column) => FindTile(tileLayerGuid, row, column).InProgress = false;

        /// <summary>Where the host keeps a tile's image of a plane, channel and time.</summary>
        public string GetTileImagePath(Guid tileLayerGuid, int row, int column, int plane, int channel, int frame) =>
            Path.Combine(applicationService.CurrentProject.FileSystemLocation, "Tiles", tileLayerGuid.ToString(), $"{plane}_{row}_{column}_{channel}_{frame}.tif");

        public Stream GetTileImageStream(Guid tileLayerGuid, int row, int column, int plane, int channel)
        {
            var path = GetTileImagePath(tileLayerGuid, row, column, plane, channel, 0);
            return File.Exists(path) ? File.OpenRead(path) : null;
        }

        /// <summary>The tile's image is taken into the host's store (only the part given, when one is) and the tile is acquired.</summary>
        public void TileAcquired(string imagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int frame, string pluginInfo, bool delete,
            System.Drawing.Rectangle subRect = default(System.Drawing.Rectangle))
        {
            var target = GetTileImagePath(tileLayerGuid, row, column, plane, channel, frame);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (subRect.IsEmpty)
            {
                File.Copy(imagePath, target, true);
            }
            else
            {
                using (var image = new System.Drawing.Bitmap(imagePath))
                using (var part = image.Clone(subRect, image.PixelFormat))
                {
                    part.Save(target, System.Drawing.Imaging.ImageFormat.Tiff);
                }
            }
            if (delete)
            {
                File.Delete(imagePath);
            }
            var tile = FindTile(tileLayerGuid, row, column);
            tile.Acquired = true;
            tile.Layer.HasAcquiredTiles = true;
        }

        /// <summary>The images added beside the tile layers: previews of a layer's tiles and snapshots, by the Guid of their copy.</summary>
        public IDictionary<Guid, string> PreviewImages { get; } = new Dictionary<Guid, string>();

        public void AddPreviewTileToProject(string imagePath, ITileLayer tileLayer, Position stagePosition, Length hfw, Angle rotation) =>
            PreviewImages[CopyToImages(imagePath)] = tileLayer.DisplayName;

        /// <summary>A snapshot is a square field of the width given, centred where it was taken.</summary>
        public FovRectangle AddSnapshotToProject(string imagePath, ImageGroupDescriptor group, Position stagePosition, Length hfw, Angle? rotation, bool isCorrelative)
        {
            PreviewImages[CopyToImages(imagePath)] = group.Name;
            return new FovRectangle(stagePosition.X ?? Length.Empty, stagePosition.Y ?? Length.Empty, hfw, hfw, stagePosition.R ?? default(Angle), rotation ?? default(Angle));
        }

        Guid CopyToImages(string imagePath)
        {
            var guid = Guid.NewGuid();
            Directory.CreateDirectory(Path.GetDirectoryName(GetImagePath(guid)));
            File.Copy(imagePath, GetImagePath(guid));
            return guid;
        }

        /// <summary>The navigation images added, by the Guid of the copy in the project's image folder.</summary>
        public IDictionary<Guid, string> NavigationImages { get; } = new Dictionary<Guid, string>();

        public void AddNavigationImageToProject(string imagePath, string displayName) => NavigationImages[CopyToImages(imagePath)] = displayName;

        public string GetImagePath(Guid imageLayerGuid) =>
            Path.Combine(applicationService.CurrentProject.FileSystemLocation, "Images", imageLayerGuid + ".tif");

        /// <summary>An acquired tile has an image of each of its layer's planes, channels and times.</summary>
        public bool HasTileImage(ITile tile, int plane, int channel, int frame) =>
            tile.Acquired && tile is Tile t && t.Layer.PlaneInfos.ContainsKey(plane) && channel < t.Layer.ChannelDefinitions.Count && frame < t.Layer.TimeFrames;
    }

    /// <summary>
    /// The global focal reference plane: none is mapped here, so the focus of every position is
    /// the fixed focus.
    /// </summary>
    public class FocalReferencePlaneService : IFocalReferencePlaneService
    {
        public bool IsReferencePlaneSet => false;

        public Length GetFocus(Position position, Position fixedFocusPosition, Length fixedFocusValue) => fixedFocusValue;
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
