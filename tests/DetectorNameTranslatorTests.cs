/*
 * Tests the translator between the plug-in's detector type and mode enums and XT name strings, in
 * both directions and for two instrument versions.
 */
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using Rendario.Applications.SAL;
using Plugin.SEM.Interfaces;
using Xunit;

public class DetectorNameTranslatorTests
{
    [Theory]
    [InlineData(6)]
    [InlineData(20)]
    public void TranslatesTypesAndModesBothWaysForEachInstrumentVersion(int instrumentVersion)
    {
        IDetectorNameTranslator translator = new DetectorNameTranslator(instrumentVersion);

        Assert.Equal("enDetectorTypeOM", translator.ConvertDetectorType_SALToXT(DetectorType.Optical));
        Assert.Equal(DetectorType.CLPMT, translator.ConvertDetectorType_XTToSAL("enDetectorTypePMT"));
        Assert.Equal("enDetectorModeBackscatterElectrons", translator.ConvertDetectorMode_SALToXT(DetectorMode.BackscatterElectrons));
        Assert.Equal(DetectorMode.AplusB, translator.ConvertDetectorMode_XTToSAL("enDetectorModeAplusB"));
    }

    [Fact]
    public void XtNamesAreMatchedWithoutCaseAndUnknownNamesGiveNone()
    {
        var translator = new DetectorNameTranslator(6);

        // Upper- and lower-case spellings match the same entries, and unknown names fall back to
        // None.
        Assert.Equal(DetectorType.SESections, translator.ConvertDetectorType_XTToSAL("ENDETECTORTYPECBS"));
        Assert.Equal(DetectorMode.Custom5, translator.ConvertDetectorMode_XTToSAL("endetectormodecustom5"));
        Assert.Equal(DetectorType.None, translator.ConvertDetectorType_XTToSAL("enDetectorTypeUnknown"));
        Assert.Equal(DetectorMode.None, translator.ConvertDetectorMode_XTToSAL("enDetectorModeUnknown"));
    }
}
