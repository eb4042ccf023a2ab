/*
 * Wraps one image file path for the recognition engine; ImageSourceCallback creates one per file
 * it hands out.
 */
using FREngine;

namespace CEActRecognition.Engines.Helpers
{
    public class FileAdapterCallback : IFileAdapter
    {
        private string fileName;

        public FileAdapterCallback(string imageFileName)
        {
            fileName = imageFileName;
        }

        /// <summary>
        /// Returns null, so no page list is given for the file.
        /// </summary>
        public IIntsCollection GetPagesToProcess()
        {
            return null;
        }

        public string GetFileName()
        {
            return fileName;
        }
        public string GetPassword()
        {
            return null;
        }
    }
}
