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
    using Rendario.Applications.Perseus.Plugin.SEM.Datastructures.Enums.Acquisition;
    using Rendario.Applications.SAL;
    using Rendario.Common.Metadata;
    using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;
    using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;

    /// <summary>
    /// The acquisition parameters of one SEM tile layer: the beam, the scan, the energy levels, the
    /// quads and their detectors, and the focus.
    /// </summary>
    public class SemAcquisitionParameters : BindableBase, ISemAcquisitionParameters, IAcquisitionParameters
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

        public SemAcquisitionParameters()
        {
            MeaSettings = new SemMeaSettings();
        }

        public SemMeaSettings MeaSettings { get => Get(); set => Set(value); }
        ISemMeaSettingsCheckable ISemAcquisitionParameters.MeaSettings => MeaSettings;
        public IProcessingParameters ProcessingParameters { get; } = new ProcessingParameters();
        public IReducedAreaParameters ReducedAreaParameters { get; } = new ReducedAreaParameters();
        public NotifyingList<IAutofunctionDefinition> AutofunctionsDefinitions { get; } = new NotifyingList<IAutofunctionDefinition>();
        public Rendario.Types.PointD Tile00Center { get => Get() ?? default(Rendario.Types.PointD); set => Set(value); }
        public VsAcquisitionParameters VsAcquisitionParameters { get; } = new VsAcquisitionParameters();
        public FocusSettings FocusSettings { get; } = new FocusSettings();
    }

    /// <summary>The energy levels of a multi-energy acquisition and its frames.</summary>
    public class SemMeaSettings : BindableBase, ISemMeaSettingsCheckable
    {
        IList<ISemMeaEnergyLevel> usedEnergyLevels;

        public int NumberOfEnergyLevels { get; set; } = 1;
        public bool UseNumberOfFrames { get; set; }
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

        /// <summary>The index of the level shown while the tile set is acquired.</summary>
        public int ReferenceEnergyIndex { get; set; }
    }

    /// <summary>The processing state of a tile set's planes.</summary>
    public class ProcessingParameters : IProcessingParameters
    {
        public bool ProcessAfterAcquisition { get; set; }
        public bool AmiraPrecomputeSuspended { get; set; }
        public ConcurrentDictionary<int, ISemPlaneInfo> PlaneInfos { get; } = new ConcurrentDictionary<int, ISemPlaneInfo>();
    }

    /// <summary>The part of the field that is acquired, when only a part is.</summary>
    public class ReducedAreaParameters : IReducedAreaParameters
    {
        public bool IsUsed { get; set; }
        public IReducedAreaLoc Location { get; set; } = new ReducedAreaLoc(0, 0, 1, 1);
        public Guid? ReducedAreaGuid { get; set; }
        public bool ResizeOnHFWChange { get; set; } = true;
        public bool MoveOnHFWChange { get; set; } = true;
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

    /// <summary>The beam mode and the quads a tile layer is acquired with.</summary>
    public class VsAcquisitionParameters
    {
        public BeamMode? BeamMode { get; set; }
        public bool UseCustomBeamCurrent { get; set; }
        public IList<IQuadDefinition> Quads { get; } = Enumerable.Range(1, 4).Select(i => (IQuadDefinition)new QuadDefinition { QuadIndex = i, Enabled = i == 1 }).ToList();
        public IQuadDefinition ReferenceQuad => Quads.First(q => q.Enabled);

        /// <summary>Takes the other parameters' quads: which are on and their detectors.</summary>
        public void CopyQuadsFrom(VsAcquisitionParameters other)
        {
            for (int i = 0; i < Quads.Count; i++)
            {
                Quads[i] = new QuadDefinition { QuadIndex = other.Quads[i].QuadIndex, Enabled = other.Quads[i].Enabled, Detector = other.Quads[i].Detector };
            }
        }
    }

    public class QuadDefinition : IQuadDefinition
    {
        public int QuadIndex { get; set; }
        public bool Enabled { get; set; }
        public Detector Detector { get; set; }
    }

    /// <summary>How the focus is kept during an acquisition.</summary>
    public class FocusSettings
    {
        public FocusStrategy CurrentFocusStrategy { get; set; } = FocusStrategy.FixedFocus;
        public bool UseFocalPlane { get; set; }
        public BasePosition FixedFocusPosition { get; set; }
        public BaseLength FixedFocusValue { get; set; }
        public FocusStackingData FocusStackingData { get; } = new FocusStackingData();
    }

    /// <summary>Each tile taken at several focus planes.</summary>
    public class FocusStackingData
    {
        public bool IsFocusStackEnabled { get; set; }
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
