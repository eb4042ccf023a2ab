/*
 * Picks a recognition engine for OCR, zonal recognition, searchable PDF export and barcode
 * extraction, passing along the progress reporter, process id and cancellation token from the
 * constructor. Each method builds a fresh engine for each call and forwards the source file
 * wrapped in a one-element list.
 */
using System;
using System.Collections.Generic;
using CECommon.Settings;
using System.Drawing;
using CECommon.Interfaces;
using System.Threading;
using System.IO;
using CEActImageCleanup;
using CEActImageCleanup.Settings;
using CECommon.Structures;
using CEActZoneRemoval.Objects;
using System.Xml.Serialization;
using CEActRecognition.Interfaces;
using CEActRecognition.Settings;
using CEActZoneRemoval.Settings.ZoneDefinition;
using CEActRecognition.Engines;


namespace CEActRecognition
{
    public class Recognizer : IActivity, IDisposable
    {
        public IProgress<ProgressMessage> progress;
        private CancellationToken ct;
        private int processId;

        public Recognizer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Creates an ABBYY engine, reports a batch-processing message and returns true; the
        /// document process, settings and field populator are not passed on.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            OcrEngineAbbyy engineAbbyy = new OcrEngineAbbyy(progress, processId, ct);

            progress.Report(new ProgressMessage("Performing batch processing on all assigned documents", processId, ProgressTypes.Information));
            return true;
        }

        /// <summary>
        /// Hands all documents to the ABBYY zone engine in one call, after reporting how many
        /// documents will be processed.
        /// </summary>
        public void PerformZoneRecog(List<WorkflowDocument> srcFiles, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, IDocumentProcess docProcess, CleanupAdvancedSettings cleanupSettings, CECommon.Structures.Region region, ValidationExportQualities valExportQuality)
        {
            var zoneEngineAbbyy = new ZoneEngineAbbyy(progress, processId, ct);
            progress.Report(new ProgressMessage($"Performing zonal recognition on {srcFiles.Count} documents", processId, ProgressTypes.Information));
            zoneEngineAbbyy.PerformZoneRecog(srcFiles, fields, regFields, docProcess, cleanupSettings, region, valExportQuality);
        }

        /// <summary>
        /// Only the ABBYY engine type is handled, and any other OcrEngineType throws
        /// NotImplementedException. The region passed to the engine is the one stored in the OCR
        /// settings.
        /// </summary>
        public List<OcrResult> PerformOcr(string srcFile, OcrSettings ocrSettings, List<int> includedPages, IDocumentProcess docProcess, WorkflowDocument wfd, bool performRecognition = true)
        {
            var sourceFiles = new List<string>() { srcFile };

            if (ocrSettings.OcrEngineType == OcrEngineTypes.Abbyy)
            {
                OcrEngineAbbyy engineAbbyy = new OcrEngineAbbyy(progress, processId, ct);
                progress.Report(new ProgressMessage("Performing ocr (" + ocrSettings.Name + "): " + Path.GetFileName(srcFile), processId, ProgressTypes.Information));
                return engineAbbyy.PerformRecog(sourceFiles, ocrSettings, ocrSettings.Region, includedPages, docProcess, wfd);
            }

            throw new NotImplementedException("Unknown OcrEngineType: " + ocrSettings.OcrEngineType);
        }

        /// <summary>Create a searchable PDF (page image over the recognized text) beside the source file and return its path</summary>
        public string CreateSearchablePdf(string srcFile, OcrSettings ocrSettings)
        {
            // The export uses image-over-text mode in color; every other ABBYY value is read from
            // this pdfSettings object, which sets only the mode and color here.
            var pdfSettings = new PdfExportTypeAbbyySettings { ExportMode = AbbyyExportModes.ImageOnText, ColorMode = ImageColorModes.Color };
            // A temporary WorkflowDocument, whose single medium is the source file, receives the
            // export result.
            var wfd = new WorkflowDocument(srcFile, new Medium { FileName = srcFile });
            var pdfExportSet = new AbbyyPdfExportSettings
            {
                ColorMode = pdfSettings.ColorModeAbbyy,
                MRCMode = pdfSettings.MrcModeAbbyy,
                ExportMode = pdfSettings.ExportModeAbbyy,
                Scenario = pdfSettings.ScenarioAbbyy,
                PdfCompliance = pdfSettings.PdfComplianceFormatAbbyy,
                JpegQuality = pdfSettings.JpegQuality,
                Resolution = pdfSettings.Resolution,
                ColorPictureFormat = pdfSettings.ColorPictureFormatAbbyy,
                BwPictureFormat = pdfSettings.BwPictureFormatAbbyy
            };
            new OcrEngineAbbyy(progress, processId, ct).ExportPdfDocument(srcFile, pdfExportSet, ocrSettings, wfd, null);
            // Returns the file name of the first medium after the export, which is the path of the
            // created PDF.
            return wfd.Media[0].FileName;
        }

        /// <summary>Perform barcode extraction on designated barcode area</summary>
        public List<OcrResult> PerformBarcode(string srcFile, BarcodeSettings settings, List<int> includedPages, IDocumentProcess docProcess, WorkflowDocument wfd)
        {
            try
            {
                switch (settings.BarcodeEngineType)
                {
                    // The Aspose engine receives no document process, while the ABBYY engine gets
                    // docProcess.
                    case BarcodeEngineTypes.Aspose:
                        var engineAspose = new BarcodeEngineAspose(progress, processId, ct);
                        var sourceFiles = new List<string>() { srcFile };
                        progress.Report(new ProgressMessage("Performing barcode extraction: " + Path.GetFileName(srcFile), processId, ProgressTypes.Information));
                        // Both branches use the barcode region stored in the settings and the same
                        // included page list.
                        return engineAspose.PerformRecog(sourceFiles, settings, settings.Region, includedPages, null, wfd);
                    case BarcodeEngineTypes.Abbyy:
                        var engineAbbyy = new OcrEngineAbbyy(progress, processId, ct);
                        sourceFiles = new List<string>() { srcFile };
                        return engineAbbyy.PerformRecog(sourceFiles, settings, settings.Region, includedPages, docProcess, wfd);
                }
                // Any other engine type reaches this line and throws NotImplementedException.
                throw new NotImplementedException("Unknown BarcodeEngineType: " + settings.BarcodeEngineType);
            }
            catch (Exception) { throw; }
        }

        public void Dispose()
        { }
    }
}
