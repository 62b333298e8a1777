using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Beams;
using Rendario.Applications.SAL.Imaging;
using Rendario.Applications.SAL.NavigationDevices;
using Rendario.Applications.SAL.Positioning;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.Common.Extensions;
using Maps.LoggingService;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using EventArgs = System.EventArgs;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using QuantityAngle = Rendario.Common.Quantities.Angle;
using QuantityLength = Rendario.Common.Quantities.Length;
using SALPosition = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// This class handles all movements of the microscope.
    /// </summary>
    public class Stage : IStage, ISemStage, IDisposable
    {
        #region MoveToParameters

        private class MoveToParameters
        {
            public Position Position { get; set; }

            public IDisposable Lock { get; set; }

            public PositioningCoordinateSystem CoordinateSystem { get; set; }

            public BeamType BeamType { get; set; }
        }

        #endregion

        #region StageException

        private class StageException : Exception
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="StageException"/> class.
            /// </summary>
            /// <param name="message">The message that describes the exception.</param>
            public StageException(string message) : base(message)
            {
            }
        }

        #endregion

        #region Fields
        private BackgroundWorker moveToWorker;

        private readonly ISemMicroscopeManager microscopeManager;
        // frequently used object, copied for faster access
        private readonly IMicroscope salMicroscope;

        private readonly ISystemLockService systemLockService;
        private readonly IDialogService dialogService;
        private readonly ISemSettingsService semSettingsService;

        private readonly object stageMoveEventLock = new object();
        private List<ISemPositionConstraint> constraints = new List<ISemPositionConstraint>();
        private List<ISemStageLock> stageLocks = new List<ISemStageLock>();
        private StageCalculator.Main.StageCalculator stageCalculator = null;
        private ISemStageSettings stageSettings = null;
        private Length mechanicalPositionCorrectionX = Length.Empty;
        private Length mechanicalPositionCorrectionY = Length.Empty;
        private Length beamPositionCorrectionX = Length.Empty;
        private Length beamPositionCorrectionY = Length.Empty;
        private ISemStageSettingsHistory stageSettingsHistory;

        private const string offlineSystemType = "systemType";

        private bool isStageMoving;
        private ZWDLinkState zWDLinkState;
        private bool canRestoreSamplePlane;
        private bool isLocked;
        private string lockedMessage;
        private bool disposed;

        #endregion

        #region Construction and resource cleanup?

        public Stage(ISemMicroscopeManager microscopeManager, ISemSettingsService semSettingsService, ISystemLockService systemLockService, IDialogService dialogService)
        {
            this.microscopeManager = microscopeManager;
            this.systemLockService = systemLockService;
            this.dialogService = dialogService;
            this.semSettingsService = semSettingsService;

            salMicroscope = microscopeManager.SalMicroscope;

            moveToWorker = new BackgroundWorker();
            moveToWorker.DoWork += MoveToWorker_DoWork;
            moveToWorker.RunWorkerCompleted += MoveToWorker_RunWorkerCompleted;

            if (microscopeManager.CheckMicroscopeConnection())
            {
                ConnectToMicroscope();
            }
            
            stageCalculator = new StageCalculator.Main.StageCalculator(microscopeManager, this, SemMicroscopeManager.StageStacking);
            stageCalculator.PropertyChanged += StageCalculator_PropertyChanged;
        }

        public bool UseAutoZeroBeamShift { get; set; }

        public PositioningCoordinateSystem DefaultCoordinateSystem { get; set; } = PositioningCoordinateSystem.Stage;

        private void ThrowIfBeamNotAvailable(BeamType beamType)
        {
            microscopeManager.ThrowIfBeamNotAvailable(beamType);
        }

        private void ConnectToMicroscope()
        {
            if (microscopeManager.IsConnected)
            {
                try
                {
                    var isOfflineSystemType = offlineSystemType.Equals(salMicroscope.InstrumentServices.InstrumentInfo.SystemType);

                    if (IsBulkStageIntegratedUnlinkedAvailable && !isOfflineSystemType)
                    {
                        // new coordinate system in BulkStageNavigation: AppleII
                        Log.Info(this,
                            "IntegratedUnlinked available in BulkStageNavigation",
                            source: nameof(ConnectToMicroscope));
                        DefaultCoordinateSystem = PositioningCoordinateSystem.IntegratedUnlinked;
                        UseLegacyPositioning = false;
                    }
                    else if (IsLegacyIntegratedUnlinkedAvailable)
                    {
                        // IU coordinate system supported from AppleII on the Positionoing legacy
                        Log.Info(this,
                            "IntegratedUnlinked available in legacy positioning.",
                            source: nameof(ConnectToMicroscope));
                        DefaultCoordinateSystem = PositioningCoordinateSystem.IntegratedUnlinked;
                        UseLegacyPositioning = true;
                    }
                    else
                    {
                        // fallback solution in case that the IU is not available at all (whereever)
                        Log.Info(this, "IntegratedUnlinked not available.", source: nameof(ConnectToMicroscope));
                        DefaultCoordinateSystem = PositioningCoordinateSystem.Stage;
                        UseLegacyPositioning = false;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(this, "Exception while testing IntegratedUnlinked coordinate system support", e, source: nameof(ConnectToMicroscope));
                }
            }

            foreach (var beamType in microscopeManager.AvailableBeams)
            {
                SDB.Microscope.Beams[beamType].BeamShift.TargetValueChanged += (o, e) => OnCurrentStagePositionChanged();
            }

            var positioning = SDB.Microscope.Positioning;
            positioning.StageMoved += (o, e) => OnCurrentStagePositionChanged();
            positioning.StageMoveCompleted += (o, e) => OnCurrentStagePositionChanged();
        }

        private bool IsBulkStagePositioningAvailable => salMicroscope.NavigationDevices.BulkStage.IsAvailable;

        private bool IsBulkStageIntegratedUnlinkedAvailable =>
            IsBulkStagePositioningAvailable && salMicroscope.NavigationDevices.BulkStage.IsCoordinateSystemAvailable(PositioningCoordinateSystem.IntegratedUnlinked);

        private bool IsLegacyPositioningAvailable
        {
            get
            {
                try
                {
                    var autoZeroBeamShift = AutoZeroBeamShiftGlobalFlag;
                    if (autoZeroBeamShift != null && autoZeroBeamShift.IsAvailable)
                    {
                        _ = autoZeroBeamShift.ActualValue;
                        return true;
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        private bool IsLegacyIntegratedUnlinkedAvailable =>
            IsLegacyPositioningAvailable && salMicroscope.Positioning.IsCoordinateSystemSupported(PositioningCoordinateSystem.IntegratedUnlinked);

        private bool IsGlobalAutoZeroBeamshiftAvailable => AutoZeroBeamShiftGlobalFlag?.IsAvailable ?? false;

        private bool UseLegacyPositioning { get; set; }

        private IAutoZeroBeamShift AutoZeroBeamShiftGlobalFlag => salMicroscope.Positioning.PositioningOptions.AutoZeroBeamShift;

        public void MoveTo(Position position, SemPositionParameters positionParams)
        {
            MoveTo(position, positionParams, null, false);
        }

        public void MoveToAsync(Position position, SemPositionParameters positionParams, IDisposable microscopeLock)
        {
            MoveTo(position, positionParams, microscopeLock, true);
        }

        private void MoveTo(Position position, SemPositionParameters positionParams, IDisposable microscopeLock, bool runAsync)
        {
            using (Performance.Log("StageMove", new string[] { position.ToString(), positionParams.ToString() }))
            {
                try
                {
                    if (positionParams.UseBeamPositionCorrection)
                    {
                        position = AddBeamPositionCorrection(position);
                    }

                    if (IsSamplePlaneSet)
                    {
                        if (!position.Z.HasValue)
                        {
                            // The rationale is that when we are not specifying the Z position and the sample plane is mapped, we do not know where
                            // to move. So this is our default. Previous behavior was to stop the movement at 0 though
                            position = new Position(position.X, position.Y, Length.FromMeters(0), position.R, position.AT, position.BT);
                        }
                    }

                    position = stageCalculator.SampleToMechanical(position);

                    if (positionParams.UseMechanicalPositionCorrection)
                    {
                        position = AddMechanicalPositionCorrection(position);
                    }

                    if (runAsync)
                    {
                        if (moveToWorker.IsBusy)
                        {
                            throw new InvalidOperationException("Another move action in progress.");
                        }

                        moveToWorker.RunWorkerAsync(
                            new MoveToParameters
                            {
                                Position = position,
                                Lock = microscopeLock,
                                CoordinateSystem = positionParams.CoordinateSystem,
                                BeamType = positionParams.BeamType
                            });
                    }
                    else
                    {
                        MoveToInternal(position, positionParams.CoordinateSystem, positionParams.BeamType);

                        if (microscopeLock != null)
                        {
                            microscopeLock.Dispose();
                        }
                    }
                }
                catch
                {
                    if (microscopeLock != null)
                    {
                        microscopeLock.Dispose();
                    }

                    throw;
                }
            }
        }

        private void MoveToWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var moveParams = (MoveToParameters)e.Argument;

            try
            {
                MoveToInternal(moveParams.Position, moveParams.CoordinateSystem, moveParams.BeamType);
            }
            finally
            {
                if (moveParams.Lock != null)
                {
                    moveParams.Lock.Dispose();
                }
            }
        }

        private void MoveToWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Log.Error(this, "Exception while trying to move stage", e.Error);

                dialogService.ShowMessage("Movement stopped", e.Error.Message, ButtonPreset.Ok, DialogIcon.Warning);
            }
        }

        /// <summary>
        /// Moves the stage to a given position.
        /// </summary>
        private void MoveToInternal(Position position, PositioningCoordinateSystem coordSystem, BeamType beamType = BeamType.None)
        {
            if (IsLocked)
            {
                throw new Exception(LockedMessage);
            }

            if (coordSystem == PositioningCoordinateSystem.Current)
            {
                coordSystem = DefaultCoordinateSystem;
            }

            var autoViewType = BeamToNavigationViewType(beamType);

            Log.Trace(this, "MoveToInternal:\r\n" +
                  $" Coordinate system: {coordSystem}\r\n" +
                  $" Navigation type: {autoViewType}\r\n" +
                  $" UseLegacyPositioning: {UseLegacyPositioning}\r\n" +
                  $" IsGlobalAutoZeroBeamshiftAvailable: {IsGlobalAutoZeroBeamshiftAvailable}\r\n" +
                  $" IsBulkStagePositioningAvailable: {IsBulkStagePositioningAvailable}");

            UnlinkZWDIfNeeded();

            // position may get corrected by some constraint for magnet positioning
            if (!ApplyMovementConstraints(CurrentMechanicalPosition, ref position))
            {
                throw new Exception($"Cannot move stage to {position} due to constraints");
            }

            var samplePosOld = this.MechanicalToStage(CurrentMechanicalPosition);
            var wdOld = microscopeManager.GetWorkingDistance(microscopeManager.CurrentBeamType).ToBaseType();

            var samplePosNew = this.MechanicalToStage(position);

            var salPosition = CheckAndApplyUnavailableAxis(position.ToSal());
            if (salPosition.AvailableAxes == StageAxisMask.None)
            {
                return; // nowhere to go
            }

            try
            {
                if (samplePosNew.Z != null && ZWDLinkState == ZWDLinkState.Linked && !IsCoordinateSystemLinkAgnostic)
                {
                    if (samplePosNew.Z < this.MinimalSafeWD)
                    {
                        // don't allow movement to retract the sample from magnet area
                        Log.Error(this, "Trying to move too close to pole piece!");

                        dialogService.ShowMessage("Movement stopped", "Cannot move, stage would be too close to pole piece.", ButtonPreset.Ok, DialogIcon.Error);
                        return;
                    }
                }

                // success!
                // Move stage
                IsStageMoving = true;
                var autoZeroBeamShiftSaved = false;

                if (UseLegacyPositioning)
                {
                    Log.Trace(this, "Using legacy positioning");
                    try
                    {
                        autoZeroBeamShiftSaved = AutoZeroBeamShiftGlobalFlag.ActualValue;
                        AutoZeroBeamShiftGlobalFlag.ActualValue = UseAutoZeroBeamShift;

                        salMicroscope.Positioning.Move(autoViewType, salPosition, PositioningMoveMode.Shortest, coordSystem);
                    }
                    finally
                    {
                        AutoZeroBeamShiftGlobalFlag.ActualValue = autoZeroBeamShiftSaved;
                    }
                }
                else
                {
                    if (IsBulkStagePositioningAvailable)
                    {
                        Log.Trace(this, "Using bulk stage");
                        var navigationSystem = new NavigationSystem(coordSystem, autoViewType);
                        var navPosition = new NavigationPosition(salPosition, navigationSystem);

                        var navigationStrategy = new NavigationStrategy
                        {
                            ResetBeamShiftToZero = UseAutoZeroBeamShift,
                        };

                        salMicroscope.NavigationDevices.BulkStage.Move(navPosition, navigationStrategy);
                    }
                    else
                    {
                        //direct mapping to SAL API based on stage navigation auto function caller
                        Log.Trace(this, "Using positioning wrapper");
                        var moveSettings = new MoveSettings(salPosition, PositioningMoveMode.Shortest, coordSystem);

                        try
                        {
                            // best effort to disable Autozerobeamshift during a move if that API is supported
                            if (IsGlobalAutoZeroBeamshiftAvailable)
                            {
                                autoZeroBeamShiftSaved = AutoZeroBeamShiftGlobalFlag.ActualValue;
                                AutoZeroBeamShiftGlobalFlag.ActualValue = UseAutoZeroBeamShift;
                            }

                            salMicroscope.Positioning.Move(autoViewType, moveSettings);
                        }
                        finally
                        {
                            if (IsGlobalAutoZeroBeamshiftAvailable)
                            {
                                AutoZeroBeamShiftGlobalFlag.ActualValue = autoZeroBeamShiftSaved;
                            }
                        }
                    }
                }

                // We are about to disable auto linking when moving stage,
                // but we want the user to still see the WD changing as if the ZWD were linked.
                if (IsSamplePlaneSet)
                {
                    if (ZWDLinkState == ZWDLinkState.Unlinked || IsCoordinateSystemLinkAgnostic)
                    {
                        if (samplePosOld.Z != null && samplePosNew.Z != null)
                        {
                            var wdNew = wdOld + samplePosOld.Z.Value - samplePosNew.Z.Value;
                            salMicroscope.Beams.ElectronBeam.WorkingDistance.TargetValue = wdNew.ToQuantity();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(this, "Exception while trying to move stage", e);
                throw;
            }
            finally
            {
                IsStageMoving = false;
            }
        }

        private StageNavigationViewType BeamToNavigationViewType(BeamType beamType)
        {
            switch (beamType)
            {
                case BeamType.Electron:
                    return StageNavigationViewType.Electron;

                case BeamType.Ion:
                    return StageNavigationViewType.Ion;

                case BeamType.Light:
                    return StageNavigationViewType.Light;

                case BeamType.Xray:
                    return StageNavigationViewType.Xray;

                case BeamType.None:
                    return StageNavigationViewType.Electron;
            }

            throw new ArgumentException($"Unable to convert the specified beam view type {beamType} into SAL view type.");
        }

        /// <summary>
        /// Applies the movement constraints of registered constraints and corrects the
        /// provided position to stay within the constraint.
        /// </summary>
        /// <param name="startPos">The position we are in.</param>
        /// <param name="endPos">The position where we want to go. This is a ref and needs to be
        /// changed to the value to which the stage movement constraint corrects the
        /// movement.</param>
        /// <returns>True if the movement can be executed, false otherwise.</returns>
        private bool ApplyMovementConstraints(Position startPos, ref Position endPos)
        {
            var correctedPos = new Position(
                endPos.X ?? startPos.X,
                endPos.Y ?? startPos.Y,
                endPos.Z ?? startPos.Z,
                endPos.R ?? startPos.R,
                endPos.AT ?? startPos.AT,
                endPos.BT ?? startPos.BT);
            var moveIsCorrected = false;
            var counter = 0;
            const int maxCount = 100;
            Position currentCorrectedPos;
            bool movementIsCorrected;
            do
            {
                movementIsCorrected = false;
                foreach (var constraint in constraints)
                {
                    if (!constraint.TryCorrectMovement(startPos, correctedPos, out currentCorrectedPos))
                    {
                        Log.Error(this, $"Cannot move stage to {endPos} due to constraint {constraint}");
                        return false;
                    }
                    if (currentCorrectedPos != correctedPos)
                    {
                        correctedPos = currentCorrectedPos;
                        moveIsCorrected = true;
                        movementIsCorrected = true;
                        break;
                    }
                }
                counter++;

            } while (movementIsCorrected && counter < maxCount);

            if (counter >= maxCount)
            {
                Log.Error(this, $"Cannot move stage to {endPos} due to constraints");
                return false;
            }

            if (moveIsCorrected)
            {
                endPos = correctedPos;
            }

            return true;
        }

        /// <summary>
        /// Checks the SAL position axis availability for the move and correct the position passed.
        /// </summary>
        /// <param name="position">The position from which we take the available axes and the position.
        /// Values of the unavailable axes are replaced by the current ones.</param>
        /// <returns>Corrected position.</returns>
        private SALPosition CheckAndApplyUnavailableAxis(SALPosition position)
        {
            var posOptions = salMicroscope.Positioning.PositioningOptions;
            var unavailableAxes = posOptions.UnavailableAxes.IsAvailable ? posOptions.UnavailableAxes.ActualValue : StageAxisMask.None;
            var writableAxes = posOptions.WritableAxes.IsAvailable ? posOptions.WritableAxes.ActualValue : StageAxisMask.All;

            var currentPos = CurrentStagePosition.ToSal();

            if (unavailableAxes.HasFlag(StageAxisMask.XAxis) || !writableAxes.HasFlag(StageAxisMask.XAxis))
            {
                position.X = this.CheckIsWithinPrecision(nameof(position.X), position.X, currentPos.X, new QuantityLength(semSettingsService.Settings.Stage.XAxisPrecision_m));
            }

            if (unavailableAxes.HasFlag(StageAxisMask.YAxis) || !writableAxes.HasFlag(StageAxisMask.YAxis))
            {
                position.Y = this.CheckIsWithinPrecision(nameof(position.Y), position.Y, currentPos.Y, new QuantityLength(semSettingsService.Settings.Stage.YAxisPrecision_m));
            }

            if (unavailableAxes.HasFlag(StageAxisMask.ZAxis) || !writableAxes.HasFlag(StageAxisMask.ZAxis))
            {
                position.Z = this.CheckIsWithinPrecision(nameof(position.Z), position.Z, currentPos.Z, new QuantityLength(semSettingsService.Settings.Stage.ZAxisPrecision_m));
            }

            if (unavailableAxes.HasFlag(StageAxisMask.RotationAxis) || !writableAxes.HasFlag(StageAxisMask.RotationAxis))
            {
                position.R = this.CheckIsWithinPrecision(nameof(position.R), NormalizedAngle(position.R), NormalizedAngle(currentPos.R), new QuantityAngle(semSettingsService.Settings.Stage.RPrecision_deg, AngleUnit.Degrees));
            }

            if (unavailableAxes.HasFlag(StageAxisMask.TiltAxis) || !writableAxes.HasFlag(StageAxisMask.TiltAxis))
            {
                position.AT = this.CheckIsWithinPrecision(nameof(position.AT), NormalizedAngle(position.AT), NormalizedAngle(currentPos.AT), new QuantityAngle(semSettingsService.Settings.Stage.ATPrecision_deg, AngleUnit.Degrees));
            }

            if (unavailableAxes.HasFlag(StageAxisMask.BetaTiltAxis) || !writableAxes.HasFlag(StageAxisMask.BetaTiltAxis))
            {
                position.BT = this.CheckIsWithinPrecision(nameof(position.BT), NormalizedAngle(position.BT), NormalizedAngle(currentPos.BT), new QuantityAngle(semSettingsService.Settings.Stage.BTPrecision_deg, AngleUnit.Degrees));
            }

            return position;
        }

        private T CheckIsWithinPrecision<T>(string name, T value, T currentValue, T precision)
            where T : Quantity
        {
            if (value == null || currentValue == null || precision == null)
            {
                return value;
            }

            var difference = ComputeDifference(value, currentValue);

            if (difference > precision.Value)
            {
                throw new StageException($"Cannot move stage in {name} axis. It is either unavailable or locked.");
            }

            return null;
        }

        private static double ComputeDifference<T>(T value, T currentValue)
                where T : Quantity
        {
            var difference = Math.Abs(value.Value - currentValue.Value);
            if (typeof(T).IsAssignableFrom(typeof(QuantityAngle)))
            {
                if (difference > Math.PI)
                {
                    // use the smaller angle
                    difference = 2 * Math.PI - difference;
                }
            }

            return difference;
        }

        /// <summary>
        /// Finds the equivalent angle between 0 and 360.
        /// </summary>
        /// <returns>The equivalent angle between 0 and 360.</returns>
        private QuantityAngle NormalizedAngle(QuantityAngle angle)
        {
            if (angle == null)
            {
                return null;
            }

            var newAngleValue = angle % (2 * Math.PI);
            if (newAngleValue < 0)
            {
                newAngleValue += 2 * Math.PI;
            }

            return new QuantityAngle(newAngleValue);
        }

        public bool IsStageMoving
        {
            get
            {
                return isStageMoving;
            }

            private set
            {
                if (isStageMoving != value)
                {
                    isStageMoving = value;
                    this.IsStageMovingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsStageMovingChanged;

        public Position CurrentStagePosition => GetCurrentStagePosition(SemPositionParameters.Default);

        public Position GetCurrentStagePosition(SemPositionParameters positionParams)
        {
            if (!microscopeManager.IsConnected)
            {
                return default(Position);
            }

            UnlinkZWDIfNeeded();

            var coordSystem = positionParams.CoordinateSystem;
            if (coordSystem == PositioningCoordinateSystem.Current)
            {
                coordSystem = DefaultCoordinateSystem;
            }
            
            var pos = salMicroscope.Positioning.GetPosition(coordSystem).ToBaseType();
            if (positionParams.UseMechanicalPositionCorrection)
            {
                pos = SubtractMechanicalPositionCorrection(pos);
            }

            var samplePos = stageCalculator.MechanicalToSample(pos);
            if (positionParams.UseBeamPositionCorrection)
            {
                samplePos = SubtractBeamPositionCorrection(samplePos, coordSystem, positionParams.BeamType);
            }
            return samplePos;
        }

        public event EventHandler<StagePositionChangedEventArgs> CurrentStagePositionChanged;

        public event EventHandler<StagePositionChangedEventArgs> CurrentMechanicalPositionChanged;

        private void OnCurrentStagePositionChanged()
        {
            lock (stageMoveEventLock)
            {
                CurrentStagePositionChanged?.Invoke(this, new StagePositionChangedEventArgs(CurrentStagePosition));
            }
        }

        private void OnCurrentMechanicalPositionChanged()
        {
            lock (stageMoveEventLock)
            {
                CurrentMechanicalPositionChanged?.Invoke(this, new StagePositionChangedEventArgs(CurrentMechanicalPosition));
            }
        }
        
        public void EnsureSightPosition(BeamType beamType)
        {
            if (salMicroscope.Positioning.SightPositioning.IsAvailable)
            {
                var sightPosition = salMicroscope.Positioning.SightPositioning.GetCurrentSightPosition();
                if ((beamType == BeamType.Xray) && (sightPosition != SightPosition.FibView))
                {
                    salMicroscope.Positioning.SightPositioning.MoveStageToSightPosition(SightPosition.FibView);
                }
                else if ((beamType != BeamType.Xray) && (sightPosition != SightPosition.EbicView))
                {
                    salMicroscope.Positioning.SightPositioning.MoveStageToSightPosition(SightPosition.EbicView);
                }
            }
        }
        #endregion

        public void SetBeamShift(BeamType beamType, Pair<double> value)
        {
            ThrowIfBeamNotAvailable(beamType);

            var beamShift = new Point<QuantityLength>(new QuantityLength(value.X), new QuantityLength(value.Y));
            salMicroscope.Beams[beamType].BeamShift.TargetValue = beamShift;
            OnCurrentStagePositionChanged();
        }
        public Pair<double> GetBeamShift(BeamType beamType)
        {
            var beamShift = salMicroscope.Beams[beamType].BeamShift.TargetValue;
            return Pair.Create(beamShift.X.Value, beamShift.Y.Value);
        }

        public Pair<double> GetBeamShiftLimits(BeamType beamType)
        {
            var limit = salMicroscope.Beams[beamType].BeamShift.LogicalLimits.Max;
            return Pair.Create(limit.X.Value, limit.Y.Value);
        }

        #region Mechanical position correction

        public void ClearMechanicalPositionCorrection()
        {
            mechanicalPositionCorrectionX = Length.Empty;
            mechanicalPositionCorrectionY = Length.Empty;
        }

        public void SetMechanicalPositionCorrection(Length x, Length y)
        {
            mechanicalPositionCorrectionX = x;
            mechanicalPositionCorrectionY = y;
        }

        public void GetMechanicalPositionCorrection(out Length x, out Length y)
        {
            x = mechanicalPositionCorrectionX;
            y = mechanicalPositionCorrectionY;
        }

        private Position AddMechanicalPositionCorrection(Position pos)
        {
            var x = pos.X + mechanicalPositionCorrectionX;
            var y = pos.Y + mechanicalPositionCorrectionY;
            return new Position(x, y, pos.Z, pos.R, pos.AT, pos.BT);
        }

        private Position SubtractMechanicalPositionCorrection(Position pos)
        {
            var x = pos.X - mechanicalPositionCorrectionX;
            var y = pos.Y - mechanicalPositionCorrectionY;
            return new Position(x, y, pos.Z, pos.R, pos.AT, pos.BT);
        }

        #endregion

        #region Beam position correction

        public void ClearBeamPositionCorrection()
        {
            beamPositionCorrectionX = Length.Empty;
            beamPositionCorrectionY = Length.Empty;
        }

        public void SetBeamPositionCorrection(Length x, Length y)
        {
            beamPositionCorrectionX = x;
            beamPositionCorrectionY = y;
        }

        public void GetBeamPositionCorrection(out Length x, out Length y)
        {
            x = beamPositionCorrectionX;
            y = beamPositionCorrectionY;
        }

        private Position AddBeamPositionCorrection(Position pos)
        {
            var x = pos.X + beamPositionCorrectionX;
            var y = pos.Y + beamPositionCorrectionY;
            return new Position(x, y, pos.Z, pos.R, pos.AT, pos.BT);
        }

        /// <summary>
        /// Subtracts beam position corrections.
        /// </summary>
        /// <param name="pos">The position from which we must subtract the correction.</param>
        /// <param name="coordinateSystem">The current coordinate system as set in the SAL API.</param>
        /// <param name="beamType">The beam type for which the position to which we are converting.</param>
        /// <returns>The provided position with the beam object subtracted.</returns>
        private Position SubtractBeamPositionCorrection(Position pos, PositioningCoordinateSystem coordinateSystem, BeamType beamType)
        {
            //unify x and y movement of sample stage and beamshift to be the same
            //in other words correct movement in one beam to the movement in other beam
            switch (coordinateSystem)
            {
                case PositioningCoordinateSystem.Stage:
                case PositioningCoordinateSystem.IntegratedUnlinked:
                    var x = pos.X - beamPositionCorrectionX;
                    var y = pos.Y - beamPositionCorrectionY;
                    return new Position(x, y, pos.Z, pos.R, pos.AT, pos.BT);

                default:
                    Log.Warning(this, "Requested position correction for UI is not in Integrated coordinate system.", source: nameof(SubtractBeamPositionCorrection));
                    return pos;
            }
        }

        #endregion

        #region ZWD methods
        private void UnlinkZWDIfNeeded()
        {
            if (IsSamplePlaneSet && !IsCoordinateSystemLinkAgnostic)
            {
                UnlinkZWDIfLinked();
            }
        }

        public void UnlinkZWDIfLinked()
        {
            if (ZWDLinkState == ZWDLinkState.Linked)
            {
                // some weird bug in AMI causes Unlink to sometimes fail, waiting for half a second fixes it
                Thread.Sleep(500);
                salMicroscope.Positioning.PositioningOptions.UnlinkZPosToFreeWorkingDistance();
            }
        }

        public void LinkZWDIfUnlinked()
        {
            if (ZWDLinkState == ZWDLinkState.Unlinked)
            {
                var imageDataSource = salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(BeamType.Electron, 1);

                // doesn't work unless the beam is on; acquisition stops also when linking fails
                imageDataSource.StartAcquiring();
                try
                {
                    salMicroscope.Positioning.PositioningOptions.LinkZPosToFreeWorkingDistance();
                }
                finally
                {
                    imageDataSource.StopAcquiring();
                }
            }
        }

        private void UpdateZWDLinkState()
        {
            if (microscopeManager.IsConnected)
            {
                if (salMicroscope.Positioning.PositioningOptions.IsZPosLinkedToFreeWorkingDistance)
                {
                    this.ZWDLinkState = ZWDLinkState.Linked;
                }
                else
                {
                    this.ZWDLinkState = ZWDLinkState.Unlinked;
                }
            }
            else
            {
                this.ZWDLinkState = ZWDLinkState.Unknown;
            }
        }

        public ZWDLinkState ZWDLinkState
        {
            get
            {
                UpdateZWDLinkState();
                return zWDLinkState;
            }

            set
            {
                if (zWDLinkState != value)
                {
                    zWDLinkState = value;
                }
            }
        }
        #endregion

        #region Sample plane

        public bool IsCoordinateSystemLinkAgnostic => DefaultCoordinateSystem == PositioningCoordinateSystem.IntegratedUnlinked;

        public void SetSamplePlane()
        {
            if (!IsCoordinateSystemLinkAgnostic)
            {
                UnlinkZWDIfLinked();

            }
            
            stageCalculator.MapSamplePlane();
            OnSamplePlaneChanged(IsSamplePlaneSet, stageCalculator.SampleToMechanicalMatrix, Angle.FromDegrees(stageCalculator.SampleTilt));

            if (stageSettingsHistory != null)
            {
                stageSettingsHistory.Clear();
            }
        }

        public void SetSamplePlane(Matrix3D stageToMechanical, Angle sampleTilt)
        {
            stageCalculator.MapSamplePlane(stageToMechanical, sampleTilt.Degrees);
            UnlinkZWDIfNeeded();

            OnSamplePlaneChanged(IsSamplePlaneSet, stageToMechanical, Angle.FromDegrees(stageCalculator.SampleTilt));
        }

        public void UnsetSamplePlane()
        {
            if (stageSettingsHistory != null)
            {
                stageSettingsHistory.PushStageSettings(stageSettings);
            }

            stageCalculator.UnmapSamplePlane();
            OnSamplePlaneChanged(IsSamplePlaneSet, new Matrix3D(), Angle.FromDegrees(stageCalculator.SampleTilt));
        }

        public void RestoreSamplePlane()
        {
            if (stageSettingsHistory != null)
            {
                var stageSettings = stageSettingsHistory.PopStageSettings();
                if (stageSettings != null)
                {
                    SetSamplePlane(stageSettings.StageToMechanicalMatrix, Angle.FromDegrees(stageSettings.SampleTiltDegrees)) ;
                }
            }
        }

        public bool CanRestoreSamplePlane
        {
            get
            {
                return canRestoreSamplePlane;
            }

            private set
            {
                if (canRestoreSamplePlane != value)
                {
                    canRestoreSamplePlane = value;
                    OnCanRestoreSamplePlaneChanged();
                }
            }
        }

        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<bool>> CanRestoreSamplePlaneChanged;

        private void OnCanRestoreSamplePlaneChanged()
        {
            CanRestoreSamplePlaneChanged?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<bool>(CanRestoreSamplePlane));
        }

        public bool IsSamplePlaneSet => stageCalculator.IsSamplePlaneMapped;

        public Matrix3D StageToMechanicalMatrix => stageCalculator.SampleToMechanicalMatrix;

        public Angle SamplePlaneTilt => Angle.FromDegrees(stageCalculator.SampleTilt);

        public ISemStageCalculator StageCalculator => stageCalculator;

        public void SetStageSettingsAndHistory(ISemStageSettings stageSettings, ISemStageSettingsHistory history)
        {
            if (this.stageSettingsHistory != null)
            {
                this.stageSettingsHistory.StageSettingsHistoryChanged -= StageSettingsHistory_StageSettingsHistoryChanged;
            }
            this.stageSettingsHistory = null;

            this.stageSettings = stageSettings;
            if (stageSettings != null)
            {
                SetSamplePlane(stageSettings.StageToMechanicalMatrix, Angle.FromDegrees(stageSettings.SampleTiltDegrees));
            }
            else
            {
                UnsetSamplePlane();
            }

            this.stageSettingsHistory = history;
            if (this.stageSettingsHistory != null)
            {
                this.stageSettingsHistory.StageSettingsHistoryChanged += StageSettingsHistory_StageSettingsHistoryChanged;
                CanRestoreSamplePlane = (stageSettingsHistory.PeekStageSettings() != null);
            }
            else
            {
                CanRestoreSamplePlane = false;
            }
        }

        private void StageSettingsHistory_StageSettingsHistoryChanged(object sender, EventArgs e)
        {
            CanRestoreSamplePlane = (stageSettingsHistory.PeekStageSettings() != null);
        }

        private void OnSamplePlaneChanged(bool isSet, Matrix3D stageToMechanical, Angle sampleTilt)
        {
            SamplePlaneChanged?.Invoke(this, new SamplePlaneChangedEventArgs(isSet, stageToMechanical, sampleTilt));
            OnCurrentStagePositionChanged();
        }

        public event EventHandler<SamplePlaneChangedEventArgs> SamplePlaneChanged;
        #endregion

        #region Coordinate transformation

        /// <summary>
        /// Transforms a given position from the mechanical space to the stage space
        /// </summary>
        public Position MechanicalToStage(Position stagePos)
        {
            return stageCalculator.MechanicalToSample(stagePos);
        }

        /// <summary>
        /// Transforms a given position from stage space to the mechanical space
        /// </summary>
        public Position StageToMechanical(Position samplePos)
        {
            return stageCalculator.SampleToMechanical(samplePos);
        }
        #endregion

        #region MechanicalStageMoving

        /// <summary>
        /// Moves the stage to a given position in named (specified by user on the configuration) mechanical coordinate system.
        /// </summary>
        public void MoveToMechanical(object key, Position position)
        {
            using (this.systemLockService.Lock(key))
            {
                position = AddMechanicalPositionCorrection(position);

                MoveToInternal(position, DefaultCoordinateSystem);
            }
        }

        /// <summary>
        /// Moves the stage to a given position in named (specified by user on the configuration) mechanical coordinate system.
        /// This function is asynchronous (i.e. it returns immediately).
        /// </summary>
        public void MoveToMechanicalAsync(object key, Position position)
        {
            var microscopeLock = systemLockService.Lock(key);
            try
            {
                if (moveToWorker.IsBusy)
                {
                    throw new InvalidOperationException("Another move action in progress.");
                }

                moveToWorker.RunWorkerAsync(
                    new MoveToParameters
                    {
                        Position = AddMechanicalPositionCorrection(position),
                        BeamType = BeamType.None,
                        Lock = microscopeLock,
                        CoordinateSystem = DefaultCoordinateSystem
                    });
            }
            catch
            {
                if (microscopeLock != null)
                {
                    microscopeLock.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Moves the *SAMPLE STAGE* to a given position in mechanical coordinate system.
        /// </summary>
        public void MoveByInWorld(object key, Position movement)
        {
            UnlinkZWDIfNeeded();

            Vector3D movementVector = new Vector3D(
                movement.X?.Micrometers ?? 0,
                movement.Y?.Micrometers ?? 0,
                movement.Z?.Micrometers ?? 0);

            Vector3D mechanicalMovementVector = stageCalculator.WorldMoveToMechanicalTranslations.Transform(movementVector);
            var currentMechanicalPos = this.CurrentMechanicalPosition;

            Position targetMechanicalPos =
                new Position(
                    currentMechanicalPos.X + Length.FromMicrometers(mechanicalMovementVector.X),
                    currentMechanicalPos.Y + Length.FromMicrometers(mechanicalMovementVector.Y),
                    currentMechanicalPos.Z + Length.FromMicrometers(mechanicalMovementVector.Z));

            MoveToMechanical(this, targetMechanicalPos);
        }

        public Position CurrentMechanicalPosition
        {
            get
            {
                if (microscopeManager.IsConnected)
                {
                    UnlinkZWDIfNeeded();
                    
                    var pos = stageCalculator.CurrentMechanicalPosition;

                    // mechanical position correction is in the mechanical space, so must be before transformation into the sample space
                    return SubtractMechanicalPositionCorrection(pos);
                }
                return default(Position);
            }
        }
        #endregion

        #region WD related-methods
        public Length MinimalSafeWD => SemMicroscopeManager.MinimalSafeWD;

        public Length EucentricWD => SemMicroscopeManager.EucentricWD;

        public Length GetWD(SemBeamType beam)
        {
            try
            {
                return microscopeManager.GetWorkingDistance(Convert(beam)).ToBaseType();
            }
            catch (Exception e)
            {
                Log.Error(this, "Cannot retrieve working distance for " + beam.ToString(), e);
            }

            return Length.Empty;
        }

        public void SetWD(SemBeamType beam, Length wd)
        {
            try
            {
                microscopeManager.SetWorkingDistance(Convert(beam), wd.ToQuantity());
            }
            catch (Exception e)
            {
                Log.Error(this, "Cannot set working distance for " + beam.ToString(), e);
            }
        }

        #endregion

        #region Constraints and locks

        /// <summary>
        /// Registers the position constraint - a condition the stage has to fulfill while moving.
        /// </summary>
        public void AddPositionConstraint(ISemPositionConstraint constraint)
        {
            constraints.Add(constraint);
        }

        /// <summary>
        /// Removes the position constraint - a condition the stage has to fulfill while moving.
        /// </summary>
        public void RemovePositionConstraint(ISemPositionConstraint constraint)
        {
            constraints.Remove(constraint);
        }

        public void AddStageLock(ISemStageLock stageLock)
        {
            stageLocks.Add(stageLock);
            stageLock.IsLockedChanged += StageLock_IsLockedChanged;
            UpdateLockedState();
        }

        public void RemoveStageLock(ISemStageLock stageLock)
        {
            stageLock.IsLockedChanged -= StageLock_IsLockedChanged;
            stageLocks.Remove(stageLock);
            UpdateLockedState();
        }
        private void StageLock_IsLockedChanged(object sender, System.EventArgs e)
        {
            UpdateLockedState();
        }

        private void UpdateLockedState()
        {
            bool lockEngaged = false;
            string message = string.Empty;
            foreach (var stageLock in stageLocks)
            {
                if (stageLock.IsLocked)
                {
                    lockEngaged = true;
                    message = stageLock.Message;
                    break;
                }
            }

            this.IsLocked = lockEngaged;
            this.LockedMessage = message;
        }

        /// <summary>
        /// `false` if there are no locks engaged.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                return isLocked;
            }

            private set
            {
                if (isLocked != value)
                {
                    isLocked = value;
                    this.IsLockedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsLockedChanged;
        

        /// <summary>
        /// Reason for being locked. Localized.
        /// </summary>
        public string LockedMessage
        {
            get
            {
                return lockedMessage;
            }
            private set
            {
                if (lockedMessage != value)
                {
                    lockedMessage = value;
                }
            }
        }

        #endregion

        private void StageCalculator_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main.StageCalculator.CurrentSamplePosition):
                    // get the sample stage position and provide it as current sample stage position
                    // because position constraints depend on the PreviousSamplePosition this must not be interleaved
                    // by moves
                    lock (stageMoveEventLock)
                    {
                        OnCurrentStagePositionChanged();
                    }
                    break;

                case nameof(Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main.StageCalculator.CurrentMechanicalPosition):
                    //get the mechanical position and provide it as current mechanical position
                    lock (stageMoveEventLock)
                    {
                        OnCurrentMechanicalPositionChanged();
                    }
                    break;

                case nameof(Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main.StageCalculator.SampleToMechanicalMatrix):
                    if (stageSettings != null)
                    {
                        stageSettings.StageToMechanicalMatrix = stageCalculator.SampleToMechanicalMatrix;
                    }
                    break;

                case nameof(Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main.StageCalculator.SampleTilt):
                    if (stageSettings != null)
                    {
                        stageSettings.SampleTiltDegrees = stageCalculator.SampleTilt;
                    }
                    break;
            }
        }

        private BeamType Convert(SemBeamType beam)
        {
            switch (beam)
            {
                case SemBeamType.Ebic:
                    return BeamType.Electron;
                case SemBeamType.Fib:
                    return BeamType.Ion;
                default:
                    return BeamType.None;
            }
        }

        #region UIPositionCorrection

        public void ClearUIPositionCorrections()
        {
            ClearMechanicalPositionCorrection();
            ClearBeamPositionCorrection();
            OnCurrentStagePositionChanged();
        }

        public void SetUIPositionCorrections(Length x, Length y)
        {
            SetBeamPositionCorrection(x, y);
            OnCurrentStagePositionChanged();
        }

        #endregion

        #region Dispose pattern

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(disposing: true);
                disposed = true;

                // Tell the garbage collector that the object doesn't require any
                // cleanup when collected since Dispose was called explicitly.
#if NETFX_CORE
#else
				GC.SuppressFinalize(this);
#endif
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose managed resources here...
                moveToWorker.RunWorkerCompleted -= MoveToWorker_RunWorkerCompleted;
                moveToWorker.DoWork -= MoveToWorker_DoWork;
                moveToWorker.Dispose();
                moveToWorker = null;
            }
        }

        ~Stage()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            OnDispose(disposing: false);
        }

        #endregion
    }
}
