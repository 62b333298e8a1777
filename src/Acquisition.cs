/*
 * Exposes the scanning settings of a SEM beam by reading and writing the SAL microscope obtained
 * from the microscope manager: resolution, dwell time, line integration, scan interlacing, scan
 * mode and frame count. Nearly every getter and setter first asks the manager to confirm the beam
 * is available, then indexes salMicroscope.Beams by beam type or uses that beam's default image
 * data source. For the electron beam, resolution lists start from the SAL list plus a fixed set of
 * square resolutions, are deduplicated, and are then filtered by MEA compatibility and by two
 * settings-driven flags. Dwell choices come from a fixed list clipped to the beam's logical
 * limits.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Rendario.Applications.SAL;
using Rendario.Applications.SAL.Imaging;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class Acquisition : IAcquisition
    {
        /// <summary>
        /// Supplies the SAL microscope, stage and acquisition objects captured in the constructor,
        /// and performs the beam availability check.
        /// </summary>
        private readonly ISemMicroscopeManager microscopeManager;

        private readonly IMicroscope salMicroscope;

        private readonly IStage stage;

        private readonly IAcquisition acquisition;

        /// <summary>
        /// Supplies the settings object that GetAvailableResolutions casts to
        /// ISemAppSettingsNoExtDep to read the square-resolution and oversized-resolution switches.
        /// </summary>
        private readonly ISemSettingsService semAppSettingsService;

        // this list represents all dwells we normally would want to offer.
        // The implementation will reject the unused once.
        private List<Time> defaultDwellList = new List<Time>(new Time[]
            {
                    new Time(50, SIPrefix.Nano),
                    new Time(100, SIPrefix.Nano),
                    new Time(300, SIPrefix.Nano),
                    new Time(1, SIPrefix.Micro),
                    new Time(3, SIPrefix.Micro),
                    new Time(10, SIPrefix.Micro),
                    new Time(30, SIPrefix.Micro),
                    new Time(100, SIPrefix.Micro),
                    new Time(300, SIPrefix.Micro),
                    new Time(500, SIPrefix.Micro),
                    new Time(1, SIPrefix.Milli)
            });

        /// <summary>
        /// Fixed powers of two from 1 to 256, handed out by GetNumberOfFramesList for every
        /// available beam without consulting hardware limits.
        /// </summary>
        private readonly List<uint> numberOfFramesList = new List<uint>(new uint[]
                 {
                        1, 2, 4, 8, 16, 32, 64, 128, 256
                 });

        /// <summary>
        /// This list defines additional resolutions the system will always allow for which are not part of the sse.xml resolutions
        /// These resolutions are then inserted at the correct location in the resolution collection depending on the height if the
        /// resolution is not already present.
        /// </summary>
        private static readonly List<ScanResolution> additionalResolutions = new List<ScanResolution>() {
            new ScanResolution(1024,1024),
            new ScanResolution(2048,2048),
            new ScanResolution(4096,4096),
            new ScanResolution(6144, 6144),
            new ScanResolution(8192,8192),
            new ScanResolution(10240, 10240),
            new ScanResolution(12288, 12288),
            new ScanResolution(16384,16384),
            new ScanResolution(24576, 24576),
            new ScanResolution(32768,32768),
            new ScanResolution(40960, 40960),
            new ScanResolution(65536,65536)
        };

        /// <summary>
        /// References are read from the manager once here, and every later beam query goes through
        /// salMicroscope.
        /// </summary>
        public Acquisition(ISemMicroscopeManager microscopeManager, ISemSettingsService semAppSettingsService)
        {
            this.semAppSettingsService = semAppSettingsService;
            this.microscopeManager = microscopeManager;
            salMicroscope = microscopeManager.SalMicroscope;
            stage = microscopeManager.Stage;
            acquisition = microscopeManager.Acquisition;
        }

        /// <summary>
        /// Public members call this before indexing salMicroscope.Beams, so an unavailable beam is
        /// reported by the manager rather than by the Beams lookup.
        /// </summary>
        private void ThrowIfBeamNotAvailable(BeamType beamType)
        {
            microscopeManager.ThrowIfBeamNotAvailable(beamType);
        }

        public ReadOnlyCollection<ScanResolution> GetAvailableLiveResolutions(BeamType beamType)
        {
            // Live lists are always filtered as MEA with square resolutions excluded, so for the
            // electron beam only MEA-compatible, non-square, non-oversized entries remain.
            return GetAvailableResolutions(beamType, true, true);
        }

        public ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType, bool isMea)
        {
            // When Settings is null, the null-conditional yields null and the flag falls back to
            // true, which excludes square resolutions.
            return GetAvailableResolutions(beamType, isMea, ((ISemAppSettingsNoExtDep)semAppSettingsService.Settings)?.Acquisition.FilterSquareResolutions ?? true);
        }

        private ReadOnlyCollection<ScanResolution> GetAvailableResolutions(BeamType beamType, bool isMea, bool noSquareResolutions)
        {
            ThrowIfBeamNotAvailable(beamType);
            // The SAL resolutions are copied into a new list so the inserts below do not change
            // the microscope's own collection.
            List<ScanResolution> resolutions = new List<ScanResolution>(salMicroscope.Beams[beamType].Scanning.Resolutions);

            List<ScanResolution> list;
            if (beamType == BeamType.Electron)
            {
                // Each extra square resolution is inserted only if it is absent, placed before the
                // first larger square entry so the list keeps its ordering.
                foreach (ScanResolution res in additionalResolutions)
                {
                    InsertSquareResolution(resolutions, res);
                }
                // noOversized is true exactly when square resolutions are allowed, and it also
                // gates the oversized setting, so oversized entries can only appear when squares
                // are allowed and EnableOversizedResolutions is set. Example: noSquareResolutions
                // false with the setting true keeps square and oversized entries, while
                // noSquareResolutions true drops both regardless of the setting.
                bool noOversized = !noSquareResolutions;
                bool enableOversized = noOversized && ((ISemAppSettingsNoExtDep)semAppSettingsService.Settings).Acquisition.EnableOversizedResolutions;

                list = new List<ScanResolution>();
                // Make sure we only add the resolution once to the list
                foreach (ScanResolution resolution in resolutions)
                {
                    // Contains relies on ScanResolution equality, so a later entry equal to an
                    // earlier one, whether from SAL or the additional set, is skipped and the
                    // first occurrence keeps its position.
                    if (!list.Contains(resolution))
                    {
                        // Non-MEA requests accept any resolution; MEA requests keep only the
                        // resolutions that report MEA compatibility.
                        if (resolution.IsMeaCompatible() || !isMea)
                        {
                            if ((!resolution.IsOversized() || enableOversized) && (!resolution.IsSquare() || noOversized))
                            {
                                list.Add(resolution);
                            }
                        }
                    }
                }
            }
            else
            {
                // Other beams get the SAL list as is, with no extra squares, no deduplication and
                // no MEA, square or oversized filtering.
                return new ReadOnlyCollection<ScanResolution>(resolutions);
            }

            return new ReadOnlyCollection<ScanResolution>(list);
        }

        private static void InsertSquareResolution(List<ScanResolution> resolutionList, ScanResolution newResolution)
        {
            if (!resolutionList.Contains(newResolution))
            {
                // Only square entries strictly larger in both dimensions are candidates, and the
                // first one in list order is the insert point. Example: inserting 6144x6144 into a
                // list holding 4096x4096 then 8192x8192 places it directly before 8192x8192.
                ScanResolution entry = resolutionList.FirstOrDefault(x => x.IsSquare() && x.Height > newResolution.Height && x.Width > newResolution.Width);
                // The positive height and width test separates a real match from the default value
                // FirstOrDefault returns when nothing matches; without a match the resolution is
                // appended at the end.
                if (entry.Height > 0 && entry.Width > 0)
                {
                    int location = resolutionList.IndexOf(entry);
                    resolutionList.Insert(location, newResolution);
                }
                else
                {
                    resolutionList.Add(newResolution);
                }
            }
        }

        public Time GetDwellTime(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.DwellTime.ActualValue;
        }

        public Limits<Time> GetDwellTimeLimits(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            // create a new instance to avoid caller to modify the MAPS SAL config
            var limits = salMicroscope.Beams[beamType].Scanning.DwellTime.LogicalLimits;
            return new Limits<Time>(limits.Min, limits.Max);
        }

        public ReadOnlyCollection<Time> GetDwellTimeList(BeamType beamType)
        {
            List<Time> dwellList = new List<Time>();
            // Going through GetDwellTimeLimits also performs the beam availability check.
            Limits<Time> dwellLimit = GetDwellTimeLimits(beamType);
            foreach (Time dwell in defaultDwellList)
            {
                // Both bounds are inclusive and the order of the default list is kept. Example:
                // limits of 100 ns to 100 µs give 100 ns, 300 ns, 1 µs, 3 µs, 10 µs, 30 µs and 100
                // µs, and limits that match no entry give an empty list.
                if (dwell >= dwellLimit.Min && dwell <= dwellLimit.Max)
                {
                    dwellList.Add(dwell);
                }
            }
            return dwellList.AsReadOnly();
        }

        public int GetLineIntegration(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.ActualValue;
        }

        public Limits<int> GetLineIntegrationLimits(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.LogicalLimits;
        }

        public uint GetNumberOfFrames(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            // The frame count is read from the full-frame scan settings of the beam's default
            // image data source, not from the Beams collection, and is cast to uint.
            return (uint)salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).ReadFullFrameScanSettings().NumberOfFrames;
        }

        public IList<uint> GetNumberOfFramesList(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return numberOfFramesList.AsReadOnly();
        }

        public int GetScanInterlacing(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.ActualValue;
        }

        public Limits<int> GetScanInterlacingLimits(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.LogicalLimits;
        }

        public bool IsScanInterlacingSupported(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.IsAvailable;
        }

        public ScanMode GetScanningMode(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.ScanMode.Mode;
        }

        public ScanResolution GetScanResolution(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.Resolution;
        }

        public bool IsLineIntegrationSupported(BeamType beamType)
        {
            ThrowIfBeamNotAvailable(beamType);
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.IsAvailable;
        }

        public bool IsScanInterlacingApplied(BeamType beamType)
        {
            return salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.IsApplied;
        }

        public void SetDwellTime(BeamType beamType, Time dwellTime)
        {
            ThrowIfBeamNotAvailable(beamType);
            salMicroscope.Beams[beamType].Scanning.DwellTime.ActualValue = dwellTime;
        }

        public void SetLineIntegration(BeamType beamType, int integration)
        {
            ThrowIfBeamNotAvailable(beamType);
            salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.LineIntegration.ActualValue = integration;
        }

        public void SetNumberOfFrames(BeamType beamType, uint frames)
        {
            ThrowIfBeamNotAvailable(beamType);
            // Frames are written as a NumberOfFrames filter setting on the same default data
            // source that GetNumberOfFrames reads from, with the uint cast to int.
            salMicroscope.Imaging.ImageDataSourceManager.GetDefaultImageDataSource(beamType).SetFilterSetting(FilterType.NumberOfFrames, (int)frames);
        }

        public void SetScanInterlacing(BeamType beamType, int interlace)
        {
            ThrowIfBeamNotAvailable(beamType);
            salMicroscope.Beams[beamType].Scanning.BeamScanStrategy.ScanInterlacing.ActualValue = interlace;
        }

        /// <summary>
        /// Sets the scanning mode
        /// </summary>
        public void SetScanningMode(BeamType beamType, ScanMode mode)
        {
            ThrowIfBeamNotAvailable(beamType);
            salMicroscope.Beams[beamType].Scanning.ScanMode.Mode = mode;
        }

        public void SetScanResolution(BeamType beamType, ScanResolution scanResolution)
        {
            ThrowIfBeamNotAvailable(beamType);
            salMicroscope.Beams[beamType].Scanning.Resolution = scanResolution;
        }
    }

}
