// Stand-in for the host's conversions (Maps.Common.Extensions) between the instrument's
// quantities and the host's base types.
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Extensions
{
    public static class ConversionExtensions
    {
        public static Position ToBaseType(this Rendario.Applications.SAL.Position position) =>
            new Position(position.X, position.Y, position.Z, position.R, position.AT, position.BT);
    }
}
