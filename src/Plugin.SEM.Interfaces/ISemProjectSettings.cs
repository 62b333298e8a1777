namespace Plugin.SEM.Interfaces
{
    using System;
    using System.ComponentModel;
    using Plugin.SEM.Interfaces.Enums;

    /// <summary>The SEM settings that a project keeps: its job type and its serial block face job.</summary>
    public interface ISemProjectSettings : INotifyPropertyChanged
    {
        JobType JobType { get; set; }
        IVsJobSettings VsJobSettings { get; }
        System.DateTime? JobStartTime { get; }
        System.TimeSpan? JobTime { get; }

        void JobStarted();
        void JobEnded();
    }

    /// <summary>The processing state of the planes, followed from the processing server's tasks.</summary>
    public interface IProcessingStatusService : INotifyPropertyChanged
    {
        event EventHandler<Plugin.SEM.Interfaces.EventArgs.PlaneStatusUpdateEventArgs> SemPlaneInfoChanged;

        bool IsProcessingLoading { get; }

        void TriggerSemPlaneInfoChanged(System.Collections.Generic.IEnumerable<ISemPlaneInfo> semPlaneInfos, Maps.Plugins.Interfaces.ITileLayer tileLayer);
    }

    /// <summary>The processing work of the tile layers, passed on to the processing server.</summary>
    public interface ISemProcessingManager
    {
    }

    /// <summary>How long acquisitions take, in seconds.</summary>
    public interface ITimeEstimator
    {
        double EstimateSingleTileAcquisitionTime(Guid layerGuid);
        long EstimateTotalTilesetAcquisitionTime(Guid layerGuid);
        long EstimateTotalSBFIAcquisitionTime();
    }

    /// <summary>The annotation layer that marks the area checked for debris after a cut.</summary>
    public interface ISurfaceAnalysisAreaParameters
    {
        Guid AreaGuid { get; }
    }

    /// <summary>The parameters of a tile set that do not need the host's types.</summary>
    public interface ISemAcquisitionParametersNoExtDep
    {
        /// <summary>The place of the tile set in the order of acquisition.</summary>
        int OrderInAcquisition { get; }
    }
}
