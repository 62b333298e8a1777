using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Utils;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Maps.LoggingService;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Infrastructure.Shared;
using Maps.Common.Extensions;
using Position = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main
{
    /// <summary>
    /// Keeps the mapping between the mechanical stage frame and a mapped sample plane, and raises
    /// change notifications for stage moves and reconnects. Identity matrices mean the plane is not
    /// mapped.
    /// </summary>
    public class StageCalculator : BindableBase, ISemStageCalculator
    {
        /// <summary>
        /// transformsStack is a string of transform codes, one per character, read by
        /// StageTransforms. A StageTransforms is built from it on every call, so an unsupported
        /// code throws there and not here.
        /// </summary>
        public StageCalculator(ISemMicroscopeManager microscopeManager, IStage stage, string transformsStack)
        {
            this.microscopeManager = microscopeManager;
            this.stage = stage;
            this.transformsStack = transformsStack;

            // These subscriptions are never removed, so the microscope manager keeps this instance
            // alive for as long as the manager lives.
            microscopeManager.SalMicroscope.Positioning.StageMoved += salPositioning_StageMoved;
            microscopeManager.SalMicroscope.Positioning.StageMoveCompleted += salPositioning_StageMoveCompleted;
            microscopeManager.ConnectionStateChanged += microscopeManager_ConnectionStateChanged;
        }
        
        /// <summary>
        /// Gets current mechanical position.
        /// </summary>
        public Position CurrentMechanicalPosition
        {
            get
            {
                try
                {
                    // When disconnected, or when the read throws, the getter returns an empty
                    // Position with every coordinate unset. Callers must handle null X, Y, Z, R
                    // and AT.
                    if (microscopeManager.IsConnected)
                    {
                        return microscopeManager.SalMicroscope.Positioning.GetPosition(stage.DefaultCoordinateSystem).ToBaseType();
                    }
                }
                catch (Exception e)
                {
                    Log.Error(this, "Cannot retrieve stage position.", e);
                }
                return new Position();
            }
        }
        
        /// <summary>
        /// Gets current sample position.
        /// </summary>
        public Position CurrentSamplePosition
        {
            get
            {
                // Each read queries the stage once more. A single local keeps the mechanical
                // position used for this conversion consistent.
                var currentMechanicalPosition = CurrentMechanicalPosition;
                return MechanicalToSample(currentMechanicalPosition);
            }
        }

        /// <summary>
        /// Gets or sets the sample to mechanical matrix.
        /// </summary>
        public Matrix3D SampleToMechanicalMatrix
        {
            get { return sampleToMechanicalMatrix; }
            private set
            {
                // Matrix3D is a value type, so this compares by value and only a real change
                // raises a notification.
                if (sampleToMechanicalMatrix != value)
                {
                    sampleToMechanicalMatrix = value;
                    OnPropertyChanged(nameof(SampleToMechanicalMatrix));
                }
            }
        }

        /// <summary>
        /// Gets or sets the mechanical to sample matrix.
        /// </summary>
        public Matrix3D MechanicalToSampleMatrix
        {
            get { return mechanicalToSampleMatrix; }
            private set
            {
                if (mechanicalToSampleMatrix != value)
                {
                    mechanicalToSampleMatrix = value;
                    OnPropertyChanged(nameof(MechanicalToSampleMatrix));
                    // The sample position is derived through this matrix, so views bound to it
                    // must refresh as well.
                    OnPropertyChanged(nameof(CurrentSamplePosition));
                }
            }
        }

        /// <summary>
        /// Gets the translations from world move using the current position and current stage transforms stack.
        /// </summary>
        public Matrix3D WorldMoveToMechanicalTranslations
        {
            get
            {
                var stageTransforms = new StageTransforms(transformsStack, CurrentMechanicalPosition);
                return stageTransforms.WorldMoveToMechanicalTranslations;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the sample plane is mapped to mechanical axes.
        /// </summary>
        public bool IsSamplePlaneMapped
        {
            // "Mapped" means only that the matrix is not identity. A mapping that happens to equal
            // identity reads as unmapped.
            get { return !SampleToMechanicalMatrix.IsIdentity; }
        }

        /// <summary>
        /// Gets the sample tilt.
        /// </summary>
        public double SampleTilt
        {
            get { return sampleTilt; }
            private set
            {
                if (sampleTilt != value)
                {
                    sampleTilt = value;
                    OnPropertyChanged(nameof(SampleTilt));
                }
            }
        }
        
        /// <summary>
        /// Converts point in mechanical coordinates to sample coordinates.
        /// </summary>
        /// <param name="mechanicalPosition">Position in mechanical coordinates.</param>
        /// <returns>Position in sample coordinates.</returns>
        public Position MechanicalToSample(Position mechanicalPosition)
        {
            // Unmapped means both frames are the same, so the input comes back unchanged,
            // including any missing coordinates.
            if (!IsSamplePlaneMapped)
            {
                return mechanicalPosition;
            }
            // Missing X, Y or Z are taken from the live mechanical position. For example, a
            // position with only X = 50 µm set becomes (50, current Y, current Z) before it is
            // transformed.
            var pos = ConvertPosition(mechanicalPosition, CurrentMechanicalPosition);
            // R and AT are passed through unchanged. The matrix acts only on the X, Y and Z
            // translations.
            return ConvertPosition(MechanicalToSampleMatrix.Transform(pos), mechanicalPosition.R, mechanicalPosition.AT);
        }

        /// <summary>
        /// Converts point in sample coordinates to mechanical coordinates.
        /// </summary>
        /// <param name="samplePosition">Position in sample coordinates.</param>
        /// <returns>Position in mechanical coordinates.</returns>
        public Position SampleToMechanical(Position samplePosition)
        {
            if (!IsSamplePlaneMapped)
            {
                return samplePosition;
            }
            // Missing coordinates are filled from the current sample position. That position comes
            // from the live mechanical position converted through the inverse matrix.
            var pos = ConvertPosition(samplePosition, CurrentSamplePosition);
            // If no tilt is given, the tilt recorded when the plane was mapped is used.
            // IsSamplePlaneMapped is already true at this point, so the inner check always picks
            // SampleTilt.
            return ConvertPosition(SampleToMechanicalMatrix.Transform(pos), samplePosition.R, samplePosition.AT.HasValue ? samplePosition.AT : (IsSamplePlaneMapped ? Angle.FromDegrees(SampleTilt) : samplePosition.AT));
        }

        /// <summary>
        /// Maps the sample plane from the current stage pose. Sample X and Y point along negative
        /// world X and Y, and the sample normal along world Z, all expressed in mechanical
        /// translation axes.
        /// </summary>
        public void MapSamplePlane()
        {
            var xDir = new Vector3D(-1, 0, 0);
            var yDir = new Vector3D(0, -1, 0);
            var normal = new Vector3D(0, 0, 1);
            
            
            // This converts world move directions into mechanical translation directions for the
            // current rotation and tilt.
            var inverseZRotation = WorldMoveToMechanicalTranslations;
            xDir = inverseZRotation.Transform(xDir);
            yDir = inverseZRotation.Transform(yDir);
            normal = inverseZRotation.Transform(normal);

            // The basis vectors go into the rows, so the matrix turns sample-frame vectors into
            // mechanical ones. Its offset, set below, is the current mechanical XYZ.
            var inverseSampleToMechanicalMat = new Matrix3D
            {
                M11 = xDir.X,
                M12 = xDir.Y,
                M13 = xDir.Z,
                
                M21 = yDir.X,
                M22 = yDir.Y,
                M23 = yDir.Z,
                
                M31 = normal.X,
                M32 = normal.Y,
                M33 = normal.Z
            };

            var offset = ConvertPosition(CurrentMechanicalPosition, CurrentMechanicalPosition);
            inverseSampleToMechanicalMat.OffsetX = offset.X;
            inverseSampleToMechanicalMat.OffsetY = offset.Y;
            inverseSampleToMechanicalMat.OffsetZ = offset.Z;

            // Matrix3D is a struct, so this is a copy. Inverting it leaves
            // inverseSampleToMechanicalMat unchanged.
            var sampleToMechanicalMat = inverseSampleToMechanicalMat;
            sampleToMechanicalMat.Invert();

            var sourcePoint = default(Point3D);
            var rayVector = new Vector3D(0, 0, 1);
            // The sample origin and normal are carried into the other frame, and the ray along
            // them is cast onto the plane z = 0 to find the plane centre.
            sourcePoint = sampleToMechanicalMat.Transform(sourcePoint);
            rayVector = sampleToMechanicalMat.Transform(rayVector);
            var planePoint = default(Point3D);
            var planeNormal = new Vector3D(0, 0, 1);
            // The tilt is recorded only if the stage reports it. Otherwise the previous SampleTilt
            // is kept.
            if (CurrentMechanicalPosition.AT.HasValue)
            {
                SampleTilt = CurrentMechanicalPosition.AT.Value.Degrees;
            }
            if (RayPlaneIntersection(sourcePoint, rayVector, planePoint, planeNormal, out var planeCenter, out var rayLength))
            {
                var originShift = Matrix3D.Identity;
                originShift.OffsetX = planeCenter.X;
                originShift.OffsetY = planeCenter.Y;
                originShift.OffsetZ = planeCenter.Z;
                // Prepend moves the origin of the sample frame to the intersection point before
                // the basis and offset are applied.
                inverseSampleToMechanicalMat.Prepend(originShift);
                SampleToMechanicalMatrix = inverseSampleToMechanicalMat;
                // SampleToMechanicalMatrix has already taken a copy, so inverting the local here
                // does not change it.
                inverseSampleToMechanicalMat.Invert();
                MechanicalToSampleMatrix = inverseSampleToMechanicalMat;
            }
            else
            {
                SampleToMechanicalMatrix = inverseSampleToMechanicalMat;
                MechanicalToSampleMatrix = sampleToMechanicalMat;
            }
        }

        /// <summary>
        /// Sets a mapping computed elsewhere. The argument is a struct copy, so inverting it does
        /// not change the value stored just before.
        /// </summary>
        public void MapSamplePlane(Matrix3D sampleToMechanicalMat, double sampleTiltDegrees)
        {
            SampleToMechanicalMatrix = sampleToMechanicalMat;
            sampleToMechanicalMat.Invert();
            SampleTilt = sampleTiltDegrees;
            MechanicalToSampleMatrix = sampleToMechanicalMat;
        }

        public void UnmapSamplePlane()
        {
            // Identity on both matrices is exactly what IsSamplePlaneMapped reads as unmapped.
            SampleToMechanicalMatrix = Matrix3D.Identity;
            MechanicalToSampleMatrix = Matrix3D.Identity;
            SampleTilt = 0;
        }
        
        private void salPositioning_StageMoveCompleted(object sender, EventArgs e)
        {
            OnPropertyChanged("CurrentMechanicalPosition");
            OnPropertyChanged("CurrentSamplePosition");
        }
    
        private void salPositioning_StageMoved(object sender, EventArgs<Rendario.Applications.SAL.Position> e)
        {
            OnPropertyChanged("CurrentMechanicalPosition");
            OnPropertyChanged("CurrentSamplePosition");
        }

        /// <summary>
        /// On disconnect nothing is raised. Bindings keep their last value until the next connect
        /// or stage move.
        /// </summary>
        private void microscopeManager_ConnectionStateChanged(object sender, EventArgs e)
        {
            if (microscopeManager.IsConnected)
            {
                OnPropertyChanged("CurrentMechanicalPosition");
                OnPropertyChanged("CurrentSamplePosition");
            }
        }

        /// <summary>
        /// Gets a snapshot of the current stage state to be used later on.
        /// </summary>
        /// <returns>Stage state.</returns>
        public ISemStageState GetStageState()
        {
            // The transforms and the mechanical position stored come from one stage read, so they
            // agree even while the stage moves.
            var mechanicalPosition = CurrentMechanicalPosition;
            var stageTransforms = new StageTransforms(transformsStack, mechanicalPosition);
            return new StageState(mechanicalPosition, stageTransforms.StageTransform, stageTransforms.WorldMoveToMechanicalTranslations);
        }

        /// <summary>
        /// Calculates eucentric position based on history of stage states.
        /// </summary>
        /// <param name="stageHistory">History of stage states.</param>
        /// <returns>Eucentric position.</returns>
        public Position CalculateEucentricPosition(IList<ISemStageState> stageHistory)
        {
            var vPoint = CalculateEucentricPositionFromHistory(stageHistory);
            return new Position(Length.FromMicrometers(vPoint.X), Length.FromMicrometers(vPoint.Y),
                Length.FromMicrometers(vPoint.Z), CurrentMechanicalPosition.R, CurrentMechanicalPosition.AT, null);
        }
        
        /// <summary>
        /// Averages one eucentric estimate for each unordered pair of states. For n states that is
        /// n(n-1)/2 estimates, so 4 states give 6.
        /// </summary>
        private Point3D CalculateEucentricPositionFromHistory(IList<ISemStageState> stageHistory)
        {
            var averageEucentricPosition = new Point3D(0, 0, 0);
            var positionsCount = 0;
            for (int i = 0; i < stageHistory.Count - 1; i++)
            {
                for (int j = i + 1; j < stageHistory.Count; j++)
                {
                    var eucentricPosition = GetEucentricTranslationsFromHistory(stageHistory, i, j);
                    averageEucentricPosition.X += eucentricPosition.X;
                    averageEucentricPosition.Y += eucentricPosition.Y;
                    averageEucentricPosition.Z += eucentricPosition.Z;
                    positionsCount++;
                }
            }
            // With fewer than two states positionsCount is 0, and 0/0 makes every coordinate NaN.
            averageEucentricPosition.X /= positionsCount;
            averageEucentricPosition.Y /= positionsCount;
            averageEucentricPosition.Z /= positionsCount;
            return averageEucentricPosition;
        }

        private Point3D GetEucentricTranslationsFromHistory(IList<ISemStageState> stageHistory, int firstIndex, int secondIndex)
        {
            var calculator = new SpacePositionCalculator();
            var origin = new Point3D(0, 0, 0);
            var normal = new Vector3D(0, 0, 1);
            // A state not created by GetStageState makes the cast return null, and the next line
            // then throws NullReferenceException.
            var state1 = stageHistory[firstIndex] as StageState;
            var state2 = stageHistory[secondIndex] as StageState;

            var inverseStageTransform = state1.StageTransform.Inverse;
            var transformedOrigin = inverseStageTransform.Transform(origin);
            // This is the beam (+Z) direction of state 1 in stage coordinates, re-expressed
            // through state 2's stage transform, giving it in state 2's frame.
            var zAxisRayDir = inverseStageTransform.Transform(origin + normal) - transformedOrigin;
            normal = state2.StageTransform.Transform(zAxisRayDir);
            normal.Normalize();
            
            // Differences in mechanical translation are mapped back into world moves with state
            // 2's inverted correction matrix, so both rays share one frame.
            var translations = state1.MechanicalTranslations - state2.MechanicalTranslations;
            var inverseCorrection = state2.CorrectionMatrix;
            inverseCorrection.Invert();
            var transformedTranslations = inverseCorrection.Transform(translations);
            
            origin += transformedTranslations;
            
            // Two rays: state 1's beam axis shifted by the move, and state 2's beam along +Z
            // through the origin. Their closest point is taken as the eucentric point.
            calculator.AddRay(origin, normal);
            calculator.AddRay(new Point3D(0, 0, 0), new Vector3D(0, 0, 1));
            calculator.CalculatePosition();
            var nonTransformedEucentricPosition = calculator.Position.ToPoint3D() - new Point3D(0, 0, 0);
            var translatedEucentricPos = state2.CorrectionMatrix.Transform(nonTransformedEucentricPosition);
            
            // The result is converted back to mechanical translations and made absolute using
            // state 2's position.
            return state2.MechanicalTranslations + translatedEucentricPos;
        }

        /// <summary>
        /// Calculates the distance between a point and a plane in O(1).
        /// </summary>
        /// <param name="planeNormal">Normal of a plane.</param>
        /// <param name="planeOrigin">Point on the plane.</param>
        /// <param name="point">Distance point.</param>
        /// <returns>Distance between point and the plane.</returns>
        public static double GetDistance(Vector3D planeNormal, Point3D planeOrigin, Point3D point)
        {
            // Signed distance. It is positive on the normal side, and it is a true distance only
            // if planeNormal has unit length.
            return Vector3D.DotProduct(planeNormal, point - planeOrigin);
        }

        /// <summary>
        /// Calculates the closest point on a plane to a given point in O(1).
        /// </summary>
        /// <param name="planeNormal">Normal of a plane.</param>
        /// <param name="planeOrigin">Point on the plane.</param>
        /// <param name="point">Point.</param>
        /// <returns>Closest point on a plane.</returns>
        public static Point3D GetClosestPointOnPlane(Vector3D planeNormal, Point3D planeOrigin, Point3D point)
        {
            // Assumes a unit normal. A normal of length 2 would move the point four times the
            // distance along it.
            var distance = Vector3D.DotProduct(planeNormal, point - planeOrigin);
            return point - planeNormal * distance;
        }

        /// <summary>
        /// Calculates intersection point of Ray and Plane
        /// </summary>
        /// <param name="rayBegin">Ray's source point.</param>
        /// <param name="rayDir">Ray's direction.</param>
        /// <param name="planePoint">Point on the plane.</param>
        /// <param name="planeNormal">Plane's normal.</param>
        /// <param name="outIntersection">Intersection point.</param>
        /// <param name="outRayLength">Length of ray from rayBegin.</param>
        /// <returns>True if intersection was found.</returns>
        public static bool RayPlaneIntersection(Point3D rayBegin, Vector3D rayDir, Point3D planePoint, Vector3D planeNormal, out Point3D outIntersection, out double outRayLength)
        {
            var dist = Vector3D.DotProduct(planeNormal, (rayBegin - planePoint));
            var bottom = Vector3D.DotProduct(planeNormal, rayDir);

            // A denominator near zero means the ray lies parallel to the plane. The outs are
            // zeroed and false is returned, with no division.
            if (Math.Abs(bottom) < 0.000000001)
            {
                outIntersection = new Point3D();
                outRayLength = 0;
                return false; // parallel
            }

            // The length may be negative when the plane lies behind rayBegin. It is in units of
            // rayDir, not of distance.
            outRayLength = -dist / bottom;
            outIntersection = rayBegin + rayDir * outRayLength;
            return true;
        }

        /// <summary>
        /// Converts Position to point3d, using a fallback position if the coordinate is missing in the input position.
        /// </summary>
        /// <param name="srcPos">Position to convert.</param>
        /// <param name="fallbackPos">Position used to get coordinates if missing in input position.</param>
        /// <returns>Position in Point3D format.</returns>
        private static Point3D ConvertPosition(Position srcPos, Position fallbackPos)
        {
            var pos = new Point3D();
            // A coordinate missing from both positions stays 0.
            if (srcPos.X.HasValue)
            {
                pos.X = srcPos.X.Value.Micrometers;
            }
            else if (fallbackPos.X.HasValue)
            {
                pos.X = fallbackPos.X.Value.Micrometers;
            }

            if (srcPos.Y.HasValue)
            {
                pos.Y = srcPos.Y.Value.Micrometers;
            }
            else if (fallbackPos.Y.HasValue)
            {
                pos.Y = fallbackPos.Y.Value.Micrometers;
            }

            if (srcPos.Z.HasValue)
            {
                pos.Z = srcPos.Z.Value.Micrometers;
            }
            else if (fallbackPos.Z.HasValue)
            {
                pos.Z = fallbackPos.Z.Value.Micrometers;
            }

            return pos;
        }

        /// <summary>
        /// Converts point3d to full position, using supplied rotations.
        /// </summary>
        /// <param name="srcPos">Point to convert.</param>
        /// <param name="r">R to set on returned position.</param>
        /// <param name="t">T to set on returned position.</param>
        private static Position ConvertPosition(Point3D srcPos, Angle? r, Angle? t)
        {
            return new Position(Length.FromMicrometers(srcPos.X), Length.FromMicrometers(srcPos.Y), Length.FromMicrometers(srcPos.Z), r, t, null);
        }

        private ISemMicroscopeManager microscopeManager;
        private IStage stage;
        private string transformsStack;
        private double sampleTilt;
        private Matrix3D sampleToMechanicalMatrix = Matrix3D.Identity;
        private Matrix3D mechanicalToSampleMatrix = Matrix3D.Identity;
    }
}
