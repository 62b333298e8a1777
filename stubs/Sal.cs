// Stand-in for the instrument layer (Rendario.Applications.SAL): a simulated microscope's types.
namespace Rendario.Applications.SAL
{
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; set; }
        public int Height { get; set; }

        public override string ToString() => $"{Width}x{Height}";
    }

    public enum DetectorType
    {
        None, TLD, SED, CDEM, DualBSD, QuadBSD, STEM, IR, Optical, Mix, BSD, LFD, GBSD, GSED, ETD, CLPMT, External, IR2,
        STEM3, GAD, LVD, CRD, TLD2, InColumnBSD, LVSED, SingleBSD, ABS, SESections, IrCameraTemperatureCtrl, NOC,
        HiResOptical, HiResOpticalLowMag, ICE, MirrorDetector, STEM3_GMode, GAD2, SICD, TrinityT1, TrinityT2, TrinityT3,
        VsABS, VsCBS, LmCBS, LmABS, CLD, LmCBS2, LmABS2, VsGAD, STEM4, SlicerCamera
    }

    public enum DetectorMode
    {
        None, SecondaryElectrons, SecondaryIons, BackscatterElectrons, ChargeNeutralization, DownHoleVisibility, Custom,
        SegmentA, SegmentB, ZContrast, Topography, CathodoLuminescence, Mix, BrightField, DarkField, Angular,
        AngularPartial, AngularPartialComplement, Custom2, Custom3, AplusB, AminusB, BeamDeceleration, LowAngle,
        HighAngle, AnularB, AnularC, AnularA, InnerMinusOuter, All, AnularD, Scintillation, DarkField1, DarkField2,
        DarkField3, DarkField4, Custom4, Custom5
    }
}
