namespace Plugin.SEM.Interfaces.EventArgs
{
    using System.Collections.Generic;
    using Maps.Plugins.Interfaces;

    /// <summary>The planes of a tile layer whose processing state has changed.</summary>
    public class PlaneStatusUpdateEventArgs : System.EventArgs
    {
        public PlaneStatusUpdateEventArgs(IEnumerable<ISemPlaneInfo> semPlaneInfos, ITileLayer tileLayer)
        {
            SemPlaneInfos = semPlaneInfos;
            TileLayer = tileLayer;
        }

        public IEnumerable<ISemPlaneInfo> SemPlaneInfos { get; }
        public ITileLayer TileLayer { get; }
    }
}
