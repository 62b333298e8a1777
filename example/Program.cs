// The host's part, and no more: builds the host stand-in, starts the plug-in, and prints for each
// plug-in service whether the host resolves it.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Maps.Host;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Unity;

static class Program
{
    static void Main()
    {
        // A rooted setting replaces the base folder in Path.Combine; a missing setting makes it
        // throw.
        var dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ConfigurationFolder"]);
        var host = new HostApplication(dataFolder);
        // Snapshot taken before the plug-in starts, so the loop reports only what the plug-in
        // adds.
        var hostServices = host.Container.Registrations.Select(r => (r.RegisteredType, r.Name)).ToList();
        try
        {
            // A failed start is printed, not rethrown, so registrations made before the failure
            // are still checked.
            new SemManagerPlugin().Initialize(host.Container);
        }
        catch (Exception e)
        {
            Console.WriteLine("The start stopped: " + e.GetBaseException().Message);
        }

        // Tuples compare by value, so a plug-in registration with the same type and name as a host
        // one is skipped.
        foreach (var registration in host.Container.Registrations.Where(r => !hostServices.Contains((r.RegisteredType, r.Name))))
        {
            string state;
            try
            {
                // Resolving builds the whole dependency chain; GetBaseException reports its
                // innermost cause.
                host.Container.Resolve(registration.RegisteredType, registration.Name);
                state = "resolved";
            }
            catch (Exception e)
            {
                state = "not resolved: " + e.GetBaseException().Message;
            }
            Console.WriteLine($"{registration.RegisteredType.Name} -> {registration.MappedToType.Name}: {state}");
        }
    }
}
