/*
 * Serves the page files of a set of documents to several OCR workers, one file per request. The
 * constructor flattens documents into one list in document and then page order. GetNextImageFile
 * hands out entries by advancing an index under a lock shared with AddImageFile, and separate
 * locks guard the processed-file count and the license tallies.
 */
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CEActRecognition
{
    // This class must be thread-safe. Several threads will be pulling image filenames from it
    class EnginePoolImageSource
    {
        /// <summary>
        /// Entries before nextIndex have been handed out; AddImageFile appends to the end, so a
        /// returned file waits behind every entry not yet handed out.
        /// </summary>
        private List<ImageFile> imageFiles;
        private int nextIndex;

        private object processedImageFilesLock;
        private object licenseCountLock;

        private int processedImageFilesCount;
        private int licenseCnt, pageCnt;

        // The constructor just accepts a list of image file names
        public EnginePoolImageSource(List<WorkflowDocument> docs)
        {
            imageFiles = new List<ImageFile>();
            foreach (WorkflowDocument doc in docs)
            {
                foreach (var media in doc.Media)
                    imageFiles.Add(new ImageFile(media.FileName, doc));
            }

            nextIndex = 0;

            processedImageFilesLock = new object();
            licenseCountLock = new object();

            processedImageFilesCount = 0;
            licenseCnt = 0;
            pageCnt = 0;
        }

        // Will retreive the next file to process, or null if there is none left
        public ImageFile GetNextImageFile()
        {
            lock (this)
            {
                // E.g. with three files, successive calls return entries 0, 1 and 2, then null.
                if (this.nextIndex < this.imageFiles.Count)
                    return this.imageFiles[this.nextIndex++];
                
                else
                    return null;
            }
        }

        // Recycling puts a file back in the pool
        public void AddImageFile(ImageFile imageFile)
        {
            lock (this)
            {
                this.imageFiles.Add(imageFile);
            }
        }

        public void IncreaseProcessedImageFilesCount()
        {
            lock (processedImageFilesLock)
            {
                processedImageFilesCount++;
            }
        }

        public void IncreaseLicenseCount(int cntAdv, int cntPage)
        {
            lock(licenseCountLock)
            {
                // Both tallies change under one lock, so GetLicenseCount never sees one updated
                // without the other.
                licenseCnt += cntAdv;
                pageCnt += cntPage;
            }
        }

        public (int cntAdv, int cntPage) GetLicenseCount()
        {
            lock (licenseCountLock)
            {
                return (licenseCnt, pageCnt);
            }
        }

        public int GetProcessedImageFilesCount()
        {
            lock (processedImageFilesLock)
            {
                return processedImageFilesCount;
            }
        }
    }
}
