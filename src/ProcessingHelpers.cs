namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using System.Linq;
    using global::Plugin.SEM.Model.Project;
    using Maps.Plugins.Interfaces;

    public static class ProcessingHelpers
    {
        /// <summary>
        /// The processing state is kept for the planes that the layer holds: a plane of the layer
        /// with no state gets one, to be processed, and the state of a plane the layer no longer
        /// holds is dropped.
        /// </summary>
        public static void FixPlaneInfos(ITileLayer tileLayer, SemAcquisitionParameters parameters)
        {
            var planeInfos = parameters.ProcessingParameters.PlaneInfos;
            foreach (var plane in tileLayer.PlaneInfos.Keys)
            {
                planeInfos.TryAdd(plane, new SemPlaneInfo(plane, true, true));
            }
            foreach (var plane in planeInfos.Keys.Where(x => !tileLayer.PlaneInfos.ContainsKey(x)).ToList())
            {
                planeInfos.TryRemove(plane, out _);
            }
        }
    }
}
