// Stand-in for the instrument layer (Rendario.Applications.SAL.*) and the maker's image types that
// it returns (Rendario.Imaging.*): a plain simulated microscope. Values that are set read back and
// raise their change events, the stage moves to where it is sent, images come back in the asked
// size, and the instrument is described by the SAL configuration files that the plug-in loads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.Infrastructure;
using Rendario.Applications.SAL.RetractableDevices;
using Rendario.Applications.SAL.Vacuum;
using Rendario.Imaging.RawImage;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public struct ScanResolution
    {
        public static readonly ScanResolution NULL = new ScanResolution(0, 0);

        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>The bits per pixel.</summary>
        public int Depth { get; set; }

        public override string ToString() => $"{Width}x{Height}";
    }

    public enum DetectorType
    {
        None, TLD, SED, CDEM, DualBSD, QuadBSD, STEM, IR, Optical, Mix, BSD, LFD, GBSD, GSED, ETD, CLPMT, External, IR2,
        STEM3, GAD, LVD, CRD, TLD2, InColumnBSD, LVSED, SingleBSD, ABS, SESections, IrCameraTemperatureCtrl, NOC,
        HiResOptical, HiResOpticalLowMag, ICE, MirrorDetector, STEM3_GMode, GAD2, SICD, TrinityT1, TrinityT2, TrinityT3,
        VsABS, VsCBS, LmCBS, LmABS, CLD, LmCBS2, LmABS2, VsGAD, STEM4, SlicerCamera, ValleyExternalStem, ValleyInternalStem,
        NavCam, DetectorUserDefined, DetectorBse
    }

    public enum DetectorMode
    {
        None, SecondaryElectrons, SecondaryIons, BackscatterElectrons, ChargeNeutralization, DownHoleVisibility, Custom,
        SegmentA, SegmentB, ZContrast, Topography, CathodoLuminescence, Mix, BrightField, DarkField, Angular,
        AngularPartial, AngularPartialComplement, Custom2, Custom3, AplusB, AminusB, BeamDeceleration, LowAngle,
        HighAngle, AnularB, AnularC, AnularA, InnerMinusOuter, All, AnularD, Scintillation, DarkField1, DarkField2,
        DarkField3, DarkField4, Custom4, Custom5, FluorescentFarRed, FluorescentGreen, FluorescentRed, MixedAll, Current
    }

    public enum ScanMode
    {
        Full,
        ReducedArea,
        Incident
    }

    public enum VacuumState
    {
        Unknown,
        Pumped,
        Pumping,
        Venting,
        Vented
    }

    [Flags]
    /// <summary>A stage axis by its name.</summary>
    public enum StageAxis
    {
        X,
        Y,
        R
    }

    public enum StageAxisMask
    {
        None = 0,
        XAxis = 1,
        YAxis = 2,
        ZAxis = 4,
        RotationAxis = 8,
        TiltAxis = 16,
        BetaTiltAxis = 32,
        All = XAxis | YAxis | ZAxis | RotationAxis | TiltAxis | BetaTiltAxis
    }

    public enum StageNavigationViewType
    {
        Electron,
        Ion,
        Light,
        Xray
    }

    public enum SightPosition
    {
        EbicView,
        FibView
    }

    public enum PositioningMoveMode
    {
        Shortest,
        Direct
    }

    public enum ElectronBeamLensMode
    {
        FieldFree,
        Immersion
    }

    public enum PositioningCoordinateSystem
    {
        Stage,
        Current,
        RawMoveCorrectly,
        RawMoveCorrectlyTiltedAndRotated,
        IntegratedUnlinked
    }

    public class Detector
    {
        public DetectorType DetType { get; set; }
        public DetectorMode Detectormode { get; set; }
        public string Name { get; set; }
        public double? Gain { get; set; }
        public double? Offset { get; set; }
    }

    public enum BeamMode
    {
        Standard,
        Immersion,
        HighResolution,
        Image
    }

    public class BeamModeDescriptor
    {
        public static BeamModeDescriptor FromBeamMode(BeamMode beamMode) => new BeamModeDescriptor(beamMode, beamMode.ToString());

        public BeamModeDescriptor(BeamMode beamMode, string userString)
        {
            BeamMode = beamMode;
            UserString = userString;
        }

        public BeamMode BeamMode { get; }
        public string UserString { get; }
    }

    /// <summary>A stage position; an axis without a value is not given.</summary>
    public class Position
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Z { get; set; }
        public Angle R { get; set; }
        public Angle AT { get; set; }
        public Angle BT { get; set; }

        /// <summary>The axes that have a value.</summary>
        public StageAxisMask AvailableAxes =>
            (X != null ? StageAxisMask.XAxis : 0) | (Y != null ? StageAxisMask.YAxis : 0) | (Z != null ? StageAxisMask.ZAxis : 0) |
            (R != null ? StageAxisMask.RotationAxis : 0) | (AT != null ? StageAxisMask.TiltAxis : 0) | (BT != null ? StageAxisMask.BetaTiltAxis : 0);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "X={0} Y={1} Z={2} R={3} AT={4} BT={5}", X, Y, Z, R, AT, BT);
    }

    /// <summary>One value of the instrument: the target is taken at once as the actual value.</summary>
    public class Value<T>
    {
        private T actualValue;
        private Limits<T> logicalLimits;
        private bool isControllable = true;

        public Value(T initial, Limits<T> limits = null, bool isAvailable = true)
        {
            actualValue = initial;
            logicalLimits = limits;
            IsAvailable = isAvailable;
        }

        public event EventHandler<EventArgs<T>> ActualValueChanged;
        public event EventHandler<EventArgs<T>> TargetValueChanged;
        public event EventHandler<EventArgs<Limits<T>>> LogicalLimitsChanged;
        public event EventHandler<EventArgs<bool>> ControllableChanged;

        public bool IsAvailable { get; set; }
        public bool IsApplied { get; set; } = true;

        public bool IsControllable
        {
            get => isControllable;
            set
            {
                isControllable = value;
                ControllableChanged?.Invoke(this, new EventArgs<bool>(value));
            }
        }

        public T ActualValue
        {
            get => actualValue;
            set => Set(value);
        }

        public T TargetValue
        {
            get => actualValue;
            set => Set(value);
        }

        public T TargetValueNoDegauss
        {
            get => actualValue;
            set => Set(value);
        }

        public Limits<T> LogicalLimits
        {
            get => logicalLimits;
            set
            {
                logicalLimits = value;
                LogicalLimitsChanged?.Invoke(this, new EventArgs<Limits<T>>(value));
            }
        }

        private void Set(T value)
        {
            if (!IsAvailable)
            {
                throw new NotSupportedException("The value is not available on this instrument.");
            }
            bool changed = !EqualityComparer<T>.Default.Equals(actualValue, value);
            actualValue = value;
            if (changed)
            {
                TargetValueChanged?.Invoke(this, new EventArgs<T>(value));
                ActualValueChanged?.Invoke(this, new EventArgs<T>(value));
            }
        }
    }

    public interface IConnection
    {
        bool IsLocked { get; }
        void SetClientAppName(string name);
        void LockSession();
        void UnlockSession();
    }

    public interface IMicroscope
    {
        Beams.Beams Beams { get; }
        Imaging.Imaging Imaging { get; }
        Vacuum.Vacuum Vacuum { get; }
        RetractableDevices.RetractableDevices RetractableDevices { get; }
        Instrument Instrument { get; }
        InstrumentServices.InstrumentServices InstrumentServices { get; }
        Positioning.IPositioning Positioning { get; }
        OptionalDevices.OptionalDevices OptionalDevices { get; }
        NavigationDevices.NavigationDevices NavigationDevices { get; }
        AutoFunctions AutoFunctions { get; }
    }

    /// <summary>
    /// The entry to the instrument: the configuration it is described by, and the one microscope
    /// and connection built from it.
    /// </summary>
    public static class Microscope
    {
        static SimulatedMicroscope microscope;

        public static SALConfiguration Config { get; set; }

        public static IMicroscope GetMicroscopeInterface() => Simulated();

        public static IConnection GetConnectionInterface() => Simulated();

        static SimulatedMicroscope Simulated()
        {
            if (Config == null)
            {
                throw new InvalidOperationException("The SAL configuration is not set.");
            }
            return microscope ?? (microscope = new SimulatedMicroscope(Config));
        }
    }

    /// <summary>The instrument's own autofunctions.</summary>
    public class AutoFunctions
    {
        public AutofocusFunction Autofocus { get; } = new AutofocusFunction();
    }

    /// <summary>The simulated sample is in focus at any working distance, so the autofocus keeps it.</summary>
    public class AutofocusFunction
    {
        public BeamType? LastBeam { get; private set; }

        public void Start(BeamType beam) => LastBeam = beam;
    }

    public interface IMicroscopeAlignments
    {
        Alignments.IAlignments Alignments { get; }
    }

    public class Instrument
    {
        public Instrument(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
        }

        readonly SimulatedMicroscope microscope;

        public Action SleepAction { get; } = new Action();

        public bool IsSleeping { get; private set; }

        public void Sleep()
        {
            IsSleeping = true;
            foreach (var beam in microscope.Beams.AvailableBeams)
            {
                microscope.Beams[beam].BeamIsOn.TargetValue = false;
            }
        }

        public class Action
        {
            public bool IsStartable { get; set; } = true;
        }
    }

    /// <summary>The simulated instrument, set up from the SAL configuration.</summary>
    public class SimulatedMicroscope : IMicroscope, IMicroscopeAlignments, IConnection
    {
        public SimulatedMicroscope(SALConfiguration config)
        {
            Beams = new Beams.Beams(config.Beams);
            Imaging = new Imaging.Imaging(this, config);
            Vacuum = new Vacuum.Vacuum();
            RetractableDevices = new RetractableDevices.RetractableDevices(config.RetractableDevices);
            Instrument = new Instrument(this);
            InstrumentServices = new InstrumentServices.InstrumentServices(config);
            var stage = new Positioning.Positioning();
            Positioning = stage;
            OptionalDevices = new OptionalDevices.OptionalDevices(config["Slicer"] == "true");
            NavigationDevices = new NavigationDevices.NavigationDevices(stage, config["BulkStage"] == "true");
        }

        public Beams.Beams Beams { get; }
        public Imaging.Imaging Imaging { get; }
        public Vacuum.Vacuum Vacuum { get; }
        public RetractableDevices.RetractableDevices RetractableDevices { get; }
        public Instrument Instrument { get; }
        public InstrumentServices.InstrumentServices InstrumentServices { get; }
        public Positioning.IPositioning Positioning { get; }
        public OptionalDevices.OptionalDevices OptionalDevices { get; }
        public NavigationDevices.NavigationDevices NavigationDevices { get; }
        public Alignments.IAlignments Alignments => alignments ?? (alignments = new Alignments.Alignments(Beams.ElectronBeam));

        public AutoFunctions AutoFunctions { get; } = new AutoFunctions();

        Alignments.IAlignments alignments;

        public string ClientAppName { get; private set; }
        public bool IsLocked { get; private set; }

        public void SetClientAppName(string name) => ClientAppName = name;
        public void LockSession() => IsLocked = true;
        public void UnlockSession() => IsLocked = false;
    }
}

