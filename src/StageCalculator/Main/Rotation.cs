/*
 * Wraps a WPF RotateTransform3D built from a named axis, a center and an angle. The transform is
 * created lazily on the first read of Transform3D and then kept. After that, each setter writes
 * its change into the same instance, so anything holding the transform follows later changes.
 * Before the first read, setters only change the fields.
 */
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main
{
  public abstract class AtomicTransform : IAtomicTransform
  {
    public abstract Transform3D Transform3D { get; }
  }

  public class Rotation : AtomicTransform, IRotation
  {
    /// <summary>
    /// Rotates about the origin.
    /// </summary>
    public Rotation(AxisName axisName, double angle)
    {
      center = new Point3D(0.0, 0.0, 0.0);
      this.axisName = axisName;
      this.angle = angle;
    }

    public Rotation(Point3D center, AxisName axisName, double angle)
    {
      this.center = center;
      this.axisName = axisName;
      this.angle = angle;
    }

    public Point3D Center
    {
      get { return center; }
      set
      {
        // Setting an equal value does nothing, so the cached transform is touched only on a real
        // change.
        if (center != value)
        {
          center = value;
          if (transform3D != null)
          {
            transform3D.CenterX = center.X;
            transform3D.CenterY = center.Y;
            transform3D.CenterZ = center.Z;
          }
        }
      }
    }

    public AxisName AxisName
    {
      get { return axisName; }
      set
      {
        if (axisName != value)
        {
          axisName = value;
          if (transform3D != null)
            ((AxisAngleRotation3D) transform3D.Rotation).Axis = AxisVector;
        }
      }
    }

    /// <summary>
    /// Looked up from Axes for the current axis name on each read, so the vector follows AxisName
    /// changes.
    /// </summary>
    public Vector3D AxisVector
    {
      get { return Axes.Get(axisName); }
    }

    public double Angle
    {
      get { return angle; }
      set
      {
        if (angle != value)
        {
          angle = value;
          if (transform3D != null)
            ((AxisAngleRotation3D) transform3D.Rotation).Angle = angle;
        }
      }
    }

    private Point3D center;
    private AxisName axisName;
    private double angle;
    private RotateTransform3D transform3D;

    public override Transform3D Transform3D
    {
      get
      {
        if (transform3D == null)
        {
          // AxisAngleRotation3D takes the angle in degrees.
          transform3D = new RotateTransform3D(new AxisAngleRotation3D(AxisVector, Angle), Center);
        }
        return transform3D;
      }
    }
  }
}
