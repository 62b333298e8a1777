namespace Plugin.SEM.Model.Project
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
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
    [KnownType(typeof(SemMeaEnergyLevel))]
    [KnownType(typeof(SemMeaEnergyLevelOptics))]
    [KnownType(typeof(ProcessingParameters))]
    [KnownType(typeof(ReducedAreaParameters))]
    [KnownType(typeof(ReducedAreaLoc))]
    [KnownType(typeof(EarlyTerminationParameters))]
    [KnownType(typeof(SelectedTileList))]
    [KnownType(typeof(QuadDefinition))]
    [KnownType(typeof(FocusStackingData))]
    [KnownType(typeof(FocusInterpolationData))]
    [KnownType(typeof(AutofunctionDefinition))]
    [KnownType(typeof(AutofunctionDescription))]
    [KnownType(typeof(Material.Material))]
    [KnownType(typeof(AutoFunctionLibrarySem.Interfaces.Settings.Settings))]
    [KnownType(typeof(global::Plugin.SEM.Autofunctions.PositionAlignmentSettings))]
    [DataContract]
    public class SemAcquisitionParameters : SerializableBase, ISemAcquisitionParameters, IAcquisitionParameters
    {
        [DataMember]
        public BeamType BeamType { get => Get() ?? BeamType.Electron; set => Set(value); }
        [DataMember]
        public JobType CurrentJobType { get => Get() ?? JobType.Mea; set => Set(value); }
        [DataMember]
        public AcquisitionType AcquisitionType { get => Get() ?? AcquisitionType.Standard; set => Set(value); }
        [DataMember]
        public Rendario.Types.Length Hfw { get => Get(); set => Set(value); }
        [DataMember]
        public ScanResolution ScanResolution { get => Get() ?? new ScanResolution(1536, 1024); set => Set(value); }
        [DataMember]
        public Rendario.Types.Dwell DwellTime { get => Get(); set => Set(value); }
        [DataMember]
        public uint LineIntegration { get => Get() ?? 1u; set => Set(value); }
        [DataMember]
        public uint ScanInterlacing { get => Get() ?? 1u; set => Set(value); }
        [DataMember]
        public bool IsSelectedForAcquisition { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public int OrderInAcquisition { get => Get() ?? 0; set => Set(value); }
        [DataMember]
        public bool IsUsedInDebrisAnalysis { get => Get() ?? false; set => Set(value); }
        /// <summary>The chamber vacuum that a template is meant for.</summary>
        [DataMember]
        public global::Plugin.SEM.Datastructures.Enums.VacuumMode TemplateVacuumMode { get => Get() ?? global::Plugin.SEM.Datastructures.Enums.VacuumMode.Unknown; set => Set(value); }

        public bool IsFocusStackEnabled => FocusSettings.FocusStackingData.IsFocusStackEnabled;

        /// <summary>The tile set is the host's own (e.g. a light microscope image), not acquired with the SEM.</summary>
        [DataMember]
        public bool IsMapsTileset { get => Get() ?? false; set => Set(value); }

        /// <summary>The microscope's field width is the layer's times this.</summary>
        [DataMember]
        public double HfwCorrectionMultiplier { get => Get() ?? 1.0; set => Set(value); }

        /// <summary>In degrees, added to the layer's scan rotation on the microscope.</summary>
        [DataMember]
        public double ScanRotationCorrectionOffset { get => Get() ?? 0.0; set => Set(value); }

        /// <summary>Forgets what the acquisition left: the planes, their processing and the drift corrections found.</summary>
        public void ResetAcquisition()
        {
            ProcessingParameters.ResetProcessing(true);
            VsAcquisitionParameters.LastCorrections.Clear();
            VsAcquisitionParameters.LastOverviewCorrection = new BeamShiftXYCorrection(0, 0);
            VsAcquisitionParameters.LongTermDriftCorrection = new DoublePair(0, 0);
        }

        /// <summary>The tiles of a mask that are acquired.</summary>
        [DataMember]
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

        [DataMember]
        public SemMeaSettings MeaSettings { get => Get(); set => Set(value); }
        ISemMeaSettingsCheckable ISemAcquisitionParameters.MeaSettings => MeaSettings;
        [DataMember]
        public IProcessingParameters ProcessingParameters { get => Get(); set => Set(value); }
        [DataMember]
        public IReducedAreaParameters ReducedAreaParameters { get => Get(); set => Set(value); }
        [DataMember]
        public NotifyingList<IAutofunctionDefinition> AutofunctionsDefinitions { get; private set; } = new NotifyingList<IAutofunctionDefinition>();
        [DataMember]
        public NotifyingList<ISelectedTileList> AutofunctionSelectedTilesLists { get; private set; } = new NotifyingList<ISelectedTileList>();
        [DataMember]
        public Rendario.Types.PointD Tile00Center { get => Get() ?? default(Rendario.Types.PointD); set => Set(value); }
        [DataMember]
        public VsAcquisitionParameters VsAcquisitionParameters { get => Get(); set => Set(value); }
        IVsAcquisitionParameters ISemAcquisitionParameters.VsAcquisitionParameters => VsAcquisitionParameters;
        [DataMember]
        public FocusSettings FocusSettings { get => Get(); set => Set(value); }
        [DataMember]
        public IEarlyTerminationParameters EarlyTerminationParameters { get => Get(); set => Set(value); }

        /// <summary>
        /// Takes a deep copy of the other parameters, as its data contract gives it, and tells each
        /// change; a value the other has not set goes back to its default.
        /// </summary>
        public void CopyFrom(SemAcquisitionParameters source)
        {
            SemAcquisitionParameters copy;
            var serializer = new DataContractSerializer(typeof(SemAcquisitionParameters));
            using (var stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, source);
                stream.Position = 0;
                copy = (SemAcquisitionParameters)serializer.ReadObject(stream);
            }
            CopyValuesFrom(copy);
            AutofunctionsDefinitions.Clear();
            AutofunctionsDefinitions.AddRange(copy.AutofunctionsDefinitions);
            AutofunctionSelectedTilesLists.Clear();
            AutofunctionSelectedTilesLists.AddRange(copy.AutofunctionSelectedTilesLists);
        }

        /// <summary>Every value goes back to its default.</summary>
        public void Clear() => CopyFrom(new SemAcquisitionParameters());
    }

    /// <summary>The energy levels of a multi-energy acquisition and its frames.</summary>
    [DataContract]
    public class SemMeaSettings : BindableBase, ISemMeaSettingsCheckable
    {
        IList<ISemMeaEnergyLevel> usedEnergyLevels;

        [DataMember]
        public int NumberOfEnergyLevels { get => Get() ?? 1; set => Set(value); }
        [DataMember]
        public bool UseNumberOfFrames { get => Get() ?? false; set => Set(value); }
        /// <summary>The beam's landing energy of the first level.</summary>
        [DataMember]
        public Rendario.Types.Volt StartingEnergy { get => Get(); set => Set(value); }
        /// <summary>The depth between two levels, in meters.</summary>
        [DataMember]
        public double OpticalSpacing { get => Get() ?? 0.0; set => Set(value); }
        [DataMember]
        public IMaterial Material { get => Get() ?? new Material.Material(); set => Set(value); }
        [DataMember]
        public string NumberOfFramesString { get => Get(); set => Set(value); }
        [DataMember]
        public int ReferenceNumberOfFrames { get => Get() ?? 1; set => Set(value); }
        [DataMember]
        public bool IsCustom { get => Get() ?? true; set => Set(value); }
        [DataMember]
        public Guid? ReferencedTileLayerGuid { get => Get(); set => Set(value); }

        /// <summary>The energy levels become the layer's own, no longer those of the referenced layer.</summary>
        public void SwitchMeaSettingsToCustom() => IsCustom = true;
        [DataMember]
        public ISemMeaEnergyLevel ReferenceEnergyLevel { get; set; } = new SemMeaEnergyLevel();

        /// <summary>The levels taken, ordered by depth; the reference level alone until they are set.</summary>
        [DataMember]
        public IList<ISemMeaEnergyLevel> UsedEnergyLevels
        {
            get => usedEnergyLevels ?? new List<ISemMeaEnergyLevel> { ReferenceEnergyLevel };
            set => usedEnergyLevels = value;
        }

        public int NumberOfUsedEnergyLevels => UsedEnergyLevels.Count;

        /// <summary>All the layer's levels, those not used too; the used ones until they are set.</summary>
        [DataMember]
        public IList<ISemMeaEnergyLevel> EnergyLevels
        {
            get => energyLevels ?? UsedEnergyLevels;
            set => energyLevels = value;
        }

        IList<ISemMeaEnergyLevel> energyLevels;
        private List<ISemMeaEnergyLevel> otherUsedEnergies, localUsedEnergies;
        public IList<ISemMeaEnergyLevel> OtherUsedEnergies => otherUsedEnergies ?? (otherUsedEnergies = new List<ISemMeaEnergyLevel>());
        public IList<ISemMeaEnergyLevel> LocalUsedEnergies => localUsedEnergies ?? (localUsedEnergies = new List<ISemMeaEnergyLevel>());

        /// <summary>The index of the level shown while the tile set is acquired.</summary>
        [DataMember]
        public int ReferenceEnergyIndex { get => Get() ?? 0; set => Set(value); }

        public int UsedEnergiesReferenceEnergyIndex =>
            ReferenceEnergyIndex < EnergyLevels.Count ? Math.Max(0, UsedEnergyLevels.IndexOf(EnergyLevels[ReferenceEnergyIndex])) : 0;
    }

    /// <summary>The processing state of an acquired plane, and whether it is to be processed, for the 3D viewer too.</summary>
    public class SemPlaneInfo : ISemPlaneInfo
    {
        public SemPlaneInfo(int planeIndex, bool needsProcessing, bool needsAmiraProcessing)
        {
            PlaneIndex = planeIndex;
            NeedsProcessing = needsProcessing;
            NeedsAmiraProcessing = needsAmiraProcessing;
        }

        public int PlaneIndex { get; }
        public bool NeedsProcessing { get; set; }
        public bool NeedsAmiraProcessing { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsProcessed { get; set; }
        public bool IsBeingProcessed { get; set; }
    }

    /// <summary>The processing state of a tile set's planes.</summary>
    [DataContract]
    public class ProcessingParameters : BindableBase, IProcessingParameters
    {
        [DataMember]
        public bool ProcessAfterAcquisition { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool AmiraPrecomputeSuspended { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool KeepIntermediateFolders { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool PerformImageNormalization { get => Get() ?? false; set => Set(value); }
        /// <summary>The share of the darkest and brightest pixels clipped by the normalization.</summary>
        [DataMember]
        public double ImageNormalizationClipping { get => Get() ?? 0.0; set => Set(value); }
        [DataMember]
        public bool Deconvolution { get => Get() ?? false; set => Set(value); }
        /// <summary>The planes of a stack are registered to each other when a transform type is chosen.</summary>
        public bool Registration => !string.IsNullOrEmpty(RegistrationTransformType);
        [DataMember]
        public string RegistrationTransformType { get => Get(); set => Set(value); }
        [DataMember]
        public bool Blending { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool PreferLessExposedPixels { get => Get() ?? false; set => Set(value); }

        public void ConsolidateProcessing()
        {
            foreach (var plane in PlaneInfos.Values)
            {
                plane.IsBeingProcessed = false;
            }
        }

        /// <summary>Forgets the processing state of every plane; with the 3D viewer's precompute, it is no longer held back.</summary>
        public void ResetProcessing(bool resetAmiraPrecompute)
        {
            PlaneInfos.Clear();
            if (resetAmiraPrecompute)
            {
                AmiraPrecomputeSuspended = false;
            }
        }
        /// <summary>Forgets the planes acquired.</summary>
        public void ResetAcquisition() => PlaneInfos.Clear();

        private ConcurrentDictionary<int, ISemPlaneInfo> planeInfos;

        /// <summary>The processing state of each plane, which is not stored with the parameters.</summary>
        public ConcurrentDictionary<int, ISemPlaneInfo> PlaneInfos => planeInfos ?? (planeInfos = new ConcurrentDictionary<int, ISemPlaneInfo>());
    }

    /// <summary>The part of the field that is acquired, when only a part is.</summary>
    [DataContract]
    public class ReducedAreaParameters : BindableBase, IReducedAreaParameters
    {
        public ReducedAreaParameters()
        {
            Location = new ReducedAreaLoc(0, 0, 1, 1);
        }

        [DataMember]
        public bool IsUsed { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public IReducedAreaLoc Location { get => Get(); set => Set(value); }
        [DataMember]
        public Guid? ReducedAreaGuid { get => Get(); set => Set(value); }
        [DataMember]
        public bool ResizeOnHFWChange { get => Get() ?? true; set => Set(value); }
        [DataMember]
        public bool MoveOnHFWChange { get => Get() ?? true; set => Set(value); }
    }

    /// <summary>When an acquisition stops before all its tiles are taken.</summary>
    [DataContract]
    public class EarlyTerminationParameters : BindableBase, IEarlyTerminationParameters
    {
        [DataMember]
        public TimeSpan MaximumRunTime { get => Get() ?? TimeSpan.Zero; set => Set(value); }
        [DataMember]
        public bool TerminateBasedOnTime { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool MakeRectangularTileSet { get => Get() ?? false; set => Set(value); }

        public void CopyFrom(IEarlyTerminationParameters other)
        {
            MaximumRunTime = other.MaximumRunTime;
            TerminateBasedOnTime = other.TerminateBasedOnTime;
            MakeRectangularTileSet = other.MakeRectangularTileSet;
        }
    }

    /// <summary>The tiles that an autofunction step runs on.</summary>
    [DataContract]
    public class SelectedTileList : ISelectedTileList
    {
        [DataMember]
        public Guid Guid { get; set; } = Guid.NewGuid();

        [DataMember]
        public List<TileCoord> SelectedTiles { get; set; } = new List<TileCoord>();

        IEnumerable<TileCoord> ISelectedTileList.SelectedTiles => SelectedTiles;

        public void CopyFrom(ISelectedTileList other)
        {
            Guid = other.Guid;
            SelectedTiles = other.SelectedTiles.ToList();
        }
    }

    [DataContract]
    public class SemMeaEnergyLevel : ISemMeaEnergyLevel
    {
        public SemMeaEnergyLevel()
        {
        }

        public SemMeaEnergyLevel(double beamHighVoltage_V, double beamCurrent_A)
        {
            BeamHighVoltage = new Rendario.Types.Volt(beamHighVoltage_V, Rendario.Types.VoltUnit.Volts);
            BeamCurrent = new Rendario.Types.Ampere(beamCurrent_A, Rendario.Types.AmpereUnit.Ampere);
        }

        [DataMember]
        public Rendario.Types.Volt BeamHighVoltage { get; set; } = new Rendario.Types.Volt(5000, Rendario.Types.VoltUnit.Volts);
        [DataMember]
        public Rendario.Types.Ampere BeamCurrent { get; set; } = new Rendario.Types.Ampere(100e-12, Rendario.Types.AmpereUnit.Ampere);
        [DataMember]
        public int NumberOfFrames { get; set; } = 1;
        [DataMember]
        public Rendario.Types.Length Depth { get; set; } = new Rendario.Types.Length(0);
        [DataMember]
        public ISemMeaEnergyLevelOptics SemMeaEnergyLevelOptics { get; private set; } = new SemMeaEnergyLevelOptics();
        public Dictionary<AutoFunctionInfo, AutofunctionResult> SemMeaAligningResults { get; set; }
    }

    [DataContract]
    public class SemMeaEnergyLevelOptics : ISemMeaEnergyLevelOptics
    {
        [DataMember]
        public double? WorkingDistance { get; set; }
        [DataMember]
        public double? Gain { get; set; }
        [DataMember]
        public double? Offset { get; set; }
        [DataMember]
        public DoublePair Stigmator { get; set; }
        [DataMember]
        public DoublePair SourceTilt { get; set; }
        [DataMember]
        public DoublePair LensAlignment { get; set; }
        [DataMember]
        public DoublePair StigmatorCenteringX { get; set; }
        [DataMember]
        public DoublePair StigmatorCenteringY { get; set; }
        [DataMember]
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
                settings.ImageShift = new StageXYCorrection(PositionShift.X, PositionShift.Y).ToBeamShift(scanRotationDegrees);
            }
            return settings;
        }
    }

    /// <summary>
    /// The beam mode and the quads a tile layer is acquired with, and the drift corrections of the
    /// serial block face job.
    /// </summary>
    [DataContract]
    public class VsAcquisitionParameters : BindableBase, IVsAcquisitionParameters
    {
        public VsAcquisitionParameters()
        {
            LongTermDriftCorrection = new DoublePair(0, 0);
            LastOverviewCorrection = new BeamShiftXYCorrection(0, 0);
        }

        /// <summary>The order the tiles were taken in before the layer held its own order.</summary>
        [Obsolete]
        [DataMember]
        public AcquisitionOrder AcquisitionOrder { get => Get() ?? AcquisitionOrder.ColumnAndReverse; set => Set(value); }

        /// <summary>The layer's own order has been taken from AcquisitionOrder.</summary>
        [DataMember]
        public bool AcquisitionOrderIsUpgraded { get => Get() ?? false; set => Set(value); }

        [DataMember]
        public BeamMode? BeamMode { get => Get(); set => Set(value); }
        [DataMember]
        public bool UseBeamMode { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool UseCustomBeamCurrent { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool DriftCorrected { get => Get() ?? false; set => Set(value); }
        /// <summary>Acquire at every n-th cut only.</summary>
        [DataMember]
        public int AcquireEveryNthCut { get => Get() ?? 1; set => Set(value); }
        [DataMember]
        public DoublePair LongTermDriftCorrection { get => Get(); set => Set(value); }
        [DataMember]
        public BeamShiftXYCorrection LastOverviewCorrection { get => Get(); set => Set(value); }
        /// <summary>The last correction of each tile, by its column and row.</summary>
        [DataMember]
        public IDictionary<Rendario.Pair<int>, BeamShiftXYCorrection> LastCorrections { get; private set; } = new Dictionary<Rendario.Pair<int>, BeamShiftXYCorrection>();
        [DataMember]
        public IList<IQuadDefinition> Quads { get; private set; } = Enumerable.Range(1, 4).Select(i => (IQuadDefinition)new QuadDefinition { QuadIndex = i, Enabled = i == 1 }).ToList();
        /// <summary>The quad whose detector the tile set's images are shown with; the first enabled one until set.</summary>
        [DataMember]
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

    [DataContract]
    public class QuadDefinition : IQuadDefinition
    {
        [DataMember]
        public int QuadIndex { get; set; }
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public Detector Detector { get; set; }
    }

    /// <summary>How the focus is kept during an acquisition.</summary>
    [DataContract]
    public class FocusSettings : BindableBase, IFocusSettings
    {
        public FocusSettings()
        {
            FocusStackingData = new FocusStackingData();
            FocusInterpolationData = new FocusInterpolationData();
        }

        [DataMember]
        public FocusStrategy CurrentFocusStrategy { get => Get() ?? FocusStrategy.FixedFocus; set => Set(value); }
        [DataMember]
        public bool UseFocalPlane { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public BasePosition FixedFocusPosition { get => Get() ?? default(BasePosition); set => Set(value); }
        [DataMember]
        public BaseLength FixedFocusValue { get => Get() ?? BaseLength.Empty; set => Set(value); }
        [DataMember]
        public IFocusStackingData FocusStackingData { get => Get(); set => Set(value); }
        [DataMember]
        public IFocusInterpolationData FocusInterpolationData { get => Get(); set => Set(value); }
    }

    /// <summary>Each tile taken at several focus planes.</summary>
    [DataContract]
    public class FocusStackingData : BindableBase, IFocusStackingData
    {
        [DataMember]
        public bool IsFocusStackEnabled { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public bool IsFocusStrategyOrAutoFocusSelected { get => Get() ?? false; set => Set(value); }
        [DataMember]
        public int NumberOfPlanes { get => Get() ?? 2; set => Set(value); }
        [DataMember]
        public BaseLength TotalStackDepth { get => Get() ?? BaseLength.Empty; set => Set(value); }
        [DataMember]
        public BaseLength TopFocusPlane { get => Get() ?? BaseLength.Empty; set => Set(value); }
        [DataMember]
        public BaseLength BottomFocusPlane { get => Get() ?? BaseLength.Empty; set => Set(value); }
    }

    /// <summary>Three stage positions and their working distances, between which the focus is interpolated.</summary>
    [DataContract]
    public class FocusInterpolationData : BindableBase, IFocusInterpolationData
    {
        [DataMember]
        public BasePosition StageLocation1 { get => Get() ?? default(BasePosition); set => Set(value); }
        [DataMember]
        public BasePosition StageLocation2 { get => Get() ?? default(BasePosition); set => Set(value); }
        [DataMember]
        public BasePosition StageLocation3 { get => Get() ?? default(BasePosition); set => Set(value); }
        [DataMember]
        public BaseLength WorkingDistance1 { get => Get() ?? BaseLength.Empty; set => Set(value); }
        [DataMember]
        public BaseLength WorkingDistance2 { get => Get() ?? BaseLength.Empty; set => Set(value); }
        [DataMember]
        public BaseLength WorkingDistance3 { get => Get() ?? BaseLength.Empty; set => Set(value); }

        /// <summary>All three points have their place and working distance.</summary>
        public bool AreValid => new[] { (StageLocation1, WorkingDistance1), (StageLocation2, WorkingDistance2), (StageLocation3, WorkingDistance3) }
            .All(p => p.Item1.X.HasValue && p.Item1.Y.HasValue && p.Item2 != BaseLength.Empty);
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
