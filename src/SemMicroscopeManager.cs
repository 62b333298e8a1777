/*
 * Wraps a SEM/FIB instrument, reached through SDB, behind the map application's microscope, stage,
 * focus, snapshot and scan-rotation interfaces. At construction it checks the connection, reads
 * the instrument's beams, fills per-beam caches (HFW, scan resolution, working distance, scan
 * rotation) and subscribes to instrument events that keep those caches current and are raised
 * again as this class's own events. Reads go through the caches and fill them on a miss. Writes go
 * straight to the instrument, passing through a per-beam HFW correction multiplier and any applied
 * scan-rotation calibration offset. Tile-layer parameters are either pushed to the instrument
 * (ApplyTileSetDefinition) or pulled from it (ApplyMicroscopeSettings), and a 10-second timer
 * polls the connection while it is up.
 */
using Rendario.Common.Quantities;
using Rendario.Applications.Perseus.Plugin.SEM.Datastructures.Enums.Acquisition;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Alignments;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.InstrumentServices;
using Rendario.Applications.SAL.Positioning;
using Rendario.Imaging.RawImage;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.LoggingService;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Datastructures;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Rendario.Imaging.RawImage.Export;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using ISemAcquisitionParameters = Plugin.SEM.Interfaces.ISemAcquisitionParameters;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using SalScanMode = Rendario.Applications.SAL.ScanMode;
using SalScanResolution = Rendario.Applications.SAL.ScanResolution;
using SemPositioningCoordinateSystem = Rendario.Applications.SAL.PositioningCoordinateSystem;
using VsAcquisitionParameters = Plugin.SEM.Model.Project.VsAcquisitionParameters;
using VacuumMode = Plugin.SEM.Datastructures.Enums.VacuumMode;
using Rect = System.Windows.Rect;
using Common.SimpleImageProcessing;
using Plugin.SEM.Extensions;
using Plugin.SEM.Interfaces.EventArgs;
using System.Diagnostics;
using Rendario.Applications.SAL.Imaging;
using Maps.Common.Services;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class  SemMicroscopeManager : ISemManager, IMicroscopeManager, IPluginInteroperability, IPluginDescriptor, ISemMicroscopeManager, IMicroscopeFocus, IStageDiameterGeometry, IStageGeometry, ISnapshot, ISemScanRotation, IScanRotation, IDisposable
    {
        private const string LogOriginator = "MicroscopeManager";

        private readonly IPluginDescriptor pluginDescriptor;
        private readonly ISemSettingsService semAppSettingsService;
        private readonly IServiceLocator serviceFactory;
        private readonly IViewerService viewerService;
        private readonly ISystemLockService systemLockService;

        /// <summary>
        /// Maps each tile layer to its SEM acquisition parameters. A layer counts as a SEM layer
        /// only if this cache already holds parameters for it (see IsSemTileLayer).
        /// </summary>
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;

        /// <summary>
        /// Runs once, before the type is first used. It reads appSettings from the configuration of
        /// the assembly that holds SDB and fills the three static settings that every instance
        /// shares. Any exception thrown here surfaces as a TypeInitializationException on first use
        /// of the type.
        /// </summary>
        static SemMicroscopeManager()
        {

            // The cast assumes the section exists.
            System.Configuration.AppSettingsSection appsettings = (System.Configuration.AppSettingsSection) ConfigurationManager.OpenExeConfiguration(typeof (SDB).Assembly.Location).GetSection("appSettings");
            // An absent or empty "Online" value leaves Online at its default of false. A
            // non-boolean value makes bool.Parse throw.
            if (!String.IsNullOrEmpty(appsettings.Settings["Online"]?.Value))
                Online = bool.Parse(appsettings.Settings["Online"].Value);

            // The value is read as a float in micrometers; for example "500" gives 500 µm. A
            // missing key or an empty value gives 0 µm, and non-numeric text makes float.Parse
            // throw.
            if (appsettings.Settings.AllKeys.Contains("MinimalSafeWD") && !String.IsNullOrEmpty(appsettings.Settings["MinimalSafeWD"].Value))
                MinimalSafeWD = Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers(float.Parse(appsettings.Settings["MinimalSafeWD"].Value));
            else
                MinimalSafeWD = Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers(0);

            // Any non-empty value is taken as it stands, without checks. Otherwise the built-in
            // default string is used.
            if (appsettings.Settings.AllKeys.Contains("StageStacking") && !String.IsNullOrEmpty(appsettings.Settings["StageStacking"].Value))
                StageStacking = appsettings.Settings["StageStacking"].Value;
            else
                StageStacking = "ryxZt";

        }

        /// <summary>
        /// The order of the steps matters. Services and the timer handler are wired first, then the
        /// connection is probed, which can fill beams and caches. The helper objects that receive
        /// this instance are built only after that, and mode lists are built last because they read
        /// AvailableBeams.
        /// </summary>
        public SemMicroscopeManager(IServiceLocator serviceFactory,
                                    ISemSettingsService semAppSettingsService,
                                    IPluginDescriptor pluginDescriptor,
                                    ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache)
        {
            this.tileLayerDataCache = tileLayerDataCache;

            this.pluginDescriptor = pluginDescriptor;
            this.semAppSettingsService = semAppSettingsService;

            this.serviceFactory = serviceFactory;
            systemLockService = serviceFactory.GetService<ISystemLockService>();
            viewerService = serviceFactory.GetService<IViewerService>();
            viewerService.ViewerIsInitializedChanged += ViewerService_ViewerIsInitializedChanged;

            // The handler is attached before the first connection check, so
            // CheckMicroscopeConnection can already switch the timer on when the instrument
            // answers.
            keepAliveTimer.Elapsed += KeepAliveTimer_Elapsed;

            StatusList = new ObservableCollection<MicroscopeMessage>();

            // CheckMicroscopeConnection sets ConnectionState as a side effect, which raises the
            // connection events and recomputes the stage axes before any beam is known.
            if (CheckMicroscopeConnection())
            {
                ConnectToMicroscope();
            }
            else
            {
                // When offline, a fixed Electron and Ion list stands in for the instrument's
                // beams. Beam checks and mode lists then work, but no caches or instrument events
                // are set up.
                availableBeams = new List<Rendario.Common.Metadata.BeamType> {Rendario.Common.Metadata.BeamType.Electron, Rendario.Common.Metadata.BeamType.Ion};
                CurrentBeamType = Rendario.Common.Metadata.BeamType.Electron;
                DefaultBeamType = Rendario.Common.Metadata.BeamType.Electron;
            }

            // Called again here because the connection probe may have run before anything changed
            // ConnectionState, so the axis mask and CanRotateStage still need their first values.
            UpdateAxesAvailability();

            // Each helper receives this manager and calls back into it, so they are created only
            // after beams and caches exist.
            Stage = new Stage(this, semAppSettingsService, systemLockService, serviceFactory.GetService<IDialogService>());
            Acquisition = new Acquisition(this, semAppSettingsService);
            Imaging = new Managers.Microscope.Imaging(this, semAppSettingsService);
            PostActions = new PostActions(this, semAppSettingsService);
            Slicer = new Slicer(this);
            // When offline, MicroscopeVersion is an empty Version, so the translator receives a
            // major version of 0.
            DetectorNameTranslator = new DetectorNameTranslator(MicroscopeVersion.Major);
            VacuumChamber = new VacuumChamberStateWatcher(this);
            // Keeps a local copy of the stage position. GetCurrentFov reads this copy rather than
            // asking the stage each time.
            Stage.CurrentStagePositionChanged += StageOnCurrentStagePositionChanged;
            currentStagePosition = Stage.CurrentStagePosition;

            InitAvailableModesForJobType();
        }

        /// <summary>
        /// Builds the mode names offered for each job type from the available beams. With Electron
        /// and Ion, Mea gets "Electron" and "Ion", and Bulk gets "Electron SBFI High Vacuum",
        /// "Electron SBFI Low Vacuum", "Ion SBFI High Vacuum" and "Ion SBFI Low Vacuum".
        /// </summary>
        private void InitAvailableModesForJobType()
        {
            availableModesForJobType = new Dictionary<JobType, IList<string>>();

            var jobTypes = (JobType[])Enum.GetValues(typeof(JobType));
            foreach (var jobType in jobTypes)
            {
                if (jobType == JobType.Mea)
                {
                    var modes = AvailableBeams.Select(GetMode).ToList();
                    availableModesForJobType.Add(jobType, modes);
                }
                else if (jobType == JobType.Bulk)
                {
                    var modes = new List<string>();


                    foreach (var beam in AvailableBeams)
                    {
                        modes.Add(GetSBFIModeForVacuumMode(beam, VacuumMode.High));
                        modes.Add(GetSBFIModeForVacuumMode(beam, VacuumMode.Low));
                    }

                    availableModesForJobType.Add(jobType, modes);
                }
                else
                {
                    // Every JobType value must be handled here. A new enum member makes the
                    // constructor throw until a branch is added for it.
                    throw new NotSupportedException($"Could not setup available modes for unknown job type: {jobType}");
                }
            }
        }


        /// <summary>
        /// Produces the mode name for a beam in a vacuum mode. For example, Ion with Low gives "Ion
        /// SBFI Low Vacuum". Any other vacuum mode gives just the beam name, which matches the
        /// Mea-style mode.
        /// </summary>
        public static string GetSBFIModeForVacuumMode(Rendario.Common.Metadata.BeamType beam, VacuumMode vacuumMode)
        {
            switch (vacuumMode)
            {
                case VacuumMode.High:
                    return $"{beam} SBFI High Vacuum";
                case VacuumMode.Low:
                    return $"{beam} SBFI Low Vacuum";
                default:
                    return $"{beam}";
            }
        }
        
        /// <summary>
        /// Without a job type service the list is empty. Otherwise the lookup cannot miss, because
        /// InitAvailableModesForJobType adds an entry for every JobType value or throws.
        /// </summary>
        public IList<string> GetAvailableModes()
        {
            if (jobTypeService != null)
            {
                return availableModesForJobType[jobTypeService.JobType];
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Concatenates the mode lists of all job types into one new list. The Mea and Bulk names
        /// cannot collide, because Bulk names always carry the SBFI suffix.
        /// </summary>
        public IList<string> GetAllModes()
        {
            var modes = new List<string>();
            foreach (var availableModes in availableModesForJobType.Values)
            {
                modes.AddRange(availableModes);
            }
            return modes;
        }


        /// <summary>
        /// Not assigned by this class. ApplyAcquisitionParameters dereferences it, so the owner
        /// must set it before that call.
        /// </summary>
        public IAcquisitionManager AcquisitionManager { get; set; }

        /// <summary>
        /// Write-only. The old service's handlers are detached before the new ones are attached, so
        /// assigning the same instance twice does not subscribe twice.
        /// </summary>
        public IJobTypeService JobTypeService
        {
            set
            {
                if (jobTypeService != null)
                {

                    jobTypeService.JobTypeChanged -= JobTypeService_JobTypeChanged;
                    jobTypeService.JobTypeChanging -= JobTypeService_JobTypeChanging;
                }
                jobTypeService = value;
                if (jobTypeService != null)
                {
                    // Applies the service's current job type at once, so sparse-tile support and
                    // the acquisition coordinate system match it even before the first
                    // JobTypeChanged event.
                    OnJobTypeChanged(jobTypeService.JobType);
                    jobTypeService.JobTypeChanged += JobTypeService_JobTypeChanged;
                    jobTypeService.JobTypeChanging += JobTypeService_JobTypeChanging;
                }
            }
        }

        private void JobTypeService_JobTypeChanging(object sender, EventArgs e)
        {
            OnJobTypeChanging(jobTypeService.JobType);
        }

        /// <summary>
        /// Derives CurrentMode from a job type. For Bulk, the chamber's vacuum mode picks the SBFI
        /// variant: High vacuum with Electron gives "Electron SBFI High Vacuum".
        /// </summary>
        private void OnJobTypeChanging(JobType jobType)
        {
            switch (jobType)
            {
                case JobType.Mea:
                    CurrentMode = CurrentBeamType.ToString();
                    break;
                case JobType.Bulk:
                    var vacuumMode = GetVacuumMode();
                    if (vacuumMode == VacuumMode.High || vacuumMode == VacuumMode.Low)
                    {
                        CurrentMode = GetSBFIModeForVacuumMode(CurrentBeamType, vacuumMode);
                    }
                    else
                    {
                        // GetVacuumMode only returns High, Low or Unknown, so this branch sets the
                        // mode to the enum name "Unknown".
                        CurrentMode = vacuumMode.ToString();
                    }
                    break;
                default:
                    CurrentMode = CurrentBeamType.ToString();
                    break;
            }
        }

        /// <summary>
        /// The interval is 10 000 ms. The timer starts disabled and is switched on only by
        /// CheckMicroscopeConnection when the instrument is connected. Elapsed runs on a
        /// thread-pool thread.
        /// </summary>
        private System.Timers.Timer keepAliveTimer = new System.Timers.Timer(TimeSpan.FromSeconds(10).TotalMilliseconds);

        #region fieldsOccupationSAL

        /// <summary>
        /// The per-beam caches below are filled in ConnectToMicroscope or lazily by the getters,
        /// and kept current by the instrument event handlers. A beam missing from a cache is read
        /// from the instrument on first access.
        /// </summary>
        private Dictionary<Rendario.Common.Metadata.BeamType, bool> scanRotationControllableCache =
            new Dictionary<Rendario.Common.Metadata.BeamType, bool>();

        private Dictionary<Rendario.Common.Metadata.BeamType, Angle> scanRotationAngleCache =
            new Dictionary<Rendario.Common.Metadata.BeamType, Angle>();

        private Dictionary<Rendario.Common.Metadata.BeamType, Limits<Angle>> scanRotationLogicalLimitsCache =
            new Dictionary<Rendario.Common.Metadata.BeamType, Limits<Angle>>();

        /// <summary>
        /// Holds the instrument's raw HFW per beam, before the correction multiplier is applied.
        /// GetHfw divides by the multiplier on every read.
        /// </summary>
        private Dictionary<Rendario.Common.Metadata.BeamType, Length> hfwCache = new Dictionary<Rendario.Common.Metadata.BeamType, Length>();

        private Dictionary<Rendario.Common.Metadata.BeamType, ScanResolution> scanResolutionCache = new Dictionary<Rendario.Common.Metadata.BeamType, ScanResolution>();

        private Dictionary<Rendario.Common.Metadata.BeamType, List<ScanResolution>> availableScanResolutionCache =
            new Dictionary<Rendario.Common.Metadata.BeamType, List<ScanResolution>>();

        private Dictionary<Rendario.Common.Metadata.BeamType, Length> workingDistanceCache = new Dictionary<Rendario.Common.Metadata.BeamType, Length>();

        /// <summary>
        /// A beam with no entry uses a multiplier of 1.0 (see GetHfwCorrectionMultiplier).
        /// </summary>
        private Dictionary<Rendario.Common.Metadata.BeamType, double> hfwCorrectionMultipliers =
            new Dictionary<Rendario.Common.Metadata.BeamType, double>();

        private List<Rendario.Common.Metadata.BeamType> availableBeams;
        /// <summary>
        /// Starts as Electron before any connection, so setting CurrentBeamType to Electron during
        /// connection does not run the setter's change logic.
        /// </summary>
        private Rendario.Common.Metadata.BeamType currentBeamType = Rendario.Common.Metadata.BeamType.Electron;

        private Dictionary<Rendario.Common.Metadata.BeamType, Angle> scanRotationCalibrationOffsets =
            new Dictionary<Rendario.Common.Metadata.BeamType, Angle>();

        /// <summary>
        /// Records only the offsets actually added to the instrument's scan rotation. This lets
        /// each beam's offset be applied at most once and subtracted exactly on reset or on read.
        /// </summary>
        private Dictionary<Rendario.Common.Metadata.BeamType, Angle> appliedScanRotationCalibrationOffsets =
            new Dictionary<Rendario.Common.Metadata.BeamType, Angle>();
        
        
        private Dictionary<JobType, IList<string>> availableModesForJobType;
        private string currentMode;
        private IJobTypeService jobTypeService;
        private bool disposed;
        /// <summary>
        /// Filled lazily on the first read of ElectronColumnType and then kept for the life of the
        /// instance.
        /// </summary>
        private ElectronColumnType? electronColumnType;
        private Position currentStagePosition;
        private bool canSetScanRotation;
        private Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Angle> scanRotationLimits;
        private bool canRotateStage;
        private StageAxisMask availableAxes;
        private bool isConnected;
        private MicroscopeConnectionState connectionState;

        #endregion

        public event EventHandler<BeamPropertyChangedEventArgs<ScanResolution>> ScanResolutionChanged;
        public event EventHandler<BeamPropertyChangedEventArgs<int>> ScanInterlacingChanged;
        public event EventHandler<BeamPropertyChangedEventArgs<Voltage>> HighVoltageChanges;

        public event EventHandler<BeamPropertyChangedEventArgs<int>> LineIntegrationChanged;
        public event EventHandler<BeamPropertyChangedEventArgs<Time>> DwellTimeChanged;
        public event EventHandler<BeamPropertyChangedEventArgs<Length>> BeamHfwChanged;
        public event EventHandler<BeamPropertyChangedEventArgs<Angle>> ScanRotationChanged;
        public event EventHandler<BeamPropertyChangedEventArgs<Length>> WorkingDistanceChanged;

        public event EventHandler<LimitsChangeEventArgs<Length>> WorkingDistanceLimitsChanged;
        public event EventHandler<LimitsChangeEventArgs<Length>> HfwLimitsChanged;
        public event EventHandler<LimitsChangeEventArgs<Time>> DwellTimeLimitsChanged;
        public event EventHandler<LimitsChangeEventArgs<int>> LineIntegrationLimitsChanged;
        public event EventHandler<LimitsChangeEventArgs<int>> ScanInterlacingLimitsChanged;
        public event EventHandler<LimitsChangeEventArgs<Voltage>> HighVoltageLimitsChanged;

        public event EventHandler<HfwChangedEventArgs> HfwChanged;
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> CanRotateStageChanged;
        public event EventHandler IsConnectedChanged;

        #region ISemManager implementation

        public event EventHandler ConnectionStateChanged;
        /// <summary>
        /// Subscriptions are forwarded straight to Stage's own event, so handlers receive whatever
        /// sender and arguments Stage raises.
        /// </summary>
        public event EventHandler IsStageMovingChanged
        {
            add{Stage.IsStageMovingChanged += value;}
            remove {Stage.IsStageMovingChanged -= value;}
        }
        public event EventHandler AvailableAxesChanged;
        public event EventHandler ScanRotationAngleChanged;
        public event EventHandler ScanRotationLimitsChanged;
        public event EventHandler CanSetScanRotationChanged;
        public event EventHandler CurrentModeChanged;
        public event EventHandler StageGeometryChanged;
        public event EventHandler CurrentBeamTypeChanged;
        public event EventHandler VacuumModeChanged;
        public event EventHandler AvailableElectronBeamModesChanged;
        public event EventHandler SparseTileSetsSupportChanged;
        public event EventHandler<Maps.Plugins.Interfaces.StagePositionChangedEventArgs> CurrentStagePositionChanged
        {
            add{Stage.CurrentStagePositionChanged += value;}
            remove {Stage.CurrentStagePositionChanged -= value;}
        }


        public Guid PluginGuid => pluginDescriptor.PluginGuid;


        public static bool Online { get; private set; }
        /// <summary>
        /// Uses the electron beam's eucentric working distance when the instrument reports one.
        /// Otherwise it falls back to 7000 µm (7 mm).
        /// </summary>
        public static Rendario.Applications.Perseus.Base.Types.Length EucentricWD
        {
            get
            {
                if (SDB.Microscope.Beams.ElectronBeam.EucentricWorkingDistance.IsAvailable)
                {
                    return SDB.Microscope.Beams.ElectronBeam.EucentricWorkingDistance.ActualValue.ToBaseType();
                }
                return Rendario.Applications.Perseus.Base.Types.Length.FromMicrometers(7000);
            }
        }

        public static Rendario.Applications.Perseus.Base.Types.Length MinimalSafeWD { get; private set; }
        public static string StageStacking { get; private set; }

        public Rendario.Applications.Perseus.Base.Types.Length? StageDiameter { get; private set; }

        public bool IsVolumeScope => false;

        /// <summary>
        /// Maps the final-lens name, compared in lower case, to a column type. An unrecognised name
        /// is logged once and cached as Unknown, so later reads do not warn again.
        /// </summary>
        public ElectronColumnType ElectronColumnType
        {
            get
            {
                if (!electronColumnType.HasValue)
                {
                    var finalLens = SDB.Microscope.InstrumentServices.InstrumentInfo.ElectronFinalLens;
                    if (finalLens.ToLower().Equals("nicole"))
                        electronColumnType = ElectronColumnType.Nic;
                    else if (finalLens.ToLower().Equals("wolframoptics"))
                        electronColumnType = ElectronColumnType.WolframOpt;
                    else if (finalLens.ToLower().Equals("fegoptics"))
                        electronColumnType = ElectronColumnType.FEGOpt;
                    else if (finalLens.ToLower().Equals("elstar"))
                        electronColumnType = ElectronColumnType.ElstarFEGOpt;
                    else
                    {
                        Log.Warning(this, "Unknown ElectronFinalLens: " + finalLens);
                        electronColumnType = ElectronColumnType.Unknown;
                    }
                }
                return electronColumnType.Value;
            }
        }

        public bool IsMultiEnergyAvailable => IsVolumeScope;

        public bool NavCamAvailable { get; private set; }
        public bool InfraredBeamAvailable { get; private set; }

        public ReadOnlyCollection<Rendario.Common.Metadata.BeamType> AvailableBeams => availableBeams.AsReadOnly();

        public ObservableCollection<MicroscopeMessage> StatusList { get; private set; }

        /// <summary>
        /// Updated only by the Stage position event, so it holds the last reported position rather
        /// than a fresh reading.
        /// </summary>
        public Position CurrentStagePosition => currentStagePosition;

        public Rendario.Applications.Perseus.Base.Types.Length Hfw => GetHfw(CurrentBeamType).ToBaseType();

        public IFovRectangle CurrentFov => GetCurrentFov(CurrentBeamType);

        /// <summary>
        /// Sets the HFW correction multiplier for the given beam.
        /// HFW correction is used in <see cref="SetHfw"/>, <see cref="GetHfw"/>, <see cref="GetCurrentFov"/>.
        /// </summary>
        /// <param name="beam"></param>
        /// <param name="multiplier"></param>
        public void SetHfwCorrectionMultiplier(Rendario.Common.Metadata.BeamType beam, double multiplier)
        {
            hfwCorrectionMultipliers[beam] = multiplier;
            OnHfwChanged(beam);
        }

        /// <summary>
        /// Defaults to 1.0 when no multiplier has been set, so HFW values pass through unchanged.
        /// </summary>
        public double GetHfwCorrectionMultiplier(Rendario.Common.Metadata.BeamType beam)
        {
            return hfwCorrectionMultipliers.ContainsKey(beam) ? hfwCorrectionMultipliers[beam] : 1.0;
        }

        /// <summary>
        /// Removing the multiplier restores the default of 1.0. OnHfwChanged is raised because the
        /// corrected HFW that listeners see changes with it.
        /// </summary>
        public void ClearHfwCorrectionMultiplier(Rendario.Common.Metadata.BeamType beam)
        {
            hfwCorrectionMultipliers.Remove(beam);
            OnHfwChanged(beam);
        }

        /// <summary>
        /// When disconnected this returns an empty Version, whose major and minor parts are 0.
        /// </summary>
        public Version MicroscopeVersion
        {
            get
            {
                return IsConnected
                           ? new Version(SDB.Microscope.InstrumentServices.InstrumentInfo
                                             .InstrumentServerVersion)
                           : new Version();
            }
        }

        public string MicroscopeModel => IsConnected ? SDB.Microscope.InstrumentServices.InstrumentInfo.SystemType : "Unknown";

        public bool IsStageRotationSupported => true;

        public bool IsScanRotationSupported { get; private set; }
        public bool IsStageMoving => Stage.IsStageMoving;

        public bool SubTileSupported => true;

        public bool SparseTileSetsSupported { get; private set; }

        /// <summary>
        /// Bulk jobs turn sparse tile sets off. Every other job type turns them on.
        /// </summary>
        private void OnJobTypeChanged(JobType jobType)
        {
            SparseTileSetsSupported = jobType != JobType.Bulk;
            // Update the acquisition position system (stagePositionParameters) only when the job type changes
            SemPositionParameters.SetAcquisitionCoordinateSystem(jobType == JobType.Bulk
                                                                     ? SemPositioningCoordinateSystem.
                                                                           RawMoveCorrectlyTiltedAndRotated
                                                                     : SemPositioningCoordinateSystem.
                                                                           RawMoveCorrectly);
            SparseTileSetsSupportChanged?.Invoke(this, EventArgs.Empty);
        }

        public Rendario.Common.Metadata.BeamType DefaultBeamType { get; private set; }

        /// <summary>
        /// A change of beam resets CurrentMode to the plain beam name and reloads scan rotation
        /// state for the new beam. It then raises CurrentBeamTypeChanged, raises HfwChanged only
        /// when the old and new widths compare unequal, and refreshes the viewer's field-of-view
        /// label.
        /// </summary>
        public Rendario.Common.Metadata.BeamType CurrentBeamType
        {
            get { return currentBeamType; }
            set
            {
                if (currentBeamType != value)
                {
                    // The previous beam may not be on the instrument at all (the default Electron on
                    // an instrument without one): it then has no width to compare.
                    Length oldHfw = AvailableBeams.Contains(currentBeamType) ? GetHfw(currentBeamType) : null;
                    currentBeamType = value;
                    // This replaces any SBFI mode set by the job-type logic with the bare beam
                    // name.
                    CurrentMode = value.ToString();
                    UpdateScanRotation(value);
                    CurrentBeamTypeChanged?.Invoke(this, EventArgs.Empty);
                    Length newHfw = GetHfw(currentBeamType);
                    if (oldHfw != newHfw)
                    {
                        HfwChanged?.Invoke(this, new HfwChangedEventArgs(newHfw.ToBaseType()));
                    }
                    UpdateFovLabel();
                }
            }
        }

        /// <summary>
        /// Falls back to the current beam's name while no mode has been set or the mode is empty.
        /// </summary>
        public string CurrentMode
        {
            get
            {
                if (String.IsNullOrEmpty(currentMode))
                {
                    return CurrentBeamType.ToString();
                }
                else
                {
                    return currentMode;
                }
            }

            set
            {
                if (currentMode != value)
                {
                    currentMode = value;
                    CurrentModeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Angle ScanRotationAngle
        {
            get { return GetMicroscopeScanRotation(CurrentBeamType).ToBaseType(); }
            set { SetMicroscopeScanRotation(CurrentBeamType, value.ToQuantity()); }
        }

        /// <summary>
        /// This and the following state properties raise their change event only when the value
        /// actually differs, so assigning the same value again is silent.
        /// </summary>
        public bool CanSetScanRotation
        {
            get { return canSetScanRotation; }
            private set
            {
                if (canSetScanRotation != value)
                {
                    canSetScanRotation = value;
                    CanSetScanRotationChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Angle> ScanRotationLimits
        {
            get { return scanRotationLimits; }
            private set
            {
                if (scanRotationLimits.Max != value.Max || scanRotationLimits.Min != value.Min)
                {
                    scanRotationLimits = value;
                    ScanRotationLimitsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool CanRotateStage
        {
            get { return canRotateStage; }
            private set
            {
                if (canRotateStage != value)
                {
                    canRotateStage = value;
                    CanRotateStageChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<bool>(canRotateStage));
                }
            }
        }

        public StageAxisMask AvailableAxes
        {
            get { return availableAxes; }
            private set
            {
                if (availableAxes != value)
                {
                    availableAxes = value;
                    AvailableAxesChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Also driven by ConnectionState, which derives it from the connection state. Its event
        /// therefore fires before ConnectionStateChanged.
        /// </summary>
        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    Log.Info(this, "Microscope Connection changed: " + isConnected);
                    IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The order is: set the state, derive IsConnected, raise ConnectionStateChanged, then
        /// recompute stage axes. Disconnecting empties AvailableAxes and clears CanRotateStage.
        /// </summary>
        public MicroscopeConnectionState ConnectionState
        {
            get { return connectionState; }
            set
            {
                if (connectionState != value)
                {
                    connectionState = value;
                    IsConnected = connectionState == MicroscopeConnectionState.Connected;
                    ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
                    UpdateAxesAvailability();
                }
            }
        }

        public IStage Stage { get; private set; }

        ISemStage ISemManager.Stage => Stage;

        public IImaging Imaging { get; private set; }

        public ISlicer Slicer { get; private set; }

        public IAcquisition Acquisition { get; private set; }

        public IPostActions PostActions { get; private set; }

        public IVacuumChamber VacuumChamber { get; private set; }

        public IDetectorNameTranslator DetectorNameTranslator { get; private set; }

        public IMicroscope SalMicroscope => SDB.Microscope;

        public IConnection SalConnection => SDB.Connection;

        public bool SnapshotHereWithHfwSupported => true;

        public Rendario.Applications.Perseus.Base.Types.Angle ScanRotationAnglePrecision =>
            new Rendario.Applications.Perseus.Base.Types.Angle(semAppSettingsService.Settings.Stage.ScanRotationPrecision_deg,
                                                          Rendario.Applications.Perseus.Base.Types.Angle.AngleUnit.Degrees);

        /// <summary>
        /// Only stores the offset. Nothing reaches the instrument until
        /// ApplyCurrentScanRotationCalibrationOffset runs for that beam.
        /// </summary>
        public void SetScanRotationCalibrationOffset(Rendario.Common.Metadata.BeamType beam, Angle angle)
        {
            scanRotationCalibrationOffsets[beam] = angle;
        }

        /// <summary>
        /// Forgets the stored offset but leaves any already applied offset in place.
        /// ResetCurrentScanRotationCalibrationOffset can still remove that one, because it uses the
        /// applied record.
        /// </summary>
        public void ClearScanRotationCalibrationOffset(Rendario.Common.Metadata.BeamType beam)
        {
            scanRotationCalibrationOffsets.Remove(beam);
        }

        public Angle GetScanRotationCalibrationOffset(Rendario.Common.Metadata.BeamType beam)
        {
            return scanRotationCalibrationOffsets.ContainsKey(beam) ? scanRotationCalibrationOffsets[beam] : null;
        }

        public bool GetScanRotationCalibrationAvailable(Rendario.Common.Metadata.BeamType beamType)
        {
            return GetScanRotationControllable(beamType);
        }

        /// <summary>
        /// Adds the stored offset to the current beam's scan rotation once. For example, an
        /// instrument at 10° with a 2° offset is set to 12°, while ScanRotationAngle still reports
        /// 10°. It does nothing if there is no offset, if one is already applied for that beam, or
        /// if rotation cannot be controlled.
        /// </summary>
        public void ApplyCurrentScanRotationCalibrationOffset()
        {
            Rendario.Common.Metadata.BeamType beamType = CurrentBeamType;
            Angle offset = GetScanRotationCalibrationOffset(beamType);
            if (offset != null
                && !appliedScanRotationCalibrationOffsets.Keys.Contains(beamType)
                && GetScanRotationControllable(CurrentBeamType))
            {
                SalMicroscope.Beams[beamType].ScanRotation.TargetValue = SalMicroscope.Beams[beamType].ScanRotation.TargetValue + offset;
                appliedScanRotationCalibrationOffsets[beamType] = offset;
            }
        }

        public ICurrentScanRotationCalibrationOffset CurrentScanRotationCalibrationOffset => new CurrentScanRotationCalibrationOffset(this);

        /// <summary>
        /// Subtracts the offset recorded as applied from the instrument's rotation and drops the
        /// record. Continuing the example, 12° returns to 10°. It does nothing when no offset is
        /// applied or rotation is not controllable.
        /// </summary>
        public void ResetCurrentScanRotationCalibrationOffset()
        {
            Rendario.Common.Metadata.BeamType beamType = CurrentBeamType;
            Angle appliedOffset;
            appliedScanRotationCalibrationOffsets.TryGetValue(beamType, out appliedOffset);
            if (appliedOffset != null && GetScanRotationControllable(beamType))
            {
                SalMicroscope.Beams[beamType].ScanRotation.TargetValue = SalMicroscope.Beams[beamType].ScanRotation.TargetValue - appliedOffset;
                appliedScanRotationCalibrationOffsets.Remove(beamType);
            }
        }

        /// <summary>
        /// Returns the cached raw HFW divided by the beam's multiplier. With 100 µm on the
        /// instrument and a multiplier of 1.25, it returns 80 µm. A cache miss reads the
        /// instrument's target value once.
        /// </summary>
        public Length GetHfw(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (!hfwCache.ContainsKey(beamType))
            {
                double currentHfw = SDB.Microscope.Beams[beamType].HorizontalFieldWidth.TargetValue.Value;
                hfwCache.Add(beamType, new Length(currentHfw));
            }
            return hfwCache[beamType] / GetHfwCorrectionMultiplier(beamType);
        }

        /// <summary>
        /// Stores the raw instrument value. The correction multiplier is applied only when the
        /// value is read back through GetHfw.
        /// </summary>
        private void OnMicroscopeHfwChanged(Rendario.Common.Metadata.BeamType beamType, Length hfw)
        {
            if (!hfwCache.ContainsKey(beamType))
            {
                hfwCache.Add(beamType, hfw);
            }
            else
            {
                hfwCache[beamType] = hfw;
            }

            OnHfwChanged(beamType);
        }

        /// <summary>
        /// Raises the per-beam event for any beam, the general HfwChanged only for the current
        /// beam, and then refreshes the field-of-view label.
        /// </summary>
        private void OnHfwChanged(Rendario.Common.Metadata.BeamType beamType)
        {
            BeamHfwChanged?.Invoke(this, new BeamPropertyChangedEventArgs<Length>(beamType, GetHfw(beamType)));
            if (beamType == CurrentBeamType)
            {
                HfwChanged?.Invoke(this, new HfwChangedEventArgs(GetHfw(beamType).ToBaseType()));
            }
            UpdateFovLabel();
        }

        /// <summary>
        /// Returns an empty rectangle while disconnected. Otherwise the height comes from the
        /// corrected HFW scaled by the scan resolution's aspect: 100 µm at 1536×1024 gives 100 ×
        /// 1024 / 1536 ≈ 66.7 µm.
        /// </summary>
        public Rendario.Applications.Perseus.Base.Types.FovRectangle GetCurrentFov(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (!IsConnected)
            {
                return new Rendario.Applications.Perseus.Base.Types.FovRectangle();
            }

            double hfw = GetHfw(beamType).Value;
            ScanResolution scanResolution = GetScanResolution(beamType);
            double vfw = hfw * scanResolution.Height / scanResolution.Width;

            var width = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(hfw);
            var height = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(vfw);
            Position position = CurrentStagePosition;
            Rendario.Applications.Perseus.Base.Types.Angle scanRotation = ScanRotationAngle;

            // Position and rotation come from the stage and from ScanRotationAngle, which always
            // belongs to CurrentBeamType, even when a different beamType is passed in.
            return new Rendario.Applications.Perseus.Base.Types.FovRectangle(position.X.Value, position.Y.Value, width, height, position.R.Value, scanRotation);
        }

        /// <summary>
        /// Navigation is left out of AvailableBeams by GetAvailableBeams, so it is accepted here
        /// separately whenever the instrument has that beam.
        /// </summary>
        public void ThrowIfBeamNotAvailable(Rendario.Common.Metadata.BeamType beamType)
        {
            if (!AvailableBeams.Contains(beamType)
                && !(beamType == Rendario.Common.Metadata.BeamType.Navigation && InfraredBeamAvailable))
            {
                throw new NotSupportedException("BeamType not supported: " + beamType);
            }
        }

        public bool GetScanRotationAvailable(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return SDB.Microscope.Beams[beamType].ScanRotation.IsAvailable;
        }

        /// <summary>
        /// The controllable cache is consulted only when rotation is available. Its entries are
        /// added at connection or by ControllableChanged.
        /// </summary>
        public bool GetScanRotationControllable(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return GetScanRotationAvailable(beamType) && scanRotationControllableCache[beamType];
        }

        /// <summary>
        /// Both limits are wrapped with AngleUnit.Unknown, the same way as at connection and in
        /// OnScanRotationLimitsChanged.
        /// </summary>
        public Limits<Angle> GetScanRotationLimits(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (!scanRotationLogicalLimitsCache.ContainsKey(beamType))
            {
                Limits<Angle> salLimits = SDB.Microscope.Beams[beamType].ScanRotation.LogicalLimits;
                scanRotationLogicalLimitsCache.Add(beamType, new Limits<Angle>(new Angle(salLimits.Min, AngleUnit.Unknown), new Angle(salLimits.Max, AngleUnit.Unknown)));
            }
            return scanRotationLogicalLimitsCache[beamType];
        }

        public double GetScanRotationDeg(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return GetMicroscopeScanRotation(beamType).GetValue(AngleUnit.Degrees);
        }

        public void SetScanRotationDeg(Rendario.Common.Metadata.BeamType beamType, double degrees)
        {
            ThrowIfBeamNotAvailable(beamType);
            SetMicroscopeScanRotation(beamType, new Angle(degrees, AngleUnit.Degrees));
        }

        /// <summary>
        /// Accepts only Ion, Electron and FIB and throws ArgumentException for any other beam. It
        /// runs at connection and on every scan-rotation change.
        /// </summary>
        private void UpdateScanRotationWarning(Rendario.Common.Metadata.BeamType beamType, Angle angle)
        {
            if (beamType != Rendario.Common.Metadata.BeamType.Ion && beamType != Rendario.Common.Metadata.BeamType.Electron && beamType != Rendario.Common.Metadata.BeamType.FIB)
            {
                throw new ArgumentException("Unknown beam type given to UpdateScanRotationWarning: " + beamType, nameof(beamType));
            }
        }

        /// <summary>
        /// A cache miss reads the instrument's resolution once. After that, ScanResolutionChanged
        /// keeps the cache current.
        /// </summary>
        public ScanResolution GetScanResolution(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (!scanResolutionCache.ContainsKey(beamType))
            {
                scanResolutionCache.Add(beamType, SDB.Microscope.Beams[beamType].Scanning.Resolution);
            }
            return scanResolutionCache[beamType];
        }

        /// <summary>
        /// Pushes a tile layer's settings to the instrument while holding the system lock for key.
        /// The steps, in order: stop acquisition, apply beam mode, energy, detectors and sight
        /// position, apply focus, write scan settings, then restart acquisition if it was running.
        /// Throws for a null layer or for a layer without SEM parameters.
        /// </summary>
        public void ApplyTileSetDefinition(object key, ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                throw new ArgumentNullException(nameof(tileLayer));
            }

            if (!IsSemTileLayer(tileLayer))
            {
                throw new ArgumentException("Microscope platform type not supported", nameof(tileLayer));
            }

            // Copies the layer's tile HFW and pixel size into the cached parameters before
            // anything is sent, so the parameters reflect the layer's current geometry.
            SemAcquisitionParameters parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            ThrowIfBeamNotAvailable(parameters.BeamType);

            using (systemLockService.Lock(key))
            {
                bool wasAcquiring = Imaging.StopAcquiring(parameters.BeamType);
                Rendario.Common.Metadata.BeamType beamType = parameters.BeamType;

                parameters.Hfw = tileLayer.TileHfw.ToRendarioType();
                parameters.ScanResolution = new ScanResolution(tileLayer.TilePixelWidth, tileLayer.TilePixelHeight);

                // The beam mode is changed only for the electron beam, only when settings allow
                // it, and only on instruments without lens-mode control.
                if (parameters.VsAcquisitionParameters.BeamMode.HasValue
                    && beamType == Rendario.Common.Metadata.BeamType.Electron
                    && semAppSettingsService.Settings.Instrument.CanChangeBeamMode
                    && !SalMicroscope.Beams.ElectronBeam.LensModeControl.IsAvailable)
                {
                    SetElectronOpticalUsecase(parameters.VsAcquisitionParameters.BeamMode.Value);
                }

                // Voltage is set before current, because SetBeamHighVoltage can switch between
                // landing energy and high voltage, and it waits to settle after a change.
                if (parameters.MeaSettings.ReferenceEnergyLevel != null)
                {
                    SetBeamHighVoltage(beamType, parameters.MeaSettings.ReferenceEnergyLevel.BeamHighVoltage.ToQuantity());
                    SetBeamCurrent(beamType, parameters.MeaSettings.ReferenceEnergyLevel.BeamCurrent.ToQuantity());
                }

                // Disabled quads and quads without a detector are skipped, and every other quad's
                // detector is attached at its own index.
                foreach (IQuadDefinition quad in parameters.VsAcquisitionParameters.Quads)
                {
                    if (quad.Enabled && quad.Detector != null)
                    {
                        SalMicroscope.Imaging.DetectorManager.SetDetector(beamType, quad.Detector, quad.QuadIndex);
                    }
                }

                Stage.EnsureSightPosition(beamType);

                // With fixed focus, the working distance comes from the focal reference plane at
                // the stage's tilted and rotated raw position when that plane is set and in use.
                // Otherwise the stored fixed value is used. Both paths wait for the settling time.
                if (parameters.FocusSettings.CurrentFocusStrategy == FocusStrategy.FixedFocus)
                {
                    IFocalReferencePlaneService focalReferencePlaneService = MapsServices.GetService<IFocalReferencePlaneService>();
                    if (parameters.FocusSettings.UseFocalPlane && focalReferencePlaneService.IsReferencePlaneSet)
                    {
                        var salPosition = SalMicroscope.Positioning.GetPosition(SemPositioningCoordinateSystem.RawMoveCorrectlyTiltedAndRotated);
                        var position = new Position((double?)salPosition.X, (double?)salPosition.Y, (double?)salPosition.Z,
                                                    (double?)salPosition.R, (double?)salPosition.AT, (double?)salPosition.BT);
                        var focus = focalReferencePlaneService.GetFocus(position, parameters.FocusSettings.FixedFocusPosition, parameters.FocusSettings.FixedFocusValue);
                        SetWorkingDistance(beamType, focus.ToQuantity(), true);
                    }
                    else
                    {
                        var focus = parameters.FocusSettings.FixedFocusValue;
                        SetWorkingDistance(beamType, focus.ToQuantity(), true);
                    }
                }

                // Reads the current scan settings, changes only the fields the parameters provide,
                // and writes the whole set back once at the end.
                ScanSettings scanSettings = Imaging.GetCurrentScanSettings(beamType);

                if (parameters.DwellTime != null)
                {
                    scanSettings.DwellTime = parameters.DwellTime.ToQuantity();
                }

                if (parameters.Hfw != null)
                {
                    // The corrected HFW is written straight to the target with the multiplier
                    // applied. Unlike SetHfw, there is no closeness check and no settle delay.
                    SalMicroscope.Beams[beamType].HorizontalFieldWidth.TargetValue = parameters.Hfw.ToQuantity() * GetHfwCorrectionMultiplier(beamType);
                }

                // Only Standard acquisitions change the resolution, and they use
                // FindNearestResolution rather than the layer's exact pixel size.
                if (parameters.AcquisitionType == AcquisitionType.Standard)
                {
                    scanSettings.ScanResolution = FindNearestResolution(parameters.ScanResolution, beamType);
                }

                // A frame count is applied only when enabled and parseable. "3" gives 3 frames
                // with Average filtering, "1" gives one frame with no filter, and "abc" leaves
                // frames and filter unchanged.
                int numberOfFrames;
                if (parameters.MeaSettings.UseNumberOfFrames
                    && !String.IsNullOrEmpty(parameters.MeaSettings.NumberOfFramesString)
                    && int.TryParse(parameters.MeaSettings.NumberOfFramesString, out numberOfFrames))
                {
                    scanSettings.NumberOfFrames = numberOfFrames;
                    scanSettings.Filter = numberOfFrames > 1 ? FilterType.Average : FilterType.None;
                }

                // Line integration and interlacing are written only where the beam's scan strategy
                // offers them. The unsigned parameter values are cast to int.
                if (SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.IsAvailable)
                {
                    scanSettings.LineIntegration = (int)parameters.LineIntegration;
                }

                if (SalMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable)
                {
                    scanSettings.ScanInterlacing = (int)parameters.ScanInterlacing;
                }

                // A failure here is logged and thrown again wrapped in a plain Exception with a
                // fixed message, and the original is kept as the inner exception.
                try
                {
                    Imaging.SetCurrentScanSettings(beamType, scanSettings);
                }
                catch (Exception exception)
                {
                    LogAndThrow(exception, "Failed to set Scan Settings");
                }

                // Acquisition restarts only if StopAcquiring reported it was running, so an idle
                // beam stays idle.
                if (wasAcquiring)
                {
                    Imaging.StartAcquiring(parameters.BeamType);
                }
            }
        }

        /// <summary>
        /// Always throws. The new Exception carries the message and keeps the caught exception as
        /// InnerException.
        /// </summary>
        private void LogAndThrow(Exception innerException, string message)
        {
            Log.Error(this, message, innerException);
            throw new Exception(message, innerException);
        }

        /// <summary>
        /// Only square tile resolutions are replaced: the search picks the non-square available
        /// resolution whose width is nearest. For a 1024×1024 tile with 768×512, 1024×884 and
        /// 1536×1024 available, it picks 1024×884. The search starts from a 1×1 candidate, and
        /// non-square input is returned unchanged.
        /// </summary>
        public ScanResolution FindNearestResolution(ScanResolution tileResolution, Rendario.Common.Metadata.BeamType beamType)
        {
            if (tileResolution.IsSquare())
            {
                var nearestResolution = new ScanResolution(1, 1);
                int smallestDifference = Math.Abs(nearestResolution.Width - tileResolution.Width);

                foreach (ScanResolution resolution in GetCurrentlyAvailableResolutions(beamType))
                {
                    if (resolution.Width != resolution.Height)
                    {
                        int difference = Math.Abs(resolution.Width - tileResolution.Width);
                        if (difference < smallestDifference)
                        {
                            smallestDifference = difference;
                            nearestResolution = resolution;
                        }
                    }
                }

                tileResolution = nearestResolution;
            }

            return tileResolution;
        }

        /// <summary>
        /// Applies acquisition parameters under the system lock through AcquisitionManager: beam
        /// settings first, then image settings without a tile layer. For Mea jobs with a reference
        /// energy level it also applies energy and optics. Acquisition is stopped around the
        /// changes and restarted if it had been running.
        /// </summary>
        public void ApplyAcquisitionParameters(object key, IAcquisitionParameters parametersObject)
        {
            var parameters = parametersObject as SemAcquisitionParameters;
            ThrowIfBeamNotAvailable(parameters.BeamType);

            using (systemLockService.Lock(key))
            {
                bool wasAcquiring = Imaging.StopAcquiring(parameters.BeamType);
                ISemMeaEnergyLevel referenceEnergyLevel = parameters.MeaSettings.ReferenceEnergyLevel;

                AcquisitionManager.SetSemBeamSettings(parameters);
                AcquisitionManager.SetSemImageAcquisitionSettings(parameters, (ITileLayer)null, referenceEnergyLevel);

                // The optical settings are built from the present scan rotation in degrees, so the
                // reference energy level keeps the current rotation. They are applied to the
                // reference quad's index.
                if (referenceEnergyLevel != null && parameters.CurrentJobType == JobType.Mea)
                {
                    var opticalSettings = referenceEnergyLevel.SemMeaEnergyLevelOptics.CreateOpticalSettingsFromISemMeaEnergyLevelSettingParameters(ScanRotationAngle.Degrees, true);
                    AcquisitionManager.SetBasicEnergySettings(parameters.BeamType, referenceEnergyLevel, opticalSettings);
                    AcquisitionManager.SetSemEnergyLevelOpticalSettings(opticalSettings, parameters.BeamType, parameters.VsAcquisitionParameters.ReferenceQuad.QuadIndex);
                }

                if (wasAcquiring)
                {
                    Imaging.StartAcquiring(parameters.BeamType);
                }
            }
        }

        /// <summary>
        /// The reverse of ApplyTileSetDefinition: it reads the instrument's present state into the
        /// layer's parameters and the layer itself. It throws for a null layer or for a layer
        /// without SEM parameters.
        /// </summary>
        public void ApplyMicroscopeSettings(ITileLayer tileLayer)
        {
            if (tileLayer == null)
            {
                throw new ArgumentNullException(nameof(tileLayer));
            }

            if (!IsSemTileLayer(tileLayer))
            {
                throw new ArgumentException("Microscope platform type not supported", nameof(tileLayer));
            }

            SemAcquisitionParameters parameters = tileLayerDataCache.GetOrCreateParameters(tileLayer);
            ApplyMicroscopeSettings(parameters, tileLayer);
        }

        /// <summary>
        /// Sets fixed focus, HFW and resolution first, then the standard acquisition type, the scan
        /// parameters and the energy. The HFW step can decline without stopping the others.
        /// </summary>
        private void ApplyMicroscopeSettings(SemAcquisitionParameters parameters, ITileLayer tileLayer)
        {
            Rendario.Common.Metadata.BeamType beamType = parameters.BeamType;

            SetFixedFocusFromMicroscope(parameters);
            SetHFWFromMicroscope(parameters, tileLayer, beamType);
            SetResolutionFromMicroscope(parameters, tileLayer, beamType);

            parameters.AcquisitionType = AcquisitionType.Standard;
            parameters.DwellTime = Acquisition.GetDwellTime(parameters.BeamType).ToRendarioType();
            parameters.LineIntegration = (uint)Acquisition.GetLineIntegration(parameters.BeamType);
            parameters.ScanInterlacing = (uint)Acquisition.GetScanInterlacing(parameters.BeamType);

            SetEnergySettingsFromMicroscope(parameters, beamType);
        }

        /// <summary>
        /// Forces a single energy level with a custom beam current. It takes the voltage (landing
        /// energy when available), the target current and the frame count from the instrument.
        /// </summary>
        private void SetEnergySettingsFromMicroscope(SemAcquisitionParameters parameters, Rendario.Common.Metadata.BeamType beamType)
        {
            parameters.VsAcquisitionParameters.UseCustomBeamCurrent = true;
            parameters.MeaSettings.NumberOfEnergyLevels = 1;

            var highVoltage = new Rendario.Types.Volt(GetBeamHighVoltage(beamType), Rendario.Types.VoltUnit.Volts);
            var beamCurrent = new Rendario.Types.Ampere(GetBeamCurrent(beamType), Rendario.Types.AmpereUnit.Ampere);
            int numberOfFrames = (int)Acquisition.GetNumberOfFrames(beamType);

            parameters.MeaSettings.ReferenceEnergyLevel.BeamCurrent = beamCurrent;
            parameters.MeaSettings.ReferenceEnergyLevel.BeamHighVoltage = highVoltage;
            parameters.MeaSettings.ReferenceEnergyLevel.NumberOfFrames = numberOfFrames;
        }

        /// <summary>
        /// Records the current stage position together with the current beam's working distance as
        /// the fixed-focus point.
        /// </summary>
        private void SetFixedFocusFromMicroscope(SemAcquisitionParameters parameters)
        {
            parameters.FocusSettings.CurrentFocusStrategy = FocusStrategy.FixedFocus;
            parameters.FocusSettings.FixedFocusPosition = CurrentStagePosition;
            parameters.FocusSettings.FixedFocusValue = GetCurrentFocus();
        }

        /// <summary>
        /// Checks whether the instrument's HFW would fit the layer's total width within the tile
        /// limit before adopting it. Columns come from GetTileCount; rows keep the layer's aspect:
        /// 12 columns on a 4×3 layer gives ceil(12 / 4 × 3) = 9 rows, or 108 tiles checked against
        /// TilesMax.
        /// </summary>
        private void SetHFWFromMicroscope(SemAcquisitionParameters parameters, ITileLayer tileLayer, Rendario.Common.Metadata.BeamType beamType)
        {
            Length hfw = GetHfw(beamType);
            var tileHfw = hfw.ToBaseType();
            var totalHfw = tileLayer.TotalHfw.ToBaseType();
            ITileLayerLimits tileLayerLimits = new SemTileLayerLimits(tileLayer, this, parameters);

            uint tileColumns = StagePositioning.GetTileCount(tileHfw.ToRendarioType(), totalHfw.ToRendarioType(), new Rendario.Types.Percentage(tileLayer.HorizontalOverlap * 100));
            double tileRows = Math.Ceiling((double)tileColumns / tileLayer.Columns * tileLayer.Rows);

            // Going over the limit shows a warning and returns, leaving the layer's HFW and the
            // parameters' HFW unchanged.
            if (tileColumns * tileRows > tileLayerLimits.TilesMax)
            {
                MapsServices.GetService<IDialogService>().ShowMessage("Current HFW Too Small",
                    $"Setting the current microscope HFW will exceed the tile set limit of {tileLayerLimits.TilesMax} tiles. " +
                    "To use the current microscope HFW, please make it larger.\n\nNote: other settings have been applied.",
                    MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Warning);
                return;
            }

            // The tile HFW is written before the total HFW is assigned again, and the parameters
            // store the corrected HFW from GetHfw.
            tileLayer.TileHfw = tileHfw.ToPluginType();
            parameters.Hfw = hfw.ToRendarioType();
            tileLayer.TotalHfw = totalHfw.ToPluginType();
        }

        /// <summary>
        /// Takes the cached resolution, so it reflects the last ScanResolutionChanged rather than a
        /// fresh reading.
        /// </summary>
        private void SetResolutionFromMicroscope(SemAcquisitionParameters parameters, ITileLayer tileLayer, Rendario.Common.Metadata.BeamType beamType)
        {
            ScanResolution scanResolution = GetScanResolution(beamType);
            parameters.ScanResolution = scanResolution;
            tileLayer.SetScanResolution(scanResolution.Width, scanResolution.Height);
        }

        /// <summary>
        /// Refreshes the support and control flags for a beam. Limits are replaced only when
        /// rotation is supported, so an unsupported beam keeps the previous beam's limits. It ends
        /// by raising the rotation and HFW notifications.
        /// </summary>
        private void UpdateScanRotation(Rendario.Common.Metadata.BeamType beamType)
        {
            IsScanRotationSupported = GetScanRotationAvailable(beamType);
            CanSetScanRotation = GetScanRotationControllable(beamType);

            if (IsScanRotationSupported)
            {
                Limits<Angle> limits = GetScanRotationLimits(beamType);
                ScanRotationLimits = new Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Angle>
                {
                    Min = limits.Min.ToBaseType(),
                    Max = limits.Max.ToBaseType()
                };
            }

            OnScanRotationAngleChanged();
        }

        /// <summary>
        /// HfwChanged is raised here with the current field-of-view width, so HfwChanged listeners
        /// also hear about rotation changes.
        /// </summary>
        private void OnScanRotationAngleChanged()
        {
            ScanRotationAngleChanged?.Invoke(this, EventArgs.Empty);
            HfwChanged?.Invoke(this, new HfwChangedEventArgs(GetCurrentFov(CurrentBeamType).Width.ToBaseType()));
        }

        /// <summary>
        /// The cache holds the instrument's value, which includes any applied calibration offset.
        /// The offset is subtracted here, so callers see the angle without it.
        /// </summary>
        private Angle GetMicroscopeScanRotation(Rendario.Common.Metadata.BeamType beamType)
        {
            if (!scanRotationAngleCache.ContainsKey(beamType))
            {
                RefreshScanRotationAngle(beamType);
            }

            Angle angle = scanRotationAngleCache[beamType];
            Angle appliedOffset;
            appliedScanRotationCalibrationOffsets.TryGetValue(beamType, out appliedOffset);
            if (appliedOffset != null)
            {
                angle -= appliedOffset;
            }
            return angle;
        }

        private void RefreshScanRotationAngle(Rendario.Common.Metadata.BeamType beamType)
        {
            Angle angle = SDB.Microscope.Beams[beamType].ScanRotation.TargetValue;
            scanRotationAngleCache[beamType] = angle;
        }

        /// <summary>
        /// Adds the applied offset before writing. Asking for 15° with a 2° offset applied sends
        /// 17° to the instrument, which reads back as 15°.
        /// </summary>
        private void SetMicroscopeScanRotation(Rendario.Common.Metadata.BeamType beamType, Angle angle)
        {
            Angle appliedOffset;
            appliedScanRotationCalibrationOffsets.TryGetValue(beamType, out appliedOffset);
            if (appliedOffset != null)
            {
                angle += appliedOffset;
            }
            SDB.Microscope.Beams[beamType].ScanRotation.TargetValue = angle;
        }

        /// <summary>
        /// The lock stays held for the whole synchronous move.
        /// </summary>
        public void MoveTo(object key, Position position)
        {
            using (systemLockService.Lock(key))
            {
                Stage.MoveTo(position, SemPositionParameters.Default);
            }
        }

        /// <summary>
        /// The lock is not disposed here. It is handed to Stage.MoveToAsync along with the move.
        /// </summary>
        public void MoveToAsync(object key, Position position)
        {
            Stage.MoveToAsync(position, SemPositionParameters.Default, systemLockService.Lock(key));
        }

        /// <summary>
        /// Moves the stage under the lock, then grabs a small incident-mode electron image with
        /// fixed settings: 768×512, 3 ms dwell, one frame. The previous scan mode is restored in
        /// finally, even if the grab throws. It returns an empty string.
        /// </summary>
        public string GrabImage(object key, Position stagePosition, IAcquisitionParameters acquisitionParameters)
        {
            using (systemLockService.Lock(key))
            {
                MoveTo(key, stagePosition);

                ScanMode prevScanMode = SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode;
                try
                {                    
                    // INCIDENT BEAM IS NEEDED FOR MEA MEASUREMENTS !!!
                    SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = ScanMode.Incident;

                    ScanResolution scanResolution = new ScanResolution(768, 512);

                    // The reduced area spans 12 pixels and is centred in the frame: width 12/768 =
                    // 0.015625 at left 0.4921875, height 12/512 = 0.0234375 at top 0.48828125, all
                    // as fractions of the frame.
                    double area = 12;

                    double reducedWidth = area / scanResolution.Width;
                    double reducedLeft = 0.5 - reducedWidth / 2;

                    double reducedHeight = area / scanResolution.Height;
                    double reducedTop = 0.5 - reducedHeight / 2;

                    using (var grabbed = SalMicroscope.Imaging.GrabImage(Rendario.Common.Metadata.BeamType.Electron, new ImageGrabSettings(scanResolution,
                        new Time(3, SIPrefix.Milli),
                        1, DciStrategy.CorrectEveryTime,
                        new System.Windows.Rect(new System.Windows.Point(reducedLeft, reducedTop), new System.Windows.Size(reducedWidth, reducedHeight)),
                        System.Windows.Rect.Empty,
                        false
                    )))
                    using (System.Drawing.Bitmap image = grabbed.Image.ToBitmap())
                    {
                        System.Drawing.Color color = image.GetPixel(image.Width / 2, image.Height / 2);
                    }
                }
                finally
                {
                    SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = prevScanMode;
                }

                return String.Empty;
            }
        }

        /// <summary>
        /// Grabs an incident-mode electron image limited to a reduced area and returns the path of
        /// the TIFF file it writes. The previous scan mode is restored in finally. A reduced area
        /// larger than the full resolution in either direction throws before the scan mode is
        /// touched.
        /// </summary>
        public string GrabReducedAreaImage(System.Windows.Point reducedAreaCenter,
                                           System.Drawing.Size resolution, System.Drawing.Size reducedAreaResolution, TimeSpan dwellTime)
        {
            ScanMode prevScanMode = SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode;
            try
            {
                if (reducedAreaResolution.Width > resolution.Width
                    || reducedAreaResolution.Height > resolution.Height)
                {
                    throw new NotSupportedException("Reduced area size must be smaller than FOV resolution.");
                }

                // INCIDENT BEAM IS NEEDED FOR MEA MEASUREMENTS !!!
                SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = ScanMode.Incident;

                // The area is expressed as fractions of the frame centred on reducedAreaCenter. A
                // 64×48 area in a 1024×768 frame centred at (0.5, 0.5) gives width and height
                // 0.0625, with left and top 0.46875.
                double reducedWidth = (double)reducedAreaResolution.Width / resolution.Width;
                double reducedLeft = reducedAreaCenter.X - reducedWidth / 2;

                double reducedHeight = (double)reducedAreaResolution.Height / resolution.Height;
                double reducedTop = reducedAreaCenter.Y - reducedHeight / 2;

                using (var image = SalMicroscope.Imaging.GrabImage(Rendario.Common.Metadata.BeamType.Electron, new ImageGrabSettings(new ScanResolution(resolution.Width, resolution.Height),
                                                                                                     new Time(dwellTime.TotalMilliseconds, SIPrefix.Milli),
                                                                                                     1, DciStrategy.CorrectEveryTime,
                                                                                                     new System.Windows.Rect(
                                                                                                         new System.Windows.Point(reducedLeft, reducedTop),
                                                                                                         new System.Windows.Size(reducedWidth, reducedHeight)),
                                                                                                     System.Windows.Rect.Empty,
                                                                                                     false
                                                                     )))
                {
                    using (System.Drawing.Bitmap reducedImageBitmap = image.Image.ToBitmap())
                    {
                        // Each call writes a new temp path with a .tif extension. The file stays
                        // on disk for the caller to use or delete.
                        string tempFileName = Path.ChangeExtension(Path.GetTempFileName(), ".tif");
                        reducedImageBitmap.Save(tempFileName);
                        return tempFileName;
                    }
                }
            }
            finally
            {
                SalMicroscope.Beams.ElectronBeam.Scanning.ScanMode.Mode = prevScanMode;
            }
        }

        public string GrabImage(object key, IAcquisitionParameters acquisitionParameters)
        {
            using (systemLockService.Lock(key))
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Always writes to the same name in the temp folder, so each snapshot overwrites the last
        /// one.
        /// </summary>
        public string GrabSnapshot()
        {
            Rendario.Imaging.AdornedImage image = Imaging.GrabImage();
            string tempFile = Path.Combine(Path.GetTempPath(), "snapshotImage.tif");
            ImageIO.Save(image, tempFile);
            return tempFile;
        }

        /// <summary>
        /// Navigation is left out of the returned list but recorded in InfraredBeamAvailable.
        /// NavCam also needs a NavCam detector on that beam. Throws when no other beam remains.
        /// </summary>
        private List<Rendario.Common.Metadata.BeamType> GetAvailableBeams()
        {
            List<Rendario.Common.Metadata.BeamType> beamsToExcludeFromList =
                new List<Rendario.Common.Metadata.BeamType> { Rendario.Common.Metadata.BeamType.Navigation};
            
            InfraredBeamAvailable = SDB.Microscope.Beams.AvailableBeams.Contains(Rendario.Common.Metadata.BeamType.Navigation);
            NavCamAvailable = InfraredBeamAvailable && SDB.Microscope.Imaging.DetectorManager
                                                                         .AvailableDetectorTypes(
                                                                             Rendario.Common.Metadata.BeamType.Navigation)
                                                                         .Contains(DetectorType.NavCam);

            List<Rendario.Common.Metadata.BeamType> retBeams =
                SDB.Microscope.Beams.AvailableBeams.Except(beamsToExcludeFromList).ToList();
            
            if (retBeams.Count == 0)
            {
                throw new Exception("No beams are available on this system.");
            }

            return retBeams;
        }

        #endregion

        #region Private Helpers

        private void JobTypeService_JobTypeChanged(object sender, EventArgs e)
        {
            OnJobTypeChanged(jobTypeService.JobType);
        }

        private void StageOnCurrentStagePositionChanged(object sender, Maps.Plugins.Interfaces.StagePositionChangedEventArgs e)
        {
            currentStagePosition = e.NewPosition;
        }

        private void ViewerService_ViewerIsInitializedChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<bool> e)
        {
            UpdateFovLabel();
        }

        /// <summary>
        /// Disables the timer before probing. CheckMicroscopeConnection turns it back on only if
        /// the instrument still answers, so polling stops after the first failed check.
        /// </summary>
        private void KeepAliveTimer_Elapsed(object sender,
                                            System.Timers.ElapsedEventArgs e)
        {
            if (keepAliveTimer != null)
                keepAliveTimer.Enabled = false;

            CheckMicroscopeConnection();
        }

        /// <summary>
        /// Public, and also called from the timer thread, so the connection events it can raise may
        /// arrive on a thread-pool thread.
        /// </summary>
        public bool CheckMicroscopeConnection()
        {
            bool isConnected = SDB.CheckIsConnected();
            ConnectionState = isConnected ? MicroscopeConnectionState.Connected : MicroscopeConnectionState.Disconnected;

            if (keepAliveTimer != null)
                keepAliveTimer.Enabled = IsConnected;

            return isConnected;
        }

        /// <summary>
        /// The default beam is chosen by priority: Electron, then Ion, then FIB. FIB is set even
        /// when it is not in the list. The method then subscribes to vacuum and beam-mode events
        /// and to each beam's events, and reads the stage limits.
        /// </summary>
        private void ConnectToMicroscope()
        {
            availableBeams = GetAvailableBeams();

            //Set Beamtype
            if (availableBeams.Contains(Rendario.Common.Metadata.BeamType.Electron))
            {
                Rendario.Common.Metadata.BeamType beamType = Rendario.Common.Metadata.BeamType.Electron;
                DefaultBeamType = Rendario.Common.Metadata.BeamType.Electron;
                CurrentBeamType = beamType;
            }
            else if (availableBeams.Contains(Rendario.Common.Metadata.BeamType.Ion))
            {
                Rendario.Common.Metadata.BeamType beamType = Rendario.Common.Metadata.BeamType.Ion;
                DefaultBeamType = Rendario.Common.Metadata.BeamType.Ion;
                CurrentBeamType = beamType;
            }
            else
            {
                Rendario.Common.Metadata.BeamType beamType = Rendario.Common.Metadata.BeamType.FIB;
                DefaultBeamType = Rendario.Common.Metadata.BeamType.FIB;
                CurrentBeamType = beamType;
            }

            #region connectEvents

            // Vacuum-mode changes recompute CurrentMode, because Bulk mode names depend on the
            // vacuum.
            if (SalMicroscope.Vacuum.Chamber.VacuumMode.IsAvailable)
            {
                SalMicroscope.Vacuum.Chamber.VacuumMode.ActualValueChanged += VacuumMode_ActualValueChanged;
            }

            if (SalMicroscope.Beams.ElectronBeam.BeamModeControl.IsAvailable)
            {
                SalMicroscope.Beams.ElectronBeam.BeamModeControl.AllowedModesChanged += BeamModeControl_AllowedModesChanged;
            }

            //Connect Events & get current microscope settings
            foreach (Rendario.Common.Metadata.BeamType beamType in availableBeams)
            {
                
                // Each beam has its own try block, so a failure on one beam is logged and the
                // remaining beams are still wired.
                try
                {
                    Rendario.Applications.SAL.Beams.IBeam beam = SDB.Microscope.Beams[beamType];

                    #region HFW

                    // The cache receives the target HFW. Later target changes and pixel-ratio
                    // changes both feed OnMicroscopeHfwChanged for this beam.
                    if (beam.HorizontalFieldWidth.IsAvailable)
                    {
                        var currentHfw = new Length(beam.HorizontalFieldWidth.TargetValue);

                        hfwCache.Add(beamType, currentHfw);
                        beam.HorizontalFieldWidth.TargetValueChanged += (o, e) => OnMicroscopeHfwChanged(beamType, new Length(e.Data));

                        beam.HorizontalFieldWidth.LogicalLimitsChanged += (o, e) => HfwLimitsChanged?.Invoke(this,
                                                                                                              new LimitsChangeEventArgs<Length>(beamType, new Limits<Length>(
                                                                                                                  new Length(e.Data.Min),
                                                                                                                  new Length(e.Data.Max))));

                        // A pixel ratio change is passed on as a change of the beam's HFW, so that
                        // the field of view is worked out again.
                        beam.PixelRatioWidthOverHeight.ActualValueChanged += (o, e) => OnMicroscopeHfwChanged(beamType, new Length(beam.HorizontalFieldWidth.TargetValue));
                    }

                    #endregion

                    // Reads the beam's rotation once through the cache, which also fills the angle
                    // cache early. The check throws for beams other than Ion, Electron and FIB,
                    // and the catch below logs that.
                    UpdateScanRotationWarning(beamType, new Angle(GetScanRotationDeg(beamType), AngleUnit.Degrees));

                    #region ScanResolution

                    // The current resolution is cached here. The list of available resolutions is
                    // filled only if no earlier call has filled it already.
                    scanResolutionCache.Add(beamType, beam.Scanning.Resolution);

                    if (!availableScanResolutionCache.ContainsKey(beamType))
                    {
                        availableScanResolutionCache.Add(beamType, beam.Scanning.Resolutions.ToList());
                    }

                    beam.Scanning.ScanResolutionChanged += (o, e) => OnScanResolutionChanged(beamType, e.NewValue);

                    #endregion

                    #region WorkingDistance

                    // The cache starts from the actual working distance. Later it follows
                    // target-value changes through WorkingDistanceOnTargetValueChanged.
                    if (beam.WorkingDistance.IsAvailable)
                    {
                        var currentWd = new Length(beam.WorkingDistance.ActualValue);
                        workingDistanceCache.Add(beamType, currentWd);

                        beam.WorkingDistance.LogicalLimitsChanged += (o, e) => WorkingDistanceLimitsChanged?.Invoke(this,
                                                                                                                    new LimitsChangeEventArgs<Length>(beamType, new Limits<Length>(
                                                                                                                        new Length(e.Data.Min),
                                                                                                                        new Length(e.Data.Max))));
                        beam.WorkingDistance.TargetValueChanged += (sender, args) => WorkingDistanceOnTargetValueChanged(beamType, args.Data);
                    }

                    #endregion

                    #region ScanRotation

                    // Rotation caches (controllable flag, angle, limits) exist only for beams that
                    // report rotation, and their handlers keep them current.
                    if (beam.ScanRotation.IsAvailable)
                    {
                        scanRotationControllableCache.Add(beamType, beam.ScanRotation.IsControllable);

                        beam.ScanRotation.ControllableChanged += (o, e) => OnScanRotationControllableChanged(beamType, e.Data);

                        if (!scanRotationAngleCache.ContainsKey(beamType))
                        {
                            scanRotationAngleCache.Add(beamType, beam.ScanRotation.TargetValue);
                        }
                        else
                        {
                            scanRotationAngleCache[beamType] = beam.ScanRotation.TargetValue;
                        }

                        beam.ScanRotation.TargetValueChanged += (o, e) => OnSalScanRotationAngleChanged(beamType);

                        Limits<Angle> salLimits = beam.ScanRotation.LogicalLimits;
                        scanRotationLogicalLimitsCache.Add(beamType, new Limits<Angle>(new Angle(salLimits.Min, AngleUnit.Unknown), new Angle(salLimits.Max, AngleUnit.Unknown)));
                        beam.ScanRotation.LogicalLimitsChanged += (o, e) => OnScanRotationLimitsChanged(beamType, e.Data);
                    }

                    #endregion

                    #region DwellTime

                    // The dwell, line-integration and interlacing handlers only raise this class's
                    // events with the beam attached. Nothing is cached for them.
                    if (beam.Scanning.DwellTime.IsAvailable)
                    {
                        beam.Scanning.DwellTime.ActualValueChanged += (o, e) => DwellTimeChanged?.Invoke(this,
                                                                                                         new BeamPropertyChangedEventArgs<Time>(beamType,
                                                                                                                                                e.Data));
                        beam.Scanning.DwellTime.LogicalLimitsChanged += (o, e) => DwellTimeLimitsChanged?.Invoke(this,
                                                                                                                 new LimitsChangeEventArgs<Time>(beamType, new Limits<Time>(
                                                                                                                     new Time(e.Data.Min),
                                                                                                                     new Time(e.Data.Max))));
                    }

                    #endregion

                    #region LineIntegration

                    if (beam.Scanning.BeamScanStrategy.LineIntegration.IsAvailable)
                    {
                        beam.Scanning.BeamScanStrategy.LineIntegration.ActualValueChanged += (o, e) => LineIntegrationChanged?.Invoke(this,
                                                                                                                                         new BeamPropertyChangedEventArgs
                                                                                                                                             <int>(beamType, e.Data));

                        beam.Scanning.BeamScanStrategy.LineIntegration.LogicalLimitsChanged += (o, e) => LineIntegrationLimitsChanged?.Invoke(this,
                                                                                                                                              new
                                                                                                                                                  LimitsChangeEventArgs
                                                                                                                                                      <int>(beamType, e.Data));
                    }

                    #endregion

                    #region ScanInterlacing

                    if (beam.Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable)
                    {
                        beam.Scanning.BeamScanStrategy.ScanInterlacing.ActualValueChanged += (o, e) => ScanInterlacingChanged?.Invoke(this,
                                                                                                                                      new BeamPropertyChangedEventArgs<int>(beamType, e.Data));

                        beam.Scanning.BeamScanStrategy.ScanInterlacing.LogicalLimitsChanged += (o, e) => ScanInterlacingLimitsChanged?.Invoke(this,
                                                                                                                                               new LimitsChangeEventArgs
                                                                                                                                                   <int>(beamType, e.Data));
                    }

                    #endregion

                    #region HighVoltage

                    // will use Landing Energy (LE) if this exists
                    IBeamDeceleration decelerationBeam = beam as Rendario.Applications.SAL.Beams.IBeamDeceleration;
                    // Landing energy takes precedence over high voltage whenever the beam offers
                    // deceleration with landing energy, matching GetBeamHighVoltage and
                    // SetBeamHighVoltage.
                    if (decelerationBeam != null && decelerationBeam.IsAvailable && decelerationBeam.LandingEnergy.IsAvailable)
                    {
                        decelerationBeam.LandingEnergy.ActualValueChanged += (o, e) => HighVoltageChanges?.Invoke(this,
                                                                                                                  new BeamPropertyChangedEventArgs
                                                                                                                      <Voltage>(beamType, e.Data));

                        decelerationBeam.LandingEnergy.LogicalLimitsChanged += (o, e) => HighVoltageLimitsChanged?.Invoke(this,
                                                                                                                         new LimitsChangeEventArgs
                                                                                                                             <Voltage>(beamType, e.Data));
                    }
                    else if (beam.HighVoltage.IsAvailable)
                    {
                        beam.HighVoltage.ActualValueChanged += (o, e) => HighVoltageChanges?.Invoke(this,
                                                                                                                  new BeamPropertyChangedEventArgs
                                                                                                                      <Voltage>(beamType, e.Data));

                        beam.HighVoltage.LogicalLimitsChanged += (o, e) => HighVoltageLimitsChanged?.Invoke(this,
                                                                                                                         new LimitsChangeEventArgs
                                                                                                                             <Voltage>(beamType, e.Data));
                    }

                    #endregion
                }
                catch (Exception exception)
                {
                    Log.Error(this, $"ConnectToMicroscope(): Failed to connect to microscope with beam type {beamType}.", exception);
                }
            }

            #endregion

            try
            {
                IPositioning positioningService = SDB.Microscope.Positioning;                

                if (positioningService.PositioningOptions.UnavailableAxes.IsAvailable)
                {
                    positioningService.PositioningOptions.UnavailableAxes.ActualValueChanged += UnavailableAxes_ActualValueChanged;
                }

                // The stage diameter is the span of the raw X limits: -50 mm to 50 mm gives 100
                // mm. If either limit is missing, 100 mm is assumed and a warning is logged.
                Length minX = positioningService.RawStagePositionLimits.Min.X;
                Length maxX = positioningService.RawStagePositionLimits.Max.X;
                Length stageDiameter;
                if (minX != null && maxX != null)
                    stageDiameter = maxX - minX;
                else
                {
                    stageDiameter = new Length(100, SIPrefix.Milli);
                    Log.Warning(this, "Cannot retrieve RawStagePositionLimits, defaulting stage diameter to 100mm");
                }
                StageGeometryChanged?.Invoke(this, EventArgs.Empty);
                StageDiameter = stageDiameter.ToBaseType();

                // Loads the initial scan rotation state and FOV label for the chosen beam.
                // Failures in this block are logged and do not abort construction.
                UpdateScanRotation(CurrentBeamType);
                UpdateFovLabel();
            }
            catch (Exception exception)
            {
                Log.Error(this, "ConnectToMicroscope(): Exception caught connecting to microscope.", exception);
            }
        }

        /// <summary>
        /// Upserts the new target working distance and passes it on with the beam attached.
        /// </summary>
        private void WorkingDistanceOnTargetValueChanged(Rendario.Common.Metadata.BeamType beamType, Length newWd)
        {
            if (!workingDistanceCache.ContainsKey(beamType))
            {
                workingDistanceCache.Add(beamType, newWd);
            }
            else
            {
                workingDistanceCache[beamType] = newWd;
            }

            WorkingDistanceChanged?.Invoke(this, new BeamPropertyChangedEventArgs<Length>(beamType, newWd));
        }

        private void BeamModeControl_AllowedModesChanged(object sender, AllowedModesChangedEventArgs e)
        {
            AvailableElectronBeamModesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Recomputes the mode name from the job type service's current job type before announcing
        /// the vacuum change.
        /// </summary>
        private void VacuumMode_ActualValueChanged(object sender, EventArgs<Rendario.Common.Metadata.VacuumMode> e)
        {
            OnJobTypeChanging(jobTypeService.JobType);
            VacuumModeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing until the viewer is initialized. The label shows the beam name on blue for
        /// Electron, yellow for Ion and white for any other beam, and the text colour comes from
        /// ColorUtilities.DetermineTextColor for that background.
        /// </summary>
        private void UpdateFovLabel()
        {
            if (viewerService != null)
            {
                if (viewerService.ViewerIsInitialized)
                {
                    ThrowIfBeamNotAvailable(CurrentBeamType);

                    String microscopeLabel;
                    Color labelColor;

                    switch (CurrentBeamType)
                    {
                        case Rendario.Common.Metadata.BeamType.Electron:
                            microscopeLabel = CurrentBeamType.ToString();
                            labelColor = Color.Blue;
                            break;

                        case Rendario.Common.Metadata.BeamType.Ion:
                            microscopeLabel = CurrentBeamType.ToString();
                            labelColor = Color.Yellow;
                            break;

                        default:
                            microscopeLabel = CurrentBeamType.ToString();
                            labelColor = Color.White;
                            break;
                    }

                    viewerService.SetFovLabel(microscopeLabel, ColorUtilities.DetermineTextColor(labelColor), labelColor);
                }
            }
        }

        /// <summary>
        /// Upserts the beam's limits. The public ScanRotationLimits follow them only when the beam
        /// is the current one.
        /// </summary>
        private void OnScanRotationLimitsChanged(Rendario.Common.Metadata.BeamType beamType, Limits<Angle> limits)
        {
            if (!scanRotationLogicalLimitsCache.ContainsKey(beamType))
            {
                scanRotationLogicalLimitsCache.Add(beamType, new Limits<Angle>(new Angle(limits.Min, AngleUnit.Unknown), new Angle(limits.Max, AngleUnit.Unknown)));
            }
            else
            {
                scanRotationLogicalLimitsCache[beamType] = new Limits<Angle>(new Angle(limits.Min, AngleUnit.Unknown), new Angle(limits.Max, AngleUnit.Unknown));
            }

            if (beamType == CurrentBeamType)
            {
                ScanRotationLimits = new Rendario.Applications.Perseus.Base.Types.Limits<Rendario.Applications.Perseus.Base.Types.Angle>
                {
                    Min = limits.Min.ToBaseType(),
                    Max = limits.Max.ToBaseType()
                };
            }
        }

        /// <summary>
        /// Upserts the flag. CanSetScanRotation is updated only for the current beam.
        /// </summary>
        private void OnScanRotationControllableChanged(Rendario.Common.Metadata.BeamType beamType, bool isControllable)
        {
            if (scanRotationControllableCache.ContainsKey(beamType))
            {
                scanRotationControllableCache[beamType] = isControllable;
            }
            else
            {
                scanRotationControllableCache.Add(beamType, isControllable);
            }

            if (beamType == CurrentBeamType)
            {
                CanSetScanRotation = isControllable;
            }
        }

        /// <summary>
        /// Upserts the resolution, so GetScanResolution and GetCurrentFov use it without going back
        /// to the instrument.
        /// </summary>
        private void OnScanResolutionChanged(Rendario.Common.Metadata.BeamType beamType, ScanResolution newScanResolution)
        {
            if (!scanResolutionCache.ContainsKey(beamType))
            {
                scanResolutionCache.Add(beamType, newScanResolution);
            }
            else
            {
                scanResolutionCache[beamType] = newScanResolution;
            }

            ScanResolutionChanged?.Invoke(this, new BeamPropertyChangedEventArgs<ScanResolution>(beamType, newScanResolution));
        }

        /// <summary>
        /// Refreshes the cached angle from the instrument and reads it back without the applied
        /// offset. The per-beam event carries that offset-free angle, and current-beam events are
        /// raised only for the current beam.
        /// </summary>
        private void OnSalScanRotationAngleChanged(Rendario.Common.Metadata.BeamType beamType)
        {
            RefreshScanRotationAngle(beamType);
            Angle angle = GetMicroscopeScanRotation(beamType);
            UpdateScanRotationWarning(beamType, angle);
            if (beamType == CurrentBeamType)
            {
                OnScanRotationAngleChanged();
            }
            ScanRotationChanged?.Invoke(this, new BeamPropertyChangedEventArgs<Angle>(beamType, angle));
        }

        private void UnavailableAxes_ActualValueChanged(object sender, EventArgs<StageAxisMask> e)
        {
            UpdateAxesAvailability();
        }

        #endregion

        /// <summary>
        /// A disconnected instrument has no axes and therefore no stage rotation.
        /// </summary>
        private void UpdateAxesAvailability()
        {
            if (IsConnected)
            {
                AvailableAxes = GetAvailableAxes();
            }
            else
            {
                AvailableAxes = StageAxisMask.None;
            }

            CanRotateStage = AvailableAxes.HasFlag(StageAxisMask.RotationAxis);
        }

        /// <summary>
        /// An axis counts as available when it is not marked unavailable and is writable. Missing
        /// option data counts as nothing unavailable and everything writable. With Tilt unavailable
        /// and all axes writable, the result is X, Y, Rotation and Z.
        /// </summary>
        private StageAxisMask GetAvailableAxes()
        {
            StageAxisMask unavailableAxes = SDB.Microscope.Positioning.PositioningOptions.UnavailableAxes.IsAvailable
                                                ? SDB.Microscope.Positioning.PositioningOptions.UnavailableAxes
                                                    .ActualValue
                                                : StageAxisMask.None;
            StageAxisMask writableAxes = SDB.Microscope.Positioning.PositioningOptions.WritableAxes.IsAvailable
                                            ? SDB.Microscope.Positioning.PositioningOptions.WritableAxes.ActualValue
                                            : StageAxisMask.All;

            StageAxisMask availableAxes = StageAxisMask.None;

            if (!unavailableAxes.HasFlag(StageAxisMask.XAxis)
                && writableAxes.HasFlag(StageAxisMask.XAxis))
            {
                availableAxes |= StageAxisMask.XAxis;
            }

            if (!unavailableAxes.HasFlag(StageAxisMask.YAxis)
                && writableAxes.HasFlag(StageAxisMask.YAxis))
            {
                availableAxes |= StageAxisMask.YAxis;
            }

            if (!unavailableAxes.HasFlag(StageAxisMask.RotationAxis)
                && writableAxes.HasFlag(StageAxisMask.RotationAxis))
            {
                availableAxes |= StageAxisMask.RotationAxis;
            }

            if (!unavailableAxes.HasFlag(StageAxisMask.TiltAxis)
                && writableAxes.HasFlag(StageAxisMask.TiltAxis))
            {
                availableAxes |= StageAxisMask.TiltAxis;
            }

            if (!unavailableAxes.HasFlag(StageAxisMask.ZAxis)
                && writableAxes.HasFlag(StageAxisMask.ZAxis))
            {
                availableAxes |= StageAxisMask.ZAxis;
            }

            return availableAxes;
        }
        /// <summary>
        /// Uses GetParameters rather than GetOrCreateParameters, so this check never creates cache
        /// entries.
        /// </summary>
        private bool IsSemTileLayer(ITileLayer tileLayer)
        {
            return tileLayerDataCache.GetParameters(tileLayer) != null;
        }

        public bool CanApplyTileSetDefinition(ITileLayer tileLayer)
        {
            return IsSemTileLayer(tileLayer);
        }

        public static string GetMode(Rendario.Common.Metadata.BeamType beamType)
        {
            return beamType.ToString();
        }

        /// <summary>
        /// Uses the high-voltage target even when the beam works through landing energy.
        /// </summary>
        public List<double> GetCurrentlyAvailableCurrents(Rendario.Common.Metadata.BeamType beamType)
        {
            return GetAvailableCurrents(beamType, SalMicroscope.Beams[beamType].HighVoltage.TargetValue);
        }

        /// <summary>
        /// A SAL error whose inner SAL error reads exactly "No aperture is set" is rethrown with a
        /// hint about aperture homing. Every other error passes through unchanged.
        /// </summary>
        public List<double> GetAvailableCurrents(Rendario.Common.Metadata.BeamType beamType, Voltage highVoltage)
        {
            try
            {
                return
                SalMicroscope.Beams[beamType].GetBeamCurrents(highVoltage).Select(current => ((Quantity)current).Value).ToList();
            }
            catch (Rendario.Applications.SAL.Beams.SALBeamsException exception) when (exception.InnerException != null &&
                (exception.InnerException is Rendario.Applications.SAL.Beams.SALBeamsException) &&
                (exception.InnerException.Message == "No aperture is set"))
            {
                throw new Exception(exception.InnerException.Message + ": Apertures are probably not homed", exception);
            }
        }

        public List<double> GetCurrentlyAvailableVoltages(Rendario.Common.Metadata.BeamType beamType)
        {
            return SalMicroscope.Beams[beamType].PredefinedVoltages.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, so changes made by a caller show up in later
        /// calls.
        /// </summary>
        public List<ScanResolution> GetCurrentlyAvailableResolutions(Rendario.Common.Metadata.BeamType beamType)
        {
            if (!availableScanResolutionCache.ContainsKey(beamType))
            {
                availableScanResolutionCache.Add(beamType, SDB.Microscope.Beams[beamType].Scanning.Resolutions.ToList());
            }
            return availableScanResolutionCache[beamType];
        }

        /// <summary>
        /// Pairs the modes that SupportedBeamMode reports with the electron beam's current mode
        /// description string.
        /// </summary>
        public IBeamModes GetAvailableElectronBeamModes()
        {
            var beamModes = SupportedBeamMode.GetAvailableSemBeamModes(SalMicroscope);
            string currentBeamModeName = SalMicroscope.Beams.ElectronBeam.BeamModeControl.DescriptionString;
            return new BeamModes(currentBeamModeName, beamModes);
        }

        public IBeamModeDescription GetCurrentElectronBeamMode()
        {
            return SupportedBeamMode.GetCurrentBeamMode(SalMicroscope);
        }

        public bool IsElectronBeamModeAvailable(Rendario.Applications.SAL.BeamMode beamMode)
        {
            var beamModes = SupportedBeamMode.GetAvailableSemBeamModes(SalMicroscope);
            return beamModes.Any(mode => mode.Mode == beamMode);
        }

        /// <summary>
        /// A cache miss reads the target value. The connection-time fill uses the actual value
        /// instead.
        /// </summary>
        public Length GetWorkingDistance(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (!workingDistanceCache.ContainsKey(beamType))
            {
                Length currentValue = SalMicroscope.Beams[beamType].WorkingDistance.TargetValue;
                workingDistanceCache.Add(beamType, currentValue);
            }
            return workingDistanceCache[beamType];
        }

        /// <summary>
        /// When Z is linked to the free working distance, the reference is the stage Z in the
        /// tilted and rotated raw coordinate system. Otherwise it is the beam's working distance
        /// target, read fresh without the cache.
        /// </summary>
        public Length GetWorkingDistanceReference(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (SalMicroscope.Positioning.PositioningOptions.IsZPosLinkedToFreeWorkingDistance)
            {
                return SalMicroscope.Positioning.GetPosition(SemPositioningCoordinateSystem.RawMoveCorrectlyTiltedAndRotated).Z;
            }
            else
            {
                return SalMicroscope.Beams[beamType].WorkingDistance.TargetValue;
            }
        }

        /// <summary>
        /// Returns true only when a value was written. The request is compared with the actual
        /// working distance, and a close-enough value is left alone. The degauss setting picks
        /// which target is written, and the optional settling wait blocks the calling thread.
        /// </summary>
        public bool SetWorkingDistance(Rendario.Common.Metadata.BeamType beamType, Length workingDistance, bool useSettleTime = true)
        {
            Log.Info(this, $"Setting working distance to {workingDistance.GetValue(SIPrefix.Milli)}mm");
            ThrowIfBeamNotAvailable(beamType);

            if (!Utils.DoublesAreCloseEnough(SalMicroscope.Beams[beamType].WorkingDistance.ActualValue.Value, workingDistance.Value))
            {
                if (semAppSettingsService.Settings.Acquisition.FocusUseDegauss)
                    SalMicroscope.Beams[beamType].WorkingDistance.TargetValue = workingDistance;
                else
                    SalMicroscope.Beams[beamType].WorkingDistance.TargetValueNoDegauss = workingDistance;

                if (useSettleTime)
                {
                    int settlingTime = semAppSettingsService.Settings.Acquisition.SettlingTime_ms;
                    Log.Info(this, $"Waiting for acquisition settling time of {settlingTime}ms");
                    Thread.Sleep(settlingTime);
                }
                else
                {
                    Log.Info(this, "Ignoring optical settling time.");
                }
                Log.Info(this, "Working distance set successfully");

                return true;
            }

            Log.Info(this, "Not setting working distance because it is close enough already.");

            return false;
        }

        /// <summary>
        /// Read fresh from the instrument on each call. Limit changes are announced separately
        /// through WorkingDistanceLimitsChanged.
        /// </summary>
        public Limits<Length> GetWorkingDistanceLimits(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            Limits<Length> salLimits = SalMicroscope.Beams[beamType].WorkingDistance.LogicalLimits;
            return new Limits<Length>(new Length(salLimits.Min), new Length(salLimits.Max));
        }

        /// <summary>
        /// The requested HFW is a corrected value and is multiplied back before comparing and
        /// writing. With a multiplier of 1.25, 80 µm writes 100 µm. Returns false when the
        /// instrument already holds an equivalent value. The optional wait is a fixed 300 ms.
        /// </summary>
        public bool SetHfw(Rendario.Common.Metadata.BeamType beamType, Length hfw, bool useSettleTime = false)
        {
            ThrowIfBeamNotAvailable(beamType);

            if (!Utils.AreHFWToUseTheSame(SalMicroscope.Beams[beamType].HorizontalFieldWidth.ActualValue.Value, (hfw * GetHfwCorrectionMultiplier(beamType))))
            {
                Length hfwToSet = hfw * GetHfwCorrectionMultiplier(beamType);
                SalMicroscope.Beams[beamType].HorizontalFieldWidth.TargetValue = hfwToSet;

                if (useSettleTime)
                {
                    Thread.Sleep(300);
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        public Limits<Length> GetHfwLimits(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            var limits = SalMicroscope.Beams[beamType].HorizontalFieldWidth.LogicalLimits;
            return new Limits<Length>(new Length(limits.Min), new Length(limits.Max));
        }

        /// <summary>
        /// Returns the target current in amperes without any landing-energy handling.
        /// </summary>
        public double GetBeamCurrent(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return SalMicroscope.Beams[beamType].BeamCurrent.TargetValue.Value;
        }

        /// <summary>
        /// Prefers the landing-energy target and otherwise uses high voltage. If reading fails, the
        /// error is logged and the value is still returned, which is 0 V when nothing was read.
        /// </summary>
        public double GetBeamHighVoltage(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            Voltage beamHighVoltage = new Voltage(0);

            try
            {
                Rendario.Applications.SAL.Beams.IBeamDeceleration decelerationBeam = SalMicroscope.Beams[beamType] as Rendario.Applications.SAL.Beams.IBeamDeceleration;
                if (decelerationBeam != null
                    && decelerationBeam.IsAvailable
                    && decelerationBeam.LandingEnergy.IsAvailable)
                {
                    beamHighVoltage = decelerationBeam.LandingEnergy.TargetValue;
                    return beamHighVoltage.Value;
                }

                beamHighVoltage = SalMicroscope.Beams[beamType].HighVoltage.TargetValue;
            }
            catch (Exception e)
            {
                Log.Error(this, "Can't get Landing Energy/or HighVoltage", e);
            }

            return beamHighVoltage.Value;
        }

        /// <summary>
        /// Goes through the spot search only for the electron beam on a volume scope. Every other
        /// case writes the current target directly. The double overload below follows the same
        /// rule.
        /// </summary>
        public void SetBeamCurrent(Rendario.Common.Metadata.BeamType beamType, Current current)
        {
            Log.Info(this, String.Format("Setting {0} beam current to {1} A", beamType, current.Value));

            if (beamType == Rendario.Common.Metadata.BeamType.Electron && IsVolumeScope)
            {
                SetElectronBeamCurrentViaSpot(current.Value);
            }
            else
            {
                SalMicroscope.Beams[beamType].BeamCurrent.TargetValue = current;
            }
        }

        public void SetBeamCurrent(Rendario.Common.Metadata.BeamType beamType, double beamCurrent_A)
        {
            Log.Info(this, String.Format("Setting {0} beam current to {1} A", beamType, beamCurrent_A));

            if (beamType == Rendario.Common.Metadata.BeamType.Electron && IsVolumeScope)
            {
                SetElectronBeamCurrentViaSpot(beamCurrent_A);
            }
            else
            {
                SalMicroscope.Beams[beamType].BeamCurrent.TargetValue = new Current(beamCurrent_A);
            }
        }

        /// <summary>
        /// Bisects the beam-spot range with the instrument's expected-current model for the present
        /// voltage and aperture, keeping the spot whose expected current came closest to the
        /// target. It stops on a RangeComparer match or after 10 tries, and any error is wrapped in
        /// InvalidOperationException.
        /// </summary>
        private void SetElectronBeamCurrentViaSpot(double targetBeamCurrentValue)
        {
            Log.Info(this, String.Format("Setting electron beam current via spot. Target value: {0} A", targetBeamCurrentValue));
            Current targetBeamCurrent = new Current(targetBeamCurrentValue);

            // Spot sweep algorithm.
            // The only affordable way to obtain an current value for the given beam spot value from the beam database.
            double beamSpotValue;
            try
            {
                Voltage highVoltage = SalMicroscope.Beams.ElectronBeam.HighVoltage.ActualValue;
                int apertureIndex = SalMicroscope.Beams.ElectronBeam.Apertures.SelectedIndex;
                Tuple<double, Current> bestDeltaPick = null;

                double min = SalMicroscope.Beams.ElectronBeam.BeamSpot.LogicalLimits.Min;
                double max = SalMicroscope.Beams.ElectronBeam.BeamSpot.LogicalLimits.Max;
                int iterationCount = 1;

                while (true)
                {
                    // The midpoint is rounded to one decimal place. Limits 1 and 10 give round(5.5
                    // × 10) / 10 = 5.5.
                    double beamSpot = Math.Round((((max - min) / 2) + min) * 10) / 10;
                    Current currentBeamCurrent = SalMicroscope.Beams.ElectronBeam.GetExpectedBeamCurrent(highVoltage, beamSpot, apertureIndex);
                    double delta = (targetBeamCurrent - currentBeamCurrent).Value;

                    if (bestDeltaPick == null || Math.Abs(delta) < Math.Abs((targetBeamCurrent - bestDeltaPick.Item2).Value))
                    {
                        bestDeltaPick = new Tuple<double, Current>(beamSpot, currentBeamCurrent);
                    }

                    if (RangeComparer.Compare(currentBeamCurrent.Value, targetBeamCurrent.Value) == 0 || iterationCount == 10)
                    {
                        beamSpotValue = bestDeltaPick.Item1;
                        break;
                    }

                    // The search assumes that expected current rises with spot, so a target above
                    // the expected current moves the lower bound up.
                    if (targetBeamCurrent > currentBeamCurrent)
                    {
                        min = beamSpot;
                    }
                    else
                    {
                        max = beamSpot;
                    }

                    iterationCount++;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Spot sweep algorithm for setting beam current encountered an error.", ex);
            }
            Log.Info(this, String.Format("Beam current set via spot. Updated target value: {0} A", SalMicroscope.Beams[Rendario.Common.Metadata.BeamType.Electron].BeamCurrent.TargetValue));

            // The spot is written only when it differs, and the log line above reports the current
            // target before this write.
            if (SalMicroscope.Beams.ElectronBeam.BeamSpot.TargetValue != beamSpotValue)
            {
                SalMicroscope.Beams.ElectronBeam.BeamSpot.TargetValue = beamSpotValue;
            }
        }

        /// <summary>
        /// This is just the first part, without any changes done to the beam/server. Use this method in order to obtain a Spot value that can be later used to set the new beamcurrent value.
        /// </summary>
        /// <param name="targetBeamCurrentValue"></param>
        /// <param name="beamType"></param>
        /// <returns></returns>                
        public double ComputeSpotFromBeamCurrent(Rendario.Common.Metadata.BeamType beamType, double targetBeamCurrentValue)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Rendario.Applications.SAL.Beams.IBeam beam = SalMicroscope.Beams[beamType];
            Voltage highVoltage = beam.HighVoltage.ActualValue;
            int apertureIndex = beam.Apertures.SelectedIndex;

            // Runs the same bisection as SetElectronBeamCurrentViaSpot but without rounding,
            // without tracking the best pick and without writing anything. It stops on an exact
            // match or after 12 midpoints and returns the last midpoint: limits 0 and 8 start at
            // 4.
            double min = beam.BeamSpot.LogicalLimits.Min;
            double max = beam.BeamSpot.LogicalLimits.Max;
            int iterationCount = 1;

            while (true)
            {
                double beamSpot = ((max - min) / 2) + min;
                Current currentBeamCurrent = beam.GetExpectedBeamCurrent(highVoltage, beamSpot, apertureIndex);
                if (currentBeamCurrent.Value == targetBeamCurrentValue || iterationCount == 12)
                {
                    sw.Stop();
                    return beamSpot;
                }

                if (targetBeamCurrentValue > currentBeamCurrent.Value)
                {
                    min = beamSpot;
                }
                else
                {
                    max = beamSpot;
                }

                iterationCount++;
            }
        }

        public System.Windows.Point GetBeamStigmation(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return (System.Windows.Point)SalMicroscope.Beams[beamType].Stigmator.TargetValue;
        }

        public void SetBeamStigmation(Rendario.Common.Metadata.BeamType beamType, Point<Voltage> value)
        {
            ThrowIfBeamNotAvailable(beamType);
            SalMicroscope.Beams[beamType].Stigmator.TargetValue = value;
        }

        public ElectronBeamLensMode? GetElectronLensMode()
        {
            ThrowIfBeamNotAvailable(Rendario.Common.Metadata.BeamType.Electron);
            return SalMicroscope.Beams.ElectronBeam.LensModeControl.LensMode;
        }

        /// <summary>
        /// A read-modify-write: takes the attached detector, shifts its gain by offset and sets it
        /// back for the beam.
        /// </summary>
        public void AdjustGain(double offset, Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            Detector detector = SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(beamType);
            detector.Gain += offset;
            SalMicroscope.Imaging.DetectorManager.SetDetector(beamType, detector);
        }

        public void SetReducedAreaLocation(Rendario.Common.Metadata.BeamType beamType, IReducedAreaLoc reducedAreaLocation)
        {
            Rect rectangle = reducedAreaLocation.ToWindowsRect();
            SalMicroscope.Beams[beamType].Scanning.ReducedAreaScanSettings.SetScanArea(rectangle);
        }

        /// <summary>
        /// The server returns x, y, width and height. If all four are zero, y and height are set to
        /// 1, with x and width left at 0, as the warning describes.
        /// </summary>
        public IReducedAreaLoc GetReducedAreaLocation(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            double x, y, width, height;
            SalMicroscope.Beams[beamType].Scanning.ReducedAreaScanSettings.GetScanArea(out x, out y, out width, out height);

            if (x == 0 && width == 0 && y == 0 && height == 0)
            {
                Log.Warning(this, "Reduced area returned by the server has all the arguments 0.0, which is not correct - Offline SAL used? Returning full frame reduced area.");
                y = 1;
                height = 1;
            }

            // The constructor takes its arguments in the order x, width, y, height, not the order
            // GetScanArea returns them.
            return new ReducedAreaLoc(x, width, y, height);
        }

        public IElectronOpticsAlignment GetElectronAlignments()
        {
            return ((IMicroscopeAlignments)SalMicroscope).Alignments.ElectronOpticsAlignment;
        }

        public void SetBeamHighVoltage(Rendario.Common.Metadata.BeamType beamType, double beamHighVoltage)
        {
            SetBeamHighVoltage(beamType, new Voltage(beamHighVoltage));
        }

        /// <summary>
        /// Tries landing energy first when the beam supports deceleration. A landing-energy failure
        /// is logged and falls back to high voltage. Values already close enough are not written,
        /// and after any real change the thread sleeps for the configured optical-slicing delay.
        /// </summary>
        public void SetBeamHighVoltage(Rendario.Common.Metadata.BeamType beamType, Voltage beamHighVoltage)
        {
            bool valueChanged = false;
            bool landEnergySetOk = false;
            using (Performance.Log("SetHighVoltage", beamType.ToString(), beamHighVoltage.ToString()))
            {
                // We'll first try to use BD. If BD fails or is not available, we'll use HV. The user shouldn't care too much 
                // as long as they get what they want - a given HV for the primary beam
                if (SalMicroscope.Beams[beamType] is IBeamDeceleration)
                {
                    IBeamDeceleration decelerationBeam = SalMicroscope.Beams[beamType] as IBeamDeceleration;

                    if (decelerationBeam.IsAvailable)
                    {
                        try
                        {
                            if (decelerationBeam.LandingEnergy.IsAvailable)
                            {
                                if (!Utils.DoublesAreCloseEnough(decelerationBeam.LandingEnergy.TargetValue.Value, beamHighVoltage.Value))
                                {
                                    try
                                    {
                                        decelerationBeam.LandingEnergy.TargetValue = beamHighVoltage;
                                        Thread.Sleep(2000); //SPL-12305                                        
                                        valueChanged = true;
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error(this, string.Format("Error while trying to set landing energy {0}", beamHighVoltage), e);
                                        throw;
                                    }
                                }
                                // Also set when landing energy already matched, so high voltage is
                                // not touched in that case.
                                landEnergySetOk = true;
                            }
                        }
                        catch (Exception e)
                        {
                            // Only log this case and use HV if this fails
                            Log.Error(this, "Error while setting HV using the LE.", e);
                        }
                    }
                }

                // Something went wrong with BD or it doesn't exist - use HV
                if (!landEnergySetOk)
                {
                    if (!Utils.DoublesAreCloseEnough(SalMicroscope.Beams[beamType].HighVoltage.TargetValue.Value, beamHighVoltage.Value))
                    {
                        SalMicroscope.Beams[beamType].HighVoltage.TargetValue = beamHighVoltage;
                        valueChanged = true;
                    }
                }

                if (valueChanged)
                {
                    Thread.Sleep(semAppSettingsService.Settings.Acquisition.DelayAfterOpticalSlicing_ms);
                }

            }
        }

        public IInstrumentInfo GetInstrumentInfo()
        {
            return SalMicroscope.InstrumentServices.InstrumentInfo;
        }

        public double GetGain(Rendario.Common.Metadata.BeamType beamType, int quadIndex)
        {
            ThrowIfBeamNotAvailable(beamType);
            return SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex).Gain.Value;
        }

        public double GetOffset(Rendario.Common.Metadata.BeamType beamType, int quadIndex)
        {
            ThrowIfBeamNotAvailable(beamType);
            return SalMicroscope.Imaging.DetectorManager.GetAttachedDetector(beamType, quadIndex).Offset.Value;
        }

        /// <summary>
        /// Changes nothing, without any error, when the beam-mode control is missing or not
        /// controllable.
        /// </summary>
        public void SetElectronOpticalUsecase(BeamMode mode)
        {
            if (SalMicroscope.Beams.ElectronBeam.BeamModeControl.IsAvailable && SalMicroscope.Beams.ElectronBeam.BeamModeControl.IsControllable)
            {
                SalMicroscope.Beams.ElectronBeam.BeamModeControl.CurrentMode =
                    BeamModeDescriptor.FromBeamMode(mode);
            }
        }

        /// <summary>
        /// Atmospheric gas and any other chamber mode map to Unknown, as does a chamber without a
        /// vacuum-mode control.
        /// </summary>
        public VacuumMode GetVacuumMode()
        {
            if (SalMicroscope.Vacuum.Chamber.VacuumMode.IsAvailable)
            {
                var semVacuumMode = SalMicroscope.Vacuum.Chamber.VacuumMode.TargetValue;
                switch (semVacuumMode)
                {
                    case Rendario.Common.Metadata.VacuumMode.HighVacuum:
                        return VacuumMode.High;
                    case Rendario.Common.Metadata.VacuumMode.LowVacuum:
                        return VacuumMode.Low;
                    case Rendario.Common.Metadata.VacuumMode.AtmosphericGas:
                    default:
                        return VacuumMode.Unknown;
                }
            }

            return VacuumMode.Unknown;
        }

        public bool IsBeamOn(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return SalMicroscope.Beams[beamType].BeamIsOn.TargetValue;
        }

        /// <summary>
        /// Compares the request with the actual beam state and returns early when it already
        /// matches. Turning the electron beam on is refused while overcurrent protection is active,
        /// and is followed by the configured wake-up wait. Turning a beam off does not wait.
        /// </summary>
        public void TurnBeam(Rendario.Common.Metadata.BeamType beamType, bool on)
        {
            using (Performance.Log(on ? "TurnBeamOn" : "TurnBeamOff"))
            {
                ThrowIfBeamNotAvailable(beamType);

                string state = on ? "on" : "off";

                if (SalMicroscope.Beams[beamType].BeamIsOn.ActualValue != on)
                {
                    Log.Info(this, $"Turning {state} the {beamType} beam");
                }
                else
                {
                    Log.Info(this, $"Turning {state} the {beamType} beam skipped, already {state}");
                    return;
                }

                if (beamType == Rendario.Common.Metadata.BeamType.Electron)
                {
                    var electronBeam = SalMicroscope.Beams.ElectronBeam;
                    if (on && electronBeam.ATubeOvercurrentProtectionIsActivated.IsAvailable && electronBeam.ATubeOvercurrentProtectionIsActivated.ActualValue)
                    {
                        throw new Exception("ATube overcurrent!! We can't turn on Electron Beam due to safety !!");
                    }

                    electronBeam.BeamIsOn.TargetValue = on;

                    if (on)
                    {
                        int wakeUpTime = semAppSettingsService.Settings.Instrument.ElectronBeamWakeUpTime_s;
                        Log.Info(this, $"Waiting for the {beamType} beam {wakeUpTime} s to turn on.");
                        Thread.Sleep(TimeSpan.FromSeconds(wakeUpTime));
                    }
                }
                else
                {
                    SalMicroscope.Beams[beamType].BeamIsOn.TargetValue = on;
                }
            }
        }

        public void TurnElectronBeamDeceleration(bool on) 
        {
            // An electron beam without deceleration gives null and is left alone.
            IBeamDeceleration decelerationBeam = SalMicroscope.Beams.ElectronBeam as IBeamDeceleration;
            if (decelerationBeam != null && decelerationBeam.IsAvailable)
            {
                decelerationBeam.BeamDecelerationEnabled.TargetValue = on;
            }
        }

        /// <summary>
        /// Returns true if this detector is usually used with beam deceleration on.
        /// </summary>
        /// <param name="detectorType"></param>
        /// <returns></returns>
        public bool IsDetectorUsuallyUsedWithBeamDeceleration(DetectorType detectorType)
        {
            switch (detectorType)
            {
                case DetectorType.TrinityT1:
                case DetectorType.TrinityT2:
                    return true;
                default:
                    return false;
            }
        }

        public bool CanSetFocusFromZStack(ITileLayer tileLayer)
        {
            return false;
        }

        public void SetCurrentFocus(object key, Rendario.Applications.Perseus.Base.Types.Length focus)
        {
            SetWorkingDistance(CurrentBeamType, focus.ToQuantity(), true);
        }

        public Rendario.Applications.Perseus.Base.Types.Length GetCurrentFocus()
        {
            return GetWorkingDistance(CurrentBeamType).ToBaseType();
        }

        public bool SupportsGlobalFocalReferencePlane => true;

        /// <summary>
        /// Landing-energy limits are used whenever landing energy is available, matching how the
        /// voltage itself is read and set.
        /// </summary>
        public Limits<Voltage> GetBeamHighVoltageLimits(Rendario.Common.Metadata.BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);

            Rendario.Applications.SAL.Beams.IBeamDeceleration decelerationBeam = SalMicroscope.Beams[beamType] as Rendario.Applications.SAL.Beams.IBeamDeceleration;
            if (decelerationBeam != null
                && decelerationBeam.IsAvailable
                && decelerationBeam.LandingEnergy.IsAvailable)
            {
                return decelerationBeam.LandingEnergy.LogicalLimits;
            }

            return SalMicroscope.Beams[beamType].HighVoltage.LogicalLimits;
        }

        /// <summary>
        /// Runs the cleanup only once, however often it is called. It suppresses the finalizer
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Only the managed path does anything. It detaches, disposes and clears the keep-alive
        /// timer, and the null checks elsewhere let a late timer tick or connection check carry on
        /// without it.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (keepAliveTimer != null)
                {
                    keepAliveTimer.Elapsed -= KeepAliveTimer_Elapsed;
                    keepAliveTimer.Dispose();
                    keepAliveTimer = null;
                }
            }
        }

        /// <summary>
        /// Calls OnDispose(false), which does nothing in this class. A derived class can override
        /// OnDispose to release unmanaged state here.
        /// </summary>
        ~SemMicroscopeManager()
        {
            OnDispose(false);
        }
    }
}
