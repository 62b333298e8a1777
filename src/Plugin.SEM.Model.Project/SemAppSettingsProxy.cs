/*
 * A single process-wide instance hands out the settings groups of whichever SemAppSettings is
 * assigned to BackingObject, reading it again on each access. Its own PropertyChanged event
 * re-raises every change of that object and also fires when the object is swapped. BackingObject
 * must be assigned before any group is read, because each getter dereferences the held object.
 */
namespace Plugin.SEM.Model.Project
{
    using System.ComponentModel;
    using Plugin.SEM.Interfaces;

    /// <summary>
    /// The one settings object that the whole process holds; a reload swaps its BackingObject,
    /// and changes of the backing object are raised again by the proxy.
    /// </summary>
    public class SemAppSettingsProxy : ISemAppSettings
    {
        private SemAppSettings backingObject;

        public static SemAppSettingsProxy Instance { get; } = new SemAppSettingsProxy();

        public event PropertyChangedEventHandler PropertyChanged;

        public SemAppSettings BackingObject
        {
            get => backingObject;
            set
            {
                // The held object is null at the first assignment, so there is nothing to unhook
                // then.
                if (backingObject != null)
                {
                    // Unhooking keeps a replaced object from still raising changes through the
                    // proxy.
                    backingObject.PropertyChanged -= BackingObject_PropertyChanged;
                }

                backingObject = value;
                // The new value must not be null, since it is dereferenced to subscribe.
                backingObject.PropertyChanged += BackingObject_PropertyChanged;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackingObject)));
            }
        }

        public InstrumentSettings Instrument => backingObject.Instrument;

        public AcquisitionSettings Acquisition => backingObject.Acquisition;

        public StageSettings Stage => backingObject.Stage;

        public StabilizationSettings Stabilization => backingObject.Stabilization;

        public TemplatesSettings TemplatesSettings => backingObject.TemplatesSettings;

        public ProcessingSettings Processing => backingObject.Processing;

        public bool PreferScanRotationForCreate => backingObject.PreferScanRotationForCreate;

        public EmailNotificationSettings EmailNotification => backingObject.EmailNotification;

        /// <summary>
        /// The proxy becomes the sender and the property name passes through unchanged.
        /// </summary>
        private void BackingObject_PropertyChanged(object sender, PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);
    }
}
