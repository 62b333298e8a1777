namespace Plugin.SEM.Interfaces.DataStructures
{
    using System;
    using Rendario;

    /// <summary>A tile of a tile set: its place in the grid, its cut and its energy level.</summary>
    public class TileInfo
    {
        public Guid TilesetGuid { get; set; }
        public int CutIndex { get; set; }
        public EnergyInfo EnergyInfo { get; set; }
        /// <summary>The tile's column (X) and row (Y).</summary>
        public Pair<int> TileIndex { get; set; }
    }

    /// <summary>An energy level of a tile set, by its index among the levels used.</summary>
    public class EnergyInfo
    {
        public int EnergyIndex { get; set; }
    }
}
