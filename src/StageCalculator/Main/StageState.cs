/*
 * Holds a snapshot of one stage read: the mechanical position, the composed stage transform and
 * the world-move-to-mechanical matrix. The eucentric calculation in StageCalculator pairs two of
 * these and uses MechanicalTranslations as plain micrometer coordinates.
 */
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main
{
    internal class StageState : ISemStageState
    {
        public StageState(Position mechanicalPosition, Transform3D stageTransform, Matrix3D correctionMatrix)
        {
            MechanicalPosition = mechanicalPosition;
            StageTransform = stageTransform;
            CorrectionMatrix = correctionMatrix;
            // Reads Value on X, Y and Z, so the position must have all three coordinates set.
            MechanicalTranslations = new Point3D(mechanicalPosition.X.Value.Micrometers,
                mechanicalPosition.Y.Value.Micrometers,
                mechanicalPosition.Z.Value.Micrometers);
        }

        public Position MechanicalPosition { get; private set; }
        public Transform3D StageTransform { get; private set; }
        public Matrix3D CorrectionMatrix { get; private set; }
        public Point3D MechanicalTranslations { get; private set; }
    }
}
