/*
 * Each worker runs one thread that takes image files from a shared source until the source returns
 * null or the worker is cancelled, and borrows an engine from the pool for each file. When the
 * settings carry a zone locator, a file takes a two-pass zone flow: registration fields are
 * recognized first to measure how far the page has shifted, then every form field is placed with
 * that shift and recognized. That flow writes results, an optional PDF and validation images onto
 * the document medium whose name matches the file. Otherwise OCR, barcode, cleanup and PDF
 * settings are merged from their fallbacks and handed to a full-page engine, with up to three
 * attempts. After each file, the licensed and failed page counts go back to the source, and the
 * engine is returned flagged for restart when the error is one that ShouldRestartEngine names. The
 * first error that is not absorbed stops the thread and is kept in Exception for the owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using FREngine;
using ABBYY.Caching.FREngine.ClientCache;
using CEActRecognition.Engines;
using CEActRecognition.Settings;
using CEActImageCleanup.Settings;
using CECommon.Exceptions;
using System.Text.RegularExpressions;
using CECommon.Settings;

namespace CEActRecognition;

/// <summary>
/// The constructor starts the thread right away, so no separate start call exists. The owner stops
/// the worker with Cancel, waits with Join, and afterwards reads Exception, which stays null unless
/// DoWork ended on an error.
/// </summary>
internal class WorkerThread
{
    /// <summary>
    /// Every GetEngine on this pool is paired with a ReleaseEngine in a finally block, so an engine
    /// goes back to the pool even when recognition throws.
    /// </summary>
    private readonly EnginesPool enginesPool;
    /// <summary>
    /// Supplies the next file, takes back files queued for another run, and collects the license
    /// and processed-file counters.
    /// </summary>
    private readonly EnginePoolImageSource imageSource;
    private Thread workerThread;
    /// <summary>
    /// Set only by the outer catch of DoWork, and only when it is still null, so it holds the first
    /// fatal error.
    /// </summary>
    public Exception Exception { get; set; }
    /// <summary>
    /// Guards isCancelled, because Cancel is called from other threads while DoWork and the engine
    /// progress handler read the flag on this thread.
    /// </summary>
    private readonly object isCancelledLock;
    private bool isCancelled;
    /// <summary>
    /// Every message sent through this delegate is prefixed with the thread id so output from
    /// several workers can be told apart.
    /// </summary>
    private readonly TraceHandler traceHandler;
    private readonly int threadId;
    public delegate void TraceHandler(string message);
    public RecognitionSettings RecogSettings { get; set; }
    /// <summary>
    /// Used only by the full-page path: once its attempts are used up, a failing document is marked
    /// as Error and skipped, and the thread keeps going instead of ending.
    /// </summary>
    private readonly bool ignoreErrorDocuments;
    /// <summary>
    /// If still null when DoWork starts, it is replaced with a console reporter that forwards each
    /// message to the trace handler.
    /// </summary>
    public IProgress<ProgressMessage> Progress { get; set; }

    /// <summary>
    /// All fields are assigned before the thread starts, so DoWork never sees a half-built worker.
    /// </summary>
    public WorkerThread(int id, EnginesPool pool, EnginePoolImageSource source, TraceHandler handler, RecognitionSettings settings, bool ignoreErrorDocuments)
    {
        enginesPool = pool;
        imageSource = source;
        isCancelledLock = new object();
        isCancelled = false;
        traceHandler = handler;
        threadId = id;
        RecogSettings = settings;
        this.ignoreErrorDocuments = ignoreErrorDocuments;
        // Below-normal priority lets recognition give way to other work on the machine.
        workerThread = new Thread(DoWork)
        {
            Priority = ThreadPriority.BelowNormal
        };
        // Started last, because DoWork reads the settings, pool and source assigned above as soon
        // as it runs.
        workerThread.Start();    
    }

    /// <summary>
    /// Stays true until DoWork returns, whether it returns by finishing, by cancellation or by a
    /// fatal error.
    /// </summary>
    public bool IsRunning()
    {
        return workerThread.IsAlive;
    }

    /// <summary>
    /// Only raises the flag. The file in progress is finished, and the loop in DoWork stops before
    /// it fetches the next one.
    /// </summary>
    public void Cancel()
    {
        lock (isCancelledLock)
        {
            isCancelled = true;
        }
    }

    public bool IsCancelled()
    {
        lock (isCancelledLock)
        {
            return isCancelled;
        }
    }

    /// <summary>
    /// Blocks the caller until DoWork returns, after which Exception is final.
    /// </summary>
    public void Join()
    {
        workerThread.Join();
    }

    /// <summary>
    /// Runs the main loop: fetch a file, send it to the zone path or the full-page path, add up the
    /// counts, and repeat. Any exception that leaves a file's processing ends the loop and the
    /// thread.
    /// </summary>
    [MTAThread]
    private void DoWork()
    {
        ImageFile imageFile = null;
        try
        {
            // Set here rather than in the constructor so that an owner can assign its own
            // reporter, and the fallback applies only when none is set.
            if (Progress == null)
            {
                Progress = new ConsoleProgress<ProgressMessage>(UpdateProgress);
            }
            traceHandler("Thread " + threadId + " started");
            // The first file is fetched before the loop. A null from the source means there is no
            // work, and the thread finishes at once.
            imageFile = imageSource.GetNextImageFile();
            while (!IsCancelled() && imageFile != null)
            {
                traceHandler("Thread " + threadId + ": " + imageFile.FilePath);
                try
                {
                    // The zone path reports licensed pages only, so the failure count stays zero
                    // for it.
                    int licenseCount = 0;
                    int licenseFailCount = 0;
                    // A non-null locator selects the zone path. Without one, the file goes to
                    // full-page recognition with retries.
                    if (RecogSettings.Locator != null)
                    {
                        licenseCount = ProcessImageFileZones(imageFile);
                    }
                    else
                    {
                        var pageCounts = ProcessImageFile(imageFile);
                        licenseCount = pageCounts.licensedCount;
                        licenseFailCount = pageCounts.unLicensedCount;
                    }
                    // Counters are updated only when the chosen path returns normally. Thrown
                    // errors skip this and reach the catch below.
                    imageSource.IncreaseLicenseCount(licenseCount, licenseFailCount);
                    imageSource.IncreaseProcessedImageFilesCount();
                }
                catch (Exception e)
                {
                    // Logs which file failed and rethrows, so the outer catch ends the loop rather
                    // than moving on to the next file.
                    traceHandler("Thread " + threadId + " ERROR: \"" + e.Message + "\" during processing image file: " + imageFile.FilePath);
                    throw;
                }
                // The next file is fetched only after the current one returned, which keeps one
                // file per thread in flight.
                imageFile = imageSource.GetNextImageFile();
            }

            // Distinguishes a normal end, when the source ran dry, from a stop caused by Cancel.
            if (!IsCancelled())
            {
                traceHandler("Thread " + threadId + " finished");
            }
            else
            {
                traceHandler("Thread " + threadId + " cancelled");
            }
        }
        catch (Exception e)
        {
            // Logs message and stack, then sets the cancel flag so IsCancelled reports true to the
            // owner. Only the first error is stored, so a later one cannot hide the original
            // cause.
            traceHandler("Thread " + threadId + " ERROR: \"" + e.Message + "\r\n" + e.StackTrace + "\r\n\" during processing image file: " + imageFile?.FilePath);
            Cancel();
            if(Exception == null)
            {
                Exception = e;
            }
        }
    }

    /// <summary>
    /// Forwards progress text from the engine code to the trace handler with this worker's id.
    /// </summary>
    private void UpdateProgress(ProgressMessage data)
    {
        traceHandler("Thread " + threadId + ": " + data.Text);
    }

    /// <summary>
    /// Recognizes one file against the zone locator and returns the number of licensed pages. Pass
    /// one recognizes the registration fields on each searchable page and stores where their
    /// pattern words were found. Pass two places every form field, shifted by the offset of the
    /// nearest matched registration field, and recognizes text, handwriting and checkmarks. The
    /// results are then attached to the matching medium, and a PDF and validation JPEGs are written
    /// when configured.
    /// </summary>
    private int ProcessImageFileZones(ImageFile imageFile)
    {
        int licensedCount = 0;
        // The engine is borrowed once for the whole file. shouldRestartEngine stays false unless
        // the catch below sets it, and the outer finally hands it to the pool.
        var engine = enginesPool.GetEngine();
        bool shouldRestartEngine = false;
        try
        {
            var frDocument = engine.CreateFRDocument();
            IZoneLocator locator = RecogSettings.Locator as IZoneLocator;
            CleanupAdvancedSettings cleanupAdvSettings = RecogSettings.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
            // Null when PDF export is left at its defaults, which turns off the export block near
            // the end.
            PdfExportTypeAbbyySettings pdfExportFormatAbbyySettings = (RecogSettings.PdfExportSettings.IsDefault) ? null : ((RecogSettings.PdfExportSettings as PdfExportSettings).PdfExportTypeSettings as PdfExportTypeAbbyySettings);
            // The job-level cleanup settings win. The locator's own cleanup is used only when the
            // job's are default and the locator's are not.
            if (cleanupAdvSettings.IsDefault && !locator.ImageCleanupAdvancedSettings.IsDefault)
            {
                cleanupAdvSettings = locator.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
            }
            var imgMod = new AbbyyImageModifier();
            engine.LoadPredefinedProfile("FieldLevelRecognition");

            var recogResult = new OcrResult
            {
                ProfileId = locator.Id,
                ResultType = RecogResultTypes.Zone
            };

            // Built before the image is loaded because AddImageFile applies it while opening the
            // file. The false flag differs from the true passed by the full-page path.
            var prepareImageMode = engine.CreatePrepareImageMode();
            imgMod.GeneratePrepareImageModeParams(prepareImageMode, cleanupAdvSettings, false);
            // The validation thumbnails below are written from the preview image.
            prepareImageMode.CreatePreview = locator.ValidationExportQuality != ValidationExportQualities.Off;
            List<OcrResult> recogResults = new List<OcrResult>();
            // Results and offsets of this run are recorded on the items of these two lists, and
            // those are the lists the later passes read.
            List<IZoneLocatorRegField> regFields = locator.RegistrationFields.Clone();
            var clonedFields = locator.Fields.Clone();
            try
            {
                // The page count is checked twice. After loading, an empty file raises a plain
                // Exception. After image modification, an empty result raises
                // EmptyDocumentException, so the two cases carry different types.
                frDocument.AddImageFile(imageFile.FilePath, prepareImageMode, null);
                if (frDocument.Pages.Count == 0)
                {
                    throw new Exception($"No pages in file '{imageFile.FilePath}'");
                }
                if (cleanupAdvSettings.RequiresImageModifications)
                {
                    imgMod.PerformImageModification(frDocument, cleanupAdvSettings);
                }
                if (frDocument.Pages.Count == 0)
                {
                    throw new EmptyDocumentException($"No pages in file '{imageFile.FilePath}'");
                }
                // Picks the image's own medium, or else the first whose file name, without
                // extension, starts with the image's name, ignoring case. For example, image
                // scan_01.tif matches a medium named scan_01.pdf. First throws if no medium matches.
                var medium = imageFile.Document.Media.FirstOrDefault(p => p.FileName == imageFile.FilePath) ?? imageFile.Document.Media.First(p => Path.GetFileNameWithoutExtension(p.FileName).StartsWith(Path.GetFileNameWithoutExtension(imageFile.FilePath), StringComparison.InvariantCultureIgnoreCase));
                int pageCount = frDocument.Pages.Count;
                // Page sizes in engine pixels. Only searchable pages get filled in, so entries for
                // other pages stay 0.
                float[] pageWidths = new float[pageCount];
                float[] pageHeights = new float[pageCount];
                var searchablePages = new List<int>();
                // GenerateProcessPages yields 1-based page numbers, which are turned into 0-based
                // indices. With pages 1 and 3 of four, searchablePages is [0, 2].
                foreach (int pageNr in ProcessPagesGenerator.GenerateProcessPages(RecogSettings.Locator.Region.SearchablePages, pageCount))
                {
                    searchablePages.Add(pageNr - 1);
                }
                // The engine collection limits both RecognizePages calls to the searchable pages.
                var pageIndices = engine.CreateIntsCollection();
                foreach (var pageIndex in searchablePages)
                {
                    pageIndices.Add(pageIndex);
                }

                // Pass one runs only when the locator has registration fields. Without them every
                // offset below becomes 0.
                if (regFields.Any())
                {
                    foreach (var pageIndex in searchablePages)
                    {
                        var page = frDocument.Pages[pageIndex];
                        var Layout = page.Layout;
                        pageWidths[pageIndex] = Layout.Width;
                        pageHeights[pageIndex] = Layout.Height;

                        var blocks = Layout.Blocks;
                        // Automatic layout blocks are deleted so that the engine recognizes only
                        // the zones defined here.
                        blocks.DeleteAll();
                        foreach (var field in regFields)
                        {
                            field.Results.Clear();
                            IRegion region = engine.CreateRegion();
                            // Field regions are percentages of the page. With LocX 10 and Width 20
                            // on a page 2480 wide, the rectangle runs from 248 to 744.
                            region.AddRect((int)(field.Region.LocX * pageWidths[pageIndex] / 100),
                                           (int)(field.Region.LocY * pageHeights[pageIndex] / 100),
                                           (int)((field.Region.LocX + field.Region.Width) * pageWidths[pageIndex] / 100),
                                           (int)((field.Region.LocY + field.Region.Height) * pageHeights[pageIndex] / 100));
                            var block = blocks.AddNew(BlockTypeEnum.BT_Text, region, -1);
                            var textBlock = block.GetAsTextBlock();

                            // The block name is the only link back to the field when results are
                            // read after recognition.
                            textBlock.Name = field.Name;
                            textBlock.RecognizerParams.TextTypes = (int)TextTypeEnum.TT_Normal;
                            var abbyySettings = field.OcrZoneSettings as OcrZoneSettings;
                            textBlock.RecognizerParams.FieldMarkingType = abbyySettings.FieldMarkingType;
                            ITextLanguage language = null;
                            // Resolves the dictionary folder from the connection string and
                            // project id, passing Guid.Empty when no dictionary is set.
                            var projectFolder = CEActRouting.Settings.ProjectsCollection.ParseRelativePath(abbyySettings.Dictionary?.ConnectionString, abbyySettings.Dictionary?.ProjectId ?? Guid.Empty);
                            // With languages set, a compound language is built from them and then
                            // combined with the dictionary. Without them, only the dictionary is
                            // used. A null result leaves the block's default language in place.
                            if (abbyySettings.Languages.Any())
                            {
                                AbbyyEngine.GenerateLanguages(abbyySettings.Languages, out var languageDatabase, out var newDictNames, engine);
                                language = languageDatabase.CreateCompoundTextLanguage(newDictNames);
                                language = AbbyyEngine.GenerateDictionary(projectFolder, language, abbyySettings.AllowWordsFromDictionaryOnly, engine);
                            }
                            else
                            {
                                language = AbbyyEngine.GenerateDictionary(projectFolder, null, abbyySettings.AllowWordsFromDictionaryOnly, engine);
                            }
                            if (language != null)
                            {
                                textBlock.RecognizerParams.TextLanguage = language;
                            }
                            block = null;
                        }
                        Layout = null;
                    }
                    // Recognizes the registration blocks on the searchable pages only.
                    frDocument.RecognizePages(pageIndices, null, null);
                    for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    {
                        if (searchablePages.Contains(pageIndex))
                        {
                            // Only searchable pages got blocks, so other pages are skipped here.
                            var blocks = frDocument.Pages[pageIndex].Layout.Blocks;
                            for (int j = 0; j < blocks.Count; j++)
                            {
                                IBlock block = blocks[j];
                                if (block.Type == BlockTypeEnum.BT_Text)
                                {
                                    var text = block.GetAsTextBlock().Text;

                                    // Maps the block back to its registration field by name. First
                                    // throws if no field has that name.
                                    var field = regFields.First(p => p.Name.Equals(block.Name));
                                    // One result list is added per searchable page, in page order,
                                    // so Results[k] belongs to the k-th searchable page. That is
                                    // why pass two indexes it with searchablePages.IndexOf(i).
                                    field.Results.Add(new List<IAlternative>());
                                    for (int i = 0; i < text.Paragraphs.Count; i++)
                                    {
                                        var words = text.Paragraphs.Item(i).Words;
                                        for (int j2 = 0; j2 < words.Count; j2++)
                                        {
                                            var word = words[j2];
                                            // The pattern is used as a regular expression anchored
                                            // only at the start, so any word that begins with a
                                            // match is accepted.
                                            if (Regex.IsMatch(word.Text, $"^{field.Pattern}"))
                                            {
                                                var ocrWord = new OcrWord
                                                {
                                                    Text = word.Text,
                                                    PageIndex = pageIndex,
                                                    Height = (double)word.Region.BoundingRectangle.Height / pageHeights[pageIndex],
                                                    Width = (double)word.Region.BoundingRectangle.Width / pageWidths[pageIndex],
                                                    Left = (double)word.Region.BoundingRectangle.Left / pageWidths[pageIndex],
                                                    Top = (double)word.Region.BoundingRectangle.Top / pageHeights[pageIndex]
                                                };
                                                // The offset is where the word was found minus where
                                                // the field expects it. With PositionX 10 on a page
                                                // 2000 wide, the expected left is 200. A word at 230
                                                // gives OffsetX 30, which shifts the nearby form
                                                // fields 30 pixels right.
                                                field.Results.Last().Add(new Alternative
                                                {
                                                    Confidence = 100,
                                                    Value = ocrWord.Text,
                                                    OffsetX = (int)(word.Region.BoundingRectangle.Left - field.PositionX * 1f / 100 * pageWidths[pageIndex]),
                                                    OffsetY = (int)(word.Region.BoundingRectangle.Top - field.PositionY * 1f / 100 * pageHeights[pageIndex]),
                                                    Line = new OcrLine
                                                    {
                                                        PageIndex = pageIndex,
                                                        Words = new List<OcrWord>
                                                        {
                                                            ocrWord
                                                        }
                                                    }
                                                });
                                            }
                                            // Clearing the locals drops references to engine
                                            // objects before the next iteration.
                                            word = null;
                                        }
                                        words = null;
                                    }
                                    text = null;
                                }
                                block = null;
                            }
                            blocks = null;
                        }
                    }
                }
                // Image fields get no engine block. Their shifted regions are kept per page and
                // reported later as coordinates without text.
                var allRegions = new List<System.Collections.Generic.List<IRegion>>();
                for (int i = 0; i < pageCount; i++)
                {
                    allRegions.Add(new List<IRegion>());
                    if (searchablePages.Contains(i))
                    {
                        var page = frDocument.Pages[i];
                        var Layout = page.Layout;
                        var blocks = Layout.Blocks;
                        // Sizes are read again because pass one runs only with registration
                        // fields, and without it these arrays would still be 0.
                        pageWidths[i] = Layout.Width;
                        pageHeights[i] = Layout.Height;
                        // Clears the registration blocks from pass one so that only form fields
                        // are recognized in pass two.
                        blocks.DeleteAll();
                        foreach (var field in clonedFields)
                        {
                            // Starts from the first registration field that found a match on this
                            // page. The loop then switches to any matched field closer to this
                            // field, measured as the sum of the X and Y differences in percent. If
                            // no field matched, regField stays null and the offset is 0.
                            var regField = regFields.FirstOrDefault(q => q.Results[searchablePages.IndexOf(i)].Any());
                            foreach (var regCheckField in regFields.Where(q => q.Results[searchablePages.IndexOf(i)].Any()))
                            {
                                // For example, a field at (50, 50) is nearer a registration field
                                // at (45, 40), distance 15, than one at (10, 10), distance 80.
                                if (Math.Abs(regCheckField.PositionX - field.Region.LocX) + Math.Abs(regCheckField.PositionY - field.Region.LocY) < Math.Abs(regField.PositionX - field.Region.LocX) + Math.Abs(regField.PositionY - field.Region.LocY))
                                {
                                    regField = regCheckField;
                                }
                            }

                            // The offset is taken from the nearest registration field's first
                            // match. It is recorded per searchable page on every field, group
                            // fields included, which is what gives groups an OffsetsX[0] to read
                            // later.
                            int offsetX = regField != null && regField.Results[searchablePages.IndexOf(i)].Any() ? ((Alternative)regField.Results[searchablePages.IndexOf(i)].First()).OffsetX : 0;
                            int offsetY = regField != null && regField.Results[searchablePages.IndexOf(i)].Any() ? ((Alternative)regField.Results[searchablePages.IndexOf(i)].First()).OffsetY : 0;
                            field.OffsetsX.Add(offsetX);
                            field.OffsetsY.Add(offsetY);
                            field.Results.Clear();
                            IRegion region = engine.CreateRegion();
                            // Same percent-to-pixel conversion as pass one, with the measured
                            // offset added to all four edges so the zone moves and keeps its size.
                            region.AddRect((int)(field.Region.LocX * pageWidths[i] / 100) + offsetX,
                                           (int)(field.Region.LocY * pageHeights[i] / 100) + offsetY,
                                           (int)((field.Region.LocX + field.Region.Width) * pageWidths[i] / 100) + offsetX,
                                           (int)((field.Region.LocY + field.Region.Height) * pageHeights[i] / 100) + offsetY);
                            // Image regions are kept for later. Checkmark fields become checkmark
                            // blocks with correction off. Text fields become text blocks
                            // configured from their OCR and ICR settings.
                            switch (field.Type)
                            {
                                case ZoneLocatorFieldTypes.Image:
                                    allRegions[i].Add(region);
                                    break;
                                case ZoneLocatorFieldTypes.Omr:
                                    var omrBlock = blocks.AddNew(BlockTypeEnum.BT_Checkmark, region, 0);
                                    var omrFieldBlock = omrBlock.GetAsCheckmarkBlock();
                                    omrFieldBlock.Name = field.Name;
                                    omrFieldBlock.CheckmarkType = ((field as IZoneLocatorOmrField).OmrSettings as OmrSettings).CheckmarkType;
                                    omrFieldBlock.IsCorrectionEnabled = false;
                                    Marshal.ReleaseComObject(omrFieldBlock);
                                    break;
                                case ZoneLocatorFieldTypes.Text:
                                    var textBlock = blocks.AddNew(BlockTypeEnum.BT_Text, region, -1).GetAsTextBlock();
                                    textBlock.Name = field.Name;
                                    // OCR settings apply only when they are not default. A pattern
                                    // or character set builds a non-natural language that accepts
                                    // only words matching the regular expression over that
                                    // alphabet. Otherwise the configured languages and dictionary
                                    // are used, the same way as for registration fields.
                                    if (!((field as IZoneLocatorTextField).OcrZoneSettings.IsDefault))
                                    {
                                        var setting = (field as IZoneLocatorTextField).OcrZoneSettings as OcrZoneSettings;
                                        textBlock.RecognizerParams.OneLinePerBlock = true;
                                        textBlock.RecognizerParams.FieldMarkingType = setting.FieldMarkingType;
                                        var abbyySettings = (field as IZoneLocatorTextField).OcrZoneSettings as OcrZoneSettings;
                                        FREngine.ITextLanguage language = null;

                                        if (!string.IsNullOrWhiteSpace(setting.Pattern) || !string.IsNullOrWhiteSpace(setting.CharSet))
                                        {
                                            language = engine.CreateLanguageDatabase().CreateTextLanguage();

                                            FREngine.IBaseLanguage baseLanguage = language.BaseLanguages.AddNew();
                                            baseLanguage.set_LetterSet(BaseLanguageLetterSetEnum.BLLS_Alphabet, setting.CharSet);

                                            baseLanguage.IsNaturalLanguage = false;
                                            baseLanguage.AllowWordsFromDictionaryOnly = true;

                                            FREngine.IRegExpDictionaryDescription dictionaryDescription = baseLanguage.DictionaryDescriptions.AddNew(DictionaryTypeEnum.DT_RegularExpression).GetAsRegExpDictionaryDescription();
                                            dictionaryDescription.SetText(setting.Pattern);
                                        }
                                        else
                                        {
                                            var projectFolder = CEActRouting.Settings.ProjectsCollection.ParseRelativePath(abbyySettings.Dictionary?.ConnectionString, abbyySettings.Dictionary?.ProjectId ?? Guid.Empty);
                                            if (abbyySettings.Languages.Any())
                                            {
                                                AbbyyEngine.GenerateLanguages(abbyySettings.Languages, out var languageDatabase, out var newDictNames, engine);
                                                language = languageDatabase.CreateCompoundTextLanguage(newDictNames);
                                                language = AbbyyEngine.GenerateDictionary(projectFolder, language, abbyySettings.AllowWordsFromDictionaryOnly, engine);
                                            }
                                            else
                                            {

                                                language = AbbyyEngine.GenerateDictionary(projectFolder, null, abbyySettings.AllowWordsFromDictionaryOnly, engine);
                                            }
                                        }

                                        if (language != null)
                                        {
                                            textBlock.RecognizerParams.TextLanguage = language;
                                        }
                                    }
                                    // ICR settings are applied after OCR, so when both are set the
                                    // handprinted text type, marking type, cell count and ICR
                                    // pattern language replace the OCR values.
                                    if (!((field as IZoneLocatorTextField).IcrSettings.IsDefault))
                                    {
                                        var setting = ((field as IZoneLocatorTextField).IcrSettings as IcrSettings).RecognitionEngineSettings as IcrEngineAbbyySettings;
                                        textBlock.RecognizerParams.TextTypes = (int)TextTypeEnum.TT_Handprinted;
                                        textBlock.RecognizerParams.FieldMarkingType = setting.FieldMarkingType;
                                        textBlock.RecognizerParams.CellsCount = (field as IZoneLocatorTextField).CellCount;

                                        FREngine.ITextLanguage language = engine.CreateLanguageDatabase().CreateTextLanguage();

                                        FREngine.IBaseLanguage baseLanguage = language.BaseLanguages.AddNew();
                                        baseLanguage.set_LetterSet(BaseLanguageLetterSetEnum.BLLS_Alphabet, setting.CharSet);

                                        baseLanguage.IsNaturalLanguage = false;
                                        baseLanguage.AllowWordsFromDictionaryOnly = true;

                                        FREngine.IRegExpDictionaryDescription dictionaryDescription = baseLanguage.DictionaryDescriptions.AddNew(DictionaryTypeEnum.DT_RegularExpression).GetAsRegExpDictionaryDescription();
                                        dictionaryDescription.SetText(setting.Pattern);

                                        textBlock.RecognizerParams.TextLanguage = language;
                                    }
                                    // Releases the text block wrapper right away. Regions of image
                                    // fields are not released because allRegions still reads their
                                    // edges after recognition.
                                    Marshal.ReleaseComObject(textBlock);
                                    break;
                            }
                            if (field.Type != ZoneLocatorFieldTypes.Image)
                            {
                                Marshal.ReleaseComObject(region);
                            }
                            region = null;
                        }
                        // Releases this page's layout wrappers before moving to the next page.
                        Marshal.ReleaseComObject(blocks);
                        Marshal.ReleaseComObject(Layout);
                        Layout = null;
                    }
                }
                // Second recognition pass, over the shifted form-field blocks on the searchable
                // pages.
                frDocument.RecognizePages(pageIndices, null, null);
                // One CharParams object is reused: each GetCharParams call overwrites it with the
                // next character.
                var charParams = engine.CreateCharParams();
                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    var Layout = frDocument.Pages[pageIndex].Layout;
                    // Every page gets an entry, even pages that are not searchable, so the page
                    // list stays aligned with page indices. Pages that are not searchable stay
                    // empty.
                    var ocrPage = new OcrPage(OcrPage.OcrPageTypes.Structured);
                    recogResult.Pages.Add(ocrPage);
                    if (searchablePages.Contains(pageIndex))
                    {
                        for (int j = 0; j < Layout.Blocks.Count; j++)
                        {
                            var ocrLine = new OcrLine();
                            var ocrBlock = new OcrBlock();
                            IBlock block = Layout.Blocks[j];
                            if (block.Type == BlockTypeEnum.BT_Text)
                            {
                                var text = block.GetAsTextBlock().Text;
                                // Each paragraph of a text block becomes one word on its own line,
                                // tagged with the field name through Type.
                                for (int i = 0; i < text.Paragraphs.Count; i++)
                                {
                                    IParagraph paragraph = text.Paragraphs.Item(i);
                                    var word = paragraph.Text;
                                    var locField = clonedFields.First(p => p.Name.Equals(block.Name));
                                    var ocrWord = new OcrWord
                                    {
                                        Text = word,
                                        Chars = new List<OcrChar>(),
                                        Type = locField.Name,
                                        PageIndex = pageIndex
                                    };
                                    // Character positions become page ratios. Left 620 on a page
                                    // 2480 wide gives 0.25. A character without a selected variant
                                    // becomes a space with confidence 100, placed at the previous
                                    // character's right edge, or at 0 when it is the first.
                                    for (int k = 0; k < paragraph.Length; k++)
                                    {
                                        paragraph.GetCharParams(k, charParams);
                                        if (charParams.SelectedCharacterRecognitionVariant != null)
                                        {
                                            ocrWord.Chars.Add(new OcrChar
                                            {
                                                BlockIndex = j,
                                                PageIndex = pageIndex,
                                                Confidence = charParams.SelectedCharacterRecognitionVariant.CharConfidence,
                                                IsSuspicious = charParams.IsSuspicious,
                                                Left = charParams.Left / pageWidths[pageIndex],
                                                Top = charParams.Top / pageHeights[pageIndex],
                                                Height = (double)(charParams.Bottom - charParams.Top) / pageHeights[pageIndex],
                                                Width = (double)(charParams.Right - charParams.Left) / pageWidths[pageIndex],
                                                Text = charParams.SelectedCharacterRecognitionVariant.Character,
                                                CharIndex = ocrWord.Chars.Count
                                            });

                                        }
                                        else
                                        {
                                            ocrWord.Chars.Add(new OcrChar
                                            {
                                                BlockIndex = j,
                                                PageIndex = pageIndex,
                                                Confidence = 100,
                                                IsSuspicious = false,
                                                Left = ocrWord.Chars.LastOrDefault()?.Right ?? 0,
                                                Top = ocrWord.Chars.LastOrDefault()?.Top ?? 0,
                                                Height = ocrWord.Chars.LastOrDefault()?.Height ?? 0,
                                                Width = ocrWord.Chars.LastOrDefault()?.Width ?? 0,
                                                Text = " ",
                                                CharIndex = ocrWord.Chars.Count
                                            });

                                        }
                                    }
                                    // The word's box comes from the first rectangle of the block
                                    // region, that is the shifted zone, not from the character
                                    // boxes.
                                    ocrWord.Height = (double)(block.Region.Bottom[0] - block.Region.Top[0]) / pageHeights[pageIndex];
                                    ocrWord.Width = (double)(block.Region.Right[0] - block.Region.Left[0]) / pageWidths[pageIndex];
                                    ocrWord.Left = (double)block.Region.Left[0] / pageWidths[pageIndex];
                                    ocrWord.Top = (double)block.Region.Top[0] / pageHeights[pageIndex];
                                    ocrLine.Words.Add(ocrWord);
                                    ocrBlock.Words.Add(ocrWord);
                                    ocrPage.Words.Add(ocrWord);
                                    ocrPage.Lines.Add(ocrLine);
                                    Marshal.ReleaseComObject(paragraph);
                                }
                                Marshal.ReleaseComObject(text);
                            }
                            // The engine's checked state picks the true or false return value.
                            // When MinFillPerc is above 0, a checked and unsuspicious mark is
                            // tested again. With MinFillPerc 30, an AmountOfBlack of 25 gives the
                            // false value, while 35 keeps the true one. Unchecked marks are never
                            // turned into true.
                            if (block.Type == BlockTypeEnum.BT_Checkmark)
                            {
                                var cmBlock = block.GetAsCheckmarkBlock();
                                var field = clonedFields.First(p => p.Name.Equals(block.Name)) as IZoneLocatorOmrField;
                                var ocrWord = new OcrWord
                                {
                                    Text = (cmBlock.CheckmarkState == CheckmarkCheckStateEnum.CS_Checked) ? field.ReturnValueTrue : field.ReturnValueFalse,
                                    Height = (double)(cmBlock.Region.Bottom[0] - cmBlock.Region.Top[0]) / pageHeights[pageIndex],
                                    Width = (double)(cmBlock.Region.Right[0] - cmBlock.Region.Left[0]) / pageWidths[pageIndex],
                                    Left = (double)(cmBlock.Region.Left[0]) / pageWidths[pageIndex],
                                    Top = (double)(cmBlock.Region.Top[0]) / pageHeights[pageIndex],
                                    Type = field.Name,
                                    PageIndex = pageIndex
                                };
                                var omr = field.OmrSettings as OmrSettings;
                                if (cmBlock.CheckmarkState == CheckmarkCheckStateEnum.CS_Checked && !cmBlock.IsSuspicious)
                                {
                                    if (omr.MinFillPerc > 0)
                                    {
                                        if (cmBlock.AmountOfBlack >= omr.MinFillPerc)
                                        {
                                            ocrWord.Text = field.ReturnValueTrue;
                                        }
                                        else
                                        {
                                            ocrWord.Text = field.ReturnValueFalse;
                                        }
                                    }
                                }
                                Marshal.ReleaseComObject(cmBlock);
                                ocrLine.Words.Add(ocrWord);
                                ocrBlock.Words.Add(ocrWord);
                                ocrPage.Words.Add(ocrWord);
                                ocrPage.Lines.Add(ocrLine);
                            }
                            Marshal.ReleaseComObject(block);
                        }
                        // Image fields become words carrying only their shifted box as page
                        // ratios, with no text.
                        for (int i = 0; i < allRegions[pageIndex].Count; i++)
                        {
                            var ocrLine = new OcrLine
                            {
                                PageIndex = pageIndex
                            };
                            var ocrBlock = new OcrBlock();
                            var ocrWord = new OcrWord
                            {
                                PageIndex = pageIndex,
                                Left = allRegions[pageIndex][i].Left[0] / pageWidths[pageIndex],
                                Top = allRegions[pageIndex][i].Top[0] / pageHeights[pageIndex],
                                Width = (double)(allRegions[pageIndex][i].Right[0] - allRegions[pageIndex][i].Left[0]) / pageWidths[pageIndex],
                                Height = (double)(allRegions[pageIndex][i].Bottom[0] - allRegions[pageIndex][i].Top[0]) / pageHeights[pageIndex]
                            };
                            ocrLine.Words.Add(ocrWord);
                            ocrBlock.Words.Add(ocrWord);
                            ocrPage.Words.Add(ocrWord);
                            ocrPage.Lines.Add(ocrLine);
                        }
                        // A group's value joins the sub-fields' line texts in FieldIds order,
                        // adding the separator only between two non-blank parts. With parts "12",
                        // "" and "AB" and separator "-", the value is "12-AB". Each sub-field's
                        // line is found by the Type of its first word.
                        foreach (IZoneLocatorGroupField group in clonedFields.Where(p => p is IZoneLocatorGroupField))
                        {
                            var groupValue = "";
                            var ocrLineGroup = new OcrLine();
                            var ocrBlockGroup = new OcrBlock();
                            foreach (var f in group.FieldIds)
                            {
                                var subField = clonedFields.First(p => p.Id.Equals(f));
                                var subOcrLine = ocrPage.Lines.FirstOrDefault(p => p.Words[0].Type == subField.Name);
                                groupValue = $"{groupValue}{((!string.IsNullOrWhiteSpace(groupValue) && !string.IsNullOrWhiteSpace(subOcrLine?.Text)) ? group.ConcatSeparator : "")}{subOcrLine?.Text}";
                            }
                            var groupField = group as IZoneLocatorGroupField;
                            // The group's box comes from its region percentages plus its first
                            // recorded offset as a page ratio. For example, OffsetsX[0] of 50 on a
                            // page 2500 wide moves the left edge by 0.02.
                            var offsetXRatio = (groupField.OffsetsX[0] * 1f / pageWidths[pageIndex]);
                            var offsetYRatio = (groupField.OffsetsY[0] * 1f / pageHeights[pageIndex]);
                            ocrLineGroup.PageIndex = pageIndex;
                            var ocrWordGroup = new OcrWord
                            {
                                Text = groupValue,
                                PageIndex = pageIndex,
                                Type = group.Name,
                                Left = groupField.Region.LocX / 100 + offsetXRatio,
                                Top = groupField.Region.LocY / 100 + offsetYRatio,
                                Width = groupField.Region.Width / 100,
                                Height = groupField.Region.Height / 100
                            };
                            ocrLineGroup.Words.Add(ocrWordGroup);
                            ocrBlockGroup.Words.Add(ocrWordGroup);
                            ocrPage.Words.Add(ocrWordGroup);
                            ocrPage.Lines.Add(ocrLineGroup);
                        }
                        Marshal.ReleaseComObject(Layout);
                    }
                }
                licensedCount += searchablePages.Count;
                recogResults.Add(recogResult);
                medium.OcrResults.AddRange(recogResults);
                // With PDF export on, the licensed count becomes the total page count of the
                // document.
                if (pdfExportFormatAbbyySettings != null)
                {
                    licensedCount = frDocument.Pages.Count;
                    var isAlternativeLargeImage = false;
                    // If any page is at least 4000 in width or height, the whole export uses the
                    // large-image settings.
                    if (pdfExportFormatAbbyySettings.IsAlternativeLargeImage)
                    {
                        for (int i = 0; i < frDocument.Pages.Count; i++)
                        {
                            if ((frDocument.Pages[i].Layout.Width >= 4000) ||
                                (frDocument.Pages[i].Layout.Height >= 4000))
                            {
                                isAlternativeLargeImage = true;
                                break;
                            }
                        }
                    }
                    PDFExportParams pdfExportParams = engine.CreatePDFExportParams();
                    pdfExportParams.Colority = pdfExportFormatAbbyySettings.ColorModeAbbyy;
                    pdfExportParams.CorrectColorDepth = true;
                    pdfExportParams.MRCMode = pdfExportFormatAbbyySettings.MrcModeAbbyy;
                    pdfExportParams.PDFAComplianceMode = pdfExportFormatAbbyySettings.PdfComplianceFormatAbbyy;
                    pdfExportParams.TextExportMode = pdfExportFormatAbbyySettings.ExportModeAbbyy;
                    if (isAlternativeLargeImage)
                    {
                        // Below 300 resolution, and only in the PEM_CORRTEXT or PEM_NOTEXT text
                        // modes, the sharpen filter is turned on. For example, 200 with PEM_NOTEXT
                        // enables it.
                        if (pdfExportFormatAbbyySettings.ResolutionLargeImage < 300)
                        {
                            if (pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_CORRTEXT ||
                                pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_NOTEXT)
                            {
                                pdfExportParams.PictureCompressionParams.EnableSharpenFilter = true;
                            }
                        }
                        pdfExportParams.Resolution = pdfExportFormatAbbyySettings.ResolutionLargeImage;
                        pdfExportParams.PictureCompressionParams.JpegQuality = pdfExportFormatAbbyySettings.JpegQualityLargeImage;
                        pdfExportParams.Scenario = pdfExportFormatAbbyySettings.ScenarioAbbyyLargeImage;
                        pdfExportParams.PictureCompressionParams.ColorPictureFormats = (int)(pdfExportFormatAbbyySettings.ColorPictureFormatAbbyyLargeImage);
                        pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)pdfExportFormatAbbyySettings.BwPictureFormatAbbyyLargeImage;
                    }
                    else
                    {
                        if (pdfExportFormatAbbyySettings.Resolution < 300)
                        {
                            if (pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_CORRTEXT ||
                                pdfExportParams.TextExportMode == PDFExportModeEnum.PEM_NOTEXT)
                            {
                                pdfExportParams.PictureCompressionParams.EnableSharpenFilter = true;
                            }
                        }
                        pdfExportParams.Resolution = pdfExportFormatAbbyySettings.Resolution;
                        pdfExportParams.PictureCompressionParams.JpegQuality = pdfExportFormatAbbyySettings.JpegQuality;
                        pdfExportParams.Scenario = pdfExportFormatAbbyySettings.ScenarioAbbyy;
                        pdfExportParams.PictureCompressionParams.ColorPictureFormats = (int)(pdfExportFormatAbbyySettings.ColorPictureFormatAbbyy);
                        pdfExportParams.PictureCompressionParams.BwPictureFormats = (int)pdfExportFormatAbbyySettings.BwPictureFormatAbbyy;
                    }
                    // The PDF is written next to the image as the image's base name plus _cap.pdf.
                    // For example, scan_01.tif produces scan_01_cap.pdf. The medium's FileName is
                    // repointed to that PDF.
                    medium.FileName = Path.Combine(Path.GetDirectoryName(imageFile.FilePath), Path.GetFileNameWithoutExtension(imageFile.FilePath) + "_cap.pdf");
                    frDocument.Export(medium.FileName, FileExportFormatEnum.FEF_PDF, pdfExportParams);
                }
                // Validation images are made only when the locator asks for them and this runs
                // under the ActRecognition assembly. Earlier validation pages on the medium are
                // cleared first.
                if (locator.ValidationExportQuality != ValidationExportQualities.Off && Global.ExecutingAssembly == ExecutingAssembly.ActRecognition)
                {
                    medium.ValidationPages.Clear();
                    JpegExtendedParams JpegParams = engine.CreateJpegExtendedParams();
                    JpegParams.Quality = 50;
                    // The prefix is built from the medium's current name, which may already be the
                    // PDF, plus a new GUID, so repeated runs never overwrite earlier images. Page
                    // numbers are padded to five digits, as in _00000.jpg.
                    string validationImagePathStart = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_vc_" + Guid.NewGuid() + "_");
                    for (int i = 0; i < frDocument.Pages.Count; i++)
                    {
                        var page = frDocument.Pages[i];
                        string outName = validationImagePathStart + i.ToString().PadLeft(5, '0') + ".jpg";
                        IImageModification mod = engine.CreateImageModification();
                        page.Layout.Clean();
                        // Shrinks the page to fit within 1500 on both sides. For a page 3000 by
                        // 2000, width gives 0.5 and height gives 0.75, and the smaller value 0.5
                        // is kept. When neither side exceeds 1500 the ratio keeps the engine's
                        // default, and the modification is dropped if that ratio is not below 1.
                        if (page.Layout.Width > 1500)
                        {
                            mod.StretchRatio = 1500.0f / page.Layout.Width;
                        }
                        if (page.Layout.Height > 1500)
                        {
                            mod.StretchRatio = Math.Min(1500.0f / page.Layout.Height, mod.StretchRatio);
                        }

                        if (mod.StretchRatio >= 1)
                        {
                            mod = null;
                        }
                        // Forcing high quality always writes the full color image as Jpeg200
                        // without scaling, whatever quality is configured.
                        if (medium.IsForceHighQualityValidationImages)
                        {
                            page.ImageDocument.ColorImage.WriteToFile(outName, ImageFileFormatEnum.IFF_Jpeg200, null, null);
                        }
                        else
                        {
                            // Color200DPI and Bw300DPI write without scaling or JPEG parameters.
                            // The other three modes apply the shrink and quality 50.
                            switch (locator.ValidationExportQuality)
                            {
                                case ValidationExportQualities.Color200DPI:
                                    page.ImageDocument.ColorImage.WriteToFile(outName, ImageFileFormatEnum.IFF_Jpeg200, null, null);
                                    break;
                                case ValidationExportQualities.Color90:
                                    page.ImageDocument.ColorImage.WriteToFile(outName, ImageFileFormatEnum.IFF_Jpeg200, mod, JpegParams);
                                    break;
                                case ValidationExportQualities.Color60:
                                    page.ImageDocument.ColorImage.WriteToFile(outName, ImageFileFormatEnum.IFF_Jpeg, mod, JpegParams);
                                    break;
                                case ValidationExportQualities.Gray90:
                                    page.ImageDocument.GrayImage.WriteToFile(outName, ImageFileFormatEnum.IFF_Jpeg, mod, JpegParams);
                                    break;
                                case ValidationExportQualities.Bw300DPI:
                                    page.ImageDocument.GrayImage.WriteToFile(outName, ImageFileFormatEnum.IFF_Tiff_Jpeg, null, null);
                                    break;
                            }
                        }
                        if (locator.ValidationExportQuality != ValidationExportQualities.Off)
                        {
                            // Each validation page also gets a thumbnail written from the engine's
                            // preview image, named like the page file with _min added.
                            string outNameMin = validationImagePathStart + i.ToString().PadLeft(5, '0') + "_min.jpg";
                            frDocument.Pages[i].ImageDocument.PreviewImage.WriteToFile(outNameMin, ImageFileFormatEnum.IFF_Jpeg200, null, null);
                            medium.ValidationPages.Add(new ValidationPage(outName, i)
                            {
                                Thumbnail = outNameMin
                            });
                        }
                        page = null;
                    }
                }
            }
            finally
            {
                // Whatever happens during recognition, the prepare mode is released and the
                // document is closed and released before the engine goes back to the pool in the
                // outer finally.
                Marshal.ReleaseComObject(prepareImageMode);
                frDocument.Close();
                Marshal.ReleaseComObject(frDocument);
            }
        }
        catch (Exception e)
        {
            // On the first failure of a restart-class error, the file is queued again and the
            // method returns its count so far, and the engine is released for restart. A second
            // such failure of the same file is rethrown, as is any other error.
            shouldRestartEngine = ShouldRestartEngine(e);
            if (shouldRestartEngine)
            {
                imageFile.FailedRunsCount++;
                if (imageFile.FailedRunsCount > 1)
                {
                    throw;
                }
                imageSource.AddImageFile(imageFile);
            }
            else
            {
                throw;
            }
        }
        finally
        {
            enginesPool.ReleaseEngine(engine, shouldRestartEngine);
        }
        return licensedCount;
    }

    /// <summary>
    /// Hands one file to the full-page engine, with up to three attempts. Ordinary errors are
    /// retried after 2 seconds on the same attempt counter. Restart-class errors do not use up
    /// attempts: the first one gets a fresh engine, and the second one either marks the document as
    /// Error or is rethrown. The counts are (0, 0) when the document is skipped.
    /// </summary>
    private (int licensedCount, int unLicensedCount) ProcessImageFile(ImageFile imageFile)
    {
        int licensedCount = 0;
        int unLicensedCount = 0;

        bool shouldRestartEngine = false;
        // Attempts run with retryCount 0, 1 and 2. An ordinary error at 0 or 1 leads to a retry.
        // At 2 the document is either marked as Error or the error is rethrown.
        int retryLimit = 3;
        int retryCount = 0;
        IEngine engine = null;
        Medium medium = null;

        while (retryCount < retryLimit)
        {
            try
            {
                traceHandler("Thread " + threadId + " Initializing engine " + (retryCount > 0 ? $"(Attempt {retryCount + 1})" : ""));
                // A new engine is taken on every attempt, because the finally block returns the
                // previous one to the pool each time.
                engine = enginesPool.GetEngine();
                // The engine is set to choose multi-processing on its own before any settings are
                // applied.
                engine.MultiProcessingParams.MultiProcessingMode = MultiProcessingModeEnum.MPM_Auto;

                // Each setting is null when left at its default, and then it is taken from a
                // fallback. OCR can come from the barcode settings' included OCR, barcode from the
                // OCR settings' included barcode, OCR from the PDF export's OCR, and barcode from
                // that again. Cleanup falls back to the OCR settings' cleanup, then the barcode
                // settings'. For example, when only PDF export carries OCR settings, OCR comes
                // from there and barcode from that OCR's included settings.
                OcrSettings ocrSettings = (RecogSettings.OcrSettings.IsDefault) ? null : (RecogSettings.OcrSettings as OcrSettings);
                BarcodeSettings barcodeSettings = (RecogSettings.BarcodeSettings.IsDefault) ? null : (RecogSettings.BarcodeSettings as BarcodeSettings);
                CleanupAdvancedSettings cleanupAdvSettings = ((RecogSettings.ImageCleanupAdvancedSettings as CleanupAdvancedSettings));
                PdfExportTypeAbbyySettings pdfExportFormatAbbyySettings = (RecogSettings.PdfExportSettings.IsDefault) ? null : ((RecogSettings.PdfExportSettings as PdfExportSettings).PdfExportTypeSettings as PdfExportTypeAbbyySettings);

                if (ocrSettings == null && barcodeSettings != null && !barcodeSettings.IncludedOcrSettings.IsDefault)
                {
                    ocrSettings = barcodeSettings.IncludedOcrSettings as OcrSettings;
                }

                if (barcodeSettings == null && ocrSettings != null && !ocrSettings.IncludedBarcodeSettings.IsDefault)
                {
                    barcodeSettings = ocrSettings.IncludedBarcodeSettings as BarcodeSettings;
                }

                if (ocrSettings == null && pdfExportFormatAbbyySettings != null && !pdfExportFormatAbbyySettings.OcrSettings.IsDefault)
                {
                    ocrSettings = pdfExportFormatAbbyySettings.OcrSettings as OcrSettings;
                }

                if (barcodeSettings == null && ocrSettings != null && !ocrSettings.IncludedBarcodeSettings.IsDefault)
                {
                    barcodeSettings = ocrSettings.IncludedBarcodeSettings as BarcodeSettings;
                }

                if (cleanupAdvSettings.IsDefault && ocrSettings != null && !ocrSettings.ImageCleanupAdvancedSettings.IsDefault)
                {
                    cleanupAdvSettings = ocrSettings.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
                }

                if (cleanupAdvSettings.IsDefault && barcodeSettings != null && !barcodeSettings.ImageCleanupAdvancedSettings.IsDefault)
                {
                    cleanupAdvSettings = barcodeSettings.ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
                }

                var imgMod = new AbbyyImageModifier();
                OcrEngineAbbyySettings ocrEngineSettings = ocrSettings?.RecognitionEngineSettings as OcrEngineAbbyySettings;
                BarcodeEngineAbbyySettings barcodeEngineSettings = barcodeSettings?.RecognitionEngineSettings as BarcodeEngineAbbyySettings;

                // A result container is created only for the recognition types that are active.
                // The engine receives null for the others.
                var ocrResult = (ocrSettings == null ? null : new OcrResult
                {
                    ProfileId = ocrSettings.Id,
                    ResultType = RecogResultTypes.Ocr
                });

                var barsResult = (barcodeSettings == null ? null : new OcrResult
                {
                    ProfileId = barcodeSettings.Id,
                    ResultType = RecogResultTypes.Barcode
                });

                // The barcode engine's predefined profile is loaded only when barcode engine
                // settings exist.
                if (barcodeEngineSettings != null)
                {
                    engine.LoadPredefinedProfile((barcodeSettings.RecognitionEngineSettings as BarcodeEngineAbbyySettings).AbbyyProfile.ToString());
                }

                PrepareImageMode prepareImageMode = engine.CreatePrepareImageMode();
                // When no cleanup settings could be obtained, a basic set is used: orientation
                // optional, resolution unchanged, no deskew, garbage removal on Auto.
                if (cleanupAdvSettings == null)
                {
                    cleanupAdvSettings = new CleanupAdvancedSettings
                    {
                        CorrectOrientation = CEActImageCleanup.Settings.AdvancedCleanupOrientation.Optional,
                        CorrectResolution = CEActImageCleanup.Settings.ResolutionCorrection.DontCorrect,
                        DeskewImage = false,
                        RemoveGarbage = CEActImageCleanup.Settings.RemoveGarbage.Auto
                    };
                }
                imgMod.GeneratePrepareImageModeParams(prepareImageMode, cleanupAdvSettings, true);

                // Defaults to true. The OCR settings decide when present, otherwise the barcode
                // settings do.
                var writeDeskewedCoordinates = true;
                if (ocrSettings != null)
                {
                    writeDeskewedCoordinates = ocrSettings.WriteDeskewedCoordinates;
                }
                else if (barcodeSettings != null)
                {
                    writeDeskewedCoordinates = barcodeSettings.WriteDeskewedCoordinates;
                }


                // Copies the export options into the structure the OCR engine takes. It stays null
                // when PDF export is off.
                AbbyyPdfExportSettings pdfExportSet = null;
                if (pdfExportFormatAbbyySettings != null)
                {
                    pdfExportSet = new AbbyyPdfExportSettings
                    {
                        ColorMode = pdfExportFormatAbbyySettings.ColorModeAbbyy,
                        MRCMode = pdfExportFormatAbbyySettings.MrcModeAbbyy,
                        ExportMode = pdfExportFormatAbbyySettings.ExportModeAbbyy,
                        Scenario = pdfExportFormatAbbyySettings.ScenarioAbbyy,
                        ScenarioLargeImage = pdfExportFormatAbbyySettings.ScenarioAbbyyLargeImage,
                        PdfCompliance = pdfExportFormatAbbyySettings.PdfComplianceFormatAbbyy,
                        JpegQuality = pdfExportFormatAbbyySettings.JpegQuality,
                        JpegQualityLargeImage = pdfExportFormatAbbyySettings.JpegQualityLargeImage,
                        Resolution = pdfExportFormatAbbyySettings.Resolution,
                        ResolutionLargeImage = pdfExportFormatAbbyySettings.ResolutionLargeImage,
                        ColorPictureFormat = pdfExportFormatAbbyySettings.ColorPictureFormatAbbyy,
                        ColorPictureFormatLargeImage = pdfExportFormatAbbyySettings.ColorPictureFormatAbbyyLargeImage,
                        BwPictureFormat = pdfExportFormatAbbyySettings.BwPictureFormatAbbyy,
                        BwPictureFormatLargeImage = pdfExportFormatAbbyySettings.BwPictureFormatAbbyyLargeImage,
                        PreventTextPdfRegeneration = pdfExportFormatAbbyySettings.PreventTextPdfRegeneration,
                        IsForcePdfRegenerationOnGenerated = pdfExportFormatAbbyySettings.IsForcePdfRegenerationOnGenerated,
                        IsAlternativeExport = pdfExportFormatAbbyySettings.IsAlternativeExport,
                        IsAlternativeLargeImage = pdfExportFormatAbbyySettings.IsAlternativeLargeImage,
                        IsPdfUACompliance = pdfExportFormatAbbyySettings.IsPdfUACompliance
                    };
                }

                // Same medium lookup as the zone path. Its index picks out the extraction
                // alternatives that belong to this image.
                medium = imageFile.Document.Media.FirstOrDefault(p => p.FileName == imageFile.FilePath) ?? imageFile.Document.Media.First(p => Path.GetFileNameWithoutExtension(p.FileName).StartsWith(Path.GetFileNameWithoutExtension(imageFile.FilePath), StringComparison.InvariantCultureIgnoreCase));
                int mediumIndex = imageFile.Document.Media.IndexOf(medium);
                List<OcrLine> offsetLines = null;
                int removalColor = 0;
                // With zone removal active, the lines of extraction alternatives on this medium
                // are collected for fields marked for zone removal or whose name starts with wl_,
                // ignoring case. Lines covering the full page, that is left 0, right 100, top 0
                // and bottom 100, are skipped. The collected lines go to the engine along with the
                // removal color.
                if (RecogSettings.ZoneRemovalSettings != null && !RecogSettings.ZoneRemovalSettings.IsDefault)
                {
                    CEActZoneRemoval.Settings.ZoneRemovalSettings zoneRemSettings = RecogSettings.ZoneRemovalSettings as CEActZoneRemoval.Settings.ZoneRemovalSettings;
                    offsetLines = new List<OcrLine>();
                    removalColor = zoneRemSettings.AbbyyRemovalColor;
                    var fields = imageFile.Document.ExtractionResults.Results.Where(
                        p => p.Alternatives.Any());
                    foreach (var field in fields)
                    {
                        if (zoneRemSettings.DocumentFields.FirstOrDefault(p =>
                                p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase) &&
                                p.IsRemoveZones) != null || field.ExtractionField.Name.ToLower().StartsWith("wl_"))
                        {
                            foreach (var data in field.Alternatives.Where(p =>
                                         p.MediaIndex == mediumIndex && p.Line != null &&
                                         (p.Line.Left != 0 || p.Line.Right != 100 || p.Line.Top != 0 ||
                                          p.Line.Bottom != 100)))
                            {
                                offsetLines.Add(data.Line);
                            }
                        }
                    }
                }
                // On success the counts from the engine are returned at once, which leaves the
                // loop.
                var ocrEngine = new OcrEngineAbbyy(Progress, 0, CancellationToken.None);
                (licensedCount, unLicensedCount) = ocrEngine.ProcessDocument(imageFile.FilePath, writeDeskewedCoordinates, pdfExportSet, medium, null, imgMod, ocrSettings, barcodeSettings, cleanupAdvSettings, ocrEngineSettings, barcodeEngineSettings, null, ocrResult, barsResult, engine, true, offsetLines, removalColor, RecogSettings.MaxCpuUsage, RecogSettings.MaxMemUsage);
                retryCount = retryLimit;
                return (licensedCount, unLicensedCount);

            }
            catch (Exception e)
            {
                // Works out whether the engine must be restarted. The flag is then handed to
                // ReleaseEngine in the finally block.
                shouldRestartEngine = ShouldRestartEngine(e);
                if (shouldRestartEngine)
                {
                    Progress.Report(new ProgressMessage("Error ProcessImageFile (Restarting engine): " + e.Message, 0, ProgressTypes.Error));
                    imageFile.FailedRunsCount++;
                    if (imageFile.FailedRunsCount > 1)
                    {
                        // On a second restart-class failure of the same file, ignoreErrorDocuments
                        // decides between marking the document as Error with the message as its
                        // note and ending the loop, or rethrowing to DoWork.
                        if (ignoreErrorDocuments)
                        {
                            imageFile.Document.DocumentState.State = DocumentState.DocumentStates.Error;
                            imageFile.Document.DocumentState.Note = e.Message;
                            Progress.Report(new ProgressMessage("Error processing file: " + (medium?.FileName ?? imageFile.FilePath) + ". Document will be ignored from further processing. Message: " + e.Message, 0, ProgressTypes.Error));
                            retryCount = retryLimit;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                else if (retryCount < retryLimit - 1)
                {
                    // For an ordinary error with attempts left, the license key is set again on
                    // the same engine and the thread waits 2 seconds before the next attempt.
                    AbbyyEngine.SetEngineLicenseKey(engine);
                    Progress.Report(new ProgressMessage($"Error processing file: {medium?.FileName ?? imageFile.FilePath}. Retrying in 2 seconds (Attempt {retryCount}) Message: {e.Message}", 0, ProgressTypes.Error));
                    Thread.Sleep(2000); // Wait before retrying
                    retryCount++;
                }
                else if (ignoreErrorDocuments)
                {
                    imageFile.Document.DocumentState.State = DocumentState.DocumentStates.Error;
                    imageFile.Document.DocumentState.Note = e.Message;
                    Progress.Report(new ProgressMessage("Error processing file: " + (medium?.FileName ?? imageFile.FilePath) + ". Document will be ignored from further processing. Message: " + e.Message, 0, ProgressTypes.Error));
                    retryCount = retryLimit;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // The engine goes back to the pool after every attempt, successful or not, flagged
                // for restart when the last caught error asked for it.
                Progress.Report(new ProgressMessage("Starting enginesPool.ReleaseEngine", 0, ProgressTypes.Info));
                enginesPool.ReleaseEngine(engine, shouldRestartEngine);
                Progress.Report(new ProgressMessage("Finished enginesPool.ReleaseEngine", 0, ProgressTypes.Info));
            }
        }


        // Reached only when an error path set retryCount to the limit. The counts were never
        // assigned, so the result is (0, 0).
        return (licensedCount, unLicensedCount);
    }

    /// <summary>
    /// Engine progress callback: setting cancel from IsCancelled stops a running document operation
    /// once Cancel has been called.
    /// </summary>
    private void FrDocument_OnProgress(FRDocument Sender, int Percentage, ref bool cancel)
    {
        cancel = IsCancelled();
    }

    /// <summary>
    /// Returns true for the two COM error codes below and for OutOfMemoryException, which callers
    /// treat as a sign the engine instance must be replaced. Every other exception returns false
    /// and follows the ordinary retry or rethrow path.
    /// </summary>
    private static bool ShouldRestartEngine(Exception exception)
    {
        if (exception is COMException comEx)
        {
            // RPC server unavailable
            var errorCode = (uint) comEx.ErrorCode;
            if (errorCode == 0x800706BA)
            {
                return true;
            }
            // RPC server fault
            if (errorCode == 0x80010105)
            {
                return true;
            }
        }

        if (exception is OutOfMemoryException)
        {
            return true;
        }

        return false;
    }
}
