namespace Plugin.SEM.Model.Project
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Plugin.SEM.Datastructures.Enums;
    using Plugin.SEM.Infrastructure.Shared;

    /// <summary>
    /// The SEM application settings as the host stores them; each group starts with its defaults,
    /// and a value missing from the stored file keeps its default.
    /// </summary>
    [DataContract]
    public class SemAppSettings : BindableBase
    {
        public SemAppSettings()
        {
            CreateGroups();
        }

        [DataMember]
        public InstrumentSettings Instrument { get => Get(); set => Set(value); }

        [DataMember]
        public AcquisitionSettings Acquisition { get => Get(); set => Set(value); }

        [DataMember]
        public StageSettings Stage { get => Get(); set => Set(value); }

        [DataMember]
        public StabilizationSettings Stabilization { get => Get(); set => Set(value); }

        [DataMember]
        public TemplatesSettings TemplatesSettings { get => Get(); set => Set(value); }

        [DataMember]
        public ProcessingSettings Processing { get => Get(); set => Set(value); }

        [DataMember]
        public EmailNotificationSettings EmailNotification { get => Get(); set => Set(value); }

        /// <summary>A layer drawn turned is made with the scan turned, else with the stage turned.</summary>
        [DataMember]
        public bool PreferScanRotationForCreate { get => Get() ?? true; set => Set(value); }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            CreateGroups();
        }

        private void CreateGroups()
        {
            Instrument = new InstrumentSettings();
            Acquisition = new AcquisitionSettings();
            Stage = new StageSettings();
            Stabilization = new StabilizationSettings();
            TemplatesSettings = new TemplatesSettings();
            Processing = new ProcessingSettings();
            EmailNotification = new EmailNotificationSettings();
        }
    }

    /// <summary>Whether an e-mail is sent when a job ends or stops, and to whom.</summary>
    [DataContract]
    public class EmailNotificationSettings : BindableBase
    {
        [DataMember]
        public bool Enabled { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public List<string> Recipients { get => Get() ?? (Recipients = new List<string>()); set => Set(value); }
    }

    [DataContract]
    public class InstrumentSettings : BindableBase
    {
        [DataMember]
        public bool TurnOffBeamsWhenDone { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public bool RetractDetectorsWhenDone { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public bool MicroscopeSleepWhenDone { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public bool PumpWhenDone { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public bool CanChangeBeamMode { get => Get() ?? true; set => Set(value); }

        [DataMember]
        public bool IsEdtAvailableInSbfi { get => Get() ?? false; set => Set(value); }

        /// <summary>Null when the instrument decides whether the navigation camera is external.</summary>
        [DataMember]
        public bool? NavCamIsExternal { get => Get(); set => Set(value); }

        [DataMember]
        public int ElectronBeamWakeUpTime_s { get => Get() ?? 60; set => Set(value); }
    }

    [DataContract]
    public class AcquisitionSettings : BindableBase
    {
        [DataMember]
        public bool FilterSquareResolutions { get => Get() ?? true; set => Set(value); }

        [DataMember]
        public bool EnableOversizedResolutions { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public bool FocusUseDegauss { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public int SettlingTime_ms { get => Get() ?? 100; set => Set(value); }

        [DataMember]
        public int DelayAfterOpticalSlicing_ms { get => Get() ?? 1000; set => Set(value); }

        /// <summary>A tile that takes longer than this is worth a warning, when the warning is on.</summary>
        [DataMember]
        public TimeSpan CriticalTileAcquisitionTime { get => Get() ?? TimeSpan.FromMinutes(10); set => Set(value); }

        [DataMember]
        public bool DisplayCriticalAcquisitionTimeWarning { get => Get() ?? true; set => Set(value); }

        /// <summary>An acquired image stays in the plug-in's data after the host has taken it.</summary>
        [DataMember]
        public bool KeepAcquiredImagesInPluginData { get => Get() ?? false; set => Set(value); }
    }

    [DataContract]
    public class StageSettings : BindableBase
    {
        [DataMember]
        public double XAxisPrecision_m { get => Get() ?? 1e-6; set => Set(value); }

        [DataMember]
        public double YAxisPrecision_m { get => Get() ?? 1e-6; set => Set(value); }

        [DataMember]
        public double ZAxisPrecision_m { get => Get() ?? 1e-6; set => Set(value); }

        [DataMember]
        public double RPrecision_deg { get => Get() ?? 0.1; set => Set(value); }

        [DataMember]
        public double ATPrecision_deg { get => Get() ?? 0.1; set => Set(value); }

        [DataMember]
        public double BTPrecision_deg { get => Get() ?? 0.1; set => Set(value); }

        [DataMember]
        public double ScanRotationPrecision_deg { get => Get() ?? 0.1; set => Set(value); }

        /// <summary>The wait after the stage has reached a tile.</summary>
        [DataMember]
        public int SettlingTime_ms { get => Get() ?? 500; set => Set(value); }
    }

    /// <summary>The thresholds of the image registration that keeps the tiles of a stack aligned.</summary>
    [DataContract]
    public class StabilizationSettings : BindableBase
    {
        /// <summary>In pixels.</summary>
        [DataMember]
        public double MaxInterRegistrationDifference { get => Get() ?? 5.0; set => Set(value); }

        /// <summary>In pixels.</summary>
        [DataMember]
        public double RegistrationMethodDifferenceThreshold { get => Get() ?? 2.0; set => Set(value); }

        [DataMember]
        public double MinConfidenceThreshold { get => Get() ?? 0.5; set => Set(value); }

        /// <summary>In pixels.</summary>
        [DataMember]
        public double ElasticTransformationMaxThreshold { get => Get() ?? 10.0; set => Set(value); }

        [DataMember]
        public int ImagesToTryRegisterBackwards { get => Get() ?? 3; set => Set(value); }

        /// <summary>Whether the stage and beam shift corrections are passed on to the host's display.</summary>
        [DataMember]
        public bool SendMapsDisplayCorrections { get => Get() ?? true; set => Set(value); }

        /// <summary>Whether every shift correction is made by the stage alone.</summary>
        [DataMember]
        public bool ShiftCorrection_UseOnlyStage { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public double ShiftCorrection_UsableBeamShiftRadius_um { get => Get() ?? 10.0; set => Set(value); }

        [DataMember]
        public double ShiftCorrection_StagePrecision_nm { get => Get() ?? 100.0; set => Set(value); }

        /// <summary>The stage moves in whole steps of this size; beam shift covers the rest.</summary>
        [DataMember]
        public double ShiftCorrection_StageMinMove_um { get => Get() ?? 2.0; set => Set(value); }
    }

    [DataContract]
    public class TemplatesSettings : BindableBase
    {
        /// <summary>The template that new tile layers take, for each chamber vacuum.</summary>
        [DataMember]
        public Dictionary<VacuumMode, Guid> DefaultTemplates { get => Get() ?? (DefaultTemplates = new Dictionary<VacuumMode, Guid>()); set => Set(value); }
    }

    [DataContract]
    public class ProcessingSettings : BindableBase
    {
        /// <summary>The processing keeps a small image of each tile.</summary>
        [DataMember]
        public bool CreateThumbnails { get => Get() ?? false; set => Set(value); }

        /// <summary>In pixels.</summary>
        [DataMember]
        public int ThumbnailsWidth { get => Get() ?? 256; set => Set(value); }

        /// <summary>The processing also prepares the 3D viewer's data of each plane.</summary>
        [DataMember]
        public bool AmiraPrecomputeEnabled { get => Get() ?? false; set => Set(value); }

        /// <summary>A 3D viewer's info file is written beside the first tile of each cut.</summary>
        [DataMember]
        public bool GenerateAmiraInfoFiles { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public bool SuspendProcessingWhenManualStop { get => Get() ?? false; set => Set(value); }
    }
}
