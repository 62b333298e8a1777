/*
 * Sends an email to each recipient one at a time on a worker thread and reports partial failure as
 * a single exception. Each send's outcome is collected instead of stopping at the first error; if
 * any fail, the failures are logged and thrown together, which faults the returned task.
 */
using System;
using System.Linq;
using System.Text;

using Maps.LoggingService;

using Plugin.SEM.Interfaces;

#nullable enable

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class MailService : IMailService
    {
        public IMailServiceConfiguration Configuration { get; }

        public MailService()
        {
            Configuration = new MailServiceConfiguration();
        }

        public System.Threading.Tasks.Task SendAsync(
            string subject,
            string body,
            bool isHtml,
            string[] recipients,
            string[]? attachments)
        {
            // A null or empty attachment list becomes an empty array, so the join in the log text
            // and the client call always receive an array.
            if (attachments is null || !attachments.Any())
            {
                attachments = new string[0];
            }

            return System.Threading.Tasks.Task.Run(() =>
            {
                // This summary appears only in the error text, where the body is cut to its first
                // 200 characters.
                var msg = new StringBuilder()
                .AppendLine("Email details:")
                .AppendLine($"Recipients:       {string.Join(", ", recipients)}")
                .AppendLine($"Subject:          {subject}")
                .AppendLine($"Attachments:      {string.Join(", ", attachments)}")
                .AppendLine($"Is HTML:          {isHtml}")
                .AppendLine($"Body (truncated):\r\n{ShortenStr(body, 200)}");

                // ToList forces every send to run here, and a failure for one recipient does not
                // stop the rest.
                var results = recipients.Select(r =>
                {
                    bool ok = false;
                    Exception? failure = null;

                    try
                    {
                        Rendario.Mail.Client.Send(new[] { r }, subject, isHtml, body, attachments);
                        ok = true;
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        failure = new Exception($"Failed to send email to '{r}'", ex);
                    }

                    return new { Recipient = r, Exception = failure, Success = ok };
                }).ToList();

                if (results.All(r => r.Success))
                {
                    Log.Trace(this, $"Email to {string.Join("; ", recipients)} has been sent");
                }
                else
                {
                    var fails = results.Where(r => !r.Success).ToList();

                    var failedRecipients = string.Join("; ", fails.Select(r => r.Recipient));
                    // Example: three recipients of which one fails gives "(1/3)" followed by that
                    // address and the summary.
                    var errText = $"Error while sending emails ({fails.Count}/{recipients.Length}) to '{failedRecipients}'.\r\n{msg}";
                    var agg = new AggregateException(errText, fails.Select(r => r.Exception));
                    Log.Error(this, errText, agg);
                    // Thrown inside Task.Run, so the task faults and awaiting it rethrows this
                    // AggregateException.
                    throw agg;
                }
            });
        }

        /// <summary>
        /// Null or empty input is returned as given; a 250-character value with maxLength 200
        /// yields its first 200 characters.
        /// </summary>
        internal static string ShortenStr(string value, int maxLength)
            => string.IsNullOrEmpty(value) ? value
             : value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
