namespace CECommon.Utils
{
    // Holds the namespace that EnginePoolProcessor.cs imports.
    public static class FileUtils
    {
    }
}
