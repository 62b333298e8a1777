namespace Rendario.Applications.Perseus.Plugin.SEM.Infrastructure
{
    using Rendario.Applications.SAL;
    using Rendario.Common.Metadata;

    /// <summary>
    /// The chamber's pumping state and vacuum mode at one moment.
    /// </summary>
    public class ChamberPumpingStateHolder
    {
        public VacuumState state;
        public VacuumMode chamberMode;

        /// <summary>The state as text; "unknown" while the chamber reports no state.</summary>
        public string StateInfo() => state == VacuumState.Unknown ? "unknown" : $"{state} {chamberMode}";
    }
}
