namespace Plugin.SEM.Infrastructure.OpticsConvertors
{
    using System;

    public static class Conversions
    {
        /// <summary>
        /// The beam current of a column preset's spot size, in amperes: spot size 1 is 1 pA and
        /// each step up doubles the current.
        /// </summary>
        public static double ConvertSpotSizeToBeamCurrent(double spotSize)
        {
            return 1e-12 * Math.Pow(2, spotSize - 1);
        }
    }
}
