/*
 * Holds the mail sender settings as bindable properties and moves them between those properties
 * and a SenderSettings object that SenderConfigurator reads and writes. The constructor records
 * the default settings file path and fills the properties from the default settings, and
 * Load(path) replaces them from a file. Save copies the properties back into the last loaded
 * SenderSettings before writing it out, so any fields of that object not mapped here keep their
 * loaded values. Server address and password are kept in plain form in the properties but are
 * passed through CryptoString when moving to and from the settings object.
 */
using System;
using Rendario.Mail;
using Plugin.SEM.Infrastructure.Shared;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class MailServiceConfiguration: BindableBase, IMailServiceConfiguration
    {
        /// <summary>
        /// Last settings object loaded or defaulted; Save writes into it rather than building a new
        /// one, so it must never be null when Save runs.
        /// </summary>
        private SenderSettings loadedSenderSettings;

        public string DefaultConfigFileFullPath { get; }
        
        public string From
        {
            get => Get("From");
            set => Set(value);
        }

        public string ServerAddress
        {
            get => Get("ServerAddress");
            set => Set(value);
        }

        public int Port
        {
            get => Get("Port");
            set => Set(value);
        }

        public int TimeoutSeconds
        {
            get => Get("TimeoutSeconds");
            set => Set(value);
        }

        public bool UseSsl
        {
            get => Get("UseSsl");
            set => Set(value);
        }

        public bool RequireAuthentication
        {
            get => Get("RequireAuthentication");
            set => Set(value);
        }

        public string UserName
        {
            get => Get("UserName");
            set => Set(value);
        }

        public string Password
        {
            get => Get("Password");
            set => Set(value);
        }

        public string Domain
        {
            get => Get("Domain");
            set => Set(value);
        }

        public MailServiceConfiguration()
        {
            DefaultConfigFileFullPath = SenderConfigurator.GetSettingsFileName();
            // Assigning inside the call keeps loadedSenderSettings and the property values in step
            // from construction onward.
            Load(loadedSenderSettings = SenderConfigurator.GetDefaultSettings());
        }

        public void Save(string configFileFullPath)
        {
            loadedSenderSettings.MailSettings.From = From;
            loadedSenderSettings.MailSettings.ServerPort = Port;
            loadedSenderSettings.MailSettings.TimeoutSeconds = TimeoutSeconds;
            loadedSenderSettings.MailSettings.EnableSsl = UseSsl;
            loadedSenderSettings.MailSettings.AuthenticationRequired = RequireAuthentication;
            loadedSenderSettings.MailSettings.Username = UserName;
            // Null or empty values are stored as empty strings, not encoded.
            loadedSenderSettings.MailSettings.EncodedServerAddress = TryEncode(ServerAddress);
            loadedSenderSettings.MailSettings.EncodedPassword = TryEncode(Password);
            loadedSenderSettings.MailSettings.Domain = Domain;

            SenderConfigurator.SaveSettings(configFileFullPath, loadedSenderSettings);
        }

        public void Load(string configFileFullPath)
        {
            // Replaces the held settings object before copying it, so a later Save writes over
            // this file's object.
            loadedSenderSettings = SenderConfigurator.LoadSettings(configFileFullPath);
            Load(loadedSenderSettings);
        }

        /// <summary>
        /// Overwrites every property from the given settings, decoding the two encoded fields on
        /// the way.
        /// </summary>
        private void Load(SenderSettings senderSettings)
        {
            From = senderSettings.MailSettings.From;
            Port = senderSettings.MailSettings.ServerPort;
            TimeoutSeconds = senderSettings.MailSettings.TimeoutSeconds;
            UseSsl = senderSettings.MailSettings.EnableSsl;
            RequireAuthentication = senderSettings.MailSettings.AuthenticationRequired;
            UserName = senderSettings.MailSettings.Username;
            ServerAddress = TryDecode(senderSettings.MailSettings.EncodedServerAddress);
            Password = TryDecode(senderSettings.MailSettings.EncodedPassword);
            Domain = senderSettings.MailSettings.Domain;
        }

        /// <summary>
        /// Returns an empty string for null or empty input and for any exception from Decode, so an
        /// unreadable stored value loads as blank instead of throwing.
        /// </summary>
        private string TryDecode(string cypherString)
        {
            try
            {
                return string.IsNullOrEmpty(cypherString) ? string.Empty : CryptoString.Decode(cypherString);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors TryDecode: any exception from Encode yields an empty string, and that empty
        /// value is what Save then writes.
        /// </summary>
        private string TryEncode(string rawString)
        {
            try
            {
                return string.IsNullOrEmpty(rawString) ? string.Empty : CryptoString.Encode(rawString);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
