/*
 * Declares an e-mail sender: a send call that takes a subject, a body, recipients and attachments,
 * and the sender settings, which can be saved to a file and loaded from one.
 */
namespace Plugin.SEM.Interfaces
{
    using System.ComponentModel;
    using System.Threading.Tasks;

    public interface IMailService
    {
        IMailServiceConfiguration Configuration { get; }

        /// <summary>
        /// Returns a Task, so awaiting it is how a caller learns when the sending ends and observes
        /// any exception the task holds.
        /// </summary>
        Task SendAsync(string subject, string body, bool isHtml, string[] recipients, string[] attachments);
    }

    /// <summary>
    /// The sender settings that the e-mail notices are sent with.
    /// </summary>
    public interface IMailServiceConfiguration : INotifyPropertyChanged
    {
        string DefaultConfigFileFullPath { get; }
        string From { get; set; }
        string ServerAddress { get; set; }
        int Port { get; set; }
        int TimeoutSeconds { get; set; }
        bool UseSsl { get; set; }
        bool RequireAuthentication { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        string Domain { get; set; }

        void Save(string configFileFullPath);
        void Load(string configFileFullPath);
    }
}
