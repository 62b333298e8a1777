/*
 * Models X/Y shifts and positions in meters in two frames, the stage's and the image's (beam),
 * with conversions between them. BeamShiftXYCorrection and StageXYCorrection are differences,
 * while StageXYPosition and BeamShiftXYPosition are absolute points. The operators keep the kinds
 * apart: two stage positions subtract to a stage correction, and a correction moves a position.
 * ToStage and ToBeamShift rotate by the scan rotation in opposite senses, so at the same angle
 * each undoes the other.
 */
namespace Plugin.SEM.Interfaces.DataStructures
{
    using System;
    using Rendario;
    using Rendario.Applications.Perseus.Base.Types;

    /// <summary>A difference along X and Y.</summary>
    public class Delta<T>
    {
        public Delta()
        {
        }

        public Delta(T deltaX, T deltaY)
        {
            DeltaX = deltaX;
            DeltaY = deltaY;
        }

        public T DeltaX { get; set; }
        public T DeltaY { get; set; }
    }

    /// <summary>
    /// A shift of the image in meters, along the image's X and Y: the stage's frame turned by the
    /// scan rotation.
    /// </summary>
    public class BeamShiftXYCorrection : Delta<double>
    {
        public BeamShiftXYCorrection()
        {
        }

        public BeamShiftXYCorrection(double x, double y)
            : base(x, y)
        {
        }

        /// <summary>
        /// A null source gives a zero shift instead of throwing.
        /// </summary>
        public BeamShiftXYCorrection(BeamShiftXYCorrection other) : this(other?.DeltaX ?? 0, other?.DeltaY ?? 0)
        {
        }

        /// <summary>
        /// Unlike the copy constructor above, this one reads shift.X directly, so a null pair
        /// throws.
        /// </summary>
        public BeamShiftXYCorrection(Pair<double> shift) : this(shift.X, shift.Y)
        {
        }

        /// <summary>
        /// Rotates counterclockwise by the scan rotation: at 90 degrees the beam shift (1, 0)
        /// becomes the stage correction (0, 1), and (0, 1) becomes (-1, 0), up to rounding.
        /// </summary>
        public StageXYCorrection ToStage(double scanRotation_deg)
        {
            double angle = scanRotation_deg * Math.PI / 180;
            return new StageXYCorrection(
                DeltaX * Math.Cos(angle) - DeltaY * Math.Sin(angle),
                DeltaX * Math.Sin(angle) + DeltaY * Math.Cos(angle));
        }

        public static BeamShiftXYCorrection operator +(BeamShiftXYCorrection a, BeamShiftXYCorrection b) =>
            new BeamShiftXYCorrection(a.DeltaX + b.DeltaX, a.DeltaY + b.DeltaY);

        public static BeamShiftXYCorrection operator -(BeamShiftXYCorrection a, BeamShiftXYCorrection b) =>
            new BeamShiftXYCorrection(a.DeltaX - b.DeltaX, a.DeltaY - b.DeltaY);
    }

    /// <summary>A difference of stage positions in meters, in the stage's frame.</summary>
    public class StageXYCorrection : Delta<double>
    {
        public StageXYCorrection(double x, double y)
            : base(x, y)
        {
        }

        /// <summary>
        /// Applies the transpose of ToStage's rotation: at 90 degrees the stage correction (0, 1)
        /// turns back into the beam shift (1, 0).
        /// </summary>
        public BeamShiftXYCorrection ToBeamShift(double scanRotation_deg)
        {
            double angle = scanRotation_deg * Math.PI / 180;
            return new BeamShiftXYCorrection(
                DeltaX * Math.Cos(angle) + DeltaY * Math.Sin(angle),
                -DeltaX * Math.Sin(angle) + DeltaY * Math.Cos(angle));
        }

        public static StageXYCorrection operator +(StageXYCorrection a, StageXYCorrection b) =>
            new StageXYCorrection(a.DeltaX + b.DeltaX, a.DeltaY + b.DeltaY);

        public static StageXYCorrection operator -(StageXYCorrection a) =>
            new StageXYCorrection(-a.DeltaX, -a.DeltaY);

        public static StageXYCorrection operator -(StageXYCorrection a, StageXYCorrection b) =>
            new StageXYCorrection(a.DeltaX - b.DeltaX, a.DeltaY - b.DeltaY);
    }

    /// <summary>A stage position in meters.</summary>
    public class StageXYPosition
    {
        public StageXYPosition()
        {
        }

        public StageXYPosition(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// Only X and Y are carried, as lengths in meters; the third part is passed as null.
        /// </summary>
        public Position ToBasePosition() => new Position(new Length(X, Length.LengthUnit.Meter), new Length(Y, Length.LengthUnit.Meter), null);

        public override string ToString() => $"({X}, {Y})";

        /// <summary>
        /// For example, (3, 5) minus (1, 2) is the correction (2, 3), and (1, 2) plus that
        /// correction gives back (3, 5).
        /// </summary>
        public static StageXYCorrection operator -(StageXYPosition a, StageXYPosition b) => new StageXYCorrection(a.X - b.X, a.Y - b.Y);

        public static StageXYPosition operator +(StageXYPosition a, StageXYCorrection b) => new StageXYPosition(a.X + b.DeltaX, a.Y + b.DeltaY);

        public static StageXYPosition operator -(StageXYPosition a, StageXYCorrection b) => new StageXYPosition(a.X - b.DeltaX, a.Y - b.DeltaY);
    }

    /// <summary>The beam shift in meters, along the image's X and Y.</summary>
    public class BeamShiftXYPosition : Pair<double>
    {
        public BeamShiftXYPosition(double x, double y)
            : base(x, y)
        {
        }

        public BeamShiftXYPosition(Pair<double> other)
            : base(other)
        {
        }

        /// <summary>
        /// Reads the correction as an absolute beam shift measured from zero.
        /// </summary>
        public BeamShiftXYPosition(BeamShiftXYCorrection correction)
            : base(correction.DeltaX, correction.DeltaY)
        {
        }

        public override string ToString() => $"({X}, {Y})";

        /// <summary>
        /// Only a correction can be added to a beam shift position; the result is a new object and
        /// a stays unchanged.
        /// </summary>
        public static BeamShiftXYPosition operator +(BeamShiftXYPosition a, BeamShiftXYCorrection b) =>
            new BeamShiftXYPosition(a.X + b.DeltaX, a.Y + b.DeltaY);
    }
}
