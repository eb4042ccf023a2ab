using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Aspose.Pdf.Text;
using CECommon;
using CECommon.Structures;
using CEActRecognition.Engines;
using CEActRecognition.Settings;
using FREngine;

namespace CEActRecognition.Engines;

internal class AbbyyOcrProcessor
{
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;

    public AbbyyOcrProcessor(IProgress<ProgressMessage> progress, int processId)
    {
        _progress = progress;
        _processId = processId;
    }

    /// <summary>
    /// Executes the OCR (Optical Character Recognition) process for a given FRDocument using an Abbyy engine.
    /// </summary>
    /// <param name="frDocument">The FRDocument to perform OCR on.</param>
    /// <param name="engine">The Abbyy engine to use for OCR.</param>
    /// <param name="ocrResult">The OCR result containing the recognized text and related information.</param>
    /// <param name="settingsOcr">The settings for OCR processing.</param>
    /// <param name="abbyyOcrSettings">The Abbyy OCR settings specific to the OCR engine.</param>
    /// <param name="configureProcessingParams">options</param>
    public void PerformOcr(Medium currMedia, FRDocument frDocument, string srcFile, IEngine engine, OcrResult ocrResult,
        OcrSettings settingsOcr, OcrEngineAbbyySettings abbyyOcrSettings, Action<DocumentProcessingParams> configureProcessingParams = null)
    {
        var processingParams = engine.CreateDocumentProcessingParams();

        var pageProcessingParams = processingParams.PageProcessingParams;
        try
        {
            pageProcessingParams.ObjectsExtractionParams.SourceContentReuseMode = SourceContentReuseModeEnum.SCRM_Never;
            pageProcessingParams.PagePreprocessingParams.CorrectOrientationMode = CorrectOrientationModeEnum.COM_On;
            pageProcessingParams.PagePreprocessingParams.CorrectSkewMode = CorrectSkewModeEnum.CSM_Basic;
            pageProcessingParams.PagePreprocessingParams.CorrectGeometry = ThreeStatePropertyValueEnum.TS_False;
            pageProcessingParams.PagePreprocessingParams.CorrectInvertedImage = ThreeStatePropertyValueEnum.TS_False;
            pageProcessingParams.PagePreprocessingParams.CropImage = ThreeStatePropertyValueEnum.TS_False;

            AbbyyEngine.GenerateLanguages(abbyyOcrSettings.Languages, out var languages, out var language, engine);
            // Build the compound TextLanguage by combining the languages
            processingParams.PageProcessingParams.RecognizerParams.TextLanguage = languages.CreateCompoundTextLanguage(language);

            configureProcessingParams?.Invoke(processingParams);

            _progress.Report(new ProgressMessage("Starting OCR processing.", _processId, ProgressTypes.Debug));
            var pages = engine.CreateIntsCollection();
            for (var i = 0; i < frDocument.Pages.Count; i++)
            {
                pages.Add(i);
            }

            frDocument.ProcessPages(pages, processingParams);

            var xmlExportParams = engine.CreateXMLExportParams();
            xmlExportParams.WriteNondeskewedCoordinates = false;
            xmlExportParams.WriteCharAttributes = XMLCharAttributesEnum.XCA_Probability;
            xmlExportParams.WriteCharFormatting = false;

            var file = srcFile + ".xml";
            frDocument.Export(file, FileExportFormatEnum.FEF_XMLEx, xmlExportParams);
            ParseXmlResult(file, abbyyOcrSettings, ocrResult);

            if (ocrResult != null)
            {
                AbbyyWordGeometryPostProcessor.ApplyAnonymizeWordAdjustments(ocrResult, currMedia.IsGenerated, abbyyOcrSettings);
                foreach (var p in ocrResult.Pages)
                {
                    p.OcrPageType = OcrPage.OcrPageTypes.Primary;
                }
            }
        }
        catch (Exception eo)
        {
            if (Path.GetExtension(srcFile).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
            {
                _progress?.Report(new ProgressMessage("File failed on advanced recognition. Attempting standard text extracting of existing text ...", _processId));
                try
                {
                    _progress.Report(new ProgressMessage("Starting standard text extraction", _processId, ProgressTypes.Debug));
                    var reader = new PdfReader(abbyyOcrSettings);
                    reader.ExtractWords(srcFile, ocrResult, false, false);
                    _progress.Report(new ProgressMessage("Finished standard text Extraction", _processId, ProgressTypes.Debug));

                    GenerateValidationImages(currMedia, engine, frDocument);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                throw;
            }
        }
        finally
        {
            Marshal.ReleaseComObject(pageProcessingParams);
            Marshal.ReleaseComObject(processingParams);
        }
    }

    public void ParseXmlResult(string xmlFile, OcrEngineAbbyySettings abbyyOcrSettings, OcrResult ocrResult)
    {
        var pageCountHolder = ocrResult.Pages.Count;
        var chunkLineCount = 0;
        var xmlString = new StringBuilder();

        using (var file = File.Open(xmlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var bs = new BufferedStream(file))
        using (var sr = new StreamReader(bs))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                chunkLineCount++;
                if (chunkLineCount > 50000 && line.StartsWith("<page width="))
                {
                    xmlString.AppendLine("</document>");
                    var parser = new AbbyyParser();
                    var fileChunk = xmlString.ToString();
                    pageCountHolder = ocrResult.Pages.Count;
                    parser.ParseHOcr(fileChunk, ocrResult, null, pageCountHolder, abbyyOcrSettings?.WordSepExcludedChars, abbyyOcrSettings);
                    xmlString.Clear();
                    chunkLineCount = 0;
                }

                xmlString.AppendLine(line);
            }

            var parser1 = new AbbyyParser();
            var fileChunk1 = xmlString.ToString();

            pageCountHolder = ocrResult.Pages.Count;
            parser1.ParseHOcr(fileChunk1, ocrResult, null, pageCountHolder, abbyyOcrSettings?.WordSepExcludedChars, abbyyOcrSettings);
        }

        // Clean up the XML file after processing
        File.Delete(xmlFile);
    }

    public void ThrottleIfNeeded(int maxCpuUsage, int maxMemUsage)
    {
        if (maxCpuUsage <= 0 && maxMemUsage <= 0)
            return;

        if (maxCpuUsage > 0)
        {
            var cpu = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total");
            var wasSuspended = 0;
            var used = (int)cpu.NextValue();
            while (used == 0 || used > maxCpuUsage)
            {
                if (wasSuspended++ == 0)
                    _progress.Report(new ProgressMessage($"CPU at {used}% – suspending.", _processId));
                Thread.Sleep(250);
                used = (int)cpu.NextValue();
            }

            if (wasSuspended > 0)
                _progress.Report(new ProgressMessage($"CPU at {used}% – resuming.", _processId));
        }

        if (maxMemUsage > 0)
        {
            var memInfo = GC.GetGCMemoryInfo();
            var maxMem = memInfo.TotalAvailableMemoryBytes / 1024.0 / 1024.0;
            var mem = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes");
            var wasSuspended = 0;
            var rndCount = new Random().Next(1920, 4800);
            var used = (int)(((maxMem - (int)mem.NextValue()) / maxMem) * 100);
            while ((used == 100 || used > maxMemUsage) && wasSuspended < rndCount)
            {
                if (wasSuspended++ == 0)
                    _progress.Report(new ProgressMessage($"Memory at {used}% – suspending.", _processId));

                Thread.Sleep(250);
                used = (int)(((maxMem - (int)mem.NextValue()) / maxMem) * 100);
            }

            if (wasSuspended > 0)
                _progress.Report(new ProgressMessage($"Memory at {used}% – resuming.", _processId));
        }
    }

    private void GenerateValidationImages(Medium currMedia, IEngine engine, FRDocument frDocument)
    {
        if (!currMedia.ValidationPages.Any() && Global.ExecutingAssembly == ExecutingAssembly.CommandRunner)
        {
            _progress.Report(new ProgressMessage("Starting validation image generation", _processId, ProgressTypes.Debug));
            var path = Path.Combine(Path.GetDirectoryName(currMedia.FileName),
                Path.GetFileNameWithoutExtension(currMedia.FileName) + "_vc_" + Guid.NewGuid() + "_");

            var jpg = engine.CreateJpegExtendedParams();
            jpg.Quality = 75;
            for (var i = 0; i < frDocument.Pages.Count; i++)
            {
                var imageFileName = path + i.ToString().PadLeft(5, '0') + ".jpg";

                var modif = engine.CreateImageModification();
                frDocument.Pages[i].Layout.Clean();
                //StretchRatio
                if (frDocument.Pages[i].Layout.Width > 4500)
                {
                    modif.StretchRatio = 0.5;
                }
                else if (frDocument.Pages[i].Layout.Width > 1500)
                {
                    modif.StretchRatio = 1500f / frDocument.Pages[i].Layout.Width;
                }

                frDocument.Pages[i].Layout.Clean();
                if (frDocument.Pages[i].Layout.Height > 4500)
                {
                    modif.StretchRatio = 0.5;
                }
                else if (frDocument.Pages[i].Layout.Height > 2000)
                {
                    modif.StretchRatio = Math.Min(2000f / frDocument.Pages[i].Layout.Height, modif.StretchRatio);
                }

                if (modif.StretchRatio >= 1) modif = null;

                if (currMedia.IsForceHighQualityValidationImages)
                {
                    frDocument.Pages[i].ImageDocument.ColorImage.WriteToFile(imageFileName, ImageFileFormatEnum.IFF_PNG, null, null);
                }
                else
                {
                    frDocument.Pages[i].ImageDocument.ColorImage.WriteToFile(imageFileName, ImageFileFormatEnum.IFF_JPEG, modif, jpg);
                }

                currMedia.ValidationPages.Add(new ValidationPage(imageFileName, i));
            }
        }
    }
}
