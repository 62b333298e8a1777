namespace Plugin.SEM.Interfaces.Enums
{
    /// <summary>The electron column, told by the instrument's final lens.</summary>
    public enum ElectronColumnType
    {
        Unknown,
        Nic,
        WolframOpt,
        FEGOpt,
        ElstarFEGOpt,
        STEM,
        TitanOrchestratorStem,
        TFSbealn
    }

    public enum FocusStrategy
    {
        FixedFocus,
        AutofocusWithInterpolationFocus
    }
}
