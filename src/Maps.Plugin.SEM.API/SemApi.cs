namespace Maps.Plugin.SEM.API
{
    using System.Collections.Generic;
    using Maps.Plugin.SEM.API.Injectables;
    using Maps.Plugin.SEM.API.Services.Interfaces;

    /// <summary>The SEM plug-in's interface to other plug-ins: the services where they register what they add.</summary>
    public class SemApi
    {
        public static SemApi Current { get; } = new SemApi();

        public ExternalTileSetTemplateService ExternalTileSetTemplateService { get; } = new ExternalTileSetTemplateService();

        public ExternalTimeEstimationService ExternalTimeEstimationService { get; } = new ExternalTimeEstimationService();
    }

    /// <summary>What other plug-ins add to the time a tile takes.</summary>
    public class ExternalTimeEstimationService
    {
        private readonly List<IExternalTileTimeEstimation> estimations = new List<IExternalTileTimeEstimation>();

        public void RegisterExternalTileTimeEstimation(IExternalTileTimeEstimation estimation) => estimations.Add(estimation);

        public IEnumerable<IExternalTileTimeEstimation> GetExternalTileTimeEstimations() => estimations.ToArray();
    }

    /// <summary>The template handlers that other plug-ins register: they add their own factory templates and follow the SEM templates.</summary>
    public class ExternalTileSetTemplateService
    {
        private readonly List<IExternalTileSetTemplateHandler> handlers = new List<IExternalTileSetTemplateHandler>();

        public void RegisterExternalTileSetTemplateHandler(IExternalTileSetTemplateHandler handler) => handlers.Add(handler);

        public IEnumerable<IExternalTileSetTemplateHandler> GetAllExternalTileSetTemplateHandlers() => handlers.ToArray();
    }
}
