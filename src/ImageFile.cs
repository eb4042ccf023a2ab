/*
 * Pairs one page file path with its owning workflow document and a failed-attempt counter; this is
 * the unit the image source hands to workers.
 */
using CECommon.Structures;
using System;

namespace CEActRecognition
{
    class ImageFile
    {
        // The path to the file that will be OCRed
        public String FilePath;

        // The number of times that OCR has been attempted and failed for this image file
        public int FailedRunsCount;

        /// <summary>
        /// Every page of one document holds the same document reference.
        /// </summary>
        public WorkflowDocument Document;

        public ImageFile(String filePath, WorkflowDocument wfd)
        {
            this.FilePath = filePath;
            this.FailedRunsCount = 0;
            this.Document = wfd;
        }
    }
}
