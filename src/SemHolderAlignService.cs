#region

using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Maps.Common.Annotations;
using Maps.Common.Extensions;
using Maps.Plugins.Data.Holder;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

#endregion

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Aligns a sample holder on the microscope. OnStartHolderWork records the beam, field of view
    /// and stage position, and OnFinishHolderWork restores the beam and field of view. Calls are
    /// expected in that order, with PrepareFiducialAcquisition and AcquireFiducialImage once per
    /// fiducial in between.
    /// </summary>
    public class SemHolderAlignService : IHolderAcquisition
    {
        private readonly ISystemLockService systemLockService;
        private readonly IPluginDescriptor pluginDescriptor;
        private readonly IServiceLocator serviceFactory;
        private readonly ISemMicroscopeManager microscopeManager;

        /// <summary>
        /// The parameters from the last PrepareFiducialAcquisition call. They are replaced on every
        /// call.
        /// </summary>
        private SemFiducialParameters fiducialParameters;
        private SemFiducialParameters currentCalibratedFiducialParameters;
        /// <summary>
        /// Overrides applied last in PrepareMicroscopeParameters. OnStartHolderWork resets it to
        /// null and nothing here sets it again, so it always stays null.
        /// </summary>
        private SemFiducialParameters calibratedFiducialParametersChangeset;

        internal const BeamType DefaultBeamType = BeamType.Electron;
        private BeamType originalBeamType;
        private Rendario.Common.Quantities.Length originalHfw;
        private Position? originalPosition;
        private IHolderDefinition holderDefinition;
        private IHolderDefinition holderCalibration;
        /// <summary>
        /// Built lazily by BuildNewCalibration and returned from OnFinishHolderWork. It stays null
        /// when no fiducial produced new parameters.
        /// </summary>
        private IHolderDefinition newHolderCalibration;
        private string currentActivityDescription = "";

        public SemHolderAlignService(ISemMicroscopeManager microscopeManager, IServiceLocator serviceFactory, IPluginDescriptor pluginDescriptor, ISystemLockService systemLockService)
        {
            this.pluginDescriptor = pluginDescriptor;
            this.microscopeManager = microscopeManager;
            this.serviceFactory = serviceFactory;
            this.systemLockService = systemLockService;
        }

        public Guid PluginGuid => pluginDescriptor.PluginGuid;

        public bool CanAlign => (microscopeManager != null) && microscopeManager.IsConnected;

        public string CurrentActivityDescription
        {
            get => currentActivityDescription;

            set
            {
                // Raise the event only on a real change, so listeners do not see repeated
                // identical descriptions.
                if (currentActivityDescription != value)
                {
                    currentActivityDescription = value;
                    CurrentActivityChanged?.Invoke(this, new EventArgs<string>(currentActivityDescription));
                }
            }
        }

        public event EventHandler<EventArgs<string>> CurrentActivityChanged;

        public void OnStartHolderWork(IHolderInfo holderInfo, IHolderDefinition holderDefinition, IHolderDefinition holderCalibration, bool noStagePositioning, object lockKey)
        {
            this.holderDefinition = holderDefinition;
            this.holderCalibration = holderCalibration;
            // Clear any calibration left over from the previous holder, so OnFinishHolderWork
            // returns only what this run produced.
            newHolderCalibration = null;

            originalBeamType = microscopeManager.CurrentBeamType;
            // The width alone is kept as the horizontal field width. It is restored for this same
            // beam type in OnFinishHolderWork.
            originalHfw = microscopeManager.GetCurrentFov(originalBeamType).Width.ToQuantity();
            originalPosition = microscopeManager.CurrentStagePosition;
            calibratedFiducialParametersChangeset = null;
        }

        /// <summary>
        ///     Positions microscope on the fiducial and sets all needed parameters. Does not make acquisition or
        ///     automatic fiducial finding.
        /// </summary>
        /// <param name="holderInfo"></param>
        /// <param name="fiducial">Fiducial information</param>
        /// <param name="position">
        ///     Stage position of the fiducial, can be null if <paramref name="moveStage" /> is false or not
        ///     applicable
        /// </param>
        /// <param name="definedAcquisitionParameters"></param>
        /// <param name="calibratedAcquisitionParameters"></param>
        /// <param name="moveStage">true if stage should be moved on specified <paramref name="position" /></param>
        /// <param name="setParameters">true means parameters for successful fiducial finding are to be set</param>
        /// <param name="lockKey">Must be used if any microscope operation is needed</param>
        public void PrepareFiducialAcquisition(IHolderInfo holderInfo,
            IFiducialInfo fiducial,
            Position? position,
            object definedAcquisitionParameters,
            object calibratedAcquisitionParameters,
            bool moveStage,
            bool setParameters,
            object lockKey)
        {
            // Never null in practice, because PrepareMicroscopeParameters always returns a new
            // object. The null check below is only defensive.
            fiducialParameters = PrepareMicroscopeParameters(fiducial, definedAcquisitionParameters, calibratedAcquisitionParameters);

            if (fiducialParameters != null && fiducialParameters.AcquisitionParameters != null)
            {
                // originalHfw is null after OnFinishHolderWork, or when preparation runs without
                // OnStartHolderWork. In that case the width is captured here, but for the
                // fiducial's beam type rather than originalBeamType.
                if (originalHfw == null)
                {
                    originalHfw = microscopeManager.GetCurrentFov(fiducialParameters.AcquisitionParameters.BeamType).Width.ToQuantity();
                }

                // Select beam type
                microscopeManager.CurrentBeamType = fiducialParameters.AcquisitionParameters.BeamType;

                // First move stage because it may have big move range (up to 11 degrees)
                if (moveStage && position != null)
                {
                    // Setting this raises CurrentActivityChanged, so the UI can show progress
                    // before the possibly long stage move.
                    CurrentActivityDescription = string.Format("Moving to: {0}", fiducial.Name);

                    // !!! When stage cannot rotate (not Dual-Beam or with outdated firmware) 
                    // special handling is needed because MoveTo with Rel## = null still triggers R move
                    // Bug # 51034
                    Position newPos = microscopeManager.CanRotateStage
                        ? position.Value
                        : new Position(position.Value.X, position.Value.Y, null, null, null, null);


                    // The stage moves before the acquisition parameters are applied below.
                    microscopeManager.MoveTo(lockKey, newPos);
                }


                if (setParameters)
                {
                    // Scan mode, acquisition parameters and beam switch-on are applied together
                    // under one lock, so no other microscope operation can run between them.
                    using (systemLockService.Lock(lockKey))
                    {
                        // Then set Acquisition parameters
                        microscopeManager.Acquisition.SetScanningMode(fiducialParameters.AcquisitionParameters.BeamType, ScanMode.Full);
                        microscopeManager.ApplyAcquisitionParameters(lockKey, fiducialParameters.AcquisitionParameters);
                        microscopeManager.TurnBeam(fiducialParameters.AcquisitionParameters.BeamType, true);
                    }
                }
            }
        }

        /// <summary>
        ///     Acquire the fiducial image.
        /// </summary>
        /// <param name="holderInfo"></param>
        /// <param name="fiducial">Fiducial information</param>
        /// <param name="lockKey">Must be used if any microscope operation is needed</param>
        /// <returns></returns>
        [NotNull]
        public IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holderInfo, IFiducialInfo fiducial, object lockKey)
        {
            // Use whatever beam is active now, which may have been changed by the user or by
            // PrepareFiducialAcquisition. The scan resolution and field of view below are read for
            // the same beam.
            BeamType currentBeamType = microscopeManager.CurrentBeamType;
            AdornedImage image = null;
            using (systemLockService.Lock(lockKey))
            {
                microscopeManager.Acquisition.SetScanningMode(currentBeamType, ScanMode.Full);
                // Only the grab is held under the lock. The field of view and resolution are read
                // afterwards, unlocked.
                image = microscopeManager.Imaging.GrabImage();
            }

            var fov = microscopeManager.GetCurrentFov(currentBeamType);
            var resolution = microscopeManager.Acquisition.GetScanResolution(currentBeamType);
            // Pixel size in meters
            var pixelSize = new SizeLength(
                (fov.Width.ToRendarioType() / resolution.Width).ToBaseType(),
                (fov.Height.ToRendarioType() / resolution.Height).ToBaseType());

            // The file name depends only on the fiducial GUID. Re-acquiring the same fiducial
            // overwrites the previous image, and the file is not removed here.
            string fiducialImagePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Fiducial_" + fiducial.FiducialGuid.ToString());
            if (System.IO.File.Exists(fiducialImagePath))
            {
                // Any earlier image for this fiducial is deleted before saving, so the new one
                // replaces it.
                System.IO.File.Delete(fiducialImagePath);
            }

            AdornedImageIO.Save(fiducialImagePath, image);
            // The image is disposed only after it has been saved to disk. If Save throws, it is
            // not disposed here.
            image.Dispose();

            // Always null here, so BuildNewCalibration does nothing and AcquisitionInfo receives
            // null parameters.
            SemFiducialParameters foundParameters = ScanChangedAcquisitionParameters();

            BuildNewCalibration(fiducial, foundParameters);

            return new AcquisitionInfo(fiducialImagePath, foundParameters, microscopeManager.CurrentStagePosition, fov, resolution.Width, resolution.Height, pixelSize);
        }

        /// <summary>
        ///     This method is called after all fiducials for the holder is done, and the state machine
        ///     should be back at the start (not connected to holder) position.
        /// </summary>
        /// <param name="holderInfo"></param>
        /// <param name="lockKey">Must be used if any microscope operation is needed</param>
        public IHolderDefinition OnFinishHolderWork(IHolderInfo holderInfo, object lockKey)
        {
            // The beam type is set first, so the width below is applied to the original beam.
            microscopeManager.CurrentBeamType = originalBeamType;
            if (originalHfw != null)
            {
                // Only the field width is restored. The stage is not moved back to
                // originalPosition.
                microscopeManager.SetHfw(originalBeamType, originalHfw, false);
            }

            // Clearing these lets the next PrepareFiducialAcquisition call capture a fresh width
            // if OnStartHolderWork is skipped.
            originalHfw = null;
            originalPosition = null;


            return newHolderCalibration;
        }

        public string GetPrepareDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo)
        {
            return
                "Please prepare microscope. Adjust microscope settings and optimize the image.";
        }

        public string GetFailedDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo)
        {
            return "You may need to adjust microscope settings and optimize the image to find the fiducial.";
        }

        /// <summary>
        /// Layers the parameters, each later source overriding the earlier one: the electron beam
        /// default, then the defined parameters, then the last calibrated parameters, then the
        /// changeset. This assumes CopyFrom ignores null, which it is given whenever a cast fails
        /// or a value is absent.
        /// </summary>
        private SemFiducialParameters PrepareMicroscopeParameters(IFiducialInfo fiducial,
            object definedParameters,
            object calibratedParameters)
        {
            // Create default parameters
            var semParameters = new SemFiducialParameters {AcquisitionParameters = {BeamType = DefaultBeamType}};

            // Copy defined parameters
            semParameters.CopyFrom(definedParameters as SemFiducialParameters);
            // Store last calibrated parameters for use in Acceptance script and adding them to changeset if needed
            currentCalibratedFiducialParameters = calibratedParameters as SemFiducialParameters;
            // Copy last calibrates paraeters if present
            semParameters.CopyFrom(currentCalibratedFiducialParameters);
            // Copy modified parameters if present
            semParameters.CopyFrom(calibratedFiducialParametersChangeset);

            return semParameters;
        }

        /// <summary>
        ///     Fiducial is found manually in Low Dose Aligner. There is no need to scan for changed
        ///     acquisition parameters.
        ///     Returns null.
        /// </summary>
        /// <returns></returns>
        private SemFiducialParameters ScanChangedAcquisitionParameters()
        {
            return null;
        }

        private void BuildNewCalibration(IFiducialInfo fiducial, SemFiducialParameters calibratedParameters)
        {
            if (calibratedParameters != null)
            {
                if (newHolderCalibration == null)
                {
                    // The first new calibration for this holder starts from a copy of the existing
                    // calibration, so fiducials that were not re-acquired keep their values.
                    newHolderCalibration = SemHolderDefinition.CreateFromDefnition(holderCalibration);
                }

                // Replace the fiducial definition in holder with new calibrated parameters
                var newFiducialDefinition = new SemFiducialDefinition(fiducial, calibratedParameters.CreateCopy());
                // Remove before Add so the replacement does not fail on a duplicate key when the
                // fiducial was already present.
                newHolderCalibration.FiducialDefinitions.Remove(fiducial.FiducialGuid);
                newHolderCalibration.FiducialDefinitions.Add(fiducial.FiducialGuid, newFiducialDefinition);
            }
        }
    }
}
