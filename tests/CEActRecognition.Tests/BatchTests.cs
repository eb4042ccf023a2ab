/*
 * Runs whole batches through EnginePoolProcessor and checks what each document carries afterwards:
 * OCR text per medium, included barcode results, searchable PDF files, zone results from a
 * registered locator, the Pages and Units counters, and how a failing file is reported. Each test
 * builds its inputs in a temp directory through TestInputs, wraps the documents in a
 * TestDocumentProcess, and calls Execute with a RecognitionSettings built by Settings. Settings
 * places the host's default profiles after the profiles a test passes in. The xUnit "Engine"
 * collection keeps these tests from running in parallel with the other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CEActZoneRemoval.Settings;
using CEActZoneRemoval.Settings.ZoneDefinition;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using ImageMagick;
using ImageMagick.Drawing;
using Xunit;

namespace CEActRecognition.Tests
{
    [Collection("Engine")]
    public class BatchTests
    {
        /// <summary>
        /// Two one-page documents run with a plain OCR profile; the first already holds an
        /// extraction result whose line box covers its second text line, and only the first line is
        /// expected back.
        /// </summary>
        [Fact]
        public void FewPagesWithOnlyOcrAreReadOneByOneWithTheRemovalZonesBlanked()
        {
            var dir = TestInputs.TempDir();
            var first = TestInputs.Document(TestInputs.ImageFile(dir, "a.tif", TestInputs.TextPage("ALPHA PAGE", "SECRET CODE")));
            var second = TestInputs.Document(TestInputs.ImageFile(dir, "b.tif", TestInputs.TextPage("BRAVO PAGE")));
            // An earlier extraction found a whitelisted value on the second line of the first document.
            var line = new OcrLine { Words = { new OcrWord { Left = 0.03, Top = 380.0 / 700, Width = 0.5, Height = 110.0 / 700 } } };
            // The box is in fractions of the 700 px high two-line page: 380/700 ≈ 0.543 down and
            // 110/700 ≈ 0.157 high, so it spans rows 380 to 490, left 3% across half the width,
            // which holds the second line but not the first.
            first.ExtractionResults.Results.Add(new TestExtraction("wl_code", new Alternative { Value = "SECRET CODE", Line = line }));
            // The removal profile's only field is named "other", not the extraction's "wl_code";
            // the assertions still expect the "wl_code" line to be missing from the text.
            var removal = new ZoneRemovalSettings { DocumentFields = { new DocumentField { Name = "other", IsRemoveZones = true } } };
            var process = new TestDocumentProcess(first, second);

            Assert.True(Processor().Execute(process, Settings(Ocr(), removal), null));

            Assert.Equal("ALPHA PAGE", Text(first.Media[0]));
            Assert.Equal("BRAVO PAGE", Text(second.Media[0]));
            // Both counters come to two here, one for each one-page document.
            Assert.Equal(2, process.Pages);
            Assert.Equal(2, process.Units);
        }

        /// <summary>
        /// Three documents go through the pool: a scan with a stamped text page and a barcode page,
        /// one wide page, and a damaged PDF that the split action cannot open.
        /// </summary>
        [Fact]
        public void PooledBatchReadsTextAndIncludedBarcodesAndWritesSearchablePdfs()
        {
            var dir = TestInputs.TempDir();
            // A red stamp on the text page, which the cleanup removes.
            var stamped = TestInputs.TextPage("ALPHA PAGE");
            // The stamp sits to the right of the text, at x 900; RemoveObjects in the cleanup
            // profile is expected to drop it, so OCR returns only the page text.
            new Drawables().Font(TestInputs.Font).FontPointSize(24).FillColor(MagickColors.Red).Text(900, 250, "PAID").Draw(stamped);
            var scans = TestInputs.Document(TestInputs.ImageFile(dir, "scan1.tif", stamped), TestInputs.ImageFile(dir, "scan2.png", TestInputs.BarcodePage("ABC-12345")));
            // 4000 px at 300 dpi is about 13.3 in wide; written at the 100 dpi large-image
            // resolution that comes to about 1333 samples, hence the 1320 to 1340 range below.
            var wide = new MagickImage(MagickColors.White, 4000, 400) { Density = new Density(300, 300, DensityUnit.PixelsPerInch) };
            new Drawables().Font(TestInputs.Font).FontPointSize(24).FillColor(MagickColors.Black).Text(100, 250, "WIDE PAGE").Draw(wide);
            var large = TestInputs.Document(TestInputs.ImageFile(dir, "wide.tif", wide));
            // A damaged PDF: the host cannot split it, so it goes to Error and the batch goes on.
            var broken = Path.Combine(dir, "broken.pdf");
            File.WriteAllText(broken, "%PDF-1.4 damaged");
            var damaged = TestInputs.Document(broken);
            var barcodes = BarcodeTests.Profile(BarcodeEngineTypes.Abbyy);
            var cleanup = new CleanupAdvancedSettings { RemoveObjects = new CleanupFilter { IsEnabled = true } };
            // IsAlternativeLargeImage switches large pages to the 100 dpi, JPEG quality 75
            // settings; normal pages keep their own resolution.
            var pdf = new PdfExportSettings { PdfExportTypeSettings = new PdfExportTypeAbbyySettings { ExportMode = AbbyyExportModes.ImageOnText, ColorMode = ImageColorModes.Color, IsAlternativeLargeImage = true, ResolutionLargeImage = 100, JpegQualityLargeImage = 75 } };
            var process = new TestDocumentProcess(scans, large, damaged);

            // The split action opens the first medium with PdfPig, so the damaged file throws
            // there and its document is marked Error.
            var processor = Processor(doc => UglyToad.PdfPig.PdfDocument.Open(doc.Media[0].FileName).Dispose());
            Assert.True(processor.Execute(process, Settings(Ocr(barcodes), cleanup, pdf), null));

            Assert.Equal("ALPHA PAGE", Text(scans.Media[0], RecogResultTypes.Ocr));
            Assert.Equal("ABC-12345", Text(scans.Media[1], RecogResultTypes.Barcode));
            Assert.Equal("WIDE PAGE", Text(large.Media[0], RecogResultTypes.Ocr));
            // Searchable PDFs beside the pages; the wide page is exported with the large-image settings (100 dpi).
            static int ImageWidth(Medium m)
            {
                // Each medium now points at its exported "_cap.pdf"; the width of the single image
                // on page 1 shows the resolution it was written at.
                Assert.EndsWith("_cap.pdf", m.FileName);
                using var pdf = UglyToad.PdfPig.PdfDocument.Open(m.FileName);
                return pdf.GetPage(1).GetImages().Single().WidthInSamples;
            }
            // Both 1700 px scan pages keep their full width.
            Assert.Equal(new[] { 1700, 1700 }, scans.Media.Select(ImageWidth));
            Assert.InRange(ImageWidth(large.Media[0]), 1320, 1340);
            Assert.Equal(DocumentState.DocumentStates.Error, damaged.DocumentState.State);
            Assert.Empty(damaged.Media[0].OcrResults);
            // Three pages are counted, two scan pages and the wide page; the damaged document adds
            // none.
            Assert.Equal(3, process.Pages);
        }

        /// <summary>
        /// One TIFF holds the same form twice, the second copy moved by ShiftX and ShiftY; a
        /// locator found through the settings must read its zones on both pages.
        /// </summary>
        [Fact]
        public void PooledBatchWithALocatorReadsTheZonesOfEveryPage()
        {
            var dir = TestInputs.TempDir();
            var forms = TestInputs.Document(TestInputs.ImageFile(dir, "forms.tif", TestForm.Page(0, 0), TestForm.Page(TestForm.ShiftX, TestForm.ShiftY)));
            var anchor = TestForm.Anchor();
            // The anchor position is a percentage of the page: 110 px across and 140 px down, each
            // times 100 over the form's width or height.
            anchor.PositionX = 110 * 100.0 / TestForm.Width;
            anchor.PositionY = 140 * 100.0 / TestForm.Height;
            // The designer's last zone test on a one-page sample is still on the registration field.
            anchor.Results.Add(new List<IAlternative>());
            // A group of the name, the signature (an image field, no text) and the amount; validation images wanted.
            var fields = TestForm.Fields();
            // The group joins fields 0, 4 and 1 with "-"; the expected text holds exactly one
            // dash, so the signature field gives neither text nor an extra separator.
            fields.Add(new TestGroupField("summary", TestForm.Zone(380, 280, 1000, 560), "-", fields[0].Id, fields[4].Id, fields[1].Id));
            var locator = new TestZoneLocator { RegistrationFields = { anchor }, Fields = fields, ValidationExportQuality = ValidationExportQualities.Color60 };
            var process = new TestDocumentProcess(forms);
            var settings = Settings();
            settings.ZoneLocatorId = locator.Id;
            // The locator is found through a static event; the handler is removed in finally so
            // later tests do not resolve this locator.
            Func<Guid, ILocator> host = id => id == locator.Id ? locator : null; // the host's locator lookup
            RecognitionSettings.GetZoneLocator += host;
            try
            {
                Assert.True(Processor().Execute(process, settings, null));
            }
            finally
            {
                RecognitionSettings.GetZoneLocator -= host;
            }

            var result = Assert.Single(forms.Media[0].OcrResults);
            // One Zone result per medium, tagged with the locator's id and holding one page per
            // form page.
            Assert.Equal((RecogResultTypes.Zone, locator.Id, 2), (result.ResultType, result.ProfileId, result.Pages.Count));
            var name = result.Pages.Select(p => p.Words.Single(w => w.Type == "name")).ToList();
            Assert.Equal(new[] { "JOHN SMITH", "JOHN SMITH" }, name.Select(w => w.Text));
            Assert.Equal(new[] { "4711", "4711" }, result.Pages.Select(p => p.Words.Single(w => w.Type == "amount").Text));
            Assert.Equal(new[] { "JOHN SMITH-4711", "JOHN SMITH-4711" }, result.Pages.Select(p => p.Words.Single(w => w.Type == "summary").Text));
            // One validation page per form page, each with an image file and a thumbnail on disk.
            Assert.Equal(2, forms.Media[0].ValidationPages.Count);
            Assert.All(forms.Media[0].ValidationPages, p => Assert.True(File.Exists(p.FileName) && File.Exists(p.Thumbnail)));
            // The consent and newsletter boxes on the second page are expected to read Y and N in
            // that order.
            Assert.Equal(new[] { "Y", "N" }, result.Pages[1].Words.Where(w => w.Type == "consent" || w.Type == "newsletter").Select(w => w.Text));
            // Box fractions times the page size give pixels; the name must have moved by the form
            // shift within 3 px.
            Assert.InRange((name[1].Left - name[0].Left) * TestForm.Width, TestForm.ShiftX - 3, TestForm.ShiftX + 3);
            Assert.InRange((name[1].Top - name[0].Top) * TestForm.Height, TestForm.ShiftY - 3, TestForm.ShiftY + 3);
            // The shared locator is left as it was: the run works on copies of its fields.
            Assert.Single(anchor.Results);
            Assert.All(locator.Fields, f => Assert.Empty(f.Results));
            // Units counts the two form pages here.
            Assert.Equal(2, process.Units);
        }

        /// <summary>
        /// The first document is a zero-byte TIFF; the second names a PDF that does not exist, and
        /// the split action replaces its media with a real page file.
        /// </summary>
        [Fact]
        public void AFileTheEngineCannotReadStopsThePooledBatchWithTheWorkersError()
        {
            var dir = TestInputs.TempDir();
            var empty = Path.Combine(dir, "empty.tif");
            File.WriteAllBytes(empty, new byte[0]);
            // A one-PDF document that the host splits into a page file.
            var page = TestInputs.ImageFile(dir, "split_1.tif", TestInputs.TextPage("PAGE"));
            var process = new TestDocumentProcess(TestInputs.Document(empty), TestInputs.Document(Path.Combine(dir, "split.pdf"))) { IgnoreErrorDocuments = true };
            var settings = Settings(Ocr(), new PdfExportSettings { PdfExportTypeSettings = new PdfExportTypeAbbyySettings() });
            var messages = new List<string>();
            // The lock serializes the progress callback's adds to the shared list.
            var processor = Processor(doc => doc.Media = new List<Medium> { new Medium { FileName = page } }, new ConsoleProgress<ProgressMessage>(m => { lock (messages) messages.Add(m.Text); }));

            // Execute does not return false here; it throws a plain Exception carrying the
            // worker's message.
            var error = Assert.Throws<Exception>(() => processor.Execute(process, settings, null));

            // Even with IgnoreErrorDocuments: before a second attempt the worker asks the engine for a licence, and this engine has none.
            Assert.StartsWith("Error processing enginespool: ", error.Message);
            Assert.Contains("license", error.Message);
            // No page is counted, not even the split page of the second document.
            Assert.Equal(0, process.Pages);
            // The failed run still gives up its engines and the split page file.
            Assert.Contains("Deinitializing engines pool...", messages);
            // The page file that the split produced is deleted after the failure.
            Assert.False(File.Exists(page));
        }

        // The activity as the host starts it, with the host's split of one-PDF documents; its merge does nothing.
        private static EnginePoolProcessor Processor(Action<WorkflowDocument> split = null, IProgress<ProgressMessage> progress = null) => new EnginePoolProcessor(progress ?? new Progress<ProgressMessage>(), 1, CancellationToken.None, split ?? (doc => { }), doc => { });

        // The settings as the host links them: the given profiles, the host's default profiles for the rest.
        private static RecognitionSettings Settings(params SettingsProfile[] profiles)
        {
            // ThreadCount 2 lets the pool work on more than one document.
            var settings = new RecognitionSettings { Name = "batch", ThreadCount = 2 };
            // The given profiles come first in StoredProfiles, then one default of each of the
            // four profile types.
            settings.StoredProfiles.AddRange(profiles.Concat(new SettingsProfile[] { Default<OcrSettings>(), Default<BarcodeSettings>(), Default<CleanupAdvancedSettings>(), Default<PdfExportSettings>() }));
            return settings;
        }

        /// <summary>
        /// An OCR profile with one included barcode profile, the given one or a default.
        /// </summary>
        private static OcrSettings Ocr(BarcodeSettings included = null)
        {
            var ocr = OcrTests.OcrProfile();
            ocr.StoredProfiles.Add(included ?? Default<BarcodeSettings>());
            return ocr;
        }

        /// <summary>
        /// Marks a new profile of type T as default, as the host's stored defaults are marked.
        /// </summary>
        private static T Default<T>() where T : SettingsProfile, new() => new T { IsDefault = true };

        private static string Text(Medium medium, RecogResultTypes? type = null)
        {
            // Assert.Single fails unless exactly one result matches the type, or exactly one
            // exists when no type is given; all words of all its pages are then joined with single
            // spaces.
            var result = Assert.Single(medium.OcrResults, r => type == null || r.ResultType == type);
            return string.Join(" ", result.Pages.SelectMany(p => p.Words).Select(w => w.Text));
        }

        /// <summary>
        /// One object serves as both the extraction result and its field, so ExtractionField
        /// returns itself.
        /// </summary>
        private class TestExtraction : IExtractionResult, IExtractionField
        {
            public TestExtraction(string name, params IAlternative[] alternatives) => (Name, Alternatives) = (name, alternatives);

            public string Name { get; }
            public IExtractionField ExtractionField => this;
            public IEnumerable<IAlternative> Alternatives { get; }
        }
    }
}