namespace Rendario.Applications.SAL
{
    public class ScanSettings
    {
        public ScanResolution ScanResolution { get; set; }
        public Time DwellTime { get; set; }
        public int NumberOfFrames { get; set; } = 1;
        public Imaging.FilterType Filter { get; set; }
        public int LineIntegration { get; set; } = 1;
        public int ScanInterlacing { get; set; } = 1;
    }

    public class ColumnPreset
    {
        public Voltage LandingEnergy { get; set; }
        public double Spot { get; set; }
        public Length WorkingDistance { get; set; }
    }
}

namespace Rendario.Applications.SAL.Infrastructure
{
    /// <summary>
    /// The SAL configuration: an XML file whose Microscope element describes the instrument
    /// (attributes SystemType, ServerVersion, ElectronFinalLens, Beams, RetractableDevices and,
    /// per beam, a Detectors attribute). A second file applied with Deserialize overrides the
    /// attributes it names.
    /// </summary>
    public class SALConfiguration
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static SALConfiguration CreateFromXMLFile(string fileName)
        {
            var document = new XmlDocument();
            document.Load(fileName);
            var config = new SALConfiguration();
            config.Deserialize(document.DocumentElement);
            return config;
        }

        public void Deserialize(XmlElement element)
        {
            foreach (XmlElement microscope in element.SelectNodes("descendant-or-self::Microscope"))
            {
                foreach (XmlAttribute attribute in microscope.Attributes)
                {
                    values[attribute.Name] = attribute.Value;
                }
            }
        }

