/*
 * Wires the plug-in into a Unity container in two phases: every registration first, then a run of
 * resolves whose results are mostly discarded. The second phase also completes objects after
 * construction, by setting a property or calling a bind method once both sides exist, so it must
 * follow all registrations.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using global::Plugin.SEM.Infrastructure;
    using global::Plugin.SEM.Interfaces;
    using Maps.Host;
    using Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting;
    using Maps.Plugins.Data.Holder;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;
    using Unity;
    using Unity.Resolution;

    /// <summary>
    /// The start of the plug-in, called by the host when it loads it: registers the plug-in's
    /// services with the host's service container, which resolves them when they are needed, then
    /// creates the handlers, those that need the microscope manager last, handing parts the others
    /// they reach: the acquisition manager to the microscope manager, the job list and the serial
    /// block face job manager to the job type service, the user interface's synchronizer to the
    /// parameters synchronizer.
    /// </summary>
    public class SemManagerPlugin
    {
        /// <summary>
        /// All registrations come before the first Resolve, because resolving something that needs
        /// an interface not yet registered fails.
        /// </summary>
        public void Initialize(IUnityContainer container)
        {
            // The descriptor is a ready instance carrying the plug-in's guid, the same guid that
            // is handed to the tileset job creator below.
            container.RegisterInstance<IPluginDescriptor>(new PluginDescriptor(PluginGuidHolder.Guid));
            container.RegisterSingleton<ISemSettingsService, SemSettingsService>();
            container.RegisterSingleton<IMailService, MailService>();
            // This class is registered as a singleton and then named as the implementation of
            // three interfaces.
            container.RegisterSingleton<SemMicroscopeManager>();
            container.RegisterType<ISemMicroscopeManager, SemMicroscopeManager>();
            container.RegisterType<ISemManager, SemMicroscopeManager>();
            container.RegisterType<IMicroscopeManager, SemMicroscopeManager>();
            container.RegisterSingleton<IJobDirectorService, JobDirectorService>();
            container.RegisterSingleton<ISemTileLayerListService, SemTileLayerListService>();
            container.RegisterSingleton<DataStorageSettings>();
            container.RegisterSingleton<ILayerToReducedAreaLink, LayerToReducedAreaLink>();
            container.RegisterSingleton<ReducedAreaManager>();
            container.RegisterSingleton<AutofunctionsManager>();
            container.RegisterSingleton<IAcquisitionManager, AcquisitionManager>();
            container.RegisterSingleton<SemProjectHelper>();
            container.RegisterType<ISemProjectHelper, SemProjectHelper>();
            // With no lifetime given, each resolve of IJobTypeService runs this factory, which
            // returns the JobTypeService property of the resolved project helper rather than
            // building a new service.
            container.RegisterFactory<IJobTypeService>(c => c.Resolve<ISemProjectHelper>().JobTypeService);
            container.RegisterSingleton<TemplateManager>();
            container.RegisterSingleton<SpaceEstimator>();
            container.RegisterSingleton<ITimeEstimator, TimeEstimator>();
            container.RegisterSingleton<IProcessingStatusService, ProcessingStatusService>();
            container.RegisterSingleton<SemProcessingManager>();
            // The planner is registered under its concrete class, so its users resolve it by
            // class, not by interface.
            container.RegisterSingleton<ProcessingPlannerService>();
            container.RegisterSingleton<SemTileLayerManager>();
            container.RegisterType<ISemTileLayerManager, SemTileLayerManager>();
            container.RegisterType<ITileLayerManager, SemTileLayerManager>();
            container.RegisterType<ISemProcessingManager, SemProcessingManager>();
            container.RegisterSingleton<IHolderProvider, SemHolderProvider>();
            container.RegisterSingleton<IHolderAcquisition, SemHolderAlignService>();
            container.RegisterSingleton<LayersSynchronizer>();
            container.RegisterSingleton<SemTileLayerCollectionSynchronizer>();
            container.RegisterSingleton<TileLayerRenamingHandler>();
            container.RegisterSingleton<SleepModeWatcher>();
            container.RegisterSingleton<UiCorrectionService>();
            container.RegisterSingleton<HtmlReportManager>();
            container.RegisterSingleton<HtmlEmailReportManager>();
            container.RegisterSingleton<HtmlOfflineData>();
            container.RegisterSingleton<SemNavCamManager>();
            container.RegisterSingleton<ISemParametersSynchronizer, SemParametersSynchronizer>();
            container.RegisterSingleton<SemJobManager>();
            container.RegisterSingleton<SbfiJobManager>();
            container.RegisterType<ISbfiJobManager, SbfiJobManager>();
            // The job creator is built by hand: its constructor takes the plug-in guid in third
            // place beside six resolved services. FactoryLifetime.Singleton runs this factory only
            // on the first resolve and reuses its result.
            container.RegisterFactory<Maps.Plugins.Interfaces.Implementation.BaseTileLayerJobCreator>(c => new SemTilesetJobCreator(
                c.Resolve<Maps.Common.PerseusBase.IAcquisitionJobDirector>(), c.Resolve<ILayersManagerService>(), PluginGuidHolder.Guid,
                c.Resolve<Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<global::Plugin.SEM.Model.Project.SemAcquisitionParameters>>(),
                c.Resolve<ISemTileLayerManager>(), c.Resolve<ISemTileLayerListService>(), c.Resolve<SbfiJobManager>()), FactoryLifetime.Singleton);
            container.RegisterSingleton<SemZStackService>();
            container.RegisterSingleton<AmiraInteroperabilityManager>();
            container.RegisterSingleton<AmiraInfoGenerator>();
            container.RegisterSingleton<Maps.Plugins.Interfaces.Services.AnalyticsService.IAnalyticsConsumer, Analytics.SemAnalyticsConsumer>();
            // A single XTUI connection object serves the whole container.
            container.RegisterSingleton<XTUI_MAPS.Interfaces.IXTUIAPI_Connection, XTUI_MAPS.Interfaces.XTUIAPI_Connection>();
            container.RegisterSingleton<IXtuiParametersSynchronizer, XtuiParametersSynchronizer>();
            container.RegisterSingleton<ILiveImagingSource, SemLiveImagingSource>();
            container.RegisterSingleton<Maps.Common.Services.Metadata.Interfaces.IImageMetadataProvider, Providers.SemMetadataProvider>();
            container.RegisterSingleton<Maps.Common.Services.Metadata.Interfaces.ILayerMetadataProvider, Providers.SemLayerMetadataProvider>();
            // The ParameterOverride fills the VolumeScopeWorkflow constructor parameter named
            // steps with these three steps, the first marked First and the last marked Last. It
            // applies only while the parameter keeps exactly that name.
            container.RegisterFactory<IWorkflowArrowed>(c => c.Resolve<VolumeScopeWorkflow>(new ParameterOverride("steps", new IWorkflowStep[]
            {
                new VolumeScopeWorkflowStep("Sample", "ArrowFirst", StepPosition.First),
                new VolumeScopeWorkflowStep("Tile sets", "Arrow"),
                new VolumeScopeWorkflowStep("Acquisition", "ArrowLast", StepPosition.Last)
            })), FactoryLifetime.Singleton);

            // Resolving a singleton here and discarding the result makes the container create and
            // keep it now, so its constructor runs at load rather than on first use.
            container.Resolve<ReducedAreaManager>();
            container.Resolve<LayersSynchronizer>();
            container.Resolve<SemTileLayerCollectionSynchronizer>();
            // The acquisition manager is set through a property after both singletons exist, not
            // passed as a constructor argument of the microscope manager.
            container.Resolve<SemMicroscopeManager>().AcquisitionManager = container.Resolve<IAcquisitionManager>();
            container.Resolve<TileLayerRenamingHandler>();
            container.Resolve<SleepModeWatcher>();
            container.Resolve<UiCorrectionService>();
            container.Resolve<ISemProjectHelper>();
            container.Resolve<IProcessingStatusService>();
            container.Resolve<SemTileLayerManager>();
            container.Resolve<HtmlEmailReportManager>();
            // This Resolve runs the factory registered above, so Bind is called on the project
            // helper's own JobTypeService.
            container.Resolve<IJobTypeService>().Bind(container.Resolve<ISemTileLayerListService>(), container.Resolve<ISbfiJobManager>());
            container.Resolve<SemZStackService>();
            container.Resolve<AmiraInteroperabilityManager>();
            container.Resolve<AmiraInfoGenerator>();
            // Both synchronizers are singletons, so the bound XTUI synchronizer is the same one
            // that any later resolve of IXtuiParametersSynchronizer returns.
            container.Resolve<ISemParametersSynchronizer>().BindXTUISynchronizer(container.Resolve<IXtuiParametersSynchronizer>());
        }
    }
}
