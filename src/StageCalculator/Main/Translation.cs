/*
 * Represents a translation along one signed axis: Offset in micrometers times the axis unit vector
 * gives the displacement. A single TranslateTransform3D is created lazily and then kept in step
 * with later AxisName and Offset changes. StageTransforms sets Offset after construction and adds
 * this cached transform to its groups.
 */
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main
{
    public class Translation : AtomicTransform, ITranslation
    {
        public Translation(AxisName axisName, double offset)
        {
            this.axisName = axisName;
            this.offset = offset;
        }

        /// <summary>
        /// Gets or sets the axis name.
        /// </summary>
        public AxisName AxisName
        {
            get { return axisName; }
            set
            {
                if (axisName != value)
                {
                    axisName = value;
                    UpdateTransform3D();
                }
            }
        }

        /// <summary>
        /// Gets axis unit vector.
        /// </summary>
        public Vector3D AxisVector
        {
            get { return Axes.Get(axisName); }
        }

        /// <summary>
        /// Gets or sets the translation offset in micrometers.
        /// </summary>
        public double Offset
        {
            get { return offset; }
            set
            {
                if (offset != value)
                {
                    offset = value;
                    UpdateTransform3D();
                }
            }
        }

        /// <summary>
        /// Gets the offset multiplied by the axis vector.
        /// </summary>
        public Vector3D OffsetVector
        {
            // Example: AxisName NegX with Offset 5 gives (-5, 0, 0).
            get { return AxisVector * Offset; }
        }

        private void UpdateTransform3D()
        {
            // Before the first Transform3D read there is nothing to update. The lazy getter later
            // builds from the current values, so earlier changes still take effect.
            if (transform3D != default)
            {
                transform3D.OffsetX = OffsetVector.X;
                transform3D.OffsetY = OffsetVector.Y;
                transform3D.OffsetZ = OffsetVector.Z;
            }
        }

        public override Transform3D Transform3D
        {
            get
            {
                if (transform3D == default)
                {
                    // Created once and returned as the same instance afterwards, so any group
                    // holding it sees later offset or axis changes.
                    transform3D = new TranslateTransform3D(OffsetVector);
                }

                return transform3D;
            }
        }

        private AxisName axisName;
        private double offset;
        private TranslateTransform3D transform3D;
    }
}