        public string this[string name] => values.TryGetValue(name, out var value) ? value : null;

        public string SystemType => this["SystemType"] ?? "Simulated SEM";
        public string ServerVersion => this["ServerVersion"] ?? "1.0";
        public string ElectronFinalLens => this["ElectronFinalLens"] ?? "Elstar";

        public IList<BeamType> Beams => List("Beams", "Electron").Select(b => (BeamType)Enum.Parse(typeof(BeamType), b)).ToList();

        public IList<RetractableDeviceType> RetractableDevices =>
            List("RetractableDevices", "").Select(d => (RetractableDeviceType)Enum.Parse(typeof(RetractableDeviceType), d)).ToList();

        public IList<DetectorType> Detectors(BeamType beam) =>
            List(beam + "Detectors", "ETD").Select(d => (DetectorType)Enum.Parse(typeof(DetectorType), d)).ToList();

        IEnumerable<string> List(string name, string fallback) =>
            (this[name] ?? fallback).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
}

namespace Rendario.Applications.SAL.Beams
{
    public class SALBeamsException : Exception
    {
        public SALBeamsException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public interface IBeam
    {
        Value<bool> BeamIsOn { get; }
        Value<Length> HorizontalFieldWidth { get; }
        Value<double> PixelRatioWidthOverHeight { get; }
        Value<Length> WorkingDistance { get; }
        Value<Angle> ScanRotation { get; }
        Value<Voltage> HighVoltage { get; }
        Value<Current> BeamCurrent { get; }
        Value<Point<Length>> BeamShift { get; }
        Value<Point<Voltage>> Stigmator { get; }
        Value<double> BeamSpot { get; }
        Apertures Apertures { get; }
        IList<Voltage> PredefinedVoltages { get; }
        Scanning Scanning { get; }
        IEnumerable<Current> GetBeamCurrents(Voltage highVoltage);
        Current GetExpectedBeamCurrent(Voltage highVoltage, double spot, int apertureIndex);
    }

    public interface IBeamDeceleration
    {
        bool IsAvailable { get; }
        Value<Voltage> LandingEnergy { get; }
        Value<bool> BeamDecelerationEnabled { get; }
    }

    public class Apertures
    {
        public int SelectedIndex { get; set; }
    }

    public class Beam : IBeam
    {
        public BeamType Type { get; set; }
        public Value<bool> BeamIsOn { get; } = new Value<bool>(true);
        public Value<Length> HorizontalFieldWidth { get; } = new Value<Length>(new Length(100e-6), new Limits<Length>(new Length(1e-6), new Length(3e-3)));
        public Value<double> PixelRatioWidthOverHeight { get; } = new Value<double>(1);
        public Value<Length> WorkingDistance { get; } = new Value<Length>(new Length(4e-3), new Limits<Length>(new Length(1e-3), new Length(50e-3)));
        public Value<Angle> ScanRotation { get; } = new Value<Angle>(new Angle(0, AngleUnit.Radians), new Limits<Angle>(new Angle(-Math.PI, AngleUnit.Radians), new Angle(Math.PI, AngleUnit.Radians)));
        public Value<Voltage> HighVoltage { get; } = new Value<Voltage>(new Voltage(5000), new Limits<Voltage>(new Voltage(200), new Voltage(30000)));
        public Value<Current> BeamCurrent { get; } = new Value<Current>(new Current(100e-12), new Limits<Current>(new Current(1e-12), new Current(100e-9)));
        public Value<Point<Length>> BeamShift { get; } = new Value<Point<Length>>(new Point<Length>(new Length(0), new Length(0)),
            new Limits<Point<Length>>(new Point<Length>(new Length(-50e-6), new Length(-50e-6)), new Point<Length>(new Length(50e-6), new Length(50e-6))));
        public Value<Point<Voltage>> Stigmator { get; } = new Value<Point<Voltage>>(new Point<Voltage>(new Voltage(0), new Voltage(0)));
        public Value<double> BeamSpot { get; } = new Value<double>(3, new Limits<double>(1, 10));
        public Apertures Apertures { get; } = new Apertures();
        public IList<Voltage> PredefinedVoltages { get; } = new List<Voltage> { new Voltage(1000), new Voltage(2000), new Voltage(5000), new Voltage(10000), new Voltage(30000) };
        public Scanning Scanning { get; } = new Scanning();

        /// <summary>The currents the beam offers at a voltage, one per spot size.</summary>
        public IEnumerable<Current> GetBeamCurrents(Voltage highVoltage) =>
            Enumerable.Range((int)BeamSpot.LogicalLimits.Min, (int)BeamSpot.LogicalLimits.Max).Select(spot => GetExpectedBeamCurrent(highVoltage, spot, Apertures.SelectedIndex));

        /// <summary>The simulated current grows with the voltage and doubles with each spot size step.</summary>
        public Current GetExpectedBeamCurrent(Voltage highVoltage, double spot, int apertureIndex) =>
            new Current(1e-12 * highVoltage.Value / 1000 * Math.Pow(2, spot) / (apertureIndex + 1));
    }

    public class ElectronBeam : Beam, IBeamDeceleration
    {
        public BeamModeControl BeamModeControl { get; } = new BeamModeControl();
        public LensModeControl LensModeControl { get; } = new LensModeControl();
        public Value<Length> EucentricWorkingDistance { get; } = new Value<Length>(new Length(4e-3));
        public Value<bool> ATubeOvercurrentProtectionIsActivated { get; } = new Value<bool>(false);

        public bool IsAvailable { get; set; }
        public Value<Voltage> LandingEnergy { get; } = new Value<Voltage>(new Voltage(5000), new Limits<Voltage>(new Voltage(20), new Voltage(30000)));
        public Value<bool> BeamDecelerationEnabled { get; } = new Value<bool>(false);
    }

