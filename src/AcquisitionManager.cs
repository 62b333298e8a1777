/*
 * Moves acquisition settings between the plugin's parameter objects and the SEM microscope.
 * Getters read scan, detector, optics and alignment state from the microscope manager into
 * parameter objects, and setters write that state back. The setters first stop live acquisition on
 * the beam and restart it only if it was running. Stage navigation splits a position correction
 * between beam shift and stage moves, using scan rotation to convert between the two coordinate
 * systems. Settings from the settings service supply precisions, limits and settling delays, and
 * decide whether display corrections are sent.
 */
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Types;
using Maps.Common.Extensions;
using Maps.LoggingService;
using Plugin.SEM.Datastructures;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Model.Project;
using System;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using DataStructures = Plugin.SEM.Interfaces.DataStructures;
using Infrastructure = Plugin.SEM.Infrastructure;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using PluginInterfaces = Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Keeps no state of its own besides the two injected services. Every reading and writing goes
    /// straight to the microscope through the manager, so results reflect the instrument at the
    /// moment of the call.
    /// </summary>
    public class AcquisitionManager : IAcquisitionManager
    {
        #region Private fields

        /// <summary>
        /// Every microscope access in this class goes through this manager: imaging, acquisition,
        /// stage, alignments and optics.
        /// </summary>
        private readonly ISemMicroscopeManager semMicroscopeManager;
        /// <summary>
        /// Supplies the stabilization thresholds, settling times and instrument capabilities. They
        /// are read fresh on each use, so changed settings take effect on the next call.
        /// </summary>
        private readonly ISemSettingsService settingsService;

        #endregion

        #region Constructor

        /// <summary>
        /// Stores both services without checks. A null argument only surfaces as an exception on
        /// the first method that uses it.
        /// </summary>
        public AcquisitionManager(
            ISemMicroscopeManager semMicroscopeManager,
            ISemSettingsService settingsService)
        {
            this.semMicroscopeManager = semMicroscopeManager;
            this.settingsService = settingsService;
        }

        #endregion

        #region Implementation of IAcquisitionManager

        /// <inheritdoc />
        public Guid PluginGuid { get { return PluginGuidHolder.Guid; } }

        #region Get parameters from microscope

        /// <summary>
        /// Builds a fresh parameter set for the beam and fills it from the microscope.
        /// ReducedAreaParameters is created here because the update method writes into it without a
        /// null check.
        /// </summary>
        public ISemAcquisitionParameters GetSemImageAcquisitionSettings(
            BeamType beamType,
            PluginInterfaces.ITileLayer tileLayer)
        {
            SemAcquisitionParameters result = new SemAcquisitionParameters()
            {
                BeamType = beamType,
                ReducedAreaParameters = new ReducedAreaParameters()
            };

            UpdateSemImageAcquisitionSettingsFromMicroscope(result, tileLayer);

            return result;
        }

        /// <summary>
        /// Overwrites the fields of the given parameters with the microscope's current values for
        /// parameters.BeamType. It mutates the passed object rather than returning a new one.
        /// </summary>
        public void UpdateSemImageAcquisitionSettingsFromMicroscope(
            ISemAcquisitionParameters parameters,
            PluginInterfaces.ITileLayer tileLayer)
        {
            // Only quads already marked Enabled get their detector refreshed. Others keep whatever
            // detector they had.
            GetDetectorsSettings(parameters, parameters.BeamType);

            if (parameters.BeamType == BeamType.Electron)
            {
                // The null-conditional means BeamMode becomes null when the microscope reports no
                // current electron beam mode. Ion beams leave BeamMode untouched.
                parameters.VsAcquisitionParameters.BeamMode = semMicroscopeManager.GetCurrentElectronBeamMode()?.Mode;
            }
            parameters.ScanResolution = semMicroscopeManager.Acquisition.GetScanResolution(parameters.BeamType);
            parameters.DwellTime = semMicroscopeManager.Acquisition.GetDwellTime(parameters.BeamType).ToRendarioType();
            // The frame count from the microscope is cast to int. It is then used both as the
            // reference frame count and to derive DriftCorrected below.
            parameters.MeaSettings.ReferenceNumberOfFrames =
                (int)semMicroscopeManager.Acquisition.GetNumberOfFrames(parameters.BeamType);
            parameters.LineIntegration = (uint)semMicroscopeManager.Acquisition.GetLineIntegration(parameters.BeamType);
            parameters.ScanInterlacing = (uint)semMicroscopeManager.Acquisition.GetScanInterlacing(parameters.BeamType);
            // DriftCorrected is true for any frame count other than 0 or 1. For example, 4 frames
            // gives true and 1 frame gives false.
            parameters.VsAcquisitionParameters.DriftCorrected = (parameters.MeaSettings.ReferenceNumberOfFrames == 0 ||
                parameters.MeaSettings.ReferenceNumberOfFrames == 1) == false;
            parameters.Hfw = semMicroscopeManager.GetHfw(parameters.BeamType).ToRendarioType();

            // Both dimensions must exceed 1 for tiling to force reduced area off. A 1×5 strip or a
            // 3×1 column still reads the scanning mode from the microscope.
            if (tileLayer != null && tileLayer.Rows > 1 && tileLayer.Columns > 1)
            {
                // Always disable ReducedArea when Tiling is enabled, because it doesn't work together.
                parameters.ReducedAreaParameters.IsUsed = false;
            }
            else
            {
                // Reduced area counts as used only when the current scanning mode is exactly
                // ScanMode.ReducedArea.
                parameters.ReducedAreaParameters.IsUsed =
                    semMicroscopeManager.Acquisition.GetScanningMode(parameters.BeamType) == ScanMode.ReducedArea;
            }
            // The location is read even when reduced area is off, so a later write can restore it
            // if reduced area is switched on.
            parameters.ReducedAreaParameters.Location =
                semMicroscopeManager.GetReducedAreaLocation(parameters.BeamType);
        }

        /// <summary>
        /// Asks the microscope for the active detector of each enabled quad and stores it on that
        /// quad. QuadIndex is 1-based, which is why the list slot is QuadIndex - 1; for example,
        /// quad 1 lands in Quads[0].
        /// </summary>
        private void GetDetectorsSettings(
            ISemAcquisitionParameters result,
            BeamType beamType)
        {
            var enabledQuads = result.VsAcquisitionParameters.Quads.Where(x => x.Enabled);
            foreach (var item in enabledQuads)
            {
                var activeDetector = semMicroscopeManager.Imaging.GetActiveDetector(beamType, item.QuadIndex);
                result.VsAcquisitionParameters.Quads[item.QuadIndex - 1].Detector = activeDetector;
            }
        }

        /// <summary>
        /// Snapshots one energy level from the microscope: high voltage, current, frame count, the
        /// detector gain and offset of the given quad, working distance, stigmation and the
        /// available electron alignments. When originalPosition is given, it also records how far
        /// the view has moved from it.
        /// </summary>
        public ISemMeaEnergyLevel GetSemEnergyLevelSettings(
            BeamType beamType,
            int quadIndex,
            DataStructures.AcquisitionPosition originalPosition)
        {
            var beamHighVoltage = semMicroscopeManager.GetBeamHighVoltage(beamType);
            var beamCurrent = semMicroscopeManager.GetBeamCurrent(beamType);
            var result = new SemMeaEnergyLevel(beamHighVoltage, beamCurrent)
            {
                NumberOfFrames = (int)semMicroscopeManager.Acquisition.GetNumberOfFrames(beamType)
            };

            // get optical settings
            var semMeaEnergyLevelOpticalSettings = result.SemMeaEnergyLevelOptics;
            // Gain and offset come from the active detector of this quad, so a caller passing
            // another quadIndex gets that detector's values.
            var detector = semMicroscopeManager.Imaging.GetActiveDetector(beamType, quadIndex);
            semMeaEnergyLevelOpticalSettings.Gain = detector.Gain;
            semMeaEnergyLevelOpticalSettings.Offset = detector.Offset;
            semMeaEnergyLevelOpticalSettings.WorkingDistance = (double?)semMicroscopeManager.GetWorkingDistance(beamType);
            semMeaEnergyLevelOpticalSettings.Stigmator = semMicroscopeManager.GetBeamStigmation(beamType).ToDoublePair();

            // Electron alignments are read here whatever the beamType. Each alignment is copied
            // only if the microscope reports it available, so unavailable ones keep the defaults
            // of SemMeaEnergyLevel.
            Rendario.Applications.SAL.Alignments.IElectronOpticsAlignment electronAlignments =
                semMicroscopeManager.GetElectronAlignments();
            if (electronAlignments.CorrUIStigUpperX.IsAvailable)
            {
                semMeaEnergyLevelOpticalSettings.StigmatorCenteringX = electronAlignments.CorrUIStigUpperX.TargetValue.ToDoublePair();
            }
            if (electronAlignments.CorrUIStigUpperY.IsAvailable)
            {
                semMeaEnergyLevelOpticalSettings.StigmatorCenteringY = electronAlignments.CorrUIStigUpperY.TargetValue.ToDoublePair();
            }
            if (electronAlignments.LensAlignment.IsAvailable)
            {
                semMeaEnergyLevelOpticalSettings.LensAlignment = electronAlignments.LensAlignment.TargetValue.ToDoublePair();
            }
            if (electronAlignments.SourceTilt.IsAvailable)
            {
                semMeaEnergyLevelOpticalSettings.SourceTilt = electronAlignments.SourceTilt.TargetValue.ToDoublePair();
            }

            // get position shift
            if (originalPosition != null)
            {
                // The stage drift since originalPosition is the current stage position minus the
                // original, in metres.
                var diffPosition = GetStagePosition() - originalPosition;
                // The current beam shift is rotated into stage coordinates using the scan rotation
                // of the original position, so it can be added to the stage drift.
                var beamShift = new DataStructures.BeamShiftXYCorrection(semMicroscopeManager.Stage.GetBeamShift(beamType))
                    .ToStage(originalPosition.ScanRotation_Deg);
                // The setting is in nanometres and is converted to metres. For example, 50 gives
                // 5e-8 m.
                double stagePrecision_m = 1e-9 * settingsService.Settings.Stabilization.ShiftCorrection_StagePrecision_nm;
                // Stage drift below the stage precision is treated as noise and ignored. With a
                // 5e-8 m precision, a 3e-8 m drift leaves only the beam shift in PositionShift.
                if (GetLength(diffPosition) >= stagePrecision_m)
                {
                    beamShift += diffPosition;
                }
                semMeaEnergyLevelOpticalSettings.PositionShift = new DoublePair(beamShift.DeltaX, beamShift.DeltaY);
            }

            return result;
        }

        #endregion

        #region Set parameters to microscope

        /// <summary>
        /// Switches the electron optical use case to the requested beam mode, bracketed by stopping
        /// and restarting acquisition on that beam. Nothing else in the parameters is applied here.
        /// </summary>
        public void SetSemBeamSettings(ISemAcquisitionParameters semAcquisitionParameters)
        {
            // stop acquisition
            bool activeAcquisition = semMicroscopeManager.Imaging.StopAcquiring(semAcquisitionParameters.BeamType);

            // set beam mode
            if (semAcquisitionParameters.VsAcquisitionParameters?.BeamMode is BeamMode beamMode)
            {
                // The mode is applied only when three things hold: the beam is electron, the
                // caller asked for beam mode via UseBeamMode, and the instrument settings allow
                // changing it. Otherwise the method only stops and restarts acquisition.
                if (semAcquisitionParameters.BeamType == BeamType.Electron &&
                    semAcquisitionParameters.VsAcquisitionParameters.UseBeamMode &&
                    this.settingsService.Settings.Instrument.CanChangeBeamMode)
                {
                    try
                    {
                        semMicroscopeManager.SetElectronOpticalUsecase(beamMode);
                    }
                    catch (Exception e)
                    {
                        // A failed mode change is logged and rethrown wrapped with the mode in the
                        // message. The throw skips the restart below, so acquisition stays
                        // stopped.
                        string message = $"It is not possible to set beam mode '{beamMode}'. Please check if the mode is available.";
                        Log.Error(this, message, e);
                        throw new Exception(message, e);
                    }
                }
            }

            // Restore acquisition
            if (activeAcquisition)
            {
                semMicroscopeManager.Imaging.StartAcquiring(semAcquisitionParameters.BeamType);
            }
        }

        /// <summary>
        /// Writes the acquisition parameters to the microscope in a fixed order while acquisition
        /// is stopped: scanning mode and reduced-area location, HFW, then scan settings (dwell,
        /// frames, filter, line integration, interlacing, resolution), then the reference quad's
        /// detector. Any failure throws before the restart at the end, leaving acquisition stopped.
        /// </summary>
        public void SetSemImageAcquisitionSettings(
            ISemAcquisitionParameters semAcquisitionParameters,
            PluginInterfaces.ITileLayer tileLayer,
            ISemMeaEnergyLevel energyLevelSettings)
        {
            // Local helper that logs the message with the cause and throws a new Exception
            // wrapping it, so callers see the friendly message and the original error as
            // InnerException.
            void LogAndThrow(Exception innerException, string message)
            {
                Log.Error(this, message, innerException);
                throw new Exception(message, innerException);
            }

            // StopAcquiring's result records whether acquisition was running, and the final step
            // uses it to decide whether to restart.
            BeamType beamType = semAcquisitionParameters.BeamType;

            // stop acquisition
            bool activeAcquisition = semMicroscopeManager.Imaging.StopAcquiring(beamType);

            // set reduced area and location
            if (semAcquisitionParameters.ReducedAreaParameters != null)
            {
                // With ReducedAreaParameters null, the scanning mode and location are left as they
                // are on the microscope.
                if (semAcquisitionParameters.ReducedAreaParameters.IsUsed)
                {
                    semMicroscopeManager.Acquisition.SetScanningMode(beamType, ScanMode.ReducedArea);
                    if (semAcquisitionParameters.ReducedAreaParameters.Location != null)
                    {
                        semMicroscopeManager.SetReducedAreaLocation(
                            beamType,
                            semAcquisitionParameters.ReducedAreaParameters.Location);
                    }
                }
                else
                {
                    // Switching reduced area off sets full-frame scanning but keeps the stored
                    // reduced-area location on the microscope.
                    semMicroscopeManager.Acquisition.SetScanningMode(beamType, ScanMode.Full);
                }
            }

            // set Hfw:
            // take Hfw as defined by the user first, or by Tiling second.
            if (semAcquisitionParameters.Hfw != null && semAcquisitionParameters.Hfw > 1e-7)
            {
                // Values at or below 1e-7 m (0.1 µm) count as unset. A user HFW above that wins
                // over the tile HFW, and if neither qualifies the HFW is not changed.
                semMicroscopeManager.SetHfw(beamType, semAcquisitionParameters.Hfw.ToQuantity(), false);
            }
            else if ((tileLayer != null) && (tileLayer.TileHfw.Meters > 1e-7))
            {
                semMicroscopeManager.SetHfw(beamType, tileLayer.TileHfw.ToQuantity(), false);
            }

            // update scan settings
            ScanSettings scanSettings = semMicroscopeManager.Imaging.GetCurrentScanSettings(beamType);

            // set dwell
            if (semAcquisitionParameters.DwellTime != null)
            {
                // The dwell time is converted to seconds and rebuilt as a Quantities.Time,
                // bridging the two quantity type families.
                scanSettings.DwellTime = new Rendario.Common.Quantities.Time(
                    semAcquisitionParameters.DwellTime.GetValue(Rendario.Types.TimeUnit.Seconds));
            }

            // number of frames and filter
            if (energyLevelSettings != null)
            {
                // A requested count of 0 means keep the microscope's current count. For example,
                // energy frames 0 with the microscope at 4 gives 4, and energy frames 8 gives 8.
                scanSettings.NumberOfFrames = energyLevelSettings.NumberOfFrames == 0 ?
                    (int)semMicroscopeManager.Acquisition.GetNumberOfFrames(beamType) :
                    energyLevelSettings.NumberOfFrames;
                // When the resolved count is 1, the filter is left untouched; otherwise the frames
                // are averaged.
                if (scanSettings.NumberOfFrames != 1)
                {
                    // Average applies whenever the resolved count is not 1. This covers a
                    // requested 0 when the microscope reports a count other than 1.
                    scanSettings.Filter = energyLevelSettings.NumberOfFrames != 1
                        ? Rendario.Applications.SAL.Imaging.FilterType.Average
                        : Rendario.Applications.SAL.Imaging.FilterType.None;
                }
            }

            scanSettings.LineIntegration = (int)semAcquisitionParameters.LineIntegration;
            scanSettings.ScanInterlacing = (int)semAcquisitionParameters.ScanInterlacing;

            // The requested resolution is snapped to the nearest one the microscope supports for
            // this beam, so an unsupported value does not fail here.
            scanSettings.ScanResolution =
                semMicroscopeManager.FindNearestResolution(semAcquisitionParameters.ScanResolution, semAcquisitionParameters.BeamType);

            // Set scanning parameters
            try
            {
                semMicroscopeManager.Imaging.SetCurrentScanSettings(beamType, scanSettings);
            }
            catch (Exception e)
            {
                LogAndThrow(e, "Unable to set scanning parameters.");
            }

            // This check runs after the scan settings are written, because whether interlacing can
            // be applied depends on the resolution and dwell time just set.
            if (semMicroscopeManager.Acquisition.IsScanInterlacingApplied(beamType) == false)
            {
                string message = "It is not possible to use scan interlacing with the given scanning conditions.\n" +
                    "Scan interlacing can only be applied when full frame update is being performed.\n" +
                    "If you want to use scan interlacing, try to reduce resolution or dwell time to achieve full frame update.";
                LogAndThrow(new Exception(message), message);
            }

            // Assign detector and quad and related settings
            var referenceQuad = semAcquisitionParameters.VsAcquisitionParameters?.ReferenceQuad;
            // The detector is only assigned when a reference quad with a detector exists. A null
            // VsAcquisitionParameters or ReferenceQuad skips this step silently.
            if (referenceQuad?.Detector != null)
            {
                try
                {
                    // The expectation of the detector is that the detector is enabled, this is ensured in gui
                    var quadDefinition = semAcquisitionParameters.VsAcquisitionParameters.ReferenceQuad;
                    semMicroscopeManager.Imaging.SetDetector(beamType, quadDefinition.QuadIndex, quadDefinition.Detector);
                }
                catch (Exception e)
                {
                    LogAndThrow(e, "Unable to set detector parameters.\nPlease try selecting different detector or different detector in the microscope UI.");
                }
            }

            // re-start acquisition
            if (activeAcquisition)
            {
                semMicroscopeManager.Imaging.StartAcquiring(beamType);
            }
        }

        /// <summary>
        /// Applies absolute optics to the microscope, writing only values that are present and
        /// differ from the current ones: working distance, source tilt, lens alignment, stigmator
        /// centering, stigmation, and detector gain and offset. If anything changed, it sleeps for
        /// the acquisition settling time.
        /// </summary>
        public void SetSemEnergyLevelOpticalSettings(
            DataStructures.AbsoluteOpticalSettings opticalSettings, BeamType beamType, int quadIndex)
        {
            // Collects whether any write happened. Each step ORs in or sets true, so one change is
            // enough to trigger the final settling sleep.
            bool isWaitRequired = false;

            // Stop Acquisition
            bool activeAcquisition = semMicroscopeManager.Imaging.StopAcquiring(beamType);

            if (opticalSettings.WD.HasValue)
            {
                // SetWorkingDistance reports whether the working distance was actually changed,
                // and that result feeds the wait flag.
                isWaitRequired |= semMicroscopeManager.SetWorkingDistance(beamType, new Rendario.Common.Quantities.Length(opticalSettings.WD.Value), false);
            }

            var electronAlignments = semMicroscopeManager.GetElectronAlignments();
            if (opticalSettings.SourceTilt != null)
            {
                var actualSourceTilt = electronAlignments.SourceTilt.TargetValue;
                // Comparison goes through DoublesAreCloseEnough per axis, so near-identical values
                // skip the write and do not trigger a wait.
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualSourceTilt.X, opticalSettings.SourceTilt.X)
                    || !global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualSourceTilt.Y, opticalSettings.SourceTilt.Y))
                {
                    electronAlignments.SourceTilt.TargetValue = opticalSettings.SourceTilt.ToWindowsPoint();
                    isWaitRequired = true;
                }
            }

            if (opticalSettings.LensAlign != null)
            {
                // HFW is read in metres and compared with 0.50e-3 m, that is 500 µm.
                var currentHfw = (double)semMicroscopeManager.GetHfw(beamType);
                const double maxHfwLensAlignment_m = 0.50e-3;
                var microscopeType = Helpers.MicroscopeDescriptionHelper.GetMicroscopeType(semMicroscopeManager);
                var actualLensAlign = electronAlignments.LensAlignment.TargetValue;
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualLensAlign.X, opticalSettings.LensAlign.X)
                    || !global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualLensAlign.Y, opticalSettings.LensAlign.Y))
                {
                    // On the listed microscope types, lens alignment is skipped and only traced
                    // while HFW exceeds 500 µm. For example, an HFW of 800 µm leaves lens
                    // alignment unchanged and does not set the wait flag.
                    if ((microscopeType == Helpers.MicroscopeType.VELOX ||
                         microscopeType == Helpers.MicroscopeType.CLASSIC_VELOX ||
                         microscopeType == Helpers.MicroscopeType.Scios ||
                         microscopeType == Helpers.MicroscopeType.VALIDATION_TESTING) &&
                        currentHfw > maxHfwLensAlignment_m)
                    {
                        Log.Trace(
                            this,
                            $"Skipping Lens Alignment because hfw {currentHfw * 1e6} μm is bigger than " +
                            $"maximum allowed hfw {maxHfwLensAlignment_m * 1e6} μm and on Microscope {microscopeType} it " +
                            "would causes problems.");
                    }
                    else
                    {
                        electronAlignments.LensAlignment.TargetValue = opticalSettings.LensAlign.ToWindowsPoint();
                        isWaitRequired = true;
                    }
                }
            }

            if (opticalSettings.StigmatorCenteringX != null)
            {
                var actualStigCenX = electronAlignments.CorrUIStigUpperX.TargetValue;
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualStigCenX.X, opticalSettings.StigmatorCenteringX.X)
                    || !global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualStigCenX.Y, opticalSettings.StigmatorCenteringX.Y))
                {
                    electronAlignments.CorrUIStigUpperX.TargetValue =
                        opticalSettings.StigmatorCenteringX.ToWindowsPoint();
                    isWaitRequired = true;
                }
            }

            if (opticalSettings.StigmatorCenteringY != null)
            {
                var actualStigCenY = electronAlignments.CorrUIStigUpperY.TargetValue;
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualStigCenY.X, opticalSettings.StigmatorCenteringY.X)
                    || !global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualStigCenY.Y, opticalSettings.StigmatorCenteringY.Y))
                {
                    electronAlignments.CorrUIStigUpperY.TargetValue =
                        opticalSettings.StigmatorCenteringY.ToWindowsPoint();
                    isWaitRequired = true;
                }
            }

            // Stigmation is set through the manager's beam-specific call, unlike the centering
            // values above, which go through the electron alignments.
            if (opticalSettings.Stigmator != null)
            {
                var actualStig = semMicroscopeManager.GetBeamStigmation(beamType);
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualStig.X, opticalSettings.Stigmator.X)
                    || !global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        actualStig.Y, opticalSettings.Stigmator.Y))
                {
                    semMicroscopeManager.SetBeamStigmation(beamType, opticalSettings.Stigmator.ToCommonPoint<Rendario.Common.Quantities.Voltage>());
                    isWaitRequired = true;
                }
            }

            // Detector settings
            isWaitRequired |= SetCurrentDetectorGainOffset(
                opticalSettings.Contrast, opticalSettings.Brightness, beamType, quadIndex);

            // restore acquisition
            if (activeAcquisition)
            {
                semMicroscopeManager.Imaging.StartAcquiring(beamType);
            }

            // The settling sleep happens after acquisition is restarted and blocks the calling
            // thread for the configured milliseconds.
            if (isWaitRequired)
            {
                Thread.Sleep(settingsService.Settings.Acquisition.SettlingTime_ms);
            }
        }

        /// <summary>
        /// Applies a column preset built from the energy level: landing energy from the high
        /// voltage, and a spot computed from the beam current. The working distance is taken from
        /// opticalSettings when it has a value. Start launches the preset; the method neither stops
        /// acquisition nor waits.
        /// </summary>
        public void SetBasicEnergySettings(
            BeamType beamType,
            ISemMeaEnergyLevel settings,
            DataStructures.AbsoluteOpticalSettings opticalSettings)
        {
            // Apply column preset and beam settings
            var preset = new ColumnPreset()
            {
                LandingEnergy = settings.BeamHighVoltage.ToQuantity(),
                Spot = semMicroscopeManager.ComputeSpotFromBeamCurrent(beamType, settings.BeamCurrent.RawValue)
            };
            if (opticalSettings != null)
            {
                if (opticalSettings.WD.HasValue)
                {
                    preset.WorkingDistance = new Rendario.Common.Quantities.Length(opticalSettings.WD.Value);
                }
            }

            var electronAlignments = semMicroscopeManager.GetElectronAlignments();
            electronAlignments.ApplyColumnPreset.TargetParameters = preset;
            electronAlignments.ApplyColumnPreset.Start();
        }

        /// <summary>
        /// Sets gain and/or offset on the active detector of the quad, and returns true only when a
        /// value differed and SetDetector was called. A missing current gain or offset is compared
        /// as 0; for example, requesting gain 0.5 against a null gain writes it.
        /// </summary>
        public bool SetCurrentDetectorGainOffset(double? gain, double? offset, BeamType beamType, int quadIndex)
        {
            // With neither value supplied, the detector is not even read.
            if (!gain.HasValue && !offset.HasValue)
            {
                return false;
            }

            var currentDetector = semMicroscopeManager.Imaging.GetActiveDetector(beamType, quadIndex);
            bool changeDetectorSettings = false;
            if (gain.HasValue)
            {
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        gain.Value, currentDetector.Gain ?? 0))
                {
                    currentDetector.Gain = gain;
                    changeDetectorSettings = true;
                }
            }
            if (offset.HasValue)
            {
                if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                        offset.Value, currentDetector.Offset ?? 0))
                {
                    currentDetector.Offset = offset;
                    changeDetectorSettings = true;
                }
            }

            if (!changeDetectorSettings)
            {
                return false;
            }

            // The whole detector object read above is written back, so other detector fields are
            // resent unchanged.
            semMicroscopeManager.Imaging.SetDetector(beamType, quadIndex, currentDetector);
            Log.Trace(
                this,
                $"SetCurrentDetectorGainOffset - gain: {currentDetector.Gain}, offset: {currentDetector.Offset}");

            return true;
        }

        #endregion

        #region Position and optical settings

        /// <summary>
        /// Returns the stage X/Y in metres, read without acquisition correction. X and Y are
        /// nullable values whose .Value is taken directly.
        /// </summary>
        public DataStructures.StageXYPosition GetStagePosition()
        {
            var position = semMicroscopeManager.Stage.GetCurrentStagePosition(SemPositionParameters.AcquisitionNoCorrection);
            return new DataStructures.StageXYPosition(
                position.X.Value.Meters, position.Y.Value.Meters);
        }

        /// <summary>
        /// Sets or clears the mechanical correction first and then moves the stage, so the
        /// correction matches the new position. The call then blocks for the stage settling time.
        /// </summary>
        private void MoveXY(
            DataStructures.StageXYPosition position,
            BeamType beamType,
            DataStructures.StageXYCorrection correction = null)
        {
            Log.Trace(this, $"              Stage move: {position}");
            SetStageCorrection(correction);
            semMicroscopeManager.Stage.MoveTo(
                position.ToBasePosition(),
                SemPositionParameters.GetAcquisitionNoCorrection(beamType));
            Thread.Sleep(settingsService.Settings.Stage.SettlingTime_ms);
        }

        private void SetStageCorrection(DataStructures.StageXYCorrection correction)
        {
            // A correction is sent only when the display-correction setting is on and a correction
            // is given. Otherwise any earlier correction is cleared, so a move without correction
            // also removes a stale one.
            if (settingsService.Settings.Stabilization.SendMapsDisplayCorrections && correction != null)
            {
                semMicroscopeManager.Stage.SetMechanicalPositionCorrection(
                    new Length(correction.DeltaX, Length.LengthUnit.Meter),
                    new Length(correction.DeltaY, Length.LengthUnit.Meter));
            }
            else
            {
                semMicroscopeManager.Stage.ClearMechanicalPositionCorrection();
            }
        }

        /// <summary>
        /// Registers the display correction for the new beam shift before applying the shift.
        /// </summary>
        private void SetBeamShift(
            DataStructures.BeamShiftXYPosition position,
            BeamType beamType,
            double scanRotation_deg)
        {
            Log.Trace(this, $"              BeamShift move: {position}");
            SetBeamShiftCorrection(position, scanRotation_deg);
            semMicroscopeManager.Stage.SetBeamShift(beamType, position);
        }

        private void SetBeamShiftCorrection(DataStructures.BeamShiftXYPosition position, double scanRotation_deg)
        {
            if (settingsService.Settings.Stabilization.SendMapsDisplayCorrections)
            {
                // The correction is the beam shift itself rotated into stage coordinates with the
                // given scan rotation.
                var correctionInStageCoordinates =
                    new DataStructures.BeamShiftXYCorrection(position).ToStage(scanRotation_deg);
                semMicroscopeManager.Stage.SetBeamPositionCorrection(
                    new Length(correctionInStageCoordinates.DeltaX, Length.LengthUnit.Meter),
                    new Length(correctionInStageCoordinates.DeltaY, Length.LengthUnit.Meter));
            }
            else
            {
                semMicroscopeManager.Stage.ClearBeamPositionCorrection();
            }
        }

        private DataStructures.BeamShiftXYPosition GetBeamShift(BeamType beamType)
        {
            return new DataStructures.BeamShiftXYPosition(semMicroscopeManager.Stage.GetBeamShift(beamType));
        }

        /// <summary>
        /// Corrects position by beam shift when the shifted beam stays inside the usable radius,
        /// and otherwise falls back to a stage move. Returns true when the stage moved.
        /// </summary>
        public bool ApplyCorrection_BeamShiftOnlyIfPossible(
            DataStructures.AcquisitionPosition acquisitionPosition,
            DataStructures.BeamShiftXYCorrection energyCorrection,
            DataStructures.BeamShiftXYCorrection additionalCorrection,
            BeamType beamType)
        {
            SetScanRotationIfNeeded(acquisitionPosition.ScanRotation_Deg, beamType);
            bool isUsingStageMove = false;
            bool isUsingOnlyStageMove = settingsService.Settings.Stabilization.ShiftCorrection_UseOnlyStage;
            // The usable radius setting is in micrometres; the limit takes the smaller of that and
            // the microscope's X beam shift limit. For example, a radius of 10 with an X limit of
            // 5e-6 m gives 5e-6 m.
            double beamShiftLimit_m = Math.Min(
                1e-6 * settingsService.Settings.Stabilization.ShiftCorrection_UsableBeamShiftRadius_um,
                semMicroscopeManager.Stage.GetBeamShiftLimits(beamType).X);

            // Predicts the beam shift after adding the additional correction. Only its length
            // decides between beam shift and stage.
            var currentBeamShift = GetBeamShift(beamType) + additionalCorrection;
            if (isUsingOnlyStageMove)
            {
                MoveByStageOnly(acquisitionPosition, energyCorrection + additionalCorrection, beamType);
                isUsingStageMove = true;
            }
            else if (GetLength(new Delta<double>(currentBeamShift.X, currentBeamShift.Y)) < beamShiftLimit_m)
            {
                // In this branch only additionalCorrection is applied, relative to the present
                // beam shift. energyCorrection is not used.
                MoveByBeamShiftOnly(acquisitionPosition, additionalCorrection, beamType, true);
            }
            else
            {
                isUsingStageMove = MoveByStageAndBeamShift(
                    acquisitionPosition, energyCorrection + additionalCorrection, beamType);
            }

            return isUsingStageMove;
        }

        /// <summary>
        /// Computes and applies a new beam shift. When isAdditional is true, correction is added to
        /// the current shift. Otherwise correction is absolute, reduced by the stage's offset from
        /// acquisitionPosition, rotated into beam coordinates, whenever that offset exceeds the
        /// stage precision.
        /// </summary>
        private void MoveByBeamShiftOnly(
            DataStructures.AcquisitionPosition acquisitionPosition,
            DataStructures.BeamShiftXYCorrection correction,
            BeamType beamType,
            bool isAdditional)
        {
            double stagePrecision_m = 1e-9 * settingsService.Settings.Stabilization.ShiftCorrection_StagePrecision_nm;
            var newBeamShift = new DataStructures.BeamShiftXYPosition(correction);
            var currentStagePosition = GetStagePosition();
            if (isAdditional)
            {
                newBeamShift = new DataStructures.BeamShiftXYPosition(GetBeamShift(beamType) + correction);
            }
            else
            {
                var diffInBeamSystem = (currentStagePosition - acquisitionPosition).ToBeamShift(acquisitionPosition.ScanRotation_Deg);
                if (GetLength(diffInBeamSystem) > stagePrecision_m)
                {
                    newBeamShift = new DataStructures.BeamShiftXYPosition(correction - diffInBeamSystem);
                }
            }

            SetBeamShift(newBeamShift, beamType, acquisitionPosition.ScanRotation_Deg);
        }

        /// <summary>
        /// Zeroes the beam shift and carries the whole correction with the stage. The target is the
        /// position minus the correction in stage coordinates, and the negated correction is sent
        /// as the mechanical correction.
        /// </summary>
        private void MoveByStageOnly(
            DataStructures.AcquisitionPosition position,
            DataStructures.BeamShiftXYCorrection correction,
            BeamType beamType)
        {
            var correctionInStageSystem = correction.ToStage(position.ScanRotation_Deg);
            SetBeamShift(new DataStructures.BeamShiftXYPosition(0, 0), beamType, position.ScanRotation_Deg);
            MoveXY(position - correctionInStageSystem, beamType, -correctionInStageSystem);
        }

        /// <summary>
        /// Splits the correction into a stage part quantized to the minimum step and a beam shift
        /// remainder. If the stage already sits within precision of the target, only the correction
        /// and beam shift are updated and false is returned; otherwise the stage moves and true is
        /// returned.
        /// </summary>
        private bool MoveByStageAndBeamShift(
            DataStructures.AcquisitionPosition acquisitionPosition,
            DataStructures.BeamShiftXYCorrection correction,
            BeamType beamType)
        {
            bool isMovingStage = false;
            double stagePrecision_m = 1e-9 * settingsService.Settings.Stabilization.ShiftCorrection_StagePrecision_nm;
            var correctionStageSystem = correction.ToStage(acquisitionPosition.ScanRotation_Deg);
            var stageMove = GetStageMove(correctionStageSystem);

            if (GetLength(GetStagePosition() - (acquisitionPosition + stageMove)) < stagePrecision_m)
            {
                SetStageCorrection(stageMove);
                MoveByBeamShiftOnly(acquisitionPosition, correction, beamType, false);
            }
            else
            {
                isMovingStage = true;

                // The remainder is the part of the correction below one minimum stage step. It is
                // converted back to beam coordinates and applied as an absolute beam shift.
                DataStructures.BeamShiftXYCorrection remainingCorrection =
                    (correctionStageSystem - stageMove).ToBeamShift(acquisitionPosition.ScanRotation_Deg);

                var finalBeamShift = new DataStructures.BeamShiftXYPosition(remainingCorrection);
                SetBeamShift(finalBeamShift, beamType, acquisitionPosition.ScanRotation_Deg);

                // The beam shift is set before the stage move, and MoveXY then sleeps for the
                // stage settling time, so both settle together.
                MoveXY(acquisitionPosition + stageMove, beamType, stageMove);
            }

            return isMovingStage;
        }

        /// <summary>
        /// Euclidean length of a 2-D delta. For example, (3e-6, 4e-6) gives 5e-6.
        /// </summary>
        private static double GetLength(Delta<double> diff)
        {
            return Math.Sqrt(diff.DeltaX * diff.DeltaX + diff.DeltaY * diff.DeltaY);
        }

        /// <summary>
        /// Resets the beam shift to zero and moves the stage exactly to the position. Since no
        /// correction is passed, any mechanical correction is cleared.
        /// </summary>
        public void MoveViewToXY_WithoutCorrection(DataStructures.AcquisitionPosition acquisitionPosition, BeamType beamType)
        {
            SetScanRotationIfNeeded(acquisitionPosition.ScanRotation_Deg, beamType);
            SetBeamShift(new DataStructures.BeamShiftXYPosition(0, 0), beamType, acquisitionPosition.ScanRotation_Deg);
            MoveXY(acquisitionPosition, beamType);
        }

        /// <summary>
        /// Moves the view either with a correction, using stage only or the stage-plus-beam-shift
        /// split according to settings, or without one, by zeroing the beam shift and moving the
        /// stage. Without correction it always returns true.
        /// </summary>
        public bool MoveViewToXY_WithOrWithoutCorrection(
            DataStructures.AcquisitionPosition acquisitionPosition,
            DataStructures.BeamShiftXYCorrection correction,
            bool useCorrection,
            BeamType beamType)
        {
            SetScanRotationIfNeeded(acquisitionPosition.ScanRotation_Deg, beamType);

            bool isMovingStage = false;  // Include BeamShift + Stage
            if (useCorrection)
            {
                if (settingsService.Settings.Stabilization.ShiftCorrection_UseOnlyStage)
                {
                    MoveByStageOnly(acquisitionPosition, correction, beamType);
                    isMovingStage = true;
                }
                else
                {
                    isMovingStage = MoveByStageAndBeamShift(acquisitionPosition, correction, beamType);
                }
            }
            else
            {
                isMovingStage = true;
                SetBeamShift(new DataStructures.BeamShiftXYPosition(0, 0), beamType, acquisitionPosition.ScanRotation_Deg);
                MoveXY(acquisitionPosition, beamType);
            }

            return isMovingStage;
        }

        /// <summary>
        /// Returns the stage's offset from where MoveByStageAndBeamShift would place it, rotated
        /// into beam coordinates. It uses the same quantized stage move, so callers can predict
        /// whether that method would move the stage.
        /// </summary>
        public DataStructures.BeamShiftXYCorrection GetPositionDifference(
            DataStructures.AcquisitionPosition acquisitionPosition,
            DataStructures.BeamShiftXYCorrection correction,
            BeamType beamType)
        {
            var correctionStageSystem = correction.ToStage(acquisitionPosition.ScanRotation_Deg);
            var stageMove = GetStageMove(correctionStageSystem);

            var difference = GetStagePosition() - (acquisitionPosition + stageMove);
            return difference.ToBeamShift(acquisitionPosition.ScanRotation_Deg);
        }

        /// <summary>
        /// Truncates each axis toward zero to a whole number of minimum moves. With a 1 µm minimum,
        /// 2.7e-6 m becomes 2e-6 m, -2.7e-6 m becomes -2e-6 m, and 0.9e-6 m becomes 0.
        /// </summary>
        private DataStructures.StageXYCorrection GetStageMove(DataStructures.StageXYCorrection delta)
        {
            double minMove = 1e-6 * settingsService.Settings.Stabilization.ShiftCorrection_StageMinMove_um;
            return new DataStructures.StageXYCorrection(
                (int)(delta.DeltaX / minMove) * minMove,
                (int)(delta.DeltaY / minMove) * minMove);
        }

        /// <summary>
        /// Writes the scan rotation only when it differs by more than DoublesAreCloseEnough allows,
        /// which avoids redundant writes before each move.
        /// </summary>
        private void SetScanRotationIfNeeded(double scanRotation_Deg, BeamType beamType)
        {
            if (!global::Plugin.SEM.Infrastructure.Utils.DoublesAreCloseEnough(
                    semMicroscopeManager.GetScanRotationDeg(beamType), scanRotation_Deg))
            {
                semMicroscopeManager.SetScanRotationDeg(beamType, scanRotation_Deg);
            }
        }

        /// <summary>
        /// Reads absolute optics for the quad: gain as Contrast, offset as Brightness, plus working
        /// distance and stigmation. Electron alignments are read only for the electron beam; each
        /// unavailable one is left unassigned and logged as a warning.
        /// </summary>
        public DataStructures.AbsoluteOpticalSettings ReadOpticalSettingsFromMicroscope(
            DataStructures.BeamShiftXYCorrection positionCorrection, int quadIndex, BeamType beamType)
        {
            var opticalSettings = new DataStructures.AbsoluteOpticalSettings();

            // Uses GetDetectorSettings for the quad, unlike the getters above, which use
            // GetActiveDetector.
            var detector = semMicroscopeManager.Imaging.GetDetectorSettings(beamType, quadIndex);
            opticalSettings.Contrast = detector.Gain;
            opticalSettings.Brightness = detector.Offset;
            opticalSettings.WD = (double?)semMicroscopeManager.GetWorkingDistance(beamType);
            var stig = semMicroscopeManager.GetBeamStigmation(beamType);
            opticalSettings.Stigmator = new Pair<double>(stig.X, stig.Y);

            if (beamType == BeamType.Electron)
            {
                var electronAlignments = semMicroscopeManager.GetElectronAlignments();
                if (electronAlignments.SourceTilt.IsAvailable)
                {
                    var sourceTilt = electronAlignments.SourceTilt.TargetValue;
                    opticalSettings.SourceTilt = new Pair<double>(sourceTilt.X, sourceTilt.Y);
                }
                else
                {
                    Log.Warning(this, "Source Tilt not available on current system");
                }

                if (electronAlignments.LensAlignment.IsAvailable)
                {
                    var lensAlignment = electronAlignments.LensAlignment.TargetValue;
                    opticalSettings.LensAlign = new Pair<double>(lensAlignment.X, lensAlignment.Y);
                }
                else
                {
                    Log.Warning(this, "Lens Alignment not available on current system");
                }

                if (electronAlignments.CorrUIStigUpperX.IsAvailable)
                {
                    var stigX = electronAlignments.CorrUIStigUpperX.TargetValue;
                    opticalSettings.StigmatorCenteringX = new Pair<double>(stigX.X, stigX.Y);
                }
                else
                {
                    Log.Warning(this, "CorrUIStigUpperX not available on current system");
                }

                if (electronAlignments.CorrUIStigUpperY.IsAvailable)
                {
                    var stigY = electronAlignments.CorrUIStigUpperY.TargetValue;
                    opticalSettings.StigmatorCenteringY = new Pair<double>(stigY.X, stigY.Y);
                }
                else
                {
                    Log.Warning(this, "CorrUIStigUpperY not available on current system");
                }
            }

            // The position correction is stored as a new BeamShiftXYCorrection built from the one
            // passed in, not read from the microscope.
            opticalSettings.ImageShift = new DataStructures.BeamShiftXYCorrection(positionCorrection);

            return opticalSettings;
        }

        #endregion

        #endregion
    }
}
