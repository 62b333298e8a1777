/*
 * Sends an email with a zipped HTML report when an acquisition job completes or fails, or when
 * OnRegistrationFailed is called. The constructor subscribes to three acquisition job director
 * events: completion sends a success mail directly, while an error event sends a failure mail only
 * if an idle-after-error event arrived first and set a one-shot flag. Every path runs through
 * OnShouldNotifyAsync. It checks the email setting, has HtmlReportManager write a report
 * directory, zips that directory into the temp folder, fills an embedded HTML template for the
 * body, sends the mail and then deletes the zip. Callers block on the send with Wait.
 */
namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.HtmlReporting
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    using Maps.Common.PerseusBase;
    using Maps.LoggingService;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;

    using global::Plugin.SEM.Interfaces;

    public class HtmlEmailReportManager
    {
        private readonly ISemProjectHelper semProjectHelper;
        private readonly HtmlReportManager htmlReportManager;
        private const string htmlTemplateResourceName = "HtmlEmailReportTemplate.html";
        /// <summary>
        /// Set by the idle-after-error event and cleared by the next error event. Only the first
        /// error after an idle-after-error event produces a failure mail; errors that arrive
        /// without one are ignored.
        /// </summary>
        private bool expectError;
        //------------------------------------------------------------------
        public HtmlEmailReportManager(ISemProjectHelper semProjectHelper, HtmlReportManager htmlReportManager)
        {
            // semProjectHelper must also be non-null, because SetSubscriptions dereferences it
            // straight away.
            this.htmlReportManager = htmlReportManager ?? throw new ArgumentNullException(nameof(htmlReportManager));
            this.semProjectHelper = semProjectHelper;

            // From here on, the director's events drive notifications for the lifetime of this
            // object.
            SetSubscriptions(true);
        }
        //------------------------------------------------------------------
        private void SetSubscriptions(bool state)
        {
            // True attaches the three handlers and false detaches the same method groups, so a
            // detach only removes what an earlier attach added.
            if (state)
            {
                semProjectHelper.JobDirectorService.AcquisitionJobDirector.AcqusitionIdleAfterError += JobDirector_AcqusitionIdleAfterError;
                semProjectHelper.JobDirectorService.AcquisitionJobDirector.AcquisitionCompleted += JobDirector_AcquisitionCompleted;
                semProjectHelper.JobDirectorService.AcquisitionJobDirector.Error += JobDirector_Error;
            }
            else
            {
                semProjectHelper.JobDirectorService.AcquisitionJobDirector.AcqusitionIdleAfterError -= JobDirector_AcqusitionIdleAfterError;
                semProjectHelper.JobDirectorService.AcquisitionJobDirector.AcquisitionCompleted -= JobDirector_AcquisitionCompleted;
                semProjectHelper.JobDirectorService.AcquisitionJobDirector.Error -= JobDirector_Error;
            }
        }
        //------------------------------------------------------------------
        private void JobDirector_Error(object sender, ErrorEventArgs e)
        {
            if (!expectError)
                return;

            // Clearing the flag before sending means a burst of error events yields one mail, not
            // one per event.
            expectError = false;
            string errorMessage;

            Exception exception = e.GetException();
            // A JobExecutionException with Message "Move failed." and UserFriendlyMessage "Check
            // stage" gives "Move failed:\r\nCheck stage". Other exceptions combine their message
            // with the inner exception's message in the same way, or use their own message alone.
            // A null exception gets the fixed fallback text.
            if (exception is JobExecutionException jobException && jobException.UserFriendlyMessage != null)
                errorMessage = jobException.Message.TrimEnd('.') + ":\r\n" + jobException.UserFriendlyMessage;
            else if (exception != null)
                errorMessage = exception.InnerException != null ? exception.Message.TrimEnd('.') + ":\r\n" + exception.InnerException.Message : exception.Message;
            else
                errorMessage = "Unknown error encountered during job execution";

            // Wait blocks the event-raising thread until sending ends. Failures inside the send's
            // try block are logged there rather than thrown here.
            OnShouldNotifyAsync(false, errorMessage).Wait();
        }

        //------------------------------------------------------------------
        private void JobDirector_AcquisitionCompleted(object sender, EventArgs e)
        {
            // A success mail carries no error message.
            OnShouldNotifyAsync(true, null).Wait();
        }
        //------------------------------------------------------------------
        private void JobDirector_AcqusitionIdleAfterError(object sender, JobEventArgs e)
        {
            expectError = true;
        }
        //------------------------------------------------------------------
        private async Task OnShouldNotifyAsync(bool allPassed, string errorMessage)
        {
            // When email notification is disabled, nothing is created, zipped or sent.
            if (!semProjectHelper.SemSettingsService.Settings.EmailNotification.Enabled)
                return;

            // Starts empty so the finally block has something safe to iterate if a failure happens
            // before CreateEmailReport returns the zip path.
            string[] attachments = new string[0];

            // Failures to write, zip or send the report are only logged; the caller never sees them.
            try
            {
                string reportDirectory = htmlReportManager.CreateHtmlEmailReport(allPassed, errorMessage);

                string[] recipients = semProjectHelper.SemSettingsService.Settings.EmailNotification.Recipients.ToArray();
                IProject project = semProjectHelper.CurrentProject;

                // JobTime is local now minus the recorded job start time. It stays null when no
                // start time exists, and the body then shows "N/A".
                ProjectDetails projectDetails = new ProjectDetails
                {
                    ProjectName = project.DisplayName,
                    Description = project.Description,
                    JobTime = semProjectHelper.SemProjectSettings.JobStartTime != null
                                ? DateTime.Now - semProjectHelper.SemProjectSettings.JobStartTime
                                : null,
                    ProjectPath = project.FileSystemLocation,
                    Succeeded = allPassed,
                    Error = errorMessage
                };

                (string title, string bodyHtml, attachments) = CreateEmailReport(reportDirectory, projectDetails);

                Log.Trace(this, "Sending email report", null);
                await semProjectHelper.MailService.SendAsync(title, bodyHtml, true, recipients, attachments);
            }
            catch (Exception e)
            {
                Log.Error(this, "Could not send email", e);
            }
            finally
            {
                // Runs after both success and failure, so the temporary zip does not accumulate.
                // Deletion errors are swallowed one file at a time.
                TryDeleteAttachments(attachments);
            }
        }
        //------------------------------------------------------------------
        public void OnRegistrationFailed()
        {
            // Public entry point outside the event flow. It reuses the same mail path with a
            // failure status and a fixed message.
            OnShouldNotifyAsync(false, "Image stabilization failed. Data acquisition was stopped.").Wait();
        }
        //------------------------------------------------------------------
        private void TryDeleteAttachments(string[] attachments)
        {
            foreach (string attachment in attachments)
            {
                try
                {
                    File.Delete(attachment);
                }
                catch (Exception) { }
            }
        }
        //------------------------------------------------------------------
        private (string title, string bodyHtml, string[] attachments) CreateEmailReport(string reportDirectory, ProjectDetails projectDetails)
        {
            // All zips go into one fixed subfolder of the system temp directory.
            string tempDirectoryPath = Path.Combine(Path.GetTempPath(), "Example Vendor", "Maps", "Email reports");
            // The file name goes down to the millisecond, so two reports in the same second get
            // paths of their own.
            string reportFilePath = Path.Combine(tempDirectoryPath, $"Volumescope email report ({DateTime.Now:yyyyMMdd-HHmmss-fff}).zip");

            if (!Directory.Exists(tempDirectoryPath))
            {
                Directory.CreateDirectory(tempDirectoryPath);
            }

            // The whole report directory is archived, and the directory itself is left on disk.
            // CreateFromDirectory throws if the target zip already exists, which is why the file
            // name carries milliseconds.
            ZipFile.CreateFromDirectory(reportDirectory, reportFilePath);

            // For example, project "Alpha" gives a subject ending in "project 'Alpha' successfully
            // finished", or "project 'Alpha' failed" when it did not succeed.
            string title = $"Volumescope project '{projectDetails.ProjectName}' {(projectDetails.Succeeded ? "successfully finished" : "failed")}";
            string bodyHtml = CreateHtmlBody(projectDetails);
            string[] attachments = { reportFilePath };

            return (title, bodyHtml, attachments);
        }
        //------------------------------------------------------------------
        private string CreateHtmlBody(ProjectDetails projectDetails)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string[] resources = assembly.GetManifestResourceNames();
            // The template is matched by name suffix, so the namespace prefix of the resource name
            // does not matter. If nothing matches, resourceName is null and
            // GetManifestResourceStream throws ArgumentNullException, which the caller's catch
            // logs.
            string resourceName = resources.FirstOrDefault(r => r.EndsWith(htmlTemplateResourceName));
            string htmlTemplate;

            using (Stream resourceStream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader sr = new StreamReader(resourceStream))
            {
                htmlTemplate = sr.ReadToEnd();
            }

            // Each $Name$ placeholder is replaced wherever it occurs. An empty or null description
            // and a missing job time both become "N/A", and the footer year comes from the local
            // clock.
            return htmlTemplate.Replace("$ProjectName$", projectDetails.ProjectName)
                               .Replace("$Description$", string.IsNullOrEmpty(projectDetails.Description) ? "N/A" : projectDetails.Description)
                               .Replace("$JobTime$", projectDetails.JobTime == null ? "N/A" : TimeSpanToString(projectDetails.JobTime.Value))
                               .Replace("$ProjectPath$", projectDetails.ProjectPath)
                               .Replace("$StatusStyle$", projectDetails.Succeeded ? "succeeded" : "failed")
                               .Replace("$Status$", projectDetails.Succeeded ? "Successfully finished" : "Failed")
                               .Replace("$Year$", DateTime.Now.Year.ToString());
        }
        //------------------------------------------------------------------
        private string TimeSpanToString(TimeSpan ts)
        {
            // Zero components are left out. Seconds are also dropped once the span exceeds two
            // hours. For example, 1 day 2 h 3 min 4 s gives "1 day, 2 hours, 3 minutes", while
            // 0:01:05 gives "1 minute, 5 seconds".
            string[] timeArray = {
                                     ts.Days == 0 ? null : ts.Days.ToString() + (ts.Days > 1 ? " days" : " day"),
                                     ts.Hours == 0 ? null : ts.Hours.ToString() + (ts.Hours > 1 ? " hours" : " hour"),
                                     ts.Minutes == 0 ? null : ts.Minutes.ToString() + (ts.Minutes > 1 ? " minutes" : " minute"),
                                     ts.Seconds == 0 || ts.TotalHours > 2 ? null : ts.Seconds.ToString() + (ts.Seconds > 1 ? " seconds" : " second")
                                 };

            // A span under one second would otherwise join to an empty string, so it gets a fixed
            // text instead.
            if (ts.TotalSeconds < 1)
                return "No time";

            return string.Join(", ", timeArray.Where(t => t != null));
        }
        //------------------------------------------------------------------
        private class ProjectDetails
        {
            public string ProjectName { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Null when no job start time was recorded.
            /// </summary>
            public TimeSpan? JobTime { get; set; }
            public string ProjectPath { get; set; }
            public bool Succeeded { get; set; }
            public string Error { get; set; }
        }
    }
}
