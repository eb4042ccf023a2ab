/*
 * Converts image and PDF files into OCR results, page by page. Subclasses supply the single-image
 * recognizer through the abstract stream overload of PerformRecog. The list overload decides, file
 * by file, whether to recognize pages in this process or to split them into chunk files. The
 * in-process path renders or reads each page, optionally crops and cleans it, and calls the
 * subclass recognizer. It then rescales word boxes to fractions of the page. The chunked path
 * saves each chunk as a "_temp" file and hands it to ProcessInitializer. After waiting, it merges
 * the ".orf" JSON results that come back. Regions are percentages of the page throughout, and
 * AbbyyPdfExportSettings is a plain bag of export options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CECommon.Structures;
using CECommon.Settings;
using CEActRecognition.Settings;
using CEActRouting.Settings;
using CEActImageCleanup.Settings;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using System.Drawing;
using System.Drawing.Imaging;
using CECommon.Interfaces;
using ImageMagick;
using Drawing = System.Drawing;
using Region = CECommon.Structures.Region;
using CECommon;
using Newtonsoft.Json.Serialization;
using CECommon.Helpers;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Base class that performs recognition of input media
    /// </summary>
    public abstract class RecognitionEngine
    {
        #region Data

        /// <summary>
        /// Progress to report to
        /// </summary>
        protected IProgress<ProgressMessage> progress;


        protected List<Task> tasks = new List<Task>();

        /// <summary>
        /// The generic token to cancel service
        /// </summary>
        protected CancellationToken ct;

        /// <summary>
        /// The id of the current process
        /// </summary>
        protected int processId;
        #endregion

        #region Functions

        /// <summary>
        /// Crop image to region specified in region
        /// </summary>
        /// <param name="image">Image to crop</param>
        /// <param name="region">Parameters describing the region to search in given as a percentage (0-100) to allow for scaling.</param>
        private void CropImage(MagickImage image, Region region)
        {
            // Crops only when the region differs from the full page (0, 0, 100, 100), so a
            // full-page region leaves the image untouched.
            if (region.LocX != 0 || region.LocY != 0 || region.Width != 100 || region.Height != 100)
            {
                var iw = image.Width;
                var ih = image.Height;

                // Percentages become pixels, truncated toward zero. For example, LocX 10 and Width
                // 50 on a 2000-pixel-wide image give x 200 and width 1000.
                int x = (int)(region.LocX / 100 * iw);
                int y = (int)(region.LocY / 100 * ih);
                int width = (int)(region.Width / 100 * iw);
                int height = (int)(region.Height / 100 * ih);

                // Negative sizes are clamped to 0 before the uint cast, which keeps a negative
                // value from becoming a huge unsigned size.
                var geom = new MagickGeometry(x, y, (uint)Math.Max(0, width), (uint)Math.Max(0, height));
                image.Crop(geom);
                // ImageMagick keeps the crop offset in the page geometry, and ResetPage clears it.
                // Later writes and readers then treat the cropped image as starting at the origin.
                image.ResetPage();
            }
        }

        #endregion

        /// <summary>
        /// Abstract constructor
        /// </summary>
        /// <param name="progress">Progress to report to</param>
        /// <param name="processId">The id of the current process</param>
        /// <param name="ct">The generic token to cancel service</param>
        public RecognitionEngine(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            // These three values are shared by every method. They are passed into progress
            // messages, into cleanup and into the ProcessInitializer, so recognition can be
            // cancelled and reported under one process id.
            this.progress = progress;
            this.ct = ct;
            this.processId = processId;
        }

        /// <summary>
        /// Perform recognition on an image losing all file information
        /// </summary>
        /// <param name="stream">Stream containing image or pdf</param> 
        /// <param name="recogSettings">Recognition settings</param> 
        /// <param name="region">Parameters describing the region to search in given as a percentage (0-100) to allow for scaling.</param>
        /// <returns>The recognition result</returns>
        public abstract OcrResult PerformRecog(MemoryStream stream, BaseRecognitionSettings recogSettings, Region region);

        /// <summary>
        /// Perform recognition on multiple input files
        /// </summary>
        /// <param name="srcFiles">List of the file system paths where the images/PDFs are.</param>
        /// <param name="recogSettings">Recognition settings</param>
        /// <param name="region">Parameters describing the region to search in given as a percentage (0-100) to allow for scaling.</param>
        /// <returns></returns>
        public virtual List<OcrResult> PerformRecog(List<string> srcFiles, BaseRecognitionSettings recogSettings, Region region, List<int> includedPages, IDocumentProcess docProcess, WorkflowDocument wfd)
        {
            // Setting MaxProcessors here writes back into the caller's settings object. A value of
            // 0 therefore stays resolved to the processor count for later calls.
            var engineSettings = recogSettings.RecognitionEngineSettings;
            // One initializer serves the whole call and launches a recognition job for every chunk
            // of every file that takes the parallel route.
            var initializer = new ProcessInitializer(progress, processId, ct);

            if (engineSettings.MaxProcessors == 0)
                engineSettings.MaxProcessors = Environment.ProcessorCount;

            // The flag marks whether the current file was split into chunks. totalProcessCount
            // holds that file's chunk count and decides how many ".orf" files are read back.
            var parallelJobStarted = false;
            var totalProcessCount = 0;
            int docIndex = 0;

            var results = new List<OcrResult>();
            foreach (var file in srcFiles)
            {
                int pageCount;
                List<int> processPages;

                // ToUpper makes the extension test case-insensitive. PDFs count their pages with
                // Aspose, and every other file counts its frames with ImageMagick.
                if (Path.GetExtension(file).ToUpper() == ".PDF")
                {
                    pageCount = 0;
                    // The document is opened only to count its pages and is disposed before
                    // processing starts.
                    using (var doc = new Aspose.Pdf.Document(file))
                        pageCount = doc.Pages.Count;

                    processPages = null;
                    // With includedPages given, a name containing "_temp" matches the chunk files
                    // this method writes below. Those files hold only the already-selected pages,
                    // so they are processed with the "1-N" spec at step 1. Other files use
                    // includedPages as is.
                    if (includedPages != null)
                    {
                        if (Path.GetFileName(file).Contains("_temp"))
                            processPages = ProcessPagesGenerator.GenerateProcessPages("1-N", pageCount, 1);
                        else
                            processPages = includedPages;
                    }
                    else
                        processPages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, pageCount, region.Step);

                    // Fewer than five pages, or a limit of one processor, keeps the work in this
                    // process, and its result is appended at once. For example, 4 pages run
                    // inline, while 12 pages with MaxProcessors 4 are split.
                    if (processPages.Count < 5 || engineSettings.MaxProcessors == 1)
                        results.Add(ProcessRecogPdf(file, recogSettings, engineSettings, recogSettings.ImageCleanupSettings as CleanupSettings, region, processPages, includedPages));
                    else
                    {
                        parallelJobStarted = true;
                        using var pdfDoc = new Aspose.Pdf.Document(file);
                        var processedPages = new List<int>();
                        // Capping at the page count keeps every chunk non-empty.
                        totalProcessCount = Math.Min(engineSettings.MaxProcessors, processPages.Count);
                        int count = 0;
                        using var newDoc = new Aspose.Pdf.Document();
                        for (int i = 0; i < processPages.Count; i++)
                        {
                            // A non-full region becomes a PDF crop box on the source page before
                            // that page is copied into the chunk document.
                            if (region.LocX != 0 || region.LocY != 0 || region.Width != 100 || region.Height != 100)
                            {
                                var pdfPageWidth = pdfDoc.Pages[processPages[i]].PageInfo.Width;
                                var pdfPageHeight = pdfDoc.Pages[processPages[i]].PageInfo.Height;

                                // PDF y runs up from the bottom while the region is measured from
                                // the top, so the vertical edges are flipped. On a page 600 wide
                                // and 800 high, a region at LocX 10, Width 50, LocY 10 and Height
                                // 20 gives x 60, x2 360, y 560 and y2 720.
                                double x = pdfPageWidth / 100 * region.LocX;
                                double y = (100 - region.LocY - region.Height) / 100 * pdfPageHeight;

                                double x2 = x + region.Width / 100 * pdfPageWidth;
                                double y2 = (100 - region.LocY) / 100 * pdfPageHeight;

                                var rect = new Aspose.Pdf.Rectangle(x, y, x2, y2);
                                pdfDoc.Pages[processPages[i]].CropBox = rect;
                            }

                            // Chunk pages are recorded as zero-based indexes into the source and
                            // passed along with the chunk.
                            processedPages.Add(processPages[i] - 1);

                            newDoc.Pages.Add(pdfDoc.Pages[processPages[i]]);
                            // A chunk closes every Count / totalProcessCount pages, using integer
                            // division. The last chunk closes only at the final page and takes the
                            // remainder. For 10 pages and 3 processes, the size is 3, so chunks
                            // close at i 2, 5 and 9 and hold 3, 3 and 4 pages.
                            if ((count < totalProcessCount - 1 && (i + 1) % (processPages.Count / totalProcessCount) == 0) || i == processPages.Count - 1)
                            {
                                // The chunk is saved as source path + "_temp" + chunk number +
                                // ".pdf", and the chunk number is passed as its index. Afterwards
                                // the page list and newDoc are emptied so both can be reused for
                                // the next chunk.
                                newDoc.Save(file + "_temp" + count + ".pdf");
                                initializer.Recognize(file + "_temp" + count + ".pdf", count, processId, recogSettings, processedPages);
                                processedPages.Clear();
                                newDoc.Pages.Clear();
                                count++;
                            }
                        }
                    }
                }
                else
                {
                    // The frame count comes from reading the image info of every frame in the
                    // file.
                    var frameCount = MagickImageInfo.ReadCollection(file).Count();
                    if (includedPages != null)
                    {
                        if (Path.GetFileName(file).Contains("_temp"))
                            processPages = ProcessPagesGenerator.GenerateProcessPages("1-N", frameCount, 1);
                        else
                            processPages = includedPages;
                    }
                    else
                        processPages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, frameCount, region.Step);

                    // Image files use the same five-page and single-processor threshold as PDFs.
                    if (processPages.Count < 5 || engineSettings.MaxProcessors == 1)
                        results.Add(ProcessRecogImage(file, recogSettings, docIndex, region, processPages, includedPages));
                    else
                    {
                        parallelJobStarted = true;

                        // This collection gathers the cropped frames of the current chunk only. It
                        // is written out and emptied at each chunk boundary.
                        using var imageCollection = new MagickImageCollection();
                        var processedPages = new List<int>();
                        totalProcessCount = Math.Min(engineSettings.MaxProcessors, processPages.Count);
                        int count = 0;
                        for (int i = 0; i < processPages.Count; i++)
                        {
                            processedPages.Add(processPages[i] - 1);
                            // Page numbers are one-based and frame indexes zero-based. Math.Max
                            // maps a page number of 0 to the first frame instead of a negative
                            // index.
                            var mrs = new MagickReadSettings()
                            {
                                FrameIndex = (uint)Math.Max(0,processPages[i]-1),
                                FrameCount = 1,
                            };
                            MagickImage image = new MagickImage(file, mrs);
                            // Cropping happens here in pixels, so the chunk file already holds
                            // just the region.
                            CropImage(image, region);
                            imageCollection.Add(image);
                            // This is the same chunk-boundary rule as the PDF branch, so a file
                            // yields totalProcessCount chunk files.
                            if ((count < totalProcessCount - 1 && (i + 1) % (processPages.Count / totalProcessCount) == 0) || i == processPages.Count - 1)
                            {
                                // Image chunks are written to source path + "_temp" + chunk
                                // number, with no added extension. Each frame is disposed before
                                // the collection is cleared for the next chunk.
                                imageCollection.Write(file + "_temp" + count);
                                initializer.Recognize(file + "_temp" + count, count, processId, recogSettings, processedPages);
                                processedPages.Clear();
                                foreach (var img in imageCollection)
                                    img.Dispose();
                                imageCollection.Clear();
                                count++;
                            }
                        }
                    }
                }

                // Progress is reported, then the call blocks on the initializer until the launched
                // jobs are done. Their outputs must exist before the merge below.
                if (parallelJobStarted)
                {
                    progress.Report(new ProgressMessage("Task initialization finished: " + engineSettings.MaxProcessors + " processes", processId, ProgressTypes.DETAILED));
                    initializer.WaitAllProcesses();

                    // On cancellation, the results gathered so far are returned and this file's
                    // merged result is not built.
                    if (ct.IsCancellationRequested)
                        return results;
                    var totalResult = new OcrResult { ProfileId = recogSettings.Id, MediaFileName = file };
                    // One ".orf" file is read per chunk, named after the chunk file. PDF chunks
                    // carry ".pdf" in their name, so their suffix is ".pdf.orf", and the extension
                    // test ignores case.
                    for (int j = 0; j < totalProcessCount; j++)
                    {
                        string tempFile = file + "_temp" + j.ToString() + ".orf";
                        if (Path.GetExtension(file).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                            tempFile = file + "_temp" + j.ToString() + ".pdf.orf";

                        using (var r = new StreamReader(tempFile))
                        using (var reader = new JsonTextReader(r))
                        {
                            // With TypeNameHandling.Auto, $type entries select derived types, and
                            // PreserveReferencesHandling.Objects resolves $id and $ref links.
                            // ObjectCreationHandling.Replace makes read collections replace
                            // existing ones instead of being appended to them.
                            var serializer = new JsonSerializer() { ReferenceLoopHandling = ReferenceLoopHandling.Serialize, PreserveReferencesHandling = PreserveReferencesHandling.Objects, DefaultValueHandling = DefaultValueHandling.Ignore, ContractResolver = new WritablePropertiesOnlyResolver(), TypeNameHandling = TypeNameHandling.Auto, ObjectCreationHandling = ObjectCreationHandling.Replace };
                            var deser = serializer.Deserialize<OcrResult>(reader);

                            // Pages are appended in chunk order, so the merged result keeps the
                            // order of processPages. ResultType ends up as the last chunk's value.
                            totalResult.Pages.AddRange(deser.Pages);
                            totalResult.ResultType = deser.ResultType;
                        }
                        // Each ".orf" file is deleted once its pages are merged.
                        System.IO.File.Delete(tempFile);
                    }

                    results.Add(totalResult);
                    progress.Report(new ProgressMessage("All tasks finished.", processId));
                    // The flag is cleared so the next file in srcFiles is judged on its own.
                    parallelJobStarted = false;
                }
                docIndex++;
            }

            return results;
        }

        /// <summary>
        /// Perform processing on a PDF file
        /// </summary>
        private OcrResult ProcessRecogPdf(string srcFile, BaseRecognitionSettings recogSettings, BaseRecognitionEngineSettings engineSettings, CleanupSettings cleanupSettings, Region region, List<int> searchablePages, List<int> includedPages)
        {
            // These defaults describe the whole page. Offset 0 and size 100 leave word coordinates
            // as plain fractions of the rendered image.
            var pageOffsetX = 0.0;
            var pageOffsetY = 0.0;
            var pageWidth = 100.0;
            var pageHeight = 100.0;

            // With includedPages, the region is not used to crop. Its values become the offset (as
            // a fraction) and the size (as a percent) used to map words back onto the full page.
            // The region itself is replaced by a freshly constructed Region for the crop and
            // pixel-region steps.
            if (includedPages != null)
            {
                pageOffsetX = region.LocX / 100;
                pageOffsetY = region.LocY / 100;
                pageWidth = region.Width;
                pageHeight = region.Height;
                region = new Region();
            }
            var result = new OcrResult { ProfileId = recogSettings.Id, MediaFileName = srcFile };
            // The Jpg format hint tells ImageMagick how to decode the rendered JPEG stream.
            var mrs = new MagickReadSettings() { Format = MagickFormat.Jpg };

            using (Aspose.Pdf.Facades.PdfConverter converter = new Aspose.Pdf.Facades.PdfConverter())
            {
                // The converter is bound once. Each pass sets StartPage and EndPage to the same
                // page number, so exactly one page is rendered into a new stream.
                converter.BindPdf(srcFile);

                for (int i = 0; i < searchablePages.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    progress.Report(new ProgressMessage("Converting page " + (i + 1) + " of " + searchablePages.Count, processId, ProgressTypes.DETAILED));
                    converter.StartPage = searchablePages[i];
                    converter.EndPage = searchablePages[i];
                    converter.DoConvert();

                    MemoryStream imgstream = new MemoryStream();
                    converter.GetNextImage(imgstream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    imgstream.Position = 0;

                    bool cleanImageSet = false;
                    // When cleanup is configured, the page is decoded, cropped to the region,
                    // cleaned and written back as JPEG. cleanImageSet records that cropping is
                    // already done, so no pixel region is built.
                    if (!cleanupSettings.IsDefault)
                    {
                        progress.Report(new ProgressMessage("Starting image cleanup", processId, ProgressTypes.DETAILED));
                        var cleaner = new CEActImageCleanup.ImageCleaner(progress, processId, ct);

                        using var magick = new ImageMagick.MagickImage(imgstream, mrs);
                        CropImage(magick, region);
                        cleaner.PerformCleanup(cleanupSettings, magick);
                        magick.Write(imgstream, MagickFormat.Jpg);

                        cleanImageSet = true;
                    }

                    // Rewinds the stream so measuring and recognition read from the start.
                    imgstream.Position = 0;
                    ct.ThrowIfCancellationRequested();
                    progress.Report(new ProgressMessage("Recognizing page " + (i + 1) + " of " + searchablePages.Count, processId, ProgressTypes.DETAILED));

                    Region pixelRegion = null;
                    // An uncropped image gets the region as a pixel rectangle instead, kept one
                    // pixel inside the right and bottom edges. For example, a 1000-pixel width
                    // with LocX 80 and Width 30 gives startX 800 and width min(300, 199), which is
                    // 199. A null pixelRegion means the whole image.
                    if (region.LocX != 0 || region.LocY != 0 || region.Width != 100 || region.Height != 100)
                    {
                        if (!cleanImageSet)
                        {
                            using var magick = new ImageMagick.MagickImage(imgstream, mrs);
                            {
                                var imageWidth = magick.Width;
                                var imageHeight = magick.Height;
                                var startX = (int)(region.LocX / 100 * imageWidth);
                                var startY = (int)(region.LocY / 100 * imageHeight);
                                var width = (int)Math.Min(region.Width / 100 * imageWidth, imageWidth - startX - 1);
                                var height = (int)Math.Min(region.Height / 100 * imageHeight, imageHeight - startY - 1);
                                pixelRegion = new Region() { LocX = startX, LocY = startY, Width = width, Height = height };
                            }
                        }
                    }

                    var imageInfo = new ImageMagick.MagickImageInfo(imgstream);
                    var tempResult = PerformRecog(imgstream, recogSettings, pixelRegion);
                    // resFact is the pixel width of the full page that the image stands for.
                    // Adding the offset and dividing turns pixels into page fractions. For
                    // example, a 500-pixel image covering LocX 20 and Width 50 gives resFact 1000,
                    // so a word Left of 100 becomes (100 + 0.2 × 1000) / 1000 = 0.3. With the
                    // full-page defaults, resFact is just the image width.
                    var resFact = imageInfo.Width / pageWidth * 100.0;
                    var resFact2 = imageInfo.Height / pageHeight * 100.0;
                    foreach (var line in tempResult.Pages[0].Lines)
                    {
                        foreach (OcrWord word in line.Words)
                        {
                            word.Left = (word.Left + pageOffsetX * resFact) / resFact;
                            word.Top = (word.Top + pageOffsetY * resFact2) / resFact2;
                            word.Width = word.Width / resFact;
                            word.Height = word.Height / resFact2;
                        }
                    }
                    // Only the first recognized page is kept. Its index is zero-based from
                    // searchablePages, or is taken unchanged from includedPages at the same
                    // position. The last page's ResultType is the one that stays on the result.
                    tempResult.Pages[0].PageIndex = includedPages== null ? searchablePages[i]-1: includedPages[i];
                    result.Pages.Add(tempResult.Pages[0]);
                    result.ResultType = tempResult.ResultType;
                }
                // The converter is closed before the using block disposes it.
                converter.Close();
            }
            return result;
        }

        /// <summary>
        /// Perform processing on an image
        /// </summary>
        private OcrResult ProcessRecogImage(string srcFile, BaseRecognitionSettings settings, int docIndex, Region region, List<int> searchablePages, List<int> includedPages)
        {
            // These are the same full-page defaults and the same includedPages remapping as in the
            // PDF path.
            var pageOffsetX = 0.0;
            var pageOffsetY = 0.0;
            var pageWidth = 100.0;
            var pageHeight = 100.0;

            if (includedPages != null)
            {
                pageOffsetX = region.LocX / 100;
                pageOffsetY = region.LocY / 100;
                pageWidth = region.Width;
                pageHeight = region.Height;
                region = new Region();
            }

            CleanupSettings cleanupSettings = settings.ImageCleanupSettings as CleanupSettings;
            var result = new OcrResult { ProfileId = settings.Id, MediaFileName = srcFile };

            for (int i = 0; i < searchablePages.Count; i++)
            {
                // A single frame is read per page. The one-based page number becomes a zero-based
                // frame index, and a page number of 0 is clamped to the first frame.
                var mrs = new MagickReadSettings()
                {
                    FrameIndex = (uint)Math.Max(0,searchablePages[i]-1),
                    FrameCount = 1,
                };
                using (var magick = new ImageMagick.MagickImage(srcFile, mrs))
                {
                    bool cleanImageSet = false;
                    // Cropping to the region happens only together with cleanup. Without cleanup,
                    // the region is expressed as a pixel rectangle below.
                    if (!cleanupSettings.IsDefault)
                    {
                        CropImage(magick, region);
                        progress.Report(new ProgressMessage("Starting image cleanup on page " + (i + 1) + " of " + searchablePages.Count, processId, ProgressTypes.DETAILED));
                        new CEActImageCleanup.ImageCleaner(progress, processId, ct).PerformCleanup(cleanupSettings, magick);
                        cleanImageSet = true;
                    }

                    // If writing JPEG to memory throws, the frame is written to srcFile + ".jpeg"
                    // on disk instead. That file is reloaded, written into the stream and then
                    // deleted.
                    MemoryStream stream = new System.IO.MemoryStream();
                    try
                    {
                        magick.Write(stream, MagickFormat.Jpg);
                    }
                    catch (Exception)
                    {
                        magick.Write(srcFile + ".jpeg");
                        using var jpegImage = new ImageMagick.MagickImage(srcFile + ".jpeg");
                        jpegImage.Write(stream, MagickFormat.Jpg);
                        System.IO.File.Delete(srcFile + ".jpeg");
                    }

                    ct.ThrowIfCancellationRequested();
                    progress.Report(new ProgressMessage("Recognizing page " + (i + 1) + " of " + searchablePages.Count, processId, ProgressTypes.DETAILED));
                    Region pixelRegion = null;
                    // The pixel rectangle uses the uncropped frame's size and keeps one pixel
                    // inside the right and bottom edges, as in the PDF path.
                    if (region.LocX != 0 || region.LocY != 0 || region.Width != 100 || region.Height != 100)
                    {
                        if (!cleanImageSet)
                        {
                            double imageWidth = magick.Width;
                            double imageHeight = magick.Height;
                            int startX = (int)(region.LocX / 100 * imageWidth);
                            int startY = (int)(region.LocY / 100 * imageHeight);
                            int width = (int)Math.Min(region.Width / 100 * imageWidth, imageWidth - startX - 1);
                            int height = (int)Math.Min(region.Height / 100 * imageHeight, imageHeight - startY - 1);
                            pixelRegion = new Region() { LocX = startX, LocY = startY, Width = width, Height = height };
                        }
                    }

                    // The stream sits at its end after the write, so it is rewound before its size
                    // is read and it is recognized.
                    stream.Position = 0;
                    ImageMagick.MagickImageInfo imageInfo = new ImageMagick.MagickImageInfo(stream);
                    var tempResult = PerformRecog(stream, settings, pixelRegion);
                    // Scaling maps pixel boxes to full-page fractions exactly as in the PDF path.
                    double resFact = (imageInfo.Width / pageWidth * 100);
                    double resFact2 = (imageInfo.Height) / pageHeight * 100;
                    foreach (var line in tempResult.Pages[0].Lines)
                    {
                        foreach (OcrWord word in line.Words)
                        {
                            word.Left = (word.Left + pageOffsetX * resFact) / resFact;
                            word.Top = (word.Top + pageOffsetY * resFact2) / resFact2;
                            word.Width = word.Width / resFact;
                            word.Height = word.Height / resFact2;
                        }
                    }
                    // The page index is zero-based from searchablePages, or taken from
                    // includedPages at the same position. Only the first recognized page is added
                    // to the result.
                    tempResult.Pages[0].PageIndex = includedPages== null ? searchablePages[i]-1: includedPages[i];
                    result.Pages.Add(tempResult.Pages[0]);
                    result.ResultType = tempResult.ResultType;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// PDF export settings for the Abbyy engine
    /// </summary>
    public class AbbyyPdfExportSettings
    {
        /// <summary>
        /// Color mode to use with server
        /// </summary>
        public FREngine.PictureColorityModeEnum ColorMode { get; set; }

        /// <summary>
        /// Server MRC operation mode for PDF export
        /// </summary>
        public FREngine.PDFMRCModeEnum MRCMode { get; set; }

        /// <summary>
        /// PDF/A compliance mode for server
        /// </summary>
        public FREngine.PDFAComplianceModeEnum PdfCompliance { get; set; }

        /// <summary>
        /// Whether the pdf should already be rasterized with the correct settings by the workflow
        /// </summary>
        public FREngine.PDFExportModeEnum ExportMode { get; set; }

        /// <summary>
        /// PDF export settings to tell server what quality and compression to use
        /// </summary>
        public FREngine.PDFExportScenarioEnum Scenario { get; set; }

        /// <summary>
        /// PDF export settings to tell server what quality and compression to use for large inmages
        /// </summary>
        public FREngine.PDFExportScenarioEnum ScenarioLargeImage { get; set; }

        /// <summary>
        /// Rasterized image resolution in dpi
        /// </summary>
        public int Resolution { get; set; }

        /// <summary>
        /// Jpeg quality for images compressed with Jpeg
        /// </summary>
        public int JpegQuality { get; set; }

        /// <summary>
        /// Rasterized image resolution in dpi for large images
        /// </summary>
        public int ResolutionLargeImage { get; set; }

        /// <summary>
        /// Jpeg quality for images compressed with Jpeg for large images
        /// </summary>
        public int JpegQualityLargeImage { get; set; }

        /// <summary>
        /// What to do if the pdf already contains text
        /// </summary>
        public bool PreventTextPdfRegeneration { get; set; }

        /// <summary>
        /// If force picture regeneration applied to pdf for all images or just mrc
        /// </summary>
        public bool IsForcePdfRegenerationOnGenerated { get; set; }

        /// <summary>
        /// Whether to do an alternative export for a document
        /// </summary>
        public bool IsAlternativeExport { get; set; }

        /// <summary>
        /// Whether to use PDFUA compliance
        /// </summary>
        public bool IsPdfUACompliance { get; set; }

        /// <summary>
        /// Whether to apply alternative for large images as well
        /// </summary>
        public bool IsAlternativeLargeImage { get; set; }

        /// <summary>
        /// Color picture format to use with server
        /// </summary>
        public FREngine.ColorPictureFormatsEnum ColorPictureFormat { get; set; }

        /// <summary>
        /// Color picture format to use with server for large images
        /// </summary>
        public FREngine.ColorPictureFormatsEnum ColorPictureFormatLargeImage { get; set; }

        /// <summary>
        /// Bw picture format to use with server
        /// </summary>
        public FREngine.BwPictureFormatsEnum BwPictureFormat { get; set; }

        /// <summary>
        /// Bw picture format to use with server for large images
        /// </summary>
        public FREngine.BwPictureFormatsEnum BwPictureFormatLargeImage { get; set; }
    }

}
