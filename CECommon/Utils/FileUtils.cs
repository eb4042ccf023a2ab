namespace CECommon.Utils
{
    public static class FileUtils
    {
    }
}