    public class LensModeControl
    {
        public bool IsAvailable { get; set; }
        public ElectronBeamLensMode? LensMode { get; set; }
    }

    public class AllowedModesChangedEventArgs : EventArgs
    {
        public AllowedModesChangedEventArgs(IList<BeamModeDescriptor> allowedModes)
        {
            AllowedModes = allowedModes;
        }

        public IList<BeamModeDescriptor> AllowedModes { get; }
    }

    public class BeamModeControl
    {
        public BeamModeControl()
        {
            AllowedModes = new List<BeamModeDescriptor>
            {
                new BeamModeDescriptor(BeamMode.Standard, "Standard"),
                new BeamModeDescriptor(BeamMode.Immersion, "Immersion")
            };
            CurrentMode = AllowedModes[0];
        }

        public event EventHandler<AllowedModesChangedEventArgs> AllowedModesChanged;

        public bool IsAvailable { get; set; } = true;
        public bool IsControllable { get; set; } = true;
        public IList<BeamModeDescriptor> AllowedModes { get; private set; }
        public BeamModeDescriptor CurrentMode { get; set; }
        public string DescriptionString => CurrentMode.UserString;

        public void SetAllowedModes(IList<BeamModeDescriptor> modes)
        {
            AllowedModes = modes;
            AllowedModesChanged?.Invoke(this, new AllowedModesChangedEventArgs(modes));
        }
    }

    public class ScanResolutionChangedEventArgs : EventArgs
    {
        public ScanResolutionChangedEventArgs(ScanResolution newValue)
        {
            NewValue = newValue;
        }

        public ScanResolution NewValue { get; }
    }

    public class ReducedAreaScanSettings
    {
        System.Windows.Rect area = new System.Windows.Rect(0, 0, 1, 1);

        public void SetScanArea(System.Windows.Rect rectangle) => area = rectangle;

        /// <summary>The scan area's edges as fractions of the full frame.</summary>
        public void GetScanArea(out double left, out double right, out double top, out double bottom)
        {
            left = area.Left;
            right = area.Right;
            top = area.Top;
            bottom = area.Bottom;
        }
    }

    public class Scanning
    {
        ScanResolution resolution = new ScanResolution(1536, 1024);

        public event EventHandler<ScanResolutionChangedEventArgs> ScanResolutionChanged;

        public IList<ScanResolution> Resolutions { get; set; } = new List<ScanResolution>
        {
            new ScanResolution(512, 442), new ScanResolution(768, 512), new ScanResolution(1024, 884),
            new ScanResolution(1536, 1024), new ScanResolution(2048, 1768), new ScanResolution(3072, 2048),
            new ScanResolution(4096, 3536), new ScanResolution(6144, 4096)
        };

        public ScanResolution Resolution
        {
            get => resolution;
            set
            {
                bool changed = !resolution.Equals(value);
                resolution = value;
                if (changed)
                {
                    ScanResolutionChanged?.Invoke(this, new ScanResolutionChangedEventArgs(value));
                }
            }
        }

        public Value<Time> DwellTime { get; } = new Value<Time>(new Time(1, SIPrefix.Micro), new Limits<Time>(new Time(25, SIPrefix.Nano), new Time(25, SIPrefix.Milli)));
        public BeamScanStrategy BeamScanStrategy { get; } = new BeamScanStrategy();
        public ScanModeControl ScanMode { get; } = new ScanModeControl();
        public ReducedAreaScanSettings ReducedAreaScanSettings { get; } = new ReducedAreaScanSettings();
    }

    public class BeamScanStrategy
    {
        public Value<int> LineIntegration { get; } = new Value<int>(1, new Limits<int>(1, 255));
        public Value<int> ScanInterlacing { get; } = new Value<int>(1, new Limits<int>(1, 8));
    }

    public class ScanModeControl
    {
        public ScanMode Mode { get; set; } = ScanMode.Full;
    }

    public class Beams
    {
        readonly Dictionary<BeamType, Beam> beams = new Dictionary<BeamType, Beam>();

        public Beams(IEnumerable<BeamType> available)
        {
            foreach (var beam in available)
            {
                beams[beam] = beam == BeamType.Electron ? new ElectronBeam { Type = beam } : new Beam { Type = beam };
            }
        }

        public IList<BeamType> AvailableBeams => beams.Keys.ToList();

        public Beam this[BeamType beamType] =>
            beams.TryGetValue(beamType, out var beam) ? beam : throw new NotSupportedException("Beam not available: " + beamType);

        public ElectronBeam ElectronBeam => (ElectronBeam)this[BeamType.Electron];
    }
}

namespace Rendario.Applications.SAL.Imaging
{
    public enum FilterType
    {
        None,
        Average,
        Integrate,
        NumberOfFrames
    }

    public enum ImageDataSourceState
    {
        Stopped,
        Scanning
    }

    public enum DciStrategy
    {
        None,
        Active,
        CorrectEveryTime
    }

    public class DriftCorrectionSettings
    {
    }

    public class ImageGrabSettings
    {
        public ImageGrabSettings()
        {
        }

        public ImageGrabSettings(ScanResolution scanResolution, Time dwellTime, int numberOfFrames)
        {
            ScanResolution = scanResolution;
            DwellTime = dwellTime;
            NumberOfFrames = numberOfFrames;
        }

        public ImageGrabSettings(ScanResolution scanResolution, Time dwellTime, int numberOfFrames, DciStrategy dciStrategy,
                                 System.Windows.Rect reducedAreaRegion, System.Windows.Rect driftCorrectionRegion, bool useTemporaryBuffer)
            : this(scanResolution, dwellTime, numberOfFrames)
        {
            DciStrategy = dciStrategy;
            ReducedAreaRegion = reducedAreaRegion;
        }

        public ScanResolution ScanResolution { get; set; }
        public Time DwellTime { get; set; }
        public int NumberOfFrames { get; set; } = 1;
        public int LineIntegration { get; set; } = 1;
        public int ScanInterlacing { get; set; } = 1;
        public int ColorDepth { get; set; } = 8;
        public DciStrategy DciStrategy { get; set; }
        public DriftCorrectionSettings DriftCorrectionSettings { get; set; }
        public System.Windows.Rect ReducedAreaRegion { get; set; } = System.Windows.Rect.Empty;
    }

