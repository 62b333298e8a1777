namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using global::Plugin.SEM.Interfaces;
    using global::Plugin.SEM.Interfaces.Enums;

    /// <summary>
    /// A tile layer's job in the job list, with the layer's parameters, and whether it has been
    /// aligned and acquired in the current round of cuts.
    /// </summary>
    public class TileLayerJobRecord
    {
        private readonly ISemAcquisitionParameters tilesetParameters;

        public TileLayerJobRecord(ISemTilelayerAcquisitionJobParameters jobPar, ISemAcquisitionParameters tilesetParameters)
        {
            JobPar = jobPar;
            this.tilesetParameters = tilesetParameters;
        }

        public ISemTilelayerAcquisitionJobParameters JobPar { get; }

        public JobType JobType => tilesetParameters.CurrentJobType;

        public bool SelectedForAcquisition => tilesetParameters.IsSelectedForAcquisition;

        public bool IsAligned { get; set; }

        public bool IsAcquired { get; set; }
    }
}
