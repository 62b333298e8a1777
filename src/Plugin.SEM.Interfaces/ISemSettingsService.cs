namespace Plugin.SEM.Interfaces
{
    using System.ComponentModel;
    using Plugin.SEM.Model.Project;

    /// <summary>
    /// The SEM application settings of the parts that need no external library.
    /// </summary>
    public interface ISemAppSettingsNoExtDep : INotifyPropertyChanged
    {
        AcquisitionSettings Acquisition { get; }
    }

    /// <summary>
    /// The SEM application settings; a change inside a group is raised under the group's name.
    /// </summary>
    public interface ISemAppSettings : ISemAppSettingsNoExtDep
    {
        InstrumentSettings Instrument { get; }
        StageSettings Stage { get; }
        StabilizationSettings Stabilization { get; }
        TemplatesSettings TemplatesSettings { get; }
        ProcessingSettings Processing { get; }
        bool PreferScanRotationForCreate { get; }
        EmailNotificationSettings EmailNotification { get; }
    }

    public interface ISemSettingsServiceNoExtDep
    {
        ISemAppSettingsNoExtDep Settings { get; }
    }

    public interface ISemSettingsService : ISemSettingsServiceNoExtDep
    {
        new ISemAppSettings Settings { get; }
    }
}
