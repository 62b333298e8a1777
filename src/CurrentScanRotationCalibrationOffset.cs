using System;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// The scan rotation calibration offset stays applied from construction until Dispose; wrap it
    /// in a using block so the reset is guaranteed.
    /// </summary>
    public class CurrentScanRotationCalibrationOffset : ICurrentScanRotationCalibrationOffset
    {
        private readonly ISemMicroscopeManager microscopeManager;
        private bool disposed;

        public CurrentScanRotationCalibrationOffset(ISemMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            microscopeManager.ApplyCurrentScanRotationCalibrationOffset();
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // The finalizer path passes false, so the offset is reset only by an explicit
                // Dispose and never by garbage collection.
                OnDispose(true);

                // Suppress finalization.
                GC.SuppressFinalize(this);

                // The flag is set only after the reset succeeds; if the reset throws, Dispose can
                // try it again.
                disposed = true;
            }
        }

        /// <summary>
        /// Releases _unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">true to release both _managed and _unmanaged resources; false to release only _unmanaged resources.</param>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                microscopeManager.ResetCurrentScanRotationCalibrationOffset();
            }
        }

        ~CurrentScanRotationCalibrationOffset()
        {
            // Dispose of unmanaged resources.
            OnDispose(false);
        }
    }
}
