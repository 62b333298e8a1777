/*
 * Keeps the plugin's SEM settings in step with a stored configuration. The constructor registers
 * the plugin, loads the settings into the shared proxy and watches the settings file. When the
 * file changes on disk, Initialize reloads it. When a setting changes through the proxy, the
 * backing object is written back, and the watcher is muted meanwhile so that this write does not
 * trigger a reload. Close and Dispose detach the handler and the watcher. Close also clears
 * Settings, after which Initialize does nothing.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    #region

    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Threading;
    using global::Plugin.SEM.Model.Project;
    using Maps.Plugins.Interfaces.Services;
    using global::Plugin.SEM.Interfaces;

    #endregion

    /// <summary>
    ///     Implementation of the settings service capable of storing and obtaining
    ///     application SEM settings.
    /// </summary>
    public class SemSettingsService : ISemSettingsService
    {
        /// <summary>
        /// Static, so loads and stores from every instance of this service are serialized against
        /// each other, which matches the single shared proxy instance.
        /// </summary>
        private static readonly object locker = new object();
        private readonly IConfigurationProvider configurationProvider;
        private readonly DataContractResolver resolver;
        private FileSystemWatcher watcher;
        private string filename;
        /// <summary>
        /// Write time of the last file change that was handled; Watcher_Changed reloads only when
        /// the file's time differs from it.
        /// </summary>
        private DateTime lastRead;
        private bool watcherEnabled;
        private bool disposed;

        public SemSettingsService(IConfigurationProvider configurationProvider, DataContractResolver resolver)
        {
            this.configurationProvider = configurationProvider;


            // Register SEM Plugin as the proper classification of the extension data
            this.configurationProvider.Register(PluginGuid, PluginGuidHolder.ShortName);

            this.resolver = resolver;

            // Settings is always the shared proxy; reloads swap the proxy's backing object rather
            // than replacing Settings.
            this.Settings = SemAppSettingsProxy.Instance;
            this.Settings.PropertyChanged += this.SemAppSettings_PropertyChanged;

            // The watcher raises events as soon as it is created, but watcherEnabled stays false
            // until EnableWatcher, so events arriving before that point are ignored.
            this.Initialize();
            this.HookupWatcher();
            this.EnableWatcher();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     Gets the settings encapsulated by this service.
        /// </summary>
        public ISemAppSettings Settings { get; private set; }

        /// <summary>
        ///     Gets the ID of the plugin exposing this object.
        /// </summary>
        public Guid PluginGuid
        {
            get
            {
                return PluginGuidHolder.Guid;
            }
        }

        ISemAppSettingsNoExtDep ISemSettingsServiceNoExtDep.Settings
        {
            get
            {
                return this.Settings;
            }
        }

        private void Initialize()
        {
            lock (locker)
            {
                // A service closed meanwhile reloads nothing.
                if (this.Settings == null)
                {
                    return;
                }

                SemAppSettings backingObject = null;
                bool readFailed = false;

                try
                {
                    // A read can fail by throwing or by returning null; the two cases are treated
                    // differently below.
                    backingObject = this.configurationProvider.GetSettings<SemAppSettings>(PluginGuidHolder.Guid, this.resolver, null);

                    Maps.LoggingService.Log.Trace(this, "Application settings reloaded.");
                }
                catch (Exception e)
                {
                    readFailed = true;
                    Maps.LoggingService.Log.Error(this, "Application settings could not be read.", e);
                }

                // On a null result without an exception, the defaults are also stored. After an
                // exception, they are only used in memory, so the file is left as it is.
                if (backingObject == null)
                {
                    backingObject = new SemAppSettings();
                    // Settings that could not be read (still being written, say) are not
                    // overwritten with the defaults.
                    if (!readFailed)
                    {
                        this.configurationProvider.StoreSettings(PluginGuidHolder.Guid, backingObject);
                    }

                    Maps.LoggingService.Log.Warning(this, "Application settings reset to defaults.");
                }

                // The handler is detached while the backing object is swapped, so any notification
                // raised by the swap is neither stored nor forwarded; subscribers get a single
                // "Settings" notification instead.
                this.Settings.PropertyChanged -= this.SemAppSettings_PropertyChanged;
                SemAppSettingsProxy.Instance.BackingObject = backingObject;

                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Settings"));
                this.Settings.PropertyChanged += this.SemAppSettings_PropertyChanged;
            }
        }

        /// <summary>
        /// Muting and removing the watcher first keeps a pending file event from reloading. Setting
        /// Settings to null under the lock makes any later Initialize return early. Close does not
        /// mark the service as disposed.
        /// </summary>
        public void Close()
        {
            this.DisableWatcher();
            this.UnhookWatcher();

            lock (locker)
            {
                if (this.Settings != null)
                {
                    this.Settings.PropertyChanged -= this.SemAppSettings_PropertyChanged;
                    this.Settings = null;
                }
            }
        }

        /// <summary>
        /// A watcher is created only when the provider's stream is a FileStream; otherwise filename
        /// stays null and external changes are never reloaded. The stream itself is disposed when
        /// this method returns.
        /// </summary>
        private void HookupWatcher()
        {
            using Stream stream = this.configurationProvider.GetSettingsStream(PluginGuidHolder.Guid);
            if (stream is FileStream)
            {
                this.filename = (stream as FileStream).Name;
                if (this.watcher != null)
                {
                    this.watcher.Changed -= this.Watcher_Changed;
                }

                this.watcher = new FileSystemWatcher(Path.GetDirectoryName(this.filename), Path.GetFileName(this.filename))
                {
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.LastWrite
                };
                this.watcher.Changed += this.Watcher_Changed;
            }
        }

        private void UnhookWatcher()
        {
            if (this.watcher != null)
            {
                this.watcher.Changed -= this.Watcher_Changed;
                this.watcher.Dispose();
                this.watcher = null;
            }
        }

        private void EnableWatcher()
        {
            this.watcherEnabled = true;
        }

        private void DisableWatcher()
        {
            this.watcherEnabled = false;
        }

        /// <summary>
        /// Runs on a watcher thread. For example, if the file was last written at 10:00:05 and
        /// lastRead is 10:00:00, the handler waits 500 ms for the writer to finish, reloads the
        /// file, then records 10:00:05 so that repeated events for the same write are skipped.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (this.watcherEnabled && e.ChangeType == WatcherChangeTypes.Changed)
            {
                var modified = File.GetLastWriteTime(this.filename);
                if (modified != this.lastRead)
                {
                    Thread.Sleep(500);
                    this.Initialize();
                    this.lastRead = modified;
                }
            }
        }

        /// <summary>
        ///     Callback for the SEM application settings changing.
        /// </summary>
        /// <param name="sender">The object (presumably the settings object.) sending the change event.</param>
        /// <param name="e">The event argument detailing the changes made.</param>
        private void SemAppSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (locker)
            {
                // Swapping the backing object is a reload, not an edit, so it is not written back
                // to storage.
                if (e.PropertyName != "BackingObject")
                {
                    this.DisableWatcher();
                    this.configurationProvider.StoreSettings(PluginGuidHolder.Guid, (this.Settings as SemAppSettingsProxy).BackingObject);
                    // The watcher's events may come after it is enabled again: the write time
                    // taken as read makes them skip this write.
                    if (this.filename != null)
                    {
                        this.lastRead = File.GetLastWriteTime(this.filename);
                    }
                    this.EnableWatcher();
                }
            }

            // Raised outside the lock, and for every property, including "BackingObject".
            this.PropertyChanged?.Invoke(this, e);
        }



        #region IDisposable interface

        /// <summary>
        /// Runs its cleanup only once. Unlike Close, it leaves Settings set.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.UnhookWatcher();
                if (this.Settings != null)
                {
                    this.Settings.PropertyChanged -= this.SemAppSettings_PropertyChanged;
                }
            }
        }
        ~SemSettingsService()
        {
            // With disposing false, OnDispose does nothing, so the finalizer releases nothing.
            OnDispose(false);
        }
        #endregion
    }
}
