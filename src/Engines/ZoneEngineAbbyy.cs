/*
 * Runs FREngine zone recognition on scanned documents. GetRegistrationPointPosition recognizes a
 * single percentage-based zone on the first page of one image file and returns the first word
 * matching a pattern, plus the zone text. PerformZoneRecog loads every document's images into one
 * engine document. It first recognizes registration zones to find anchor words, then shifts each
 * data zone by the offset of the nearest anchor found on that page. It recognizes text and
 * checkmark zones, records signature zones, and fills each field's Results with one list per
 * searchable page. Both methods share the static frDocument: the first reuses it across calls on
 * the same file, and the second closes, releases and clears it when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FREngine;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRouting.Settings;
using CEActImageCleanup.Settings;
using CECommon;
using CEActRecognition.Settings;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using CECommon.Settings;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Zone-level recognition engine built on the shared AbbyyEngine loader; the loaded engine
    /// document lives in static fields, so every instance uses the same one.
    /// </summary>
    public class ZoneEngineAbbyy : RecognitionEngine
    {
        /// <summary>
        /// Used to cache the opened document. 
        /// </summary>
        public static FRDocument? frDocument = null;
        /// <summary>
        /// Used to cache source file that belongs to cached document
        /// </summary>
        private static String? currSrcFile = null;

        /// <summary>
        /// Passes progress reporting, process id and cancellation straight to the base engine; no
        /// extra state is set up.
        /// </summary>
        public ZoneEngineAbbyy(IProgress<ProgressMessage>? progress, Int32 processId, CancellationToken ct)
            : base(progress, processId, ct)
        {
        }

        /// <inheritdoc />
        public override OcrResult PerformRecog(MemoryStream stream, BaseRecognitionSettings recogSettings, Region region)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the position of the first word matching the field pattern inside the field zone of srcFile, and the recognized text of the zone
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        public (RegionF?, String?) GetRegistrationPointPosition(String srcFile, IZoneLocatorRegField field)
        {
            // Exceptions from the engine, settings casts or regex are rethrown unchanged.
            try
            {
                // Precondition: field.OcrZoneSettings must be an OcrZoneSettings. Otherwise this
                // cast yields null and the dereference further down throws.
                var ocrSettings = field.OcrZoneSettings as OcrZoneSettings;
                StringBuilder sb = new StringBuilder();
                // The profile is loaded on every call, before any recognition parameters are set
                // on the block below.
                AbbyyEngine.EngineLoader.Engine.LoadPredefinedProfile("FieldLevelRecognition");

                // Use cached frDocument if available and the source file hasn't changed
                if (frDocument is null || frDocument?.Pages.Count == 0 || currSrcFile?.Equals(srcFile) == false)
                {
                    // Close previous document if it exists
                    if (frDocument != null)
                    {
                        // The cached document belongs to another file or has no pages, so it is
                        // closed before a new one replaces it.
                        frDocument.Close();
                    }

                    // Create new document
                    var pim = AbbyyEngine.EngineLoader.Engine.CreatePrepareImageMode();
                    // Deskew, resolution correction and cropping are all turned off here. The
                    // percentages in field.Region are therefore applied to a page that image
                    // preparation has not rotated, rescaled or cropped.
                    var imageModifier = new AbbyyImageModifier();
                    imageModifier.GeneratePrepareImageModeParams(pim, new CleanupAdvancedSettings()
                    {
                        DeskewImage = false,
                        CorrectResolution = ResolutionCorrection.DontCorrect,
                        CropImage = false,
                    }, false);
                    // The new document is cached together with srcFile. A later call with the same
                    // path and a page present skips reloading.
                    frDocument = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
                    frDocument.AddImageFile(srcFile, pim, null);
                    currSrcFile = srcFile;
                }

                // The zone is converted from page percentages to pixels of page 0. For example,
                // LocX 10 and Width 20 on a 2000-pixel-wide page give left 200 and right 600.
                var region = AbbyyEngine.EngineLoader.Engine.CreateRegion();
                var layout = frDocument.Pages[0].Layout;
                // The cached document can still carry blocks from an earlier call, so all blocks
                // are removed. Only the zone added below is then recognized.
                layout.Blocks.DeleteAll();
                region.AddRect((int)(field.Region.LocX * layout.Width / 100), (int)(field.Region.LocY * layout.Height / 100),
                    (int)((field.Region.LocX + field.Region.Width) * layout.Width / 100), (int)((field.Region.LocY + field.Region.Height) * layout.Height / 100));

                // The block takes the field name, and text type is plain printed text.
                var textBlock = layout.Blocks.AddNew(BlockTypeEnum.BT_Text, region).GetAsTextBlock();
                textBlock.Name = field.Name;
                textBlock.RecognizerParams.TextTypes = (int)TextTypeEnum.TT_Normal;
                textBlock.RecognizerParams.FieldMarkingType = ocrSettings!.FieldMarkingType;
                ITextLanguage? language = null;
                // With no dictionary configured, both arguments are null and the project id falls
                // back to Guid.Empty.
                String? dictionaryLocalPath = ProjectsCollection.ParseRelativePath(ocrSettings.Dictionary?.ConnectionString, ocrSettings.Dictionary?.ProjectId ?? Guid.Empty);
                // With configured languages, a compound language is built and the dictionary is
                // layered on top. Without them, GenerateDictionary is given null and builds the
                // language from the dictionary alone.
                if (ocrSettings.Languages.Any())
                {
                    AbbyyEngine.GenerateLanguages(ocrSettings.Languages, out var languageDB, out var finalLanguage, AbbyyEngine.EngineLoader.Engine);
                    language = languageDB.CreateCompoundTextLanguage(finalLanguage);
                    language = AbbyyEngine.GenerateDictionary(dictionaryLocalPath, language, ocrSettings.AllowWordsFromDictionaryOnly, AbbyyEngine.EngineLoader.Engine);
                }
                else
                {
                    language = AbbyyEngine.GenerateDictionary(dictionaryLocalPath, null, ocrSettings.AllowWordsFromDictionaryOnly, AbbyyEngine.EngineLoader.Engine);
                }
                // When no language comes back, the block keeps whatever language the loaded
                // profile supplies.
                if (language != null)
                {
                    textBlock.RecognizerParams.TextLanguage = language;
                }
                textBlock = null;

                // Perform OCR on document
                frDocument.Recognize(null, null);

                // Stays null until a word matches, so only the first matching word in reading
                // order sets the position.
                RegionF? pos = null;

                // Process textual blocks
                var blocks = layout.Blocks;
                // Walks every text block, paragraph and word. Each word's text is appended with no
                // separator, and each paragraph ends with a line break: words "INV" and "123" in
                // one paragraph give "INV123" and a newline.
                for (int i = 0; i < blocks.Count; i++)
                {
                    if (blocks[i].Type == BlockTypeEnum.BT_Text)
                    {
                        IText blockText = blocks[i].GetAsTextBlock().Text;
                        for (int j = 0; j < blockText.Paragraphs.Count; j++)
                        {
                            IParagraph p = blockText.Paragraphs.Item(j);
                            for (int k = 0; k < p.Words.Count; k++)
                            {
                                IWord w = p.Words[k];
                                sb.Append(w.Text);
                                // The pattern is unanchored here, so it may match anywhere in a
                                // word. The position is a page percentage: a word whose left edge
                                // is at 500 on a 2000-pixel page gives LocX 25.
                                if (pos == null && Regex.IsMatch(w.Text, field.Pattern))
                                {
                                    pos = new RegionF
                                    {
                                        LocX = w.Region.BoundingRectangle.Left * 100f / layout.Width,
                                        LocY = w.Region.BoundingRectangle.Top * 100f / layout.Height
                                    };
                                }
                            }
                            sb.AppendLine();
                        }
                        blockText = null;
                    }
                }
                blocks = null;

                layout = null;
                region = null;

                // Returns a null position when no word matched; the text holds whatever was
                // recognized in the zone, possibly empty.
                return (pos, sb.ToString());
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Performs the zone recognition of the given fields on the documents
        /// </summary>
        /// <param name="docs"></param>
        /// <param name="fields"></param>
        /// <param name="regFields"></param>
        /// <param name="docProcess"></param>
        /// <param name="cleanupSettings"></param>
        /// <param name="locRegion"></param>
        /// <param name="valExportQuality"></param>
        public void PerformZoneRecog(List<WorkflowDocument> docs, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, IDocumentProcess? docProcess, CleanupAdvancedSettings? cleanupSettings, Region locRegion, ValidationExportQualities valExportQuality)
        {
            // Every engine call below goes through this single shared engine instance.
            var engine = AbbyyEngine.EngineLoader.Engine;
            var imageModifier = new AbbyyImageModifier();
            // One image path per document, in list order. Document i's pages later start at
            // startIndexes[i] in the combined engine document.
            var imageFiles = docs.Select(p => p.StoredFullName).ToList();
            engine.LoadPredefinedProfile("FieldLevelRecognition");
            // Filled by CreateFRDocumentFromImages with 0 followed by the running page count after
            // each file. Documents of 3 and 2 pages give [0, 3, 5].
            List<int> startIndexes = new List<int>();
            // Any document cached by GetRegistrationPointPosition is closed, because this method
            // builds its own combined document and replaces the static reference.
            if (frDocument != null)
            {
                frDocument.Close();
            }
            try
            {

                // Create new document for the source file; the validation thumbnails need the preview images.
                var pim = engine.CreatePrepareImageMode();
                // Preview images are needed later for the validation thumbnails (PreviewImage), so
                // they are created only when an export quality is requested.
                pim.CreatePreview = valExportQuality != ValidationExportQualities.None;
                //Issue #10025, added prepareImageMode with cleanup params for zone extraction.
                if (cleanupSettings != null && !cleanupSettings.IsDefault)
                {
                    // Non-default cleanup settings are turned into image preparation parameters,
                    // then optional geometric correction and image modifications run on the loaded
                    // pages.
                    imageModifier.GeneratePrepareImageModeParams(pim, cleanupSettings, addDeskewScoreMetadata: false);
                    var documentProcessing = engine.CreateDocumentProcessingParams();
                    frDocument = CreateFRDocumentFromImages(imageFiles, pim, startIndexes);
                    // The distortion flag is tested once per page; when it is off, the loop does
                    // nothing.
                    for (int i = 0; i < frDocument.Pages.Count; i++)
                    {
                        if (cleanupSettings.CorrectGeometricalDistortions)
                        {
                            frDocument.Pages[i].CorrectGeometricalDistortions(null);
                        }
                    }
                    if (cleanupSettings.RequiresImageModifications)
                    {
                        imageModifier.PerformImageModification(frDocument, cleanupSettings);
                    }
                }
                else
                {
                    // Default or missing cleanup settings load the images with only the preview
                    // flag set.
                    frDocument = CreateFRDocumentFromImages(imageFiles, pim, startIndexes);
                }
                // In the Designer, the first page is written next to the first source file with a
                // "_cleaned" suffix. For example, scan.tif becomes scan_cleaned.tif.
                if(Global.ExecutingAssembly == ExecutingAssembly.Designer)
                {
                    // Extension without the dot, upper-cased: ".tif" gives "TIF", which selects
                    // IFF_Tiff_Jpeg, while "PNG" selects a PNG and JPG/JPEG select JPEG.
                    String type = Path.GetExtension(imageFiles[0]).Replace(".", "").ToUpper();
                    var path = Path.Combine(Path.GetDirectoryName(imageFiles[0]), Path.GetFileNameWithoutExtension(imageFiles[0]) + "_cleaned" + Path.GetExtension(imageFiles[0]));
                    if (type.Equals("PNG") || type.Equals("JPEG") || type.Equals("JPG") || type.Equals("TIF") || type.Equals("TIFF"))
                    {
                        frDocument.Pages[0].ImageDocument.ColorImage.WriteToFile(path, type.Equals("PNG") ? ImageFileFormatEnum.IFF_RGB_PNG : type.StartsWith("TIF") ? ImageFileFormatEnum.IFF_Tiff_Jpeg : ImageFileFormatEnum.IFF_JPEG, null, null);
                    }
                    // A PDF source is exported as a JPEG named with ".jpeg" added to the
                    // "_cleaned.pdf" path, shrunk so neither side exceeds 1500 pixels.
                    if (type.Equals("PDF"))
                    {

                        var page = frDocument.Pages[0];
                        var imageModification = engine.CreateImageModification();
                        page.Layout.Clean();
                        // The ratio is set by the wider side first, then lowered if the height
                        // needs more. A 3000 by 2000 page gives 0.5, then min(0.75, 0.5) stays
                        // 0.5. A ratio of 1 or more drops the modification, so the image is
                        // written unscaled.
                        if (page.Layout.Width > 1500) imageModification.StretchRatio = 1500f / page.Layout.Width;
                        if (page.Layout.Height > 1500) imageModification.StretchRatio = Math.Min(1500f / page.Layout.Height, imageModification.StretchRatio);
                        if (imageModification.StretchRatio >= 1)
                        {
                            imageModification = null;
                        }
                        page.ImageDocument.ColorImage.WriteToFile(path + ".jpeg", ImageFileFormatEnum.IFF_JPEG, imageModification, null);
                    }

                }
                // Page count across all documents together; width and height are indexed by this
                // global page index.
                Int32 pagesCount = frDocument.Pages.Count;
                var width = new float[pagesCount];
                var height = new float[pagesCount];
                List<int> searchablePages = new List<int>();
                // For each document, the generator is given the searchable-page setting and that
                // document's page count, then each returned number is shifted by one and offset by
                // the document's start page. If it returns 1 and 3 for a first document of 3
                // pages, global pages 0 and 2 are searched.
                for (int i = 1; i < startIndexes.Count; i++)
                {
                    foreach (var page in ProcessPagesGenerator.GenerateProcessPages(locRegion.SearchablePages, startIndexes[i] - startIndexes[i - 1], 1))
                    {
                        searchablePages.Add(page - 1 + startIndexes[i - 1]);
                    }
                }
                // Only the searchable pages are passed to RecognizePages, in the order of
                // searchablePages.
                var pagesToProcess = engine.CreateIntsCollection();
                for (int i = 0; i < searchablePages.Count; i++)
                {
                    pagesToProcess.Add(searchablePages[i]);
                }
                
                if (docProcess != null)
                {
                    // The licence is updated with the number of searchable pages, passed as both
                    // arguments.
                    docProcess.UpdateAnonLicense(searchablePages.Count, searchablePages.Count);
                }

               
                // Position of the current page inside its own document, and the document it
                // belongs to; both are recomputed as pages are visited in order.
                int docPageIndex = 0;
                int docIndex = 0;

                //2025-08-25 Running in separate loop to avoid bug, where 2 zones having the same name.
                if(regFields.Any())
                {
                    // First pass: one text block per registration field on every searchable page.
                    // All of them are recognized together afterwards, before any data zone is
                    // placed.
                    for (int page = 0; page < pagesCount; page++)
                    {
                        if (searchablePages.Contains(page))
                        {
                            var layout = frDocument.Pages[page].Layout;
                            width[page] = layout.Width;
                            height[page] = layout.Height;
                            // Loading leaves layout blocks on the page; removing them leaves only
                            // the registration zones added here to be recognized.
                            layout.Blocks.DeleteAll();

                            foreach (var field in regFields)
                            {
                                // Results are cleared before recognition runs, so repeating this
                                // on later pages removes nothing new.
                                field.Results.Clear();
                                var rgn = engine.CreateRegion();
                                // Percentages to pixels with this page's size. LocY 5 and Height
                                // 10 on a 3000-pixel-high page give top 150 and bottom 450.
                                rgn.AddRect((int)(field.Region.LocX * width[page] / 100), (int)(field.Region.LocY * height[page] / 100),
                                    (int)((field.Region.LocX + field.Region.Width) * width[page] / 100), (int)((field.Region.LocY + field.Region.Height) * height[page] / 100));

                                var textBlock = layout.Blocks.AddNew(BlockTypeEnum.BT_Text, rgn).GetAsTextBlock();
                                textBlock.Name = field.Name;
                                textBlock.RecognizerParams.TextTypes = (int)TextTypeEnum.TT_Normal;
                                var ocrSettings = field.OcrZoneSettings as OcrZoneSettings;
                                // Same precondition as above: OcrZoneSettings must be an
                                // OcrZoneSettings, or this line throws.
                                textBlock.RecognizerParams.FieldMarkingType = ocrSettings!.FieldMarkingType;
                                ITextLanguage? language = null;
                                String? dictionaryLocalPath = ProjectsCollection.ParseRelativePath(ocrSettings.Dictionary?.ConnectionString, ocrSettings.Dictionary?.ProjectId ?? Guid.Empty);
                                if (ocrSettings.Languages.Any())
                                {
                                    AbbyyEngine.GenerateLanguages(ocrSettings.Languages, out var languageDB, out var finalLanguage, engine);
                                    language = languageDB.CreateCompoundTextLanguage(finalLanguage);
                                    language = AbbyyEngine.GenerateDictionary(dictionaryLocalPath, language, ocrSettings.AllowWordsFromDictionaryOnly, engine);
                                }
                                else
                                {
                                    language = AbbyyEngine.GenerateDictionary(dictionaryLocalPath, null, ocrSettings.AllowWordsFromDictionaryOnly, engine);
                                }
                                if (language != null)
                                {
                                    textBlock.RecognizerParams.TextLanguage = language;
                                }
                                textBlock = null;
                            }
                            layout = null;
                        }
                    }

                    // Recognizes all registration blocks on all searchable pages in one engine
                    // call.
                    frDocument.RecognizePages(pagesToProcess, null, null);


                    // Collects anchor hits. Each recognized text block adds one result list to its
                    // field, so Results[n] belongs to the n-th searchable page visited.
                    for (int page = 0; page < pagesCount; page++)
                    {
                        if (searchablePages.Contains(page))
                        {
                            while (page >= startIndexes[docIndex + 1]) docIndex++;
                            // The loop above leaves startIndexes[docIndex] <= page <
                            // startIndexes[docIndex + 1]. With [0, 3, 5], global page 4 gives
                            // docIndex 1 and docPageIndex 1.
                            docPageIndex = page - startIndexes[docIndex];
                            var blocks = frDocument.Pages[page].Layout.Blocks;
                            for (int i = 0; i < blocks.Count; i++)
                            {
                                IBlock block = blocks[i];
                                if (block.Type == BlockTypeEnum.BT_Text)
                                {
                                    IText blockText = block.GetAsTextBlock().Text;
                                    // The block is matched to its field by name. When two
                                    // registration fields share a name, both blocks map to the
                                    // first one.
                                    var field = regFields.First(p => p.Name.Equals(block.Name));
                                    field.Results.Add(new List<IAlternative>());
                                    for (int j = 0; j < blockText.Paragraphs.Count; j++)
                                    {
                                        var words = blockText.Paragraphs.Item(j).Words;
                                        for (int k = 0; k < words.Count; k++)
                                        {
                                            var word = words[k];
                                            //Regex takes over 80% of execution time. Issue #10069
                                            if (Regex.IsMatch(word.Text, "^" + field.Pattern))
                                            {
                                                // The match is anchored at the word start: pattern
                                                // "INV" matches "INV123" but not "XINV". The word
                                                // box is stored as fractions of page size (0 to 1),
                                                // so left 500 on a 2000-pixel page gives 0.25.
                                                var ocrWord = new OcrWord
                                                {
                                                    Text = word.Text,
                                                    PageIndex = docPageIndex,
                                                    Height = word.Region.BoundingRectangle.Height / height[page],
                                                    Width = word.Region.BoundingRectangle.Width / width[page],
                                                    Left = word.Region.BoundingRectangle.Left / width[page],
                                                    Top = word.Region.BoundingRectangle.Top / height[page],
                                                };
                                                // The offset is the pixel distance from the field's
                                                // expected position (PositionX and PositionY as page
                                                // percentages) to the found word. It is later added
                                                // to data zones anchored to this field.
                                                field.Results.Last().Add(new Alternative
                                                {
                                                    Confidence = 100,
                                                    Value = ocrWord.Text,
                                                    OffsetX = (int)(word.Region.BoundingRectangle.Left - field.PositionX / 100 * width[page]),
                                                    OffsetY = (int)(word.Region.BoundingRectangle.Top - field.PositionY / 100 * height[page]),
                                                    Line = new OcrLine
                                                    {
                                                        PageIndex = docPageIndex,
                                                        Words = new List<OcrWord>
                                                        {
                                                            ocrWord
                                                        }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Counters are reset for the data-zone pass, which visits the pages again from the
                // start.
                docPageIndex = 0;
                docIndex = 0;
                // One list of signature regions per global page. It stays empty for pages that are
                // not searched, and its order follows fields.
                var regions = new List<List<IRegion>>();
                for (int page = 0; page < pagesCount; page++)
                {
                    regions.Add(new List<IRegion>());
                    if (searchablePages.Contains(page))
                    {
                        while (page >= startIndexes[docIndex + 1]) docIndex++;
                        docPageIndex = page - startIndexes[docIndex];
                        var layout = frDocument.Pages[page].Layout;
                        var blocks = layout.Blocks;
                        width[page] = layout.Width;
                        height[page] = layout.Height;
                        // The registration blocks are removed after their results were copied, so
                        // the second recognition sees only data zones.
                        blocks.DeleteAll();
                        foreach (var sField in fields)
                        {
                            // Results are looked up by the page's position in searchablePages.
                            // This equals the order results were added only while that list is
                            // ascending. The first registration field with a hit seeds the nearest
                            // search; if none has a hit it is null and the offsets become 0.
                            IZoneLocatorRegField? nearestRegField = regFields.FirstOrDefault(q => q.Results[searchablePages.IndexOf(page)].Any());
                            // Picks the registration field closest to the data zone's top-left
                            // corner by the sum of x and y distances, in percent. A zone at (10,
                            // 10), with A at (12, 40) (distance 32) and B at (30, 12) (distance
                            // 22), picks B. Ties keep the earlier field.
                            foreach (var regField in regFields.Where(q => q.Results[searchablePages.IndexOf(page)].Any()))
                            {
                                if (Math.Abs(regField.PositionX - sField.Region.LocX) + Math.Abs(regField.PositionY - sField.Region.LocY) < Math.Abs(nearestRegField!.PositionX - sField.Region.LocX) + Math.Abs(nearestRegField!.PositionY - sField.Region.LocY))
                                {
                                    nearestRegField = regField;
                                }
                            }

                            // The pixel offset comes from the nearest field's first hit on this
                            // page, or 0 when no anchor was found.
                            var offsetX = nearestRegField != null && nearestRegField.Results[searchablePages.IndexOf(page)].Any() ? nearestRegField.Results[searchablePages.IndexOf(page)].First().OffsetX : 0;
                            var offsetY = nearestRegField != null && nearestRegField.Results[searchablePages.IndexOf(page)].Any() ? nearestRegField.Results[searchablePages.IndexOf(page)].First().OffsetY : 0;
                            // One offset per searchable page is appended for every field,
                            // including signatures and groups. The result pass reads them back by
                            // prevPageIndexWithValue.
                            sField.OffsetsX.Add(offsetX);
                            sField.OffsetsY.Add(offsetY);
                            // Clearing runs before any data result is added, since recognition of
                            // these zones happens after this loop.
                            sField.Results.Clear();
                            var region = engine.CreateRegion();
                            // Zone in pixels, shifted by the anchor offset. LocX 10 on a
                            // 2000-pixel page gives 200; with offsetX 60 the left edge becomes
                            // 260.
                            region.AddRect((int)(sField.Region.LocX * width[page] / 100) + offsetX, (int)(sField.Region.LocY * height[page] / 100) + offsetY,
                                (int)((sField.Region.LocX + sField.Region.Width) * width[page] / 100) + offsetX, (int)((sField.Region.LocY + sField.Region.Height) * height[page] / 100) + offsetY);
                            switch (sField.Type)
                            {
                                // Signatures get no engine block. Only their region is kept, and
                                // it is reported later without recognition.
                                case ZoneLocatorFieldTypes.Signature:
                                    regions[page].Add(region);
                                    break;
                                case ZoneLocatorFieldTypes.Omr:
                                    var checkmarkBlock = blocks.AddNew(BlockTypeEnum.BT_Checkmark, region, 0).GetAsCheckmarkBlock();
                                    checkmarkBlock.Name = sField.Name;
                                    checkmarkBlock.CheckmarkType = ((sField as IZoneLocatorOmrField)!.OmrSettings as OmrSettings)!.CheckmarkType;
                                    // The checkmark block takes its checkmark type from the
                                    // field's OmrSettings, and engine correction is turned off.
                                    checkmarkBlock.IsCorrectionEnabled = false;
                                    break;
                                case ZoneLocatorFieldTypes.Text:
                                    var textBlock = blocks.AddNew(BlockTypeEnum.BT_Text, region, 0).GetAsTextBlock();
                                    textBlock.Name = sField.Name;
                                    // Custom OCR settings force one line per block and the
                                    // configured field marking type.
                                    if (!(sField as IZoneLocatorTextField)!.OcrZoneSettings.IsDefault)
                                    {
                                        var ocrSettings = (sField as IZoneLocatorTextField)!.OcrZoneSettings as OcrZoneSettings;
                                        textBlock.RecognizerParams.OneLinePerBlock = true;
                                        textBlock.RecognizerParams.FieldMarkingType = ocrSettings!.FieldMarkingType;
                                        var zoneSettings = (sField as IZoneLocatorTextField)!.OcrZoneSettings as OcrZoneSettings;
                                        ITextLanguage? language = null;
                                        // If either a pattern or a character set is configured, a
                                        // non-natural language is built from the character set.
                                        // Only words matching the pattern's regular-expression
                                        // dictionary are then allowed.
                                        if (!(String.IsNullOrWhiteSpace(ocrSettings.Pattern) && String.IsNullOrWhiteSpace(ocrSettings.CharSet)))
                                        {
                                            language = engine.CreateLanguageDatabase().CreateTextLanguage();
                                            IBaseLanguage baseLanguage = language.BaseLanguages.AddNew();
                                            baseLanguage.set_LetterSet(BaseLanguageLetterSetEnum.BLLS_Alphabet, ocrSettings.CharSet);
                                            baseLanguage.IsNaturalLanguage = false;
                                            baseLanguage.AllowWordsFromDictionaryOnly = true;
                                            var regex = baseLanguage.DictionaryDescriptions.AddNew(DictionaryTypeEnum.DT_RegularExpression).GetAsRegExpDictionaryDescription();
                                            regex.SetText(ocrSettings.Pattern);
                                        }
                                        else
                                        {
                                            // Otherwise the configured languages and dictionary
                                            // are used, as in the registration pass; new Guid() is
                                            // the same as Guid.Empty.
                                            String? dictionaryLocalPath = ProjectsCollection.ParseRelativePath(zoneSettings?.Dictionary?.ConnectionString, zoneSettings?.Dictionary?.ProjectId ?? new Guid());
                                            if (zoneSettings != null && zoneSettings.Languages.Any())
                                            {
                                                AbbyyEngine.GenerateLanguages(zoneSettings.Languages, out var languageDB, out var finalLanguage, engine);
                                                language = languageDB.CreateCompoundTextLanguage(finalLanguage);
                                                language = AbbyyEngine.GenerateDictionary(dictionaryLocalPath, language, zoneSettings.AllowWordsFromDictionaryOnly, engine);
                                            }
                                            else
                                            {
                                                language = AbbyyEngine.GenerateDictionary(dictionaryLocalPath, null, zoneSettings!.AllowWordsFromDictionaryOnly, engine);
                                            }
                                        }
                                        if (language != null)
                                        {
                                            textBlock.RecognizerParams.TextLanguage = language;
                                        }
                                    }
                                    // ICR settings are applied after the OCR branch, so for
                                    // handprinted zones they replace its marking type and
                                    // language. The cell count is also set.
                                    if (!(sField as IZoneLocatorTextField)!.IcrSettings.IsDefault)
                                    {
                                        var icrSettings = (((sField as IZoneLocatorTextField)!.IcrSettings as IcrSettings)?.RecognitionEngineSettings as IcrEngineAbbyySettings)!;
                                        textBlock.RecognizerParams.TextTypes = (int)TextTypeEnum.TT_Handprinted;
                                        textBlock.RecognizerParams.FieldMarkingType = icrSettings!.FieldMarkingType;
                                        textBlock.RecognizerParams.CellsCount = (sField as IZoneLocatorTextField)!.CellCount;
                                        var language = engine.CreateLanguageDatabase().CreateTextLanguage();
                                        var baseLanguage = language.BaseLanguages.AddNew();
                                        baseLanguage.set_LetterSet(BaseLanguageLetterSetEnum.BLLS_Alphabet, icrSettings.CharSet);
                                        baseLanguage.IsNaturalLanguage = false;
                                        baseLanguage.AllowWordsFromDictionaryOnly = true;
                                        var regex = baseLanguage.DictionaryDescriptions.AddNew(FREngine.DictionaryTypeEnum.DT_RegularExpression).GetAsRegExpDictionaryDescription();
                                        regex.SetText(icrSettings.Pattern);
                                        textBlock.RecognizerParams.TextLanguage = language;
                                    }
                                    textBlock = null;
                                    break;
                            }
                            region = null;
                        }
                        blocks = null;
                        layout = null;
                    }
                }

                // Recognizes all data zones on the searchable pages in one engine call.
                frDocument.RecognizePages(pagesToProcess, null, null);

                // One character-parameters object is reused; GetCharParams overwrites it for every
                // character read.
                var charParams = engine.CreateCharParams();
                // Signature fields in the same order as their regions were added to regions[page],
                // so index i pairs a region with its field.
                var signatureFields = fields!.Where(p => p.Type == ZoneLocatorFieldTypes.Signature).ToArray();

                docPageIndex = 0;
                docIndex = 0;
                // Counts searchable pages visited, starting at -1 so the first one is 0. It
                // indexes OffsetsX/OffsetsY and the group members' Results, which both hold one
                // entry per searchable page.
                int prevPageIndexWithValue = -1;
                for (int page = 0; page < pagesCount; page++)
                {
                    if (searchablePages.Contains(page))
                    {
                        prevPageIndexWithValue++;
                        while (page >= startIndexes[docIndex + 1]) docIndex++;
                        docPageIndex = page - startIndexes[docIndex];
                        var layout = frDocument.Pages[page].Layout;
                        for (int i = 0; i < layout.Blocks.Count; i++)
                        {
                            IBlock block = layout.Blocks[i];
                            if (block.Type == BlockTypeEnum.BT_Text)
                            {
                                IText blockText = block.GetAsTextBlock().Text;
                                // Each text block adds one result list to its field, and every
                                // paragraph in the block becomes one alternative in that list.
                                var field = fields.First(p => p.Name.Equals(block.Name))!;
                                field.Results.Add(new List<IAlternative>());
                                for (int j = 0; j < blockText.Paragraphs.Count; j++)
                                {
                                    var paragraph = blockText.Paragraphs.Item(j);
                                    var text = paragraph.Text;
                                    var ocrWord = new OcrWord
                                    {
                                        Text = text,
                                        Type = field.Name,
                                        Chars = new List<OcrChar>()
                                    };
                                    for (int k = 0; k < paragraph.Length; k++)
                                    {
                                        paragraph.GetCharParams(k, charParams);
                                        // Characters with a selected variant carry engine
                                        // confidence and a box as page fractions.
                                        if (charParams.SelectedCharacterRecognitionVariant != null)
                                        {
                                            ocrWord.Chars.Add(new OcrChar
                                            {
                                                BlockIndex = i,
                                                PageIndex = docPageIndex,
                                                Confidence = charParams.SelectedCharacterRecognitionVariant.CharConfidence,
                                                IsSuspicious = charParams.IsSuspicious,
                                                Left = charParams.Left / width[page],
                                                Top = charParams.Top / height[page],
                                                Height = (charParams.Bottom - charParams.Top) / height[page],
                                                Width = (charParams.Right - charParams.Left) / width[page],
                                                Text = charParams.SelectedCharacterRecognitionVariant.Character,
                                                CharIndex = ocrWord.Chars.Count,
                                            });
                                        }
                                        else
                                        {
                                            // A character with no selected variant becomes a space
                                            // placed right after the previous character, reusing
                                            // its top, height and width, or zeros when it is the
                                            // first.
                                            ocrWord.Chars.Add(new OcrChar
                                            {
                                                BlockIndex = i,
                                                PageIndex = docPageIndex,
                                                Confidence = 100,
                                                IsSuspicious = false,
                                                Left = ocrWord.Chars.LastOrDefault()?.Right ?? 0,
                                                Top = ocrWord.Chars.LastOrDefault()?.Top ?? 0,
                                                Height = ocrWord.Chars.LastOrDefault()?.Height ?? 0,
                                                Width = ocrWord.Chars.LastOrDefault()?.Width ?? 0,
                                                Text = " ",
                                                CharIndex = ocrWord.Chars.Count,
                                            });
                                        }
                                    }
                                    // The word box is the block's first rectangle as page
                                    // fractions, not the union of its characters.
                                    ocrWord.Height = (block.Region.get_Bottom(0) - block.Region.get_Top(0)) / height[page];
                                    ocrWord.Width = (block.Region.get_Right(0) - block.Region.get_Left(0)) / width[page];
                                    ocrWord.Left = block.Region.get_Left(0) / width[page];
                                    ocrWord.Top = block.Region.get_Top(0) / height[page];

                                    // Text alternatives always get confidence 100, with the offset
                                    // used for this field on this page.
                                    field.Results.Last().Add(new Alternative
                                    {
                                        Confidence = 100,
                                        OffsetX = field.OffsetsX[prevPageIndexWithValue],
                                        OffsetY = field.OffsetsY[prevPageIndexWithValue],
                                        Value = ocrWord.Text,
                                        Line = new OcrLine
                                        {
                                            PageIndex = docPageIndex,
                                            Words = new List<OcrWord>
                                            {
                                                ocrWord
                                            }
                                        }
                                    });
                                }
                            }
                            // The checkmark value comes from the engine state, mapped to the
                            // field's true and false return values.
                            if (block.Type == BlockTypeEnum.BT_Checkmark)
                            {
                                var checkmarkBlock = block.GetAsCheckmarkBlock();
                                var field = fields.First(p => p.Name.Equals(block.Name)) as IZoneLocatorOmrField;
                                field!.Results.Add(new List<IAlternative>());
                                var ocrWord = new OcrWord
                                {
                                    PageIndex = docPageIndex,
                                    Text = checkmarkBlock.CheckmarkState == CheckmarkCheckStateEnum.CCS_Checked ? field.ReturnValueTrue : field.ReturnValueFalse,
                                    Height = (checkmarkBlock.Region.get_Bottom(0) - checkmarkBlock.Region.get_Top(0)) / height[page],
                                    Width = (checkmarkBlock.Region.get_Right(0) - checkmarkBlock.Region.get_Left(0)) / width[page],
                                    Left = checkmarkBlock.Region.get_Left(0) / width[page],
                                    Type = field.Name,
                                    Top = checkmarkBlock.Region.get_Top(0) / height[page],
                                };
                                var omrSettings = field.OmrSettings as OmrSettings;
                                // For a checked, non-suspicious mark with MinFillPerc above 0, the
                                // fill amount decides instead. With MinFillPerc 30, AmountOfBlack
                                // 20 returns the false value and 35 returns the true value.
                                if (checkmarkBlock.CheckmarkState == CheckmarkCheckStateEnum.CCS_Checked &&
                                    !checkmarkBlock.IsSuspicious &&
                                    omrSettings!.MinFillPerc > 0)
                                {
                                    if (checkmarkBlock.AmountOfBlack >= omrSettings!.MinFillPerc)
                                    {
                                        ocrWord.Text = field.ReturnValueTrue;
                                    }
                                    else
                                    {
                                        ocrWord.Text = field.ReturnValueFalse;
                                    }
                                }
                                // A suspicious checkmark gets confidence 50 and any other gets
                                // 100; the fill amount is kept with the alternative.
                                field.Results.Last().Add(new Alternative
                                {
                                    OmrFillPerc = checkmarkBlock.AmountOfBlack,
                                    OffsetX = field.OffsetsX[prevPageIndexWithValue],
                                    OffsetY = field.OffsetsY[prevPageIndexWithValue],
                                    Confidence = checkmarkBlock.IsSuspicious ? 50 : 100,
                                    Value = ocrWord.Text,
                                    Line = new OcrLine
                                    {
                                        PageIndex = docPageIndex,
                                        Words = new List<OcrWord> { ocrWord }
                                    }
                                });
                            }
                        }

                        // Each signature field gets one result per page, holding only the zone box
                        // as page fractions and no value.
                        for (int i = 0; i < regions[page].Count; i++)
                        {
                            signatureFields[i].Results.Add(new List<IAlternative>());
                            signatureFields[i].Results.Last().Add(new Alternative
                            {
                                Line = new OcrLine
                                {
                                    PageIndex = docPageIndex,
                                    Words = new List<OcrWord> {
                                        new OcrWord
                                        {
                                            PageIndex = docPageIndex,
                                            Left = regions[page][i].get_Left(0) / width[page],
                                            Top = regions[page][i].get_Top(0) / height[page],
                                            Width = (regions[page][i].get_Right(0) - regions[page][i].get_Left(0)) / width[page],
                                            Height = (regions[page][i].get_Bottom(0) - regions[page][i].get_Top(0)) / height[page],
                                        }
                                    }
                                }
                            });
                        }

                        // Group fields are built after all zones on the page are read. They join
                        // the members' first values on this page, with the separator only between
                        // non-blank values. Members "John", "" and "Smith" with a space separator
                        // give "John Smith".
                        foreach (var field in fields.Where(p => p is IZoneLocatorGroupField)!)
                        {
                            var conValue = "";
                            foreach (var fieldId in ((IZoneLocatorGroupField)field).FieldIds)
                            {
                                var curField = fields!.First(p => p.Id.Equals(fieldId));
                                conValue += (!String.IsNullOrWhiteSpace(conValue) && !String.IsNullOrWhiteSpace(curField.Results[prevPageIndexWithValue].FirstOrDefault()?.Value) ? ((IZoneLocatorGroupField)field).ConcatSeparator : "") + curField.Results[prevPageIndexWithValue].FirstOrDefault()?.Value;
                            }
                            // The pixel offset becomes a page fraction and is added to the zone's
                            // percentage origin: an offset of 60 on a 2000-pixel page adds 0.03.
                            var xOffset = field.OffsetsX[prevPageIndexWithValue] / width[page];
                            var yOffset = field.OffsetsY[prevPageIndexWithValue] / height[page];
                            field.Results.Add(new List<IAlternative>());
                            field.Results.Last().Add(new Alternative
                            {
                                OffsetX = field.OffsetsX[prevPageIndexWithValue],
                                OffsetY = field.OffsetsY[prevPageIndexWithValue],
                                Value = conValue,
                                Line = new OcrLine
                                {
                                    PageIndex = docPageIndex,
                                    Words = new List<OcrWord>() { new OcrWord
                                    {
                                        Text = conValue,
                                        Left = field.Region.LocX / 100 + xOffset,
                                        Top = field.Region.LocY / 100 + yOffset,
                                        Width = field.Region.Width / 100,
                                        Height = field.Region.Height / 100
                                    } }
                                }
                            });
                        }
                    }
                }
                // Offsets are only needed to index within this run, so they are emptied and the
                // next call starts from zero entries.
                foreach (var field in fields)
                {
                    field.OffsetsX.Clear();
                    field.OffsetsY.Clear();
                }

                //Generate the validation export images. Apply only inside the server.
                if (valExportQuality != ValidationExportQualities.None && Global.ExecutingAssembly == ExecutingAssembly.Server)
                {
                    // Validation images are produced only on the server with a quality other than
                    // None. Quality 50 applies to the Medium and Low JPEG outputs.
                    var jpegParams = engine.CreateJpegExtendedParams();
                    jpegParams.Quality = 50;
                    docPageIndex = 0;
                    docIndex = 0;
                    foreach (var doc in docs)
                    {
                        // Every document must have exactly one medium; otherwise an exception
                        // stops the export. Old validation pages are discarded before new ones are
                        // added.
                        if (doc.Media.Count != 1) throw new Exception("Generating validation export images during zone locator extraction, requires each document to have exactly 1 medium");
                        doc.Media[0].ValidationPages.Clear();
                    }
                    for (int page = 0; page < frDocument.Pages.Count; page++)
                    {
                        // Pages are visited in order, so docIndex moves forward when the page
                        // reaches the next document's start index.
                        if (page >= startIndexes[docIndex + 1]) docIndex++;
                        docPageIndex = page - startIndexes[docIndex];
                        var medium = docs[docIndex].Media[0];
                        var dirPath = Path.GetDirectoryName(medium.FileName);
                        // Each page gets a fresh GUID in its file name beside the medium file. The
                        // full image is named by the five-digit page number within its document,
                        // for example 00007.jpg.
                        var fName = Path.GetFileNameWithoutExtension(medium.FileName) + "_vc_" + Guid.NewGuid().ToString() + "_";
                        var path = Path.Combine(dirPath!, fName);
                        var thumbnailPath = path + docPageIndex.ToString().PadLeft(5, '0') + ".jpg";
                        // Same downscaling rule as the Designer export: the larger side is limited
                        // to 1500 pixels, and no modification is applied when none is needed.
                        var imageModification = engine.CreateImageModification();
                        frDocument.Pages[page].Layout.Clean();
                        if (frDocument.Pages[page].Layout.Width > 1500) imageModification.StretchRatio = 1500f / frDocument.Pages[page].Layout.Width;
                        if (frDocument.Pages[page].Layout.Height > 1500) imageModification.StretchRatio = Math.Min(1500f / frDocument.Pages[page].Layout.Height, imageModification.StretchRatio);
                        if (imageModification.StretchRatio >= 1)
                        {
                            imageModification = null;
                        }
                        // Forced high quality writes the full-size colour image as PNG, whatever
                        // valExportQuality is.
                        if (medium.IsForceHighQualityValidationImages)
                        {
                            frDocument.Pages[page].ImageDocument.ColorImage.WriteToFile(thumbnailPath, ImageFileFormatEnum.IFF_RGB_PNG, null, null);
                        }
                        else
                        {
                            // VeryHigh writes full-size PNG, High writes scaled PNG, Medium writes
                            // scaled JPEG, Low writes scaled grey JPEG MRC, and VeryLow writes
                            // full-size grey JPEG 2000.
                            switch (valExportQuality)
                            {
                                case ValidationExportQualities.VeryHigh:
                                    frDocument.Pages[page].ImageDocument.ColorImage.WriteToFile(thumbnailPath, ImageFileFormatEnum.IFF_RGB_PNG, null, null);
                                    break;
                                case ValidationExportQualities.High:
                                    frDocument.Pages[page].ImageDocument.ColorImage.WriteToFile(thumbnailPath, ImageFileFormatEnum.IFF_RGB_PNG, imageModification, null);
                                    break;
                                case ValidationExportQualities.Medium:
                                    frDocument.Pages[page].ImageDocument.ColorImage.WriteToFile(thumbnailPath, ImageFileFormatEnum.IFF_JPEG, imageModification, jpegParams);
                                    break;
                                case ValidationExportQualities.Low:
                                    frDocument.Pages[page].ImageDocument.GrayImage.WriteToFile(thumbnailPath, ImageFileFormatEnum.IFF_JPEG_MRC, imageModification, jpegParams);
                                    break;
                                case ValidationExportQualities.VeryLow:
                                    frDocument.Pages[page].ImageDocument.GrayImage.WriteToFile(thumbnailPath, ImageFileFormatEnum.IFF_JPEG2000, null, null);
                                    break;
                            }
                        }

                        if (valExportQuality != ValidationExportQualities.None)
                        {
                            // The small thumbnail uses the global page index in its name, and
                            // relies on the preview images requested when the document was
                            // created.
                            var thumbDisplayPath = path + page.ToString().PadLeft(5, '0') + "_min.jpg";
                            frDocument.Pages[page].ImageDocument.PreviewImage.WriteToFile(thumbDisplayPath, ImageFileFormatEnum.IFF_RGB_PNG, null, null);
                            // The validation page records the full image path with the page number
                            // within its document, plus the thumbnail path and preview size.
                            medium.ValidationPages.Add(new ValidationPage(thumbnailPath, docPageIndex)
                            {
                                Thumbnail = thumbDisplayPath,
                                ThumbnailWidth = frDocument.Pages[page].ImageDocument.PreviewImage.Width,
                                ThumbnailHeight = frDocument.Pages[page].ImageDocument.PreviewImage.Height,
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                // Runs on success and on failure: the combined document is closed, its COM object
                // released and the static reference cleared. A later GetRegistrationPointPosition
                // call then loads a fresh document.
                frDocument?.Close();
                if (frDocument != null) Marshal.FinalReleaseComObject(frDocument);
                frDocument = null;
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Adds each image file to a new engine document in list order. After each file the running
        /// page count is appended to startIndexes, which starts with 0, so document i spans pages
        /// startIndexes[i] up to startIndexes[i + 1] minus one. The caller passes an empty list.
        /// </summary>
        private FRDocument CreateFRDocumentFromImages(List<string> imageFiles, PrepareImageMode? pim, List<int> startIndexes)
        {
            var document = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
            startIndexes.Add(0);
            for (int i = 0; i < imageFiles.Count; i++)
            {
                document.AddImageFile(imageFiles[i], pim, null);
                startIndexes.Add(document.Pages.Count);
            }
            return document;
        }
    }
}
