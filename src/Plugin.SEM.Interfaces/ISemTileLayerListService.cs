namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Interfaces;

    /// <summary>The acquisition jobs of the project's SEM tile layers, in run order.</summary>
    public interface ISemTileLayerListService
    {
        event EventHandler ListOfTilelayersChanged;

        /// <summary>The jobs of the serial block face (bulk) tile sets.</summary>
        ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> SbfiModeTilesetsParameters { get; }

        /// <summary>The jobs of the tile sets of the project's current job type.</summary>
        ReadOnlyCollection<ISemTilelayerAcquisitionJobParameters> CurrentModeTilesetsParameters { get; }

        void TileLayerJobCreated(ISemTilelayerAcquisitionJobParameters tilelayerJobPar);
        void TileLayerJobRemoved(ISemTilelayerAcquisitionJobParameters tilelayerJobPar);
        ISemTilelayerAcquisitionJobParameters FindExistingJobForLayer(ITileLayer tileLayer);
        /// <summary>Empties the job list for the project that has just been opened.</summary>
        void InitializeAfterProjectChanged();
        /// <summary>Tells the list's listeners that a tile layer's acquisition was reset.</summary>
        void NotifyTileLayerReset();
    }

    /// <summary>The acquisition job of one SEM tile layer.</summary>
    public interface ISemTilelayerAcquisitionJobParameters : IJob, INotifyPropertyChanged
    {
        Guid TileLayerGuid { get; }
    }

    /// <summary>A job over several tile layers, named by their Guids.</summary>
    public interface ISbfiJobParamaters : IJob
    {
        new bool IsScheduled { get; set; }
        IEnumerable<Guid> TileLayerGuids { get; }
    }

    /// <summary>Which tile layers are picked for acquisition.</summary>
    public interface IJobAcquisitionSelectionService
    {
        event EventHandler<Rendario.EventArgs<ITileLayer>> CheckedForAcquisitionChanged;

        void SetFlag_IsPlannedForAcquisition(Guid tileLayerGuid, bool value);
        bool GetFlag_IsPlannedForAcquisition(Guid tileLayerGuid);
    }

    /// <summary>Keeps the acquisition parameters in step among the layers, the project and the instrument.</summary>
    public interface ISemParametersSynchronizer
    {
        void OnTileLayerIncludedExcluded(ITileLayer tileLayer, bool excluded, bool notify);
        /// <summary>Hands over what keeps the parameters in step with the instrument's user interface.</summary>
        void BindXTUISynchronizer(IXtuiParametersSynchronizer xtuiParameterSynchronizer);

        /// <summary>The acquisition engine's job has started or ended.</summary>
        void OnJobStarted();
        void OnJobEnded();

        /// <summary>The acquisition engine hands over a tile's image of a plane and channel.</summary>
        void SendImageToMapsAndSetVizualizationPlane(Guid tilesetGuid, string imageLocation, Rendario.Pair<int> index, int plane, int channel, int cutIndex,
            double energyDepth, int energyIndex, int numberOfEnergies, System.Drawing.Rectangle subRect, bool autoNotifyStarted = false, double focusPlane = 0);
        void NotifyMapsCoreTileAcquiringFinished(Guid tilesetGuid, Rendario.Pair<int> index);

        /// <summary>The acquisition engine's serial block face job: its start and end, the slicer controls, its cuts.</summary>
        void OnSBFIJobStarting();
        void OnSBFIJobStopped(bool stoppedPrematurely);
        void LockSlicerControls();
        void UnlockSlicerControls();
        int GetNumberOfPlannedCutsInSBFIJob();
        void UpdateCutIndex();
        void UpdateCurrentSliceInSBFIJob(int actualCut);
    }

    /// <summary>The project's SEM tile layers.</summary>
    public interface ISemTileLayerManager : Maps.Plugins.Interfaces.ITileLayerManager
    {
    }

    /// <summary>The one job that runs all serial block face tile sets together.</summary>
    public interface ISbfiJobManager
    {
        /// <summary>Queues the serial block face job when it can run, else takes it out of the queue.</summary>
        void EnqueueOrDequeueSBFIJob();
    }
}
