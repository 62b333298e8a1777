namespace Plugin.SEM.Datastructures.Enums
{
    /// <summary>The chamber's vacuum as the SBFI modes name it.</summary>
    public enum VacuumMode
    {
        Unknown,
        High,
        Low
    }
}
