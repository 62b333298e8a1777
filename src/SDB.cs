/*
 * Gives lazily created, process-wide access to the SAL microscope and connection interfaces.
 * Before either is created, the static SAL configuration is loaded if it is missing. Loading reads
 * a base XML file from this assembly's folder, then deserializes a second XML file over it.
 * IsMicroscopeAvailable probes the Microscope property and publishes the result to a shared state.
 * It rethrows configuration errors and turns any other failure into false. CheckIsConnected adds a
 * live position read to detect a lost connection.
 */
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Common.Metadata;
using Plugin.SEM.Infrastructure;
using System;
using System.IO;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
	public static class SDB
	{
		private const string SalConfigPath = "Common.SAL.MicroscopeSettings.config";
		private const string MapsSalConfigPath = "Common.SAL.MicroscopeSettings.Maps.config";
		private static IMicroscope microscope;
		private static IConnection connection;

		public static IMicroscope Microscope
		{
			get
			{
				CheckSalMicroscopeConfig();
				// Created once and cached. If creation throws, the field stays null and the next
				// access tries again.
				if (microscope == null)
				{
					microscope = Rendario.Applications.SAL.Microscope.GetMicroscopeInterface();
				}
				return microscope;
			}
		}

		public static IConnection Connection
		{
			get
			{
				CheckSalMicroscopeConfig();
				if (connection == null)
				{
					connection = Rendario.Applications.SAL.Microscope.GetConnectionInterface();
				}
				return connection;
			}
		}

		private static void CheckSalMicroscopeConfig()
		{
			if (Rendario.Applications.SAL.Microscope.Config == null)
			{
				// Both files are parsed under the invariant culture, so culture-dependent parsing
				// does not follow the machine's regional settings.
				using (Maps.Common.Utils.CultureBlock.UseInvariantCulture())
				{
					string location = Path.GetDirectoryName(typeof(SemMicroscopeManager).Assembly.Location);

					// The base file must load first; the second file's values are then
					// deserialized onto that configuration.
					Rendario.Applications.SAL.Microscope.Config = Rendario.Applications.SAL.Infrastructure.SALConfiguration.CreateFromXMLFile(Path.Combine(location, SalConfigPath));
					try
					{
						string mapsConfigPath = Path.Combine(location, MapsSalConfigPath);
						System.Xml.XmlDocument mapsConfig = new System.Xml.XmlDocument();
						mapsConfig.Load(mapsConfigPath);
						Rendario.Applications.SAL.Microscope.Config.Deserialize(mapsConfig.DocumentElement);
					}
					catch (Exception exp)
					{
						// A missing or unreadable Maps file is turned into a configuration error, and
						// the base configuration is dropped so that the next access loads both again.
						Rendario.Applications.SAL.Microscope.Config = null;
						throw new SalConfigurationException("Could not apply the specific Maps SAL configuration.", exp);
					}
				}
			}
		}

		public static bool IsMicroscopeAvailable()
		{
			bool result;
			try
			{
				_ = Microscope;
				result = true;
			}
            catch (SalConfigurationException)
            {
				// Configuration errors are passed to the caller instead of being reported as an
				// unavailable microscope. In that case the shared availability state is not
				// updated.
				throw;
            }
            catch (Exception)
			{
				result = false;
			}
            PublicStates.S.MicroscopeIsAvailable.Set(result);

			return result;
		}

		public static bool CheckIsConnected()
		{
			bool connected = false;
			if (IsMicroscopeAvailable())
			{
				IMicroscope sal = Microscope;
				// lets do a test to confirm that the connection to fast server
				// is not also disconnected.(acquisition/eputils shutdown issue)
				try
				{
					// Any exception while reading the raw position counts as disconnected and is
					// logged. The position value itself is discarded.
					sal.Positioning.RawPosition.ToString();
					connected = true;
				}
				catch
				{
					connected = false;
					Maps.LoggingService.Log.Error(typeof(SDB), "Microscope disconnected.");
				}
			}
			return connected;
		}
	}

	public class SalConfigurationException : Exception
    {
		public SalConfigurationException(string message, Exception exception) : base(message, exception)
		{
		}
	}
}
