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

    /// <summary>The host's browser of a tile layer's planes.</summary>
    public interface IZStackBrowserService
    {
        /// <summary>Raised when the planes that the user reset have been reset.</summary>
        event EventHandler<Rendario.EventArgs<ITileLayer>> PlanesResetFinished;

        /// <summary>The planes of the last reset.</summary>
        IList<int> RelatedPlanes { get; }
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

    /// <summary>The host's plane browser: the user resets planes of a layer, and the browser tells when that is done.</summary>
    public class ZStackBrowserService : IZStackBrowserService
    {
        public event EventHandler<Rendario.EventArgs<ITileLayer>> PlanesResetFinished;

        public IList<int> RelatedPlanes { get; private set; } = new List<int>();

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
