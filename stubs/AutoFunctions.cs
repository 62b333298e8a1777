// Stand-in for the autofunction library of the instrument (AutoFunctionLibrarySem.*).
namespace AutoFunctionLibrarySem.Interfaces.Structures
{
    public interface IReducedAreaLocation
    {
        double Left { get; }
        double Top { get; }
        double Right { get; }
        double Bottom { get; }
    }
}
