/*
 * Keeps a fixed table of detector types the plugin accepts, each with its allowed detector modes.
 * The static helpers answer whether a type is listed, clamp a requested mode to an allowed one,
 * give a type's default mode, and sort detectors by their position in the table.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.SAL;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class SupportedDetector
    {
        public DetectorType SALDetectorType { get; private set; }

        public List<DetectorMode> SALDetectorModes { get; private set; }

        private SupportedDetector(DetectorType salDetectorType, List<DetectorMode> salDetectorModes)
        {
            this.SALDetectorType = salDetectorType;
            this.SALDetectorModes = salDetectorModes;
        }

        /// <summary>
        /// Position in this list sets the order used by ReorderByImportance, and the first mode in
        /// each inner list is the type's default mode. Only type 14 lists more than one mode.
        /// </summary>
        private static List<SupportedDetector> supportedDetectors =
            new List<SupportedDetector>()
            {
                new SupportedDetector((DetectorType)1, new List<DetectorMode>(){(DetectorMode)3}),
                new SupportedDetector((DetectorType)32, new List<DetectorMode>(){(DetectorMode)29}),
                new SupportedDetector((DetectorType)31, new List<DetectorMode>(){(DetectorMode)29}),
                new SupportedDetector((DetectorType)36, new List<DetectorMode>(){(DetectorMode)0}),
                new SupportedDetector((DetectorType)23, new List<DetectorMode>(){(DetectorMode)0}),
                new SupportedDetector((DetectorType)38, new List<DetectorMode>(){(DetectorMode)20}),
                new SupportedDetector((DetectorType)41, new List<DetectorMode>(){(DetectorMode)29}),
                new SupportedDetector((DetectorType)42, new List<DetectorMode>(){(DetectorMode)29}),
                new SupportedDetector((DetectorType)47, new List<DetectorMode>(){(DetectorMode)0}),
                new SupportedDetector((DetectorType)16, new List<DetectorMode>(){(DetectorMode)0}),
                new SupportedDetector((DetectorType)14, new List<DetectorMode>(){(DetectorMode)3, (DetectorMode)1, (DetectorMode)6})
            };

        public static bool IsSupported(DetectorType detectorType)
        {
            return supportedDetectors.Find(x => x.SALDetectorType == detectorType) != null;
        }

        /// <summary>
        /// Expects a type for which IsSupported is true, since the lookup result is used without a
        /// null check. For example, type 14 with mode 1 returns 1 because 1 is allowed, while type
        /// 14 with mode 0 falls back to the first listed mode, 3.
        /// </summary>
        public static DetectorMode GetValidatedMode(DetectorType detectorType, DetectorMode detectorMode)
        {
            var supported = supportedDetectors.Find(x => x.SALDetectorType == detectorType);
            if (supported.SALDetectorModes.Contains(detectorMode))
            {
                return detectorMode;
            }
            else
            {
                return supported.SALDetectorModes[0];
            }
        }

        /// <summary>
        /// Has the same precondition as GetValidatedMode: the type must be in the table.
        /// </summary>
        public static DetectorMode GetDefaultSupportedMode(DetectorType detectorType)
        {
            return supportedDetectors.Find(x => x.SALDetectorType == detectorType).SALDetectorModes[0];
        }

        public static void ReorderByImportance(List<Detector> detectorList)
        {
            // Maps each detector type to its index in the table, so a lower index means the
            // detector sorts earlier.
            var typeToOrder = new Dictionary<DetectorType, int>();
            for (var i = 0; i < supportedDetectors.Count; i++)
            {
                typeToOrder[supportedDetectors[i].SALDetectorType] = i;
            }

            // Every detector in the list must have a type from the table, or the dictionary lookup
            // throws. List.Sort is not stable, so detectors of the same type can change their
            // relative order.
            detectorList.Sort((x, y) => typeToOrder[x.DetType].CompareTo(typeToOrder[y.DetType]));
        }
    }
}
