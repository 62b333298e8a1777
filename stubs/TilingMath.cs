// Stand-in for the host's tiling arithmetic (Maps.Common.TilingMath).
using System;

namespace Maps.Common.TilingMath
{
    public static class StagePositioning
    {
        /// <summary>
        /// The number of tiles of one width that cover a total width when neighbours overlap by
        /// the given percentage of a tile.
        /// </summary>
        public static uint GetTileCount(Rendario.Types.Length tileWidth, Rendario.Types.Length totalWidth, Rendario.Types.Percentage overlap)
        {
            double step = tileWidth.Meters * (1 - overlap.Percent / 100);
            double rest = totalWidth.Meters - tileWidth.Meters;
            return rest <= 1e-12 ? 1 : 1 + (uint)Math.Ceiling(rest / step - 1e-9);
        }
    }
}
