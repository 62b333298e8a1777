namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.Generic;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;

    /// <summary>
    /// The open project as the SEM plug-in sees it: the host's services, the job director and the
    /// project's job type.
    /// </summary>
    public interface ISemProjectHelper
    {
        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;

        IProject CurrentProject { get; }
        IMailService MailService { get; }
        event EventHandler<global::Rendario.Applications.Perseus.Base.Types.EventArgs<string>> SemProjectSettingsChanged;
        event EventHandler<System.ComponentModel.PropertyChangedEventArgs> SomeAcqSettingsChanged;
        /// <summary>The bulk (serial block face) tile layers.</summary>
        System.Collections.Generic.List<ITileLayer> GetSBFITileLayers();
        /// <summary>The volume workflow guides the user.</summary>
        bool VsWorkflowActive { get; set; }
        IApplicationService ApplicationService { get; }
        IMapsInteroperability Maps { get; }
        IJobDirectorService JobDirectorService { get; }
        IJobTypeService JobTypeService { get; }
        ISemProjectSettings SemProjectSettings { get; }
        ISemSettingsService SemSettingsService { get; }

        ITileLayer FindTilelayer(Guid guid);
        ISemAcquisitionParameters GetTilesetParameters(ITileLayer srcLayer);
        /// <summary>The project's tile layers that the plug-in keeps parameters for.</summary>
        List<ITileLayer> GetAllTileLayers();
        /// <summary>The serial block face tile layers picked for acquisition.</summary>
        List<ITileLayer> GetSBFITileLayersCheckedForAcquisition();
        int CompareTilelayersWithRespectToAcquisitionOrder(ITileLayer x, ITileLayer y);
    }
}
