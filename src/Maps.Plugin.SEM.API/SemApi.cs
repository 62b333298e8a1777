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

        public ExternalActionService ExternalActionService { get; } = new ExternalActionService();

        public ExternalDiskSpaceEstimationService ExternalDiskSpaceEstimationService { get; } = new ExternalDiskSpaceEstimationService();

        public ExternalTileSetValidationService ExternalTileSetValidationService { get; } = new ExternalTileSetValidationService();
    }

    /// <summary>What other plug-ins do when a tile set is copied.</summary>
    public class ExternalActionService
    {
        private readonly List<IExternalTileSetCopyHandler> copyHandlers = new List<IExternalTileSetCopyHandler>();

        public void RegisterExternalTileSetCopyHandler(IExternalTileSetCopyHandler handler) => copyHandlers.Add(handler);

        public IEnumerable<IExternalTileSetCopyHandler> GetExternalTileSetCopyHandlers() => copyHandlers.ToArray();
    }

    /// <summary>What other plug-ins add to a tile set's disk space.</summary>
    public class ExternalDiskSpaceEstimationService
    {
        private readonly List<IExternalDiskSpaceEstimation> estimations = new List<IExternalDiskSpaceEstimation>();

        public void RegisterExternalDiskSpaceEstimation(IExternalDiskSpaceEstimation estimation) => estimations.Add(estimation);

        public IEnumerable<IExternalDiskSpaceEstimation> GetExternalDiskSpaceEstimations() => estimations.ToArray();
    }

    /// <summary>The checks of other plug-ins that a tile set must pass before it is acquired.</summary>
    public class ExternalTileSetValidationService
    {
        private readonly List<IExternalTileSetValidation> validations = new List<IExternalTileSetValidation>();

        public void RegisterExternalTileSetValidation(IExternalTileSetValidation validation) => validations.Add(validation);

        public IEnumerable<IExternalTileSetValidation> Validations => validations.ToArray();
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
