namespace CECommon.Structures
{
    /// <summary>
    /// How the recognition output of a medium was produced.
    /// </summary>
    public enum RecognitionExportTypes
    {
        Default = 0,
        JpegConversion
    }
}
