using Rendario.Applications.SAL;
using Plugin.SEM.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Common.Metadata;
using Rendario.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Helpers
{
    /// <summary>
    /// A helper class to manage the detectors, their selection and their states
    /// </summary>
    public static class DetectorHelper
    {
        /// <summary>
        /// Checks if the selected detector is available on the microscope
        /// </summary>
        /// <param name="semMicroscopeManager">The current instance of the microscope manager</param>
        /// <param name="beamType">The beam type to be used</param>
        /// <param name="detector">The desired detector to be checked.</param>
        /// <param name="useETD">If Everhart-Thornley detectors are allowed</param>
        /// <param name="checkSupport">If we have already pre-filtered the detectors list of supported 
        /// one (but this makes us model-dependent) or just the physically available detectors.</param>
        /// <returns>If its available or not</returns>
        public static bool CheckDetectorAvailability(ISemMicroscopeManager semMicroscopeManager, BeamType beamType, Detector detector, bool useETD = true, bool checkSupport = false)
        {
            // The support filter runs only on request, because it ties the answer to the
            // model-dependent supported list rather than to what the hardware offers.
            if (checkSupport && !SupportedDetector.IsSupported(detector.DetType))
                return false;

            // Leave out Everhart-Thornleys
            if (!useETD && DetectorType.ETD == detector.DetType)
                return false;

            // Now check availability
            if (!semMicroscopeManager.Imaging.GetAllAvailableDetectorTypes(beamType).Contains(detector.DetType))
                return false;

            // Reaching here means the type passed every enabled filter and the microscope lists it
            // for this beam type.
            return true;
        }



        /// <summary>
        /// Build a list of the available detectors and respecting the defaults of the current microscope.
        /// We assume here that the user can't connect a detector randomly – we take the available once (= defined in the hardware panel) and respect the parameterization from the microscope.
        /// </summary>
        /// <param name="reorderDetectors">If the detectors shall be reordered</param>
        /// <param name="semMicroscopeManager">The current instance of the microscope manager</param>
        /// <param name="beamType">The current beam type</param>
        /// <param name="useEdt">If the Everhart+Thornley is allowed</param>
        /// <param name="quadIndex">The current quad index starting with 0</param>
        /// <returns>A list of all available detectors respecting the active detector first and ordering rest by model dependent defaults or by their natural order if the model is unknown.</returns>
        public static List<Detector> GetSEMDetectors(bool reorderDetectors, ISemMicroscopeManager semMicroscopeManager, BeamType beamType, bool useEdt, int quadIndex)
        {
            // List of determined detectors
            List<Detector> determinedDetectors = new List<Detector>();

            // Get the active detector from the SEM as default here
            Detector activeDetector = null;
            // A failed read of the active detector must not stop enumeration; without an active
            // detector the list is still built from the available types.
            try
            {
                // This read can itself unlock and relock the microscope UI, so it is done once,
                // before the loop.
                activeDetector = GetDetectorHACKProblemWithPlatformAndSAL(beamType, semMicroscopeManager, quadIndex);
            }
            catch(NotSupportedException ex)
            {
                Log.Error(typeof(DetectorHelper), "Error while trying to read the active detector while enumerating detectors - maybe the detector is in wrong state (vacuum?)", ex);
            }
            // An unsupported active detector is left out entirely, so it never becomes the first
            // entry.
            if (activeDetector != null && SupportedDetector.IsSupported(activeDetector.DetType))
            {
                // Due to a bug in the underlying driver we always determine the Detector instance twice.
                // The issue in the underlying driver is resolved with OpticsControl Linux 5.0. In this version also the detector settings become valid. If we support < OC Linux 5 after removing this code the range query for the detector will not work correctly anymore.
                activeDetector.Detectormode = SupportedDetector.GetValidatedMode(activeDetector.DetType, activeDetector.Detectormode);

                // and return it as first in our list
                determinedDetectors.Add(activeDetector);
            }
            else
            {
                // If we don't have a valid active detector we don't need to reorder
                reorderDetectors = true;
            }

            // Now let's add all other available detectors defaulting them
            foreach (DetectorType detectorType in semMicroscopeManager.Imaging.GetAvailableDetectorTypes(beamType))
            {
                // Only wanted detectors
                if (!SupportedDetector.IsSupported(detectorType))
                    continue;

                // Not already added?
                if (determinedDetectors.Find(x => x.DetType == detectorType) != null)
                    continue;

                // Allowed (only on request and microscope capable ETH is calculated)
                if (detectorType == DetectorType.ETD && !useEdt)
                    continue;

                // We add it
                Detector availableDetector = new Detector()
                {
                    DetType = detectorType,
                    Detectormode = SupportedDetector.GetDefaultSupportedMode(detectorType),
                    Name = detectorType.ToString().Replace("_", "-")
                };

                // Added detectors get the default supported mode, not the mode currently set on
                // the microscope; only the active detector keeps its own mode.
                determinedDetectors.Add(availableDetector);
            }

            //Reorder if it is desired
            if (reorderDetectors)
            {
                // Reordering is forced when no active detector was added, so the list never starts
                // with an arbitrary available type.
                SupportedDetector.ReorderByImportance(determinedDetectors);
            }

            // May be empty when nothing supported is available; callers must not assume a first
            // element.
            return determinedDetectors;
        }

        /// <summary>
        /// SAL currently doesn't queries GetDetector() when the microscope is in OFF, VENT, (STANDBY?) state. It always returns an empty Detector structure in this case.
        /// So, we need to cache this.
        /// Unfortunately the platform SW keeps us alive at night and just returns NotSupported Exception.
        /// </summary>
        /// <param name="beamType">The beam type to be used</param>
        /// <param name="semMicroscopeManager">The current instance of the microscope manager</param>
        /// <param name="quadIndex">The current quad index</param>
        /// <returns>The active detector structure that is returned from SAL or null if no detector is returned</returns>
        public static Detector GetDetectorHACKProblemWithPlatformAndSAL(BeamType beamType, ISemMicroscopeManager semMicroscopeManager, int quadIndex)
        {
            // Stays null only if the read returns null; every failed read path either rethrows or
            // throws from the last retry.
            Detector activeDetector = null;

            // Any exception on the first read leads to the lock check; the specific exception type
            // is not looked at.
            try
            {
                activeDetector = semMicroscopeManager.Imaging.GetDetectorSettings(beamType, quadIndex);
            }
            catch (Exception)
            {
                //If first atempt to read settings failed,
                //check if microscope is locked and continue
                if (MicroscopeUI.IsUILocked(semMicroscopeManager.SalConnection, true))
                {
                    // The finally below relocks the UI whether or not the retries succeed, so the
                    // lock state seen before is restored.
                    try
                    {
                        // Up to three more reads, with 200 ms and then 500 ms pauses, so about 700
                        // ms of waiting at most before the last exception escapes.
                        try
                        {
                            activeDetector = semMicroscopeManager.Imaging.GetDetectorSettings(beamType, quadIndex);
                        }
                        catch (Exception)
                        {
                            //If the microscope was not locked for the whole time of aquisition,
                            //attempt to read again
                            Thread.Sleep(200);
                            try
                            {
                                activeDetector = semMicroscopeManager.Imaging.GetDetectorSettings(beamType, quadIndex);
                            }
                            catch (Exception)
                            {
                                //For FON detector, additional delay is needed
                                Thread.Sleep(500);
                                // No catch here: a fourth failure goes to the caller after the UI
                                // has been relocked.
                                activeDetector = semMicroscopeManager.Imaging.GetDetectorSettings(beamType, quadIndex);
                            }
                        }
                    }
                    finally
                    {
                        //Lock again
                        MicroscopeUI.LockUI(semMicroscopeManager.SalConnection);
                    }
                }
                else
                {
                    // When the UI is not locked the original exception is rethrown unchanged,
                    // without retries.
                    throw;
                }
            }
            return activeDetector;
        }

        /// <summary>
        /// In case of special detectors like like TLD, CBS, VSDs, the selection is handled by the microscope.
        /// If preparation dialog worked with TRAD, CBS, SSD and the platform would handle this correctly, this helper method wouldn't be necessary.
        /// An additional issue we have on the platform is that when performing prepare scan the user interface in imaging control gets locked
        /// and the operation hangs unless we release it
        /// </summary>
        /// <param name="beam">The beam type to be used</param>
        /// <param name="detector">The SAL detector structure to be set</param>
        /// <param name="quad">The current quad – needed for the SAL signature</param>
        /// <param name="semMicroscopeManager">The current instance of the microscope manager</param>
        /// <returns>If the value was really updated</returns>
        public static bool SetDetectorHACKProblemWithPlatformAndSAL(BeamType beam, Detector detector, int quad, ISemMicroscopeManager semMicroscopeManager)
        {
            // Skipping the write when nothing differs avoids an extra lock and unlock cycle; this
            // check also reads the detector and can throw.
            if (IsDetectorSettingsSameAsCurrentDetector(beam, detector, quad, semMicroscopeManager))
                return false;

            // A true result only means a SetDetector call returned without an exception; the new
            // value is not read back.
            try
            {
                semMicroscopeManager.SalMicroscope.Imaging.DetectorManager.SetDetector(beam, detector, quad);
                return true;
            }
            catch (Exception)
            {
                //If first atempt to write settings failed, 
                //check if microscope is locked and continue
                if (MicroscopeUI.IsUILocked(semMicroscopeManager.SalConnection, true))
                {
                    try
                    {
                        // Same retry pattern as the read: up to three attempts after the first,
                        // waiting 200 ms and then 500 ms.
                        semMicroscopeManager.SalMicroscope.Imaging.DetectorManager.SetDetector(beam, detector, quad);
                        return true;
                    }
                    catch (Exception)
                    {
                        //If the microscope was not locked for the whole time of aquisition,
                        //attempt to read again
                        Thread.Sleep(200);
                        try
                        {
                            semMicroscopeManager.SalMicroscope.Imaging.DetectorManager.SetDetector(beam, detector, quad);
                            return true;
                        }
                        catch (Exception)
                        {
                            //For FON detector, additional delay is needed
                            Thread.Sleep(500);
                            // If this last attempt throws, the exception propagates after the
                            // finally has relocked the UI.
                            semMicroscopeManager.SalMicroscope.Imaging.DetectorManager.SetDetector(beam, detector, quad);
                            return true;
                        }
                    }
                    finally
                    {
                        //Lock again
                        MicroscopeUI.LockUI(semMicroscopeManager.SalConnection);
                    }
                }
                else
                {
                    // With no locked UI the write error goes straight to the caller.
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Helper metod that checks if two nullable doubles are the same with the specified abs Diff.
        /// </summary>
        /// <param name="value1">First value to be checked,</param>
        /// <param name="value2">Second value to be checked,</param>
        /// <param name="absDiff">Maximal alloew abs difference - default is 0.001.</param>
        /// <returns>True if both are null or true difference is smaller then threshold.</returns>
        private static bool AreNullDoublesSame(double? value1, double? value2, double absDiff = 0.001)
        {
            // Two nulls count as equal and one null as different; for example 1.0004 and 1.0 are
            // equal because 0.0004 is below 0.001, while 1.001 and 1.0 are not.
            if (!value1.HasValue && !value2.HasValue)
                return true;
            if(!value1.HasValue || !value2.HasValue)
                return false;
            return Math.Abs(value1.Value - value2.Value) < absDiff;
        }

        /// <summary>
        /// Compares given detector settings with current detector.
        /// </summary>
        /// <param name="beam">The beam selection.</param>
        /// <param name="detector">Given detector settings to be compared to current.</param>
        /// <param name="quad">Quad of detector.</param>
        /// <param name="semMicroscopeManager">The handle of the microscope manager.</param>
        /// <returns>True if current settings are the same as given detector settings.</returns>
        public static bool IsDetectorSettingsSameAsCurrentDetector(BeamType beam, Detector detector, int quad, ISemMicroscopeManager semMicroscopeManager)
        {
            // No current detector is not the same as the given one.
            Detector current = GetDetectorHACKProblemWithPlatformAndSAL(beam, semMicroscopeManager, quad);
            if (current == null)
                return false;
            
            //Detector type is Detector mode is same for both old and new detector. 
            if (current.Detectormode != detector.Detectormode || current.DetType != detector.DetType || 
                (detector.Gain != null && !AreNullDoublesSame(current.Gain, detector.Gain) || (detector.Offset != null && !AreNullDoublesSame(current.Offset, detector.Offset))))
                return false;
            
            // A null Gain or Offset on the requested detector means that value is not compared, so
            // only a type or mode change or a set value that differs forces a write.
            return true;
        }
    }
}
