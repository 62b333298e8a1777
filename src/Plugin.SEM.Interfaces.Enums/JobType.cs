namespace Plugin.SEM.Interfaces.Enums
{
    /// <summary>
    /// The kind of acquisition job: multi-energy acquisition, or bulk (serial block face) imaging
    /// with the microtome.
    /// </summary>
    public enum JobType
    {
        Mea,
        Bulk
    }
}
