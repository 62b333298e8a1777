namespace Plugin.SEM.Infrastructure
{
    using System.Linq;
    using Maps.Plugins.Interfaces;
    using Plugin.SEM.Interfaces;

    public static class EnergyHelper
    {
        /// <summary>
        /// The first and last slice (cut) of which the tile set holds planes: each slice holds one
        /// plane per used energy level. Without planes, both stay as they are.
        /// </summary>
        public static void GetAcquiredSlicesRange(ITileLayer tileLayer, ISemAcquisitionParameters parameters, ref int minSlice, ref int maxSlice)
        {
            var planes = tileLayer.PlaneInfos.Keys.ToList();
            if (planes.Count == 0)
            {
                return;
            }
            var energies = System.Math.Max(1, parameters.MeaSettings.NumberOfUsedEnergyLevels);
            minSlice = planes.Min() / energies;
            maxSlice = planes.Max() / energies;
        }
    }
}
