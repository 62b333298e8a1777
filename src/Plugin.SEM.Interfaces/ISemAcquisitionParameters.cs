namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Maps.Plugins.Interfaces;
    using Plugin.SEM.Interfaces.DataStructures;
    using Plugin.SEM.Interfaces.Enums;
    using Rendario.Applications.SAL;
    using Rendario.Common.Metadata;

    /// <summary>
    /// The acquisition parameters of one SEM tile layer.
    /// </summary>
    public interface ISemAcquisitionParameters : ISemAcquisitionParametersNoExtDep, INotifyPropertyChanged
    {
        BeamType BeamType { get; set; }
        Rendario.Types.Length Hfw { get; set; }
        bool IsFocusStackEnabled { get; }
        /// <summary>The tile set's images are checked for debris after each cut.</summary>
        bool IsUsedInDebrisAnalysis { get; set; }
        uint LineIntegration { get; set; }
        uint ScanInterlacing { get; set; }
        ScanResolution ScanResolution { get; set; }
        Rendario.Types.Dwell DwellTime { get; set; }
        JobType CurrentJobType { get; }
        bool IsSelectedForAcquisition { get; set; }
        ISemMeaSettingsCheckable MeaSettings { get; }
        IProcessingParameters ProcessingParameters { get; }
        IReducedAreaParameters ReducedAreaParameters { get; }
        NotifyingList<IAutofunctionDefinition> AutofunctionsDefinitions { get; }
        IVsAcquisitionParameters VsAcquisitionParameters { get; }
        /// <summary>The centre of the first tile on the stage, in meters.</summary>
        Rendario.Types.PointD Tile00Center { get; set; }
    }

    /// <summary>The energy levels of a multi-energy acquisition.</summary>
    public interface ISemMeaSettingsCheckable
    {
        IList<ISemMeaEnergyLevel> UsedEnergyLevels { get; }
        /// <summary>All the layer's levels, those not used too.</summary>
        IList<ISemMeaEnergyLevel> EnergyLevels { get; }
        int NumberOfUsedEnergyLevels { get; }
        int ReferenceEnergyIndex { get; set; }
        /// <summary>The index of the reference level among the levels used.</summary>
        int UsedEnergiesReferenceEnergyIndex { get; }
        ISemMeaEnergyLevel ReferenceEnergyLevel { get; }
        int NumberOfEnergyLevels { get; set; }
        int ReferenceNumberOfFrames { get; set; }
        bool UseNumberOfFrames { get; set; }
        Rendario.Types.Volt StartingEnergy { get; set; }
        /// <summary>The depth between two levels, in meters.</summary>
        double OpticalSpacing { get; set; }
        Plugin.SEM.Model.Project.Material.IMaterial Material { get; set; }
        /// <summary>The levels that other layers give this one.</summary>
        IList<ISemMeaEnergyLevel> OtherUsedEnergies { get; }
        /// <summary>The levels of this layer's own.</summary>
        IList<ISemMeaEnergyLevel> LocalUsedEnergies { get; }
        string NumberOfFramesString { get; }
        /// <summary>The energy levels are the layer's own; else they are those of the referenced layer.</summary>
        bool IsCustom { get; }
        Guid? ReferencedTileLayerGuid { get; }
    }

    /// <summary>The processing state of a tile set's planes.</summary>
    public interface IProcessingParameters
    {
        /// <summary>The 3D viewer's precompute of this tile set is held back.</summary>
        bool AmiraPrecomputeSuspended { get; set; }
        ConcurrentDictionary<int, ISemPlaneInfo> PlaneInfos { get; }
        /// <summary>The planes are processed as soon as they are acquired.</summary>
        bool ProcessAfterAcquisition { get; set; }
        bool KeepIntermediateFolders { get; set; }
        bool PerformImageNormalization { get; set; }
        double ImageNormalizationClipping { get; set; }
        bool Deconvolution { get; set; }
        bool Registration { get; }
        string RegistrationTransformType { get; set; }
        bool Blending { get; set; }
        bool PreferLessExposedPixels { get; set; }

        void ResetProcessing(bool resetAmiraPrecompute);
        void ResetAcquisition();

        /// <summary>A plane left marked as being processed is no longer so: the work that was on it ended.</summary>
        void ConsolidateProcessing();
    }

    /// <summary>The processing state of one plane.</summary>
    public interface ISemPlaneInfo
    {
        int PlaneIndex { get; }
        bool IsDeleted { get; set; }
        bool IsProcessed { get; set; }
        bool IsBeingProcessed { get; set; }
    }

    /// <summary>The part of the field that is acquired, when only a part is.</summary>
    public interface IReducedAreaParameters
    {
        bool IsUsed { get; set; }
        IReducedAreaLoc Location { get; set; }
        /// <summary>The annotation layer that shows the area.</summary>
        Guid? ReducedAreaGuid { get; set; }
        /// <summary>The area keeps its share of the tile when the tile's field width changes.</summary>
        bool ResizeOnHFWChange { get; set; }
        bool MoveOnHFWChange { get; set; }
    }

    /// <summary>The beam mode, the quads and the drift corrections of a tile layer's acquisition.</summary>
    public interface IVsAcquisitionParameters
    {
        BeamMode? BeamMode { get; set; }
        bool UseBeamMode { get; set; }
        bool UseCustomBeamCurrent { get; set; }
        bool DriftCorrected { get; set; }
        int AcquireEveryNthCut { get; set; }
        DoublePair LongTermDriftCorrection { get; set; }
        BeamShiftXYCorrection LastOverviewCorrection { get; set; }
        IDictionary<Rendario.Pair<int>, BeamShiftXYCorrection> LastCorrections { get; }
        IList<IQuadDefinition> Quads { get; }
        IQuadDefinition ReferenceQuad { get; set; }
    }

    /// <summary>When an acquisition stops before all its tiles are taken.</summary>
    public interface IEarlyTerminationParameters
    {
        TimeSpan MaximumRunTime { get; set; }
        bool TerminateBasedOnTime { get; set; }
        bool MakeRectangularTileSet { get; set; }

        void CopyFrom(IEarlyTerminationParameters other);
    }

    /// <summary>How the focus is kept during an acquisition.</summary>
    public interface IFocusSettings
    {
        FocusStrategy CurrentFocusStrategy { get; set; }
        bool UseFocalPlane { get; set; }
        Rendario.Applications.Perseus.Base.Types.Position FixedFocusPosition { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length FixedFocusValue { get; set; }
        IFocusStackingData FocusStackingData { get; set; }
        IFocusInterpolationData FocusInterpolationData { get; set; }
    }

    public interface IFocusStackingData
    {
        bool IsFocusStackEnabled { get; set; }
        bool IsFocusStrategyOrAutoFocusSelected { get; set; }
        int NumberOfPlanes { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length TotalStackDepth { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length TopFocusPlane { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length BottomFocusPlane { get; set; }
    }

    public interface IFocusInterpolationData
    {
        Rendario.Applications.Perseus.Base.Types.Position StageLocation1 { get; set; }
        Rendario.Applications.Perseus.Base.Types.Position StageLocation2 { get; set; }
        Rendario.Applications.Perseus.Base.Types.Position StageLocation3 { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length WorkingDistance1 { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length WorkingDistance2 { get; set; }
        Rendario.Applications.Perseus.Base.Types.Length WorkingDistance3 { get; set; }
        bool AreValid { get; }
    }

    /// <summary>The tiles that an autofunction step runs on.</summary>
    public interface ISelectedTileList
    {
        Guid Guid { get; }
        IEnumerable<TileCoord> SelectedTiles { get; }
    }

    /// <summary>The serial block face job's settings: the cuts planned and done.</summary>
    public interface IVsJobSettings : INotifyPropertyChanged
    {
        int? NumberOfSlicesToPerform { get; }
        /// <summary>In meters.</summary>
        double SliceThickness { get; }
        /// <summary>The depth cut so far, in meters.</summary>
        double TotalDepthOfCuts { get; set; }
        /// <summary>The cuts and depth since the user last reset them, in meters.</summary>
        int UserNumberOfSlicesPerformed { get; set; }
        double UserDepthOfCuts { get; set; }
        int TotalNumberOfSlicesPerformed { get; set; }
        int CurrentSliceInSBFIJob { get; set; }
        /// <summary>Where the sample's feed stood at the last cut, in meters.</summary>
        double FeedLastCuttingPosition { get; set; }
        bool IsProcessingSuspended { get; set; }
        /// <summary>Brief alignments after every M cuts, after every N minutes.</summary>
        bool AlignAfterMSlices { get; }
        int MSlices { get; }
        bool AlignAfterNMinutes { get; }
        int NMinutes { get; }
        /// <summary>The surface is checked for debris after each cut.</summary>
        bool CheckDebrisAfterCut { get; }
        /// <summary>The knife's positions and its speed while cutting, in meters and meters per second.</summary>
        double KnifeBeforeSlice { get; set; }
        double KnifeAfterSlice { get; set; }
        double KnifeParkPosition { get; set; }
        /// <summary>The knife's position in the middle of the camera's view, in meters.</summary>
        double KnifeCameraCenter { get; set; }
        IPolishingParameters PolishingParameters { get; }
        double CuttingVelocity { get; }
    }

    /// <summary>The polishing of the block face: cuts without acquisition, an image now and then.</summary>
    public interface IPolishingParameters
    {
        /// <summary>In meters per second.</summary>
        double CuttingVelocity { get; set; }
        int NumberOfSlices { get; set; }
        /// <summary>In meters.</summary>
        double SliceThickness { get; set; }
        bool TakeImage { get; set; }
        int TakeImageEveryNSlices { get; set; }
    }

    /// <summary>One energy level of a multi-energy acquisition: the beam and the optics it is taken with.</summary>
    public interface ISemMeaEnergyLevel
    {
        Rendario.Types.Volt BeamHighVoltage { get; set; }
        Rendario.Types.Ampere BeamCurrent { get; set; }
        int NumberOfFrames { get; set; }
        Rendario.Types.Length Depth { get; }
        ISemMeaEnergyLevelOptics SemMeaEnergyLevelOptics { get; }
        /// <summary>The autofunctions' outcomes when the level was last aligned.</summary>
        Dictionary<AutoFunctionInfo, AutofunctionResult> SemMeaAligningResults { get; set; }
    }

    /// <summary>The optics of an energy level, each value set only where it differs from the microscope's.</summary>
    public interface ISemMeaEnergyLevelOptics
    {
        double? WorkingDistance { get; set; }
        double? Gain { get; set; }
        double? Offset { get; set; }
        DoublePair Stigmator { get; set; }
        DoublePair SourceTilt { get; set; }
        DoublePair LensAlignment { get; set; }
        DoublePair StigmatorCenteringX { get; set; }
        DoublePair StigmatorCenteringY { get; set; }
        DoublePair PositionShift { get; set; }

        AbsoluteOpticalSettings CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(double scanRotationDegrees, bool includePositionShift);
    }

    /// <summary>One of the four quads of the microscope's user interface and its detector.</summary>
    public interface IQuadDefinition
    {
        int QuadIndex { get; }
        bool Enabled { get; set; }
        Detector Detector { get; set; }
    }

    /// <summary>The limits that the microscope sets on a SEM tile layer's parameters.</summary>
    public interface ISemTileLayerLimits : ITileLayerLimits, INotifyPropertyChanged, IDisposable
    {
    }

    /// <summary>Sets the acquisition parameters on the microscope.</summary>
    public interface IAcquisitionManager
    {
        void SetSemBeamSettings(ISemAcquisitionParameters semAcquisitionParameters);
        void SetSemImageAcquisitionSettings(ISemAcquisitionParameters semAcquisitionParameters, ITileLayer tileLayer, ISemMeaEnergyLevel energyLevelSettings);
        void SetBasicEnergySettings(BeamType beamType, ISemMeaEnergyLevel settings, AbsoluteOpticalSettings opticalSettings);
        void SetSemEnergyLevelOpticalSettings(AbsoluteOpticalSettings opticalSettings, BeamType beamType, int quadIndex);
    }

    /// <summary>The project's job type and its changes.</summary>
    public interface IJobTypeService
    {
        event EventHandler JobTypeChanging;
        event EventHandler JobTypeChanged;

        JobType JobType { get; set; }

        /// <summary>Hands over the job list and the serial block face job manager that a change of job type reaches.</summary>
        void Bind(ISemTileLayerListService semTileLayerListService, ISbfiJobManager sbfiJobManager);

        /// <summary>Rewrites the layer's parameters for the job type.</summary>
        void UpdateTileLayerToJobType(ITileLayer tileLayer, JobType jobType, bool isJobTypeChanging);
    }
}
