/*
 * Tracks the microscope chamber's pumping state and vacuum mode target, subscribing to the
 * microscope's change notifications at construction. Each notification builds a fresh
 * ChamberPumpingStateHolder and compares its StateInfo string with the stored one. Only a
 * differing state that is not "unknown" raises ChamberPumpingStateChanged. The vacuum mode target
 * is compared separately against currentVacuumMode, and a change raises
 * VacuumModeTargetValueChanged. When SDB.IsMicroscopeAvailable() returns false, registration and
 * both refreshes do nothing.
 */
using System;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.SEM.Infrastructure;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class VacuumChamberStateWatcher : IVacuumChamber
    {
        public event EventHandler<ChamberPumpingStateHolder> ChamberPumpingStateChanged;
        public event EventHandler<VacuumMode> VacuumModeTargetValueChanged;

        readonly ISemMicroscopeManager microscopeManager;
        object lockobject = new object();
        Rendario.Applications.SAL.IMicroscope microscope;
        ChamberPumpingStateHolder currentState;
        Rendario.Applications.SAL.Vacuum.IVacuumCompartment chamber;
        /// <summary>
        /// Because this starts at Nmv, the first target that differs from Nmv raises an event,
        /// while a target of Nmv raises none.
        /// </summary>
        VacuumMode currentVacuumMode = VacuumMode.Nmv; //VMC-17053, for initiation
 
        public VacuumChamberStateWatcher(ISemMicroscopeManager microscopeManager)
        {
            this.microscopeManager = microscopeManager;
            microscope = microscopeManager.SalMicroscope;
            RegisterVacuumEvents();
        }

        /// <summary>
        /// Returns an empty string until a state is stored, so the first refresh always differs and
        /// gets stored.
        /// </summary>
        public string GetCurrentStateInfo() //testability
        {
            if (currentState != null)
                return currentState.StateInfo();
            return "";
        }

        /// <summary>
        /// Lazily creates a default holder when no refresh has stored one. After that,
        /// GetCurrentStateInfo reports that holder instead of "".
        /// </summary>
        public ChamberPumpingStateHolder State
        {
            get
            {
                if (currentState == null)
                {
                    currentState = new ChamberPumpingStateHolder();
                }
                return currentState;
            }
        }

        /// <summary>
        /// Runs only from the constructor. If the microscope is unavailable then, no handlers are
        /// attached and chamber stays null. First throws when no compartment is named "Chamber".
        /// The closing RefreshState(false) records the initial state without raising an event.
        /// </summary>
        void RegisterVacuumEvents()
        {
            if (!SDB.IsMicroscopeAvailable())
                return;
            if (microscope.Vacuum.Chamber.VacuumMode.IsAvailable)
            {
                microscope.Vacuum.Chamber.VacuumMode.ActualValueChanged += (a, c) => RefreshState();
                microscope.Vacuum.Chamber.VacuumMode.TargetValueChanged += VacuumMode_TargetValueChanged;
            }
            chamber = microscope.Vacuum.Compartments.Compartments.First((c) => c.Name == "Chamber");
            chamber.State.ActualValueChanged += (a,c)=> RefreshState();
            RefreshState(false);
        }

        private void VacuumMode_TargetValueChanged(object sender, Rendario.EventArgs<VacuumMode> e)
        {
            RefreshVacuumModeTargetValue();
        }

        void RefreshState(bool raiseEventIfChange = true)
        {
            if (!SDB.IsMicroscopeAvailable())
                return;
            // The mode falls back to Nmv when vacuum mode is unavailable, so states stay
            // comparable.
            var newState = new ChamberPumpingStateHolder()
            {
                state = chamber.State.ActualValue,
                chamberMode = microscope.Vacuum.Chamber.VacuumMode.IsAvailable ? microscope.Vacuum.Chamber.VacuumMode.ActualValue : VacuumMode.Nmv /* VMC-17053 */
            };
            string currentStateInfo = GetCurrentStateInfo();
            string newStateInfo = newState.StateInfo();

            // The comparison uses strings rather than references, so a notification with unchanged
            // values raises nothing.
            if (newStateInfo != currentStateInfo)
            {
                // Stored even when "unknown". A later return to the earlier state then counts as a
                // change and raises the event.
                currentState = newState;

                //do not send event when now microscope is off and prev is on, otherwise infinite loop of events can happen
                if (newStateInfo != "unknown")
                {
                    if (raiseEventIfChange)
                    {
                        ChamberPumpingStateChanged?.Invoke(this, currentState);
                    }
                }
            }
        }

        /// <summary>
        /// Public so callers can poll as well as react to the target-changed notification.
        /// </summary>
        public void RefreshVacuumModeTargetValue()
        {
            if (!SDB.IsMicroscopeAvailable())
                return;

            var targetValue = microscope.Vacuum.Chamber.VacuumMode.TargetValue;

            if (targetValue != currentVacuumMode)
            {
                currentVacuumMode = targetValue;
                VacuumModeTargetValueChanged?.Invoke(this, currentVacuumMode);
            }
        }
    }
}
