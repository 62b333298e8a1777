/*
 * Covers the HTML reports and the e-mail notice that the plugin start registers. The first test
 * runs jobs on a simulated microscope against a local SMTP listener and reads the delivered
 * messages. The second builds a report and the offline data browser from layers set up by hand on
 * a mocked microscope, and reads the files they write.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Host;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.MEA;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting;
using Rendario.Mail;
using Xunit;

/// <summary>The project's reports and the e-mail notice, as the start registers them.</summary>
[Collection("Instrument")]
public class ReportTests
{
    [Fact]
    public void AFinishedJobIsToldByMailWithTheReportAttachedButNotWhileNotificationIsOff()
    {
        using (var folder = new TempFolder())
        using (var smtp = new SmtpListener())
        {
            // The mail sender's settings folder points into the temporary folder before any
            // service is created.
            SenderConfigurator.SettingsFolder = folder.Path;
            using (var start = new PluginStart(folder.Path))
            {
                start.UseSimulatedMicroscope();
                // Resolved only for its effect, so the e-mail report manager exists before any job
                // ends; the instance is not kept.
                start.Host.GetService<HtmlEmailReportManager>();
                var project = Path.Combine(folder.Path, "Cells");
                Directory.CreateDirectory(project);
                ((ApplicationService)start.Host.GetService<IApplicationService>()).CurrentProject = new Project(project);
                var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "A" });
                // A 16 × 8 scan resolution keeps the acquired tiles small.
                start.Host.GetService<Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<Plugin.SEM.Model.Project.SemAcquisitionParameters>>().GetOrCreateParameters(layer).ScanResolution = new Rendario.Applications.SAL.ScanResolution(16, 8);
                var mail = start.Host.GetService<IMailService>().Configuration;
                (mail.From, mail.ServerAddress, mail.Port) = ("sem@example.org", "127.0.0.1", smtp.Port);
                mail.Save(mail.DefaultConfigFileFullPath);
                var settings = start.Host.GetService<ISemSettingsService>().Settings;
                settings.EmailNotification.Enabled = true;
                settings.EmailNotification.Recipients = new System.Collections.Generic.List<string> { "lab@example.org" };
                var director = start.Host.GetService<IAcquisitionJobDirector>();
                var done = new AutoResetEvent(false);
                // Set on any state change that leaves the director in a state other than Racing;
                // it is waited on only for the second job.
                director.StateChanged += (s, e) => { if (director.State != JobState.Racing) done.Set(); };

                director.QueueJob(start.Host.GetService<Maps.Plugins.Interfaces.Implementation.BaseTileLayerJobCreator>().CreateJobForTileLayer(layer));
                director.Start();
                // Polls for about five seconds at most until the listener holds one message,
                // locking Delivered while it reads.
                ProcessingQueueTests.WaitFor(() => { lock (smtp.Delivered) return smtp.Messages.Count == 1; });
                Assert.Equal("lab@example.org", smtp.Delivered.Single());
                // The message names the project folder, Cells, and reports that the first job
                // succeeded.
                Assert.Contains("Volumescope project 'Cells' successfully finished", smtp.Messages[0]);
                // The job that just ended has a time.
                Assert.DoesNotContain("<th>Job time</th><td>N/A", smtp.Messages[0]);
                // The report travels as a .zip attachment, whose name shows in the raw message.
                Assert.Contains(".zip", smtp.Messages[0]);

                settings.EmailNotification.Enabled = false;
                // A job carrying an error message, queued while notification is off.
                director.QueueJob(new SemTilelayerAcquisitionJobParameters { ErrorMessage = "the stage stopped" });
                director.Start();
                Assert.True(done.WaitOne(5000));
                // A short extra pause gives any late mail time to arrive before the count is
                // checked; it must still be one.
                Thread.Sleep(200);
                Assert.Single(smtp.Messages);
            }
        }
    }

    [Fact]
    public void TheReportDescribesEachTileSetAndTheDataBrowserListsThem()
    {
        using (var folder = new TempFolder())
        using (var start = new PluginStart(folder.Path))
        {
            start.UseMockMicroscope();
            var reports = start.Host.GetService<HtmlReportManager>();
            var offline = start.Host.GetService<Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlOfflineData>();
            var application = (ApplicationService)start.Host.GetService<IApplicationService>();
            application.CurrentProject = new Project(folder.Path);
            // The 3 × 2 grid gives the six tiles behind the size and time figures below.
            var layer = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "Cells", Columns = 3, Rows = 2 });
            // A tile set with no acquisition parameters yet.
            var other = start.Host.GetService<ILayersManagerService>().CreateNewTileLayer(new TileLayerCreationParameters { Name = "Kim & Lee's cells" });
            var cache = start.Host.GetService<Maps.Plugins.Services.Layers.DataCache.ILayerDataCache<Plugin.SEM.Model.Project.SemAcquisitionParameters>>();
            var parameters = cache.GetOrCreateParameters(layer);
            parameters.VsAcquisitionParameters.ReferenceQuad.Detector = new Rendario.Applications.SAL.Detector { Name = "ETD" };
            parameters.DwellTime = new Rendario.Types.Dwell(1e-6);
            // Six queued tiles of 32768 × 32768 pixels, with the tile set's data folder there.
            ((TileLayer)layer).SetScanResolution(32768, 32768);
            foreach (Tile tile in layer.Tiles) tile.Queued = true;
            Directory.CreateDirectory(Path.Combine(folder.Path, "Cells"));

            // Whitespace between tags is removed so that cells written on separate lines match as
            // one string; the report is the single *report.html under the folder the call returns.
            var report = System.Text.RegularExpressions.Regex.Replace(
                File.ReadAllText(Directory.GetFiles(reports.CreateHtmlEmailReport(false, "the stage stopped"), "*report.html", SearchOption.AllDirectories).Single()), @">\s+<", "><");
            Assert.Contains("<h2>Cells</h2>", report);
            Assert.Contains("<th>Tiles X/Y</th><td>3 × 2</td>", report);
            // Each tile has 32768 × 32768 = 2^30 pixels, and six tiles make 6 × 2^30; 6.00 GB fits
            // one byte per pixel counted in 1024-based units.
            Assert.Contains("<th>Data size</th><td>6.00 GB</td>", report);
            Assert.Contains("<th>Detector</th><td>ETD</td>", report);
            // Six tiles of 1073.7 s and 3 s of autofocus each.
            Assert.Contains("<th>Acquisition time per slice</th><td>1:47:40</td>", report);
            // The error text passed to the report call shows up in the report.
            Assert.Contains("the stage stopped", report);

            // Parameters for the second layer are created only now, so the report above saw that
            // layer without them.
            cache.GetOrCreateParameters(other);
            offline.RefreshHTMLOfflineData();
            var browser = Path.GetDirectoryName(offline.GetPathForHTMLDataBrowser());
            // The data browser lives in the folder of the path GetPathForHTMLDataBrowser returns,
            // with its scripts under js.
            Assert.True(File.Exists(Path.Combine(browser, "js", "a.js")));
            var data = File.ReadAllText(Path.Combine(browser, "xmldata1.js"));
            // The XML is cut out of the script file from <root> through the end of </root>, whose
            // 7 characters the + 7 adds, and is parsed on its own.
            var xml = System.Xml.Linq.XDocument.Parse(data.Substring(data.IndexOf("<root>"), data.IndexOf("</root>") + 7 - data.IndexOf("<root>")));
            // Both tile sets are listed in order, and the name with an ampersand and an apostrophe
            // parses back unchanged, so the file escapes it as XML.
            Assert.Equal(new[] { "Cells", "Kim & Lee's cells" }, xml.Descendants("tileset").Select(t => (string)t.Attribute("name")));

            // A disposed report manager no longer writes the preview when the project changes.
            reports.Dispose();
            // No assertion follows; this step passes as long as changing the project after
            // disposal raises nothing.
            application.CurrentProject = new Project(Path.Combine(folder.Path, "Cells"));
        }
    }
}
