/*
 * Locks and unlocks the microscope session through a given connection, and reports whether it is
 * locked. Lock and unlock share one static lock object so they never run at the same time.
 * Failures are logged instead of thrown.
 */
using Rendario.Applications.SAL;
using Maps.LoggingService;
using Plugin.SEM.Interfaces;
using System;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
	public class MicroscopeUI
	{
		static object locker = new object();

		public static void LockUI(IConnection salConnection)
		{
			lock (locker)
			{
				try
				{
					// The client application name is set on the connection before LockSession is
					// called.
					salConnection.SetClientAppName("Volumescope");
					salConnection.LockSession();
				}
				catch (Exception ex)
				{
					Log.Error(typeof(MicroscopeUI), "Error while trying to lock the session", ex);
				}
			}
		}

		public static void UnLockUI(IConnection salConnection)
		{
			lock (locker)
			{
				try
				{
					salConnection.UnlockSession();
				}
				catch (Exception ex)
				{
					Log.Error(typeof(MicroscopeUI), "Error while trying to unlock the session", ex);
				}
			}
		}

		public static bool IsUILocked(IConnection salConnection, bool unlockByThisQuery)
		{
			var locked = salConnection.IsLocked;
			// IsLocked is read outside the shared lock. When unlockByThisQuery is true and the
			// session was locked, it is unlocked, but the method still returns the value read
			// before unlocking, which is true.
			if (locked && unlockByThisQuery)
			{
				UnLockUI(salConnection);
			}

			return locked;
		}
	}
}
