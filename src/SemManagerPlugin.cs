namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using global::Plugin.SEM.Interfaces;
    using Unity;

    /// <summary>
    /// The start of the plug-in, called by the host when it loads it: registers the plug-in's
    /// services with the host's service container, which resolves them when they are needed.
    /// </summary>
    public class SemManagerPlugin
    {
        public void Initialize(IUnityContainer container)
        {
            container.RegisterSingleton<ISemSettingsService, SemSettingsService>();
            container.RegisterSingleton<IMailService, MailService>();
        }
    }
}
