/*
 * Recognizes one document with ABBYY for anonymization and returns a licence score and page count.
 * The source is loaded directly; if that fails for a PDF, Aspose rasterizes it to a 300 dpi TIFF
 * backup, retrying on an unprotected copy after a protection error, and ABBYY loads that instead.
 * The OCR profile is chosen from the first page's size, and page text is copied into the result.
 * Non-PDF sources are exported as searchable PDF while PDFs are kept, then validation images are
 * written and the score is counted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActImageCleanup.Settings;
using CEActRecognition.Engines.Helpers;
using CEActRecognition.Settings;
using CEActRecognition.Structures;
using CEActZoneRemoval;
using FREngine;
using CECommon.Helpers;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// ABBYY anonymization OCR:
    /// recognizes the document, keeps PDF sources unchanged, exports a searchable PDF
    /// for all other sources and creates the validation images from the recognized pages.
    /// </summary>
    public class OcrEngineAbbyyAnonymizeRaster : RecognitionEngine
    {
        private readonly AbbyyOcrProcessor _ocrProcessor;
        private readonly AbbyySearchablePdfExporter _pdfExporter;

        public OcrEngineAbbyyAnonymizeRaster(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
            : base(progress, processId, ct)
        {
            _ocrProcessor = new AbbyyOcrProcessor(progress, processId);
            _pdfExporter = new AbbyySearchablePdfExporter(progress, processId);
        }

        /// <summary>
        /// Recognizes a single document and returns the licence score and the page count.
        /// </summary>
        public (int DpScore,int DpPages) ProcessDocument(string srcFile, Medium currMedia
            , IDocumentProcess docProcess, OcrResult ocrResult, IEngine engine, bool isPool
            , int maxCpuUsage, int maxMemUsage, OcrSettings ocrSettings, OcrEngineAbbyySettings abbyyOcrSettings)
        {
            // Set before any work, so the export type stays set even if loading fails.
            currMedia.RecognitionExportType = RecognitionExportTypes.JpegConversion;
            _ocrProcessor.ThrottleIfNeeded(maxCpuUsage, maxMemUsage);

            bool isPdf = Path.GetExtension(srcFile)
                .Equals(".pdf", StringComparison.OrdinalIgnoreCase);

            engine.MultiProcessingParams.UseOnlyPhysicalCPUCores = true;
            var prepareImageMode = engine.CreatePrepareImageMode();
            var frDocument = engine.CreateFRDocument();
            int pages = 0;
            int score = 0;

            try
            {
                // Stays null unless direct import fails; for doc.pdf it becomes doc_bac.pdf in the
                // same folder.
                string backupFile = null;

                // Load source document
                try
                {
                    frDocument.AddImageFile(srcFile, prepareImageMode, null);
                }
                catch (Exception ex)
                {
                    progress?.Report(new ProgressMessage("An error occurred during advanced recognition: " + ex.Message));
                    backupFile = Path.Combine(Path.GetDirectoryName(srcFile)
                        , Path.GetFileNameWithoutExtension(srcFile) + "_bac" + Path.GetExtension(srcFile));

                    // Only PDFs get the raster fallback; any other source rethrows the original
                    // import error with its stack intact.
                    if (!Path.GetExtension(srcFile).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                        throw;

                    progress?.Report(new ProgressMessage("Direct ABBYY import failed. Attempting backup raster conversion so the existing text layer is not reused."
                        , processId, ProgressTypes.Status));
                    AddRasterizedPdfWithProtectionFallback(srcFile, backupFile, frDocument, prepareImageMode, ex);
                }

                // An empty document is an error; the catch below then reports a score and page
                // count of zero.
                if (frDocument.Pages.Count == 0)
                    throw new InvalidOperationException($"No pages in '{srcFile}'.");

                // ### RUN OCR ###
                // Large pages ( > A4 ) → Book
                AbbyyProfiles ocrProfile = AbbyySearchablePdfExporter.IsLargerThanA4(frDocument.Pages[0])
                    ? AbbyyProfiles.DocumentConversion_Accuracy_Book
                    : AbbyyProfiles.DocumentConversion_Accuracy_SinglePage;

                engine.LoadPredefinedProfile(ocrProfile.ToString());
                progress.Report(new ProgressMessage(
                    $"Using OCR profile '{ocrProfile}' for '{Path.GetFileName(srcFile)}'.", processId, ProgressTypes.Status));

                // The callback receives the processing parameters and turns off hyperlink
                // detection during page synthesis.
                _ocrProcessor.PerformOcr(
                    currMedia, frDocument, srcFile, engine,
                    ocrResult, ocrSettings, abbyyOcrSettings,
                    processingParams =>
                    {
                        processingParams.PageProcessingParams.SynthesisParamsForPage.DetectHyperlinks = false;
                    });

                // Extract per-page plain text for downstream search / metadata
                if (ocrResult != null)
                {
                    for (int i = 0; i < frDocument.Pages.Count; i++)
                    {
                        // When the result has pages it needs at least as many as the ABBYY
                        // document, since index i is used on both; an empty list skips the copy.
                        if (ocrResult.Pages.Any())
                            ocrResult.Pages[i].Ocr = frDocument.Pages[i].PlainText.Text;
                    }
                    currMedia.OcrResults.Add(ocrResult);
                }

                // PDF sources, including those loaded through the raster fallback, keep their
                // original file and are marked as not regenerated.
                if (isPdf)
                {
                    progress.Report(new ProgressMessage(
                        "PDF source - keeping original PDF after Anonymize OCR.",
                        processId, ProgressTypes.Status));
                    currMedia.IsPdfRegenerated = false;
                }
                else
                {
                    progress.Report(new ProgressMessage(
                        "Non-PDF source - exporting standardized searchable PDF.",
                        processId, ProgressTypes.Status));
                    _pdfExporter.Export(frDocument, srcFile, currMedia, engine);
                }

                // Validation images from the recognized pages
                _pdfExporter.GenerateValidationImages(currMedia, frDocument, engine, ocrSettings);

                // ### COUNT PAGES/PIXELS FOR LICENCING ###
                for (int i = 0; i < frDocument.Pages.Count; i++)
                {
                    // Each page scores whole inches of width times height (integer division)
                    // divided by 97, at least 1. For example, 2480 by 3508 px at 300 dpi is 8 by
                    // 11 = 88, giving 1, while a 24 by 36 inch page gives 864 / 97 = 8.
                    var img = frDocument.Pages[i].ImageDocument.BlackWhiteImage;
                    int dpi = Math.Max(1, img.XResolution);
                    int total = (img.Width / dpi) * (img.Height / dpi);
                    score += Math.Max(total / 97, 1);
                    pages++;

                    img = null;
                }

                // Prefers the OCR result's page list and falls back to the counted pages when no
                // result was passed.
                currMedia.PageCount = ocrResult?.Pages.Count ?? pages;
            }
            catch (Exception)
            {
                // Reports whatever was counted before the failure, usually zero, then rethrows the
                // exception unchanged.
                docProcess?.UpdateAnonLicense(score, pages);
                throw;
            }
            finally
            {
                if (frDocument != null)
                {
                    // The prepare mode is released, then the document is closed before its own COM
                    // reference is released.
                    Marshal.ReleaseComObject(prepareImageMode);
                    frDocument.Close();
                    Marshal.ReleaseComObject(frDocument);
                }

                if (!isPool)
                {
                    // Outside pooled use, two collect-and-wait passes let objects freed by
                    // finalizers in the first pass be collected in the second.
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); GC.WaitForPendingFinalizers();
                }
            }

            progress.Report(new ProgressMessage("ProcessDocument finished.", processId, ProgressTypes.Status));
            return (score, pages);
        }

        /// <summary>
        /// A protection error from ABBYY goes straight to an unprotected copy. Otherwise the plain
        /// route is tried first, and only a protection error from it triggers the unprotected
        /// retry; other errors propagate.
        /// </summary>
        private void AddRasterizedPdfWithProtectionFallback(string sourceFile, string backupFile, IFRDocument frDocument
            , PrepareImageMode prepareImageMode, Exception importException)
        {
            if (PdfProtectionFallback.IsPdfProtectionException(importException))
            {
                AddRasterizedUnprotectedPdf(sourceFile, backupFile, frDocument, prepareImageMode);
                return;
            }

            try
            {
                AddRasterizedPdf(sourceFile, backupFile, frDocument, prepareImageMode);
            }
            catch (Exception asposeException) when (PdfProtectionFallback.IsPdfProtectionException(asposeException))
            {
                AddRasterizedUnprotectedPdf(sourceFile, backupFile, frDocument, prepareImageMode);
            }
        }

        private void AddRasterizedUnprotectedPdf(string sourceFile, string backupFile, IFRDocument frDocument
            , PrepareImageMode prepareImageMode)
        {
            progress?.Report(new ProgressMessage(
                "PDF password/protection error while rasterizing " + Path.GetFileName(sourceFile) +
                ". Removing signatures and protection from a temporary copy and retrying.",
                processId, ProgressTypes.Status));

            // Clears any backup left by the failed attempt so the retry writes a fresh file.
            PdfProtectionFallback.TryDelete(backupFile);
            string unprotectedCopy = PdfProtectionFallback.CreateUnprotectedCopy(sourceFile);
            try
            {
                AddRasterizedPdf(unprotectedCopy, backupFile, frDocument, prepareImageMode);
            }
            finally
            {
                // The temporary unprotected copy is deleted whether or not rasterizing succeeds.
                PdfProtectionFallback.TryDelete(unprotectedCopy);
            }
        }

        private static void AddRasterizedPdf(string sourceFile, string backupFile, IFRDocument frDocument
            , PrepareImageMode prepareImageMode)
        {
            using (var doc = new Aspose.Pdf.Document(sourceFile))
            {
                const int dpi = 300;
                var resolution = new Aspose.Pdf.Devices.Resolution(dpi);
                // Blank pages are kept so the TIFF holds one frame per source page and page
                // indexes stay aligned with the PDF.
                var tiffDevice = new Aspose.Pdf.Devices.TiffDevice(
                    resolution,
                    new Aspose.Pdf.Devices.TiffSettings { SkipBlankPages = false });

                tiffDevice.Process(doc, backupFile);

                // ABBYY loads the TIFF while the Aspose document is still open; the backup file
                // itself stays on disk.
                frDocument.AddImageFile(backupFile, prepareImageMode, null);
            }
        }
    }
}
