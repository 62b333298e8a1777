namespace Plugin.SEM.Model.Project.Material
{
    /// <summary>The material of a sample, which sets how deep each beam energy reaches.</summary>
    public interface IMaterial
    {
    }
}
