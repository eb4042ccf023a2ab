/*
 * Turns a recognized ABBYY document into a searchable PDF and writes per-page validation images
 * for review. Export sets up PDF export parameters: image over text, colour, JPEG compression, and
 * a resolution capped at 200 dpi. It writes a *_cap.pdf beside the source and points the medium at
 * it. GenerateValidationImages names its files after the medium's current file, so when it runs
 * after Export the images are named after the *_cap.pdf. IsLargerThanA4 is a static size test that
 * callers use to pick an OCR profile.
 */
using System;
using System.IO;
using System.Linq;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRecognition.Settings;
using FREngine;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Handles exporting an ABBYY document as a searchable PDF and generating
    /// the associated validation images (light/normal/high-quality variants).
    /// </summary>
    internal class AbbyySearchablePdfExporter
    {
        /// <summary>
        /// A4 size in inches; IsLargerThanA4 adds two inches to each side, so a page counts as
        /// large only beyond 10.27 by 13.69 inches.
        /// </summary>
        private const double A4WidthInches = 8.27;
        private const double A4HeightInches = 11.69;
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;

        public AbbyySearchablePdfExporter(IProgress<ProgressMessage> progress, int processId)
        {
            _progress = progress;
            _processId = processId;
        }

        public void Export(FRDocument frDocument, string srcFile, Medium currMedia, IEngine engine)
        {
            // The output sits beside the source, e.g. C:\in\scan.tif gives C:\in\scan_cap.pdf.
            string capFile = Path.Combine(Path.GetDirectoryName(srcFile),
                Path.GetFileNameWithoutExtension(srcFile) + "_cap.pdf");

            _progress.Report(new ProgressMessage($"Generating searchable PDF for '{Path.GetFileName(srcFile)}'.",
                _processId, ProgressTypes.Status));

            // Switches the engine to the text-extraction profile before the export parameters are
            // created, replacing whatever profile was loaded for recognition.
            engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());
            var exportParams = engine.CreatePDFExportParams();
            // Image-on-text keeps the page picture visible and places the recognized text behind
            // it, which is what makes the PDF searchable.
            exportParams.TextExportMode = PDFExportModeEnum.PEM_ImageOnText;
            exportParams.Scenario = PDFExportScenarioEnum.PES_Default;

            int res = 0;
            // Resolution is read from the first page's black-and-white image only; any failure
            // leaves res at 0.
            try { res = frDocument.Pages[0].ImageDocument.BlackWhiteImage.XResolution; } catch { /* ignore */ }
            // Caps at 200 dpi: 300 gives 200, 150 stays 150, and 0 or an unreadable value falls
            // back to 200.
            exportParams.Resolution = res > 0 ? Math.Min(res, 200) : 200;
            _progress.Report(new ProgressMessage($"Using export resolution: {exportParams.Resolution} dpi.",
                _processId, ProgressTypes.Status));

            exportParams.Colority = PictureColorityModeEnum.PCM_Color;
            // Without MRC each page is written as one image, compressed with the format set below
            // for its colour type; colour and gray both use JPEG at quality 45.
            exportParams.MRCMode = PDFMRCModeEnum.PMRC_None;

            var compressionParams = exportParams.PictureCompressionParams;

            compressionParams.BwPictureFormats = (int)PDFPictureCompressionFormatsEnum.PCP_AccurateGSfax;
            compressionParams.ColorPictureFormats = (int)PDFPictureCompressionFormatsEnum.PCP_JPEG;
            compressionParams.JpegQuality = 45;
            compressionParams.GrayPictureFormats = (int)PDFPictureCompressionFormatsEnum.PCP_JPEG;

            _progress.Report(new ProgressMessage("Using JPEG compression (color source).", _processId, ProgressTypes.Status));

            frDocument.Export(capFile, FileExportFormatEnum.FEF_PDF, exportParams);

            // Replace source file in the medium with the exported searchable PDF
            currMedia.FileName = capFile;
            // The medium now points at the *_cap.pdf and is flagged as regenerated, so later steps
            // that read FileName, such as validation image naming, work from the exported PDF.
            currMedia.IsPdfRegenerated = true;
            _progress.Report(new ProgressMessage("Searchable PDF generation finished.", _processId, ProgressTypes.Status));
        }

        /// <summary>
        /// Converts pixels to inches using the horizontal dpi, clamped to at least 1, then compares
        /// the short and long sides so orientation does not matter. At 300 dpi, 3000 by 4200 px is
        /// 10 by 14 inches; 10 is not above 10.27, but 14 is above 13.69, so the result is true.
        /// Any exception returns false.
        /// </summary>
        public static bool IsLargerThanA4(IFRPage page)
        {
            try
            {
                var img = page.ImageDocument.BlackWhiteImage;
                int dpi = Math.Max(1, img.XResolution);
                double wIn = (double)img.Width / dpi;
                double hIn = (double)img.Height / dpi;
                double shortSide = Math.Min(wIn, hIn);
                double longSide = Math.Max(wIn, hIn);
                return shortSide > A4WidthInches + 2.0 || longSide > A4HeightInches + 2.0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Generates validation images (jpg) for every page of the recognized document.
        /// </summary>
        public void GenerateValidationImages(Medium currMedia, FRDocument frDocument, IEngine engine, OcrSettings ocrSettings)
        {
            // A null settings object counts as quality None, which ends the method at the guard
            // below.
            var vq = ocrSettings?.ValidationExportQuality ?? ValidationExportQualities.None;
            bool createPreview = ocrSettings?.CreatePreviewImage == true && vq != ValidationExportQualities.None;

            // Returns early if the medium already has validation pages, if quality is None, or
            // outside the WorkflowRunner assembly, so a second call on a medium that already has
            // validation pages adds none.
            if (currMedia.ValidationPages.Any() || vq == ValidationExportQualities.None
                || Global.ExecutingAssembly != ExecutingAssembly.WorkflowRunner) return;

            _progress.Report(new ProgressMessage("Starting validation image generation.", _processId, ProgressTypes.Status));

            // A fresh GUID keeps each run's files apart; the page number is appended below, e.g.
            // page 7 gives ..._00007.jpg.
            string baseName = Path.Combine(Path.GetDirectoryName(currMedia.FileName),
                Path.GetFileNameWithoutExtension(currMedia.FileName) + "_vc_" + Guid.NewGuid().ToString() + "_");

            var jpgParams = engine.CreateJpegExtendedParams();
            jpgParams.Quality = 75;

            for (int pageIndex = 0; pageIndex < frDocument.Pages.Count; pageIndex++)
            {
                string imageFileName = baseName + pageIndex.ToString().PadLeft(5, '0') + ".jpg";
                var mod = engine.CreateImageModification();

                // Down-scale large pages so the validation image stays reasonable
                frDocument.Pages[pageIndex].Layout.Clean();
                // Width rule: a page wider than 4500 px is halved, and one wider than 1500 px is
                // scaled to 1500 px wide, e.g. 3000 px gives 0.5.
                if (frDocument.Pages[pageIndex].Layout.Width > 4500)
                    mod.StretchRatio = 0.5;
                else if (frDocument.Pages[pageIndex].Layout.Width > 1500)
                    mod.StretchRatio = (double)1500 / frDocument.Pages[pageIndex].Layout.Width;

                frDocument.Pages[pageIndex].Layout.Clean();
                // Height rule, applied after width: above 4500 px sets 0.5 outright, and above
                // 2000 px takes the smaller of 2000/height and the width ratio, e.g. width 1800
                // (0.833) with height 2500 (0.8) gives 0.8.
                if (frDocument.Pages[pageIndex].Layout.Height > 4500)
                    mod.StretchRatio = 0.5;
                else if (frDocument.Pages[pageIndex].Layout.Height > 2000)
                    mod.StretchRatio = Math.Min((double)2000 / frDocument.Pages[pageIndex].Layout.Height, mod.StretchRatio);

                // A ratio of 1 or more means no reduction, so the modification is dropped and the
                // write calls receive null.
                if (mod.StretchRatio >= 1)
                    mod = null;

                // The medium's force flag overrides the quality setting and writes the full colour
                // image as TIFF without scaling.
                if (currMedia.IsForceHighQualityValidationImages)
                {
                    frDocument.Pages[pageIndex].ImageDocument.ColorImage.WriteToFile(imageFileName,
                        ImageFileFormatEnum.IFF_Tiff, null);
                }
                else
                {
                    // Highest and Minimum ignore the scaling; NoCleanup, WhiteAndBlack and
                    // Grayscale apply it, and the two JPEG cases also use the quality-75
                    // parameters.
                    switch (vq)
                    {
                        case ValidationExportQualities.Highest:
                            frDocument.Pages[pageIndex].ImageDocument.ColorImage.WriteToFile(imageFileName,
                                ImageFileFormatEnum.IFF_Tiff, null);
                            break;
                        case ValidationExportQualities.NoCleanup:
                            frDocument.Pages[pageIndex].ImageDocument.ColorImage.WriteToFile(imageFileName,
                                ImageFileFormatEnum.IFF_Tiff, mod, null);
                            break;
                        case ValidationExportQualities.WhiteAndBlack:
                            frDocument.Pages[pageIndex].ImageDocument.BlackWhiteImage.WriteToFile(imageFileName,
                                ImageFileFormatEnum.IFF_Jpeg, mod, jpgParams);
                            break;
                        case ValidationExportQualities.Grayscale:
                            frDocument.Pages[pageIndex].ImageDocument.GrayImage.WriteToFile(imageFileName,
                                ImageFileFormatEnum.IFF_JpegExtended, mod, jpgParams);
                            break;
                        case ValidationExportQualities.Minimum:
                            frDocument.Pages[pageIndex].ImageDocument.GrayImage.WriteToFile(imageFileName,
                                ImageFileFormatEnum.IFF_Gif, null);
                            break;
                    }
                }

                // With previews on, a second file ending _min.jpg is written from the engine's
                // preview image and stored as the page's thumbnail.
                if (createPreview)
                {
                    string previewFileName = baseName + pageIndex.ToString().PadLeft(5, '0') + "_min.jpg";
                    var previewImg = frDocument.Pages[pageIndex].ImageDocument.GetPreviewImage();
                    previewImg.WriteToFile(previewFileName, ImageFileFormatEnum.IFF_Tiff, null);
                    currMedia.ValidationPages.Add(new ValidationPage(imageFileName, pageIndex) { Thumbnail = previewFileName });
                }
                else
                {
                    currMedia.ValidationPages.Add(new ValidationPage(imageFileName, pageIndex));
                }
            }

            _progress.Report(new ProgressMessage("Validation image generation finished.", _processId, ProgressTypes.Status));
        }
    }
}
