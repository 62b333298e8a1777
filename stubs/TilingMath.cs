// Stand-in for the host's tiling arithmetic (Maps.Common.TilingMath).
using System;
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    /// <summary>
    /// The grid of a tile set: its origin is the centre of the set, columns run along X and rows
    /// down Y, neighbours overlap, and the grid is turned by the scan rotation about the origin.
    /// The order of acquisition and the shifts between tiles do not move the grid here.
    /// </summary>
    public class StagePositioning
    {
        readonly PointLength origin;
        readonly uint columns, rows;
        readonly Length tileHfw, tileVfw;
        readonly Percentage overlapX, overlapY;
        readonly Angle scanRotation;

        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileHfw, Length tileVfw, Percentage overlapX, Percentage overlapY,
            bool meander, PointD firstTileShift, PointD lastTileShift, Angle scanRotation)
        {
            this.origin = origin;
            this.columns = columns;
            this.rows = rows;
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            this.overlapX = overlapX;
            this.overlapY = overlapY;
            this.scanRotation = scanRotation;
        }

        public PointLength GetCenterPositionOfTile(uint row, uint column) =>
            RotateForScanRotation(origin, scanRotation, CenterIgnoringScanRotation(row, column));

        public PointLength GetTopLeftPositionOfTile_IgnoreScanRotation(uint row, uint column)
        {
            var center = CenterIgnoringScanRotation(row, column);
            return new PointLength(new Length(center.X.Meters - tileHfw.Meters / 2), new Length(center.Y.Meters + tileVfw.Meters / 2));
        }

        public PointLength RotateAgainstScanRotation(PointLength point) => RotateAgainstScanRotation(origin, scanRotation, point);

        public static PointLength RotateAgainstScanRotation(PointLength center, Angle rotation, PointLength point) => Rotate(center, -rotation.Radians, point);

        public static PointLength RotateForScanRotation(PointLength center, Angle rotation, PointLength point) => Rotate(center, rotation.Radians, point);

        PointLength CenterIgnoringScanRotation(uint row, uint column)
        {
            double stepX = tileHfw.Meters * (1 - overlapX.Percent / 100), stepY = tileVfw.Meters * (1 - overlapY.Percent / 100);
            return new PointLength(new Length(origin.X.Meters + (column - (columns - 1) / 2.0) * stepX),
                new Length(origin.Y.Meters + ((rows - 1) / 2.0 - row) * stepY));
        }

        static PointLength Rotate(PointLength center, double radians, PointLength point)
        {
            double x = point.X.Meters - center.X.Meters, y = point.Y.Meters - center.Y.Meters;
            return new PointLength(new Length(center.X.Meters + x * Math.Cos(radians) - y * Math.Sin(radians)),
                new Length(center.Y.Meters + x * Math.Sin(radians) + y * Math.Cos(radians)));
        }

        /// <summary>The width that a row of tiles covers when neighbours overlap by the given percentage of a tile.</summary>
        public static Rendario.Types.Length GetTotalSize(uint count, Rendario.Types.Length tileWidth, Rendario.Types.Percentage overlap) =>
            new Rendario.Types.Length(count == 0 ? 0 : tileWidth.Meters * (1 + (count - 1) * (1 - overlap.Percent / 100)));

        /// <summary>
        /// The number of tiles of one width that cover a total width when neighbours overlap by
        /// the given percentage of a tile.
        /// </summary>
        public static uint GetTileCount(Rendario.Types.Length tileWidth, Rendario.Types.Length totalWidth, Rendario.Types.Percentage overlap)
        {
            double step = tileWidth.Meters * (1 - overlap.Percent / 100);
            double rest = totalWidth.Meters - tileWidth.Meters;
            return rest <= 1e-12 ? 1 : 1 + (uint)Math.Ceiling(rest / step - 1e-9);
        }
    }
}