    public class DetectorManager
    {
        readonly Dictionary<BeamType, IList<DetectorType>> available = new Dictionary<BeamType, IList<DetectorType>>();
        readonly Dictionary<(BeamType, int), Detector> attached = new Dictionary<(BeamType, int), Detector>();

        public DetectorManager(SALConfiguration config, IEnumerable<BeamType> beams)
        {
            foreach (var beam in beams)
            {
                available[beam] = config.Detectors(beam);
            }
        }

        public IList<DetectorType> AvailableDetectorTypes(BeamType beam) =>
            available.TryGetValue(beam, out var types) ? types.ToList() : new List<DetectorType>();

        public IList<Detector> AvailableDetectors(BeamType beam) =>
            AvailableDetectorTypes(beam).Select(type => new Detector { DetType = type, Name = type.ToString() }).ToList();

        public void AttachDetector(BeamType beam, DetectorType detectorType, int quad) =>
            SetDetector(beam, new Detector { DetType = detectorType, Name = detectorType.ToString() }, quad);

        public Detector GetAttachedDetector(BeamType beam) => GetAttachedDetector(beam, 1);

        public void SetDetector(BeamType beam, Detector detector) => SetDetector(beam, detector, 1);

        public Detector GetAttachedDetector(BeamType beam, int quad)
        {
            if (!attached.TryGetValue((beam, quad), out var detector))
            {
                var type = AvailableDetectorTypes(beam).FirstOrDefault();
                detector = new Detector { DetType = type, Name = type.ToString(), Gain = 0.5, Offset = 0.5 };
            }
            return new Detector { DetType = detector.DetType, Detectormode = detector.Detectormode, Name = detector.Name, Gain = detector.Gain, Offset = detector.Offset };
        }

        public void SetDetector(BeamType beam, Detector detector, int quad)
        {
            if (!AvailableDetectorTypes(beam).Contains(detector.DetType))
            {
                throw new NotSupportedException($"Detector {detector.DetType} is not available for the {beam} beam.");
            }
            attached[(beam, quad)] = detector;
        }
    }

    /// <summary>A part of the frame being scanned: the lines so far, or the whole frame at its end.</summary>
    public class LiveImageUpdateEventArgs : EventArgs
    {
        public bool IsEndOfFrame { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Buffer { get; set; }
        public int Stride { get; set; }
        public int PixelDepth { get; set; }
    }

    /// <summary>A source of the instrument's images: it scans while it acquires, telling each frame as it is scanned.</summary>
    public interface IImageDataSource
    {
        event EventHandler<LiveImageUpdateEventArgs> LiveImageUpdate;

        void StartAcquiring();
        void StopAcquiring();
    }

    /// <summary>While it scans, the simulated source tells a whole grey frame of its scan resolution every 50 ms.</summary>
    public class ImageDataSource : IImageDataSource
    {
        readonly Beams.Beam beam;
        readonly System.Threading.Timer scanner;

        public ImageDataSource(Beams.Beam beam)
        {
            this.beam = beam;
            scanner = new System.Threading.Timer(_ => TellFrame());
        }

        public event EventHandler<LiveImageUpdateEventArgs> LiveImageUpdate;

        public ImageDataSourceState State { get; private set; }
        public int FilterFrames { get; private set; } = 1;

        public ImageDataSourceState GetState() => State;

        public void StartAcquiring()
        {
            State = ImageDataSourceState.Scanning;
            scanner.Change(0, 50);
        }

        public void StopAcquiring()
        {
            State = ImageDataSourceState.Stopped;
            scanner.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        void TellFrame()
        {
            var resolution = beam.Scanning.Resolution;
            LiveImageUpdate?.Invoke(this, new LiveImageUpdateEventArgs
            {
                IsEndOfFrame = true, Width = resolution.Width, Height = resolution.Height,
                Buffer = new byte[resolution.Width * resolution.Height], Stride = resolution.Width, PixelDepth = 8
            });
        }

        public void SetFilterSetting(FilterType filterType, int value) => FilterFrames = value;

        public ScanSettings ReadFullFrameScanSettings() => ReadCurrentScanSettings();

        public ScanSettings ReadCurrentScanSettings() => new ScanSettings
        {
            ScanResolution = beam.Scanning.Resolution,
            DwellTime = beam.Scanning.DwellTime.ActualValue,
            NumberOfFrames = FilterFrames,
            LineIntegration = beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue,
            ScanInterlacing = beam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue
        };

        public void ApplyCurrentScanSettings(ScanSettings settings)
        {
            beam.Scanning.Resolution = settings.ScanResolution;
            beam.Scanning.DwellTime.ActualValue = settings.DwellTime;
            FilterFrames = settings.NumberOfFrames;
            beam.Scanning.BeamScanStrategy.LineIntegration.ActualValue = settings.LineIntegration;
            beam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = settings.ScanInterlacing;
        }

        /// <summary>The image last scanned, as the instrument's display holds it.</summary>
        public ImageAcquisition AdornedImageAcquisition { get; } = new ImageAcquisition();

        /// <summary>Scans one image of the asked size; the scan leaves the source stopped.</summary>
        public Rendario.Imaging.AdornedImage GrabImage(ImageGrabSettings settings)
        {
            var image = new Rendario.Imaging.RawImage.GrayImage(settings.ScanResolution.Width, settings.ScanResolution.Height, settings.ColorDepth);
            StopAcquiring();
            var metadata = new ImageMetadata { Acquisition = new AcquisitionMetadata { BeamType = beam.Type } };
            return AdornedImageAcquisition.Current = new Rendario.Imaging.AdornedImage(image, null, metadata, null);
        }

        public Rendario.Imaging.AdornedImage GetImageCopy()
        {
            var current = AdornedImageAcquisition.Current;
            var size = new Rectangle(0, 0, current.Image.Descriptor.Width, current.Image.Descriptor.Height);
            return new Rendario.Imaging.AdornedImage(current.Image.Crop(size), current.Context, current.Metadata, current.ContextAsString);
        }
    }

