namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using Maps.Common.PerseusBase;

    /// <summary>The acquisition jobs of the project's SEM tile layers, in run order.</summary>
    public interface ISemTileLayerListService
    {
        event EventHandler ListOfTilelayersChanged;

        /// <summary>The jobs of the serial block face (bulk) tile sets.</summary>
        ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParameters { get; }

        /// <summary>The jobs of the tile sets of the project's current job type.</summary>
        ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> CurrentModeTilesetsParameters { get; }

        void TileLayerJobCreated(ISemTilelayerAcquisitionJobParameters tilelayerJobPar);
    }

    /// <summary>The acquisition job of one SEM tile layer.</summary>
    public interface ISemTilelayerAcquisitionJobParameters : IJob, INotifyPropertyChanged
    {
        Guid TileLayerGuid { get; }

        bool IsScheduled { get; }
    }

    /// <summary>The project's SEM tile layers.</summary>
    public interface ISemTileLayerManager
    {
    }

    /// <summary>The one job that runs all serial block face tile sets together.</summary>
    public interface ISbfiJobManager
    {
    }
}
