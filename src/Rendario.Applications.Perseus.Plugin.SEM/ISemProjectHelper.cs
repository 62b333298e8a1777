namespace Rendario.Applications.Perseus.Plugin.SEM
{
    using Maps.Plugins.Interfaces.Services;
    using global::Plugin.SEM.Interfaces;

    /// <summary>
    /// The open project as the SEM plug-in sees it: the host's services, the job director and the
    /// project's job type.
    /// </summary>
    public interface ISemProjectHelper
    {
        IProject CurrentProject { get; }
        IApplicationService ApplicationService { get; }
        IMapsInteroperability Maps { get; }
        IJobDirectorService JobDirectorService { get; }
        IJobTypeService JobTypeService { get; }
    }
}