    public class ImageAcquisition
    {
        public Rendario.Imaging.AdornedImage Current { get; set; }

        public ImageMetadata GetCurrentImageContextAsMetadata() =>
            Current?.Metadata as ImageMetadata ?? new ImageMetadata { Acquisition = new AcquisitionMetadata() };
    }

    public class ImageMetadata
    {
        public AcquisitionMetadata Acquisition { get; set; }
    }

    public class AcquisitionMetadata
    {
        public BeamType? BeamType { get; set; }
    }

    public class ImageDataSourceManager
    {
        readonly Dictionary<BeamType, ImageDataSource> sources = new Dictionary<BeamType, ImageDataSource>();
        readonly Beams.Beams beams;

        public ImageDataSourceManager(Beams.Beams beams)
        {
            this.beams = beams;
        }

        public ImageDataSource GetDefaultImageDataSource(BeamType beam)
        {
            if (!sources.TryGetValue(beam, out var source))
            {
                sources[beam] = source = new ImageDataSource(beams[beam]);
            }
            return source;
        }

        public ImageDataSource GetImageDataSource(BeamType beam, int quad) => GetDefaultImageDataSource(beam);

        public ImageDataSource GetActiveImageDataSourceInQuad(int quad) => GetDefaultImageDataSource(quad == 2 && beams.AvailableBeams.Contains(BeamType.Ion) ? BeamType.Ion : BeamType.Electron);
    }

    public class Imaging
    {
        public Imaging(SimulatedMicroscope microscope, SALConfiguration config)
        {
            DetectorManager = new DetectorManager(config, microscope.Beams.AvailableBeams);
            ImageDataSourceManager = new ImageDataSourceManager(microscope.Beams);
        }

        public DetectorManager DetectorManager { get; }
        public ImageDataSourceManager ImageDataSourceManager { get; }

        public Rendario.Imaging.AdornedImage GrabImage(BeamType beam, ImageGrabSettings settings) =>
            ImageDataSourceManager.GetDefaultImageDataSource(beam).GrabImage(settings);
    }

    /// <summary>The image operations used on grabbed images.</summary>
    public class RIPL : IDisposable
    {
        public Operations Conversions { get; } = new Operations();

        public void Dispose()
        {
        }

        public class Operations
        {
            public Rendario.Imaging.RawImage.GrayImage Copy(Rendario.Imaging.RawImage.GrayImage image, Rectangle region) => image.Crop(region);
        }
    }
}

namespace Rendario.Applications.SAL.Vacuum
{
    public interface IVacuumCompartment
    {
        string Name { get; }
        Value<VacuumState> State { get; }
    }

    public class Compartment : IVacuumCompartment
    {
        public string Name { get; set; }
        public Value<VacuumState> State { get; } = new Value<VacuumState>(VacuumState.Pumped);
    }

    public class Chamber : Compartment
    {
        public Chamber()
        {
            Name = "Chamber";
        }

        public Value<VacuumMode> VacuumMode { get; } = new Value<VacuumMode>(Rendario.Common.Metadata.VacuumMode.HighVacuum);
        public VacuumState ChamberState => State.ActualValue;
    }

    public class Vacuum
    {
        public Vacuum()
        {
            Compartments = new CompartmentList { Compartments = new List<IVacuumCompartment> { Chamber } };
        }

        public Chamber Chamber { get; } = new Chamber();
        public CompartmentList Compartments { get; }

        public class CompartmentList
        {
            public IList<IVacuumCompartment> Compartments { get; set; }
        }
    }
}

namespace Rendario.Applications.SAL.RetractableDevices
{
    public enum RetractableDeviceType
    {
        Bsed,
        Ebsd,
        Eds,
        CLDetector,
        Other
    }

    public interface IRetractableDevice
    {
        RetractableDeviceType DeviceType { get; }
        Value<bool> CanRetract { get; }
        void Retract();
    }

    public class RetractableDevice : IRetractableDevice
    {
        public RetractableDevice(RetractableDeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        public RetractableDeviceType DeviceType { get; }
        public Value<bool> CanRetract { get; } = new Value<bool>(true);
        public bool IsRetracted { get; private set; }
        public void Retract() => IsRetracted = true;
    }

    public class RetractableDevices
    {
        public RetractableDevices(IEnumerable<RetractableDeviceType> devices)
        {
            RetractableDeviceManager = new Manager { DeviceList = devices.Select(d => (IRetractableDevice)new RetractableDevice(d)).ToList() };
        }

        public Manager RetractableDeviceManager { get; }

        public class Manager
        {
            public IList<IRetractableDevice> DeviceList { get; set; }
        }
    }
}

namespace Rendario.Applications.SAL.InstrumentServices
{
    public interface IInstrumentInfo
    {
        string SystemType { get; }
        string ElectronFinalLens { get; }
        string InstrumentServerVersion { get; }
    }

    public class InstrumentServices
    {
        public InstrumentServices(SALConfiguration config)
        {
            InstrumentInfo = new Info { SystemType = config.SystemType, ElectronFinalLens = config.ElectronFinalLens, InstrumentServerVersion = config.ServerVersion };
        }

        public IInstrumentInfo InstrumentInfo { get; }

        class Info : IInstrumentInfo
        {
            public string SystemType { get; set; }
            public string ElectronFinalLens { get; set; }
            public string InstrumentServerVersion { get; set; }
        }
    }
}

namespace Rendario.Applications.SAL.Positioning
{
    public interface IAutoZeroBeamShift
    {
        bool IsAvailable { get; }
        bool ActualValue { get; set; }
    }

    public class MoveSettings
    {
        public MoveSettings(Position position, PositioningMoveMode moveMode, PositioningCoordinateSystem coordinateSystem)
        {
            Position = position;
            MoveMode = moveMode;
            CoordinateSystem = coordinateSystem;
        }

        public Position Position { get; }
        public PositioningMoveMode MoveMode { get; }
        public PositioningCoordinateSystem CoordinateSystem { get; }
    }

