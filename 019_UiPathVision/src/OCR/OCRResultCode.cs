namespace UiPath.Vision.OCR
{
    /// <summary>
    /// Outcome of an OCR run; each engine step reports its own failure so callers can tell them apart.
    /// </summary>
    public enum OCRResultCode
    {
        Success = 0,
        Succeeded = Success,
        UnknownFailure,
        InvalidImage,
        ImageAnalysisFailed,
        EngineNotAvailable,
        TesseractEngineLoaderFailure,
        TesseractEnginePreprocessFailure,
        TesseractEngineProcessFailure,
        TesseractEngineReadXMLFailure
    }
}
