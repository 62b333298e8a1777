namespace Maps.Plugin.SEM.API.Injectables
{
    using System;
    using Maps.Plugins.Interfaces;

    /// <summary>Another plug-in's part of copying a tile set: it copies its own data of the source to the copy.</summary>
    public interface IExternalTileSetCopyHandler
    {
        void Copy(ITileLayer source, ITileLayer target);
    }

    /// <summary>Another plug-in's share of a tile set's disk space.</summary>
    public interface IExternalDiskSpaceEstimation
    {
        DataSize GetSpaceEstimation(ITileLayer tileLayer);
    }

    /// <summary>Another plug-in's check that a tile set can be acquired; when it cannot, the reason is given.</summary>
    public interface IExternalTileSetValidation
    {
        bool CanAcquire(Guid tileSetGuid, ref string reason);
    }
}
