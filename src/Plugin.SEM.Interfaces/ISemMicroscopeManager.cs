/*
 * Declares the plug-in's view of the SEM microscope: one manager interface with connection, beam,
 * stage, imaging, acquisition and slicer members, and events that report connection, axis, beam,
 * working distance, vacuum and limit changes. Most of the manager's methods take a BeamType, so
 * each beam's settings are read and written separately. Stage reads and moves go through
 * SemPositionParameters, which picks a coordinate system and the corrections to use. StageMatrix
 * turns a 3D matrix into sixteen plain numbers so that stage settings can be serialized, and the
 * stage-settings history stacks earlier sample planes.
 */
namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Maps.Plugins.Interfaces;
    using Plugin.SEM.Interfaces.EventArgs;
    using Rendario.Applications.SAL;
    using Rendario.Applications.SAL.Imaging;
    using Rendario.Applications.SAL.InstrumentServices;
    using Rendario.Common.Metadata;
    using Rendario.Common.Quantities;
    using Position = Rendario.Applications.Perseus.Base.Types.Position;

    /// <summary>
    /// The SEM microscope as the plug-in's parts use it: the instrument's beams, stage, imaging
    /// and acquisition settings.
    /// </summary>
    public interface ISemMicroscopeManager
    {
        event EventHandler ConnectionStateChanged;
        event EventHandler AvailableAxesChanged;
        event EventHandler CurrentBeamTypeChanged;
        event EventHandler<BeamPropertyChangedEventArgs<Length>> WorkingDistanceChanged;
        event EventHandler VacuumModeChanged;
        /// <summary>
        /// Each limit event carries its limits in the type of its quantity: Length for working
        /// distance and field width, Time for dwell time, int for line integration and interlacing,
        /// and Voltage for high voltage.
        /// </summary>
        event EventHandler<LimitsChangeEventArgs<Length>> WorkingDistanceLimitsChanged;
        event EventHandler<LimitsChangeEventArgs<Length>> HfwLimitsChanged;
        event EventHandler<LimitsChangeEventArgs<Time>> DwellTimeLimitsChanged;
        event EventHandler<LimitsChangeEventArgs<int>> LineIntegrationLimitsChanged;
        event EventHandler<LimitsChangeEventArgs<int>> ScanInterlacingLimitsChanged;
        event EventHandler<LimitsChangeEventArgs<Voltage>> HighVoltageLimitsChanged;

        /// <summary>
        /// SalMicroscope and SalConnection expose the SAL objects themselves, beside the narrower
        /// Stage, Imaging and Acquisition interfaces declared below.
        /// </summary>
        IMicroscope SalMicroscope { get; }
        IConnection SalConnection { get; }
        bool IsConnected { get; }
        ReadOnlyCollection<BeamType> AvailableBeams { get; }
        BeamType CurrentBeamType { get; set; }
        bool NavCamAvailable { get; }
        string MicroscopeModel { get; }
        bool IsVolumeScope { get; }
        bool IsMultiEnergyAvailable { get; }
        Enums.ElectronColumnType ElectronColumnType { get; }
        ISlicer Slicer { get; }

        IStage Stage { get; }
        IImaging Imaging { get; }
        IAcquisition Acquisition { get; }

        bool CheckMicroscopeConnection();
        IPostActions PostActions { get; }
        /// <summary>In volts.</summary>
        double GetBeamHighVoltage(BeamType beamType);
        Position CurrentStagePosition { get; }
        bool CanRotateStage { get; }
        StageAxisMask AvailableAxes { get; }
        IFovRectangle CurrentFov { get; }
        /// <summary>
        /// Hfw and CurrentFov take no beam, while GetHfw and GetCurrentFov take one; the
        /// unqualified Length that GetHfw returns comes from the usings, so it is a different type
        /// from the fully qualified Perseus Length of this property.
        /// </summary>
        Rendario.Applications.Perseus.Base.Types.Length Hfw { get; }
        bool GetScanRotationAvailable(BeamType beamType);
        bool GetScanRotationControllable(BeamType beamType);
        bool IsElectronBeamModeAvailable(BeamMode beamMode);
        void ApplyMicroscopeSettings(ITileLayer tileLayer);
        Rendario.Applications.Perseus.Base.Types.FovRectangle GetCurrentFov(BeamType beamType);
        void MoveTo(object key, Position position);
        void ApplyAcquisitionParameters(object key, IAcquisitionParameters parametersObject);
        global::Plugin.SEM.Datastructures.Enums.VacuumMode GetVacuumMode();
        void ThrowIfBeamNotAvailable(BeamType beamType);
        IInstrumentInfo GetInstrumentInfo();

        Length GetWorkingDistance(BeamType beamType);
        /// <summary>
        /// The useSettleTime default differs: it is true here and false on SetHfw, so a call that
        /// leaves it out passes different values to the two setters.
        /// </summary>
        bool SetWorkingDistance(BeamType beamType, Length workingDistance, bool useSettleTime = true);
        Limits<Length> GetWorkingDistanceLimits(BeamType beamType);
        Limits<Voltage> GetBeamHighVoltageLimits(BeamType beamType);

        bool SetHfw(BeamType beamType, Length hfw, bool useSettleTime = false);
        Length GetHfw(BeamType beamType);
        double GetScanRotationDeg(BeamType beamType);
        double GetBeamCurrent(BeamType beamType);
        double ComputeSpotFromBeamCurrent(BeamType beamType, double targetBeamCurrentValue);
        /// <summary>
        /// The getter returns a WPF Point of plain doubles while the setter takes a
        /// Point&lt;Voltage&gt;, so a value read here must be converted before it is written back
        /// through SetBeamStigmation.
        /// </summary>
        System.Windows.Point GetBeamStigmation(BeamType beamType);
        void SetBeamStigmation(BeamType beamType, Point<Voltage> value);
        Rendario.Applications.SAL.Alignments.IElectronOpticsAlignment GetElectronAlignments();
        IBeamModeDescription GetCurrentElectronBeamMode();
        IReducedAreaLoc GetReducedAreaLocation(BeamType beamType);
        void SetReducedAreaLocation(BeamType beamType, IReducedAreaLoc reducedAreaLocation);
        ScanResolution FindNearestResolution(ScanResolution tileResolution, BeamType beamType);
        Limits<Length> GetHfwLimits(BeamType beamType);
        void SetScanRotationDeg(BeamType beamType, double degrees);
        void SetBeamCurrent(BeamType beamType, double beamCurrent_A);
        void SetElectronOpticalUsecase(BeamMode mode);
        bool IsBeamOn(BeamType beamType);
        void TurnBeam(BeamType beamType, bool on);

        void ApplyCurrentScanRotationCalibrationOffset();
        void ResetCurrentScanRotationCalibrationOffset();
    }

    /// <summary>
    /// Extends ISemStage, which ISemManager exposes to the host with no members, adding the
    /// movement, position and correction members that the plug-in uses itself.
    /// </summary>
    public interface IStage : ISemStage
    {
        event EventHandler IsStageMovingChanged;
        event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        PositioningCoordinateSystem DefaultCoordinateSystem { get; }
        bool IsStageMoving { get; }
        Position CurrentStagePosition { get; }

        /// <summary>
        /// Reads and moves take a SemPositionParameters that picks the coordinate system, the beam
        /// and whether the beam and mechanical corrections apply; SemPositionParameters.Default
        /// picks the current system with both corrections.
        /// </summary>
        Position GetCurrentStagePosition(SemPositionParameters positionParams);
        void MoveTo(Position position, SemPositionParameters positionParams);
        /// <summary>
        /// Unlike MoveTo, it takes the caller's microscope lock as an IDisposable and returns void,
        /// so it gives the caller no task to await for the end of the move.
        /// </summary>
        void MoveToAsync(Position position, SemPositionParameters positionParams, IDisposable microscopeLock);
        void EnsureSightPosition(BeamType beamType);
        /// <summary>The shift of the beam that the user interface's positions are corrected by.</summary>
        void SetUIPositionCorrections(Rendario.Applications.Perseus.Base.Types.Length x, Rendario.Applications.Perseus.Base.Types.Length y);
        void ClearUIPositionCorrections();
        void SetBeamShift(BeamType beamType, Rendario.Pair<double> value);
        Rendario.Pair<double> GetBeamShift(BeamType beamType);
        Rendario.Pair<double> GetBeamShiftLimits(BeamType beamType);
        /// <summary>
        /// Each of the three corrections, the UI one, the mechanical one and the beam one, is set
        /// as an X and a Y length and has its own Clear method.
        /// </summary>
        void SetMechanicalPositionCorrection(Rendario.Applications.Perseus.Base.Types.Length x, Rendario.Applications.Perseus.Base.Types.Length y);
        void ClearMechanicalPositionCorrection();
        void SetBeamPositionCorrection(Rendario.Applications.Perseus.Base.Types.Length x, Rendario.Applications.Perseus.Base.Types.Length y);
        void ClearBeamPositionCorrection();
        /// <summary>Takes the sample plane of the open project and the planes mapped before it.</summary>
        void SetStageSettingsAndHistory(ISemStageSettings stageSettings, ISemStageSettingsHistory history);
    }

    /// <summary>The stage as the host and other plug-ins reach it through ISemManager.</summary>
    public interface ISemStage
    {
    }

    /// <summary>The SEM microscope as the host reaches it.</summary>
    public interface ISemManager
    {
        ISemStage Stage { get; }
    }

    public interface ISemScanRotation
    {
    }

    public interface IImaging
    {
        IList<DetectorType> GetAllAvailableDetectorTypes(BeamType beamType);
        IList<DetectorType> GetAvailableDetectorTypes(BeamType beamType);
        /// <summary>
        /// Takes a quad index, unlike the overload below, which has none.
        /// </summary>
        Detector GetDetectorSettings(BeamType beamType, int quad);
        /// <summary>The settings of the beam's attached detector.</summary>
        Detector GetDetectorSettings(BeamType beamType);
        Detector GetActiveDetector(BeamType beamType, int quad);
        void SetDetector(BeamType beamType, int quad, Detector detector);
        bool StopAcquiring(BeamType beamType);
        void StartAcquiring(BeamType beamType);
        ScanSettings GetCurrentScanSettings(BeamType beamType);
        void SetCurrentScanSettings(BeamType beamType, ScanSettings scanSettings);
        /// <summary>
        /// GrabImage takes neither a beam nor a quad, unlike the other members here.
        /// </summary>
        Rendario.Imaging.AdornedImage GrabImage();
        /// <summary>The image that the instrument's user interface shows for the beam and quad, or null.</summary>
        Rendario.Imaging.AdornedImage CopyImageFromXTUI(BeamType beamType, int quadIndex);
    }

    public interface IAcquisition
    {
        ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType, bool isMea);
        ScanResolution GetScanResolution(BeamType beamType);
        void SetScanningMode(BeamType beamType, ScanMode mode);
        ScanMode GetScanningMode(BeamType beamType);
        bool IsScanInterlacingApplied(BeamType beamType);
        Time GetDwellTime(BeamType beamType);
        Limits<Time> GetDwellTimeLimits(BeamType beamType);
        /// <summary>
        /// The frame count comes back as uint, but line integration and interlacing come back as
        /// int; ISemAcquisitionParameters holds those two as uint, so copying them there needs an
        /// explicit cast.
        /// </summary>
        uint GetNumberOfFrames(BeamType beamType);
        int GetLineIntegration(BeamType beamType);
        bool IsLineIntegrationSupported(BeamType beamType);
        Limits<int> GetLineIntegrationLimits(BeamType beamType);
        int GetScanInterlacing(BeamType beamType);
        bool IsScanInterlacingSupported(BeamType beamType);
        Limits<int> GetScanInterlacingLimits(BeamType beamType);
    }

    /// <summary>The microtome of the SBFI instrument.</summary>
    public interface ISlicer
    {
        /// <summary>
        /// The handler's bool argument is the new value of the readiness that the event reports.
        /// </summary>
        event EventHandler<bool> ReadyForSBFIChanged;

        bool IsAvailable { get; }
    }

    /// <summary>The state of the microtome as last read.</summary>
    public class SlicerStatus
    {
        /// <summary>
        /// Public fields with no logic: a new instance reads as unavailable and disabled, with zero
        /// feed and knife and both axis states at their type's default, until the fields are filled
        /// in.
        /// </summary>
        public bool device_available;
        public bool device_enabled;
        public double feed;
        public double knife;
        public Rendario.Applications.SAL.OptionalDevices.SlicerAxisState feed_state;
        public Rendario.Applications.SAL.OptionalDevices.SlicerAxisState knife_state;
    }

    /// <summary>The vacuum chamber's pumping state and its changes.</summary>
    public interface IVacuumChamber
    {
    }

    public interface IBeamModes
    {
    }

    /// <summary>How a stage position is read and reached: its coordinate system and corrections.</summary>
    public class SemPositionParameters
    {
        /// <summary>
        /// Built once and shared: its properties have public setters, so a change made through
        /// Default is seen by every later user of it. BeamType is never set here and keeps its
        /// type's default value.
        /// </summary>
        public static SemPositionParameters Default { get; } = new SemPositionParameters
        {
            CoordinateSystem = PositioningCoordinateSystem.Current,
            UseBeamPositionCorrection = true,
            UseMechanicalPositionCorrection = true
        };

        /// <summary>Sets the coordinate system that acquisitions position the stage in.</summary>
        public static void SetAcquisitionCoordinateSystem(PositioningCoordinateSystem coordinateSystem) => AcquisitionCoordinateSystem = coordinateSystem;

        /// <summary>
        /// Process-wide and changed only through SetAcquisitionCoordinateSystem; it starts as
        /// RawMoveCorrectly, and Default does not read it but always uses Current.
        /// </summary>
        public static PositioningCoordinateSystem AcquisitionCoordinateSystem { get; private set; } = PositioningCoordinateSystem.RawMoveCorrectly;

        /// <summary>The acquisitions' coordinate system, with no beam or mechanical correction.</summary>
        public static SemPositionParameters AcquisitionNoCorrection => GetAcquisitionNoCorrection(BeamType.Electron);

        /// <summary>
        /// Builds a new instance on each call and reads AcquisitionCoordinateSystem at that moment,
        /// so instances made earlier keep the system they had; both correction flags stay false.
        /// AcquisitionNoCorrection is this call with BeamType.Electron.
        /// </summary>
        public static SemPositionParameters GetAcquisitionNoCorrection(BeamType beamType) => new SemPositionParameters
        {
            CoordinateSystem = AcquisitionCoordinateSystem,
            BeamType = beamType
        };

        public PositioningCoordinateSystem CoordinateSystem { get; set; }
        public BeamType BeamType { get; set; }
        public bool UseBeamPositionCorrection { get; set; }
        public bool UseMechanicalPositionCorrection { get; set; }

        /// <summary>
        /// The flags print through bool formatting, so a value from GetAcquisitionNoCorrection ends
        /// with "beam correction=False mechanical correction=False".
        /// </summary>
        public override string ToString() =>
            $"{CoordinateSystem} {BeamType} beam correction={UseBeamPositionCorrection} mechanical correction={UseMechanicalPositionCorrection}";
    }

    /// <summary>The beams as the stage's working distance is asked for.</summary>
    public enum SemBeamType
    {
        Ebic,
        Fib
    }

    /// <summary>A rule that a stage movement must keep, correcting the target where it can.</summary>
    public interface ISemPositionConstraint
    {
        bool TryCorrectMovement(Position start, Position end, out Position corrected);
    }

    /// <summary>Something that holds the stage still while it is locked.</summary>
    public interface ISemStageLock
    {
        event EventHandler IsLockedChanged;

        bool IsLocked { get; }
        string Message { get; }
    }

    /// <summary>The mapped sample plane of a project.</summary>
    public interface ISemStageSettings
    {
        StageMatrix StageToMechanicalMatrix { get; set; }
        double SampleTiltDegrees { get; set; }
    }

    /// <summary>
    /// A stage to mechanical matrix as its sixteen values, row by row; it converts to and from the
    /// WPF matrix, so that settings that hold it are plain numbers.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public struct StageMatrix
    {
        /// <summary>
        /// Null in a default StageMatrix. Otherwise it holds M11 to M14, M21 to M24, M31 to M34,
        /// then OffsetX, OffsetY, OffsetZ and M44, which is the argument order of the sixteen-value
        /// Matrix3D constructor, so a round trip gives back the same matrix.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        private double[] values;

        /// <summary>
        /// A null array becomes Identity, so default(StageMatrix) reads as no transform; an array
        /// shorter than sixteen throws IndexOutOfRangeException, and entries past the sixteenth are
        /// ignored.
        /// </summary>
        public static implicit operator System.Windows.Media.Media3D.Matrix3D(StageMatrix m)
        {
            var v = m.values;
            return v == null ? System.Windows.Media.Media3D.Matrix3D.Identity
                : new System.Windows.Media.Media3D.Matrix3D(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15]);
        }

        /// <summary>
        /// Fills a new array on each conversion, so Identity turns into a non-null array of ones
        /// and zeros rather than back into the null of a default StageMatrix. A translation by (2,
        /// 3, 4) stores 2, 3 and 4 at indexes 12 to 14.
        /// </summary>
        public static implicit operator StageMatrix(System.Windows.Media.Media3D.Matrix3D m) => new StageMatrix
        {
            values = new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.OffsetX, m.OffsetY, m.OffsetZ, m.M44 }
        };
    }

    /// <summary>The sample planes mapped earlier, the latest on top.</summary>
    public interface ISemStageSettingsHistory
    {
        event EventHandler StageSettingsHistoryChanged;

        void Clear();
        void PushStageSettings(ISemStageSettings stageSettings);
        ISemStageSettings PopStageSettings();
        ISemStageSettings PeekStageSettings();
    }

    /// <summary>
    /// Immutable once built; it carries the plane as a WPF Matrix3D and the tilt as an Angle, where
    /// ISemStageSettings holds a StageMatrix and a tilt in degrees as a double.
    /// </summary>
    public class SamplePlaneChangedEventArgs : System.EventArgs
    {
        public SamplePlaneChangedEventArgs(bool isSet, System.Windows.Media.Media3D.Matrix3D stageToMechanical, Rendario.Applications.Perseus.Base.Types.Angle sampleTilt)
        {
            IsSet = isSet;
            StageToMechanical = stageToMechanical;
            SampleTilt = sampleTilt;
        }

        public bool IsSet { get; }
        public System.Windows.Media.Media3D.Matrix3D StageToMechanical { get; }
        public Rendario.Applications.Perseus.Base.Types.Angle SampleTilt { get; }
    }

    public interface IPostActions
    {
        void ExecuteSleepActions();
    }

    /// <summary>
    /// Keeps the scan rotation calibration offset applied until it is disposed.
    /// </summary>
    public interface ICurrentScanRotationCalibrationOffset : IDisposable
    {
    }

    public interface IBeamModeDescription
    {
        string UserString { get; }
        BeamMode Mode { get; }
    }

    /// <summary>
    /// Only the four edges can be set, each through its own method; Width and Height have getters
    /// alone.
    /// </summary>
    public interface IReducedAreaLoc
    {
        double Left { get; }
        double Top { get; }
        double Right { get; }
        double Bottom { get; }
        double Width { get; }
        double Height { get; }

        void SetLeft(double value);
        void SetTop(double value);
        void SetRight(double value);
        void SetBottom(double value);
    }
}
