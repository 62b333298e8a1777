/*
 * Maps each of six signed axis names to its unit direction vector. Translation uses these vectors
 * to orient its offset, and StageTransforms uses them as the starting row vectors of its
 * world-move matrix.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces
{
    /// <summary>
    /// Static class containing axis directions in unit Vector3D format.
    /// </summary>
    public static class Axes
    {
        public static Vector3D Get(AxisName axisName)
        {
            // A name outside the six keys below throws KeyNotFoundException. Vector3D is a struct,
            // so callers get a copy and cannot alter the table.
            return privateAxes[axisName];
        }

        private static Dictionary<AxisName, Vector3D> privateAxes = new Dictionary<AxisName, Vector3D>
        {
            {AxisName.X, new Vector3D(1, 0, 0)},
            {AxisName.NegX, new Vector3D(-1, 0, 0)},
            {AxisName.Y, new Vector3D(0, 1, 0)},
            {AxisName.NegY, new Vector3D(0, -1, 0)},
            {AxisName.Z, new Vector3D(0, 0, 1)},
            {AxisName.NegZ, new Vector3D(0, 0, -1)}
        };
    }
}
