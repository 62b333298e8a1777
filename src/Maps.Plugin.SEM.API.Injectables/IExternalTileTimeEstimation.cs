namespace Maps.Plugin.SEM.API.Injectables
{
    using System;

    /// <summary>Another plug-in's share of the time a tile of a tile set takes.</summary>
    public interface IExternalTileTimeEstimation
    {
        TimeSpan GetEstimatedTimeForTile(Guid tileSetGuid);
    }
}
