/*
 * Tests the mail service from the plug-in start in two ways. First, its sender configuration must
 * survive a save and a load. Second, a send to several recipients goes through a local SMTP
 * listener. SenderConfigurator's settings folder is pointed at the temporary folder before the
 * start is built, and Dispose releases the start before the folder.
 */
using System;
using System.IO;
using Maps.Host;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Mail;
using Unity;
using Xunit;

// The start reaches the instrument.
[Collection("Instrument")]
public class MailServiceTests : IDisposable
{
    readonly TempFolder folder = new TempFolder();
    readonly PluginStart start;
    readonly HostApplication host;

    public MailServiceTests()
    {
        // Set before PluginStart is constructed, so the configuration paths used below resolve
        // inside the temporary folder.
        SenderConfigurator.SettingsFolder = folder.Path;
        start = new PluginStart(folder.Path);
        host = start.Host;
    }

    public void Dispose()
    {
        start.Dispose();
        folder.Dispose();
    }

    [Fact]
    public void SavedSettingsLoadBackAndEachRecipientGetsTheMessageDespiteABadAddress()
    {
        using (var smtp = new SmtpListener())
        {
            // A separately made MailService saves the settings. The host's service then loads them
            // from the same default path.
            var configuration = new MailService().Configuration;
            configuration.From = "sem@example.org";
            configuration.ServerAddress = "127.0.0.1";
            configuration.Port = smtp.Port;
            configuration.Password = "secret";
            configuration.Save(configuration.DefaultConfigFileFullPath);

            var mail = host.GetService<IMailService>();
            mail.Configuration.Load(mail.Configuration.DefaultConfigFileFullPath);
            Assert.Equal(("sem@example.org", "127.0.0.1", smtp.Port, "secret"),
                (mail.Configuration.From, mail.Configuration.ServerAddress, mail.Configuration.Port, mail.Configuration.Password));

            // The send faults with one inner AggregateException holding a single failure for the
            // bad recipient, while the other two recipients still receive the message.
            var error = Assert.Throws<AggregateException>(() =>
                mail.SendAsync("Done", "<p>Job done</p>", true, new[] { "a@example.org", "bad@example.org", "c@example.org" }, null).Wait());

            var failure = Assert.IsType<AggregateException>(Assert.Single(error.InnerExceptions));
            Assert.Contains("bad@example.org", Assert.Single(failure.InnerExceptions).Message);
            Assert.Equal(new[] { "a@example.org", "c@example.org" }, smtp.Delivered);
        }
    }

    [Fact]
    public void AnUndecodableServerAddressOrPasswordLoadsAsEmpty()
    {
        var configuration = host.GetService<IMailService>().Configuration;
        configuration.ServerAddress = "smtp.example.org";
        configuration.Password = "secret";
        var file = Path.Combine(folder.Path, "sender.xml");
        configuration.Save(file);
        // Extra characters at the start of the encoded password make it undecodable. The load then
        // yields an empty password but keeps the readable server address.
        File.WriteAllText(file, File.ReadAllText(file).Replace("<EncodedPassword>", "<EncodedPassword>%%"));

        configuration.Load(file);

        Assert.Equal("smtp.example.org", configuration.ServerAddress);
        Assert.Equal(string.Empty, configuration.Password);
    }
}