    public class PositioningOptions
    {
        public Value<StageAxisMask> UnavailableAxes { get; } = new Value<StageAxisMask>(StageAxisMask.None);
        public Value<StageAxisMask> WritableAxes { get; } = new Value<StageAxisMask>(StageAxisMask.All);
        public IAutoZeroBeamShift AutoZeroBeamShift { get; } = new AutoZeroBeamShiftFlag();
        public bool IsZPosLinkedToFreeWorkingDistance { get; private set; }

        public void LinkZPosToFreeWorkingDistance() => IsZPosLinkedToFreeWorkingDistance = true;
        public void UnlinkZPosToFreeWorkingDistance() => IsZPosLinkedToFreeWorkingDistance = false;

        class AutoZeroBeamShiftFlag : IAutoZeroBeamShift
        {
            public bool IsAvailable => true;
            public bool ActualValue { get; set; }
        }
    }

    public class SightPositioning
    {
        SightPosition current = SightPosition.EbicView;

        public bool IsAvailable { get; set; }
        public SightPosition GetCurrentSightPosition() => current;
        public void MoveStageToSightPosition(SightPosition position) => current = position;
    }

    public interface IPositioning
    {
        event EventHandler<EventArgs<Position>> StageMoved;
        event EventHandler StageMoveCompleted;

        Position RawPosition { get; }
        Limits<Position> RawStagePositionLimits { get; }
        PositioningOptions PositioningOptions { get; }
        SightPositioning SightPositioning { get; }

        Position GetPosition(PositioningCoordinateSystem coordinateSystem);
        bool IsCoordinateSystemSupported(PositioningCoordinateSystem coordinateSystem);
        void Move(StageNavigationViewType viewType, Position position, PositioningMoveMode moveMode, PositioningCoordinateSystem coordinateSystem);
        void Move(StageNavigationViewType viewType, MoveSettings moveSettings);
    }

    /// <summary>The stage: it moves at once to where it is sent and raises its moved events.</summary>
    public class Positioning : IPositioning
    {
        readonly Position position = new Position
        {
            X = new Length(0), Y = new Length(0), Z = new Length(0.01), R = new Angle(0, AngleUnit.Radians), AT = new Angle(0, AngleUnit.Radians), BT = new Angle(0, AngleUnit.Radians)
        };

        public event EventHandler<EventArgs<Position>> StageMoved;
        public event EventHandler StageMoveCompleted;

        public Position RawPosition => GetPosition(PositioningCoordinateSystem.Stage);

        public Limits<Position> RawStagePositionLimits { get; } = new Limits<Position>(
            new Position { X = new Length(-0.05), Y = new Length(-0.05), Z = new Length(0) },
            new Position { X = new Length(0.05), Y = new Length(0.05), Z = new Length(0.05) });

        public PositioningOptions PositioningOptions { get; } = new PositioningOptions();
        public SightPositioning SightPositioning { get; } = new SightPositioning();

        public Position GetPosition(PositioningCoordinateSystem coordinateSystem) => new Position
        {
            X = position.X, Y = position.Y, Z = position.Z, R = position.R, AT = position.AT, BT = position.BT
        };

        public bool IsCoordinateSystemSupported(PositioningCoordinateSystem coordinateSystem) => true;

        public void Move(StageNavigationViewType viewType, Position target, PositioningMoveMode moveMode, PositioningCoordinateSystem coordinateSystem)
        {
            position.X = target.X ?? position.X;
            position.Y = target.Y ?? position.Y;
            position.Z = target.Z ?? position.Z;
            position.R = target.R ?? position.R;
            position.AT = target.AT ?? position.AT;
            position.BT = target.BT ?? position.BT;
            StageMoved?.Invoke(this, new EventArgs<Position>(GetPosition(coordinateSystem)));
            StageMoveCompleted?.Invoke(this, EventArgs.Empty);
        }

        public void Move(StageNavigationViewType viewType, MoveSettings moveSettings) =>
            Move(viewType, moveSettings.Position, moveSettings.MoveMode, moveSettings.CoordinateSystem);
    }
}

namespace Rendario.Applications.SAL.NavigationDevices
{
    public class NavigationSystem
    {
        public NavigationSystem(PositioningCoordinateSystem coordinateSystem, StageNavigationViewType viewType)
        {
            CoordinateSystem = coordinateSystem;
            ViewType = viewType;
        }

        public PositioningCoordinateSystem CoordinateSystem { get; }
        public StageNavigationViewType ViewType { get; }
    }

    public class NavigationPosition
    {
        public NavigationPosition(Position position, NavigationSystem system)
        {
            Position = position;
            System = system;
        }

        public Position Position { get; }
        public NavigationSystem System { get; }
    }

    public class NavigationStrategy
    {
        public bool ResetBeamShiftToZero { get; set; }
    }

    /// <summary>The stage driven through the navigation service; it moves the same stage.</summary>
    public class BulkStage
    {
        readonly Positioning.Positioning stage;

        public BulkStage(Positioning.Positioning stage, bool isAvailable)
        {
            this.stage = stage;
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }

        public bool IsCoordinateSystemAvailable(PositioningCoordinateSystem coordinateSystem) => IsAvailable;

        public void Move(NavigationPosition position, NavigationStrategy strategy) =>
            stage.Move(position.System.ViewType, position.Position, PositioningMoveMode.Shortest, position.System.CoordinateSystem);
    }

    public class NavigationDevices
    {
        public NavigationDevices(Positioning.Positioning stage, bool bulkStageAvailable)
        {
            BulkStage = new BulkStage(stage, bulkStageAvailable);
        }

        public BulkStage BulkStage { get; }
    }
}

namespace Rendario.Applications.SAL.OptionalDevices
{
    public enum SlicerAxisState
    {
        None,
        Ready,
        Moving,
        Error
    }

    /// <summary>One axis of the microtome: it moves at once to where it is sent.</summary>
    public class SlicerAxis
    {
        SlicerAxisState state = SlicerAxisState.Ready;

        public event EventHandler<EventArgs<SlicerAxisState>> StateChanged;

        public Length Position { get; private set; } = new Length(0);
        public Limits<Length> PositionLimits { get; } = new Limits<Length>(new Length(-3e-3), new Length(3e-3));
        public IList<Velocity> AvailableVelocitiesForMove { get; } = new List<Velocity> { new Velocity(0.3e-3), new Velocity(0.6e-3), new Velocity(1.2e-3) };

