/*
 * Keeps a plain-text info file beside the current project folder in step with project, layer and
 * acquisition-setting changes. The constructor subscribes to those events, and every relevant
 * event restarts a one-shot 500 ms timer, so a burst of changes produces a single write once the
 * events stop. When the timer fires, a separate task calls GenerateMainInfoFile up to 30 times
 * until one attempt succeeds, and logs the last exception if none does. Each write goes under a
 * lock and holds three sections in fixed order: the project directory, the machine's drives and
 * the plugin's tilesets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Plugin.SEM.AmiraInteroperability;
using Plugin.SEM.Model.Project;
using Maps.LoggingService;
using Maps.Plugin.SEM.API;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.ProjectManagement;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// General-purpose Amira (and Avizo) Interoperability manager class
    /// </summary>
    public class AmiraInfoGenerator : IDisposable
    {
        private readonly IApplicationService applicationService;
        private readonly IConfigurationProvider configurationProvider;
        private readonly ISemProjectHelper projectHelper;
        private readonly DataStorageSettings dataStorageSettings;
        /// <summary>
        /// Set after the first Dispose so later calls return without unhooking the events a second
        /// time.
        /// </summary>
        private bool disposed;
        
        /// <summary>
        /// Windows networking call that returns the remote name a local drive such as "Z:" is
        /// mapped to. GetDriveInfo uses it for network drives.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern uint WNetGetConnection(
            string lpLocalName,
            StringBuilder lpRemoteName,
            ref int lpnLength);
        
        /// <summary>
        /// Serialises GenerateMainInfoFile, so the timer task and any outside caller of this public
        /// method never write the file at the same time.
        /// </summary>
        private readonly object lockInfoFile = new();
        /// <summary>
        /// One-shot timer that debounces change events. OnDispose sets it to null, which is why the
        /// handlers reach it through the null-conditional operator.
        /// </summary>
        private System.Timers.Timer timer = new();

        /// <summary>
        /// Result of GetDriveInfo. Every property keeps its default value when the drive has no
        /// remote name.
        /// </summary>
        class OtherDriveInfo
        {
            public bool IsLocal { get; set; }
            public bool IsNetwork { get; set; }
            public string SharedName { get; set; }
            public string DriveName { get; set; }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="applicationService">Maps Application Service</param>
        /// <param name="configurationProvider">Maps Configuration Provider</param>
        /// <param name="projectHelper">ProjectHelper for simple access to Plugin related data storage services</param>
        /// <param name="dataStorageSettings">Data Storage Settings</param>
        public AmiraInfoGenerator(IApplicationService applicationService,
            IConfigurationProvider configurationProvider,
            ISemProjectHelper projectHelper,
            DataStorageSettings dataStorageSettings)
        {
            this.applicationService = applicationService;
            this.configurationProvider = configurationProvider;
            this.projectHelper = projectHelper;
            this.dataStorageSettings = dataStorageSettings;

            // Every subscription made here is removed in OnDispose. The layer and property events
            // are filtered to this plugin's tile layers before they reach the shared restart
            // handler.
            applicationService.CurrentProjectChanged += Application_SomethingChanged;
            projectHelper.Maps.LayersManagerService.TileLayerReset += Application_SomethingChanged;
            projectHelper.Maps.LayersManagerService.LayerAdded += Application_SomeLayerChanged;
            projectHelper.Maps.LayersManagerService.LayerRemoved += Application_SomeLayerChanged;
            projectHelper.SemProjectSettingsChanged += Application_SomethingChanged;
            projectHelper.SomeAcqSettingsChanged += ProjectHelper_SomeAcqSettingsChanged;

            projectHelper.Maps.LayersManagerService.TileLayerPropertyChanged += LayersManagerService_TileLayerPropertyChanged;

            // With AutoReset off, the timer fires once per Start. Together with the Stop/Start
            // pair in Application_SomethingChanged, three events 100 ms apart cause one write 500
            // ms after the last of them.
            timer.AutoReset = false;
            timer.Interval = 500;
            timer.Elapsed += Timer_Elapsed;
        }

        private void Application_SomeLayerChanged(object sender, Maps.Plugins.Interfaces.LayerEventArgs e)
        {
            // The pattern checks that the layer is a tile layer and captures its PluginGuid in one
            // step. Non-tile layers and other plugins' layers are ignored.
            if (e.Layer is ITileLayer { PluginGuid: var guid } && guid == PluginGuidHolder.Guid)
            {
                Application_SomethingChanged(sender, e);
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The retries run in their own task, so the Elapsed handler returns at once.
            Task.Run(() =>
            {
                var wasOk = false;
                Exception lastException = null;
                // Attempts follow one another with no delay. Each failure replaces lastException,
                // so only the last failure is logged.
                for (var i = 0; i < 30; ++i)
                {
                    try
                    {
                        GenerateMainInfoFile();
                        wasOk = true;
                    }
                    catch (Exception exception)
                    {
                        lastException = exception;
                       // The break below is reached only after a successful write, which ends the
                       // retries.
                       continue; 
                    }

                    break;
                }

                if (!wasOk)
                {
                    Log.Warning(this, $"volumescope.info not saved after retrying: {lastException}");
                }
            });
        }

        private void ProjectHelper_SomeAcqSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Acquisition-setting changes count only when they concern MeaSettings, the source of
            // the energy-level count in the tileset section.
            if (e.PropertyName == nameof(ISemAcquisitionParameters.MeaSettings))
            {
                Application_SomethingChanged(sender, e);
            }
        }

        private void LayersManagerService_TileLayerPropertyChanged(object sender, Maps.Plugins.Interfaces.Services.TileLayerChangeEventArgs e)
        {
            // Only a change of Rows or Columns on one of this plugin's tile layers restarts the
            // timer.
            if (e is { Layer: ITileLayer { PluginGuid: var guid }, PropertyName: nameof(ITileLayer.Rows) or nameof(ITileLayer.Columns) } && guid == PluginGuidHolder.Guid)
            {
                Application_SomethingChanged(sender, e);
            }
        }

        private void Application_SomethingChanged(object sender, EventArgs e)
        {
            // Stop followed by Start restarts the full 500 ms countdown. After disposal, timer is
            // null and both calls do nothing.
            timer?.Stop();
            timer?.Start();
        }
        
        /// <summary>
        /// Generates the main information file for inter-process operability <I>CustomProjectInfo.volumescope.info</I>.
        /// </summary>
        public void GenerateMainInfoFile()
        {
            // The file goes into the parent of the project's FileSystemLocation. If no project is
            // open, this line throws before any file is opened, and on the timer path that counts
            // as a failed attempt.
            var fileName = Path.Combine(Directory.GetParent(((IProjectInfo)projectHelper.CurrentProject).FileSystemLocation).FullName, "volumescope.info");

            lock (lockInfoFile)
            {
                // The StreamWriter creates or overwrites the file. The order of the three calls
                // below is the order of the sections in the file.
                using (var sw = new StreamWriter(fileName))
                {
                    StoreInfoAboutProject(projectHelper.CurrentProject, sw);
                    StoreInfoAboutMPC(sw);
                    StoreInfoAboutDataTilesets(projectHelper.CurrentProject, sw);
                }
            }
        }
        

        /// <summary>
        /// Stores Info About Data Tilesets
        /// </summary>
        /// <param name="vsProject">Project</param>
        /// <param name="sw">StreamWriter</param>
        private void StoreInfoAboutDataTilesets(IProject vsProject, StreamWriter sw)
        {
            // The header and the trailing blank line are written even when there is no project.
            // Entries are numbered from 1. For example, a layer "A" with 3 energy levels in use is
            // written as TilesetInfo_1=A;1x1x3;<data directory>.
            sw.WriteLine("[Tilesets]");
            if (vsProject != null)
            {
                var i = 1;
                foreach (var tileLayer in projectHelper.GetSBFITileLayers())
                {
                    var tilesetParam = projectHelper.GetTilesetParameters(tileLayer);
                    var dimensions = "1x1x" + tilesetParam.MeaSettings.NumberOfUsedEnergyLevels;
                    // The data directory is the tileset's VsData subdirectory, joined to the
                    // project location.
                    var dirPath = Path.Combine(vsProject.FileSystemLocation, dataStorageSettings.GetTilesetSubDirPath(tileLayer, TilesetSubDirs.VsData, VsVersion.NotSpecified));
                    sw.WriteLine($"TilesetInfo_{i}={tileLayer.DisplayName};{dimensions};{dirPath}");
                    i++;
                }
            }
            sw.WriteLine("");
        }

        /// <summary>
        /// Cuts n characters off the end of s. If s is shorter than n, it is returned unchanged;
        /// for example ("abcdef", 2) gives "abcd" and ("ab", 5) gives "ab".
        /// </summary>
        private static string RemoveNcharsFromEnd(string s, int n)
        {
            if (s.Length >= n)
            {
                s = s.Substring(0, s.Length - n);
            }
            return s;
        }

        /// <summary>
        /// Stores Info About Project
        /// </summary>
        /// <param name="vsProject">Project</param>
        /// <param name="sw">StreamWriter</param>
        private static void StoreInfoAboutProject(IProject vsProject, StreamWriter sw)
        {
            // With no project, the two passes below reduce "none" to an empty string, so
            // ActiveProjectDirectory is written empty.
            var actProjFullDirectoryPath = "none";
            if (vsProject != null)
                actProjFullDirectoryPath = vsProject.FileSystemLocation;

            // Each pass removes the last path segment and any trailing separators, so
            // C:\Data\Proj\Sub becomes C:\Data\Proj and then C:\Data. If the path ends in a
            // separator, the first pass only trims that separator, and one segment fewer is
            // removed.
            for (var i = 1; i <= 2; i++)
            {
                //Remove project name and trailing AmiraProject subdir from the path
                var projectNameWithExtension = Path.GetFileName(actProjFullDirectoryPath);
                if (projectNameWithExtension != null)
                    actProjFullDirectoryPath = RemoveNcharsFromEnd(actProjFullDirectoryPath, projectNameWithExtension.Length).TrimEnd(new[] { '\\', '/' });
            }

            sw.WriteLine("[ProjectInfo]");
            sw.WriteLine("ActiveProjectDirectory={0}", actProjFullDirectoryPath);
            sw.WriteLine();
        }
        /// <summary>
        /// Runs the Windows subst command and maps each substituted drive letter to its target; for
        /// example the output line "Z:\: =&gt; C:\Work" gives the key "Z" and the value "C:\Work".
        /// Any failure ends parsing, and the entries gathered so far are returned. This includes a
        /// repeated letter, which makes Add throw.
        /// </summary>
        private static Dictionary<string, string> GetSubstitutedDrives()
        {
            var dict = new Dictionary<string, string>();
            try
            {
                // start the subst-process
                using var p = new System.Diagnostics.Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        FileName = "subst"
                    }
                };
                p.Start();
                // get the output
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Splitting on '\n' leaves a '\r' on each line, which the Trim on the destination
                // removes.
                foreach (var s in output.Split('\n'))
                {
                    if (s.Contains("=>"))
                    {
                        var line = s.Split(new[] { "=>" }, StringSplitOptions.None);
                        var drive = line[0].Substring(0, 1);
                        var destination = line[1].Trim();
                        dict.Add(drive, destination);
                    }
                }
            }
            catch (Exception)
            {
                // something went wrong when running the substprocess or initializing the dictionary
            }
            return dict;
        }
        /// <summary>
        /// Stores Info About MPC
        /// </summary>
        /// <param name="sw">StreamWriter</param>
        private static void StoreInfoAboutMPC(StreamWriter sw)
        {
            // Each entry has the form drive_<n>=<root>;<kind>;<target>, and the target is empty
            // for CD and removable drives.
            sw.WriteLine("[MPC-Drives]");
            //No hardcoded hard branch - should be always functional (at least after DNS is configured either manually or by a service)
            var mpcDnsName = "192.168.0.1";

            // The drives are listed first and the subst output is read next, so every fixed drive
            // can be checked against the substitution map.
            var drives = DriveInfo.GetDrives();

            // first, so we can find the path of a processes dynamically registered network drive.

            // Note: Amira 5.4.0 does not support substitute drives. To prevent this, we store substitute-drive-string as network drive even if this is incorrect. When a new version of Amira is published, the substitute-drive-code has to be removed.
            var substitutedDrives = GetSubstitutedDrives();

            int i = 1;
            foreach (var d in drives)
            {
                var driveAdded = false;
                switch (d.DriveType)
                {
                    case DriveType.CDRom:
                        sw.WriteLine("drive_{0}={1};{2};{3}", i, d.Name, "CDRom", "");
                        driveAdded = true;
                        break;
                    // A substituted drive is written with the subst target. Any other fixed drive
                    // is written with an administrative-share path built from mpcDnsName and its
                    // letter, in the form \\<host>\C$ for drive C.
                    case DriveType.Fixed:
                        var drive = d.Name.Substring(0, 1);
                        if (substitutedDrives.ContainsKey(drive))
                        {
                            sw.WriteLine("drive_{0}={1};{2};{3}", i, d.Name, "substdrive", substitutedDrives[drive]);
                            driveAdded = true;
                        }
                        else
                        {
                            sw.WriteLine("drive_{0}={1};{2};{3}", i, d.Name, "localdrive",
                                @"\\" + mpcDnsName + string.Format(@"\{0}$", d.Name[0]));
                            driveAdded = true;
                        }
                        break;
                    // The share name comes from the Windows networking lookup. If the lookup
                    // returns nothing, SharedName is null and the last field is written empty.
                    case DriveType.Network:
                        var driveInfo = GetDriveInfo(d.Name);
                        sw.WriteLine("drive_{0}={1};{2};{3}", i, d.Name, "networkdrive", driveInfo.SharedName);
                        driveAdded = true;
                        break;
                    case DriveType.Removable:
                        sw.WriteLine("drive_{0}={1};{2};{3}", i, d.Name, "removable", "");
                        driveAdded = true;
                        break;
                    // Unknown, no-root-directory and RAM drives are left out of the file.
                    case DriveType.Unknown:
                        break;
                    case DriveType.NoRootDirectory:
                        // fall-through
                    case DriveType.Ram:
                        break;
                }
                // The counter advances only after a line is written, so the drive numbers stay
                // contiguous even when drives are skipped.
                if (driveAdded) i++;
            }
            sw.WriteLine();
        }

        private void CreateDirectoryIfDoesntExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Only the first two characters, such as "Z:", are passed to the lookup, with a
        /// 256-character buffer. The return code is not checked, and only the buffer contents
        /// decide the result. A name that does not start with "\\" is marked local.
        /// </summary>
        private static OtherDriveInfo GetDriveInfo(string path)
        {
            var drive = path.Substring(0, 2);
            var capacity = 256;
            var sb = new StringBuilder(capacity);
            WNetGetConnection(drive, sb, ref capacity);
            var info = new OtherDriveInfo();
            if (sb.Length != 0)
            {
                var network = sb.ToString();
                info.IsLocal = !network.StartsWith(@"\\");
                info.IsNetwork = !info.IsLocal;
                info.SharedName = network;
                info.DriveName = drive;
            }
            return info;
        }
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return at once, so the events are unhooked only once.
            if (disposed) return;
            OnDispose(true);
            disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">True if disposing</param>
        protected virtual void OnDispose(bool disposing)
        {
            // The finalizer passes false. In that case nothing is released, because the event
            // sources and the timer are managed objects.
            if (!disposing) return;
            applicationService.CurrentProjectChanged -= Application_SomethingChanged;
            projectHelper.Maps.LayersManagerService.TileLayerReset -= Application_SomethingChanged;
            projectHelper.Maps.LayersManagerService.LayerAdded -= Application_SomeLayerChanged;
            projectHelper.Maps.LayersManagerService.LayerRemoved -= Application_SomeLayerChanged;
            projectHelper.SemProjectSettingsChanged -= Application_SomethingChanged;
            projectHelper.SomeAcqSettingsChanged -= ProjectHelper_SomeAcqSettingsChanged;
            projectHelper.Maps.LayersManagerService.TileLayerPropertyChanged -= LayersManagerService_TileLayerPropertyChanged;
            // Elapsed is unhooked before the timer is disposed. Setting the field to null
            // afterwards turns any later restart request into a no-op.
            if (timer != null)
            {
                timer.Elapsed -= Timer_Elapsed;
            }
                
            timer?.Dispose();
            timer = null;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~AmiraInfoGenerator()
        {
            // Runs with disposing false, so it does no cleanup.
            OnDispose(false);
        }
    }
}
