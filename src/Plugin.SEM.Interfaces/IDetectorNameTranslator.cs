namespace Plugin.SEM.Interfaces
{
    using Rendario.Applications.SAL;

    /// <summary>
    /// Translates detector types and modes between the SAL names and the XT names.
    /// </summary>
    public interface IDetectorNameTranslator
    {
        string ConvertDetectorType_SALToXT(DetectorType salDetectorType);
        DetectorType ConvertDetectorType_XTToSAL(string xtDetectorType);
        string ConvertDetectorMode_SALToXT(DetectorMode salDetectorMode);
        DetectorMode ConvertDetectorMode_XTToSAL(string xtDetectorMode);
    }
}
