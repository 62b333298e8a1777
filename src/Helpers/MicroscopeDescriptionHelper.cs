/*
 * Maps the instrument's reported system type string to a MicroscopeType by checking which known
 * family name it contains. GetMicroscopeType reads the string from the manager's instrument info
 * and passes it to the private matcher.
 */
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces;
using System;
using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Helpers
{
    /// <summary>
    /// Microscope description helper class.
    /// </summary>
    public static class MicroscopeDescriptionHelper
    {
        public static MicroscopeType GetMicroscopeType(ISemMicroscopeManager semMicroscopeManager)
        {
            return GuessMicroscopeType(semMicroscopeManager.GetInstrumentInfo().SystemType);
        }

        /// <summary>
        /// Checks run from top to bottom and the first substring found wins, so a string naming two
        /// families gets the earlier one. Contains is ordinal and case-sensitive, so "helios"
        /// yields Unknown.
        /// </summary>
        private static MicroscopeType GuessMicroscopeType(string systemType)
        {
            if (systemType.Contains("Magellan"))
            {
                return MicroscopeType.Magellan;
            }
            else if (systemType.Contains("Verios"))
            {
                return MicroscopeType.Verios;
            }
            else if (systemType.Contains("Helios"))
            {
                return MicroscopeType.Helios;
            }
            else if (systemType.Contains("Scios"))
            {
                return MicroscopeType.Scios;
            }
            else if (systemType.Contains("Artemis") || systemType.Contains("Teneo"))
            {
                // Both "Artemis" and "Teneo" map to the same Artemis value.
                return MicroscopeType.Artemis;
            }
            else if (systemType.Contains("Apreo"))
            {
                return MicroscopeType.Apreo;
            }
            else if (systemType.Contains("Volumescope"))
            {
                return MicroscopeType.Volumescope;
            }
            else
            {
                // Any string that contains none of the names, including an empty one, ends here.
                return MicroscopeType.Unknown;
            }
        }
    }
}
