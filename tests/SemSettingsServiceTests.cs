/*
 * Checks that SemSettingsService keeps its settings as one file in the given folder and reads them
 * back on the next start. Start builds a new plugin start on the folder and returns its settings
 * service. Each test calls Close and then Dispose on the service before the file is checked or the
 * service is started again.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Maps.Host;
using Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Xunit;

// The start reaches the instrument.
[Collection("Instrument")]
public class SemSettingsServiceTests
{
    static SemSettingsService Start(string folder)
    {
        return (SemSettingsService)new PluginStart(folder).Host.GetService<ISemSettingsService>();
    }

    [Fact]
    public void StoredSettingsReadBackAndAMissingValueGivesItsDefault()
    {
        using (var folder = new TempFolder())
        {
            var service = Start(folder.Path);
            // 60 s is the default wake-up time when no settings file exists.
            Assert.Equal(60, service.Settings.Instrument.ElectronBeamWakeUpTime_s);
            service.Settings.Instrument.PumpWhenDone = true;
            service.Settings.Instrument.ElectronBeamWakeUpTime_s = 5;
            // After Close and Dispose, the settings are the only file in the folder.
            service.Close();
            service.Dispose();

            var file = Directory.GetFiles(folder.Path).Single();
            var document = XDocument.Load(file);
            // Removing one element leaves the file readable but missing that value.
            document.Descendants().Single(e => e.Name.LocalName == "ElectronBeamWakeUpTime_s").Remove();
            document.Save(file);

            service = Start(folder.Path);
            Assert.True(service.Settings.Instrument.PumpWhenDone);
            // The stored pump flag comes back, while the removed wake-up time falls back to its
            // default of 60 rather than the 5 saved earlier.
            Assert.Equal(60, service.Settings.Instrument.ElectronBeamWakeUpTime_s);
            service.Close();
            service.Dispose();
        }
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesTheDefaultsAndIsKept()
    {
        using (var folder = new TempFolder())
        {
            File.WriteAllText(Path.Combine(folder.Path, PluginGuidHolder.ShortName + ".settings.xml"), "not settings");

            var service = Start(folder.Path);

            Assert.False(service.Settings.Instrument.PumpWhenDone);
            // The unreadable file is left untouched and is still the only file in the folder.
            Assert.Equal("not settings", File.ReadAllText(Directory.GetFiles(folder.Path).Single()));
            service.Close();
            service.Dispose();
        }
    }
}
