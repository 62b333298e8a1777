namespace Maps.Plugin.SEM.API.Services.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Maps.Plugins.Interfaces;
    using Rendario.Applications.Perseus.Base.Types;

    /// <summary>Another plug-in's part in the SEM templates.</summary>
    public interface IExternalTileSetTemplateHandler
    {
        /// <summary>The factory templates it adds for a microscope mode, made through the given creation.</summary>
        IEnumerable<IExternalTileSetTemplate> CreateFactoryTemplates(string mode, Func<Guid, ITileSetTemplate> factoryTemplateCreation);
        void PrepareTileSetTemplate(Guid sourceLayerGuid, Guid templateLayerGuid, Guid templateGuid);
        void SaveTileSetTemplate(Guid templateLayerGuid);
        void ApplyTileSetToTemplate(ITileLayer tileLayer, ITileSetTemplate template);
        void ApplyTemplateToTileSet(Guid templateGuid, ITileLayer tileSet);
    }

    /// <summary>A factory template that another plug-in asks for, and its scan.</summary>
    public interface IExternalTileSetTemplate
    {
        ITileSetTemplate TileSetTemplate { get; }
        string DesiredTemplateName { get; }
        ScanResolution ScanResolution { get; }
        double TileHfwInMicrons { get; }
        double DwellTimeInMicoSeconds { get; }
        TileAcquisitionOrder TileAcquisitionOrder { get; }
        bool PerformAutoFocusOnFirstTile { get; }
    }
}
