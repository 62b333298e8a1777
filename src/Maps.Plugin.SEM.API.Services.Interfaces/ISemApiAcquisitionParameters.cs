namespace Maps.Plugin.SEM.API.Services.Interfaces
{
    using Rendario.Applications.Perseus.Base.Types;

    /// <summary>A tile layer's acquisition settings as the API shows them, in plain units.</summary>
    public interface ISemApiAcquisitionParameters
    {
        ScanResolution ScanResolution { get; set; }
        double DwellTimeInSeconds { get; set; }
        uint NumberOfFrames { get; set; }
    }

    /// <summary>A tile layer's limits as the API shows them, read-only.</summary>
    public interface ISemTileLayerLimits
    {
        Limits<uint> NumberOfFramesLimits { get; }
        Limits<double> DwellTimeSecondsLimits { get; }
        Limits<double> TileHfwLimits { get; }
    }
}
