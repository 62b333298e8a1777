namespace Plugin.SEM.Interfaces.Enums
{
    /// <summary>The order the tiles of a layer were acquired in, before the layer held its own order.</summary>
    public enum AcquisitionOrder
    {
        ColumnAndReverse,
        ColumnAndAlternate,
        RowAndReverse,
        RowAndAlternate
    }
}
