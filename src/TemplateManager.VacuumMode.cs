namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using System.Linq;
    using global::Plugin.SEM.Datastructures.Enums;
    using global::Plugin.SEM.Interfaces.Autofunctions;
    using global::Plugin.SEM.Model.Project;

    public partial class TemplateManager
    {
        /// <summary>
        /// Low vacuum images are noisier, which makes the stigmation unreliable: a factory template
        /// for low vacuum leaves the stigmator steps out of the aligning.
        /// </summary>
        private static void UpdateAfSettingsBasedOnVacuumMode(VacuumMode mode, SemAcquisitionParameters acq)
        {
            if (mode != VacuumMode.Low)
            {
                return;
            }

            foreach (var af in acq.AutofunctionsDefinitions.Where(a =>
                a.AutofunctionDescription.Type == AutofunctionType.Stigmator || a.AutofunctionDescription.Type == AutofunctionType.StigmatorCentering))
            {
                af.AlignSelected = false;
                af.BriefSelected = false;
            }
        }
    }
}
