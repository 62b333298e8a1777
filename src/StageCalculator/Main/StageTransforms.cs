/*
 * Parses a string of axis codes into an ordered chain of rotations and translations, then sets
 * each one from the current stage reading. From that chain it derives two results. StageTransform
 * composes the chain in string order. WorldMoveToMechanicalTranslations turns a world-space
 * displacement into X/Y/Z axis offsets. Everything is computed once in the constructor, and
 * StageCalculator builds a fresh instance for each query.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Media3D;
using Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Plugin.SEM.Infrastructure.Shared;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager.StageCalculator.Main
{
    internal class StageTransforms : BindableBase
    {
        public StageTransforms(string transformsStack, Position currentMechanicalPos)
        {
            this.transformsStack = transformsStack;
            atomicTransforms.Clear();
            transforms.Clear();
            // Each character adds one atomic transform, in string order. Keys are upper-cased, so
            // a string with both 'X' and 'x', or any repeated letter, makes Add throw
            // ArgumentException.
            foreach (var transform in transformsStack)
            {
                var atomicTransform = CreateTransform(transform);
                atomicTransforms.Add(char.ToUpperInvariant(transform), atomicTransform);
                transforms.Add(atomicTransform);
            }

            // A coordinate missing from the reading leaves its transform at the zero it was
            // created with. A present X with no 'X' or 'x' code in the string throws
            // KeyNotFoundException.
            if (currentMechanicalPos.X.HasValue)
            {
                (atomicTransforms['X'] as ITranslation).Offset = currentMechanicalPos.X.Value.Micrometers;
            }
            if (currentMechanicalPos.Y.HasValue)
            {
                (atomicTransforms['Y'] as ITranslation).Offset = currentMechanicalPos.Y.Value.Micrometers;
            }
            if (currentMechanicalPos.Z.HasValue)
            {
                (atomicTransforms['Z'] as ITranslation).Offset = currentMechanicalPos.Z.Value.Micrometers;
            }
            if (currentMechanicalPos.R.HasValue)
            {
                (atomicTransforms['R'] as IRotation).Angle = currentMechanicalPos.R.Value.Degrees;
            }
            // The AT tilt reading drives the 'T' rotation, which turns about the X axis, or about
            // negative X when the code is 't'.
            if (currentMechanicalPos.AT.HasValue)
            {
                (atomicTransforms['T'] as IRotation).Angle = currentMechanicalPos.AT.Value.Degrees;
            }

            // Both calculations read the offsets and angles set above, so they must run after
            // them.
            CalculateStageTransform();
            CalculateWorldMoveToMechanicalTranslationsMatrix();
        }

        /// <summary>
        /// Gets the stage transform.
        /// </summary>
        public Transform3D StageTransform
        {
            get { return stageTransform; }
            private set
            {
                if (stageTransform != value)
                {
                    stageTransform = value;
                    OnPropertyChanged(nameof(StageTransform));
                }
            }
        }

        /// <summary>
        /// Gets the translations world move matrix.
        /// </summary>
        public Matrix3D WorldMoveToMechanicalTranslations
        {
            get { return worldMoveToMechanicalTranslations; }
            private set
            {
                if (worldMoveToMechanicalTranslations != value)
                {
                    worldMoveToMechanicalTranslations = value;
                    OnPropertyChanged(nameof(WorldMoveToMechanicalTranslations));
                }
            }
        }
        
        /// <summary>
        /// Uppercase letters use positive axes and lowercase letters use negated ones. R rotates
        /// about Z and T about X. Any other character, including a space, throws
        /// NotSupportedException.
        /// </summary>
        private IAtomicTransform CreateTransform(char transformCode)
        {
            switch (transformCode)
            {
                case 'R':
                    return CreateRotation(AxisName.Z);
                case 'r':
                    return CreateRotation(AxisName.NegZ);
                case 'T':
                    return CreateRotation(AxisName.X);
                case 't':
                    return CreateRotation(AxisName.NegX);
                case 'X':
                    return CreateTranslation(AxisName.X);
                case 'x':
                    return CreateTranslation(AxisName.NegX);
                case 'Y':
                    return CreateTranslation(AxisName.Y);
                case 'y':
                    return CreateTranslation(AxisName.NegY);
                case 'Z':
                    return CreateTranslation(AxisName.Z);
                case 'z':
                    return CreateTranslation(AxisName.NegZ);
                default:
                    throw new System.NotSupportedException(string.Format("TransformCode {0} is not supported", transformCode));
            }
        }

        /// <summary>
        /// Every rotation starts at angle 0. CreateTransform passes only the axis, so
        /// rotationCenter is null for all calls shown.
        /// </summary>
        private IRotation CreateRotation(AxisName axis = AxisName.X, Point3D? rotationCenter = null)
        {
            if (rotationCenter != null)
            {
                return new Rotation(rotationCenter.Value, axis, 0);
            }
            return new Rotation(axis, 0);
        }

        private ITranslation CreateTranslation(AxisName axis = AxisName.X)
        {
            return new Translation(axis, 0);
        }

        private void CalculateStageTransform()
        {
            var stageTransform = new Transform3DGroup();
            for (var i = 0; i < transforms.Count; i++)
            {
                var atomicTransform = transforms[i];
                // Adds each child's own Transform3D object. Translation returns its cached
                // instance, so later Offset changes show through this group.
                stageTransform.Children.Add(atomicTransform.Transform3D);
            }

            StageTransform = stageTransform;
        }
        
        /// <summary>
        /// Each row starts as one translation axis vector and is turned by every rotation that
        /// comes after it in the string. Inverting the matrix turns a world move into axis offsets.
        /// Example: for "xyz" with no rotations the rows are (-1,0,0), (0,-1,0) and (0,0,-1). The
        /// inverse is the same matrix, so a world move of (5,0,0) becomes an X offset of -5.
        /// </summary>
        private void CalculateWorldMoveToMechanicalTranslationsMatrix()
        {
            var outTransformGroup = new Transform3DGroup();
            var translationTransformsToApply = new List<char> {'X', 'Y', 'Z'};
            var inverseTransformMatrices = new Dictionary<char, Vector3D>();

            foreach (var transform in translationTransformsToApply)
            {
                // Uses the axis stored in the translation for that letter, so the code 'x' starts
                // its row at (-1,0,0). The string must contain all three translation letters.
                inverseTransformMatrices.Add(transform, Axes.Get((atomicTransforms[transform] as ITranslation).AxisName));
            }
            
            for (var i = transformsStack.Length - 1; i >= 0; --i)
            {
                var transform = char.ToUpperInvariant(transformsStack[i]);
                if (translationTransformsToApply.Contains(transform))
                {
                    // Value multiplies only the rotations met so far, which are those later in the
                    // string. Transforming a vector ignores any offset.
                    inverseTransformMatrices[transform] = outTransformGroup.Value.Transform(inverseTransformMatrices[transform]);
                }
                else
                {
                    var inverseTransform = atomicTransforms[transform];
                    // Walking backwards and inserting at index 0 keeps the group in string order.
                    outTransformGroup.Children.Insert(0, inverseTransform.Transform3D);
                }
            }
            
            var inverseTransformMat = new Matrix3D
            {
                M11 = inverseTransformMatrices['X'].X,
                M12 = inverseTransformMatrices['X'].Y,
                M13 = inverseTransformMatrices['X'].Z,
                
                M21 = inverseTransformMatrices['Y'].X,
                M22 = inverseTransformMatrices['Y'].Y,
                M23 = inverseTransformMatrices['Y'].Z,
                
                M31 = inverseTransformMatrices['Z'].X,
                M32 = inverseTransformMatrices['Z'].Y,
                M33 = inverseTransformMatrices['Z'].Z
            };
            // Matrix3D.Invert throws InvalidOperationException if the rows are not linearly
            // independent.
            inverseTransformMat.Invert();
            WorldMoveToMechanicalTranslations = inverseTransformMat;
        }

        /// <summary>
        /// Keyed by the upper-cased code, so lowercase codes are looked up through their uppercase
        /// letter.
        /// </summary>
        private readonly Dictionary<char, IAtomicTransform> atomicTransforms = new Dictionary<char, IAtomicTransform>();
        private readonly ObservableCollection<IAtomicTransform> transforms = new ObservableCollection<IAtomicTransform>();
        private Transform3D stageTransform = Transform3D.Identity;
        private Matrix3D worldMoveToMechanicalTranslations;
        private string transformsStack;
    }
}
