/*
 * A microscope message whose severity is always Warning and which also carries the beam type it
 * refers to.
 */
using Rendario.Common.Metadata;
using Maps.Plugins.Interfaces;


namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class SemScanRotationWarningMicroscopeMessage : MicroscopeMessage
    {
        /// <summary>
        /// Assigned only in the constructor; the private setter keeps outside callers from changing
        /// it.
        /// </summary>
        public BeamType BeamType { get; private set; }
        public SemScanRotationWarningMicroscopeMessage(BeamType beamType, string message) : base(MicroscopeMessageSeverity.Warning, message)
        {
            BeamType = beamType;
        }
    }
}
