using System.Windows.Media.Media3D;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Utils
{
  /// <summary>
  /// Collects rays and estimates the point where they come closest together, by averaging the
  /// pairwise closest points.
  /// </summary>
  public class SpacePositionCalculator
  {
    private IPosition position;

    List<Ray3D> rays = new List<Ray3D>();

    public SpacePositionCalculator()
    {
    }

    public void ClearRays()
    {
      rays.Clear();
    }

    /// <summary>
    /// adds a ray with the source "start" and direction "dir"
    /// </summary>
    /// <param name="start"></param>
    /// <param name="dir"></param>
    public void AddRay(Point3D start, Vector3D dir)
    {
      rays.Add(new Ray3D(start, dir));
    }

    /// <summary>
    /// The best approximation of a position where the lines are closes together
    /// </summary>
    public IPosition Position
    {
      get { return position; }
      private set
      {
        if (position != value)
        {
          position = value;
        }
      }
    }

    /// <summary>
    /// calculates the position (start source of the rays) where the rays are closest together
    /// and prepares the information about it in Position
    /// </summary>
    public void CalculatePosition()
    {
      List<Point3D> points = new List<Point3D>();
      // Every unordered pair is visited once; n rays give n(n-1)/2 candidate points, e.g. 3 rays
      // give 3.
      for (int i = 0; i < rays.Count - 1; i++)
      {
        for (int j = i + 1; j < rays.Count; j++)
        {
          Point3D point;
          if (GetClosestPoint(rays[i], rays[j], out point))
          {
            points.Add(point);
          }
        }
      }

      if (points.Count > 0)
      {
        double x = 0;
        double y = 0;
        double z = 0;
        foreach (Point3D point in points)
        {
          x += point.X;
          y += point.Y;
          z += point.Z;
        }
        Position = new Position(x / points.Count, y / points.Count, z / points.Count);
      }
      else
        Position = null;
    }

    /// <summary>
    /// gets the closest point to two rays
    /// </summary>
    /// <param name="ray1"></param>
    /// <param name="ray2"></param>
    /// <param name="closestPoint"></param>
    /// <returns></returns>
    private bool GetClosestPoint(Ray3D ray1, Ray3D ray2, out Point3D closestPoint)
    {
      // This relies on Ray3D holding unit directions, so dot is the cosine of the angle between
      // the rays and bottom is its squared sine.
      double dot = Vector3D.DotProduct(ray1.Dir, ray2.Dir);
      double bottom = 1 - dot * dot;

      // bottom is 0 for parallel or anti-parallel rays, and rounding leaves a trace of it for
      // nearly parallel ones; there is then no unique closest pair, so the pair is skipped.
      if (bottom > 1e-12)
      {
        Vector3D w0 = ray1.Start - ray2.Start;
        double x = Vector3D.DotProduct(ray1.Dir, w0);
        double y = Vector3D.DotProduct(ray2.Dir, w0);

        double d = (dot * y - x) / bottom;
        double e = (y - dot * x) / bottom;

        Point3D xPoint = ray1.PointOnLine(d);
        Point3D yPoint = ray2.PointOnLine(e);
        // The midpoint of the shortest segment between the two lines; d and e may be negative, so
        // the lines are treated as infinite.
        closestPoint = xPoint + ((yPoint - xPoint) / 2.0);
        return true;
      }

      closestPoint = ray1.Start;
      return false;
    }
  }

  /// <summary>
  /// type for three dimensional rays with a two directionless straight halfs in point if origin Start
  /// </summary>
  public struct Ray3D
  {
    /// <summary>
    /// Normalizes the direction it is given, which GetClosestPoint depends on; a zero vector yields
    /// NaN components.
    /// </summary>
    public Ray3D(Point3D start, Vector3D dir)
      : this()
    {
      Start = start;
      dir.Normalize();
      Dir = dir;
    }

    /// <summary>
    /// returns start + Dir * d
    /// </summary>
    /// <param name="d"></param>
    /// <returns></returns>
    public Point3D PointOnLine(double d)
    {
      return Start + Dir * d;
    }

    /// <summary>
    /// Origin of the ray
    /// </summary>
    public Point3D Start { get; private set; }

    /// <summary>
    /// Direction in that the ray points
    /// </summary>
    public Vector3D Dir { get; private set; }
  }
}
