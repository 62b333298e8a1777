/*
 * Supplies the string constants used as keys in the SEM parameter dictionary, so the code that
 * writes and reads that dictionary agrees on spelling.
 */
using Rendario.Applications.SAL;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Helper keys for SEM parameter dictionary.
    /// </summary>
    internal static class SemParameterKeys
    {
        /// <summary>
        /// Each value equals its constant's name except GainOffsetKey, whose value is "GainOffset".
        /// Being const, the strings are compiled into the calling code.
        /// </summary>
        public const string DwellTime = "DwellTime";
        public const string NumberOfFrames = "NumberOfFrames";
        public const string BeamType = "BeamType";
        public const string WorkingDistanceOption = "WorkingDistanceOption";
        public const string FixedWorkingDistance = "FixedWorkingDistance";
        public const string LineIntegration = "LineIntegration";
        public const string ScanInterlacing = "ScanInterlacing";
        public const string DetectorSettings = "DetectorSettings";
        public const string BeamCurrent = "BeamCurrent";
        public const string BeamHighVoltage = "BeamHighVoltage";
        public const string BeamStigmation = "BeamStigmation";
        public const string BeamTiltCorrection = "BeamTiltCorrection";
        public const string FocusInterpolationData = "FocusInterpolationData";
        public const string ScanResolution = "ScanResolution";
        //Key for XTUI use.
        public const string Hfw = "Hfw";
        /// <summary>
        /// Two keys must never share a value, or their entries would overwrite each other in the
        /// dictionary.
        /// </summary>
        public const string GainOffsetKey = "GainOffset";
    }
}
