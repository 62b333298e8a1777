namespace Plugin.SEM.Infrastructure
{
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Services.Layers.DataCache;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Model.Project;

    /// <summary>
    /// Follows the tile layer that the user has selected: tells the subclass, on the dispatcher,
    /// when another layer is selected (<see cref="TileLayer"/>) and when a property of the
    /// selected one changes (the property's name).
    /// </summary>
    public abstract class SelectionBase
    {
        protected SelectionBase(ISelectionService selectionService, ILayersManagerService layersManagerService,
            ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ISemMicroscopeManager microscopeManager,
            IDispatcherService dispatcherService)
        {
            selectionService.CurrentLayerChanged += (sender, e) => dispatcherService.BeginInvoke(() =>
            {
                TileLayer = selectionService.CurrentLayer as ITileLayer;
                OnModelChanged(nameof(TileLayer));
            });
            layersManagerService.TileLayerPropertyChanged += (sender, e) =>
            {
                if (e.TileLayer == TileLayer)
                {
                    dispatcherService.BeginInvoke(() => OnModelChanged(e.PropertyName));
                }
            };
        }

        public ITileLayer TileLayer { get; private set; }

        protected abstract void OnModelChanged(string propertyName);
    }
}
