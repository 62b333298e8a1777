namespace Rendario.Applications.Perseus.Plugin.SEM.Interoperability
{
    /// <summary>
    /// The stage calculator that maps the sample plane, as the SEM plug-in hands it to others.
    /// </summary>
    public interface ISemStageCalculator
    {
    }

    /// <summary>
    /// One recorded state of the stage, kept in a history from which the eucentric position is
    /// calculated.
    /// </summary>
    public interface ISemStageState
    {
    }
}
