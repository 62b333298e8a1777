namespace Plugin.SEM.Model.Project
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Maps.Plugins.Interfaces;
    using Plugin.SEM.Infrastructure.Shared;
    using Plugin.SEM.Interfaces;
    using Plugin.SEM.Interfaces.DataStructures;
    using Plugin.SEM.Interfaces.Enums;
    using Plugin.SEM.Model.Project.Material;
    using Rendario.Applications.Perseus.Plugin.SEM.Datastructures.Enums.Acquisition;
    using Rendario.Applications.SAL;
    using Rendario.Common.Metadata;
    using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
    using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;

    /// <summary>
    /// The acquisition parameters of one SEM tile layer: the beam, the scan, the energy levels, the
    /// quads and their detectors, and the focus.
    /// </summary>
    public class SemAcquisitionParameters : SerializableBase, ISemAcquisitionParameters, IAcquisitionParameters
    {
        public BeamType BeamType { get => Get() ?? BeamType.Electron; set => Set(value); }
        public JobType CurrentJobType { get => Get() ?? JobType.Mea; set => Set(value); }
        public AcquisitionType AcquisitionType { get => Get() ?? AcquisitionType.Standard; set => Set(value); }
        public Rendario.Types.Length Hfw { get => Get(); set => Set(value); }
        public ScanResolution ScanResolution { get => Get() ?? new ScanResolution(1536, 1024); set => Set(value); }
        public Rendario.Types.Dwell DwellTime { get => Get(); set => Set(value); }
        public uint LineIntegration { get => Get() ?? 1u; set => Set(value); }
        public uint ScanInterlacing { get => Get() ?? 1u; set => Set(value); }
        public bool IsSelectedForAcquisition { get => Get() ?? false; set => Set(value); }
        public int OrderInAcquisition { get => Get() ?? 0; set => Set(value); }
        public bool IsUsedInDebrisAnalysis { get => Get() ?? false; set => Set(value); }
        /// <summary>The chamber vacuum that a template is meant for.</summary>
        public global::Plugin.SEM.Datastructures.Enums.VacuumMode TemplateVacuumMode { get => Get() ?? global::Plugin.SEM.Datastructures.Enums.VacuumMode.Unknown; set => Set(value); }

        /// <summary>The tiles of a mask that are acquired.</summary>
        public bool MaskSelected { get => Get() ?? false; set => Set(value); }

        /// <summary>The parts are held through the store, so that a change inside one is told as its path.</summary>
        public SemAcquisitionParameters()
        {
            MeaSettings = new SemMeaSettings();
            ProcessingParameters = new ProcessingParameters();
            ReducedAreaParameters = new ReducedAreaParameters();
            VsAcquisitionParameters = new VsAcquisitionParameters();
            FocusSettings = new FocusSettings();
            EarlyTerminationParameters = new EarlyTerminationParameters();
        }

        public SemMeaSettings MeaSettings { get => Get(); set => Set(value); }
        ISemMeaSettingsCheckable ISemAcquisitionParameters.MeaSettings => MeaSettings;
        public IProcessingParameters ProcessingParameters { get => Get(); set => Set(value); }
        public IReducedAreaParameters ReducedAreaParameters { get => Get(); set => Set(value); }
        public NotifyingList<IAutofunctionDefinition> AutofunctionsDefinitions { get; } = new NotifyingList<IAutofunctionDefinition>();
        public NotifyingList<ISelectedTileList> AutofunctionSelectedTilesLists { get; } = new NotifyingList<ISelectedTileList>();
        public Rendario.Types.PointD Tile00Center { get => Get() ?? default(Rendario.Types.PointD); set => Set(value); }
        public VsAcquisitionParameters VsAcquisitionParameters { get => Get(); set => Set(value); }
        IVsAcquisitionParameters ISemAcquisitionParameters.VsAcquisitionParameters => VsAcquisitionParameters;
        public FocusSettings FocusSettings { get => Get(); set => Set(value); }
        public IEarlyTerminationParameters EarlyTerminationParameters { get => Get(); set => Set(value); }
    }

    /// <summary>The energy levels of a multi-energy acquisition and its frames.</summary>
    public class SemMeaSettings : BindableBase, ISemMeaSettingsCheckable
    {
        IList<ISemMeaEnergyLevel> usedEnergyLevels;

        public int NumberOfEnergyLevels { get => Get() ?? 1; set => Set(value); }
        public bool UseNumberOfFrames { get => Get() ?? false; set => Set(value); }
        /// <summary>The beam's landing energy of the first level.</summary>
        public Rendario.Types.Volt StartingEnergy { get => Get(); set => Set(value); }
        /// <summary>The depth between two levels, in meters.</summary>
        public double OpticalSpacing { get => Get() ?? 0.0; set => Set(value); }
        public IMaterial Material { get => Get(); set => Set(value); }
        public string NumberOfFramesString { get => Get(); set => Set(value); }
        public int ReferenceNumberOfFrames { get => Get() ?? 1; set => Set(value); }
        public bool IsCustom { get => Get() ?? true; set => Set(value); }
        public Guid? ReferencedTileLayerGuid { get => Get(); set => Set(value); }

        /// <summary>The energy levels become the layer's own, no longer those of the referenced layer.</summary>
        public void SwitchMeaSettingsToCustom() => IsCustom = true;
        public ISemMeaEnergyLevel ReferenceEnergyLevel { get; set; } = new SemMeaEnergyLevel();

        /// <summary>The levels taken, ordered by depth; the reference level alone until they are set.</summary>
        public IList<ISemMeaEnergyLevel> UsedEnergyLevels
        {
            get => usedEnergyLevels ?? new List<ISemMeaEnergyLevel> { ReferenceEnergyLevel };
            set => usedEnergyLevels = value;
        }

        public int NumberOfUsedEnergyLevels => UsedEnergyLevels.Count;
        public IList<ISemMeaEnergyLevel> OtherUsedEnergies { get; } = new List<ISemMeaEnergyLevel>();
        public IList<ISemMeaEnergyLevel> LocalUsedEnergies { get; } = new List<ISemMeaEnergyLevel>();

        /// <summary>The index of the level shown while the tile set is acquired.</summary>
        public int ReferenceEnergyIndex { get => Get() ?? 0; set => Set(value); }
    }

    /// <summary>The processing state of a tile set's planes.</summary>
    public class ProcessingParameters : BindableBase, IProcessingParameters
    {
        public bool ProcessAfterAcquisition { get => Get() ?? false; set => Set(value); }
        public bool AmiraPrecomputeSuspended { get => Get() ?? false; set => Set(value); }
        public bool KeepIntermediateFolders { get => Get() ?? false; set => Set(value); }
        public bool PerformImageNormalization { get => Get() ?? false; set => Set(value); }
        /// <summary>The share of the darkest and brightest pixels clipped by the normalization.</summary>
        public double ImageNormalizationClipping { get => Get() ?? 0.0; set => Set(value); }
        public bool Deconvolution { get => Get() ?? false; set => Set(value); }
        public string RegistrationTransformType { get => Get(); set => Set(value); }
        public bool Blending { get => Get() ?? false; set => Set(value); }
        public bool PreferLessExposedPixels { get => Get() ?? false; set => Set(value); }
        public ConcurrentDictionary<int, ISemPlaneInfo> PlaneInfos { get; } = new ConcurrentDictionary<int, ISemPlaneInfo>();
    }

    /// <summary>The part of the field that is acquired, when only a part is.</summary>
    public class ReducedAreaParameters : BindableBase, IReducedAreaParameters
    {
        public ReducedAreaParameters()
        {
            Location = new ReducedAreaLoc(0, 0, 1, 1);
        }

        public bool IsUsed { get => Get() ?? false; set => Set(value); }
        public IReducedAreaLoc Location { get => Get(); set => Set(value); }
        public Guid? ReducedAreaGuid { get => Get(); set => Set(value); }
        public bool ResizeOnHFWChange { get => Get() ?? true; set => Set(value); }
        public bool MoveOnHFWChange { get => Get() ?? true; set => Set(value); }
    }

    /// <summary>When an acquisition stops before all its tiles are taken.</summary>
    public class EarlyTerminationParameters : BindableBase, IEarlyTerminationParameters
    {
        public TimeSpan MaximumRunTime { get => Get() ?? TimeSpan.Zero; set => Set(value); }
        public bool TerminateBasedOnTime { get => Get() ?? false; set => Set(value); }
        public bool MakeRectangularTileSet { get => Get() ?? false; set => Set(value); }

        public void CopyFrom(IEarlyTerminationParameters other)
        {
            MaximumRunTime = other.MaximumRunTime;
            TerminateBasedOnTime = other.TerminateBasedOnTime;
            MakeRectangularTileSet = other.MakeRectangularTileSet;
        }
    }

    /// <summary>The tiles that an autofunction step runs on.</summary>
    public class SelectedTileList : ISelectedTileList
    {
        public Guid Guid { get; set; } = Guid.NewGuid();

        public void CopyFrom(ISelectedTileList other) => Guid = other.Guid;
    }

    public class SemMeaEnergyLevel : ISemMeaEnergyLevel
    {
        public Rendario.Types.Volt BeamHighVoltage { get; set; } = new Rendario.Types.Volt(5000, Rendario.Types.VoltUnit.Volts);
        public Rendario.Types.Ampere BeamCurrent { get; set; } = new Rendario.Types.Ampere(100e-12, Rendario.Types.AmpereUnit.Ampere);
        public int NumberOfFrames { get; set; } = 1;
        public Rendario.Types.Length Depth { get; set; } = new Rendario.Types.Length(0);
        public ISemMeaEnergyLevelOptics SemMeaEnergyLevelOptics { get; } = new SemMeaEnergyLevelOptics();
    }

    public class SemMeaEnergyLevelOptics : ISemMeaEnergyLevelOptics
    {
        public double? WorkingDistance { get; set; }
        public double? Gain { get; set; }
        public double? Offset { get; set; }
        public DoublePair Stigmator { get; set; }
        public DoublePair SourceTilt { get; set; }
        public DoublePair LensAlignment { get; set; }
        public DoublePair StigmatorCenteringX { get; set; }
        public DoublePair StigmatorCenteringY { get; set; }
        public DoublePair PositionShift { get; set; }

        /// <summary>
        /// The optics as absolute settings. The position shift is along the sample, so it is turned
        /// by the scan rotation into a shift of the image.
        /// </summary>
        public AbsoluteOpticalSettings CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(double scanRotationDegrees, bool includePositionShift)
        {
            var settings = new AbsoluteOpticalSettings
            {
                WD = WorkingDistance,
                Contrast = Gain,
                Brightness = Offset,
                Stigmator = Stigmator,
                SourceTilt = SourceTilt,
                LensAlign = LensAlignment,
                StigmatorCenteringX = StigmatorCenteringX,
                StigmatorCenteringY = StigmatorCenteringY
            };
            if (includePositionShift && PositionShift != null)
            {
                double angle = scanRotationDegrees * Math.PI / 180;
                settings.ImageShift = new BeamShiftXYCorrection(
                    PositionShift.X * Math.Cos(angle) + PositionShift.Y * Math.Sin(angle),
                    -PositionShift.X * Math.Sin(angle) + PositionShift.Y * Math.Cos(angle));
            }
            return settings;
        }
    }

    /// <summary>
    /// The beam mode and the quads a tile layer is acquired with, and the drift corrections of the
    /// serial block face job.
    /// </summary>
    public class VsAcquisitionParameters : BindableBase, IVsAcquisitionParameters
    {
        public VsAcquisitionParameters()
        {
            LongTermDriftCorrection = new DoublePair(0, 0);
            LastOverviewCorrection = new BeamShiftXYCorrection(0, 0);
        }

        public BeamMode? BeamMode { get => Get(); set => Set(value); }
        public bool UseBeamMode { get => Get() ?? false; set => Set(value); }
        public bool UseCustomBeamCurrent { get => Get() ?? false; set => Set(value); }
        public bool DriftCorrected { get => Get() ?? false; set => Set(value); }
        /// <summary>Acquire at every n-th cut only.</summary>
        public int AcquireEveryNthCut { get => Get() ?? 1; set => Set(value); }
        public DoublePair LongTermDriftCorrection { get => Get(); set => Set(value); }
        public BeamShiftXYCorrection LastOverviewCorrection { get => Get(); set => Set(value); }
        /// <summary>The last correction of each tile, by its column and row.</summary>
        public IDictionary<Rendario.Pair<int>, BeamShiftXYCorrection> LastCorrections { get; } = new Dictionary<Rendario.Pair<int>, BeamShiftXYCorrection>();
        public IList<IQuadDefinition> Quads { get; } = Enumerable.Range(1, 4).Select(i => (IQuadDefinition)new QuadDefinition { QuadIndex = i, Enabled = i == 1 }).ToList();
        /// <summary>The quad whose detector the tile set's images are shown with; the first enabled one until set.</summary>
        public IQuadDefinition ReferenceQuad { get => Get() ?? Quads.First(q => q.Enabled); set => Set(value); }

        /// <summary>Takes the other parameters' quads: which are on and their detectors.</summary>
        public void CopyQuadsFrom(IVsAcquisitionParameters other)
        {
            for (int i = 0; i < Quads.Count; i++)
            {
                Quads[i] = new QuadDefinition { QuadIndex = other.Quads[i].QuadIndex, Enabled = other.Quads[i].Enabled, Detector = other.Quads[i].Detector };
            }
        }

        public void CopyFrom(IVsAcquisitionParameters other)
        {
            BeamMode = other.BeamMode;
            UseBeamMode = other.UseBeamMode;
            UseCustomBeamCurrent = other.UseCustomBeamCurrent;
            DriftCorrected = other.DriftCorrected;
            AcquireEveryNthCut = other.AcquireEveryNthCut;
            LongTermDriftCorrection = new DoublePair(other.LongTermDriftCorrection);
            LastOverviewCorrection = new BeamShiftXYCorrection(other.LastOverviewCorrection);
            CopyQuadsFrom(other);
        }
    }

    public class QuadDefinition : IQuadDefinition
    {
        public int QuadIndex { get; set; }
        public bool Enabled { get; set; }
        public Detector Detector { get; set; }
    }

    /// <summary>How the focus is kept during an acquisition.</summary>
    public class FocusSettings : BindableBase, IFocusSettings
    {
        public FocusSettings()
        {
            FocusStackingData = new FocusStackingData();
            FocusInterpolationData = new FocusInterpolationData();
        }

        public FocusStrategy CurrentFocusStrategy { get => Get() ?? FocusStrategy.FixedFocus; set => Set(value); }
        public bool UseFocalPlane { get => Get() ?? false; set => Set(value); }
        public BasePosition FixedFocusPosition { get => Get(); set => Set(value); }
        public BaseLength FixedFocusValue { get => Get() ?? BaseLength.Empty; set => Set(value); }
        public IFocusStackingData FocusStackingData { get => Get(); set => Set(value); }
        public IFocusInterpolationData FocusInterpolationData { get => Get(); set => Set(value); }
    }

    /// <summary>Each tile taken at several focus planes.</summary>
    public class FocusStackingData : BindableBase, IFocusStackingData
    {
        public bool IsFocusStackEnabled { get => Get() ?? false; set => Set(value); }
        public bool IsFocusStrategyOrAutoFocusSelected { get => Get() ?? false; set => Set(value); }
        public int NumberOfPlanes { get => Get() ?? 2; set => Set(value); }
        public BaseLength TotalStackDepth { get => Get() ?? BaseLength.Empty; set => Set(value); }
        public BaseLength TopFocusPlane { get => Get() ?? BaseLength.Empty; set => Set(value); }
        public BaseLength BottomFocusPlane { get => Get() ?? BaseLength.Empty; set => Set(value); }
    }

    /// <summary>Three stage positions and their working distances, between which the focus is interpolated.</summary>
    public class FocusInterpolationData : BindableBase, IFocusInterpolationData
    {
        public BasePosition StageLocation1 { get => Get(); set => Set(value); }
        public BasePosition StageLocation2 { get => Get(); set => Set(value); }
        public BasePosition StageLocation3 { get => Get(); set => Set(value); }
        public BaseLength WorkingDistance1 { get => Get() ?? BaseLength.Empty; set => Set(value); }
        public BaseLength WorkingDistance2 { get => Get() ?? BaseLength.Empty; set => Set(value); }
        public BaseLength WorkingDistance3 { get => Get() ?? BaseLength.Empty; set => Set(value); }
    }

    /// <summary>The electron beam modes of the microscope and the name of the current one.</summary>
    public class BeamModes : IBeamModes
    {
        public BeamModes(string currentBeamModeName, IList<IBeamModeDescription> modes)
        {
            CurrentBeamModeName = currentBeamModeName;
            Modes = modes;
        }

        public string CurrentBeamModeName { get; }
        public IList<IBeamModeDescription> Modes { get; }
    }
}
