/*
 * Turns the electron beam's mode control on a SAL microscope into the plugin's beam-mode
 * descriptions, pairing each mode's user string with its BeamMode value. Both public methods check
 * first that the mode control is available, then pass each mode through FilterSupportedMode, which
 * wraps the descriptor's BeamMode.
 */
using Rendario.Applications.SAL;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class SupportedBeamMode
    {
        public BeamMode BeamMode { get; private set; }

        private SupportedBeamMode(BeamMode beamMode)
        {
            BeamMode = beamMode;
        }

        /// <summary>
        /// Returns an empty list rather than null when the beam-mode control is unavailable, so
        /// callers can enumerate the result directly. Otherwise there is one description per
        /// allowed mode, in the order the control lists them.
        /// </summary>
        public static IList<IBeamModeDescription> GetAvailableSemBeamModes(IMicroscope salMicroscope)
        {
            var result = new List<IBeamModeDescription>();
            if (!salMicroscope.Beams.ElectronBeam.BeamModeControl.IsAvailable)
            {
                return result;
            }

            foreach (var currentMode in salMicroscope.Beams.ElectronBeam.BeamModeControl.AllowedModes)
            {
                var supportedMode = FilterSupportedMode(currentMode);
                if (supportedMode != null)
                {
                    result.Add(new BeamModeDescription(currentMode.UserString, supportedMode.BeamMode));
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike the list method, this returns null when the control is unavailable, so callers
        /// must check for null.
        /// </summary>
        public static IBeamModeDescription GetCurrentBeamMode(IMicroscope salMicroscope)
        {
            if (!salMicroscope.Beams.ElectronBeam.BeamModeControl.IsAvailable)
            {
                return null;
            }

            var salBeamMode = salMicroscope.Beams.ElectronBeam.BeamModeControl.CurrentMode;
            BeamModeDescription result = null;
            var mode = FilterSupportedMode(salBeamMode);
            if (mode != null)
            {
                result = new BeamModeDescription(salBeamMode.UserString, mode.BeamMode);
            }

            return result;
        }

        /// <summary>
        /// Wraps the descriptor's BeamMode in a new instance and returns it.
        /// </summary>
        private static SupportedBeamMode FilterSupportedMode(BeamModeDescriptor beamModeDescriptor)
        {
            return new SupportedBeamMode(beamModeDescriptor.BeamMode);
        }
    }
}
