namespace Plugin.SEM.Model.Project
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Plugin.SEM.Infrastructure.Shared;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.Enums;

    /// <summary>A mapped sample plane: the stage to mechanical matrix and the sample tilt.</summary>
    [DataContract]
    public class SamplePlaneSettings : BindableBase, ISemStageSettings
    {
        private StageMatrix stageToMechanicalMatrix;

        /// <summary>Kept out of the dynamic store, whose binder would look into the WPF matrix it converts to.</summary>
        [DataMember]
        public StageMatrix StageToMechanicalMatrix
        {
            get => stageToMechanicalMatrix;
            set
            {
                stageToMechanicalMatrix = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        public double SampleTiltDegrees { get => Get() ?? 0.0; set => Set(value); }
    }

    /// <summary>The sample planes mapped before, the latest on top; each is kept as it was when pushed.</summary>
    [DataContract]
    public class StageSettingsHistory : ISemStageSettingsHistory
    {
        [DataMember]
        private List<SamplePlaneSettings> planes = new List<SamplePlaneSettings>();

        public event EventHandler StageSettingsHistoryChanged;

        public void Clear()
        {
            planes.Clear();
            StageSettingsHistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public void PushStageSettings(ISemStageSettings stageSettings)
        {
            planes.Add(new SamplePlaneSettings { StageToMechanicalMatrix = stageSettings.StageToMechanicalMatrix, SampleTiltDegrees = stageSettings.SampleTiltDegrees });
            StageSettingsHistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        public ISemStageSettings PopStageSettings()
        {
            var top = PeekStageSettings();
            if (top != null)
            {
                planes.RemoveAt(planes.Count - 1);
                StageSettingsHistoryChanged?.Invoke(this, EventArgs.Empty);
            }
            return top;
        }

        public ISemStageSettings PeekStageSettings() => planes.Count == 0 ? null : planes[planes.Count - 1];
    }

    /// <summary>The serial block face job of a project: the cuts planned and done, and the area checked for debris.</summary>
    [DataContract]
    public class VsJobSettings : BindableBase, IVsJobSettings
    {
        [DataMember]
        public int? NumberOfSlicesToPerform { get => Get(); set => Set(value); }

        /// <summary>In meters.</summary>
        [DataMember]
        public double SliceThickness { get => Get() ?? 50e-9; set => Set(value); }

        /// <summary>The depth cut so far, in meters.</summary>
        [DataMember]
        public double TotalDepthOfCuts { get => Get() ?? 0.0; set => Set(value); }

        [DataMember]
        public SurfaceAnalysisAreaParameters SurfaceAnalysisAreaParameters { get => Get(); set => Set(value); }

        /// <summary>The knife's position where a cut begins, in meters.</summary>
        [DataMember]
        public double KnifeBeforeSlice { get => Get() ?? 1.5e-3; set => Set(value); }

        /// <summary>The knife's position where a cut ends, in meters.</summary>
        [DataMember]
        public double KnifeAfterSlice { get => Get() ?? -1.5e-3; set => Set(value); }

        /// <summary>The knife's position out of the beam's way, in meters.</summary>
        [DataMember]
        public double KnifeParkPosition { get => Get() ?? -4e-3; set => Set(value); }

        /// <summary>In meters per second.</summary>
        [DataMember]
        public double CuttingVelocity { get => Get() ?? 0.5e-3; set => Set(value); }

        [DataMember]
        public int UserNumberOfSlicesPerformed { get => Get() ?? 0; set => Set(value); }
        [DataMember]
        public double UserDepthOfCuts { get => Get() ?? 0.0; set => Set(value); }
        [DataMember]
        public int TotalNumberOfSlicesPerformed { get => Get() ?? 0; set => Set(value); }
        [DataMember]
        public int CurrentSliceInSBFIJob { get => Get() ?? 0; set => Set(value); }
        [DataMember]
        public double FeedLastCuttingPosition { get => Get() ?? 0.0; set => Set(value); }
        [DataMember]
        public bool IsProcessingSuspended { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool AlignAfterMSlices { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public int MSlices { get => Get() ?? 10; set => Set(value); }
        [DataMember]
        public bool AlignAfterNMinutes { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public int NMinutes { get => Get() ?? 60; set => Set(value); }
        [DataMember]
        public bool CheckDebrisAfterCut { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public double KnifeCameraCenter { get => Get() ?? 0.0; set => Set(value); }
        [DataMember]
        public PolishingParameters PolishingParameters { get => Get() ?? (PolishingParameters = new PolishingParameters()); set => Set(value); }
        IPolishingParameters IVsJobSettings.PolishingParameters => PolishingParameters;
    }

    [DataContract]
    public class SurfaceAnalysisAreaParameters : ISurfaceAnalysisAreaParameters
    {
        [DataMember]
        public Guid AreaGuid { get; set; }
    }

    [DataContract]
    public class PolishingParameters : BindableBase, IPolishingParameters
    {
        [DataMember]
        public double CuttingVelocity { get => Get() ?? 0.5e-3; set => Set(value); }
        [DataMember]
        public int NumberOfSlices { get => Get() ?? 10; set => Set(value); }
        [DataMember]
        public double SliceThickness { get => Get() ?? 100e-9; set => Set(value); }
        [DataMember]
        public bool TakeImage { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public int TakeImageEveryNSlices { get => Get() ?? 1; set => Set(value); }
    }

    /// <summary>The SEM settings that a project keeps, with the sample plane mapped in it and those mapped before.</summary>
    [DataContract]
    public class SemProjectSettings : SamplePlaneSettings, ISemProjectSettings
    {
        public SemProjectSettings()
        {
            CreateParts();
        }

        [DataMember]
        public JobType JobType { get => Get() ?? JobType.Mea; set => Set(value); }

        [DataMember]
        public VsJobSettings VsJobSettings { get => Get(); set => Set(value); }

        IVsJobSettings ISemProjectSettings.VsJobSettings => VsJobSettings;

        /// <summary>When the job that runs now, or the last one, started; null before any job.</summary>
        public DateTime? JobStartTime { get => Get(); private set => Set(value); }

        /// <summary>The time the project's jobs have run, all together.</summary>
        [DataMember]
        public TimeSpan? JobTime { get => Get(); set => Set(value); }

        public void JobStarted() => JobStartTime = DateTime.Now;

        public void JobEnded()
        {
            if (JobStartTime.HasValue)
            {
                JobTime = (JobTime ?? TimeSpan.Zero) + (DateTime.Now - JobStartTime.Value);
            }
        }

        [DataMember]
        public StageSettingsHistory StageSettingsHistory { get; set; }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) => CreateParts();

        private void CreateParts()
        {
            VsJobSettings = new VsJobSettings();
            StageSettingsHistory = new StageSettingsHistory();
        }
    }
}
