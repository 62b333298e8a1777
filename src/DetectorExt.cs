#nullable enable

using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Extension methods for <see cref="Detector"/> class.
    /// </summary>
    public static class DetectorExt
    {
        /// <summary>
        /// Give better detector name for displaying.
        /// </summary>
        /// <param name="det">The detector whose name is needed.</param>
        /// <remarks>Detector names are pure codes without any visual representation in this layer.
        /// Functional part is done in this layer and visualisation is expected to be implemented in upper layers.
        /// </remarks>
        public static string VsName(this Detector det)
        {
            // A linear scan over the small name map; detector types without an entry fall back to
            // the raw detector name.
            var names = detectorNames.Where(d => d.Key == det.DetType);
            return names.Any() ? names.First().Value : det.Name;
        }

        /// <summary>
        /// Unique detector identifier composed of <see cref="VsName"/> extension and detector mode.
        /// </summary>
        /// <param name="det">The detector whose name is needed.</param>
        public static string DisplayName(this Detector det)
        {
            // Combines the display name and the mode, so two modes of the same detector type still
            // get different strings.
            return string.Format("{0}; {1}", det.VsName(), det.Detectormode);
        }

        /// <summary>
        /// Check whether the detector is fluorescent or basic.
        /// </summary>
        /// <param name="det">The detector that might contain fluorescent mode.</param>
        public static bool IsFluorescent(this Detector det)
        {
            // A detector counts as fluorescent exactly when its mode has an entry in the colour
            // map, so adding a mode there also changes this result.
            return detectorModeFluorescentColorMap.Keys.Contains(det.Detectormode);
        }

        /// <summary>
        /// Gives color relevant for fluorescent detector mode.
        /// </summary>
        /// <remarks>Default is <see cref="Colors.White"/> color.</remarks>
        public static Color Color(this Detector det)
        {
            // The membership check comes first because the dictionary indexer throws for a mode
            // that is not in the map.
            return det.IsFluorescent() ? detectorModeFluorescentColorMap[det.Detectormode] : Colors.White;
        }

        /// <summary>
        /// Mapping between fluorescent mode and corresponding color. 
        /// </summary>
        private static readonly Dictionary<DetectorMode, Color> detectorModeFluorescentColorMap = new Dictionary<DetectorMode, Color>()
        {
            { DetectorMode.FluorescentFarRed, Colors.Red },
            { DetectorMode.FluorescentGreen,  Colors.Green },
            { DetectorMode.FluorescentRed,    Colors.Blue },
        };

        /// <summary>
        /// Pretty names of detectors.
        /// </summary>
        private static readonly Dictionary<DetectorType, string> detectorNames = new Dictionary<DetectorType, string>
        {
            { DetectorType.ValleyExternalStem, "VS DBS" },
            { DetectorType.ValleyInternalStem, "STEM3+" },
        };
    }
}
