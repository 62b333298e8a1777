namespace Plugin.SEM.Interfaces
{
    using System.Linq;
    using Plugin.SEM.Interfaces.DataStructures;
    using Rendario;

    public static class AcquisitionParametersExtensions
    {
        /// <summary>
        /// The settings an image of the layer is taken with: its scan, its fields (the vertical one
        /// given), its frames per used energy level, its drift correction and its reduced area
        /// when one is used.
        /// </summary>
        public static AqSetting ToAQSettings(this ISemAcquisitionParameters parameters, Rendario.Types.Length vfw)
        {
            var location = parameters.ReducedAreaParameters?.Location;
            return new AqSetting
            {
                Resolution = new Pair<int>(parameters.ScanResolution.Width, parameters.ScanResolution.Height),
                HFV = parameters.Hfw?.Meters ?? 0,
                VFV = vfw?.Meters ?? 0,
                DwellTime = parameters.DwellTime?.RawValue ?? 0,
                LineIntegration = (int)parameters.LineIntegration,
                ScanInterlacing = (int)parameters.ScanInterlacing,
                UseNumberOfFrames = parameters.MeaSettings.UseNumberOfFrames,
                NumberOfFrames = parameters.MeaSettings.UsedEnergyLevels.Select(level => level.NumberOfFrames).ToArray(),
                ReferenceNumberOfFrames = parameters.MeaSettings.ReferenceNumberOfFrames,
                DriftCorrected = parameters.VsAcquisitionParameters.DriftCorrected,
                ReducedArea = parameters.ReducedAreaParameters?.IsUsed == true && location != null
                    ? new System.Windows.Rect(location.Left, location.Top, location.Width, location.Height)
                    : (System.Windows.Rect?)null
            };
        }
    }
}
