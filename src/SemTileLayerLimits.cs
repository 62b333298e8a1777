using System;
using System.ComponentModel;
using System.Configuration;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Infrastructure;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Common.Quantities;
using Maps.Common.Extensions;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.EventArgs;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Voltage = Rendario.Common.Quantities.Voltage;
using Time = Rendario.Common.Quantities.Time;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    ///     This class implements ISemTileLayerLimits
    /// </summary>
    public class SemTileLayerLimits : NotifyPropertyChanged, ISemTileLayerLimits
    {
        /// <summary>
        ///     The implemented tile layer
        /// </summary>
        private readonly ITileLayer layer;

        /// <summary>
        ///     The tile layer's acquisition parameters
        /// </summary>
        private readonly ISemAcquisitionParameters acquisitionParameters;

        /// <summary>
        ///     The microscope manager
        /// </summary>
        private readonly ISemMicroscopeManager microscopeManager;

        /// <summary>
        /// The disposed flag for this object
        /// </summary>
        private bool disposed;

        /// <summary>
        ///     Holds max value for tiles count
        /// </summary>
        // do not forget to define/changeminimul value in app.config (<add key="MaxTilesInTileSet" .../> )
        private uint tilesMax;

        /// <summary>
        ///     Contains minimum value for tile FOV
        /// </summary>
        private Length tileHfwMin;

        /// <summary>
        ///     Container for maximum value for tile FOV
        /// </summary>
        private Length tileHfwMax;

        /// <summary>
        ///     Container for <see cref="DwellTimeMaxSeconds" />
        /// </summary>
        private double dwellTimeMaxSeconds;

        /// <summary>
        ///     Container for <see cref="DwellTimeMinSeconds" />
        /// </summary>
        private double dwellTimeMinSeconds;

        /// <summary>
        ///     Container for <see cref="WorkingDistanceMax" />
        /// </summary>
        private Length workingDistanceMax;

        /// <summary>
        ///     Container for <see cref="WorkingDistanceMin" />
        /// </summary>
        private Length workingDistanceMin;

        /// <summary>
        /// Container for <see cref="HighVoltageMax" />
        /// </summary>
        private Voltage highVoltageMax;

        /// <summary>
        /// Container for <see cref="HighVoltageMin"/>
        /// </summary>
        private Voltage highVoltageMin;

        /// <summary>
        ///     Container for <see cref="LineIntegrationSupported" />
        /// </summary>
        private bool lineIntegrationSupported;

        /// <summary>
        ///     Container for <see cref="LineIntegrationMax" />
        /// </summary>
        private int lineIntegrationMax;

        /// <summary>
        ///     Container for <see cref="LineIntegrationMin" />
        /// </summary>
        private int lineIntegrationMin;

        /// <summary>
        ///     Container for <see cref="ScanInterlacingSupported" />
        /// </summary>
        private bool scanInterlacingSupported;

        /// <summary>
        ///     Container for <see cref="ScanInterlacingMax" />
        /// </summary>
        private int scanInterlacingMax;

        /// <summary>
        ///     Container for <see cref="ScanInterlacingMin" />
        /// </summary>
        private int scanInterlacingMin;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="microscopeManager"></param>
        /// <param name="acquisitionParameters"></param>
        public SemTileLayerLimits(ITileLayer layer, ISemMicroscopeManager microscopeManager, ISemAcquisitionParameters acquisitionParameters)
        {
            // The constructor stores its dependencies, reads the tile limits from the application
            // settings, subscribes to the microscope limit events and then computes the
            // beam-specific limits once.
            this.layer = layer;
            this.acquisitionParameters = acquisitionParameters;
            this.microscopeManager = microscopeManager;
            // The MaxTilesInTileSet setting is used only when it is present and non-empty;
            // otherwise the default of 10000 applies. uint.Parse throws on a value that is
            // non-numeric or negative, so a bad setting makes construction fail.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MaxTilesInTileSet"]))
            {
                TilesMax = uint.Parse(ConfigurationManager.AppSettings["MaxTilesInTileSet"]);
            }
            else
            {
                TilesMax = 10000;
            }

            // TileOverlapMinimum is parsed with the invariant culture, so a value such as "0.5"
            // reads the same under every culture.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["TileOverlapMinimum"]))
            {
                OverlapMin = double.Parse(ConfigurationManager.AppSettings["TileOverlapMinimum"], System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // The default minimum overlap is negative, so tiles may be spaced apart with a gap
                // instead of overlapping.
                OverlapMin = -10;
            }

            if (microscopeManager != null)
            {
                microscopeManager.WorkingDistanceLimitsChanged += Microscope_WorkingDistanceLimitsChanged;
                microscopeManager.HfwLimitsChanged += Microscope_HfwLimitsChanged;
                microscopeManager.DwellTimeLimitsChanged += Microscope_DwellTimeLimitsChanged;
                microscopeManager.LineIntegrationLimitsChanged += Microscope_LineIntegrationLimitsChanged;
                microscopeManager.ScanInterlacingLimitsChanged += Microscope_ScanInterlacingLimitsChanged;
                microscopeManager.HighVoltageLimitsChanged += MicroscopeManager_HighVoltageLimitsChanged;
            }
            // This must run after the event subscriptions, so the first set of limits is computed
            // from the current state. acquisitionParameters is dereferenced here and just below,
            // so it must not be null, even though Dispose checks it for null.
            UpdateBeamSpecificProperties();
            // Only BeamType changes trigger a recompute. See Layer_PropertyChanged.
            acquisitionParameters.PropertyChanged += Layer_PropertyChanged;
        }

        /// <summary>
        /// Handles changes to beam high voltage limits
        /// </summary>
        private void MicroscopeManager_HighVoltageLimitsChanged(object sender, LimitsChangeEventArgs<Voltage> e)
        {
            // Limit changes for a beam other than the one the layer currently uses are ignored.
            if (e.BeamType != this.acquisitionParameters.BeamType)
            {
                return;
            }

            var limits = e.Data;
            // The values are taken from the event data. The other limit handlers instead query the
            // manager again.
            this.HighVoltageMin = limits.Min;
            this.HighVoltageMax = limits.Max;
            // HighVoltageLimitsChanged is raised here, and also by UpdateBeamSpecificProperties
            // when the layer's beam changes.
            OnHighVoltageLimitsChanged();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return early, so each event handler is removed only once.
            if (disposed)
            {
                return;
            }

            // The flag is set before the handlers are removed, so an exception during
            // unsubscription cannot lead to a second attempt.
            disposed = true;
            if (microscopeManager != null)
            {
                microscopeManager.WorkingDistanceLimitsChanged -= Microscope_WorkingDistanceLimitsChanged;
                microscopeManager.HfwLimitsChanged -= Microscope_HfwLimitsChanged;
                microscopeManager.DwellTimeLimitsChanged -= Microscope_DwellTimeLimitsChanged;
                microscopeManager.LineIntegrationLimitsChanged -= Microscope_LineIntegrationLimitsChanged;
                microscopeManager.ScanInterlacingLimitsChanged -= Microscope_ScanInterlacingLimitsChanged;
                microscopeManager.HighVoltageLimitsChanged -= MicroscopeManager_HighVoltageLimitsChanged;
            }

            if (acquisitionParameters != null)
            {
                acquisitionParameters.PropertyChanged -= Layer_PropertyChanged;
            }
        }

        /// <summary>
        ///     Raised when the acquisition parameters on the Layer changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // we only care about beam type changes.
            if (e.PropertyName == nameof(acquisitionParameters.BeamType))
            {
                // A beam change replaces every beam-specific limit, because each beam has its own
                // ranges.
                UpdateBeamSpecificProperties();
            }
        }


        /// <summary>
        ///     Updates HFW and Working Distance properties according to the microscope manager and selected beam type
        /// </summary>
        /// <remarks>The unit of the values are stored as per project's setting, unit conversion takes place when needed</remarks>
        private void UpdateBeamSpecificProperties()
        {
            // The limits are read from the microscope only when it is connected and offers the
            // selected beam; otherwise the fixed estimates below are used.
            var beamType = acquisitionParameters.BeamType;
            if (microscopeManager != null && microscopeManager.IsConnected && microscopeManager.AvailableBeams.Contains(beamType))
            {
                // there are two API functions to do the same, however these ones returns min/max values for each beam type
                var hfwLimits = microscopeManager.GetHfwLimits(beamType);
                // The limits are converted to the Perseus Length type, which is what the
                // properties expose.
                TileHfwMin = hfwLimits.Min.ToBaseType();
                TileHfwMax = hfwLimits.Max.ToBaseType();

                var workingDistanceLimits = microscopeManager.GetWorkingDistanceLimits(beamType);
                WorkingDistanceMin = workingDistanceLimits.Min.ToBaseType();
                WorkingDistanceMax = workingDistanceLimits.Max.ToBaseType();

                var dwellTimeLimits = microscopeManager.Acquisition.GetDwellTimeLimits(beamType);
                // The explicit cast turns the Time quantity into a plain number of seconds.
                DwellTimeMinSeconds = (double)dwellTimeLimits.Min;
                DwellTimeMaxSeconds = (double)dwellTimeLimits.Max;

                var highVoltageLimits = microscopeManager.GetBeamHighVoltageLimits(beamType);
                HighVoltageMax = highVoltageLimits.Max;
                HighVoltageMin = highVoltageLimits.Min;

                if (microscopeManager.Acquisition.IsLineIntegrationSupported(beamType))
                {
                    LineIntegrationSupported = true;
                    var lineIntegrationLimits = microscopeManager.Acquisition.GetLineIntegrationLimits(beamType);
                    LineIntegrationMin = lineIntegrationLimits.Min;
                    LineIntegrationMax = lineIntegrationLimits.Max;
                }
                else
                {
                    // When line integration is unsupported, the previous min/max values are left
                    // as they are. Consumers should check LineIntegrationSupported before using
                    // them.
                    LineIntegrationSupported = false;
                }

                if (microscopeManager.Acquisition.IsScanInterlacingSupported(beamType))
                {
                    ScanInterlacingSupported = true;
                    var scanInterlacingLimits = microscopeManager.Acquisition.GetScanInterlacingLimits(beamType);
                    ScanInterlacingMin = scanInterlacingLimits.Min;
                    ScanInterlacingMax = scanInterlacingLimits.Max;
                }
                else
                {
                    // The same rule applies here: the stale interlacing min/max values are kept
                    // while the feature is unsupported.
                    ScanInterlacingSupported = false;
                }
            }
            else
            {
                // These are the fallback limits. For example, the HFW range is 0.1 µm to 10 mm,
                // the working distance is 0.5 mm to 100 mm, and the dwell time is 50 ns to 1 ms.
                HighVoltageMin = new Voltage(500);
                HighVoltageMax = new Voltage(6000);
                // there is no microscope manager, using esitmated limits
                TileHfwMin = Length.FromMicrometers(0.1);
                TileHfwMax = Length.FromMeters(0.01);

                WorkingDistanceMin = Length.FromMeters(0.0005);
                WorkingDistanceMax = Length.FromMeters(0.1);

                DwellTimeMinSeconds = 50e-9;
                DwellTimeMaxSeconds = 1e-3;

                LineIntegrationSupported = true;
                LineIntegrationMin = 1;
                LineIntegrationMax = 255;

                ScanInterlacingSupported = true;
                ScanInterlacingMin = 1;
                ScanInterlacingMax = 8;
                
            }

            // The change events are raised unconditionally, even when no value actually changed.
            OnHighVoltageLimitsChanged();
            OnTileHfwLimitsChanged();
            OnDwellTimeLimitsChanged();
            OnWorkingDistanceLimitsChanged();
            OnLineIntegrationLimitsChanged();
            OnScanInterlacingLimitsChanged();
        }

        /// <summary>
        ///     Raised when HFW limits are changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Microscope_HfwLimitsChanged(object sender, LimitsChangeEventArgs<Rendario.Common.Quantities.Length> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType)
            {
                return;
            }
            // The handler ignores e.Data and re-reads the limits from the manager for the beam.
            var limits = microscopeManager.GetHfwLimits(e.BeamType);
            TileHfwMin = limits.Min.ToBaseType();
            TileHfwMax = limits.Max.ToBaseType();
            OnTileHfwLimitsChanged();
        }

        /// <summary>
        ///     Raised when dwell time limits are changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Microscope_DwellTimeLimitsChanged(object sender, LimitsChangeEventArgs<Time> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType)
            {
                return;
            }
            
            var limits = microscopeManager.Acquisition.GetDwellTimeLimits(e.BeamType);
            DwellTimeMinSeconds = (double)limits.Min;
            DwellTimeMaxSeconds = (double)limits.Max;
            OnDwellTimeLimitsChanged();
        }

        /// <summary>
        ///     Raised when working distance limits are changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Microscope_WorkingDistanceLimitsChanged(object sender, LimitsChangeEventArgs<Rendario.Common.Quantities.Length> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType)
            {
                return;
            }
            var limits = microscopeManager.GetWorkingDistanceLimits(e.BeamType);
            WorkingDistanceMin = limits.Min.ToBaseType();
            WorkingDistanceMax = limits.Max.ToBaseType();
            OnWorkingDistanceLimitsChanged();
        }

        /// <summary>
        ///     Raised when line integration limits changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Microscope_LineIntegrationLimitsChanged(object sender, LimitsChangeEventArgs<int> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType)
            {
                return;
            }
            // Support is re-checked on every change, so the Supported flag can switch off as well
            // as on.
            if (microscopeManager.Acquisition.IsLineIntegrationSupported(e.BeamType))
            {
                LineIntegrationSupported = true;
                var limits = microscopeManager.Acquisition.GetLineIntegrationLimits(e.BeamType);
                LineIntegrationMin = limits.Min;
                LineIntegrationMax = limits.Max;
            }
            else
            {
                LineIntegrationSupported = false;
            }
            OnLineIntegrationLimitsChanged();
        }

        /// <summary>
        ///     Raised when scan interlacing limits changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Microscope_ScanInterlacingLimitsChanged(object sender, LimitsChangeEventArgs<int> e)
        {
            if (e.BeamType != acquisitionParameters.BeamType)
            {
                return;
            }
            if (microscopeManager.Acquisition.IsScanInterlacingSupported(e.BeamType))
            {
                ScanInterlacingSupported = true;
                var limits = microscopeManager.Acquisition.GetScanInterlacingLimits(e.BeamType);
                ScanInterlacingMin = limits.Min;
                ScanInterlacingMax = limits.Max;
            }
            else
            {
                ScanInterlacingSupported = false;
            }
            OnScanInterlacingLimitsChanged();
        }

        /// <summary>
        ///     Gets and sets maximum number of tiles in x or y direction of the layer
        /// </summary>
        public uint TilesMax
        {
            get { return tilesMax; }
            private set
            {
                // Setting TilesMax also notifies ColumnsMax and RowsMax, because both are derived
                // from it.
                if (tilesMax != value)
                {
                    tilesMax = value;
                    OnPropertyChanged(nameof(TilesMax));
                    OnPropertyChanged(nameof(ColumnsMax));
                    OnPropertyChanged(nameof(RowsMax));
                }
            }
        }

        /// <summary>
        ///     Gets the maximum value for Columns of the layer
        /// </summary>
        public uint ColumnsMax
        {
            // The column limit is the tile budget divided by the current rows. For example, 10000
            // tiles with 3 rows allows 3333 columns; integer division discards the remainder. Zero
            // rows would throw DivideByZeroException.
            get
            {
                // limitation to not stage-adjust for large image area.
                if (CheckBigSnapshotLimitation())
                {
                    return 1;
                }
                return TilesMax / layer.Rows;
            }
        }

        /// <summary>
        ///     Gets the minimum value for Columns of the layer
        /// </summary>
        public uint ColumnsMin
        {
            get { return 1; }
        }

        /// <summary>
        ///     Gets the maximum value for Rows of the layer
        /// </summary>
        public uint RowsMax
        {
            // The row limit is TilesMax divided by the current columns, so Rows × Columns stays
            // within TilesMax. The same divide-by-zero rule applies.
            get
            {
                // limitation to not stage-adjust for large image area.
                if (CheckBigSnapshotLimitation())
                {
                    return 1;
                }
                return TilesMax / layer.Columns;
            }
        }

        /// <summary>
        /// The check is true when the X scan resolution exceeds 16384 and the model name contains
        /// none of the exempt names; the comparison is case-insensitive. In that case the grid is
        /// limited to one row and one column. Without a microscope manager or model, no model is
        /// exempt.
        /// </summary>
        private bool CheckBigSnapshotLimitation()
        {
            int xPixelResolution, yPixelResolution;
            layer.GetScanResolution(out xPixelResolution, out yPixelResolution);
            return (xPixelResolution > 16384) &&
                   // limit does not apply to teneo
                   !(microscopeManager?.MicroscopeModel ?? string.Empty).ToLower().Contains("teneo") &&
                   // limit does not apply to volumescope
                   !(microscopeManager?.MicroscopeModel ?? string.Empty).ToLower().Contains("volumescope") &&
                   // limit does not apply to apreo
                   !(microscopeManager?.MicroscopeModel ?? string.Empty).ToLower().Contains("apreo");
        }

        /// <summary>
        ///     Gets the minimum value for Rows of the layer
        /// </summary>
        public uint RowsMin
        {
            get { return 1; }
        }

        /// <summary>
        ///     Gets the maximum value for Overlap between two adjacent tiles in a TileSet
        /// </summary>
        public double OverlapMax
        {
            // OverlapMax is a fixed fraction of 0.8, which does not come from the configuration.
            get { return 0.8; }
        }

        /// <summary>
        ///     Gets the minimim valued for Overlap between two adjacent tiles in a TileSet
        /// </summary>
        public double OverlapMin { get; private set; }

        /// <inheritdoc />
        public Length TileHfwMin
        {
            get { return tileHfwMin; }
            private set
            {
                if (tileHfwMin != value)
                {
                    tileHfwMin = value;
                    OnPropertyChanged(nameof(TileHfwMin));
                }
            }
        }

        /// <inheritdoc />
        public Length TileHfwMax
        {
            get { return tileHfwMax; }
            private set
            {
                if (tileHfwMax != value)
                {
                    tileHfwMax = value;
                    OnPropertyChanged(nameof(TileHfwMax));
                }
            }
        }

        /// <summary>
        ///     Gets the max value for DwellTime of the layer
        /// </summary>
        public double DwellTimeMaxSeconds
        {
            get { return dwellTimeMaxSeconds; }
            private set
            {
                if (dwellTimeMaxSeconds != value)
                {
                    dwellTimeMaxSeconds = value;
                    OnPropertyChanged(nameof(DwellTimeMaxSeconds));
                }
            }
        }

        /// <summary>
        ///     Gets the minimum value for DwellTime of the layer
        /// </summary>
        public double DwellTimeMinSeconds
        {
            get { return dwellTimeMinSeconds; }
            private set
            {
                if (dwellTimeMinSeconds != value)
                {
                    dwellTimeMinSeconds = value;
                    OnPropertyChanged(nameof(DwellTimeMinSeconds));
                }
            }
        }

        /// <summary>
        ///     Gets the maximum value for working distance of the project
        /// </summary>
        public Length WorkingDistanceMax
        {
            get { return workingDistanceMax; }
            private set
            {
                if (workingDistanceMax != value)
                {
                    workingDistanceMax = value;
                    OnPropertyChanged(nameof(WorkingDistanceMax));
                }
            }
        }

        /// <summary>
        ///     Gets the minimum value for working distance of the project
        /// </summary>
        public Length WorkingDistanceMin
        {
            get { return workingDistanceMin; }
            private set
            {
                if (workingDistanceMin != value)
                {
                    workingDistanceMin = value;
                    OnPropertyChanged(nameof(WorkingDistanceMin));
                }
            }
        }

        /// <summary>
        /// Gets the max value for HighVoltage of the project
        /// </summary>
        public Voltage HighVoltageMax
        {
            get { return highVoltageMax; }
            private set
            {
                if (highVoltageMax != value)
                {
                    highVoltageMax = value;
                    OnPropertyChanged(nameof(HighVoltageMax));
                }
            }
        }

        /// <summary>
        /// Gets the min value for HighVoltage of the project
        /// </summary>
        public Voltage HighVoltageMin
        {
            get { return highVoltageMin; }
            private set
            {
                if (highVoltageMin != value)
                {
                    highVoltageMin = value;
                    OnPropertyChanged(nameof(HighVoltageMin));
                }
            }
        }

        /// <summary>
        ///     Gets a value that indicates if line integration is supported
        /// </summary>
        public bool LineIntegrationSupported
        {
            get { return lineIntegrationSupported; }
            private set
            {
                if (lineIntegrationSupported != value)
                {
                    lineIntegrationSupported = value;
                    OnPropertyChanged(nameof(LineIntegrationSupported));
                }
            }
        }

        /// <summary>
        ///     Gets the max value for line integration of the layer
        /// </summary>
        public int LineIntegrationMax
        {
            get { return lineIntegrationMax; }
            private set
            {
                if (lineIntegrationMax != value)
                {
                    lineIntegrationMax = value;
                    OnPropertyChanged(nameof(LineIntegrationMax));
                }
            }
        }

        /// <summary>
        ///     Gets the minimum value for line integration of the layer
        /// </summary>
        public int LineIntegrationMin
        {
            get { return lineIntegrationMin; }
            private set
            {
                if (lineIntegrationMin != value)
                {
                    lineIntegrationMin = value;
                    OnPropertyChanged(nameof(LineIntegrationMin));
                }
            }
        }

        /// <summary>
        ///     Gets a value that indicates if scan interlacing is supported
        /// </summary>
        public bool ScanInterlacingSupported
        {
            get { return scanInterlacingSupported; }
            private set
            {
                if (scanInterlacingSupported != value)
                {
                    scanInterlacingSupported = value;
                    OnPropertyChanged(nameof(ScanInterlacingSupported));
                }
            }
        }

        /// <summary>
        ///     Gets the max value for scan interlacing of the layer
        /// </summary>
        public int ScanInterlacingMax
        {
            get { return scanInterlacingMax; }
            private set
            {
                if (scanInterlacingMax != value)
                {
                    scanInterlacingMax = value;
                    OnPropertyChanged(nameof(ScanInterlacingMax));
                }
            }
        }

        /// <summary>
        ///     Gets the minimum value for scan interlacing of the layer
        /// </summary>
        public int ScanInterlacingMin
        {
            get { return scanInterlacingMin; }
            private set
            {
                if (scanInterlacingMin != value)
                {
                    scanInterlacingMin = value;
                    OnPropertyChanged(nameof(ScanInterlacingMin));
                }
            }
        }

        /// <summary>
        ///     Gets the maximum value for origin of the project
        /// </summary>
        public Length OriginMax
        {
            // The origin limits are fixed constants that do not depend on the microscope. X/Y span
            // ±90 mm, rotation spans ±600°, tilt spans -10° to 60°, and Z spans 0 to 40 mm.
            get { return Length.FromMeters(0.09);}
        }

        /// <summary>
        ///     Gets the miminum value for origin of the project
        /// </summary>
        public Length OriginMin
        {
            get { return Length.FromMeters(-0.09); }
        }

        /// <summary>
        ///     Gets the maximum value for origin r of the project
        /// </summary>
        public Angle OriginRMax
        {
            get { return Angle.FromDegrees(600); }
        }

        /// <summary>
        ///     Gets the minimum value for origin r of the project
        /// </summary>
        public Angle OriginRMin
        {
            get { return Angle.FromDegrees(-600); }
        }

        /// <summary>
        ///     Gets the maximum value for origin tilt of the project
        /// </summary>
        public Angle OriginTiltMax
        {
            get { return Angle.FromDegrees(60); }
        }

        /// <summary>
        ///     Gets the minimum value for origin tilt of the project
        /// </summary>
        public Angle OriginTiltMin
        {
            get { return Angle.FromDegrees(-10); }
        }
        /// <summary>
        ///     Gets the maximum value for origin z of the project
        /// </summary>
        public Length OriginZMax
        {
            get { return Length.FromMeters(0.04); }
        }

        /// <summary>
        ///     Gets the minimum value for origin z of the project
        /// </summary>
        public Length OriginZMin
        {
            get { return Length.FromMeters(0); }
        }

        /// <summary>
        ///     Gets the mimimum value for frames within each tile
        /// </summary>
        public uint NumberOfFramesMin
        {
            get { return 1; }
        }

        /// <summary>
        ///     Gets the max value for frames within each tile
        /// </summary>
        public uint NumberOfFramesMax
        {
            get { return 256; }
        }

        /// <inheritdoc />
        public event EventHandler TileHfwLimitsChanged;

        /// <inheritdoc />
        public event EventHandler ColumnsLimitsChanged;

        /// <inheritdoc />
        public event EventHandler RowsLimitsChanged;

        /// <inheritdoc />
        public event EventHandler OriginLimitsChanged;

        /// <inheritdoc />
        public event EventHandler OriginZLimitsChanged;

        /// <inheritdoc />
        public event EventHandler OriginRLimitsChanged;

        /// <inheritdoc />
        public event EventHandler OriginTiltLimitsChanged;

        /// <inheritdoc />
        public event EventHandler DwellTimeLimitsChanged;

        /// <inheritdoc />
        public event EventHandler WorkingDistanceLimitsChanged;

        /// <inheritdoc />
        public event EventHandler LineIntegrationLimitsChanged;

        /// <inheritdoc />
        public event EventHandler ScanInterlacingLimitsChanged;

        /// <inheritdoc />
        public event EventHandler HighVoltageLimitsChanged;

        /// <summary>
        /// Raises <see cref="TileHfwLimitsChanged"/> event
        /// </summary>
        private void OnTileHfwLimitsChanged()
        {
            TileHfwLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises <see cref="HighVoltageLimitsChanged"/> event
        /// </summary>
        private void OnHighVoltageLimitsChanged()
        {
            HighVoltageLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="ColumnsLimitsChanged" /> event
        /// </summary>
        private void OnColumnsLimitsChanged()
        {
            ColumnsLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="RowsLimitsChanged" />
        /// </summary>
        private void OnRowsLimitsChanged()
        {
            RowsLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="OriginLimitsChanged" />
        /// </summary>
        private void OnOriginLimitsChanged()
        {
            OriginLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="OriginZLimitsChanged" />
        /// </summary>
        private void OnOriginZLimitsChanged()
        {
            OriginZLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="OriginRLimitsChanged" />
        /// </summary>
        private void OnOriginRLimitsChanged()
        {
            OriginRLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="OriginTiltLimitsChanged" />
        /// </summary>
        private void OnOriginTiltLimitsChanged()
        {
            OriginTiltLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="DwellTimeLimitsChanged" />
        /// </summary>
        private void OnDwellTimeLimitsChanged()
        {
            DwellTimeLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="WorkingDistanceLimitsChanged" />
        /// </summary>
        private void OnWorkingDistanceLimitsChanged()
        {
            WorkingDistanceLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raises <see cref="LineIntegrationLimitsChanged" />
        /// </summary>
        private void OnLineIntegrationLimitsChanged()
        {
            LineIntegrationLimitsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Raised <see cref="ScanInterlacingLimitsChanged" />
        /// </summary>
        private void OnScanInterlacingLimitsChanged()
        {
            ScanInterlacingLimitsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
