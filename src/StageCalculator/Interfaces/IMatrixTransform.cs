using System.Windows.Media.Media3D;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces
{
    /// <summary>
    /// Defines the interface for a basic underlying transformation.
    /// </summary>
    public interface IAtomicTransform
    {
        /// <summary>
        /// Converts into a <see cref="Transform3D"/> representation.
        /// </summary>
        Transform3D Transform3D { get; }
    }

    /// <summary>
    /// Defines an underlying translation.
    /// </summary>
    public interface ITranslation : IAtomicTransform
    {
        /// <summary>
        /// The axis in the direction of which to translate. You cannot specify a translation in multiple directions.
        /// </summary>
        AxisName AxisName { get; set; }

        /// <summary>
        /// The offset by which the translation is performed.
        /// </summary>
        double Offset { get; set; }
    }

    /// <summary>
    /// Defines the interface for an underlying rotation.
    /// </summary>
    public interface IRotation : IAtomicTransform
    {
        /// <summary>
        /// The center point for the rotation.
        /// </summary>
        Point3D Center { get; set; }

        /// <summary>
        /// The axis around which to rotate. You cannot specify a rotation around multiple Axes.
        /// </summary>
        AxisName AxisName { get; set; }

        /// <summary>
        /// The angle by which the rotation is performed in degrees.
        /// </summary>
        double Angle { get; set; }
    }

    /// <summary>
    /// Defines the interface for a rotary vector.
    /// </summary>
    public interface IPosition
    {
        /// <summary>
        /// Angle around xAxis in degrees.
        /// </summary>
        double X { get; set; }

        /// <summary>
        /// Angle around yAxis in degrees.
        /// </summary>
        double Y { get; set; }

        /// <summary>
        /// Angle around zAxis in degrees.
        /// </summary>
        double Z { get; set; }

        /// <summary>
        /// Converts this object into a <see cref="Point3D"/> with the same <see cref="X"/>, <see cref="Y"/> and <see cref="Z"/> values.
        /// </summary>
        /// <returns>A new Point3D object.</returns>
        Point3D ToPoint3D();
    }

    /// <summary>
    /// Defines values for all different axes.
    /// </summary>
    public enum AxisName
    {
        /// <summary>
        /// The positiveX-Axis
        /// </summary>
        X,
        /// <summary>
        /// The negativeX-Axis
        /// </summary>
        NegX,
        /// <summary>
        /// The positiveY-Axis
        /// </summary>
        Y,
        /// <summary>
        /// The negativeY-Axis
        /// </summary>
        NegY,
        /// <summary>
        /// The positiveZ-Axis
        /// </summary>
        Z,
        /// <summary>
        /// The negativeZ-Axis
        /// </summary>
        NegZ
    }
}
