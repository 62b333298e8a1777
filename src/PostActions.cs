/*
 * Runs the end-of-run steps chosen in the instrument settings: turning beams off, retracting
 * detectors, putting the microscope to sleep and pumping the chamber. ExecuteSleepActions reads
 * all four setting flags first. It then runs the enabled steps in a fixed order: beams, detectors,
 * sleep, pump. Each step is also public and can be called on its own. All of them act on the SAL
 * microscope taken from the manager.
 */
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.RetractableDevices;
using Rendario.Common.Metadata;
using Maps.LoggingService;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
	public class PostActions : IPostActions
	{
		#region Private Members
		private readonly ISemSettingsService semAppSettingsService;
		private readonly ISemMicroscopeManager microscopeManager;
		private readonly IMicroscope salMicroscope;

		#endregion Private Members

		#region Constructor

		public PostActions(ISemMicroscopeManager microscopeManager, ISemSettingsService semAppSettingsService)
		{
			this.semAppSettingsService = semAppSettingsService;
			this.microscopeManager = microscopeManager;
			// Taken once here; later changes to the manager's SalMicroscope are not seen by this
			// instance.
			salMicroscope = microscopeManager.SalMicroscope;
		}

		#endregion Constructor

		public void ExecuteSleepActions()
		{
			//------------------------------------------------------------
			// Get the BeamOffWhenDone setting
			//------------------------------------------------------------
			bool beamOffWhenDone = semAppSettingsService.Settings.Instrument.TurnOffBeamsWhenDone;
			bool retractDetectorsWhenDone = semAppSettingsService.Settings.Instrument.RetractDetectorsWhenDone;
			bool sleepWhenDone = semAppSettingsService.Settings.Instrument.MicroscopeSleepWhenDone;
			bool pumpWhenDone = semAppSettingsService.Settings.Instrument.PumpWhenDone;

			if (beamOffWhenDone)
			{
				// Every beam the manager lists as available is switched off, one at a time,
				// through TurnBeamOff.
				foreach (BeamType beam in microscopeManager.AvailableBeams)
				{
					TurnBeamOff(beam);
				}
			}

			if (retractDetectorsWhenDone)
			{
				RetractDetectors();
			}

			if (sleepWhenDone)
			{
				Sleep();
			}

			if (pumpWhenDone)
			{
				PumpToHiVac();
			}
		}

		#region PumpToHiVac

		public void PumpToHiVac()
		{
			// A new target is set only when the actual mode is LowVacuum. In any other mode
			// nothing is requested.
			if (salMicroscope.Vacuum.Chamber.VacuumMode.ActualValue == VacuumMode.LowVacuum)
			{
				Log.Trace(this, "Pumping to HiVac.");
				salMicroscope.Vacuum.Chamber.VacuumMode.TargetValue = VacuumMode.HighVacuum;
			}
		}

		#endregion PumpToHiVac

		#region Retract Detectors

		public void RetractDetectors()
		{
			foreach (IRetractableDevice device in salMicroscope.RetractableDevices.RetractableDeviceManager.DeviceList)
			{
				// Only the four listed device types are considered. Each is retracted only when
				// CanRetract is both available and true, and every other device is left as it is.
				if (device.DeviceType == RetractableDeviceType.Bsed ||
					device.DeviceType == RetractableDeviceType.Ebsd ||
					device.DeviceType == RetractableDeviceType.Eds ||
					device.DeviceType == RetractableDeviceType.CLDetector)
				{
					if (device.CanRetract.IsAvailable && device.CanRetract.ActualValue)
					{
						Log.Trace(this, string.Format("Retracting detector {0}.", device.DeviceType));
						device.Retract();
					}
				}
			}
		}

		#endregion Retract Detectors

		#region Microscope Sleep

		public void Sleep()
		{
			// Sleep is requested only when the sleep action is startable; otherwise the call is
			// skipped and only traced.
			if (salMicroscope.Instrument.SleepAction.IsStartable)
			{
				Log.Trace(this, "Requesting sleep mode to microscope.");
				salMicroscope.Instrument.Sleep();
			}
			else
			{
				Log.Trace(this, "Unable to request sleep mode to microscope; it is not startable.");
			}
		}

		#endregion Microscope Sleep

		#region Turn Beam Off

		public void TurnBeamOff(BeamType beamType)
		{
			// Delegates to the manager with false, which is the off state for the given beam.
			microscopeManager.TurnBeam(beamType, false);
		}

		#endregion Turn Beam Off
	}
}
