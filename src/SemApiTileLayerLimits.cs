/*
 * Adapts general tile layer limits into SEM API limits by copying the minimum and maximum frame
 * count, dwell time and tile HFW once in the constructor, so the properties stay fixed afterwards.
 */
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class SemApiTileLayerLimits : ISemTileLayerLimits
    {
        public SemApiTileLayerLimits(ITileLayerLimits tileLayerLimits)
        {
            // The as cast gives null for any argument that isn't a SemTileLayerLimits, so callers
            // must pass that concrete type.
            SemTileLayerLimits semLimits = tileLayerLimits as SemTileLayerLimits;

            this.NumberOfFramesLimits = new Limits<uint>(semLimits.NumberOfFramesMin, semLimits.NumberOfFramesMax);
            this.DwellTimeSecondsLimits = new Limits<double>(semLimits.DwellTimeMinSeconds, semLimits.DwellTimeMaxSeconds);
            // The HFW bounds are stored as plain meter values through their Meters property.
            this.TileHfwLimits = new Limits<double>(semLimits.TileHfwMin.Meters, semLimits.TileHfwMax.Meters);
        }

        public Limits<uint> NumberOfFramesLimits { get; }

        public Limits<double> DwellTimeSecondsLimits { get; }

        public Limits<double> TileHfwLimits { get; }
    }
}
