/*
 * Copies column settings in both directions between a FakeColumnPreset and an ISemMeaEnergyLevel.
 * Working distance lives on the preset as a correction against a caller-supplied reference, so a
 * round trip must use the same reference both ways. The preset-to-level direction fills high
 * voltage, while the level-to-preset direction fills beam current derived from spot size. The two
 * Convert overloads move vector values between DoublePair and DoubleXY.
 */
using System;

using Rendario.Applications.Perseus.Plugin.SEM.MEAProcessing;

using Rendario.Types;

using Plugin.SEM.Infrastructure;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Infrastructure.OpticsConvertors;

using Plugin.SEM.XTUIInteroperability;
using WCFBidirectionalConnection.Interfaces.Datastructures;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public static class EnergyLevelColumnPresetConvertor
    {
        /// <summary>
        /// Working distance, gain and offset are written only when the energy level has them, so
        /// absent values leave the preset untouched; for example a working distance of 10.5 with
        /// reference 10.0 stores a correction of 0.5.
        /// </summary>
        public static void FillColumnPresetByEnergyLevel(FakeColumnPreset cp, ISemMeaEnergyLevel el, double workingDistanceReference)
        {
            if (cp == null || el == null)
            {
                return;
            }

            cp.HighVoltage = el.BeamHighVoltage.RawValue;

            if (el.SemMeaEnergyLevelOptics.WorkingDistance.HasValue)
            {
                cp.WorkingDistanceCorr = el.SemMeaEnergyLevelOptics.WorkingDistance.Value - workingDistanceReference;
            }

            if (el.SemMeaEnergyLevelOptics.Gain.HasValue)
            {
                cp.Contrast = el.SemMeaEnergyLevelOptics.Gain.Value;
            }

            if (el.SemMeaEnergyLevelOptics.Offset.HasValue)
            {
                cp.Brightness = el.SemMeaEnergyLevelOptics.Offset.Value;
            }

            // Vector fields are assigned unconditionally, so a null source value clears the
            // matching preset field.
            cp.SourceTilt = Convert(el.SemMeaEnergyLevelOptics.SourceTilt);
            cp.LensAlign = Convert(el.SemMeaEnergyLevelOptics.LensAlignment);
            cp.StigmatorCenteringX = Convert(el.SemMeaEnergyLevelOptics.StigmatorCenteringX);
            cp.StigmatorCenteringY = Convert(el.SemMeaEnergyLevelOptics.StigmatorCenteringY);
            cp.Stigmator = Convert(el.SemMeaEnergyLevelOptics.Stigmator);
        }

        /// <summary>
        /// Reverses the other method: reference 10.0 plus correction 0.5 gives working distance
        /// 10.5, and gain and offset are always overwritten here.
        /// </summary>
        public static void FillEnergyLevelByColumnPreset(ISemMeaEnergyLevel el, FakeColumnPreset cp, double workingDistanceReference)
        {
            if (cp == null || el == null)
            {
                return;
            }

            el.BeamCurrent = new Ampere(Conversions.ConvertSpotSizeToBeamCurrent(cp.Spotsize), AmpereUnit.Ampere);
            el.SemMeaEnergyLevelOptics.WorkingDistance = workingDistanceReference + cp.WorkingDistanceCorr;
            el.SemMeaEnergyLevelOptics.Gain = cp.Contrast;
            el.SemMeaEnergyLevelOptics.Offset = cp.Brightness;

            el.SemMeaEnergyLevelOptics.SourceTilt = Convert(cp.SourceTilt);
            el.SemMeaEnergyLevelOptics.LensAlignment = Convert(cp.LensAlign);
            el.SemMeaEnergyLevelOptics.StigmatorCenteringX = Convert(cp.StigmatorCenteringX);
            el.SemMeaEnergyLevelOptics.StigmatorCenteringY = Convert(cp.StigmatorCenteringY);
            el.SemMeaEnergyLevelOptics.Stigmator = Convert(cp.Stigmator);
        }

        /// <summary>
        /// Both overloads return null for null input instead of creating an empty pair.
        /// </summary>
        public static DoubleXY Convert(DoublePair d)
        {
            return d == null ? null : new DoubleXY(d.X, d.Y);
        }

        public static DoublePair Convert(DoubleXY d)
        {
            return d == null ? null : new DoublePair(d.X, d.Y);
        }
    }
}
