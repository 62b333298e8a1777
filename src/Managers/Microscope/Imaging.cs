using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.Helpers;
using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Alignments;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.Types;
using Maps.LoggingService;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Len = Rendario.Common.Quantities.Length;

#pragma warning disable 618

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.Managers.Microscope
{
	public class Imaging : IImaging
	{
		private readonly ISemMicroscopeManager microscopeManager;
		private readonly Applications.SAL.IMicroscope salMicroscope;
		private readonly IStage stage;
		private readonly IAcquisition acquisition;
		private readonly ISemSettingsService semAppSettingsService;
		private readonly IAlignments alignments;

		private Dictionary<BeamType, IList<DetectorType>> availableDetectorTypes;

		public Imaging(ISemMicroscopeManager microscopeManager, ISemSettingsService semAppSettingsService)
		{
			this.microscopeManager = microscopeManager;
			this.salMicroscope = this.microscopeManager.SalMicroscope;
			this.stage = this.microscopeManager.Stage;
			this.acquisition = this.microscopeManager.Acquisition;
			this.alignments = ((IMicroscopeAlignments)salMicroscope).Alignments;
			this.semAppSettingsService = semAppSettingsService;

			// This reads detector types only once, at construction, and only if the manager is
			// connected. Otherwise the cache stays empty.
			this.ReadAllAvailableDetectorTypes();
		}

		private void ThrowIfBeamNotAvailable(BeamType beamType)
		{
			microscopeManager.ThrowIfBeamNotAvailable(beamType);
		}

		public bool NavCamAvailable
		{
			get { return microscopeManager.NavCamAvailable; }
		}

		public void AttachDetector(BeamType beamType, DetectorType detectorType, int quad)
		{
			this.ThrowIfBeamNotAvailable(beamType);
			this.salMicroscope.Imaging.DetectorManager.AttachDetector(beamType, detectorType, quad);
		}

		/// <summary>
		/// Returns the detector types read at construction for the specified <see cref="BeamType"/>
		/// </summary>
		public IList<DetectorType> GetAllAvailableDetectorTypes(BeamType beamType)
		{
			this.ThrowIfBeamNotAvailable(beamType);
			if (this.availableDetectorTypes.Keys.Contains(beamType))
			{
				return this.availableDetectorTypes[beamType];
			}
			return new List<DetectorType>();
		}

		public IList<DetectorType> GetAvailableDetectorTypes(BeamType beamType)
		{
			this.ThrowIfBeamNotAvailable(beamType);
			try
			{
				return this.salMicroscope.Imaging.DetectorManager.AvailableDetectorTypes(beamType);
			}
			catch (Exception e)
			{
				// If the passive query fails, the code falls back to querying the detectors
				// actively. If that also fails, an empty list is returned rather than throwing.
				Log.Error(this, "Cannot get available detector types; using GetAvailableDetectorTypesActively() instead.", e);
				try
				{
					return this.GetAvailableDetectorTypesActively(beamType);
				}
				catch (Exception e1)
				{
					Log.Error(this, "GetAvailableDetectorTypesActively() failed as well; returning empty list.", e1);

					return new List<DetectorType>();
				}
			}
		}

		public IList<DetectorType> GetAvailableDetectorTypesActively(BeamType beamType)
		{
			return this.GetAvailableDetectorsActively(beamType).Select(x => x.DetType).ToList();
		}

		private IList<Detector> GetAvailableDetectorsActively(BeamType beamType)
		{
			return salMicroscope.Imaging.DetectorManager.AvailableDetectors(beamType);
		}

		public IEnumerable<Detector> GetAvailableDetectors(BeamType beamType, JobType jobType, int quadIndex)
		{
			// EDT detectors are excluded only for tileset jobs, and only when the instrument
			// setting does not allow them.
			var edtAvailable = jobType != JobType.Bulk || semAppSettingsService.Settings.Instrument.IsEdtAvailableInSbfi;
			return DetectorHelper.GetSEMDetectors(true, microscopeManager, beamType, edtAvailable, quadIndex);
		}

		public Detector GetDetectorSettings(BeamType beamType, int quad)
		{
			ThrowIfBeamNotAvailable(beamType);

			return salMicroscope.Imaging.DetectorManager.GetAttachedDetector(beamType, quad);
		}

		public Detector GetDetectorSettings(BeamType beamType)
		{
			ThrowIfBeamNotAvailable(beamType);

			int quad;
			// Without a quad, the electron beam uses quad 1 and the ion beam uses quad 2. Any
			// other beam throws.
			switch (beamType)
			{
				case BeamType.Electron:
					quad = 1;
					break;
				case BeamType.Ion:
					quad = 2;
					break;
				default:
					throw new NotImplementedException("Not implemented for beamtype: " + beamType.ToString());
			}

			return salMicroscope.Imaging.DetectorManager.GetAttachedDetector(beamType, quad);
		}

		public ImageDataSourceState GetImageDataSourceState(BeamType beamType)
		{
			return this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).GetState();
		}

		public void CreateSettings(AqSetting desiredSettings, BeamType beamType, int energyIndex, out AqSetting acqSettings, out ImageGrabSettings grabSettings)
		{
			ThrowIfBeamNotAvailable(beamType);
			// copy the desired settings so we can modify it freely
			acqSettings = desiredSettings.MakeCopy();
			acqSettings.FillMissingParametersSmartly();

			grabSettings = new ImageGrabSettings();

			// Returns ScanResolution.NULL when no available resolution is at least as large as the
			// request on both axes. That case is caught by the zero-size check below.
			ScanResolution fullFrameRes = SelectClosestBiggerResolution(beamType, acqSettings.Resolution.X, acqSettings.Resolution.Y);

			if (fullFrameRes.Width == 0 || fullFrameRes.Height == 0)
				throw new Exception("Invalid resolution");

			// This must run before ScanResolution is set. It overwrites acqSettings.Resolution,
			// HFV and VFV with the full-frame values.
			this.ComputeCorrectSizeOfFrameAndReducedArea(acqSettings, grabSettings, fullFrameRes, beamType);

			grabSettings.ScanResolution = fullFrameRes;

			if (acqSettings.LineIntegration > 0)
				grabSettings.LineIntegration = acqSettings.LineIntegration;

			// An energy index of -1 is treated as the first energy.
			if (energyIndex == -1)
				energyIndex = 0;

			if (acqSettings.UseNumberOfFrames)
			{
				if (acqSettings.NumberOfFrames.Length > energyIndex)
				{
					if (acqSettings.NumberOfFrames[energyIndex] == 0)
					{
						// zero means: read it from microscope
						grabSettings.NumberOfFrames = (int)microscopeManager.Acquisition.GetNumberOfFrames(beamType);
					}
					else
					{
						grabSettings.NumberOfFrames = acqSettings.NumberOfFrames[energyIndex];
					}
				}
				else
				{
					// When there is no per-energy frame count for this index, the reference count
					// is used instead.
					grabSettings.NumberOfFrames = acqSettings.ReferenceNumberOfFrames;
				}
			}
			else
			{
				grabSettings.NumberOfFrames = (int)microscopeManager.Acquisition.GetNumberOfFrames(beamType);
			}

			grabSettings.DwellTime = new Time(acqSettings.DwellTime);
			if (acqSettings.DriftCorrected)
			{
				// Create a drift correction settings object that should be passed to the ImageGrabSettings
				grabSettings.DciStrategy = DciStrategy.Active;
				grabSettings.DriftCorrectionSettings = new DriftCorrectionSettings();
			}
			else
			{
				grabSettings.DciStrategy = DciStrategy.None;
			}

			// Big square snapshot resolutions always use 8-bit depth and no interlacing, whatever
			// was requested.
			if (IsBigSnapshotResolution(fullFrameRes))
			{
				// The big snapshot resolutions cannot use reduced area, the linelength can get to big!
				grabSettings.ColorDepth = 8;
				grabSettings.ScanInterlacing = 1;
			}
			else
			{
				if (acqSettings.ScanInterlacing > 0)
				{
					grabSettings.ScanInterlacing = acqSettings.ScanInterlacing;
				}

				grabSettings.ColorDepth = acqSettings.BitDepth;
			}

			// This must come last, because it reads the final resolution, reduced area and dwell
			// time.
			this.FixScanInterlacingIfNeeded(grabSettings);
		}

		/// <summary>
		/// Fits the full scan frame around the requested field. Worked example: a request of
		/// 1000x700 px with HFW 100 and VFW 70 on a 1024x768 frame gives HFW 102.4 and VFW 76.8 for
		/// the full frame, and a reduced area from (0.0117, 0.0443) to (0.9888, 0.9564). On return,
		/// acqSettings holds the full-frame HFW, VFW and resolution, which the callers then send to
		/// the microscope.
		/// </summary>
		private void ComputeCorrectSizeOfFrameAndReducedArea(AqSetting acqSettings, ImageGrabSettings grabSettings, ScanResolution fullFrameRes, BeamType beamType)
		{
			int resx = acqSettings.Resolution.X;
			int resy = acqSettings.Resolution.Y;

			// hfw and vfw of the reduced region
			Limits<Len> hfwL = microscopeManager.GetHfwLimits(beamType);
			double hfw = acqSettings.HFV;
			double vfw = acqSettings.VFV;

			double hfwOfFullFrame = 0;
			double vfwOfFullFrame = 0;

			// Only the requested HFW is checked against the limits here; the enlarged full-frame
			// HFW is checked further down.
			if (hfw < hfwL.Min || hfw > hfwL.Max)
				throw new ArgumentOutOfRangeException("hfw", string.Format(
					"The requested HFW {0} is out of supported range [{1},{2}]", hfw, hfwL.Min, hfwL.Max));

			// Normal case is that the screen's region is smaller than the chip's
			// region, so we will only have to set reduced area, not the hfw.
			// But if it is not the case, we have to fix ascpect ratio and recompute hfw
			if (fullFrameRes.Width * vfw <= fullFrameRes.Height * hfw)
			{
				// recompute hfw
				hfwOfFullFrame = (hfw * fullFrameRes.Width) / (1.0 * resx);
				// and vfw, because the beam is circular, so fit the circle:
				vfwOfFullFrame = (hfwOfFullFrame * fullFrameRes.Height) / (1.0 * fullFrameRes.Width);
			}
			else
			{
				// recompute vfw
				vfwOfFullFrame = (vfw * fullFrameRes.Height) / (1.0 * resy);
				// and assure aspect ratio
				hfwOfFullFrame = (vfwOfFullFrame * fullFrameRes.Width) / (1.0 * fullFrameRes.Height);
			}

			// XL special: Microscope having not fully ellipsoid pixels:
			// In such case hfw set to microscope sometimes exceeds safe microscope's hfw Limit
			// and will cause whole acquisition to fail.
			// We must ensure it will not get truncated to more.
			if (hfwOfFullFrame > hfwL.Max)
			{
				// The enlarged full-frame HFW can go above the limit even when the requested HFW
				// was inside it, because the frame has more pixels than the request.
				Log.Warning(this, $"Truncating of hfw {hfwOfFullFrame} to limit {hfwL.Max} due to custom resolution {fullFrameRes}", null, nameof(ComputeCorrectSizeOfFrameAndReducedArea));

				// small repair: truncate the limit to six decimal places.
				hfwOfFullFrame = Math.Truncate(hfwL.Max * 1e6) / 1e6;

				//compute vfw also
				vfwOfFullFrame = (hfwOfFullFrame * fullFrameRes.Height) / (1.0 * fullFrameRes.Width);
			}

			if (acqSettings.ReducedArea.HasValue)
			{
				// if the reduced area was explicitly specified, use it
				grabSettings.ReducedAreaRegion = acqSettings.ReducedArea.Value;
			}
			else if (this.MeasureOfResolutionDifference(resx, resy, fullFrameRes) > 0)
			{
				// take HFW and VFW and enlarge it to correct size
				// then find center and cut off corners.

				// LT is in [0..1] range, so other two parameters will also be in [0..1] range as well
				double x0 = 0.5 - hfw / (2 * hfwOfFullFrame);
				double y0 = 0.5 - vfw / (2 * vfwOfFullFrame);

				// sizes of the reduced region's edges
				double rXSize = 0;
				double rYSize = 0;

				double resX = 1.0 * resx;
				double resY = 1.0 * resy;
				double resFullX = 1.0 * fullFrameRes.Width;
				double resFullY = 1.0 * fullFrameRes.Height;

				// compute the physical pixel size.
				// So pixel "boundary" points are N/ResFull so
				// the actual scan area is from 0.+0.5/ResFull to 1-0.5/resfull.
				rXSize = (resX + 0.5) / resFullX;
				// The extra half pixel makes the region reach the centre of the last requested
				// pixel. For 1000 of 1024 px this gives 1000.5 / 1024 = 0.9771 before the offset
				// is added.
				rYSize = (resY + 0.5) / resFullY;

				double left = 0;
				double top = 0;

				left += x0;
				top += y0;

				// The size is turned into the far corner by adding the offset, which keeps the
				// region centred on the frame.
				rXSize += x0;
				rYSize += y0;

				// Clamping keeps all four coordinates inside the frame when the offset is negative
				// or the corner goes past 1.
				left = Clamp01(left);
				top = Clamp01(top);
				rXSize = Clamp01(rXSize);
				rYSize = Clamp01(rYSize);

				// This Rect overload takes two corner points, so the second point is the
				// bottom-right corner in [0..1] frame coordinates, not a width and height.
				grabSettings.ReducedAreaRegion = new Rect(new System.Windows.Point(left, top), new System.Windows.Point(rXSize, rYSize));
			}

			acqSettings.HFV = hfwOfFullFrame;
			acqSettings.VFV = vfwOfFullFrame;
			acqSettings.Resolution = new Pair<int>(fullFrameRes.Width, fullFrameRes.Height);
		}

		private void FixScanInterlacingIfNeeded(ImageGrabSettings set)
		{
			// as this is integral part of driver code to do such tests, we now
			// also apply ReducedArea comparation

			if (set.ReducedAreaRegion.IsEmpty)
			{
				if (this.CanApplyScanInterlacing(Pair.Create(set.ScanResolution.Width, set.ScanResolution.Height),
				                                 set.DwellTime.Value) == false)
					set.ScanInterlacing = 1;
			}
			else
			{
				// The reduced area is a fraction of the frame, so its pixels are counted in the frame's.
				if (this.CanApplyScanInterlacing(
					Pair.Create((int)(set.ReducedAreaRegion.Width * set.ScanResolution.Width), (int)(set.ReducedAreaRegion.Height * set.ScanResolution.Height)), set.DwellTime.Value) ==
				    false)
					set.ScanInterlacing = 1;
			}
		}

		private void ReadAllAvailableDetectorTypes()
		{
			this.availableDetectorTypes = new Dictionary<BeamType, IList<DetectorType>>();
			if (this.microscopeManager != null && this.microscopeManager.IsConnected)
			{
				foreach (BeamType beamType in this.microscopeManager.AvailableBeams)
				{
					this.availableDetectorTypes[beamType] = this.GetAvailableDetectorTypes(beamType);
				}
			}
		}

		public bool CanApplyScanInterlacing(Pair<int> resolution, double dwellTime)
		{
			const double maxPixelsTimesDwell = 1.0 / 6.0;
			// Interlacing is refused once pixel count times dwell reaches 1/6 in the units of
			// dwellTime. For example, 1024 x 768 x 1e-6 = 0.786, so interlacing is refused.
			if (resolution.X*resolution.Y*dwellTime >= maxPixelsTimesDwell)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Measures the disagreement between the requested resolution and the given scan resolution.
		/// Zero means an exact match.
		/// </summary>
		private int MeasureOfResolutionDifference(int resx, int resy, ScanResolution r)
		{
			// The score is zero only when both axes match exactly. For 1000x700 against 1024x768
			// the score is 25 x 69 - 1 = 1724. The +1 on each factor keeps an exact match on one
			// axis from hiding a difference on the other.
			return (Math.Abs(resx - r.Width) + 1)*(Math.Abs(resy - r.Height) + 1) - 1;
		}

		private double Clamp01(double x)
		{
			if (x > 1.0)
			{
				x = 1.0;
			}
			if (x < 0.0)
			{
				x = 0.0;
			}
			return x;
		}

		/// <summary>
		/// Returns true if w1 x h1 and w2 x h2 have the same aspect ratio.
		/// </summary>
		public static bool IsSameAspectRatio(int w1, int h1, int w2, int h2)
		{
			// Cross-multiplying avoids division and rounding. For example, 1024x768 and 512x384
			// both give 393216.
			return w1*h2 == w2*h1;
		}

		/// <summary>
		/// Chooses the closest resolution from the available set that is not smaller than the requested one.
		/// Returns ScanResolution.NULL if nothing fits.
		/// </summary>
		private ScanResolution SelectClosestBiggerResolution(BeamType beamType, int resx, int resy)
		{
			ScanResolution result = ScanResolution.NULL;

			int bestClosestResolution = Int32.MaxValue;

			bool isMea = false;
			foreach (ScanResolution r in this.acquisition.GetAvailableResolutions(beamType, isMea))
			{
				// only bigger resolutions are taken!
				if (resx > r.Width || resy > r.Height)
				{
					continue;
				}

				int measure = this.MeasureOfResolutionDifference(resx, resy, r);
				// With a strict less-than comparison, the first resolution with the lowest score
				// wins a tie.
				if (measure < bestClosestResolution)
				{
					bestClosestResolution = measure;
					result = r;
				}
			}

			return result;
		}

		public bool IsBigSnapshotResolution(ScanResolution r)
		{
			// A resolution counts as big only when it is square and at least 2048 px wide.
			if (r.Width == r.Height && r.Width >= 2048)
				return true;

			return false;
		}

		/// <summary>
		/// Grabs the image according to the available settings, and waits for it to finish.
		/// Returns the adorned image.
		/// </summary>
		public AdornedImage GrabImage()
		{
			using (Performance.Log())
			{
				BeamType beamType = this.microscopeManager.CurrentBeamType;
				this.ThrowIfBeamNotAvailable(beamType);
				this.stage.EnsureSightPosition(beamType);

				// This grab uses the microscope's current resolution, dwell time and frame count,
				// with 16-bit depth.
				var settings = new ImageGrabSettings(
					this.acquisition.GetScanResolution(beamType),
					this.acquisition.GetDwellTime(beamType),
					(int)this.acquisition.GetNumberOfFrames(beamType))
				{
					ColorDepth = 16
				};

				return this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).GrabImage(settings);
			}
		}

		/// <summary>
		/// Grabs the image according to the desired settings, and waits for it to finish.
		/// Returns the adorned image.
		/// </summary>
		public AdornedImage GrabImage(BeamType beamType, ScanResolution resolution, Dwell dwell, uint frames)
		{
			using (Performance.Log())
			{
				this.ThrowIfBeamNotAvailable(beamType);
				this.stage.EnsureSightPosition(beamType);
				microscopeManager.CurrentBeamType = beamType;

				var settings = new ImageGrabSettings(resolution, new Time(dwell.RawValue), (int)frames);

				// The beam is switched on only when it is off before grabbing.
				if (microscopeManager.IsBeamOn(beamType) == false)
				{
					microscopeManager.TurnBeam(beamType, true);
				}

				return salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).GrabImage(settings);
			}
		}

		public ScanSettings GetCurrentScanSettings(BeamType beamType)
		{
			return this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).ReadCurrentScanSettings();
		}

		public void SetCurrentScanSettings(BeamType beamType, ScanSettings scanSettings)
		{
			this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).ApplyCurrentScanSettings(scanSettings);
		}

		public bool ProperStateForNavCam()
		{
			if(semAppSettingsService.Settings.Instrument.NavCamIsExternal.HasValue)
			{
				if (semAppSettingsService.Settings.Instrument.NavCamIsExternal.Value)
				{
					// An external NavCam is usable only while the chamber is venting. Otherwise
					// the state counts as proper.
					return salMicroscope.Vacuum.Chamber.ChamberState == VacuumState.Venting;
				}
			}
			return true;
		}

		public AdornedImage CopyImageFromXTUI(BeamType beamType, int quadIndex)
		{
			AdornedImage image;

			try
			{
				var imageDataSource = this.salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
				var beamTypeFromImage = imageDataSource.AdornedImageAcquisition.GetCurrentImageContextAsMetadata().Acquisition.BeamType;

				// A missing beam type in the image metadata means the display holds no image, so
				// null is returned.
				if (beamTypeFromImage.HasValue)
				{
					image = imageDataSource.GetImageCopy();
				}
				else
				{
					// No image in the display
					image = null;
				}
			}
			catch (Exception e)
			{
				// Any failure is logged and also results in a null image, so callers must handle
				// null.
				Log.Error(this, String.Format("Cannot retrieve image copy from SEMUI display {0}", quadIndex), e);
				image = null;
			}

			return image;
		}

		/// <summary>
		/// Grabs the image with the given settings in the given quad.
		/// Works around XT issues related to FIB: the session may get locked shortly after
		/// the grab starts, so it is unlocked in the background.
		/// </summary>
		public AdornedImage GrabImage(BeamType beamType, ImageGrabSettings settings, int quad)
		{
			using (Performance.Log())
			{
				ThrowIfBeamNotAvailable(beamType);

				// Polls the session every 50 ms for up to 100 times, about 5 s. It unlocks the
				// session at most once and then stops. It is started before the grab because the
				// grab call blocks until the image is done.
				System.Threading.Tasks.Task.Run(() =>
				{
					for (int i = 0; i < 100; i++)
					{
						System.Threading.Thread.Sleep(50);
						if (microscopeManager.SalConnection.IsLocked)
						{
							microscopeManager.SalConnection.UnlockSession();
							return;
						}
					}
				});

				// Scripted scanning can supply the image itself. If it does, the normal grab on
				// the quad is skipped entirely.
				AdornedImage pythonScannedImage = this.HandlePythonScanning(settings);

				if (pythonScannedImage != null)
					return pythonScannedImage;

				return salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quad).GrabImage(settings);
			}
		}

		public AdornedImage GrabImage(BeamType beamType, AqSetting desiredSettings, int energyIndex, int quad, double? scanRotationDEG = null)
		{
			if (scanRotationDEG.HasValue)
			{
				this.microscopeManager.SetScanRotationDeg(beamType, scanRotationDEG.Value);
			}

			AqSetting acqSettings;
			ImageGrabSettings grabSettings;

			this.CreateSettings(desiredSettings, beamType, energyIndex, out acqSettings, out grabSettings);

			// the HFW of the full frame must be set explicitly
			this.microscopeManager.SetHfw(beamType, new Len(acqSettings.HFV), true);

			return this.GrabImage(beamType, grabSettings, quad);
		}

		public void SetBasicSettingsOfTilesetToMicroscope(OtherSettings otherSettings, int quad)
		{
			var beamType = otherSettings.BeamType;
			ThrowIfBeamNotAvailable(beamType);
			// Scanning is stopped while detector, current and usecase are changed, and restarted
			// only if it was running before.
			var wasAcquiring = this.StopAcquiring(beamType);
			// quad is one based!
			if (quad - 1 < otherSettings.Quads.Count)
			{
				// do not set the detector if there is none, it could set only parts of the detector
				// settings, and it could leave the microscope in an inconsistant state..
				Detector det = otherSettings.Quads[quad - 1].Detector;

				if (det != null)
					this.SetDetector(beamType, quad, det);
			}

			if (otherSettings.BeamCurrent.HasValue)
			{
				microscopeManager.SetBeamCurrent(beamType, otherSettings.BeamCurrent.Value);
			}

			// The optical usecase is applied only to the electron beam and only when the
			// instrument allows beam mode changes.
			if (this.semAppSettingsService.Settings.Instrument.CanChangeBeamMode && beamType == BeamType.Electron)
			{
				if (otherSettings.OpticalUsecase.HasValue)
				{
					microscopeManager.SetElectronOpticalUsecase(otherSettings.OpticalUsecase.Value);
				}
			}

			if (wasAcquiring)
				this.StartAcquiring(beamType);
		}

		public void SetDetector(BeamType beamType, int quad, Rendario.Applications.SAL.Detector detector)
		{
			DetectorHelper.SetDetectorHACKProblemWithPlatformAndSAL(beamType, detector, quad, microscopeManager);
		}

		public Rendario.Applications.SAL.Detector GetActiveDetector(BeamType beamType, int quad)
		{
			return DetectorHelper.GetDetectorHACKProblemWithPlatformAndSAL(beamType, microscopeManager, quad);
		}

		public void StartAcquiring(BeamType beamType)
		{
			ThrowIfBeamNotAvailable(beamType);
			this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).StartAcquiring();
		}

		public bool IsAcquiring(BeamType beamType)
		{
			ThrowIfBeamNotAvailable(beamType);
			return this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).GetState() ==
			       ImageDataSourceState.Scanning;
		}

		public bool StopAcquiring(BeamType beamType)
		{
			ThrowIfBeamNotAvailable(beamType);
			var source = this.salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType);
			var isAcquiring = source.GetState() == ImageDataSourceState.Scanning;
			// Waits up to 10 x 100 ms for the source to report Scanning and stops it once it does.
			// The return value is the state before stopping, so callers can restart scanning
			// later.
			for (int i = 0; i < 10; i++)
			{
				if (source.GetState() == ImageDataSourceState.Scanning)
				{
					source.StopAcquiring();
					break;
				}
				System.Threading.Thread.Sleep(100);
			}
			return isAcquiring;
		}

		public void StartAcquiring(int quadIndex)
		{
			var source = this.salMicroscope.Imaging.ImageDataSourceManager.GetActiveImageDataSourceInQuad(quadIndex);
			source.StartAcquiring();
		}

		public bool StopAcquiring(int quadIndex)
		{
			var source = this.salMicroscope.Imaging.ImageDataSourceManager.GetActiveImageDataSourceInQuad(quadIndex);
			var isAcquiring = source.GetState() == ImageDataSourceState.Scanning;
			source.StopAcquiring();
			return isAcquiring;
		}

		public void StartAcquiring(BeamType beamType, int quadIndex)
		{
			var source = this.salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
			source.StartAcquiring();
		}

		public bool StopAcquiring(BeamType beamType, int quadIndex)
		{
			var source = this.salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quadIndex);
			var isAcquiring = source.GetState() == ImageDataSourceState.Scanning;
			source.StopAcquiring();
			return isAcquiring;
		}

		public AdornedImage GrabImageAdvanced(BeamType beamType, AqSetting desiredSettings, int energyIndex, int quad, double? scanRotationDEG = null)
		{
			using (Performance.Log("GrabImage"))
			{
				if (scanRotationDEG.HasValue)
				{
					this.microscopeManager.SetScanRotationDeg(beamType, scanRotationDEG.Value);
				}

				AqSetting acqSettings;
				ImageGrabSettings grabSettings;

				this.CreateSettings(desiredSettings, beamType, energyIndex, out acqSettings, out grabSettings);

				// the HFW of the full frame must be set explicitly
				this.microscopeManager.SetHfw(beamType, new Len(acqSettings.HFV), true);

				var img = this.salMicroscope.Imaging.ImageDataSourceManager.GetImageDataSource(beamType, quad).GrabImage(grabSettings);

				// The grab may use a larger full frame. The image is cropped back from its
				// top-left corner to the size the caller asked for.
				this.FixImageSizeToRequested(ref img, desiredSettings.Resolution.X, desiredSettings.Resolution.Y);

				return img;
			}
		}

		private void FixImageSizeToRequested(ref AdornedImage image, int targetWidth, int targetHeight)
		{
			int width = image.Image.Descriptor.Width;
			int height = image.Image.Descriptor.Height;

			if (targetWidth != width || targetHeight != height)
			{
				// copy it to smaller
				using (var ripl = new RIPL())
				{
					var cropped = ripl.Conversions.Copy(image.Image, new Rectangle(0, 0, targetWidth, targetHeight));
					image = new AdornedImage(cropped, image.Context, image.Metadata, image.ContextAsString);
				}
			}
		}

		public void OnImageSaved(string pathImageFile)
		{
			if (MEA.Helpers.PythonScanning.Enabled)
			{
				MEA.Helpers.PythonScanning.AfterImageSaved(pathImageFile);
			}
		}

		private AdornedImage HandlePythonScanning(ImageGrabSettings settings)
		{
			if (MEA.Helpers.PythonScanning.Enabled)
			{
				// In parallel mode the script grabs the image. In sequential mode it only runs a
				// hook and the normal grab follows.
				if (MEA.Helpers.PythonScanning.Sequence == MEA.Helpers.PythonScanning.ScanSequence.ParallelWhileSaving)
				{
					return MEA.Helpers.PythonScanning.GrabImage(settings);
				}
				else if (MEA.Helpers.PythonScanning.Sequence == MEA.Helpers.PythonScanning.ScanSequence.Sequential)
				{
					MEA.Helpers.PythonScanning.BeforeImageGrabbed(settings);
				}
			}

			return null;
		}
	}
}
#pragma warning restore 618
