namespace Plugin.SEM.Interfaces
{
    using System;

    /// <summary>
    /// Identity of the SEM plug-in, under which its settings and data are kept by the host.
    /// </summary>
    public static class PluginGuidHolder
    {
        public static readonly Guid Guid = new Guid("5b0e8f3c-1d2a-4c67-9a8e-3f4b7c2d9e10");

        public const string ShortName = "SEM";
    }
}
