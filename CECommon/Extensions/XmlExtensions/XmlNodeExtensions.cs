namespace CECommon.Extensions.XmlExtensions
{
    // Holds the namespace that RecognitionSettings.cs imports.
    public static class XmlNodeExtensions
    {
    }
}
