// Stand-in for the host's tile set templates (Maps.Plugins.Interfaces): the templates kept in
// memory and the one that is active; a template made from a tile layer is filled in by the tile
// layer manager that serves the layer.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Interfaces
{
    /// <summary>A tile set template: a name and the parameters of the plug-in that serves it.</summary>
    public interface ITileSetTemplate
    {
        Guid Guid { get; }
        string DisplayName { get; set; }
        /// <summary>The tile layer that holds the template's grid, field and scan.</summary>
        ITileLayer TileLayer { get; }
        /// <summary>The microscope mode the template is for.</summary>
        string Mode { get; }
        object PluginParametersObject { get; set; }
        /// <summary>The plug-in's parameters as it serialized them, in base64.</summary>
        string SerializedPluginParameters { get; set; }
        bool IsFactory { get; }
        bool IsDefault { get; }
        /// <summary>The analytics' dataset of the template, once made.</summary>
        Guid AnalyticsTemplateDatasetId { get; set; }
    }

    public interface ITileSetTemplatesService
    {
        IEnumerable<ITileSetTemplate> Templates { get; }
        /// <summary>The template that new tile layers are made from, or null.</summary>
        ITileSetTemplate ActivateTemplate { get; set; }

        ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer);
        void AddTemplate(ITileSetTemplate template);
    }
}

namespace Maps.Host
{
    public class TileSetTemplate : ITileSetTemplate
    {
        public TileSetTemplate(Guid guid, ITileLayer tileLayer)
        {
            Guid = guid;
            TileLayer = tileLayer;
        }

        public Guid Guid { get; }
        public string DisplayName { get; set; }
        public ITileLayer TileLayer { get; }
        public string Mode { get; set; }
        public object PluginParametersObject { get; set; }
        public string SerializedPluginParameters { get; set; }
        public Guid AnalyticsTemplateDatasetId { get; set; }
        public bool IsFactory { get; set; }
        public bool IsDefault { get; set; }
    }

    public class TileSetTemplatesService : ITileSetTemplatesService
    {
        readonly List<ITileSetTemplate> templates = new List<ITileSetTemplate>();
        readonly IServiceLocator serviceLocator;

        public TileSetTemplatesService(IServiceLocator serviceLocator)
        {
            this.serviceLocator = serviceLocator;
        }

        public IEnumerable<ITileSetTemplate> Templates => templates;

        public ITileSetTemplate ActivateTemplate { get; set; }

        /// <summary>
        /// A template keeps a copy of its own of the layer, out of the project: the source layer's
        /// grid, field and scan, and its groups and reduced areas under new Guids. The plug-in's
        /// tile layer manager that serves the layer then fills in its parameters.
        /// </summary>
        public ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer)
        {
            var layer = new TileLayer
            {
                PluginGuid = tileLayer.PluginGuid, DisplayName = tileLayer.DisplayName, Rows = tileLayer.Rows, Columns = tileLayer.Columns,
                TileHfw = tileLayer.TileHfw, PixelFormat = tileLayer.PixelFormat, TileAcquisitionOrder = tileLayer.TileAcquisitionOrder
            };
            layer.SetScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);
            CopyLayers((ILayerGroup)tileLayer, layer);
            var template = new TileSetTemplate(Guid.NewGuid(), layer) { DisplayName = tileLayer.DisplayName };
            var manager = serviceLocator.GetService<ITileLayerManager>();
            if (manager.CanServe(tileLayer))
            {
                manager.OnCreateTemplate(tileLayer, template);
            }
            return template;
        }

        internal static void CopyLayers(ILayerGroup source, LayerGroup copy)
        {
            foreach (var layer in source.Layers)
            {
                if (layer is IAnnotationLayer area)
                {
                    copy.Children.Add(new AnnotationLayer
                    {
                        PluginGuid = area.PluginGuid, DisplayName = area.DisplayName, Origin = area.Origin, Rotation = area.Rotation,
                        Width = area.Width, Height = area.Height, Color = area.Color, FillOpacity = area.FillOpacity, IsEllipse = area.IsEllipse
                    });
                }
                else if (layer is ILayerGroup group)
                {
                    var groupCopy = new LayerGroup { DisplayName = group.DisplayName };
                    CopyLayers(group, groupCopy);
                    copy.Children.Add(groupCopy);
                }
            }
        }

        public void AddTemplate(ITileSetTemplate template) => templates.Add(template);
    }
}
