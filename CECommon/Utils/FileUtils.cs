using System.IO;

namespace CECommon.Utils
{
    public static class FileUtils
    {
        /// <summary>Deletes the file if it exists; returns false when it could not be deleted.</summary>
        public static bool TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
