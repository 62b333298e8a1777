namespace Plugin.SEM.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Rendario.Applications.SAL;
    using Rendario.Applications.SAL.InstrumentServices;
    using Rendario.Common.Metadata;
    using Rendario.Common.Quantities;

    /// <summary>
    /// The SEM microscope as the plug-in's parts use it: the instrument's beams, stage, imaging
    /// and acquisition settings.
    /// </summary>
    public interface ISemMicroscopeManager
    {
        event EventHandler ConnectionStateChanged;

        IMicroscope SalMicroscope { get; }
        IConnection SalConnection { get; }
        bool IsConnected { get; }
        ReadOnlyCollection<BeamType> AvailableBeams { get; }
        BeamType CurrentBeamType { get; set; }
        bool NavCamAvailable { get; }

        IStage Stage { get; }
        IImaging Imaging { get; }
        IAcquisition Acquisition { get; }

        void ThrowIfBeamNotAvailable(BeamType beamType);
        IInstrumentInfo GetInstrumentInfo();

        bool SetHfw(BeamType beamType, Length hfw, bool useSettleTime = false);
        Limits<Length> GetHfwLimits(BeamType beamType);
        void SetScanRotationDeg(BeamType beamType, double degrees);
        void SetBeamCurrent(BeamType beamType, double BeamCurrent_A);
        void SetElectronOpticalUsecase(BeamMode mode);
        bool IsBeamOn(BeamType beamType);
        void TurnBeam(BeamType beamType, bool on);

        void ApplyCurrentScanRotationCalibrationOffset();
        void ResetCurrentScanRotationCalibrationOffset();
    }

    public interface IStage
    {
        PositioningCoordinateSystem DefaultCoordinateSystem { get; }

        void EnsureSightPosition(BeamType beamType);
    }

    public interface IImaging
    {
        IList<DetectorType> GetAllAvailableDetectorTypes(BeamType beamType);
        IList<DetectorType> GetAvailableDetectorTypes(BeamType beamType);
        Detector GetDetectorSettings(BeamType beamType, int quad);
    }

    public interface IAcquisition
    {
        ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType, bool isMea);
        ScanResolution GetScanResolution(BeamType beamType);
        Time GetDwellTime(BeamType beamType);
        uint GetNumberOfFrames(BeamType beamType);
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
        BeamMode BeamMode { get; }
    }

    public interface IReducedAreaLoc
    {
        double Left { get; }
        double Top { get; }
        double Right { get; }
        double Bottom { get; }
    }

    public enum MicroscopeType
    {
        Unknown,
        Magellan,
        Verios,
        Helios,
        Scios,
        Artemis,
        Apreo,
        Volumescope
    }
}
