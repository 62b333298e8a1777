using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Maps.Common.Extensions;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.EventArgs;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Implementation of <see cref="ILiveImagingSource"/> for SEM.
    /// </summary>
    public class SemLiveImagingSource : ILiveImagingSource, IDisposable
    {
        #region Fields
        /// <summary>
        /// This lock object is static, so it is shared by every instance and keys a single
        /// system-wide lock for autofocus.
        /// </summary>
        private static object autoFocusLock = new object();
        private readonly ISemMicroscopeManager microscopeManager;
        private readonly IMicroscope salMicroscope;
        private readonly ISystemLockService systemLockService;
        private IImageDataSource currentImageDataSource;
        private bool isRunning;
        private Length focus;
        private double minPixelFloat;
        private double maxPixelFloat = 1.0;
        private double gamma = 1.0;
        private DateTime lastUpdateTime = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between forwarded partial-frame updates; at 0.1 s at most about ten partial
        /// updates per second pass through.
        /// </summary>
        private readonly TimeSpan minimumUpdateTime = TimeSpan.FromSeconds(0.1);

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the class with the specified SEM Microscope Manager.
        /// </summary>
        /// <param name="microscopeManager">
        /// The SEM Microsocpe manager to use for the assigned tasks.  Allows support for tooling interactions.  This is expected to be the PSM iteration for this object.
        /// </param>
        /// <param name="serviceFactory">The service factory to use for the reserved services</param>
        // microscopeManager should NOT be ISemMeaMicroscopeManager, although the PSM for this object should be 
        // because some isolator doesn't work with a larger constructor.
        public SemLiveImagingSource(ISemMicroscopeManager microscopeManager, IServiceLocator serviceFactory)
        {
            this.systemLockService = serviceFactory.GetService<ISystemLockService>();
            this.microscopeManager = microscopeManager;
            this.salMicroscope = microscopeManager.SalMicroscope;
            this.FocusStepChoices =
                new List<Length>
                {
                    Length.FromMeters(1.00e-6),
                    Length.FromMeters(5.00e-6),
                    Length.FromMeters(1.00e-5),
                    Length.FromMeters(2.00e-5),
                    Length.FromMeters(5.00e-5),
                    Length.FromMeters(1.00e-4)
                };
            // The smallest step, 1 micrometre, is the initial choice.
            this.FocusStep = this.FocusStepChoices[0];
            this.Focus = microscopeManager.GetWorkingDistance(microscopeManager.CurrentBeamType).ToBaseType();
            this.FocusLimits = microscopeManager.GetWorkingDistanceLimits(microscopeManager.CurrentBeamType).ToBaseType();
            microscopeManager.CurrentBeamTypeChanged += microscopeManager_CurrentBeamTypeChanged;
            microscopeManager.WorkingDistanceLimitsChanged += microscopeManager_WorkingDistanceLimitsChanged;
            microscopeManager.WorkingDistanceChanged += microscopeManager_WorkingDistanceChanged;

        }

        private void microscopeManager_WorkingDistanceChanged(object sender, BeamPropertyChangedEventArgs<Rendario.Common.Quantities.Length> e)
        {
            // Changes reported for a beam that is not the current one are ignored.
            if (microscopeManager.CurrentBeamType == e.BeamType)
            {
                Focus = Length.FromMeters((double)e.Data);
            }
        }

        private void microscopeManager_WorkingDistanceLimitsChanged(object sender, LimitsChangeEventArgs<Rendario.Common.Quantities.Length> e)
        {
            if (microscopeManager.CurrentBeamType == e.BeamType)
            {
                this.FocusLimits = e.Data.ToBaseType();
            }
        }

        private void microscopeManager_CurrentBeamTypeChanged(object sender, EventArgs e)
        {
            Focus = microscopeManager.GetWorkingDistance(microscopeManager.CurrentBeamType).ToBaseType();
            FocusLimits = microscopeManager.GetWorkingDistanceLimits(microscopeManager.CurrentBeamType).ToBaseType();
            // A running acquisition is restarted so that it uses the default image data source of
            // the new beam type.
            if (IsRunning)
            {
                Stop();
                Start();
            }

        }
        #endregion

        #region ILiveImagingSource Overrides

        #region running

        /// <summary>
        /// Start live imaging.
        /// </summary>
        public void Start()
        {
            try
            {
                // The source is fetched again on every start because it depends on the current
                // beam type.
                currentImageDataSource = 
                    salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(microscopeManager.CurrentBeamType);
                currentImageDataSource.LiveImageUpdate += currentImageDataSource_LiveImageUpdate;
                currentImageDataSource.StartAcquiring();
                // IsRunning is only set after acquisition has started; on failure the error is
                // logged and IsRunning stays false.
                IsRunning = true;
            }
            catch (Exception e)
            {
                // A source that did not start keeps no handler, so the next Start adds only one.
                if (currentImageDataSource != null)
                {
                    currentImageDataSource.LiveImageUpdate -= currentImageDataSource_LiveImageUpdate;
                }
                Log.Error(this, "Error in SemLiveImagingSource.Start", e);
            }
        }

        private void currentImageDataSource_LiveImageUpdate(object sender, LiveImageUpdateEventArgs e)
        {
            //Accept the signal if it is end of frame, or if it is MinimumUpdateTime after the last accepted
            if (e.IsEndOfFrame || (DateTime.Now - lastUpdateTime) >= minimumUpdateTime)
            {
                lastUpdateTime = DateTime.Now;
                // The handler is copied to a local first, so a subscriber that unsubscribes on
                // another thread cannot null it between the check and the call.
                EventHandler<NewFrameAvailableEventArgs> newFrameAvailable = NewFrameAvailable;
                if (newFrameAvailable != null)
                {
                    var args = new NewFrameAvailableEventArgs()
                    {
                        PixelSize = new Size(e.Width, e.Height),
                        Buffer = e.Buffer,
                        Stride = e.Stride,
                        PixelDepth = e.PixelDepth
                    };
                    newFrameAvailable(this, args);
                }
            }
        }

        /// <summary>
        /// Occurs when IsRunning changes.
        /// </summary>
        public event EventHandler<EventArgs<bool>> IsRunningChanged;

        /// <summary>
        /// Indicates whether imaging is running.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                if (value != isRunning)
                {
                    isRunning = value;
                    var handler = IsRunningChanged;
                    if (handler != null)
                    {
                        handler(this, new EventArgs<bool>(isRunning));
                    }
                }
            }
        }

        /// <summary>
        /// Stop live imaging.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Stopping when not running does nothing, so Stop may be called more than once.
                if (IsRunning)
                {
                    if (currentImageDataSource != null)
                    {
                        currentImageDataSource.StopAcquiring();
                        // Unsubscribing and clearing the source keeps a later Start from adding a
                        // second handler to the same source.
                        currentImageDataSource.LiveImageUpdate -= currentImageDataSource_LiveImageUpdate;
                        currentImageDataSource = null;
                    }
                    IsRunning = false;
                }
            }
            catch (Exception e)
            {

                Log.Error(this, "Error in SemLiveImagingSource.Stop", e);
            }
        }

        #endregion

        #region NewFrameAvailable

        /// <summary>
        /// Subscibe to this event to be notified of a new frame of live images.
        /// </summary>
        public event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;
        #endregion

        #region focus
        /// <summary>
        /// The focus control limits.
        /// </summary>
        public Limits<Length> FocusLimits { get; set; }

        /// <summary>
        /// Increase the working distance by one focus step.
        /// </summary>
        public void StepFocusUp()
        {
            // The target is clamped to the limit maximum, so a step past the limit moves to the
            // limit rather than failing.
            Length workingDistance = Focus + FocusStep;
            if(workingDistance > FocusLimits.Max)
            {
                workingDistance = FocusLimits.Max;
            }
            // The working distance is set on a pool thread so the caller is not blocked; Focus
            // itself changes only when the manager reports WorkingDistanceChanged.
            ThreadPool.QueueUserWorkItem(SetFocus, workingDistance);

        }

        /// <summary>
        /// Decrease the working distance by one focus step.
        /// </summary>
        public void StepFocusDown()
        {
            Length workingDistance = Focus - FocusStep;
            if (workingDistance < FocusLimits.Min)
            {
                workingDistance = FocusLimits.Min;
            }
            ThreadPool.QueueUserWorkItem(SetFocus, workingDistance);
        }

        /// <summary>
        /// Runs on a pool thread, so exceptions are logged here instead of being allowed to end the
        /// process.
        /// </summary>
        private void SetFocus(object o)
        {
            try
            {
                Length workingDistance = (Length) o;
                this.microscopeManager.SetWorkingDistance(microscopeManager.CurrentBeamType, workingDistance.ToQuantity(), true);
            }
            catch (Exception e)
            {

                Log.Error(this, "Error in SemLiveImagingSource.SetFocus", e);
            }
        }

        /// <summary>
        /// The list of focus steps to choose from
        /// </summary>
        public IList<Length> FocusStepChoices { get; set; }

        /// <summary>
        /// The focus step to apply on each StepFocus call.
        /// </summary>
        public Length FocusStep { get; set; }

        /// <summary>
        /// The current focus.
        /// </summary>
        public Length Focus
        {
            get { return focus; }
            private set
            {
                // FocusChanged is raised only for a real change, so the same distance reported
                // twice does not notify again.
                if (value != focus)
                {
                    focus = value;
                    OnFocusChanged();
                }
            }
        }

        /// <summary>
        /// Fired when the focus has changed.
        /// </summary>
        public event EventHandler<EventArgs<Length>> FocusChanged;
        #endregion
    
        /// <summary>
        /// Raises the <see cref="FocusChanged"/> event.
        /// </summary>
        protected void OnFocusChanged()
        {
            EventHandler<EventArgs<Length>> focusChanged = FocusChanged;
            if (focusChanged != null)
            {
                focusChanged(this, new EventArgs<Length>(focus));
            }
        }
        #region autofocus
        /// <summary>
        /// Perform autofunction.
        /// </summary>
        public void AutoFocus()
        {
            // The request is skipped while the system is locked or imaging is stopped, but the
            // lock can still be taken between this check and the queued work.
            if (IsRunning && !systemLockService.IsLocked)
            {
                ThreadPool.QueueUserWorkItem(InternalAutoFocus);
            }
        }

        private void InternalAutoFocus(object o)
        {
            try
            {
                // The lock is held for the whole autofocus run and released when the using block
                // ends, even if the run throws.
                using (systemLockService.Lock(autoFocusLock))
                {
                    salMicroscope.AutoFunctions.Autofocus.Start(microscopeManager.CurrentBeamType);
                }
            }
            catch (Exception e)
            {
                Log.Error(this, "Error in SemLiveImagingSource.InternalAutoFocus", e);
            }
        }
        #endregion

        #region pixelfloat
        /// <summary>
        /// The lower limit of gray levels to be redudef in the input image.
        /// If gamma is set to 1, this value has no effect.
        /// </summary>
        public double MinPixelFloat
        {
            get { return minPixelFloat; }
            set
            {
                if (minPixelFloat != value)
                {
                    minPixelFloat = value;
                    OnMinPixelFloatChanged();
                }
            }
        }
        /// <summary>
        /// Occurs when MinPixelFloat property has changed.
        /// </summary>
        public event EventHandler<EventArgs<double>> MinPixelFloatChanged;

        /// <summary>
        /// Raises the MinPixelFloatChanged event.
        /// </summary>
        protected void OnMinPixelFloatChanged()
        {
            EventHandler<EventArgs<double>> minPixelFloatChanged = MinPixelFloatChanged;
            if (minPixelFloatChanged != null)
            {
                minPixelFloatChanged(this, new EventArgs<double>(MinPixelFloat));
            }
        }

        /// <summary>
        /// The upper limit of gray levels to be redudef in the input image.
        /// If gamma is set to 1, this value has no effect.
        /// </summary>
        public double MaxPixelFloat
        {
            get { return maxPixelFloat; }
            set
            {
                if (maxPixelFloat != value)
                {
                    maxPixelFloat = value;
                    OnMaxPixelFloatChanged();
                }
            }
        }
        /// <summary>
        /// Occurs when MaxPixelFloat property changes.
        /// </summary>
        public event EventHandler<EventArgs<double>> MaxPixelFloatChanged;

        /// <summary>
        /// Raises the MaxPixelFloatChanged event.
        /// </summary>
        protected void OnMaxPixelFloatChanged()
        {
            EventHandler<EventArgs<double>> maxPixelFloatChanged = MaxPixelFloatChanged;
            if (maxPixelFloatChanged != null)
            {
                maxPixelFloatChanged(this, new EventArgs<double>(MaxPixelFloat));
            }
        }

        /// <summary>
        /// The brightness of the output image, defined by the power factor to apply to the redefined gray level in the input image.
        /// A value of 1 corresponds to linear behaviour.
        /// </summary>
        public double Gamma
        {
            get { return gamma; }
            set
            {
                if (gamma != value)
                {
                    gamma = value;
                    OnGammaChanged();
                }
            }
        }
        /// <summary>
        /// Occurs when Gamma property has changed.
        /// </summary>
        public event EventHandler<EventArgs<double>> GammaChanged;

        /// <summary>
        /// Raises the GammaChanged event.
        /// </summary>
        protected void OnGammaChanged()
        {
            EventHandler<EventArgs<double>> gammaChanged = GammaChanged;
            if (gammaChanged != null)
            {
                gammaChanged(this, new EventArgs<double>(Gamma));
            }
        }

        /// <summary>
        /// The default value for the gamma power factor.
        /// </summary>
        public double DefaultGamma { get { return 1.0; } }

        /// <summary>
        /// Occurs when DefaultGamma property has changed.
        /// </summary>
        public event EventHandler<EventArgs<double>> DefaultGammaChanged;

        /// <summary>
        /// Raises the DefaultGammaChanged event.
        /// </summary>
        protected void OnDefaultGammaChanged()
        {
            EventHandler<EventArgs<double>> defaultGammaChanged = DefaultGammaChanged;
            if (defaultGammaChanged != null)
            {
                defaultGammaChanged(this, new EventArgs<double>(DefaultGamma));
            }
        }
        #endregion

        #region goto
        /// <summary>
        /// Move the stage so that a position within the image goes into the beam.
        /// Not supported by this imaging source.
        /// </summary>
        /// <param name="pixel">position in the last acquired frame.</param>
        public void MoveWithinImage(Point pixel)
        {
            // Moving within the image is not offered by this source, so calls always throw.
            throw new NotImplementedException();
        }
        #endregion

        #endregion

        #region Disposal
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",Justification = "This problem is in the GC.SuppressFinalize statement.  A temporary SuppressMessage has been added until the build server can support a pragma suppression.")]
        public void Dispose()
        {
            if (!disposed)
            {
                // Only the managed path stops imaging; the finalizer passes false and does
                // nothing, since the source and handlers may already be gone.
                OnDispose(true);
                disposed = true;
                // After an explicit Dispose the finalizer no longer needs to run.
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                microscopeManager.CurrentBeamTypeChanged -= microscopeManager_CurrentBeamTypeChanged;
                microscopeManager.WorkingDistanceLimitsChanged -= microscopeManager_WorkingDistanceLimitsChanged;
                microscopeManager.WorkingDistanceChanged -= microscopeManager_WorkingDistanceChanged;
                if (this.IsRunning)
                {
                    Stop();
                }
            }
        }

        ~SemLiveImagingSource()
        {
            OnDispose(false);
        }

        private bool disposed;
        #endregion
    }
}
