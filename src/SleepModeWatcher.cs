/*
 * Runs the microscope's sleep post-actions whenever the acquisition job director reports either
 * that an acquisition completed or that it went idle after an error. The actions run only while
 * the microscope manager reports a connection.
 */
using Maps.Common.PerseusBase;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class SleepModeWatcher
    {
        private readonly ISemMicroscopeManager microscopeManager;

        public SleepModeWatcher(IAcquisitionJobDirector acqJobDirector, ISemMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            // Both events lead to the same handler, so a finished run and a failed run leave the
            // microscope in the same sleep state.
            acqJobDirector.AcquisitionCompleted += (o, e) => PerformSleepActions();
            acqJobDirector.AcqusitionIdleAfterError += (o, e) => PerformSleepActions();
        }

        private void PerformSleepActions()
        {
            if (microscopeManager.IsConnected)
            {
                microscopeManager.PostActions.ExecuteSleepActions();
            }
        }
    }
}
