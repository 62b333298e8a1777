// Stand-in for the host's tile set templates (Maps.Plugins.Interfaces): the templates kept in
// memory and the one that is active.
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
        object PluginParametersObject { get; }
        bool IsFactory { get; }
        bool IsDefault { get; }
    }

    public interface ITileSetTemplatesService
    {
        IEnumerable<ITileSetTemplate> Templates { get; }
        /// <summary>The template that new tile layers are made from, or null.</summary>
        ITileSetTemplate ActivateTemplate { get; }

        ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer);
        void AddTemplate(ITileSetTemplate template);
    }
}

namespace Maps.Host
{
    public class TileSetTemplate : ITileSetTemplate
    {
        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public object PluginParametersObject { get; set; }
        public bool IsFactory { get; set; }
        public bool IsDefault { get; set; }
    }

    public class TileSetTemplatesService : ITileSetTemplatesService
    {
        readonly List<ITileSetTemplate> templates = new List<ITileSetTemplate>();

        public IEnumerable<ITileSetTemplate> Templates => templates;

        public ITileSetTemplate ActivateTemplate { get; set; }

        public ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer) => new TileSetTemplate { DisplayName = tileLayer.DisplayName };

        public void AddTemplate(ITileSetTemplate template) => templates.Add(template);
    }
}
