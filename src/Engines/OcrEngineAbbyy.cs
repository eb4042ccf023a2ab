using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Text;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CEActRouting.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using FREngine;
using ImageMagick;
using Document = Aspose.Pdf.Document;
using Page = Aspose.Pdf.Page;
using Region = CECommon.Structures.Region;

namespace CEActRecognition.Engines
{
    public class OcrEngineAbbyy : RecognitionEngine
    {
        public static bool UnloadOnFinish = true;

        public OcrEngineAbbyy(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {

        }

        public override OcrResult PerformRecog(MemoryStream stream, BaseRecognitionSettings recogSettings, Region region)
        {
            throw new NotSupportedException();
        }

        public override List<OcrResult> PerformRecog(List<string> srcFiles, BaseRecognitionSettings recogSettings, Region ocrRegion, List<int> includedPages, IDocumentProcess docProcess, WorkflowDocument wfd)
        {
            return PerformRecog(srcFiles[0], recogSettings, ocrRegion, includedPages, null, wfd, docProcess, null, 0);
        }

        public List<OcrResult> PerformRecogZoneRemoval(List<string> srcFiles, BaseRecognitionSettings recogSettings, Region ocrRegion, List<int> includedPages, IDocumentProcess docProcess, WorkflowDocument wfd, List<OcrLine> removalZones, int removalColor)
        {
            return PerformRecog(srcFiles[0], recogSettings, ocrRegion, includedPages, null, wfd, docProcess, removalZones, removalColor);
        }

        public string PerformCleanupTest(string srcFile, CleanupAdvancedSettings settings)
        {
            AbbyyEngine.InitializeEngine(null);

            var cleaner = new AbbyyImageModifier();
            var prepareImageMode = AbbyyEngine.EngineLoader.Engine.CreatePrepareImageMode();
            cleaner.GeneratePrepareImageModeParams(prepareImageMode, settings, false);
            var doc = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
            try
            {
                doc.AddImageFile(srcFile, prepareImageMode, null);

                if (doc.Pages.Count == 0) throw new Exception($"No pages in file '{srcFile}'");

                if (settings.RequiresImageModifications)
                {
                    cleaner.PerformImageModification(doc, settings);
                }

                if (doc.Pages.Count == 0) throw new Exception($"No pages in file '{srcFile}'");

                var srcFileExtension = Path.GetExtension(srcFile).Replace(".", "").ToUpper();
                var destFilePath = Path.Combine(Path.GetDirectoryName(srcFile), Path.GetFileNameWithoutExtension(srcFile) + "_cleaned" + Path.GetExtension(srcFile));
                for (var i = 0; i < doc.Pages.Count; i++)
                {
                    if (settings.CorrectGeometricalDistortions)
                    {
                        doc.Pages.get_Element(i).CorrectGeometricalDistortions(null);
                    }
                }
                if (srcFileExtension.Equals("PNG") || srcFileExtension.Equals("JPEG") || srcFileExtension.Equals("JPG") || srcFileExtension.Equals("TIF") || srcFileExtension.Equals("TIFF"))
                {
                    doc.Pages.get_Element(0).ImageDocument.ColorImage.WriteToFile(destFilePath, (ImageFileFormatEnum)33, null, null);
                }
                if (srcFileExtension.Equals("PDF"))
                {
                    throw new NotSupportedException();
                }
                return destFilePath;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                doc.Close();
                GC.WaitForPendingFinalizers();
            }
        }

        public List<IAlternative> GetBlankPagesIndices(string srcFile, CEActImageCleanup.Settings.Filters.BlankPageRemoval settings)
        {
            List<IAlternative> retVal = new List<IAlternative>();
            var cleaner = new AbbyyImageModifier();
            var doc = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();

            PrepareImageMode prepareImageMode = null;
            var imageCleanup = settings.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
            if (imageCleanup != null && !imageCleanup.IsDefault)
            {
                prepareImageMode = AbbyyEngine.EngineLoader.Engine.CreatePrepareImageMode();
                prepareImageMode.UseFastBinarization = false;
                cleaner.GeneratePrepareImageModeParams(prepareImageMode, imageCleanup, false);
            }

            try
            {
                if (settings.CheckBackPagesOnly)
                {
                    var totalPages = AbbyyEngine.EngineLoader.Engine.GetNumberOfPagesInImageFile(srcFile, null);
                    var processPages = ProcessPagesGenerator.GenerateProcessPages("1-N", totalPages, 2);
                    IIntsCollection collection = AbbyyEngine.EngineLoader.Engine.CreateIntsCollection();
                    foreach (var item in processPages)
                    {
                        collection.Add(item);
                    }

                    doc.AddImageFile(srcFile, prepareImageMode, collection);
                }
                else
                {
                    doc.AddImageFile(srcFile, prepareImageMode, null);
                }

                var emptyPageDetector = AbbyyEngine.EngineLoader.Engine.CreateEmptyPageDetectionParams();
                emptyPageDetector.MaxAlphabetLetters = settings.MaxAlphabetLetters;
                emptyPageDetector.MaxBlackPercentage = settings.MaxBlackPercentage;
                emptyPageDetector.MaxTextObjects = settings.MaxTextObjects;
                emptyPageDetector.LeftMargin = settings.MarginLeft;
                emptyPageDetector.RightMargin = settings.MarginRight;
                emptyPageDetector.TopMargin = settings.MarginTop;
                emptyPageDetector.BottomMargin = settings.MarginBottom;

                if (settings.MarginLeft > 0 || settings.MarginRight > 0 || settings.MarginTop > 0 || settings.MarginBottom > 0)
                {
                    emptyPageDetector.UseMargins = true;
                }

                for (var i = 0; i < doc.Pages.Count; i++)
                {
                    progress.Report(new ProgressMessage("Checking page: " + (i + 1)));
                    FRPage f = doc.Pages.get_Element(i);

                    if (imageCleanup != null && !imageCleanup.IsDefault)
                    {
                        cleaner.ApplyVisualEnhancements(f, imageCleanup);
                        cleaner.ApplyImageTransformations(f, imageCleanup);
                    }

                    if (f.IsEmpty(null, null, emptyPageDetector))
                    {
                        retVal.Add(new CECommon.Structures.Alternative { PageIndex = settings.CheckBackPagesOnly ? (i * 2) + 1 : i });
                    }
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    f.Flush(true);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                doc?.Close();
                Marshal.FinalReleaseComObject(doc);
                doc = null;
                GC.WaitForPendingFinalizers();
            }

            return retVal;
        }

        private List<OcrResult> PerformRecog(string srcFile, BaseRecognitionSettings recogSettings, Region ocrRegion, List<int> includedPages, AbbyyPdfExportSettings pdfExportSettings, WorkflowDocument wfd, IDocumentProcess docProcess, List<OcrLine> removalZones, int removalColor)
        {
            int bTotal = 0;
            int bTotalCalc = 0;

            AbbyyImageModifier cleaner = new AbbyyImageModifier();
            OcrSettings ocrRecogSettings = null;
            BarcodeSettings barcodeRecogSettings = null;
            CleanupAdvancedSettings cleanupSettings = new CleanupAdvancedSettings
            {
                CorrectResolution = 0, //auto
                DeskewImage = true,
                RemoveGarbage = -1, //auto
                CorrectOrientation = AdvancedCleanupOrientation.Automatic
            };

            if (recogSettings is OcrSettings && !recogSettings.IsDefault)
            {
                ocrRecogSettings = recogSettings as OcrSettings;
                barcodeRecogSettings = ocrRecogSettings.IncludedBarcodeSettings?.IsDefault ?? true ? null : ocrRecogSettings.IncludedBarcodeSettings as BarcodeSettings;

                if ((ocrRecogSettings.RecognitionEngineSettings as OcrEngineAbbyySettings).AbbyyProfile == AbbyyProfiles.Default)
                {
                    AbbyyEngine.EngineLoader.Engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());
                }
                else
                {
                    AbbyyEngine.EngineLoader.Engine.LoadPredefinedProfile((ocrRecogSettings.RecognitionEngineSettings as OcrEngineAbbyySettings).AbbyyProfile.ToString());
                }

                if ((ocrRecogSettings.RecognitionEngineSettings as OcrEngineAbbyySettings).MaxProcessors > 0)
                {
                    AbbyyEngine.EngineLoader.Engine.MultiProcessingParams.RecognitionProcessesCount = (ocrRecogSettings.RecognitionEngineSettings as OcrEngineAbbyySettings).MaxProcessors;
                }
            }
            if (recogSettings is BarcodeSettings && !recogSettings.IsDefault)
            {
                barcodeRecogSettings = recogSettings as BarcodeSettings;
                ocrRecogSettings = barcodeRecogSettings.IncludedOcrSettings?.IsDefault ?? true ? null : barcodeRecogSettings.IncludedOcrSettings as OcrSettings;
                if ((barcodeRecogSettings.RecognitionEngineSettings as BarcodeEngineAbbyySettings).AbbyyProfile == AbbyyProfiles.Default)
                {
                    AbbyyEngine.EngineLoader.Engine.LoadPredefinedProfile(AbbyyProfiles.BarcodeRecognition_Accuracy.ToString());
                }
                else
                {
                    AbbyyEngine.EngineLoader.Engine.LoadPredefinedProfile((barcodeRecogSettings.RecognitionEngineSettings as BarcodeEngineAbbyySettings).AbbyyProfile.ToString());
                }

                if ((barcodeRecogSettings.RecognitionEngineSettings as BarcodeEngineAbbyySettings).MaxProcessors > 0)
                {
                    AbbyyEngine.EngineLoader.Engine.MultiProcessingParams.RecognitionProcessesCount = (barcodeRecogSettings.RecognitionEngineSettings as BarcodeEngineAbbyySettings).MaxProcessors;
                }
            }

            //assign advanced cleanup settings
            cleanupSettings = (barcodeRecogSettings?.ImageCleanupAdvancedSettings ?? ocrRecogSettings?.ImageCleanupAdvancedSettings) as CleanupAdvancedSettings ?? cleanupSettings;

            if (barcodeRecogSettings?.ImageCleanupAdvancedSettings.IsDefault == true && ocrRecogSettings?.ImageCleanupAdvancedSettings.IsDefault == true)
            {
                cleanupSettings.CorrectOrientation = AdvancedCleanupOrientation.Automatic;
                //default profile but with auto orientation 
                AbbyyEngine.EngineLoader.Engine.LoadPredefinedProfile((barcodeRecogSettings.RecognitionEngineSettings as BarcodeEngineAbbyySettings).AbbyyProfile.ToString());
            }

            OcrEngineAbbyySettings ocrEngineRecogSettings = ocrRecogSettings?.RecognitionEngineSettings as OcrEngineAbbyySettings;
            BarcodeEngineAbbyySettings barRecogSettings = barcodeRecogSettings?.RecognitionEngineSettings as BarcodeEngineAbbyySettings;

            OcrResult ocrResult = ocrRecogSettings == null ? null : new OcrResult { ProfileId = ocrRecogSettings.Id, ResultType = RecogResultTypes.Ocr };
            OcrResult barcodeResult = barcodeRecogSettings == null ? null : new OcrResult { ProfileId = barcodeRecogSettings.Id, ResultType = RecogResultTypes.Barcode };

            AbbyyEngine.InitializeEngine(null);

            AbbyyEngine.EngineLoader.Engine.MultiProcessingParams.UseOnlyPhysicalCPUCores = true;

            var medium = wfd.Media.FirstOrDefault(p => p.FileName == srcFile) ?? wfd.Media.First(p => Path.GetFileNameWithoutExtension(p.FileName).StartsWith(Path.GetFileNameWithoutExtension(srcFile), StringComparison.InvariantCultureIgnoreCase));

            (bTotal, bTotalCalc) = ProcessDocument(srcFile, recogSettings.WriteDeskewedCoordinates, pdfExportSettings, medium, docProcess, cleaner, ocrRecogSettings, barcodeRecogSettings, cleanupSettings, ocrEngineRecogSettings, barRecogSettings, null, ocrResult, barcodeResult, AbbyyEngine.EngineLoader.Engine, false, removalZones, removalColor);

            if (docProcess != null) docProcess.UpdateAnonLicense(bTotal, bTotalCalc);

            return medium.OcrResults;
        }

        private bool IsValidPdfDate(string date)
        {
            return Regex.IsMatch(date, @"^D:\d{14}([+\-Z]\d{2}'\d{2}')?$");
        }

        private string GetPdfDateString(DateTime date)
        {
            var utcOffset = TimeZoneInfo.Local.GetUtcOffset(date);
            var sign = utcOffset >= TimeSpan.Zero ? "+" : "-";
            var hours = Math.Abs(utcOffset.Hours);
            var minutes = Math.Abs(utcOffset.Minutes);

            return $"D:{date:yyyyMMddHHmmss}{sign}{hours:00}'{minutes:00}'";
        }

        internal (int bTotal, int bTotalCalc) ProcessDocument(string srcFile, bool writeDeskewedCoordinates, AbbyyPdfExportSettings pdfExportSettings, Medium currMedia, IDocumentProcess docProcess, AbbyyImageModifier cleaner, OcrSettings settingsOcr, BarcodeSettings settingsBarcode, CleanupAdvancedSettings cleanupSettings, OcrEngineAbbyySettings abbyyOcrSettings, BarcodeEngineAbbyySettings abbyyBarcodeSettings, IClassLocator classLocator, OcrResult ocrResult, OcrResult barcodeResult, IEngine engine, bool isPool, List<OcrLine> removalZones, int removalColor, int maxCpuUsage = 0, int maxMemUsage = 0)
        {
            int bTotal = 0;
            int bTotalCalc = 0;
            if (maxCpuUsage > 0 || maxMemUsage > 0)
            {
                int suspendLoops = 0;

                if (maxCpuUsage > 0)
                {
                    var cpuCounter = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total");
                    var currentCpu = (int)cpuCounter.NextValue();
                    while (currentCpu == 0 || currentCpu > maxCpuUsage)
                    {
                        suspendLoops++;
                        if (suspendLoops == 1) progress.Report(new ProgressMessage($"Cpu usage at {currentCpu}% - suspending process"));
                        System.Threading.Thread.Sleep(250);
                        currentCpu = (int)cpuCounter.NextValue();
                    }

                    if (suspendLoops > 0) progress.Report(new ProgressMessage($"Cpu usage at {currentCpu}% - resuming process"));
                }

                if (maxMemUsage > 0)
                {
                    suspendLoops = 0;
                    var gcInfo = GC.GetGCMemoryInfo();
                    double totalMem = gcInfo.TotalAvailableMemoryBytes / (1024d * 1024d);
                    var memCounter = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes");
                    var currentMem = (int)(((totalMem - (int)memCounter.NextValue()) / totalMem) * 100d);

                    int maxSuspendLoops = new Random().Next(480, 1200);
                    while ((currentMem == 100 || currentMem > maxMemUsage) && suspendLoops < maxSuspendLoops)
                    {
                        suspendLoops++;
                        if (suspendLoops == 1) progress.Report(new ProgressMessage($"Memory usage at {currentMem}% - suspending process"));
                        System.Threading.Thread.Sleep(250);
                        currentMem = (int)(((totalMem - (int)memCounter.NextValue()) / totalMem) * 100d);
                    }

                    if (suspendLoops > 0) progress.Report(new ProgressMessage($"Memory usage at {currentMem}% - resuming process"));
                }
            }

            PrepareImageMode prepareImageMode;

            List<int> ocrPageRange;
            List<int> countedPageRange;

            FRDocument doc;

            string backupPdfPath = null;

            prepareImageMode = engine.CreatePrepareImageMode();
            prepareImageMode.CreatePreview = (settingsOcr != null && settingsOcr.CreatePreviewImage == true && settingsOcr.ValidationExportQuality != ValidationExportQualities.Disabled) || (settingsBarcode != null && settingsBarcode.CreatePreviewImage == true && settingsBarcode.ValidationExportQuality != ValidationExportQualities.Disabled);

            cleaner.GeneratePrepareImageModeParams(prepareImageMode, cleanupSettings, true);

            ocrPageRange = new List<int>();
            countedPageRange = new List<int>();

            doc = engine.CreateFRDocument();

            try
            {
                //primary try/catch block to open the file and produce all the errors that we can handle
                try
                {
                    doc.AddImageFile(srcFile, prepareImageMode, null);

                    if (doc.DocumentContentInfo != null)
                    {
                        if (!string.IsNullOrEmpty(doc.DocumentContentInfo.CreationDate) && !IsValidPdfDate(doc.DocumentContentInfo.CreationDate))
                        {
                            doc.DocumentContentInfo.CreationDate = GetPdfDateString(DateTime.Now);
                        }
                        if (!string.IsNullOrEmpty(doc.DocumentContentInfo.ModificationDate) && !IsValidPdfDate(doc.DocumentContentInfo.ModificationDate))
                        {
                            doc.DocumentContentInfo.ModificationDate = GetPdfDateString(DateTime.Now);
                        }
                    }
                }
                catch (Exception ex)
                {
                    progress?.Report(new ProgressMessage("An error occurred during advanced recognition: " + ex.Message));
                    backupPdfPath = Path.Combine(Path.GetDirectoryName(srcFile), Path.GetFileNameWithoutExtension(srcFile) + "_bac" + Path.GetExtension(srcFile));

                    if (ex.Message.Contains("(32512 x 32512)"))
                    {
                        //file is too large for ABBYY, default to standard approach

                        if (Path.GetExtension(srcFile).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) && abbyyBarcodeSettings == null)
                        {
                            progress?.Report(new ProgressMessage($"File is to large and will not be processed by advanced recognition. Attempting standard text extracting of existing text ...", processId));

                            try
                            {
                                progress.Report(new ProgressMessage($"Starting standard text extraction", processId, ProgressTypes.Trace));

                                var pdfReader = new PdfReader();
                                pdfReader.ExtractWords(srcFile, ocrResult, false);

                                currMedia.OcrResults.Add(ocrResult);
                                progress.Report(new ProgressMessage("Finished standard text Extraction", processId, ProgressTypes.Trace));
                                return (0, 0);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }

                        throw;
                    }

                    progress?.Report(new ProgressMessage("Attempting backup conversion..."));

                    using (var pdfDocument = new Aspose.Pdf.Document(srcFile))
                    {
                        Aspose.Pdf.Devices.Resolution resolution = new Aspose.Pdf.Devices.Resolution(300);
                        var tiffSettings = new TiffSettings { SkipBlankPages = false };
                        TiffDevice device = new TiffDevice(resolution, tiffSettings);

                        device.Process(pdfDocument, backupPdfPath);

                        doc.AddImageFile(backupPdfPath, prepareImageMode, null);
                    }
                }

                if (doc.Pages.Count == 0) throw new Exception($"No pages in file '{srcFile}'");

                if (cleanupSettings.RequiresImageModifications)
                {
                    cleaner.PerformImageModification(doc, cleanupSettings);
                }

                if (doc.Pages.Count == 0) throw new CECommon.Exceptions.EmptyDocumentException($"No pages in file '{srcFile}'");

                if (removalZones != null)
                {
                    RemoveZones(doc, removalZones, engine, removalColor);
                }

                bool? hasFooter = false;
                bool hasRotatedPage = false;
                ValidationExportQualities validationQuality = ValidationExportQualities.Disabled;

                if (ocrResult != null || barcodeResult != null)
                {
                    IIntsCollection intsColl = engine.CreateIntsCollection();
                    var xmlParams = engine.CreateXMLExportParams();
                    xmlParams.WriteNondeskewedCoordinates = !writeDeskewedCoordinates;
                    xmlParams.WriteCharAttributes = (XMLCharAttributesEnum)3;
                    xmlParams.WriteCharFormatting = false;

                    var isStandardPdfExport = pdfExportSettings != null && pdfExportSettings.ExportMode != PDFExportModeEnum.PEM_ImageOnly;

                    //process barcodes first
                    var bcPages = new List<int>();
                    if (abbyyBarcodeSettings != null)
                    {
                        var bRange = ProcessPagesGenerator.GenerateProcessPages(settingsBarcode.Region.SearchablePages, doc.Pages.Count, settingsBarcode.Region.Step);
                        foreach (var item in bRange)
                        {
                            intsColl.Add(item - 1);
                        }

                        if (isPool && bRange.Count > 5)
                        {
                            engine.MultiProcessingParams.MultiProcessingMode = (MultiProcessingModeEnum)1;
                        }

                        ProcessBarcodes(doc, settingsBarcode, abbyyBarcodeSettings, cleaner, xmlParams, intsColl, srcFile, barcodeResult, isStandardPdfExport, engine);

                        bTotal = bRange.Count;
                        bTotalCalc = bRange.Count;
                        countedPageRange.AddRange(bRange.Select(p => p - 1));

                        if (abbyyBarcodeSettings.BarcodeLocator != null)
                        {
                            currMedia.OcrResults.Add(barcodeResult);
                            var wfdTest = new CECommon.Structures.WorkflowDocument(srcFile, currMedia);
                            var result = abbyyBarcodeSettings.BarcodeLocator.Execute(null, new List<CECommon.Structures.WorkflowDocument> { wfdTest }, processId, progress, ct, true, ".*", docProcess, false);

                            bcPages = result.Select(p => p.PageIndex).Distinct().ToList();
                        }
                    }

                    if (abbyyOcrSettings != null)
                    {
                        if (bcPages.Any())
                        {
                            var newRange = new List<int>();

                            //if range 3,7 is found and ignoreSeparators fix ocr range
                            var ignoreSeparatorStarted = true;
                            if (bcPages[0] > 0)
                            {
                                bcPages.Insert(0, 0);
                                ignoreSeparatorStarted = false; //0 was not detected
                            }
                            for (int i = 0; i < bcPages.Count; i++)
                            {
                                if (bcPages[i] == 0) //first page is detected
                                {
                                    if (i < bcPages.Count - 1) //not last page
                                    {
                                        if (abbyyOcrSettings.IgnoreSeparators && ignoreSeparatorStarted)
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, bcPages[i + 1] - bcPages[i] - 1, settingsOcr.Region.Step).Select(p => p + bcPages[i]).ToList());
                                        }
                                        else
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, bcPages[i + 1] - bcPages[i], settingsOcr.Region.Step).Select(p => p + bcPages[i] - 1).ToList());
                                        }
                                    }
                                    else
                                    {
                                        if (abbyyOcrSettings.IgnoreSeparators && ignoreSeparatorStarted)
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, (bTotal - bcPages[i] - 1), settingsOcr.Region.Step).Select(p => p + bcPages[i]).ToList());
                                        }
                                        else
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, (bTotal - bcPages[i]), settingsOcr.Region.Step).Select(p => p + bcPages[i] - 1).ToList());
                                        }
                                    }
                                }
                                else
                                {
                                    if (i < bcPages.Count - 1) //not last page
                                    {
                                        if (abbyyOcrSettings.IgnoreSeparators)
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, bcPages[i + 1] - bcPages[i] - 1, settingsOcr.Region.Step).Select(p => p + bcPages[i]).ToList());
                                        }
                                        else
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, bcPages[i + 1] - bcPages[i], settingsOcr.Region.Step).Select(p => p + bcPages[i] - 1).ToList());
                                        }
                                    }
                                    else
                                    {
                                        if (abbyyOcrSettings.IgnoreSeparators)
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, (bTotal - bcPages[i] - 1), settingsOcr.Region.Step).Select(p => p + bcPages[i]).ToList());
                                        }
                                        else
                                        {
                                            newRange.AddRange(ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, (bTotal - bcPages[i]), settingsOcr.Region.Step).Select(p => p + bcPages[i] - 1).ToList());
                                        }
                                    }
                                }
                            }

                            intsColl.DeleteAll();
                            foreach (var item in newRange)
                            {
                                intsColl.Add(item);
                            }

                            ocrPageRange.AddRange(newRange);
                        }
                        else
                        {
                            var range = ProcessPagesGenerator.GenerateProcessPages(settingsOcr.Region.SearchablePages, doc.Pages.Count, settingsOcr.Region.Step);
                            intsColl.DeleteAll();
                            foreach (var item in range)
                            {
                                intsColl.Add(item - 1);
                            }

                            ocrPageRange.AddRange(range.Select(p => p - 1));
                        }

                        if (isPool && intsColl.Count > 5)
                        {
                            engine.MultiProcessingParams.MultiProcessingMode = (MultiProcessingModeEnum)1;
                        }

                        (hasFooter, hasRotatedPage) = ProcessOcr(doc, settingsOcr, abbyyOcrSettings, cleaner, xmlParams, intsColl, srcFile, ocrResult, isStandardPdfExport, engine, currMedia, backupPdfPath);
                    }

                    if (ocrResult != null)
                    {
                        for (var i = 0; i < doc.Pages.Count; i++)
                        {
                            if (ocrResult.Pages.Any()) ocrResult.Pages[i].Ocr = doc.Pages.get_Element(i).PlainText.Text;
                        }
                    }

                    if (settingsOcr != null)
                    {
                        currMedia.OcrResults.Add(ocrResult);

                        validationQuality = settingsOcr.ValidationExportQuality;
                    }

                    if (settingsBarcode != null)
                    {
                        if (!currMedia.OcrResults.Contains(barcodeResult))
                        {
                            currMedia.OcrResults.Add(barcodeResult);
                        }

                        if (validationQuality == ValidationExportQualities.Disabled)
                        {
                            validationQuality = settingsBarcode.ValidationExportQuality;
                        }
                    }
                }

                #region ExportFRDocument
                if (abbyyOcrSettings != null && abbyyOcrSettings.IsExportFrDocument)
                {
                    doc.SaveToFolder(currMedia.FileName + ".frd");
                    currMedia.FrDocumentName = currMedia.FileName + ".frd";
                }
                #endregion
                #region ExportPdfForServices
                if (pdfExportSettings != null)
                {
                    if (pdfExportSettings.IsForcePdfRegenerationOnGenerated == true || (currMedia.IsGenerated == false && ((hasFooter != true || pdfExportSettings.PreventTextPdfRegeneration == false || hasRotatedPage) && currMedia.IsPreventPdfGeneration == false)))
                    {
                        bool skewDetected = false;

                        for (int i = 0; pdfExportSettings.IsAlternativeExport && i < doc.Pages.Count; i++)
                        {
                            if (doc.Pages.get_Element(i).ImageDocument.SkewAngle != 0)
                            {
                                skewDetected = true;
                                break;
                            }
                        }

                        if (skewDetected)
                        {
                            progress?.Report(new ProgressMessage("Generating pdf for file: " + Path.GetFileName(srcFile) + " (alternative)", processId, ProgressTypes.Trace));

                            var saveParams = engine.CreateJpegExtendedParams();
                            saveParams.Quality = 75;

                            var destFile = Path.Combine(Path.GetDirectoryName(srcFile), Path.GetFileNameWithoutExtension(srcFile) + "_cap" + ".pdf");
                            var destFiles = new List<string>();

                            for (int i = 0; i < doc.Pages.Count; i++)
                            {
                                var fileName = Path.Combine(Path.GetDirectoryName(srcFile), $"{Path.GetFileNameWithoutExtension(srcFile)}_cap{i}" + ".tif");
                                var destFile2 = Path.Combine(Path.GetDirectoryName(srcFile), $"{Path.GetFileNameWithoutExtension(srcFile)}_cap{i}" + ".pdf");

                                doc.Pages.get_Element(i).ImageDocument.ColorImage.WriteToFile(fileName, (ImageFileFormatEnum)8, null, saveParams);

                                try
                                {
                                    GeneratePdfFromImageAspose(fileName, destFile2);
                                }
                                catch (Exception ex)
                                {
                                    progress?.Report(new ProgressMessage($"Error generating pdf for page {i} (alternative) : " + ex.Message, processId, ProgressTypes.Error));

                                    GC.Collect();
                                    GC.Collect();

                                    progress?.Report(new ProgressMessage($"Retrying pdf generation for page {i} (alternative)...", processId, ProgressTypes.Info));

                                    GeneratePdfFromImageAspose(fileName, destFile2);
                                }

                                File.Delete(fileName);

                                destFiles.Add(destFile2);
                            }

                            var PdfDocList = new List<Document>();

                            if (destFiles.Count > 1)
                            {
                                using (Document destDoc = new Document(destFiles[0]))
                                {
                                    for (int i = 1; i < destFiles.Count; i++)
                                    {
                                        var newDoc = new Document(destFiles[i]);
                                        PdfDocList.Add(newDoc);
                                        destDoc.Pages.Add(newDoc.Pages);
                                    }

                                    destDoc.Save(destFile);
                                }
                            }
                            else
                            {
                                File.Move(destFiles[0], destFile);
                            }

                            PdfDocList.ForEach(p => p.Dispose());
                            destFiles.ForEach(p => File.Delete(p));

                            currMedia.FileName = destFile;
                        }
                        else
                        {
                            engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());

                            if (abbyyOcrSettings == null && cleanupSettings != null)
                            {
                                var procParams = engine.CreateDocumentProcessingParams();
                                var pageProcessingParams = procParams.PageProcessingParams;
                                cleaner.GeneratePageProcessParams(pageProcessingParams, cleanupSettings);
                                pageProcessingParams.PerformRecognition = false;
                                doc.Process(procParams);
                            }

                            for (int i = 0; i < doc.Pages.Count; i++)
                            {
                                countedPageRange.Add(i);
                            }

                            var isLargeImage = false;
                            if (pdfExportSettings.IsAlternativeLargeImage)
                            {
                                for (int i = 0; i < doc.Pages.Count; i++)
                                {
                                    if (doc.Pages.get_Element(i).Layout.Width >= 4000 || doc.Pages.get_Element(i).Layout.Height >= 4000)
                                    {
                                        progress.Report(new ProgressMessage($"Document contains pages > 4000 pixels... Using alternative image format", processId, ProgressTypes.Info));
                                        isLargeImage = true;
                                        break;
                                    }
                                }
                            }

                            var pdfExportParams = engine.CreatePDFExportParams();
                            pdfExportParams.Colority = pdfExportSettings.ColorMode;
                            pdfExportParams.CorrectColorDepth = true;
                            pdfExportParams.MRCMode = pdfExportSettings.MRCMode;
                            pdfExportParams.PDFAComplianceMode = pdfExportSettings.PdfCompliance;
                            pdfExportParams.TextExportMode = pdfExportSettings.ExportMode;

                            if (pdfExportSettings.IsPdfUACompliance)
                            {
                                pdfExportParams.PDFFeatures.WriteTaggedPDF = (ThreeStatePropertyValueEnum)0;
                                pdfExportParams.PDFFeatures.WriteXmpMetadata = (ThreeStatePropertyValueEnum)0;
                                pdfExportParams.PDFFeatures.EnablePDFUACompliance = true;
                            }

                            if (isLargeImage)
                            {
                                if (pdfExportSettings.ResolutionLargeImage < 300)
                                {
                                    if (pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_NOTEXT || pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_CORRTEXT)
                                    {
                                        pdfExportParams.PictureCompressionParams.EnableSharpenFilter = true;
                                    }
                                }
                                pdfExportParams.Resolution = pdfExportSettings.ResolutionLargeImage;
                                pdfExportParams.PictureCompressionParams.JpegQuality = pdfExportSettings.JpegQualityLargeImage;
                                if (pdfExportSettings.IsPdfUACompliance == false) pdfExportParams.Scenario = pdfExportSettings.ScenarioLargeImage;
                                pdfExportParams.PictureCompressionParams.ColorPictureFormats = (int)pdfExportSettings.ColorPictureFormatLargeImage;
                                pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)pdfExportSettings.BwPictureFormatLargeImage;
                            }
                            else
                            {
                                if (pdfExportSettings.Resolution < 300)
                                {
                                    if (pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_NOTEXT || pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_CORRTEXT)
                                    {
                                        pdfExportParams.PictureCompressionParams.EnableSharpenFilter = true;
                                    }
                                }
                                pdfExportParams.Resolution = pdfExportSettings.Resolution;
                                pdfExportParams.PictureCompressionParams.JpegQuality = pdfExportSettings.JpegQuality;
                                if (pdfExportSettings.IsPdfUACompliance == false) pdfExportParams.Scenario = pdfExportSettings.Scenario;
                                pdfExportParams.PictureCompressionParams.ColorPictureFormats = (int)pdfExportSettings.ColorPictureFormat;
                                pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)pdfExportSettings.BwPictureFormat;
                            }

                            var destFile = Path.Combine(Path.GetDirectoryName(srcFile), Path.GetFileNameWithoutExtension(srcFile) + "_cap" + ".pdf");
                            currMedia.FileName = destFile;

                            progress?.Report(new ProgressMessage("Generating " + (pdfExportParams.TextExportMode != PDFExportModeEnum.PEM_ImageOnly ? "searchable" : "") + " pdf for file: " + Path.GetFileName(srcFile), processId, ProgressTypes.Trace));

                            doc.Export(destFile, FileExportFormatEnum.FEF_PDF, pdfExportParams);

                            progress.Report(new ProgressMessage("Finished PDF generation", processId, ProgressTypes.Trace));
                        }
                    }
                }
                #endregion
                #region GenerateValidationImages
                if (currMedia.ValidationPages.Any() == false && validationQuality != ValidationExportQualities.Disabled && CECommon.Global.ExecutingAssembly == CECommon.ExecutingAssembly.CEActSys)
                {
                    progress.Report(new ProgressMessage("Starting validation image generation", processId, ProgressTypes.Trace));
                    var saveDir = Path.Combine(Path.GetDirectoryName(currMedia.FileName), Path.GetFileNameWithoutExtension(currMedia.FileName) + "_vc" + "_" + Guid.NewGuid().ToString() + "_");

                    var saveParams = engine.CreateJpegExtendedParams();
                    saveParams.Quality = 75;

                    for (int i = 0; i < doc.Pages.Count; i++)
                    {
                        var imgFile = saveDir + i.ToString().PadLeft(5, '0') + ".jpg";
                        var saver = engine.CreateImageModification();

                        doc.Pages.get_Element(i).Layout.Clean();

                        if (doc.Pages.get_Element(i).Layout.Width > 4500)
                        {
                            saver.StretchRatio = 0.5;
                        }
                        else if (doc.Pages.get_Element(i).Layout.Width > 1500)
                        {
                            saver.StretchRatio = 1500f / doc.Pages.get_Element(i).Layout.Width;
                        }

                        doc.Pages.get_Element(i).Layout.Clean();
                        if (doc.Pages.get_Element(i).Layout.Height > 4500)
                        {
                            saver.StretchRatio = 0.5;
                        }
                        else if (doc.Pages.get_Element(i).Layout.Height > 2000)
                        {
                            saver.StretchRatio = Math.Min(2000f / doc.Pages.get_Element(i).Layout.Height, saver.StretchRatio);
                        }

                        if (saver.StretchRatio >= 1) saver = null;

                        if (currMedia.IsForceHighQualityValidationImages)
                        {
                            doc.Pages.get_Element(i).ImageDocument.ColorImage.WriteToFile(imgFile, (ImageFileFormatEnum)14, null, null);
                        }
                        else
                        {
                            switch (validationQuality)
                            {
                                case ValidationExportQualities.Optimal:
                                    doc.Pages.get_Element(i).ImageDocument.ColorImage.WriteToFile(imgFile, (ImageFileFormatEnum)14, null, null);
                                    break;
                                case ValidationExportQualities.Medium:
                                    doc.Pages.get_Element(i).ImageDocument.ColorImage.WriteToFile(imgFile, (ImageFileFormatEnum)14, saver, null);
                                    break;
                                case ValidationExportQualities.Low:
                                    doc.Pages.get_Element(i).ImageDocument.ColorImage.WriteToFile(imgFile, (ImageFileFormatEnum)8, saver, saveParams);
                                    break;
                                case ValidationExportQualities.TextOnly:
                                    doc.Pages.get_Element(i).ImageDocument.GrayImage.WriteToFile(imgFile, (ImageFileFormatEnum)7, saver, saveParams);
                                    break;
                                case ValidationExportQualities.ZoneLocationOnly:
                                    doc.Pages.get_Element(i).ImageDocument.GrayImage.WriteToFile(imgFile, (ImageFileFormatEnum)12, null, null);
                                    break;
                            }
                        }

                        if ((settingsOcr != null && settingsOcr.CreatePreviewImage == true && settingsOcr.ValidationExportQuality != ValidationExportQualities.Disabled) || (settingsBarcode != null && settingsBarcode.CreatePreviewImage == true && settingsBarcode.ValidationExportQuality != ValidationExportQualities.Disabled))
                        {
                            var minImgFile = saveDir + i.ToString().PadLeft(5, '0') + "_min" + ".jpg";
                            doc.Pages.get_Element(i).ImageDocument.PreviewImage.WriteToFile(minImgFile, (ImageFileFormatEnum)14, null, null);

                            currMedia.ValidationPages.Add(new CECommon.Structures.ValidationPage(imgFile, i) { Thumbnail = minImgFile });
                        }
                        else
                        {
                            currMedia.ValidationPages.Add(new CECommon.Structures.ValidationPage(imgFile, i));
                        }
                    }
                }
                #endregion

                if (ocrResult != null)
                {
                    ocrPageRange = ocrResult.Pages.Where(p => p.OcrPageType == OcrPage.OcrPageTypes.StandardPdf || p.OcrPageType == OcrPage.OcrPageTypes.StandardPdfAttached).Select(p => p.PageIndex).ToList();
                }

                countedPageRange.AddRange(ocrPageRange);
                countedPageRange = countedPageRange.Distinct().ToList();

                bTotal = 0;
                bTotalCalc = 0;
                foreach (var pageIndex in countedPageRange)
                {
                    var bitmap = doc.Pages.get_Element(pageIndex).ImageDocument.BlackWhiteImage;
                    var validVal = Math.Max(1, bitmap.XResolution);

                    var regionTotal = (bitmap.Width / validVal * (bitmap.Height / validVal));
                    bTotal += Math.Max(regionTotal / 97, 1);
                    bTotalCalc++;

                    bitmap = null;
                }

                currMedia.PageCount = Math.Max(ocrResult?.Pages.Count ?? 0, barcodeResult?.Pages.Count ?? 0);
                progress.Report(new ProgressMessage("Finished validation image generation", processId, ProgressTypes.Trace));
            }
            catch (Exception)
            {
                if (docProcess != null) docProcess.UpdateAnonLicense(bTotal, bTotalCalc);
                throw;
            }
            finally
            {
                #region close document
                if (doc != null)
                {
                    progress.Report(new ProgressMessage("Releasing COM objects...", processId, ProgressTypes.Trace));
                    Marshal.ReleaseComObject(prepareImageMode);

                    doc.Close();
                    Marshal.ReleaseComObject(doc);
                }

                if (!isPool)
                {
                    progress.Report(new ProgressMessage("Starting GC cleanup...", processId, ProgressTypes.Trace));
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                #endregion
            }

            progress.Report(new ProgressMessage("Finished executing ProcessDocument", processId, ProgressTypes.Trace));
            return (bTotal, bTotalCalc);
        }

        private void RemoveZones(FRDocument frDocument, List<OcrLine> removalZones, IEngine engine, int removalColor)
        {
            var pageIndex = 0;
            while (pageIndex < frDocument.Pages.Count)
            {
                if (removalZones.Any(p => p.PageIndex == pageIndex))
                {
                    var page = frDocument.Pages.get_Element(pageIndex);
                    var region = engine.CreateRegion();
                    var modification = engine.CreateImageModification();

                    foreach (var removalZone in removalZones.Where(p => p.PageIndex == pageIndex))
                    {
                        var useScale = removalZone.Left <= 1 && removalZone.Top <= 1 && removalZone.Width <= 1 && removalZone.Height <= 1;
                        double left = Math.Max(removalZone.Left, 0);
                        double top = Math.Max(removalZone.Top, 0);
                        double width = removalZone.Width;
                        double height = removalZone.Height;

                        if (useScale)
                        {
                            left = Math.Max(removalZone.Left, 0);
                            top = Math.Max(removalZone.Top, 0);
                            width = removalZone.Width;
                            height = removalZone.Height;

                            height = Math.Min(height, 1 - top);
                            width = Math.Min(width, 1 - left);
                        }
                        else
                        {
                            height = Math.Min(height, 100d - top) / 100d;
                            width = Math.Min(width, 100d - left) / 100d;
                        }

                        region.AddRect((int)(left * page.Layout.Width),
                                    (int)(top * page.Layout.Height),
                                    (int)((left + width) * page.Layout.Width),
                                    (int)((top + height) * page.Layout.Height));
                    }

                    modification.AddPaintRegion(region, removalColor);
                    page.ImageDocument.Modify(modification);

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    page.Flush(true);
                }

                pageIndex++;
            }
        }

        private string GeneratePdfFromImageAspose(string srcFile, string destFile, bool ignorePageSize = false)
        {
            var bw = true;
            var pages = MagickImageInfo.ReadCollection(srcFile).Count();
            for (var i = 0; i < pages; i++)
            {
                using var image = new MagickImage(srcFile, new MagickReadSettings { FrameIndex = (uint)Math.Max(0, i), FrameCount = 1 });
                if (image.Depth > 1)
                {
                    bw = false;
                    break;
                }
            }
            using (Document pdfDocument = new Document())
            {
                using Page pdfPage = pdfDocument.Pages.Add();

                using var fs = new FileStream(srcFile, FileMode.Open, FileAccess.Read);
                var fileBytes = new byte[fs.Length];
                fs.Read(fileBytes, 0, System.Convert.ToInt32(fs.Length));
                using var ms = new MemoryStream(fileBytes);
                using var bmp = new System.Drawing.Bitmap(ms);

                pdfPage.PageInfo.Margin.Bottom = 0;
                pdfPage.PageInfo.Margin.Top = 0;
                pdfPage.PageInfo.Margin.Left = 0;
                pdfPage.PageInfo.Margin.Right = 0;

                Aspose.Pdf.Image pdfImage = new Aspose.Pdf.Image();
                pdfImage.IsBlackWhite = bw;

                double width = bmp.Width / bmp.HorizontalResolution * 25.4; // 1 inch = 25.4 mm
                double height = bmp.Height / bmp.VerticalResolution * 25.4;
                width *= 2.834;  // 1 mm = 2.834 points
                height *= 2.834;
                double widthA4 = 0;
                double heightA4 = 0;
                if (ignorePageSize == false)
                {
                    if (width > height)
                    {
                        heightA4 = Aspose.Pdf.PageSize.A4.Width;
                        widthA4 = Aspose.Pdf.PageSize.A4.Height;
                    }
                    else
                    {
                        heightA4 = Aspose.Pdf.PageSize.A4.Height;
                        widthA4 = Aspose.Pdf.PageSize.A4.Width;
                    }

                    pdfDocument.PageInfo.Height = heightA4;
                    pdfDocument.PageInfo.Width = widthA4;

                    if (height > heightA4)
                    {
                        width = width / height * heightA4;
                        height = heightA4;
                    }
                    if (width > widthA4)
                    {
                        height = height / width * widthA4;
                        width = widthA4;
                    }
                    pdfPage.PageInfo.Width = widthA4;
                    pdfPage.PageInfo.Height = heightA4;
                }
                else
                {
                    pdfDocument.PageInfo.Height = height;
                    pdfDocument.PageInfo.Width = width;
                    pdfPage.PageInfo.Width = width;
                    pdfPage.PageInfo.Height = height;
                }

                pdfPage.Paragraphs.Add(pdfImage);

                pdfImage.ImageStream = ms;

                Document.OptimizationOptions opt = new Document.OptimizationOptions() { AllowReusePageContent = true, CompressImages = true, LinkDuplcateStreams = true, RemoveUnusedObjects = true, RemoveUnusedStreams = true, ImageQuality = 75 }; //RemoveUnusedOperators is not compatible with RemoveUnusedObjects 
                pdfDocument.OptimizeResources(opt);
                pdfDocument.Save(destFile);

                ms.Close();
            }

            return destFile;
        }

        public void AbbyyTestExport(string srcFile)
        {
            var engine = AbbyyEngine.EngineLoader.Engine;
            engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());

            var prepareImageMode = engine.CreatePrepareImageMode();

            var doc = engine.CreateFRDocument();

            try
            {
                doc.AddImageFile(srcFile, prepareImageMode, null);

                var xmlParams = engine.CreateXMLExportParams();
                xmlParams.WriteNondeskewedCoordinates = true;
                xmlParams.WriteCharAttributes = (XMLCharAttributesEnum)3;
                xmlParams.WriteCharFormatting = false;

                var procParams = engine.CreateDocumentProcessingParams();
                doc.Process(procParams);

                doc.Export(srcFile + ".xml", FileExportFormatEnum.FEF_XMLEx, xmlParams);

                engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());
                var pdfExportParams = engine.CreatePDFExportParams();

                doc.Export(srcFile + ".pdf", FileExportFormatEnum.FEF_PDF, pdfExportParams);

                doc.Pages.get_Element(0).ImageDocument.ColorImage.WriteToFile(srcFile + ".png", (ImageFileFormatEnum)14, null, null);
            }
            finally
            {
                Marshal.ReleaseComObject(prepareImageMode);
                doc.Close();

                Marshal.ReleaseComObject(doc);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public void AbbyyTestTextExtraction(string srcFile)
        {
            var engine = AbbyyEngine.EngineLoader.Engine;
            engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());

            var prepareImageMode = engine.CreatePrepareImageMode();
            var doc = engine.CreateFRDocument();

            try
            {
                doc.AddImageFile(srcFile, prepareImageMode, null);

                var procParams = engine.CreateDocumentProcessingParams();

                var hasTextualContent = engine.IsPdfWithTextualContent(srcFile, null);
                var useOcr = true;
                if (hasTextualContent == true)
                {
                    procParams.PageProcessingParams.ObjectsExtractionParams.SourceContentReuseMode = (SourceContentReuseModeEnum)2;

                    //detect pdf with text but no text found
                    doc.Process(procParams);
                    foreach (FRPage page in doc.Pages)
                    {
                        if (string.IsNullOrWhiteSpace(page.PlainText.Text) == false)
                        {
                            useOcr = false;
                            break;
                        }
                    }
                }

                if (useOcr == true)
                {
                    engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());
                    procParams = engine.CreateDocumentProcessingParams();
                    //perform ocr
                    doc.Process(procParams);
                }

                var xmlParams = engine.CreateXMLExportParams();
                xmlParams.WriteNondeskewedCoordinates = true;
                xmlParams.WriteCharAttributes = (XMLCharAttributesEnum)3;
                xmlParams.WriteCharFormatting = false;

                doc.Export(srcFile + ".xml", FileExportFormatEnum.FEF_XMLEx, xmlParams);
            }
            finally
            {
                Marshal.ReleaseComObject(prepareImageMode);
                doc.Close();

                Marshal.ReleaseComObject(doc);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        private void ParseXmlFile(string xmlFile, OcrEngineAbbyySettings abbyyOcrSettings, OcrResult ocrResult, OcrResult barcodeResult)
        {
            //we need to mitigate against memory issues
            var lineCount = 0;

            var sb = new StringBuilder();
            using (FileStream fs = System.IO.File.Open(xmlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BufferedStream bs = new BufferedStream(fs))
            using (StreamReader sr = new StreamReader(bs))
            {
                string str;
                while ((str = sr.ReadLine()) != null)
                {
                    lineCount++;
                    if (lineCount > 50000 && str.StartsWith("<page width="))
                    {
                        sb.AppendLine("</document>");
                        var pageIndex = ocrResult != null ? ocrResult.Pages.Count : barcodeResult.Pages.Count;

                        var parser = new AbbyyParser();
                        parser.ParseHOcr(sb.ToString(), ocrResult, barcodeResult, pageIndex, abbyyOcrSettings?.WordSepExcludedChars, abbyyOcrSettings);

                        sb.Clear();
                        lineCount = 0;
                    }
                    sb.AppendLine(str);
                }

                var pIndex = ocrResult != null ? ocrResult.Pages.Count : barcodeResult.Pages.Count;

                var finalParser = new AbbyyParser();
                finalParser.ParseHOcr(sb.ToString(), ocrResult, barcodeResult, pIndex, abbyyOcrSettings?.WordSepExcludedChars, abbyyOcrSettings);
            }

            File.Delete(xmlFile);
        }

        private void ProcessBarcodes(FRDocument frDocument, BarcodeSettings settingsBarcode, BarcodeEngineAbbyySettings abbyyBarcodeSettings, AbbyyImageModifier cleaner, XMLExportParams xmlParams, IIntsCollection intsColl, string srcFile, OcrResult barcodeResult, bool performSynthesis, IEngine engine)
        {
            engine.LoadPredefinedProfile(abbyyBarcodeSettings.AbbyyProfile.ToString());

            var r = settingsBarcode.Region;

            var docParams = engine.CreateDocumentProcessingParams();
            var pageParams = docParams.PageProcessingParams;

            try
            {
                docParams.PerformSynthesis = performSynthesis;

                var cleanupSettings = settingsBarcode.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
                if (cleanupSettings.IsDefault) cleanupSettings = new CleanupAdvancedSettings { CorrectOrientation = AdvancedCleanupOrientation.Automatic, DeskewImage = false };
                cleaner.GeneratePageProcessParams(pageParams, cleanupSettings);

                docParams.PageProcessingParams.PageAnalysisParams.DetectBarcodes = true;
                docParams.PageProcessingParams.PageAnalysisParams.BarcodeParams.EnableAdvancedExtractionMode = true;
                docParams.PageProcessingParams.PageAnalysisParams.BarcodeParams.Orientation = 15;
                docParams.PageProcessingParams.PageAnalysisParams.BarcodeParams.Type = AbbyyEngine.ConvertBcToAbbyy(settingsBarcode.BarcodeEngineSettings.Types);

                if (r.LocX != 0 || r.LocY != 0 || r.Width != 100 || r.Height != 100)
                {
                    foreach (int pageIndex in intsColl)
                    {
                        var page = frDocument.Pages.get_Element(pageIndex);
                        page.Layout.Blocks.DeleteAll();

                        var blockRegion = engine.CreateRegion();

                        blockRegion.AddRect((int)(r.LocX * page.Layout.Width / 100),
                                            (int)(r.LocY * page.Layout.Height / 100),
                                            (int)((r.LocX + r.Width) * page.Layout.Width / 100),
                                            (int)((r.LocY + r.Height) * page.Layout.Height / 100));

                        var barcodeBlock = page.Layout.Blocks.AddNew(BlockTypeEnum.BT_Barcode, blockRegion, -1).GetAsBarcodeBlock();
                        barcodeBlock.Name = "testblock";
                        barcodeBlock.BarcodeParams = docParams.PageProcessingParams.PageAnalysisParams.BarcodeParams;
                    }
                }

                frDocument.ProcessPages(intsColl, docParams);

                frDocument.Export(srcFile + ".xml", FileExportFormatEnum.FEF_XMLEx, xmlParams);

                ParseXmlFile(srcFile + ".xml", new OcrEngineAbbyySettings(), null, barcodeResult);
            }
            finally
            {
                Marshal.ReleaseComObject(pageParams);
                Marshal.ReleaseComObject(docParams);
            }
        }

        public bool IsPdfTextGenerated(string fileName)
        {
            try
            {
                if (Path.GetExtension(fileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) == false) return false;
                TextFragmentAbsorber txtAbs = new TextFragmentAbsorber();
                ImagePlacementAbsorber ia = new ImagePlacementAbsorber();
                using (var doc = new Aspose.Pdf.Document(fileName))
                {
                    var page = doc.Pages.First();

                    txtAbs.Reset();
                    txtAbs.Visit(page);
                    if (txtAbs.TextFragments.Count == 0)
                    {
                        return false;
                    }

                    List<Aspose.Pdf.Rectangle> imageRectangles = new List<Aspose.Pdf.Rectangle>();

                    page.Accept(ia);

                    foreach (ImagePlacement imagePlacement in ia.ImagePlacements)
                    {
                        imageRectangles.Add(imagePlacement.Rectangle);
                    }

                    var fragCount = 0;
                    for (int i = 1; i < txtAbs.TextFragments.Count; i++)
                    {
                        var fragment = txtAbs.TextFragments[i];
                        var foundIntersect = false;
                        foreach (var imgRect in imageRectangles)
                        {
                            if (fragment.Rectangle.IsIntersect(imgRect))
                            {
                                foundIntersect = true;
                                break;
                            }
                        }
                        if (foundIntersect == false)
                        {
                            fragCount++;
                        }

                        if (fragCount > 2) //2 fragments allows header?
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                progress.Report(new ProgressMessage("IsPdfTextGenerated check failed: " + ex.Message, processId, ProgressTypes.Info));
            }

            return false;
        }

        private (bool? hasFooter, bool hasRotatedPage) ProcessOcr(FRDocument frDocument, OcrSettings settingsOcr, OcrEngineAbbyySettings abbyyOcrSettings, AbbyyImageModifier cleaner, XMLExportParams xmlParams, IIntsCollection intsColl, string srcFile, OcrResult ocrResult, bool performSynthesis, IEngine engine, Medium medium, string backupFile)
        {
            if (abbyyOcrSettings.AbbyyProfile == AbbyyProfiles.Default)
            {
                engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());
            }
            else
            {
                engine.LoadPredefinedProfile(abbyyOcrSettings.AbbyyProfile.ToString());
            }

            bool hasFooter = true;
            bool hasRotatedPage = false;

            var ocrPages = new List<int>();
            var textPages = new List<int>();
            var standardPages = new List<int>();

            for (int i = 0; i < frDocument.Pages.Count; i++)
            {
                var width = frDocument.Pages.get_Element(i).Layout.Width;
                var height = frDocument.Pages.get_Element(i).Layout.Height;

                if (width > 5000 || height > 5000)
                {
                    engine.LoadPredefinedProfile(AbbyyProfiles.EngineeringDrawingsProcessing.ToString());
                }
            }

            var docParams = engine.CreateDocumentProcessingParams();
            var pageParams = docParams.PageProcessingParams;

            try
            {
                var region = settingsOcr.Region;

                if (abbyyOcrSettings.PreferExistingText == PreferExistingTextLogic.UseExistingText)
                {
                    if (medium.IsForceStandardTextExtraction != true)
                    {
                        pageParams.ObjectsExtractionParams.SourceContentReuseMode = (SourceContentReuseModeEnum)2;

                        if (standardPages.Any())
                        {
                            var remainingPages = engine.CreateIntsCollection();
                            foreach (int index in intsColl)
                            {
                                if (!standardPages.Contains(index))
                                {
                                    remainingPages.Add(index);
                                }
                            }

                            if (remainingPages.Count > 0)
                            {
                                frDocument.ProcessPages(remainingPages, docParams);
                            }
                        }
                        else
                        {
                            frDocument.ProcessPages(intsColl, docParams);
                        }

                        var pageIndex = 0;
                        foreach (FRPage page in frDocument.Pages)
                        {
                            if (!standardPages.Contains(pageIndex))
                            {
                                if (string.IsNullOrWhiteSpace(page.PlainText.Text))
                                {
                                    ocrPages.Add(pageIndex);
                                }
                                else
                                {
                                    textPages.Add(pageIndex);
                                }
                            }
                            pageIndex++;
                        }

                        if (ocrPages.Any())
                        {
                            progress.Report(new ProgressMessage("PdfWithTextualContent but no text found on pages " + string.Join(", ", ocrPages) + "... Performing OCR instead", processId, ProgressTypes.Trace));
                        }

                        try
                        {
                            if (standardPages.Any())
                            {
                                progress.Report(new ProgressMessage("Starting standard text extraction for pages " + string.Join(", ", standardPages), processId, ProgressTypes.Trace));
                                var pdfReader = new PdfReader();
                                pdfReader.ExtractWords(srcFile, ocrResult, !medium.IsGenerated, standardPages);
                                progress.Report(new ProgressMessage("Finished standard text Extraction", processId, ProgressTypes.Trace));
                            }
                        }
                        catch (Exception ex)
                        {
                            progress.Report(new ProgressMessage("Standard text Extraction Failed: " + ex.Message + " - Generating empty results", processId, ProgressTypes.Error));

                            for (int i = 0; i < standardPages.Count; i++)
                            {
                                ocrResult.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.Default) { PageIndex = standardPages[i] });
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            progress.Report(new ProgressMessage("Starting standard text extraction", processId, ProgressTypes.Trace));
                            var pdfReader = new PdfReader();
                            pdfReader.ExtractWords(srcFile, ocrResult, !medium.IsGenerated);
                            progress.Report(new ProgressMessage("Finished standard text Extraction", processId, ProgressTypes.Trace));
                        }
                        catch (Exception ex)
                        {
                            progress.Report(new ProgressMessage("Standard text Extraction Failed: " + ex.Message + " - Generating empty results", processId, ProgressTypes.Error));

                            for (int i = 0; i < frDocument.Pages.Count; i++)
                            {
                                ocrResult.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.Default) { PageIndex = i });
                            }
                        }
                    }

                    if (ocrPages.Any())
                    {
                        if (abbyyOcrSettings.AbbyyProfile == AbbyyProfiles.Default)
                        {
                            engine.LoadPredefinedProfile(AbbyyProfiles.TextExtraction_Accuracy.ToString());
                        }
                        else
                        {
                            engine.LoadPredefinedProfile(abbyyOcrSettings.AbbyyProfile.ToString());
                        }

                        docParams = engine.CreateDocumentProcessingParams();
                        pageParams = docParams.PageProcessingParams;
                        docParams.PerformSynthesis = performSynthesis;
                    }
                }
                else
                {
                    foreach (int index in intsColl)
                    {
                        ocrPages.Add(index);
                    }

                    docParams.PerformSynthesis = performSynthesis;
                }

                if (ocrPages.Any())
                {
                    switch (abbyyOcrSettings.PreferExistingText)
                    {
                        case PreferExistingTextLogic.Auto:
                            //automatically specify whether to use existing text or to perform OCR based on textual content of the image.
                            docParams.PageProcessingParams.ObjectsExtractionParams.SourceContentReuseMode = (SourceContentReuseModeEnum)0;
                            break;
                        case PreferExistingTextLogic.IgnoreExistingText:
                            docParams.PageProcessingParams.ObjectsExtractionParams.SourceContentReuseMode = (SourceContentReuseModeEnum)1; //perform OCR
                            break;
                        case PreferExistingTextLogic.UseExistingText:
                            break;
                        case PreferExistingTextLogic.AutoOnGenerated:
                            if (medium.IsGenerated)
                            {
                                docParams.PageProcessingParams.ObjectsExtractionParams.SourceContentReuseMode = (SourceContentReuseModeEnum)0;
                                break;
                            }
                            docParams.PageProcessingParams.ObjectsExtractionParams.SourceContentReuseMode = (SourceContentReuseModeEnum)1;
                            break;
                        default:
                            throw new Exception("Unhandled PreferExistingText type: " + abbyyOcrSettings.PreferExistingText);
                    }

                    progress.Report(new ProgressMessage("Starting OCR", processId, ProgressTypes.Trace));

                    var cleanupSettings = settingsOcr.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
                    if (cleanupSettings.IsDefault) cleanupSettings.CorrectOrientation = AdvancedCleanupOrientation.Automatic;
                    cleaner.GeneratePageProcessParams(pageParams, cleanupSettings);

                    ITextLanguage textLanguage = docParams.PageProcessingParams.RecognizerParams.TextLanguage;

                    docParams.PageProcessingParams.RecognizerParams.SaveWordRecognitionVariants = true;

                    var dictionaryPath = abbyyOcrSettings.Dictionary?.ConnectionString;
                    var dictionaryGuid = abbyyOcrSettings.Dictionary?.ProjectId ?? new Guid();

                    var dictPath = ProjectsCollection.ParseRelativePath(dictionaryPath, dictionaryGuid);

                    if (abbyyOcrSettings.Languages.Any())
                    {
                        AbbyyEngine.GenerateLanguages(abbyyOcrSettings.Languages, out var languageDatabase, out var languageString, engine);
                        textLanguage = languageDatabase.CreateCompoundTextLanguage(languageString);
                        textLanguage = AbbyyEngine.GenerateDictionary(dictPath, textLanguage, abbyyOcrSettings.AllowWordsFromDictionaryOnly, engine);
                    }
                    else
                    {
                        textLanguage = AbbyyEngine.GenerateDictionary(dictPath, null, abbyyOcrSettings.AllowWordsFromDictionaryOnly, engine);
                    }

                    var hasPreferredRegion = region.LocX != 0 || region.LocY != 0 || region.Width != 100 || region.Height != 100;

                    if (hasPreferredRegion)
                    {
                        foreach (int index in intsColl)
                        {
                            var page = frDocument.Pages.get_Element(index);
                            page.Layout.Blocks.DeleteAll();

                            var blockRegion = engine.CreateRegion();
                            blockRegion.AddRect((int)(region.LocX * page.Layout.Width / 100),
                                                (int)(region.LocY * page.Layout.Height / 100),
                                                (int)((region.LocX + region.Width) * page.Layout.Width / 100),
                                                (int)((region.LocY + region.Height) * page.Layout.Height / 100));

                            var textBlock = page.Layout.Blocks.AddNew(BlockTypeEnum.BT_Text, blockRegion, -1).GetAsTextBlock();
                            textBlock.Name = "testblock";
                            textBlock.RecognizerParams.TextLanguage = textLanguage;
                            if (!string.IsNullOrWhiteSpace(abbyyOcrSettings.OcrPatternsFile))
                            {
                                textBlock.RecognizerParams.UserPatternsFile = abbyyOcrSettings.OcrPatternsFile;
                                textBlock.RecognizerParams.UseBuiltInPatterns = !abbyyOcrSettings.UseOcrPatternsFileOnly;
                            }
                        }
                    }
                    else
                    {
                        docParams.PageProcessingParams.RecognizerParams.TextLanguage = textLanguage;
                        if (!string.IsNullOrWhiteSpace(abbyyOcrSettings.OcrPatternsFile))
                        {
                            docParams.PageProcessingParams.RecognizerParams.UserPatternsFile = abbyyOcrSettings.OcrPatternsFile;
                            docParams.PageProcessingParams.RecognizerParams.UseBuiltInPatterns = !abbyyOcrSettings.UseOcrPatternsFileOnly;
                        }
                    }

                    if (hasPreferredRegion)
                    {
                        if (cleanupSettings.IsDefault == false)
                        {
                            var pageCount = frDocument.Pages.Count;

                            if (pageCount == 1 || intsColl.Count == pageCount)
                            {
                                progress.Report(new ProgressMessage($"Preprocessing pages [1] (cnt: {pageCount})", processId, ProgressTypes.Trace));
                                frDocument.Preprocess(pageParams.PagePreprocessingParams, pageParams.ObjectsExtractionParams, pageParams.RecognizerParams, null);
                            }
                            else
                            {
                                var preColl = engine.CreateIntsCollection();
                                preColl.CopyFrom(intsColl);
                                if (intsColl.Count == 1)
                                {
                                    for (int i = 0; i < pageCount; i++)
                                    {
                                        if (i != intsColl.get_Element(0))
                                        {
                                            preColl.Add(i);
                                        }
                                    }
                                }

                                progress.Report(new ProgressMessage($"Preprocessing pages [2] (cnt: {preColl.Count})", processId, ProgressTypes.Trace));
                                frDocument.PreprocessPages(preColl, pageParams.PagePreprocessingParams, docParams.PageProcessingParams.ObjectsExtractionParams, pageParams.RecognizerParams, null);
                            }
                        }

                        progress.Report(new ProgressMessage($"Recognizing pages (cnt: {intsColl.Count})", processId, ProgressTypes.Trace));
                        frDocument.RecognizePages(intsColl, null, docParams.PageProcessingParams.ObjectsExtractionParams);
                    }
                    else if (ocrPages.Count == intsColl.Count)
                    {
                        progress.Report(new ProgressMessage($"Processing ocr on all pages (cnt: {intsColl.Count})", processId, ProgressTypes.Trace));
                        frDocument.ProcessPages(intsColl, docParams);
                    }
                    else
                    {
                        var collItems = engine.CreateIntsCollection();
                        foreach (var i in ocrPages)
                        {
                            collItems.Add(i);
                        }

                        progress.Report(new ProgressMessage($"Processing on specific pages " + string.Join(", ", ocrPages) + $"  (cnt: {collItems.Count})", processId, ProgressTypes.Trace));
                        frDocument.ProcessPages(collItems, docParams);
                    }
                }

                try
                {
                    if (textPages.Any() || ocrPages.Any())
                    {
                        var xmlResult = new OcrResult();
                        frDocument.Export(srcFile + ".xml", FileExportFormatEnum.FEF_XMLEx, xmlParams);
                        ParseXmlFile(srcFile + ".xml", abbyyOcrSettings, xmlResult, null);

                        for (int i = 0; i < frDocument.Pages.Count; i++)
                        {
                            if (frDocument.Pages.get_Element(i).ImageDocument.ImageRotation != RotationTypeEnum.RT_NoRotation)
                            {
                                hasRotatedPage = true;
                                break;
                            }
                        }

                        foreach (var page in xmlResult.Pages)
                        {
                            page.OcrPageType = OcrPage.OcrPageTypes.Default;
                            if (textPages.Contains(page.PageIndex))
                            {
                                page.OcrPageType = OcrPage.OcrPageTypes.StandardPdf;
                            }
                            if (ocrPages.Contains(page.PageIndex))
                            {
                                page.OcrPageType = OcrPage.OcrPageTypes.StandardPdfAttached;
                            }
                            ocrResult.Pages.Add(page);
                        }
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        progress?.Report(new ProgressMessage("Result xml generation failed... attempting COM object extraction", processId, ProgressTypes.Error));

                        var pageCount = frDocument.Pages.Count;
                        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                        {
                            progress.Report(new ProgressMessage($"Exporting result for page {pageIndex} of {pageCount}", processId, ProgressTypes.Trace));

                            var pageType = ocrPages.Contains(pageIndex)
                                ? OcrPage.OcrPageTypes.StandardPdfAttached
                                : textPages.Contains(pageIndex) ? OcrPage.OcrPageTypes.StandardPdf : OcrPage.OcrPageTypes.Default;
                            var ocrPage = new OcrPage(pageType) { PageIndex = pageIndex };
                            ocrResult.Pages.Add(ocrPage);

                            var layout = frDocument.Pages.get_Element(pageIndex).Layout;
                            var blocks = layout.Blocks;
                            float layoutWidth = layout.Width;
                            float layoutHeight = layout.Height;

                            for (int blockIndex = 0; blockIndex < blocks.Count; blockIndex++)
                            {
                                var block = layout.Blocks.get_Element(blockIndex);
                                var rect = block.Region.BoundingRectangle;
                                var ocrBlock = new OcrBlock
                                {
                                    PageIndex = pageIndex,
                                    Left = rect.Left / layoutWidth,
                                    Top = rect.Top / layoutHeight,
                                    Width = (rect.Right - rect.Left) / layoutWidth,
                                    Height = (rect.Bottom - rect.Top) / layoutHeight
                                };

                                if (block.Type == BlockTypeEnum.BT_Text)
                                {
                                    var text = block.GetAsTextBlock().Text;
                                    for (int paragraphIndex = 0; paragraphIndex < text.Paragraphs.Count; paragraphIndex++)
                                    {
                                        var paragraph = text.Paragraphs.Item(paragraphIndex);
                                        var lines = paragraph.Lines;
                                        IParagraphLine currentLine = null;
                                        var lineIndex = 0;
                                        var ocrLine = new OcrLine();
                                        var words = paragraph.Words;

                                        for (int wordIndex = 0; wordIndex < words.Count; wordIndex++)
                                        {
                                            var word = words.get_Element(wordIndex);
                                            var ocrWord = new OcrWord
                                            {
                                                Text = word.Text,
                                                PageIndex = pageIndex,
                                                Height = word.Region.BoundingRectangle.Height / layoutHeight,
                                                Width = word.Region.BoundingRectangle.Width / layoutWidth,
                                                Left = word.Region.BoundingRectangle.Left / layoutWidth,
                                                Top = word.Region.BoundingRectangle.Top / layoutHeight
                                            };

                                            if (lines.Count > 1)
                                            {
                                                if (currentLine == null)
                                                {
                                                    currentLine = lines.get_Element(lineIndex);
                                                }

                                                var wordCenter = word.Region.BoundingRectangle.Top + word.Region.BoundingRectangle.Height / 2;
                                                if (wordCenter > currentLine.Top && wordCenter < currentLine.Bottom)
                                                {
                                                    ocrLine.Words.Add(ocrWord);
                                                }
                                                else
                                                {
                                                    if (ocrLine.Words.Any())
                                                    {
                                                        ocrPage.Lines.Add(ocrLine);
                                                    }
                                                    currentLine = lines.get_Element(lineIndex++);
                                                    ocrLine = new OcrLine();
                                                    ocrLine.Words.Add(ocrWord);
                                                }
                                            }

                                            ocrBlock.Words.Add(ocrWord);
                                            ocrPage.Words.Add(ocrWord);
                                        }

                                        if (!ocrPage.Lines.Contains(ocrLine) && ocrLine.Words.Any())
                                        {
                                            ocrPage.Lines.Add(ocrLine);
                                        }
                                    }
                                }
                            }
                        }

                        progress.Report(new ProgressMessage("Finished extracting results", processId, ProgressTypes.Trace));
                    }
                    catch (Exception ex)
                    {
                        if (abbyyOcrSettings.PreferExistingText != PreferExistingTextLogic.UseExistingText)
                        {
                            try
                            {
                                progress?.Report(new ProgressMessage("Backup COM object extraction failed... attempting backup standard text extraction : " + ex.Message + " : " + ex.StackTrace, processId, ProgressTypes.Error));

                                var pdfReader = new PdfReader();
                                pdfReader.ExtractWords(srcFile, ocrResult, !medium.IsGenerated);

                                standardPages.AddRange(ocrPages);
                                standardPages.AddRange(textPages);

                                ocrPages.Clear();
                                textPages.Clear();

                                progress.Report(new ProgressMessage("Finished standard text extraction", processId, ProgressTypes.Trace));
                            }
                            catch (Exception extractionEx)
                            {
                                progress.Report(new ProgressMessage("Standard text Extraction Failed: " + extractionEx.Message + " - Generating empty results", processId, ProgressTypes.Error));

                                for (int i = 0; i < frDocument.Pages.Count; i++)
                                {
                                    ocrResult.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.Default) { PageIndex = i });
                                }
                            }
                        }
                        else
                        {
                            progress.Report(new ProgressMessage("Standard text Extraction Failed: " + ex.Message + " - Generating empty results", processId, ProgressTypes.Error));

                            for (int i = 0; i < frDocument.Pages.Count; i++)
                            {
                                ocrResult.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.Default) { PageIndex = i });
                            }
                        }
                    }
                }

                var distinctResult = new OcrResult();
                foreach (var page in ocrResult.Pages.OrderBy(p => p.PageIndex))
                {
                    var bestPage = ocrResult.Pages.Where(p => p.PageIndex == page.PageIndex).OrderByDescending(q => q.Lines.Count).First();
                    if (!distinctResult.Pages.Contains(bestPage))
                    {
                        distinctResult.Pages.Add(bestPage);
                    }
                }

                ocrResult.Pages.Clear();
                ocrResult.Pages.AddRange(distinctResult.Pages);

                foreach (var page in ocrResult.Pages)
                {
                    switch (page.OcrPageType)
                    {
                        case OcrPage.OcrPageTypes.StandardPdf:
                            foreach (var word in page.Words)
                            {
                                if (word.Height > 0.01)
                                {
                                    var offset = word.Height / 6d;
                                    word.Top = word.Top + offset;
                                    word.Height = word.Height - offset - word.Height / 20d;
                                    word.Left = word.Left - word.Height * 0.02;
                                    word.Width = word.Width + word.Height * 0.04;
                                }
                            }
                            break;
                        case OcrPage.OcrPageTypes.StandardPdfAttached:
                            foreach (var word in page.Words)
                            {
                                var offset = word.Height / 15d;
                                word.Top = word.Top - offset;
                                word.Height = word.Height + offset * 3d;
                                word.Width = word.Width + word.Height * 0.15;
                                word.Left = word.Left - word.Height * 0.1;
                            }
                            break;
                    }
                }

                OcrLine previousLine = null;
                foreach (var page in ocrResult.Pages)
                {
                    foreach (var line in page.Lines)
                    {
                        if (previousLine != null)
                        {
                            var overlap = previousLine.Bottom + previousLine.Height * 0.07 - line.Words[0].Top;
                            if (overlap > 0)
                            {
                                if (page.OcrPageType == OcrPage.OcrPageTypes.StandardPdf)
                                {
                                    if (overlap <= previousLine.Height / 2d)
                                    {
                                        foreach (var word in previousLine.Words)
                                        {
                                            word.Height = word.Height - (overlap + overlap / 5d);
                                        }
                                    }
                                }
                                else if (overlap <= previousLine.Height / 10d)
                                {
                                    foreach (var word in previousLine.Words)
                                    {
                                        word.Height = word.Height - overlap;
                                    }
                                }
                            }
                        }

                        previousLine = line;
                    }
                }

                if (!medium.IsGenerated && abbyyOcrSettings.IsEnlargeWords)
                {
                    foreach (var page in ocrResult.Pages)
                    {
                        foreach (var line in page.Lines)
                        {
                            OcrWord previousWord = null;
                            var isFirstWord = true;
                            foreach (var word in line.Words)
                            {
                                if (isFirstWord)
                                {
                                    word.Left = word.Left - word.Height / 5d;
                                    word.Width = word.Width + (word.Height / 5d + word.Height / 10d);
                                }
                                else if (previousWord.Right < word.Left - word.Height / 5d)
                                {
                                    word.Left = word.Left - word.Height / 5d;
                                    word.Width = word.Width + (word.Height / 5d + word.Height / 10d);
                                }

                                previousWord = word;
                                isFirstWord = false;
                            }
                        }
                    }
                }
            }
            finally
            {
                progress.Report(new ProgressMessage("Releasing COM objects", processId, ProgressTypes.Trace));
                Marshal.ReleaseComObject(pageParams);
                Marshal.ReleaseComObject(docParams);
            }

            progress.Report(new ProgressMessage("Finished ProcessOcr execution", processId, ProgressTypes.Trace));
            return (hasFooter, hasRotatedPage);
        }

        public void ExportPdfDocument(string srcFile, AbbyyPdfExportSettings pdfExportSettings, OcrSettings ocrSettings, WorkflowDocument wfd, IDocumentProcess docProcess)
        {
            PerformRecog(srcFile, ocrSettings, ocrSettings.Region, null, pdfExportSettings, wfd, docProcess, null, 0);
        }
    }

}
