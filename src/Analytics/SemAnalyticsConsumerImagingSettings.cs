/*
 * Holds SEM imaging settings (field width, beam current, high voltage, working distance and
 * detector name, offset and gain) as an object that can be filled from the live microscope, saved
 * as and loaded from XML through DataContractSerializer, compared with another settings object, or
 * checked against a tile layer's acquisition parameters. MatchesSemAcquisitionParameters checks
 * the detector, then high voltage, then beam current, and stops at the first mismatch. Each check
 * uses values from the acquisition parameters when they apply and otherwise falls back to the
 * microscope's live values. Doubles are compared through Utils.DoublesAreCloseEnough, except
 * detector offset and gain, which are compared for exact equality.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Analytics
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using Maps.Plugins.Interfaces.Services.AnalyticsService;
    using global::Plugin.SEM.Infrastructure;
    using global::Plugin.SEM.Interfaces;

    /// <summary>
    /// IsReference makes the serializer keep object identity, writing reference ids rather than
    /// duplicate copies.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SemAnalyticsConsumerImagingSettings : IAnalyticsConsumerImagingSettings
    {
        [DataMember]
        public double Hfw { get; set; }

        [DataMember]
        public double BeamCurrent { get; set; }

        [DataMember]
        public double HighVoltage { get; set; }

        [DataMember]
        public double WorkingDistance { get; set; }

        [DataMember]
        public string DetectorName { get; set; }

        [DataMember]
        public double? DetectorBrightness { get; set; }

        [DataMember]
        public double? DetectorContrast { get; set; }

        public void LoadFromMicroscope(ISemMicroscopeManager microscopeManager)
        {
            // Every reading uses the microscope's current beam type, so the snapshot belongs to
            // whichever beam is active.
            this.Hfw = microscopeManager.GetHfw(microscopeManager.CurrentBeamType).Value;
            this.BeamCurrent = microscopeManager.GetBeamCurrent(microscopeManager.CurrentBeamType);
            this.HighVoltage = microscopeManager.GetBeamHighVoltage(microscopeManager.CurrentBeamType);
            this.WorkingDistance = microscopeManager.GetWorkingDistance(microscopeManager.CurrentBeamType).Value;
            // The active detector is queried three times, each time at index 1.
            this.DetectorName = microscopeManager.Imaging.GetActiveDetector(microscopeManager.CurrentBeamType, 1).Name;
            // GetValueOrDefault turns a missing offset or gain into 0, so values loaded here are
            // never null.
            this.DetectorBrightness = microscopeManager.Imaging.GetActiveDetector(microscopeManager.CurrentBeamType, 1).Offset.GetValueOrDefault();
            this.DetectorContrast = microscopeManager.Imaging.GetActiveDetector(microscopeManager.CurrentBeamType, 1).Gain.GetValueOrDefault();
        }

        public void Save(string file)
        {
            var serializer = new DataContractSerializer(typeof(SemAnalyticsConsumerImagingSettings));
            // FileMode.Create overwrites any existing file at that path.
            using (var fileStream = new FileStream(file, FileMode.Create))
            {
                serializer.WriteObject(fileStream, this);
            }
        }

        public bool AreEqual(IAnalyticsConsumerImagingSettings otherImagingSettings)
        {
            // A settings object of any other type never counts as equal.
            if (otherImagingSettings is SemAnalyticsConsumerImagingSettings otherSemSettings)
            {
                // Hfw and WorkingDistance take no part in the comparison. Null brightness or
                // contrast is read as 0, so null and 0 compare as equal.
                return Utils.DoublesAreCloseEnough(this.BeamCurrent, otherSemSettings.BeamCurrent)
                       && Utils.DoublesAreCloseEnough(this.HighVoltage, otherSemSettings.HighVoltage)
                       && this.DetectorName.Equals(otherSemSettings.DetectorName)
                       && Utils.DoublesAreCloseEnough(this.DetectorBrightness.GetValueOrDefault(), otherSemSettings.DetectorBrightness.GetValueOrDefault())
                       && Utils.DoublesAreCloseEnough(this.DetectorContrast.GetValueOrDefault(), otherSemSettings.DetectorContrast.GetValueOrDefault());
            }

            return false;
        }

        public bool MatchesSemAcquisitionParameters(ISemAcquisitionParameters acqParams, ISemMicroscopeManager microscopeManager)
        {
            // The cheaper checks do not run once an earlier one fails, so live microscope reads
            // happen only as needed.
            if (!this.DoDetectorSettingsMatch(acqParams, microscopeManager))
            {
                return false;
            }

            if (!this.DoesHighVoltageMatch(acqParams, microscopeManager))
            {
                return false;
            }

            if (!this.DoesBeamCurrentMatch(acqParams, microscopeManager))
            {
                return false;
            }

            return true;
        }

        private bool DoDetectorSettingsMatch(
            ISemAcquisitionParameters acqParams,
            ISemMicroscopeManager microscopeManager)
        {
            var detectors = this.GetUsedDetectors(acqParams, microscopeManager);
            // With no enabled quads, there is no detector to compare, so this counts as a
            // mismatch.
            if (detectors.Count == 0)
            {
                return false;
            }

            // Only the first enabled quad's detector is compared; any others are ignored.
            var detector = detectors[0];

            if (!detector.Name.Equals(this.DetectorName))
            {
                return false;
            }

            // Equals on nullable doubles is exact. Two nulls match, but 0.5 and 0.5000001 do not,
            // unlike the tolerant checks used for voltage and current.
            if (!detector.Offset.Equals(this.DetectorBrightness))
            {
                return false;
            }

            if (!detector.Gain.Equals(this.DetectorContrast))
            {
                return false;
            }

            return true;
        }

        private List<Rendario.Applications.SAL.Detector> GetUsedDetectors(
            ISemAcquisitionParameters acqParams,
            ISemMicroscopeManager microscopeManager)
        {
            var usedDetectors = new List<Rendario.Applications.SAL.Detector>();

            // Each enabled quad adds exactly one entry, in quad order, so the list length equals
            // the number of enabled quads.
            foreach (var quad in acqParams.VsAcquisitionParameters.Quads.Where(q => q.Enabled))
            {
                if (quad.Detector != null)
                {
                    usedDetectors.Add(quad.Detector);
                }
                else
                {
                    // A quad without its own detector falls back to the microscope's active
                    // detector for that quad index on the current beam.
                    var detector = microscopeManager.Imaging.GetActiveDetector(microscopeManager.CurrentBeamType, quad.QuadIndex);
                    usedDetectors.Add(detector);
                }
            }

            return usedDetectors;
        }

        private bool DoesHighVoltageMatch(ISemAcquisitionParameters acqParams, ISemMicroscopeManager microscopeManager)
        {
            // The stored reference voltage is used only when there is exactly one energy level;
            // with several levels, or no reference level, the live microscope voltage is used
            // instead.
            if (acqParams.MeaSettings.NumberOfEnergyLevels == 1 && acqParams.MeaSettings.ReferenceEnergyLevel != null)
            {
                return Utils.DoublesAreCloseEnough(acqParams.MeaSettings.ReferenceEnergyLevel.BeamHighVoltage.RawValue, this.HighVoltage);
            }
            else
            {
                return Utils.DoublesAreCloseEnough(
                    microscopeManager.GetBeamHighVoltage(microscopeManager.CurrentBeamType),
                    this.HighVoltage);
            }
        }

        private bool DoesBeamCurrentMatch(ISemAcquisitionParameters acqParams, ISemMicroscopeManager microscopeManager)
        {
            // The stored reference current applies only when custom beam current is enabled and a
            // reference level exists; otherwise the live beam current is used.
            if (acqParams.VsAcquisitionParameters.UseCustomBeamCurrent && acqParams.MeaSettings.ReferenceEnergyLevel != null)
            {
                return Utils.DoublesAreCloseEnough(
                    acqParams.MeaSettings.ReferenceEnergyLevel.BeamCurrent.RawValue,
                    this.BeamCurrent);
            }
            else
            {
                return Utils.DoublesAreCloseEnough(microscopeManager.GetBeamCurrent(microscopeManager.CurrentBeamType),
                    this.BeamCurrent);
            }
        }
    }
}
