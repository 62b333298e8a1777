/*
 * Translates detector types and detector modes between SAL enum values and XT name strings, using
 * four dictionaries that the constructor fills once. One helper registers each mapping in both
 * directions at once: the forward table is keyed by the enum, and the reverse table by the
 * upper-cased XT name so lookups ignore letter case. Conversions do not fail on unknown input:
 * unmapped enums become the XT None name and unrecognised strings become the None enum value. The
 * constructor fills the tables before returning, so every conversion sees complete dictionaries.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.SAL;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// This instance translates between detector type SAL and XT
    /// and between detector mode SAL and XT
    /// </summary>
    public class DetectorNameTranslator : IDetectorNameTranslator
    {
        /// <summary>
        /// Maps each enum to its XT name in the name's original casing, for the SAL-to-XT
        /// conversion.
        /// </summary>
        private Dictionary<DetectorType, String> detType_SAL_XT;
        /// <summary>
        /// Maps upper-cased XT names to enums; incoming strings are upper-cased the same way before
        /// lookup.
        /// </summary>
        private Dictionary<string, DetectorType> detType_XT_SAL;

        /// <summary>
        /// Mode counterpart of detType_SAL_XT.
        /// </summary>
        private Dictionary<DetectorMode, String> detMode_SAL_XT;
        /// <summary>
        /// Mode counterpart of detType_XT_SAL, also keyed by upper-cased names.
        /// </summary>
        private Dictionary<string, DetectorMode> detMode_XT_SAL;

        readonly int instrumentServerMajorVersion;

        //===================================================================================================================
        //=========                                     DETECTOR TYPES TRANSLATORS                                  =========
        //===================================================================================================================
        private void Add_DetectorType(DetectorType nameSAL, String nameXT)
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so each enum value and
            // each XT name, compared after upper-casing, may be registered only once, and a clash
            // surfaces as a constructor failure.
            detType_SAL_XT.Add(nameSAL, nameXT);
            // Both this line and ConvertDetectorType_XTToSAL use the same culture-sensitive
            // ToUpper, so "enDetectorTypeSED" and "ENDETECTORTYPESED" resolve alike.
            detType_XT_SAL.Add(nameXT.ToUpper(), nameSAL);
        }

        //===================================================================================================================
        //=========                                     DETECTOR MODES TRANSLATORS                                  =========
        //===================================================================================================================
        private void Add_DetectorMode(DetectorMode nameSAL, String nameXT)
        {
            // Follows the same rules as Add_DetectorType: both directions are filled together, and
            // a duplicate enum or upper-cased name throws.
            detMode_SAL_XT.Add(nameSAL, nameXT);
            detMode_XT_SAL.Add(nameXT.ToUpper(), nameSAL);
        }

        //=================================================================================================================
        // The following functions are the translators (from SAL names to XT names and vice versa)
        //=================================================================================================================    
        public String ConvertDetectorType_SALToXT(DetectorType salDetectorType)
        {
            if (!detType_SAL_XT.TryGetValue(salDetectorType, out var xtDetectorType))
            {
                // The fallback equals the string registered for DetectorType.None, so unknown
                // types and None look the same on the XT side.
                xtDetectorType = "enDetectorTypeNone";
            }
            return xtDetectorType;
        }

        public DetectorType ConvertDetectorType_XTToSAL(String xtDetectorType)
        {
            // A null argument makes ToUpper throw before the lookup, and any other unregistered
            // string yields DetectorType.None. Example: "enDetectorTypeOM" becomes
            // "ENDETECTORTYPEOM" and maps to DetectorType.Optical.
            string upperXtDetectorType = xtDetectorType.ToUpper();
            if (!detType_XT_SAL.TryGetValue(upperXtDetectorType, out var salDetectorType))
            {
                salDetectorType = DetectorType.None;
            }
            return salDetectorType;
        }

        public String ConvertDetectorMode_SALToXT(DetectorMode salDetectorMode)
        {
            if (!detMode_SAL_XT.TryGetValue(salDetectorMode, out var xtDetectorMode))
            {
                // Uses the same fallback as for types, since this string equals the one registered
                // for DetectorMode.None.
                xtDetectorMode = "enDetectorModeNone";
            }

            return xtDetectorMode;
        }

        public DetectorMode ConvertDetectorMode_XTToSAL(String xtDetectorMode)
        {
            // A null argument throws from ToUpper, and unregistered strings fall back to
            // DetectorMode.None, the same result as the registered None name.
            String upperXtDetectorMode = xtDetectorMode.ToUpper();

            if (!detMode_XT_SAL.TryGetValue(upperXtDetectorMode, out var salDetectorMode))
            {
                salDetectorMode = DetectorMode.None;
            }
            return salDetectorMode;
        }

        public DetectorNameTranslator(int instrumentServerMajorVersion)
        {
            this.instrumentServerMajorVersion = instrumentServerMajorVersion;
            // Both tables are filled here, before any conversion can run; the type table and the
            // mode table do not depend on each other.
            ConstructDetectorTypesTable();
            ConstructDetectorModesTable();
        }

        private void ConstructDetectorTypesTable()
        {
            // Fresh dictionaries are assigned before any Add_DetectorType call, because that
            // helper writes into these fields.
            detType_SAL_XT = new Dictionary<DetectorType, string>();
            detType_XT_SAL = new Dictionary<string, DetectorType>();

            // Registering None gives the reverse lookup a real entry for "enDetectorTypeNone", so
            // None round-trips through the tables rather than through the fallbacks.
            Add_DetectorType(DetectorType.None, "enDetectorTypeNone");

            Add_DetectorType(DetectorType.TLD, "enDetectorTypeTLD");
            Add_DetectorType(DetectorType.SED, "enDetectorTypeSED");
            Add_DetectorType(DetectorType.CDEM, "enDetectorTypeCDEM");
            Add_DetectorType(DetectorType.DualBSD, "enDetectorTypeDualBSD");
            Add_DetectorType(DetectorType.QuadBSD, "enDetectorTypeQuadBSD");
            Add_DetectorType(DetectorType.STEM, "enDetectorTypeSTEM");
            Add_DetectorType(DetectorType.IR, "enDetectorTypeIR");
            // Several XT names differ from the enum names, so this table decides the mapping:
            // Optical is "enDetectorTypeOM", CLPMT is "enDetectorTypePMT", SESections is
            // "enDetectorTypeCBS" and IrCameraTemperatureCtrl is "enDetectorTypeIRCameraDetector".
            Add_DetectorType(DetectorType.Optical, "enDetectorTypeOM");
            Add_DetectorType(DetectorType.Mix, "enDetectorTypeMix");
            Add_DetectorType(DetectorType.BSD, "enDetectorTypeBSD");
            Add_DetectorType(DetectorType.LFD, "enDetectorTypeLFD");
            Add_DetectorType(DetectorType.GBSD, "enDetectorTypeGBSD");
            Add_DetectorType(DetectorType.GSED, "enDetectorTypeGSED");
            Add_DetectorType(DetectorType.ETD, "enDetectorTypeETD");
            Add_DetectorType(DetectorType.CLPMT, "enDetectorTypePMT");
            Add_DetectorType(DetectorType.External, "enDetectorTypeExternal");
            Add_DetectorType(DetectorType.IR2, "enDetectorTypeIR2");
            Add_DetectorType(DetectorType.STEM3, "enDetectorTypeSTEM3");
            Add_DetectorType(DetectorType.GAD, "enDetectorTypeGAD");
            Add_DetectorType(DetectorType.LVD, "enDetectorTypeLVD");
            Add_DetectorType(DetectorType.CRD, "enDetectorTypeCRD");
            Add_DetectorType(DetectorType.TLD2, "enDetectorTypeTLD2");
            Add_DetectorType(DetectorType.InColumnBSD, "enDetectorTypeInColumnBSD");
            Add_DetectorType(DetectorType.LVSED, "enDetectorTypeLVSED");
            Add_DetectorType(DetectorType.SingleBSD, "enDetectorTypeSingleBSD");
            Add_DetectorType(DetectorType.ABS, "enDetectorTypeABS");
            Add_DetectorType(DetectorType.SESections, "enDetectorTypeCBS");
            Add_DetectorType(DetectorType.IrCameraTemperatureCtrl, "enDetectorTypeIRCameraDetector");
            Add_DetectorType(DetectorType.NOC, "enDetectorTypeNOC");
            Add_DetectorType(DetectorType.HiResOptical, "enDetectorTypeHiResOptical");
            Add_DetectorType(DetectorType.HiResOpticalLowMag, "enDetectorTypeHiResOpticalLowMag");
            Add_DetectorType(DetectorType.ICE, "enDetectorTypeICE");
            Add_DetectorType(DetectorType.MirrorDetector, "enDetectorTypeMirrorDetector");
            // Underscores are kept as written and survive upper-casing, so
            // "enDetectorTypeSTEM3_GMode" is looked up as "ENDETECTORTYPESTEM3_GMODE".
            Add_DetectorType(DetectorType.STEM3_GMode, "enDetectorTypeSTEM3_GMode");
            Add_DetectorType(DetectorType.GAD2, "enDetectorTypeGAD2");
            Add_DetectorType(DetectorType.SICD, "enDetectorTypeSICD");
            Add_DetectorType(DetectorType.TrinityT1, "enDetectorTypeTrinityT1");
            Add_DetectorType(DetectorType.TrinityT2, "enDetectorTypeTrinityT2");
            Add_DetectorType(DetectorType.TrinityT3, "enDetectorTypeTrinityT3");
            Add_DetectorType(DetectorType.VsABS, "enDetectorTypeVsABS");
            Add_DetectorType(DetectorType.VsCBS, "enDetectorTypeVsCBS");
            Add_DetectorType(DetectorType.LmCBS, "enDetectorTypeLmCBS");
            Add_DetectorType(DetectorType.LmABS, "enDetectorTypeLmABS");
            Add_DetectorType(DetectorType.CLD, "enDetectorTypeCLD");
            Add_DetectorType(DetectorType.LmCBS2, "enDetectorTypeLmCBS2");
            Add_DetectorType(DetectorType.LmABS2, "enDetectorTypeLmABS2");
            Add_DetectorType(DetectorType.VsGAD, "enDetectorTypeVsGAD");
            Add_DetectorType(DetectorType.STEM4, "enDetectorTypeSTEM4");
            // Enum values not listed in this table convert to "enDetectorTypeNone", and any XT
            // string not listed converts to DetectorType.None.
            Add_DetectorType(DetectorType.SlicerCamera, "enDetectorTypeSlicerCamera");
        }

        private void ConstructDetectorModesTable()
        {
            // The mode dictionaries are replaced here before Add_DetectorMode writes to them.
            detMode_SAL_XT = new Dictionary<DetectorMode, string>();
            detMode_XT_SAL = new Dictionary<string, DetectorMode>();

            // Each XT mode name here is "enDetectorMode" followed by the enum member's name, so
            // the text correspondence is one-to-one in both directions.
            Add_DetectorMode(DetectorMode.None, "enDetectorModeNone");
            Add_DetectorMode(DetectorMode.SecondaryElectrons, "enDetectorModeSecondaryElectrons");
            Add_DetectorMode(DetectorMode.SecondaryIons, "enDetectorModeSecondaryIons");
            Add_DetectorMode(DetectorMode.BackscatterElectrons, "enDetectorModeBackscatterElectrons");
            Add_DetectorMode(DetectorMode.ChargeNeutralization, "enDetectorModeChargeNeutralization");
            Add_DetectorMode(DetectorMode.DownHoleVisibility, "enDetectorModeDownHoleVisibility");
            Add_DetectorMode(DetectorMode.Custom, "enDetectorModeCustom");
            Add_DetectorMode(DetectorMode.SegmentA, "enDetectorModeSegmentA");
            Add_DetectorMode(DetectorMode.SegmentB, "enDetectorModeSegmentB");
            Add_DetectorMode(DetectorMode.ZContrast, "enDetectorModeZContrast");
            Add_DetectorMode(DetectorMode.Topography, "enDetectorModeTopography");
            Add_DetectorMode(DetectorMode.CathodoLuminescence, "enDetectorModeCathodoLuminescence");
            Add_DetectorMode(DetectorMode.Mix, "enDetectorModeMix");
            Add_DetectorMode(DetectorMode.BrightField, "enDetectorModeBrightField");
            Add_DetectorMode(DetectorMode.DarkField, "enDetectorModeDarkField");
            Add_DetectorMode(DetectorMode.Angular, "enDetectorModeAngular");
            Add_DetectorMode(DetectorMode.AngularPartial, "enDetectorModeAngularPartial");
            Add_DetectorMode(DetectorMode.AngularPartialComplement, "enDetectorModeAngularPartialComplement");
            Add_DetectorMode(DetectorMode.Custom2, "enDetectorModeCustom2");
            Add_DetectorMode(DetectorMode.Custom3, "enDetectorModeCustom3");
            Add_DetectorMode(DetectorMode.AplusB, "enDetectorModeAplusB");
            Add_DetectorMode(DetectorMode.AminusB, "enDetectorModeAminusB");
            Add_DetectorMode(DetectorMode.BeamDeceleration, "enDetectorModeBeamDeceleration");
            Add_DetectorMode(DetectorMode.LowAngle, "enDetectorModeLowAngle");
            Add_DetectorMode(DetectorMode.HighAngle, "enDetectorModeHighAngle");
            Add_DetectorMode(DetectorMode.AnularB, "enDetectorModeAnularB");
            Add_DetectorMode(DetectorMode.AnularC, "enDetectorModeAnularC");
            Add_DetectorMode(DetectorMode.AnularA, "enDetectorModeAnularA");
            Add_DetectorMode(DetectorMode.InnerMinusOuter, "enDetectorModeInnerMinusOuter");
            Add_DetectorMode(DetectorMode.All, "enDetectorModeAll");
            Add_DetectorMode(DetectorMode.AnularD, "enDetectorModeAnularD");
            Add_DetectorMode(DetectorMode.Scintillation, "enDetectorModeScintillation");
            Add_DetectorMode(DetectorMode.DarkField1, "enDetectorModeDarkField1");
            Add_DetectorMode(DetectorMode.DarkField2, "enDetectorModeDarkField2");
            Add_DetectorMode(DetectorMode.DarkField3, "enDetectorModeDarkField3");
            Add_DetectorMode(DetectorMode.DarkField4, "enDetectorModeDarkField4");
            Add_DetectorMode(DetectorMode.Custom4, "enDetectorModeCustom4");
            // Modes not listed here convert to "enDetectorModeNone" when translated to XT.
            Add_DetectorMode(DetectorMode.Custom5, "enDetectorModeCustom5");
        }
    }
}
