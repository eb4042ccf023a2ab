/*
 * Calls Recognizer.PerformOcr directly on multi-page TIFFs built by TestInputs and checks the
 * results it returns and stores on the document's first medium: page indices, lines, words with
 * boxes as page fractions, page counts, the SearchablePages range, an included barcode profile
 * read in the same pass, and the refusal of a profile with no engine. OcrProfile and NewRecognizer
 * also serve the batch tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CECommon.Structures;
using Xunit;

namespace CEActRecognition.Tests
{
    [Collection("Engine")]
    public class OcrTests
    {
        /// <summary>An OCR profile as the host makes it: engine settings chosen, cleanup from the stored (default) profile.</summary>
        internal static OcrSettings OcrProfile()
        {
            // The cleanup profile is stored in the OCR profile and marked default.
            return new OcrSettings { Name = "ocr", OcrEngineSettings = new OcrEngineAbbyySettings(), ImageCleanupAdvancedSettingsStored = new CleanupAdvancedSettings { IsDefault = true } };
        }

        internal static Recognizer NewRecognizer()
        {
            return new Recognizer(new Progress<ProgressMessage>(), 1, CancellationToken.None);
        }

        [Fact]
        public void PerformOcrGivesTheMediumPagesLinesWordsAndBoxes()
        {
            var dir = TestInputs.TempDir();
            var file = TestInputs.ImageFile(dir, "scan.tif", TestInputs.TextPage("HELLO WORLD"), TestInputs.TextPage("SECOND PAGE", "MORE TEXT"));
            var wfd = TestInputs.Document(file);
            var process = new TestDocumentProcess(wfd);
            var settings = OcrProfile();

            var results = NewRecognizer().PerformOcr(file, settings, null, process, wfd);

            var result = Assert.Single(results);
            // The returned list is the medium's own OcrResults list, not a copy.
            Assert.Same(wfd.Media[0].OcrResults, results);
            Assert.Equal(settings.Id, result.ProfileId);
            Assert.Equal(RecogResultTypes.Ocr, result.ResultType);
            Assert.Equal(new[] { 0, 1 }, result.Pages.Select(p => p.PageIndex));
            Assert.Equal(new[] { "HELLO WORLD" }, result.Pages[0].Lines.Select(l => l.Text));
            Assert.Equal(new[] { "SECOND PAGE", "MORE TEXT" }, result.Pages[1].Lines.Select(l => l.Text));
            // Ocr holds the page text; Trim drops surrounding whitespace.
            Assert.Equal("HELLO WORLD", result.Pages[0].Ocr.Trim());
            // Boxes are fractions of the page: the text starts 100 px in on a 1700 px page, its line at 250 px of 500.
            var hello = result.Pages[0].Words[0];
            var world = result.Pages[0].Words[1];
            // 100 px on a 1700 px page is 0.059; the line at 250 px of 500 is 0.5, so the word box
            // top lies a little above it.
            Assert.InRange(hello.Left, 0.04, 0.08);
            Assert.InRange(hello.Top, 0.40, 0.50);
            Assert.InRange(hello.Height, 0.02, 0.08);
            // The second word starts past the middle of the first and shares its top within 0.01.
            Assert.True(world.Left > hello.Left + hello.Width / 2 && Math.Abs(world.Top - hello.Top) < 0.01);
            // On the 700 px two-line page the second line sits near 0.6 of the height.
            Assert.InRange(result.Pages[1].Lines[1].Top, 0.55, 0.65);
            Assert.Equal(2, wfd.Media[0].PageCount);
            Assert.Equal(2, process.Pages);
        }

        [Fact]
        public void OnlyTheSearchablePagesAreRecognizedAndCounted()
        {
            var dir = TestInputs.TempDir();
            var file = TestInputs.ImageFile(dir, "range.tif", TestInputs.TextPage("FIRST"), TestInputs.TextPage("SECOND"));
            // The console program's GetOcr hands on a document that holds the source file alone.
            var wfd = new WorkflowDocument(file, new Medium { FileName = file });
            var process = new TestDocumentProcess(wfd);
            var settings = OcrProfile();
            // SearchablePages is one-based: "2" selects PageIndex 1; page 0 stays in the result
            // with no words and is not counted.
            settings.Region.SearchablePages = "2";

            var result = NewRecognizer().PerformOcr(file, settings, null, process, wfd).First();

            Assert.Empty(result.Pages.Single(p => p.PageIndex == 0).Words);
            Assert.Equal("SECOND", result.Pages.Single(p => p.PageIndex == 1).Words.Single().Text);
            Assert.Equal(1, process.Pages);
        }

        [Fact]
        public void AnIncludedBarcodeProfileIsReadInTheSamePass()
        {
            var dir = TestInputs.TempDir();
            // The second page holds two barcodes.
            var file = TestInputs.ImageFile(dir, "mixed.tif", TestInputs.TextPage("INVOICE"), TestInputs.BarcodePage("CODE-1", "CODE-2"));
            var wfd = TestInputs.Document(file);
            var barcodes = BarcodeTests.Profile(BarcodeEngineTypes.Abbyy);
            var settings = OcrProfile();
            // Without a host the included profile is the one stored in the OCR profile.
            settings.StoredProfiles.Add(barcodes);

            var results = NewRecognizer().PerformOcr(file, settings, null, new TestDocumentProcess(wfd), wfd);

            // The OCR result comes first, then the included barcode result.
            Assert.Equal(new[] { RecogResultTypes.Ocr, RecogResultTypes.Barcode }, results.Select(r => r.ResultType));
            Assert.Equal("INVOICE", results[0].Pages.Single(p => p.PageIndex == 0).Words.Single().Text);
            // The barcode page gives no OCR words.
            Assert.Empty(results[0].Pages.Single(p => p.PageIndex == 1).Words);
            Assert.Equal(barcodes.Id, results[1].ProfileId);
            // Sorting by Top fixes the order, since the order in which the codes are read is not
            // checked.
            Assert.Equal(new[] { "CODE-1", "CODE-2" }, results[1].Pages.Single(p => p.PageIndex == 1).Words.OrderBy(w => w.Top).Select(w => w.Text));
        }

        [Fact]
        public void AProfileWithoutAnEngineIsRefused()
        {
            var dir = TestInputs.TempDir();
            var file = TestInputs.ImageFile(dir, "none.tif", TestInputs.TextPage("TEXT"));
            var wfd = TestInputs.Document(file);

            // A bare OcrSettings has no engine settings, and no process is passed.
            var ex = Assert.Throws<NotImplementedException>(() => NewRecognizer().PerformOcr(file, new OcrSettings(), null, null, wfd));
            Assert.Contains("Unknown OcrEngineType", ex.Message);
            // The failed call stores no result on the medium.
            Assert.Empty(wfd.Media[0].OcrResults);
        }
    }
}
