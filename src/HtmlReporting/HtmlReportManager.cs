using Rendario.Applications.SAL.InstrumentServices;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.ProjectManagement;
using Plugin.SEM.Datastructures.Enums;
using Plugin.SEM.HtmlReportCreator;
using Plugin.SEM.HtmlReportCreator.Datastructure;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Interfaces.Enums;
using Plugin.SEM.Model.Project;
using Plugin.SEM.Model.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Length = Rendario.Types.Length;
using Ampere = Rendario.Types.Ampere;
using AmpereUnit = Rendario.Types.AmpereUnit;
using Dwell = Rendario.Types.Dwell;
using Detector = Rendario.Applications.SAL.Detector;
using AdornedImage = Rendario.Imaging.AdornedImage;
using ImageIO = Common.SimpleImageProcessing.ImageIO;
using MetaData = Common.SimpleImageProcessing.MetaData;
using TileInfo = Plugin.SEM.Interfaces.DataStructures.TileInfo;
using Maps.Common.Extensions;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting
{
    /// <summary>
    /// Class that is responsible for creating html report of the currently opened project. This html report will then be used for the email
    /// being send when project acquisition ends and by the application to generate project statistics.
    /// </summary>
    public class HtmlReportManager : IDisposable
    {
        #region Private fields
        private static readonly string Various = "various";

        private static readonly string ProjectImageFilename = "ProjectHistoryScreenshot.png";

        private static readonly string HtmlPreviewRelativePath = @"html_preview\preview.html";

        private static readonly string HtmlEmailReportRelativePath = @"html_email_report\report.html";

        private static readonly string HtmlPreviewHeading = "Volumescope | Project Preview";

        private static readonly string HtmlEmailReportHeading = "Volumescope | Project Report";

        private static readonly string HtmlReportRelativePath = @"html_preview\preview.html";
        private static readonly object locker = new object();
        private readonly IApplicationService applicationService;

        private readonly IConfigurationProvider configurationProvider;

        private readonly ILayersManagerService layersManagerService;

        private readonly IImageDataService imageDataService;

        private readonly ISemProjectHelper semProjectHelper;

        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
        private readonly ISemMicroscopeManager microscope;
        private readonly SpaceEstimator spaceEstimator;

        private RateLimiter limiter;

        private bool disposed;

        private CancellationTokenSource projectCancellationTokenSource = new CancellationTokenSource();

        private object cancelLock = new object();

        private CancellationTokenSource tilesetCancellationTokenSource = new CancellationTokenSource();
        #endregion

        private enum ReportType
        {
            Preview,
            EmailReport
        }

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="HtmlReportManager"/> class.
        /// </summary>
        /// <param name="applicationService">Instance of IApplicationService.</param>
        /// <param name="configurationProvider">Instance of IConfigurationProvider.</param>
        /// <param name="layersManagerService">Instance of ILayersManagerService.</param>
        /// <param name="imageDataService">Instance of IImageDataService.</param>
        /// <param name="tileLayerDataCache">Instance of ILayerDataCache<SemAcquisitionParameters>.</param>
        /// <param name="semProjectHelper">Instance of ISemProjectHelper.</param>
        /// <param name="microscope">Instance of the <see cref="ISemMicroscopeManager"/></param>
        public HtmlReportManager(IApplicationService applicationService, IConfigurationProvider configurationProvider, ILayersManagerService layersManagerService, IImageDataService imageDataService, ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ISemProjectHelper semProjectHelper, ISemMicroscopeManager microscope, SpaceEstimator spaceEstimator)
        {
            this.applicationService = applicationService;
            this.configurationProvider = configurationProvider;
            this.layersManagerService = layersManagerService;
            this.imageDataService = imageDataService;
            this.tileLayerDataCache = tileLayerDataCache;
            this.semProjectHelper = semProjectHelper;
            this.microscope = microscope;
            this.spaceEstimator = spaceEstimator;
            // Saves of the current project are throttled to at most one preview rebuild per ten
            // minutes.
            this.limiter = new RateLimiter(TimeSpan.FromMinutes(10), "CurrentProjectHasBeenSaved", applicationService);

            this.limiter.Elapsed += this.Limiter_Elapsed;
            // Rebuilding on project switch and on close captures the outgoing project while it is
            // still the current one.
            this.applicationService.CurrentProjectChanging += this.ApplicationService_CurrentProjectChanging;
            this.applicationService.Closing += this.ApplicationService_Closing;
        }
        #endregion

        #region Private methods

        void ApplicationService_Closing(object sender, EventArgs e)
        {
            this.CreateReportIfPossible();
        }

        void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            this.CreateReportIfPossible();
        }

        void Limiter_Elapsed(object sender, EventArgs e)
        {
            this.CreateReportIfPossible();
        }

        /// <summary>
        /// Creates and saves a report in the default location only if the current project is not null.
        /// </summary>
        private void CreateReportIfPossible()
        {
            if (this.applicationService.CurrentProject != null)
            {
                // The lock object is static, so preview and e-mail reports from every instance are
                // written one at a time and never interleave on the same files.
                lock (locker)
                {
                    this.CreateHtmlReport(ReportType.Preview);
                }
            }
        }
        #endregion Private methods
        #region Public methods

        /// <summary>
        /// Creates a report that will be send as part of the email when project acquisition ends.
        /// </summary>
        /// <param name="allPassed">Bool that tells if all scheduled jobs have passed.</param>
        /// <param name="errorMessage">Message that tells why the job failed. If one failed.</param>
        /// <returns>Path to the folder where the report html file has been created.</returns>
        public string CreateHtmlEmailReport(bool allPassed, string errorMessage)
        {
            lock (locker)
            {
                // A passing run drops any error message, so the status section always reads as
                // passed for it.
                return this.CreateHtmlReport(ReportType.EmailReport, allPassed ? null : errorMessage);
            }
        }

        /// <summary>
        /// Gets the path to the html file that contains the latest statistics about the currently opened project.
        /// </summary>
        /// <returns>Full path to the html file that shows the statistics.</returns>
        public string GetPathToHtmlReportFile()
        {
            return this.GetPathToHtmlReportFile(this.applicationService.CurrentProject);
        }

        /// <summary>
        /// Gets the path to the html file that contains the latest statistics about the currently opened project.
        /// </summary>
        /// <param name="projectInfo">Project whos html file is requested.</param>
        /// <returns>Full path to the html file that shows the statistics.</returns>
        public string GetPathToHtmlReportFile(IProjectInfo projectInfo)
        {
            DataStorageSettings projectStorageSettings = new DataStorageSettings(this.applicationService, this.configurationProvider, this.layersManagerService, this.imageDataService, projectInfo);
            return Path.Combine(projectStorageSettings.PluginDataStoragePath, HtmlReportRelativePath);
        }
        #endregion Public methods

        #region Method to create html report
        /// <summary>
        /// Creates a report in the given location.
        /// </summary>
        /// <param name="reportType">Type of the report being created.</param>
        /// <param name="errorMessage">Message that tells why the job failed, if a job failed.</param>
        /// <returns>Path to the folder where the report html file has been created.</returns>
        private string CreateHtmlReport(ReportType reportType, string errorMessage = null)
        {
            IProject project = this.applicationService.CurrentProject;

            // Without an open project, nothing is written and an empty path is returned.
            if (project == null)
            {
                return string.Empty;
            }

            string relativePath;
            string heading;
            bool forEmailReport = false;
            bool createSubdirectories = false;

            switch (reportType)
            {
                case ReportType.Preview:
                    relativePath = HtmlPreviewRelativePath;
                    heading = HtmlPreviewHeading;
                    forEmailReport = false;
                    createSubdirectories = true;
                    break;
                case ReportType.EmailReport:
                    relativePath = HtmlEmailReportRelativePath;
                    heading = HtmlEmailReportHeading;
                    forEmailReport = true;
                    createSubdirectories = true;
                    break;
                default:
                    return string.Empty;
            }

            DataStorageSettings projectStorageSettings = new DataStorageSettings(this.applicationService, this.configurationProvider, this.layersManagerService, this.imageDataService, project);
            string path = Path.Combine(projectStorageSettings.PluginDataStoragePath, relativePath);

            // *** Sections creation. ***
            List<string> tileLayerDetectorsNames = new List<string>();
            List<Length> tileLayerWorkingDistances = new List<Length>();

            // The main section holds the optional job status followed by one subsection per tile
            // set.
            HtmlSection sectionMain = new HtmlSection(null, HtmlSectionInnerLayout.MultiRow, "lighter", 2);

            if (forEmailReport)
            {
                // Only the e-mail report carries the job status block.
                HtmlSection sectionProjectStatus = this.CreateStatusHtmlSection(errorMessage);
                sectionMain.AddElement(sectionProjectStatus);
            }

            HtmlSection sectionTileLayers = new HtmlSection("Tile Sets Overview", HtmlSectionInnerLayout.MultiRow);
            // The layer list is copied first, so enumeration works on a fixed snapshot while
            // sections are built.
            foreach (var layer in this.layersManagerService.GetAllLayers().ToList())
            {
                if (layer is Maps.Plugins.Interfaces.ITileLayer tileLayer)
                {
                    HtmlSection sectionTileLayer = this.CreateTilesetHtmlSection(tileLayer, projectStorageSettings, tileLayerDetectorsNames, tileLayerWorkingDistances, createSubdirectories);
                    sectionTileLayers.AddElement(sectionTileLayer);
                }
            }
            sectionMain.AddElement(sectionTileLayers);

            HtmlSection sectionBottomWrapper = new HtmlSection(null, HtmlSectionInnerLayout.MultiRow, "darker", 1);
            Task<HtmlSection> projectSectionTask = this.CreateProjectHtmlSection(project, createSubdirectories);
            // This blocks until the project section is built. The estimator await inside uses
            // ConfigureAwait(false), so its continuation does not need the calling thread's
            // synchronization context to complete.
            sectionBottomWrapper.AddElement(projectSectionTask.GetAwaiter().GetResult());

            HtmlSection sectionMicroscopeInfo = this.CreateMicroscopeHtmlSection(tileLayerDetectorsNames, tileLayerWorkingDistances);
            sectionBottomWrapper.AddElement(sectionMicroscopeInfo);

            // *** Html report creation. ***
            HtmlReport report = new HtmlReport(project.DisplayName, heading);
            // The project and microscope block is added before the main block, so it appears first
            // in the report.
            report.AddElement(sectionBottomWrapper);
            report.AddElement(sectionMain);
            HtmlReportCreator.CreateReport(report, path, createSubdirectories);

            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Creates a project <see cref="HtmlSection"/>, with information about the project and a screenshot of the currently opened EM project. 
        /// </summary>
        /// <param name="project">Instance of the project we want to create an <see cref="HtmlSection"/> for.</param>
        /// <param name="createSubdirectories">Bool indicating if we want to create directories for the api mapping files.</param>
        /// <returns>An <see cref="HtmlSection"/> with project information, and a screenshot.</returns>
        private async Task<HtmlSection> CreateProjectHtmlSection(IProject project, bool createSubdirectories)
        {
            // Any size estimation still running from an earlier report is cancelled before a new
            // one starts, so only the latest report waits for an estimate.
            this.CancelDiskEstimation();
            HtmlSection sectionProjectInfo = new HtmlSection("Project", HtmlSectionInnerLayout.MultiRow);

            long projectDataSize = 0;
            IHtmlElement projectPath = null;
            if (Directory.Exists(project.FileSystemLocation))
            {
                projectDataSize = await this.spaceEstimator.EstimateProjectDataSize(project, this.layersManagerService.GetAllLayers().OfType<Maps.Plugins.Interfaces.ITileLayer>().ToList(), this.projectCancellationTokenSource.Token).ConfigureAwait(false);
                projectPath = new HtmlLink("file://" + project.FileSystemLocation, project.FileSystemLocation);
            }
            else
            {
                projectPath = HtmlText.NA;
            }

            // The byte count is shown in binary gigabytes with two decimals. For example,
            // 5368709120 bytes gives "5.00 GB". When the project folder does not exist, the size
            // stays 0 and shows "0.00 GB".
            string projectSizeInfo = (projectDataSize / Math.Pow(1024, 3)).ToString("F") + " GB";

            HtmlText projectTimeInfo = this.semProjectHelper.SemProjectSettings.JobTime.HasValue ?
                                       new HtmlText(this.semProjectHelper.SemProjectSettings.JobTime.Value.ToString("g")) :
                                       HtmlText.NA;

            HtmlDataGrid sectionProjectInfoGrid = new HtmlDataGrid
            {
                { "Name", project.DisplayName },
                { "Description", project.Description },
                { "Job time", projectTimeInfo },
                { "Data size", projectSizeInfo },
                { "Path", projectPath },
            };
            sectionProjectInfo.AddElement(sectionProjectInfoGrid);
            sectionProjectInfo.AddElement(new HtmlImage(Path.Combine(project.FileSystemLocation, ProjectImageFilename), createSubdirectories));

            return sectionProjectInfo;
        }

        private void CancelDiskEstimation()
        {
            // The cancel-dispose-replace sequence runs under its own lock, so two callers never
            // cancel or dispose the same source twice.
            lock (this.cancelLock)
            {
                this.projectCancellationTokenSource.Cancel();
                this.projectCancellationTokenSource.Dispose();
                this.projectCancellationTokenSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Creates an <see cref="HtmlSection"/> with information about the software versions.
        /// </summary>
        /// <param name="tileLayerDetectorsNames">List of detector names from all tile sets.</param>
        /// <param name="tileLayerWorkingDistances">List of working distances from all tile sets.</param>
        /// <returns>An <see cref="HtmlSection"/> with information about the software.</returns>
        private HtmlSection CreateMicroscopeHtmlSection(List<string> tileLayerDetectorsNames, List<Length> tileLayerWorkingDistances)
        {
            // Without a microscope connection, an untitled empty section is returned so the report
            // layout stays the same.
            if (!SDB.IsMicroscopeAvailable())
            {
                return new HtmlSection(null, HtmlSectionInnerLayout.MultiRow);
            }

            IInstrumentInfo microscopeInfo = SDB.Microscope.InstrumentServices.InstrumentInfo;

            HtmlSection sectionMicroscopeInfo = new HtmlSection($"{microscopeInfo.SystemType} Microscope", HtmlSectionInnerLayout.MultiRow);

            HtmlDataGrid sectionMicroscopeInfoGrid = new HtmlDataGrid
            {
                { "Platform version", microscopeInfo.InstrumentServerVersion },
                { "Maps version", this.applicationService.Version },
            };
            sectionMicroscopeInfo.AddElement(sectionMicroscopeInfoGrid);


            return sectionMicroscopeInfo;
        }

        /// <summary>
        /// Creates an <see cref="HtmlSection"/> of the job status if no error message is given, job status with the final error message if an error message is given.
        /// </summary>
        /// <param name="errorMessage">The message that caused the job to fail.</param>
        /// <returns>An <see cref="HtmlSection"/> showing the job status, otherwise if no error message is given and an <see cref="HtmlSection"/> with a job status and a final error message.</returns>
        private HtmlSection CreateStatusHtmlSection(string errorMessage)
        {
            // A null or empty message means every job passed. Any other text marks the job as
            // failed and is shown as the error.
            bool jobFailed = !string.IsNullOrEmpty(errorMessage);

#pragma warning disable CA1305 // Specify IFormatProvider
            HtmlSection sectionProjectStatus = new HtmlSection("Job status", null, null, null, new XAttribute("style", "margin-bottom: 3em;"));
            sectionProjectStatus.AddElement(new HtmlDataGrid
            {
                { "Status", jobFailed ? "An error occurred" : "All scheduled jobs passed" },
                { "Error message", jobFailed ? new HtmlText(errorMessage) : HtmlText.NA },
                { "Timestamp", new HtmlText(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")) }
            });
#pragma warning restore CA1305 // Specify IFormatProvider

            return sectionProjectStatus;
        }

        /// <summary>
        /// Creates an <see cref="HtmlSection"/> with information about the tileset, but also about the whole project.
        /// </summary>
        /// <param name="tileLayer">Tile layer which the new section is being created for.</param>
        /// <param name="projectStorageSettings"><see cref="DataStorageSettings"/> to be used for reading the project, i.e. the file system structure of the project.</param>
        /// <param name="tileLayerDetectorsNames">List of detector names from all projects. Will be used to create information about the detector used for this project.</param>
        /// <param name="tileLayerWorkingDistances">List of working distances from all projects. Will be used to create information about the working distance in this project.</param>
        /// <param name="createSubdirectories">Bool indicating if we want to create directories for the api mapping files.</param>
        /// <returns>An HtmlSection with a screenshot of the last tile and other information about the tileset.</returns>
        private HtmlSection CreateTilesetHtmlSection(Maps.Plugins.Interfaces.ITileLayer tileLayer, DataStorageSettings projectStorageSettings, List<string> tileLayerDetectorsNames, List<Length> tileLayerWorkingDistances, bool createSubdirectories)
        {
            // Each tile set cancels whatever estimation the previous tile set started and gets a
            // fresh token.
            this.tilesetCancellationTokenSource.Cancel();
            this.tilesetCancellationTokenSource.Dispose();
            this.tilesetCancellationTokenSource = new CancellationTokenSource();

#pragma warning disable CA1305 // Specify IFormatProvider
            HtmlSection sectionTileLayer = new HtmlSection(tileLayer.DisplayName, HtmlSectionInnerLayout.SingleColumn, null, null, new XAttribute("style", "margin-top: 1.5em;"));

            IHtmlElement pathToFolderHtml = null;
            string pathToVsDataFolder = projectStorageSettings.GetTilesetPluginDataDirPath(tileLayer);
            if (Directory.Exists(pathToVsDataFolder))
            {
                pathToFolderHtml = new HtmlLink("file://" + pathToVsDataFolder, pathToVsDataFolder);
            }
            else
            {
                pathToFolderHtml = HtmlText.NA;
            }


            long tileDataSize = 0;
            if (Directory.Exists(pathToVsDataFolder))
            {
                tileDataSize = this.spaceEstimator.EstimateDataSize(tileLayer, this.tilesetCancellationTokenSource.Token).GetAwaiter().GetResult().Total;
            }
            string tileSizeInfo = (tileDataSize / Math.Pow(1024, 3)).ToString("F") + " GB";

            SemAcquisitionParameters parameters = this.GetAcquisitionParameters(tileLayer);
            EnergyInfo energyLevel0 = new EnergyInfo
            {
                EnergyIndex = parameters?.MeaSettings.ReferenceEnergyIndex ?? 0
            };

            int cut = 0;
            if (tileLayer.PlaneInfos.Any())
            {
                if (parameters?.MeaSettings.NumberOfUsedEnergyLevels >= 1)
                {
                    // Plane keys count energy levels within each cut, so the lowest key divided by
                    // the level count gives the first cut index. For example, lowest key 6 with 3
                    // levels gives cut 2. The check for at least one level keeps the division away
                    // from zero. A layer without planes or parameters keeps cut 0.
                    cut = tileLayer.PlaneInfos.Keys.Min() / parameters.MeaSettings.NumberOfUsedEnergyLevels;
                }
            }
            // This addresses the tile at grid position 0,0 of that cut at the reference energy.
            // Its mini image is used both as a fallback picture and as the source of vacuum and
            // working-distance metadata.
            TileInfo tile = new TileInfo
            {
                CutIndex = cut,
                EnergyInfo = energyLevel0,
                TileIndex = new Pair<int>(0, 0),
                TilesetGuid = tileLayer.Guid
            };

            string overviewFolder = projectStorageSettings.GetTilesetSubDirPath(tileLayer, TilesetSubDirs.OverviewImageDir);
            // The overview image name is built with line averaging 1 and frame averaging 0. It
            // must match the name used when the overview is written, otherwise the overview is
            // treated as absent.
            string pathToOverviewImage = Path.Combine(overviewFolder, DataStorageSettings.GetOverviewImageFilename(lineAveraging: 1, frameAveraging: 0));
            string pathToLastTileMini = projectStorageSettings.GetFinalTileImageMiniPath(tile, 0);

            bool exists = File.Exists(pathToLastTileMini);
            bool existsOverview = File.Exists(pathToOverviewImage);

            HtmlReportVolumeInfo volumeInfo = this.GenerateVolumeInfo(tileLayer, 1, 1);
            // The two lists are shared across all tile sets of the report. Each tile set appends
            // its detector and working distance for the microscope section built afterwards.
            HtmlReportConditionsInfo conditionsInfo = this.GenerateConditionsInfo(tileLayer, pathToLastTileMini, ref tileLayerDetectorsNames, ref tileLayerWorkingDistances);
            HtmlReportScanningInfo scanningInfo = this.GenerateScanningInfo(tileLayer, 1, 1);

            HtmlDataGrid sectionTileLayerGrid = new HtmlDataGrid(null, new XAttribute("style", "width: 60%;"))
            {
                { "Tiles X/Y", volumeInfo.TileCountXY },
                { "Tiles overlap", volumeInfo.TilesOverlap },
                { "Total FW", volumeInfo.TotalFW },
                { "Total depth", volumeInfo.TotalDepth },
                { "Pixel size X/Y/Z", volumeInfo.PixelSize },
                { "Physical slice thickness", volumeInfo.SliceThickness },
                { "Slices", volumeInfo.NumberOfSlices },
                { "MED", volumeInfo.MultipleEnergiesUsed },
                { "Optical depths", volumeInfo.OpticalDepths },
                { "Energy", volumeInfo.Energies },
                { "Electron dose", volumeInfo.ElectronDose },
                HtmlDataGrid.Separator,
                { "Beam current", conditionsInfo.BeamCurrent },
                { "Dwell", conditionsInfo.DwellTime },
                { "Vacuum mode", conditionsInfo.Vacuum },
                { "Detector", conditionsInfo.Detector },
                { "Working distance", conditionsInfo.WorkingDistance },
                HtmlDataGrid.Separator,
                { "Line integration", scanningInfo.LineIntegration },
                { "Frame integration", scanningInfo.FrameIntegration },
                { "Tile resolution X/Y", scanningInfo.TileResolution },
                { "Tile frame time", scanningInfo.FrameTime },
                { "Acquisition time per slice", scanningInfo.SliceTime },
                { "Pixel color depth", scanningInfo.ColorDepth },
                HtmlDataGrid.Separator,
                { "Data size", tileSizeInfo },
                { "Path", pathToFolderHtml }
            };
            
            sectionTileLayer.AddElement(sectionTileLayerGrid);

            if (exists || existsOverview)
            {
                string imagePath = null;
                // The overview image is preferred. Only when it is missing is the last-tile mini
                // image loaded and saved as a JPEG in the temp folder, named after the tile set.
                // Tile sets with the same display name therefore share one temp file.
                if (!existsOverview)
                {
                    AdornedImage image = ImageIO.Load(pathToLastTileMini);

                    string tempImagePath = Path.Combine(Path.GetTempPath(), tileLayer.DisplayName + ".jpg");
                    ImageIO.Save(image, tempImagePath);

                    imagePath = tempImagePath;
                }
                else
                {
                    imagePath = pathToOverviewImage;
                }

                sectionTileLayer.AddElement(new HtmlImage(imagePath, createSubdirectories, new XAttribute("style", "width: 40%; height: 40%;")));
            }

            return sectionTileLayer;
        }

        /// <summary>
        /// Generates an object containing information about tile <see cref="Maps.Plugins.Interfaces.ITileLayer"/>, like field widths and overlaps.
        /// </summary>
        /// <param name="tileLayer">The tileLayer we want to create information about.</param>
        /// <param name="lineAveraging">number of line averaging on acquisition</param>
        /// <param name="frameAveraging">number of frame averaging on acquisition</param>
        /// <returns>A <see cref="HtmlReportVolumeInfo"/> containing tileset information.</returns>
        private HtmlReportVolumeInfo GenerateVolumeInfo(Maps.Plugins.Interfaces.ITileLayer tileLayer, int lineAveraging, int frameAveraging)
        {
            Length pixelSizeX = tileLayer.TileHfw.ToRendarioType() / tileLayer.TilePixelWidth;
            Length pixelSizeY = tileLayer.TileVfw.ToRendarioType() / tileLayer.TilePixelHeight;
            Length sliceThickness = tileLayer.PlaneSpacing.ToRendarioType();

            HashSet<Rendario.Applications.Perseus.Base.Types.Length> uniqueDepths = new HashSet<Rendario.Applications.Perseus.Base.Types.Length>();
            tileLayer.PlaneInfos.Values.ToList().ForEach(p => uniqueDepths.Add(p.PlaneDepth.ToBaseType()));

            var energyLevels = this.GetEnergyLevels(tileLayer);
            // An empty energy-level array counts as a single level, so later divisions and
            // multiplications stay meaningful.
            int med = energyLevels.Length != 0 ? energyLevels.Length : 1;
            // Each physical slice appears once per energy level at distinct depths, so dividing by
            // the level count gives slices. For example, 12 unique depths with 3 levels gives 4
            // slices. med is never 0, so the division is always defined.
            int numberOfSlices = uniqueDepths.Count / med;

            SemAcquisitionParameters acquisitionParameters = this.GetAcquisitionParameters(tileLayer);

            var beamCurrents = this.GetBeamCurrents(tileLayer);
            Ampere beamCurrentSum = Ampere.Empty;
            int numCurrents = 0;
            beamCurrents.ForEach(bc =>
            {
                if (bc != null)
                {
                    beamCurrentSum += bc;
                    numCurrents++;
                }
                else if (this.microscope != null)
                {
                    beamCurrentSum += new Ampere(this.microscope.GetBeamCurrent(acquisitionParameters.BeamType),
                                                    AmpereUnit.Ampere);
                    numCurrents++;
                }
            });
            // This averages only the currents that were actually obtained. A null entry is
            // replaced by a live microscope reading when a microscope manager exists, and is
            // otherwise left out of both the sum and the count. With no currents at all, the
            // result is Ampere.Empty rather than a division by zero.
            Ampere currentBeamCurrent = numCurrents > 0 ?
                                                 beamCurrentSum / numCurrents :
                                                 Ampere.Empty;

            HtmlReportVolumeInfo info = new HtmlReportVolumeInfo
            {
                TileCountXY = new HtmlText(tileLayer.Columns.ToString() + " × " + tileLayer.Rows.ToString()),
                TilesOverlap = new HtmlText($"{tileLayer.HorizontalOverlap * 100} % × {tileLayer.VerticalOverlap * 100} %"),
                TotalFW = new HtmlText(tileLayer.TotalHfw.ToRendarioType().ToString("F4") + " × " + tileLayer.TotalVfw.ToRendarioType().ToString("F4")),
                TotalDepth = new HtmlText(Convert.ToString(numberOfSlices * sliceThickness)),
                PixelSize = new HtmlText(pixelSizeX.ToString("F4") + " × " + pixelSizeY.ToString("F4") + " × " + (sliceThickness > Length.Zero ? new HtmlText(sliceThickness.ToString("F4")) : HtmlText.NA)),
                SliceThickness = numberOfSlices > 0 ? new HtmlText(new Length(this.semProjectHelper.SemProjectSettings.VsJobSettings.SliceThickness).ToString()) : HtmlText.NA,
                NumberOfSlices = new HtmlText(numberOfSlices.ToString()),
            };

            Dwell dwell = null;
            if (acquisitionParameters != null)
            {
                info.MultipleEnergiesUsed = (acquisitionParameters.CurrentJobType == JobType.Mea) ?
                                            new HtmlText("yes") :
                                            new HtmlText("no");
                dwell = acquisitionParameters.DwellTime;
            }
            else
            {
                info.MultipleEnergiesUsed = HtmlText.NA;
            }

            info.OpticalDepths = new HtmlText(string.Join(", ", energyLevels.Select(e => e.Depth)));
            info.Energies = new HtmlText(string.Join(", ", energyLevels.Select(e => (e.BeamHighVoltage / 1000).RawValue.ToString("F4") + " keV")));

            // The pixel's sides in nanometres; their product is the pixel area used as the dose
            // denominator.
            double pixelSizeXInNanometers = 1E9 * pixelSizeX.RawValue;
            double pixelSizeYInNanometers = 1E9 * pixelSizeY.RawValue;

            info.ElectronDose = HtmlText.NA;
            if (dwell != null)
            {
                // The dose is the number of electrons per pixel area: charge (current × dwell ×
                // number of passes) divided by the elementary charge and by the pixel area. The
                // 1E9 factor turns the raw pixel lengths into nanometres to match the e/nm² label.
                // For example, with 10 nm × 10 nm pixels, 1E-10 A, 1E-6 s dwell and one energy
                // level: 1E-16 C / 1.602E-19 C ≈ 624 electrons over 100 nm², giving about 6.24
                // e/nm².
                double tileDose = med * (lineAveraging * frameAveraging) * currentBeamCurrent.RawValue * dwell.RawValue /
                                  (pixelSizeXInNanometers * pixelSizeYInNanometers *
                                   1.6021766208e-19);

                info.ElectronDose = new HtmlText(tileDose.ToString("G4") + " e/nm² (2× or 4× higher for tile overlaps)");
            }

            return info;
        }

        /// <summary>
        /// Generates an object with information about the current settings of the microscope.
        /// </summary>
        /// <param name="tileLayer">The tileLayer which is being used to get information from.</param>
        /// <param name="imageFilename">Filename of the image from which we will get vacuum info.</param>
        /// <param name="tileLayerDetectorsNames">List of detector names from all projects. Will be used to create information about the detector used for this project.</param>
        /// <param name="tileLayerWorkingDistances">List of working distances from all projects. Will be used to create information about the working distance in this project.</param>
        /// <returns>An object with microscope information for the given layer.</returns>
        private HtmlReportConditionsInfo GenerateConditionsInfo(Maps.Plugins.Interfaces.ITileLayer tileLayer, string imageFilename, ref List<string> tileLayerDetectorsNames, ref List<Length> tileLayerWorkingDistances)
        {
            HtmlReportConditionsInfo info = new HtmlReportConditionsInfo();

            List<Ampere> currents = this.GetBeamCurrents(tileLayer);
            info.BeamCurrent = new HtmlText(string.Join(", ", currents));
            // When every energy level reports the same current, the list collapses to one value
            // instead of repeating it. An empty list has no distinct values, so it keeps the empty
            // joined text.
            if (currents.Distinct().Count() == 1)
            {
                info.BeamCurrent = new HtmlText(currents.FirstOrDefault()?.ToString());
            }

            SemAcquisitionParameters acquisitionParameters = this.GetAcquisitionParameters(tileLayer);

            Dwell dwell = null;
            Detector detector = null;

            if (acquisitionParameters != null)
            {
                dwell = acquisitionParameters.DwellTime;
                detector = acquisitionParameters.VsAcquisitionParameters?.ReferenceQuad?.Detector;
            }

            info.DwellTime = dwell != null ? new HtmlText(dwell.ToString()) : HtmlText.NA;
            // Vacuum and working distance stay N/A unless the image file exists and its metadata
            // has those keys.
            info.Vacuum = HtmlText.NA;
            Length workingDistance = null;
            if (File.Exists(imageFilename))
            {
                AdornedImage overview = ImageIO.Load(imageFilename);
                string metadataString = overview.ContextAsString;
                if (!string.IsNullOrEmpty(metadataString))
                {
                    // The image context is read as INI-style metadata. Missing sections or keys
                    // leave the value unset, and the field stays N/A.
                    MetaData metaData = MetaData.CreateFromStringINI(metadataString);

                    string mode = null;
                    metaData.TryGetItemString("Vacuum", "UserMode", out mode);
                    if (!string.IsNullOrEmpty(mode))
                    {
                        info.Vacuum = new HtmlText(mode);
                    }

                    string wd = null;
                    metaData.TryGetItemString("EBeam", "WD", out wd);
                    if (!string.IsNullOrEmpty(wd))
                    {
                        // The working distance text is parsed with the invariant culture, and text
                        // that is not a number throws.
                        workingDistance = new Length(double.Parse(wd, System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }

            if (detector != null)
            {
                tileLayerDetectorsNames.Add(detector.Name);
                info.Detector = new HtmlText(detector.Name);
            }

            info.WorkingDistance = HtmlText.NA;
            if (workingDistance != null)
            {
                tileLayerWorkingDistances.Add(workingDistance);
                info.WorkingDistance = new HtmlText(workingDistance.ToString("F4"));
            }

            return info;
        }

        /// <summary>
        /// Generates an object with information about the current scan settings of the microscope.
        /// </summary>
        /// <param name="tileLayer">The tileLayer which is being used to get information from.</param>
        /// <param name="lineAveraging">number of line averaging on acquisition</param>
        /// <param name="frameAveraging">number of frame averaging on acquisition</param>
        /// <returns>An object with scan information for the given layer.</returns>
        private HtmlReportScanningInfo GenerateScanningInfo(Maps.Plugins.Interfaces.ITileLayer tileLayer, int lineAveraging, int frameAveraging)
        {
            HtmlReportScanningInfo info = new HtmlReportScanningInfo();

            SemAcquisitionParameters acquisitionParameters = this.GetAcquisitionParameters(tileLayer);

            Dwell dwell = null;
            info.LineIntegration = HtmlText.NA;
            info.FrameIntegration = HtmlText.NA;
            if (acquisitionParameters != null)
            {
                dwell = acquisitionParameters.DwellTime;
                info.LineIntegration = new HtmlText(acquisitionParameters.LineIntegration.ToString());
                info.FrameIntegration = new HtmlText(acquisitionParameters.MeaSettings.NumberOfFramesString);
            }

            info.TileResolution = new HtmlText(tileLayer.TilePixelWidth.ToString("N0") + " × " + tileLayer.TilePixelHeight.ToString("N0") + " pixels");

            info.FrameTime = HtmlText.NA;
            info.SliceTime = HtmlText.NA;
            if (dwell != null)
            {
                // Frame time is the per-pixel dwell times the pixel count of one tile.
                Dwell tileDwell = dwell * tileLayer.TilePixelWidth * tileLayer.TilePixelHeight;
                info.FrameTime = new HtmlText(tileDwell.ToString());

                var energyLevels = this.GetEnergyLevels(tileLayer);
                int med = energyLevels.Length != 0 ? energyLevels.Length : 1;
                // med is at least 1, so a layer without energy levels still counts its rows ×
                // columns once.
                long numTiles = med * tileLayer.Rows * tileLayer.Columns;
                long autofocusTime = TimeSpan.FromSeconds(3).Ticks;
                // The total is counted in ticks: every tile at every energy level, repeated for
                // each averaging pass, costs one frame plus a fixed 3 s autofocus allowance. For
                // example, a 1 µs dwell on 1000 × 1000 pixels gives a 1 s frame. Then 2 × 2 tiles
                // at one level give 4 × (1 s + 3 s) = 16 s, shown as "00:16".
                long totalTime = numTiles * lineAveraging * frameAveraging * (tileDwell.GetTimeSpan().Ticks + autofocusTime);

                // Minutes and seconds, after the whole hours from one hour on.
                TimeSpan sliceTime = TimeSpan.FromTicks(totalTime);
                info.SliceTime = new HtmlText((sliceTime.TotalHours >= 1 ? (int)sliceTime.TotalHours + ":" : "") + sliceTime.ToString("mm\\:ss"));
            }

            info.ColorDepth = new HtmlText(tileLayer.PixelFormat.BitsPerPixel + " bits");

            return info;
        }

        private SemAcquisitionParameters GetAcquisitionParameters(Maps.Plugins.Interfaces.ITileLayer tileLayer)
        {
            return this.tileLayerDataCache.GetParameters(tileLayer);
        }

        private ISemMeaEnergyLevel[] GetEnergyLevels(Maps.Plugins.Interfaces.ITileLayer tileLayer)
        {
            var energyLevels = this.GetAcquisitionParameters(tileLayer)?.MeaSettings?.UsedEnergyLevels?.ToArray();
            // An empty array stands in when the parameters, the settings or the level list is
            // missing, so callers never see null.
            energyLevels ??= new ISemMeaEnergyLevel[0];
            return energyLevels;
        }

        private List<Ampere> GetBeamCurrents(Maps.Plugins.Interfaces.ITileLayer tileLayer)
        {
            // There is one entry per used energy level, and entries may be null. Averaging handles
            // nulls by substituting a live reading.
            return this.GetEnergyLevels(tileLayer).Select(e => e.BeamCurrent).ToList();
        }

        #endregion Method to create html report
        #region IDisposable members
        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!this.disposed)
            {
                this.OnDispose(true);

                this.disposed = true;

                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// The finalizer passes false, so the handlers, the limiter and the token sources are
        /// touched only on an explicit Dispose.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.applicationService.CurrentProjectChanging -= this.ApplicationService_CurrentProjectChanging;
                this.applicationService.Closing -= this.ApplicationService_Closing;
                this.tilesetCancellationTokenSource.Dispose();
                this.limiter.Dispose();
                this.limiter = null;
                this.projectCancellationTokenSource.Dispose();
                this.projectCancellationTokenSource = null;
            }
        }

        ~HtmlReportManager()
        {
            this.OnDispose(false);
        }
        #endregion IDisposable members
    }
}
