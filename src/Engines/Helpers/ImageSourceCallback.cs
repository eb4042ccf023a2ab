/*
 * Hands the engine the given image paths in array order, one FileAdapterCallback per request, and
 * reports empty once every path is used or Cancel has run; the cancel flag is locked so Cancel may
 * come from another thread.
 */
using FREngine;

namespace CEActRecognition.Engines.Helpers
{
    public class ImageSourceCallback : IImageSource
    {
        private string[] imageFiles;
        private int nextFileIndex;
        private bool isCanceled;
        private object lockCancel;

        public ImageSourceCallback(string[] _imageFiles)
        {
            imageFiles = _imageFiles;
            nextFileIndex = 0;
            isCanceled = false;
            lockCancel = new object();
        }

        public bool IsEmpty()
        {
            bool isEmpty = nextFileIndex >= imageFiles.Length;
            lock (lockCancel)
            {
                if (isCanceled)
                {
                    isEmpty = true;
                }
            }
            return isEmpty;
        }

        public IFileAdapter GetNextImageFile()
        {
            if (!IsEmpty())
            {
                // Post-increment returns the current path and then advances; with three files the
                // index goes 0, 1, 2, and then IsEmpty is true.
                return new FileAdapterCallback(imageFiles[nextFileIndex++]);
            }
            return null;
        }

        public ImageDocument GetNextImageDocument()
        {
            return null;
        }

        public void Cancel()
        {
            lock (lockCancel)
            {
                isCanceled = true;
            }
        }
    }
}
