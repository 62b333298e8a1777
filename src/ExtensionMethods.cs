/*
 * Converts between point and pair types used across the plugin, and formats integer sequences as
 * compact range strings such as "1-3, 5".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public static class ExtensionMethods
    {
        public static DoublePair ToDoublePair(this System.Windows.Point point) => new DoublePair(point.X, point.Y);

        public static System.Windows.Point ToWindowsPoint(this Rendario.Pair<double> pair) => new System.Windows.Point(pair.X, pair.Y);

        /// <summary>The pair as a point of the instrument's quantity T, each value in T's base unit.</summary>
        public static Rendario.Common.Quantities.Point<T> ToCommonPoint<T>(this Rendario.Pair<double> pair)
            where T : Rendario.Common.Quantities.Quantity =>
            new Rendario.Common.Quantities.Point<T>((T)Activator.CreateInstance(typeof(T), pair.X), (T)Activator.CreateInstance(typeof(T), pair.Y));

        public static IReducedAreaLoc ToAutofunctionsLoc(this AutoFunctionLibrarySem.Interfaces.Structures.IReducedAreaLocation location)
        {
            return new ReducedAreaLoc(location.Left, location.Top, location.Right, location.Bottom);
        }

        /// <summary>
        /// Consecutive ascending values collapse into "start-end" runs and other values are listed
        /// singly; for example [1,2,3,5,7,8] gives "1-3, 5, 7-8", and a repeated value such as
        /// [1,1] gives "1, 1".
        /// </summary>
        internal static String ToContinuousIncreasingRangesString(this IEnumerable<int> collection)
        {
            var collectionAsList = collection.ToList();

            // Returning early keeps First() from throwing on an empty sequence.
            if (!collectionAsList.Any()) return String.Empty;

            var sb = new StringBuilder();
            var currentNumber = collectionAsList.First();
            sb.Append(collectionAsList.First());

            // prevNumber holds the start of the current run and currentNumber its latest value.
            var prevNumber = collectionAsList.First();

            for (int i = 1; i < collectionAsList.Count; i++)
            {
                var number = collectionAsList.ElementAt(i);
                if (number != currentNumber + 1)
                {
                    // A run longer than one value is closed with its end before the new start is
                    // written.
                    if (currentNumber != prevNumber)
                    {
                        sb.Append(String.Format("-{0}", currentNumber));
                    }

                    prevNumber = number;
                    sb.Append(String.Format(", {0}", prevNumber));
                }

                currentNumber = number;
            }

            // The last run is never closed inside the loop, so it is closed here.
            if (collectionAsList.Last() != prevNumber)
            {
                sb.Append(String.Format("-{0}", collectionAsList.Last()));
            }

            return sb.ToString();
        }
    }
}
