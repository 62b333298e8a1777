// Stand-in for the host's side of a plug-in's tile layers (Maps.Plugins.Interfaces): the tile
// layer manager that a plug-in registers to serve its layers, the outline and alignment types it
// answers with, the preview of a new layer, the z-stack browser and the job control's time
// estimates.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    /// <summary>A plug-in's manager of the tile layers it serves.</summary>
    public interface ITileLayerManager
    {
        bool CanServe(ITileLayer layer);
        /// <summary>Fills in a template made from a layer that the manager serves; false when it does not serve them.</summary>
        bool OnCreateTemplate(ITileLayer tileLayer, ITileSetTemplate template);
        /// <summary>Applies the template to a layer made from it; false when the manager does not serve them.</summary>
        bool OnCreateTileLayer(ITileLayer tileLayer, ITileSetTemplate template);
        /// <summary>Gives a copy the source's parameters; false when the manager does not serve the source.</summary>
        bool OnCopyGrid(ITileLayer srcLayer, ITileLayer destLayer);
    }

    public enum AlignmentType
    {
        Base,
        Fine
    }

    /// <summary>A layer's outline colour has changed.</summary>
    public class OutlineEventArgs : EventArgs
    {
        public OutlineEventArgs(ITileLayer layer, System.Drawing.Color color)
        {
            Layer = layer;
            Color = color;
        }

        public ITileLayer Layer { get; }
        public System.Drawing.Color Color { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>Where and how large a tile layer that the user draws is to be made.</summary>
    public class PreviewTileLayerCreationParameters
    {
        public PreviewTileLayerCreationParameters(Length x, Length y, Angle layerRotation, Length width, Length height, Angle stageRotation)
        {
            X = x;
            Y = y;
            LayerRotation = layerRotation;
            Width = width;
            Height = height;
            StageRotation = stageRotation;
        }

        public Length X { get; }
        public Length Y { get; }
        public Angle LayerRotation { get; }
        public Length Width { get; }
        public Length Height { get; }
        public Angle StageRotation { get; }
    }

    /// <summary>A plane of a tile layer was reset.</summary>
    public class TileLayerPlaneEventArgs : TileLayerEventArgs
    {
        public TileLayerPlaneEventArgs(ITileLayer tileLayer, int plane)
            : base(tileLayer)
        {
            Plane = plane;
        }

        public int Plane { get; }
    }

    /// <summary>The host's browser of a tile layer's planes, with its button that clears the shown plane.</summary>
    public interface IZStackBrowserService
    {
        /// <summary>Raised when the planes that the user reset have been reset.</summary>
        event EventHandler<Rendario.EventArgs<ITileLayer>> PlanesResetFinished;
        event EventHandler<ZStackPlaneChangedEventArgs> PlaneChanged;
        event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;

        ITileLayer TileLayer { get; }
        int Plane { get; }
        /// <summary>The planes that go with the shown one: a reset resets them all.</summary>
        IList<int> RelatedPlanes { get; }
        RemovalType RemovalType { get; set; }
        bool ResetPlaneActivated { get; set; }
        string ClearingTooltip { get; set; }
        string ClearingQuestion { get; set; }
        string DefaultClearingTooltip { get; }
        string DefaultClearingQuestion { get; }

        void SetRelatedPlanes(List<int> planes);
        void SetSettings(ZStackBrowserSettings settings);
    }

    /// <summary>What the browser's clearing removes.</summary>
    public enum RemovalType
    {
        SinglePlane,
        WholeTileLayer
    }

    /// <summary>The size of the browser's view and of the images it loads.</summary>
    public class ZStackBrowserSettings
    {
        public static ZStackBrowserSettings Default { get; } = new ZStackBrowserSettings(4, 4, 2048, 2048);

        public ZStackBrowserSettings(int columns, int rows, int maxImageWidth, int maxImageHeight)
        {
            Columns = columns;
            Rows = rows;
            MaxImageWidth = maxImageWidth;
            MaxImageHeight = maxImageHeight;
        }

        public int Columns { get; }
        public int Rows { get; }
        public int MaxImageWidth { get; }
        public int MaxImageHeight { get; }
    }

    public class ZStackPlaneChangedEventArgs : EventArgs
    {
        public ZStackPlaneChangedEventArgs(ITileLayer tileLayer, int newPlaneIndex)
        {
            TileLayer = tileLayer;
            NewPlaneIndex = newPlaneIndex;
        }

        public ITileLayer TileLayer { get; }
        public int NewPlaneIndex { get; }
    }

    public class ZStackTileLayerChangedEventArgs : EventArgs
    {
        public ZStackTileLayerChangedEventArgs(ITileLayer newLayer)
        {
            NewLayer = newLayer;
        }

        public ITileLayer NewLayer { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    /// <summary>The job control's time estimate of each job.</summary>
    public interface IJobControlTimeEstimationService
    {
        void SetTimeEstimation(Guid jobGuid, TimeSpan timeEstimation);
    }
}

namespace Maps.Plugins.Interfaces
{
    /// <summary>A plug-in's tile layer manager that builds on the layers of another plug-in.</summary>
    public interface IDependentTileLayerManager : ITileLayerManager
    {
        bool DependsOn(Guid pluginGuid);
        bool CanBeSplit(ITileLayer layer);
    }
}

namespace Maps.Host
{
    using System.Linq;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.JobControl;

    /// <summary>
    /// The host's plane browser: the user shows a plane of a layer (a new layer is told first),
    /// and resets planes, the browser telling when that is done.
    /// </summary>
    public class ZStackBrowserService : IZStackBrowserService
    {
        public event EventHandler<Rendario.EventArgs<ITileLayer>> PlanesResetFinished;
        public event EventHandler<ZStackPlaneChangedEventArgs> PlaneChanged;
        public event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;

        public ITileLayer TileLayer { get; private set; }
        public int Plane { get; private set; }
        public IList<int> RelatedPlanes { get; private set; } = new List<int>();
        public RemovalType RemovalType { get; set; }
        public bool ResetPlaneActivated { get; set; } = true;
        public string ClearingTooltip { get; set; }
        public string ClearingQuestion { get; set; }
        public string DefaultClearingTooltip => "Clear the plane's data.";
        public string DefaultClearingQuestion => "Do you want to erase the plane's data?";
        public ZStackBrowserSettings Settings { get; private set; } = ZStackBrowserSettings.Default;

        public void SetRelatedPlanes(List<int> planes) => RelatedPlanes = planes;

        public void SetSettings(ZStackBrowserSettings settings) => Settings = settings;

        public void ShowPlane(ITileLayer tileLayer, int plane)
        {
            if (tileLayer != TileLayer)
            {
                TileLayer = tileLayer;
                TileLayerChanged?.Invoke(this, new ZStackTileLayerChangedEventArgs(tileLayer));
            }
            Plane = plane;
            RelatedPlanes = new List<int> { plane };
            PlaneChanged?.Invoke(this, new ZStackPlaneChangedEventArgs(tileLayer, plane));
        }

        public void ResetPlanes(ITileLayer tileLayer, IEnumerable<int> planes)
        {
            RelatedPlanes = planes.ToList();
            PlanesResetFinished?.Invoke(this, new Rendario.EventArgs<ITileLayer>(tileLayer));
        }
    }

    /// <summary>The job control's time estimate of each job, by the job's Guid.</summary>
    public class JobControlTimeEstimationService : IJobControlTimeEstimationService
    {
        public IDictionary<Guid, TimeSpan> TimeEstimations { get; } = new Dictionary<Guid, TimeSpan>();

        public void SetTimeEstimation(Guid jobGuid, TimeSpan timeEstimation) => TimeEstimations[jobGuid] = timeEstimation;
    }
}

namespace Maps.Plugins.DataTypes.Parameters.TileLayerParameters
{
    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Interfaces;

    /// <summary>A plane of a tile layer: its label, where it was acquired and at what depth.</summary>
    public class PlaneInfo : IPlaneInfo
    {
        public string Label { get; set; }
        public Position Position { get; set; }
        public Length Depth { get; set; }
        public PluginLength PlaneDepth => new PluginLength(Depth.Meters);
    }
}

namespace Maps.Plugins.Interfaces
{
    /// <summary>A frame for the host's live view: its size in pixels and its pixels, line by line.</summary>
    public class NewFrameAvailableEventArgs : EventArgs
    {
        public System.Drawing.Size PixelSize { get; set; }
        public byte[] Buffer { get; set; }
        public int Stride { get; set; }
        public int PixelDepth { get; set; }
    }

    /// <summary>A plug-in's live images for the host's live view, with its focus controls.</summary>
    public interface ILiveImagingSource
    {
        event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;

        bool IsRunning { get; }

        void Start();
        void Stop();
        void StepFocusUp();
        void StepFocusDown();
        void AutoFocus();
    }
}
