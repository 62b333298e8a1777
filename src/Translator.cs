/*
 * Converts SEM acquisition parameters and Maps layers into MEA job objects. One method builds a
 * Tileset from a tile layer for aligning energies, with acquisition-side flags switched off. The
 * other packs parameters, a position and a field width into SnapshotJobParameters.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using LengthUnit = Rendario.Applications.Perseus.Base.Types.Length.LengthUnit;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public static class Translator
    {
        public static Tileset PrepareInternalTilesetObjectForAligningEnergies(ILayer mapsLayer, ISemAcquisitionParameters acquisitionParameters, bool onlySelectedEnergyLevels = true)
        {
            // Any layer that is not an ITileLayer gives null, so callers must handle that case.
            if (!(mapsLayer is ITileLayer))
            {
                return null;
            }

            var layer = mapsLayer as ITileLayer;
            var tileset = new Tileset();
            tileset.FromTileLayer(layer, acquisitionParameters, onlySelectedEnergyLevels);
            // The tileset is only used to align energies, so acquisition, long-term drift
            // correction and debris analysis are turned off after FromTileLayer has copied the
            // layer's own settings.
            tileset.TilesetParameters.DoAcquisitionFlag = false;
            tileset.TilesetParameters.UseLongTermDriftCorrection = false;
            tileset.TilesetParameters.UseForDebrisAnalysis = false;
            return tileset;
        }

        public static SnapshotJobParameters CreateSnapshotJobParameters(ISemAcquisitionParameters acquisitionParameters, Position? position, Rendario.Types.Length vfw)
        {
            // The acquisition settings are derived for the given field width, so the same
            // parameters give different settings for different widths.
            var semAcquisitionSettings = acquisitionParameters.ToAQSettings(vfw);
            // Position may be null. The quad comes from the reference quad of the parameters;
            // optical settings are left null and the cut index is fixed at 0.
            var snapJobParams = new SnapshotJobParameters()
                                {
                                    Position = position,
                                    AcquisitionSettings = semAcquisitionSettings,
                                    BeamType = acquisitionParameters.BeamType,                                   
                                    Quad = acquisitionParameters.VsAcquisitionParameters.ReferenceQuad.ToQuad(),
                                    OpticalSettings = null,
                                    CutIndex = 0,
                                };
            return snapJobParams;
        }
    }
}