        public SlicerAxisState State
        {
            get => state;
            set
            {
                state = value;
                StateChanged?.Invoke(this, new EventArgs<SlicerAxisState>(value));
            }
        }

        public void Move(Length distance) => Position = Position + distance;

        public void MoveWithDesiredVelocity(Length distance, Velocity velocity) => Move(distance);

        public void Stop() => State = SlicerAxisState.Ready;
    }

    public interface ISlicer
    {
        bool IsAvailable { get; }
        Value<bool> IsEnabled { get; }
        SlicerAxis Knife { get; }
        SlicerAxis Feed { get; }
    }

    public class Slicer : ISlicer
    {
        public bool IsAvailable { get; set; }
        public Value<bool> IsEnabled { get; } = new Value<bool>(true);
        public SlicerAxis Knife { get; } = new SlicerAxis();
        public SlicerAxis Feed { get; } = new SlicerAxis();
    }

    public class OptionalDevices
    {
        public OptionalDevices(bool slicerAvailable)
        {
            Slicer = new Slicer { IsAvailable = slicerAvailable };
        }

        public ISlicer Slicer { get; }
    }
}

namespace Rendario.Applications.SAL.Alignments
{
    using System.Windows;
    using Rendario.Applications.SAL.Beams;

    public interface IElectronOpticsAlignment
    {
        Value<Point> SourceTilt { get; }
        Value<Point> LensAlignment { get; }
        Value<Point> CorrUIStigUpperX { get; }
        Value<Point> CorrUIStigUpperY { get; }
        ApplyColumnPresetProcedure ApplyColumnPreset { get; }
    }

    public interface IAlignments
    {
        IElectronOpticsAlignment ElectronOpticsAlignment { get; }
    }

    public class Alignments : IAlignments
    {
        public Alignments(ElectronBeam electronBeam)
        {
            ElectronOpticsAlignment = new ElectronOptics(electronBeam);
        }

        public IElectronOpticsAlignment ElectronOpticsAlignment { get; }

        class ElectronOptics : IElectronOpticsAlignment
        {
            public ElectronOptics(ElectronBeam electronBeam)
            {
                ApplyColumnPreset = new ApplyColumnPresetProcedure(electronBeam);
            }

            public Value<Point> SourceTilt { get; } = new Value<Point>(new Point());
            public Value<Point> LensAlignment { get; } = new Value<Point>(new Point());
            public Value<Point> CorrUIStigUpperX { get; } = new Value<Point>(new Point());
            public Value<Point> CorrUIStigUpperY { get; } = new Value<Point>(new Point());
            public ApplyColumnPresetProcedure ApplyColumnPreset { get; }
        }
    }

    /// <summary>Sets the electron column to a preset: landing energy, spot and working distance.</summary>
    public class ApplyColumnPresetProcedure
    {
        readonly ElectronBeam electronBeam;

        public ApplyColumnPresetProcedure(ElectronBeam electronBeam)
        {
            this.electronBeam = electronBeam;
        }

        public ColumnPreset TargetParameters { get; set; }

        public void Start()
        {
            electronBeam.HighVoltage.TargetValue = TargetParameters.LandingEnergy;
            electronBeam.BeamSpot.TargetValue = TargetParameters.Spot;
            if (TargetParameters.WorkingDistance != null)
            {
                electronBeam.WorkingDistance.TargetValue = TargetParameters.WorkingDistance;
            }
        }
    }
}

namespace Rendario.Imaging.RawImage
{
    /// <summary>An 8 or 16 bit grey image.</summary>
    public class GrayImage
    {
        public GrayImage(int width, int height, int bitsPerPixel)
        {
            Descriptor = new ImageDescriptor { Width = width, Height = height, BitsPerPixel = bitsPerPixel };
            Pixels = new ushort[width * height];
        }

        public ImageDescriptor Descriptor { get; }
        public ushort[] Pixels { get; }

        public GrayImage Crop(Rectangle region)
        {
            var result = new GrayImage(region.Width, region.Height, Descriptor.BitsPerPixel);
            for (int y = 0; y < region.Height; y++)
            {
                Array.Copy(Pixels, (region.Y + y) * Descriptor.Width + region.X, result.Pixels, y * region.Width, region.Width);
            }
            return result;
        }
    }

    public class ImageDescriptor
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitsPerPixel { get; set; }
    }
}

namespace Rendario.Imaging.RawImage.Export
{
    public static class ExportExtensions
    {
        /// <summary>The image as a bitmap, its grey values scaled to 8 bits.</summary>
        public static Bitmap ToBitmap(this GrayImage image)
        {
            var bitmap = new Bitmap(image.Descriptor.Width, image.Descriptor.Height);
            int shift = image.Descriptor.BitsPerPixel > 8 ? image.Descriptor.BitsPerPixel - 8 : 0;
            for (int y = 0; y < image.Descriptor.Height; y++)
            {
                for (int x = 0; x < image.Descriptor.Width; x++)
                {
                    int grey = Math.Min(255, image.Pixels[y * image.Descriptor.Width + x] >> shift);
                    bitmap.SetPixel(x, y, Color.FromArgb(grey, grey, grey));
                }
            }
            return bitmap;
        }
    }
}

namespace Rendario.Imaging
{
    /// <summary>An image with the acquisition context and metadata it was taken with.</summary>
    public class AdornedImage : IDisposable
    {
        public AdornedImage(RawImage.GrayImage image, object context, object metadata, string contextAsString)
        {
            Image = image;
            Context = context;
            Metadata = metadata;
            ContextAsString = contextAsString;
        }

        public RawImage.GrayImage Image { get; }
        public object Context { get; }
        public object Metadata { get; }
        public string ContextAsString { get; }

        public void Dispose()
        {
        }
    }
}

namespace Rendario.Imaging.IO
{
    public static class AdornedImageIO
    {
        /// <summary>Saves the image as a TIFF file.</summary>
        public static void Save(string fileName, AdornedImage image) => global::Common.SimpleImageProcessing.ImageIO.Save(image, fileName);
    }
}
