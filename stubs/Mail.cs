// Stand-in for the maker's mail library (Rendario.Mail): the sender settings file, read and
// written as XML, and sending through System.Net.Mail with those settings.
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Xml.Serialization;

namespace Rendario.Mail
{
    public class MailSettings
    {
        public string From { get; set; }
        public string EncodedServerAddress { get; set; }
        public int ServerPort { get; set; } = 25;
        public int TimeoutSeconds { get; set; } = 30;
        public bool EnableSsl { get; set; }
        public bool AuthenticationRequired { get; set; }
        public string Username { get; set; }
        public string EncodedPassword { get; set; }
        public string Domain { get; set; }
    }

    public class SenderSettings
    {
        public MailSettings MailSettings { get; set; } = new MailSettings();
    }

    public static class SenderConfigurator
    {
        /// <summary>Folder of the sender settings file; the user's application data by default.</summary>
        public static string SettingsFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rendario", "Mail");

        static readonly XmlSerializer serializer = new XmlSerializer(typeof(SenderSettings));

        public static string GetSettingsFileName() => Path.Combine(SettingsFolder, "SenderSettings.xml");

        public static SenderSettings GetDefaultSettings() => new SenderSettings();

        public static SenderSettings LoadSettings(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return (SenderSettings)serializer.Deserialize(stream);
            }
        }

        public static void SaveSettings(string fileName, SenderSettings settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            using (var stream = File.Create(fileName))
            {
                serializer.Serialize(stream, settings);
            }
        }
    }

    /// <summary>Encoding of the server address and password inside the settings file.</summary>
    public static class CryptoString
    {
        public static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        public static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }

    public static class Client
    {
        /// <summary>Sends one message with the settings saved in the sender settings file.</summary>
        public static void Send(string[] recipients, string subject, bool isHtml, string body, string[] attachments)
        {
            var fileName = SenderConfigurator.GetSettingsFileName();
            var settings = (File.Exists(fileName) ? SenderConfigurator.LoadSettings(fileName) : SenderConfigurator.GetDefaultSettings()).MailSettings;

            using (var message = new MailMessage { From = new MailAddress(settings.From), Subject = subject, Body = body, IsBodyHtml = isHtml })
            using (var client = new SmtpClient(CryptoString.Decode(settings.EncodedServerAddress ?? ""), settings.ServerPort))
            {
                foreach (var recipient in recipients)
                {
                    message.To.Add(recipient);
                }
                foreach (var attachment in attachments)
                {
                    message.Attachments.Add(new Attachment(attachment));
                }

                client.EnableSsl = settings.EnableSsl;
                client.Timeout = settings.TimeoutSeconds * 1000;
                if (settings.AuthenticationRequired)
                {
                    client.Credentials = new NetworkCredential(settings.Username, CryptoString.Decode(settings.EncodedPassword ?? ""), settings.Domain);
                }
                client.Send(message);
            }
        }
    }
}
