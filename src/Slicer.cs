/*
 * Wraps the SAL slicer device with moves, stops, position reads and a cached readiness status.
 * When both the microscope and the slicer are available, the constructor subscribes to the enable
 * and axis-state events, then builds an initial status. Each event and each ReadSlicerStatus call
 * runs RefreshStatus. RefreshStatus reads a fresh SlicerStatus, publishes it to shared states and
 * recomputes readiness with its error text. ReadyForSBFIChanged is raised only when readiness
 * flips. IsSlicerReadyForSBFI returns the cached result without touching the device.
 */
using Rendario.Applications.SAL.OptionalDevices;
using Rendario.Common.Quantities;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class Slicer : global::Plugin.SEM.Interfaces.ISlicer
    {
        readonly ISemMicroscopeManager microscopeManager;
        readonly Rendario.Applications.SAL.IMicroscope salMicroscope;
        readonly Rendario.Applications.SAL.OptionalDevices.ISlicer slicer;

        public Slicer(ISemMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            salMicroscope = microscopeManager.SalMicroscope;
            slicer = salMicroscope.OptionalDevices.Slicer;
            // If the microscope or slicer is unavailable here, no events are attached, and
            // readiness then changes only through ReadSlicerStatus.
            RegisterStatusEvents();
            RefreshStatus();
        }

        private void RegisterStatusEvents()
        {
            if (!SDB.IsMicroscopeAvailable()) return;
            if (!slicer.IsAvailable) return;

            slicer.IsEnabled.ActualValueChanged += new EventHandler<Rendario.EventArgs<bool>>(IsEnabled_ActualValueChanged);
            slicer.Knife.StateChanged += new EventHandler<Rendario.EventArgs<SlicerAxisState>>(Knife_StateChanged);
            slicer.Feed.StateChanged += new EventHandler<Rendario.EventArgs<SlicerAxisState>>(Feed_StateChanged);
        }

        private void Feed_StateChanged(object sender, Rendario.EventArgs<SlicerAxisState> e)
        {
            RefreshStatus();
        }

        private void Knife_StateChanged(object sender, Rendario.EventArgs<SlicerAxisState> e)
        {
            RefreshStatus();
        }

        private void IsEnabled_ActualValueChanged(object sender, Rendario.EventArgs<bool> e)
        {
            RefreshStatus();
        }
        public bool IsAvailable => slicer.IsAvailable;

        public List<double> GetCuttingVelocities()
        {
            if (slicer.IsAvailable)
            {
                var retval = new List<double>();

                // Each available velocity is copied into a new list as a double. An unavailable
                // slicer gives an empty list, not null.
                foreach (var vel in slicer.Knife.AvailableVelocitiesForMove)
                {
                    retval.Add((double)vel);
                }

                return retval;
            }
            else
                return new List<double>();
        }
        /// <summary>
        /// Unlike GetPosition and GetCuttingVelocities, the move, stop and limit methods do not
        /// check IsAvailable.
        /// </summary>
        public void MoveSlicerFeed(double distance)
        {
            slicer.Feed.Move(new Length(distance));
        }

        public void MoveSlicerKnife(double distance, double velocity)
        {
            slicer.Knife.MoveWithDesiredVelocity(new Length(distance), new Velocity(velocity));
        }

        public void MoveSlicerKnife(double distance)
        {
            slicer.Knife.Move(new Length(distance));
        }

        public void GetKnifePositionLimits(out double min, out double max)
        {
            min = slicer.Knife.PositionLimits.Min.Value;
            max = slicer.Knife.PositionLimits.Max.Value;
        }

        public void Stop()
        {
            slicer.Feed.Stop();
            slicer.Knife.Stop();
        }

        public void GetPosition(out double feed, out double knife)
        {
            // When the slicer is unavailable, both axes report 0 instead of being read.
            if (!slicer.IsAvailable)
            {
                feed = 0;
                knife = 0;
            }
            else
            {
                feed = slicer.Feed.Position.Value;
                knife = slicer.Knife.Position.Value;
            }
        }

        public event EventHandler<bool> ReadyForSBFIChanged;
        /// <summary>
        /// Replaced rather than changed on each refresh, so ReadSlicerStatus returns the object
        /// built by that refresh.
        /// </summary>
        private SlicerStatus status = new SlicerStatus();

        public SlicerStatus ReadSlicerStatus()
        {
            RefreshStatus();
            return status;
        }

        private string errorMessages = "";

        public bool IsSlicerReadyForSBFI(out string message)
        {
            message = errorMessages;
            return ready;
        }
        /// <summary>
        /// Starts false, so the first refresh that finds the slicer ready raises
        /// ReadyForSBFIChanged with true.
        /// </summary>
        private bool ready = false;

        void RefreshStatus()
        {
            // For example, if ready was false and every check now passes, ready becomes true and
            // the event fires once. A later refresh with the same result raises nothing.
            var oldReady = ready;
            status = ReadSlicerStatusInternal();
            ready = IsSlicerReady(status, out errorMessages);
            if (ready != oldReady)
                ReadyForSBFIChanged?.Invoke(this, ready);
        }

        private SlicerStatus ReadSlicerStatusInternal()
        {
            var retval = new SlicerStatus();
            // When the microscope is unavailable, the default status is returned without
            // publishing. Otherwise the states are published even when the slicer is missing,
            // using default field values.
            if (!SDB.IsMicroscopeAvailable()) return retval;

            if (slicer.IsAvailable)
            {
                retval.device_available = true;
                retval.feed = slicer.Feed.Position.Value;
                retval.feed_state = slicer.Feed.State;
                retval.knife = slicer.Knife.Position.Value;
                retval.knife_state = slicer.Knife.State;
                retval.device_enabled = slicer.IsEnabled.ActualValue;
            }
            PublicStates.S.Slicer_IsAvailable.Set( retval.device_available);
            PublicStates.S.Slicer_EncodersOn.Set (retval.device_enabled);
            PublicStates.S.Slicer_Feed.Set(retval.feed);
            PublicStates.S.Slicer_Knife.Set(retval.knife);
            PublicStates.S.Slicer_FeedState.Set(retval.feed_state.ToString());
            PublicStates.S.Slicer_KnifeState.Set(retval.knife_state.ToString());

            return retval;
        }


        /// <summary>
        /// Each failed check appends one line to the message and adds its own bit to status: 1 not
        /// available, 2 encoders off, 4 feed state, 8 knife state. For example, a missing device
        /// with encoders off gives 3 and two lines. The slicer counts as ready only when the total
        /// is 0.
        /// </summary>
        bool IsSlicerReady(SlicerStatus slicerStatus, out string message)
        {
            string newLine = "\r\n";
            message = "";
            int status = 0;
            if (!slicerStatus.device_available)
            {
                message = message + "Microtome is not available!" + newLine;
                status = 1;
            }
            if (!slicerStatus.device_enabled)
            {
                message = message + "Microtome encoders are not switched on." + newLine;
                status += 2;
            }

            // Ready and None are the only accepted axis states; any other state fails that axis's
            // check.
            var okStates = new List<SlicerAxisState>()
            {
                 SlicerAxisState.Ready,
                 SlicerAxisState.None
            };

            if (!okStates.Contains(slicerStatus.feed_state))
            {
                message = message + "Microtome feed axis is in invalid state." + newLine;
                status += 4;
            }
            if (!okStates.Contains(slicerStatus.knife_state))
            {
                message = message + "Microtome knife axis is in invalid state." + newLine;
                status += 8;
            }

            return status == 0;
        }
    }
}
