/*
 * A mutable X, Y, Z coordinate holder that converts to and from a WPF Point3D; the parameterless
 * constructor places it at the origin.
 */
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Utils
{
  public class Position : IPosition
  {
    public Position()
      : this(0, 0, 0)
    {
    }

    public Position(Point3D point)
      : this(point.X, point.Y, point.Z)
    {
    }

    public Position(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    /// <summary>
    /// Returns a fresh Point3D value, so changing it does not move this position.
    /// </summary>
    public Point3D ToPoint3D()
    {
      return new Point3D(X, Y, Z);
    }
  }
}
