namespace Plugin.SEM.Interfaces.Autofunctions
{
    /// <summary>The kinds of autofunction steps.</summary>
    public enum AutofunctionType
    {
        SourceTilt,
        ContrastBrightness,
        Focus,
        LensAlignment,
        StigmatorCentering,
        Stigmator,
        PositionAlignment
    }

    /// <summary>A function that the autofunction library offers, or the position alignment.</summary>
    public interface IAutofunctionDescription
    {
        AutofunctionType Type { get; }
        string Name { get; }
    }
}
