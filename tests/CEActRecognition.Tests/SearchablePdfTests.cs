/*
 * Runs the recognizer's searchable PDF output end to end on images drawn by the tests. A two-page
 * TIFF, with its second page made 1-bit, must become a PDF whose text layer PdfReader reads back
 * word by word and in place. An image-only export must write no words but keep the OCR result on
 * the document's medium and count its page. A missing source must throw before any file appears.
 * All these tests share the Engine collection, so xUnit never runs them alongside other engine
 * tests.
 */
using System.IO;
using System.Linq;
using CEActRecognition.Engines;
using CEActRecognition.Settings;
using CECommon.Structures;
using FREngine;
using ImageMagick;
using Xunit;

namespace CEActRecognition.Tests
{
    [Collection("Engine")]
    public class SearchablePdfTests
    {
        [Fact]
        public void CreateSearchablePdfWritesTheWordsAsTheTextLayer()
        {
            var dir = TestInputs.TempDir();
            // The second page is black and white (1 bit), as office scanners write them.
            var blackWhite = TestInputs.TextPage("SECOND PAGE");
            // Threshold, then Bilevel with depth 1, makes the page truly 1 bit, so the
            // BitsPerComponent check below shows the export kept that depth.
            blackWhite.Threshold(new Percentage(50));
            blackWhite.ColorType = ColorType.Bilevel;
            blackWhite.Depth = 1;
            var file = TestInputs.ImageFile(dir, "letter.tif", TestInputs.TextPage("Gamma delta"), blackWhite);

            var pdf = OcrTests.NewRecognizer().CreateSearchablePdf(file, OcrTests.OcrProfile());

            // The PDF is written beside the source and named after it, with _cap.pdf in place of
            // the extension.
            Assert.Equal(Path.Combine(dir, "letter_cap.pdf"), pdf);
            var text = new PdfReader().ExtractWords(pdf, new OcrResult(), false);
            Assert.Equal(new[] { 0, 1 }, text.Pages.Select(p => p.PageIndex));
            // Each word fills its own box: wide letters must not run into the next word.
            Assert.Equal(new[] { "Gamma", "delta" }, text.Pages[0].Words.Select(w => w.Text));
            Assert.Equal(new[] { "SECOND", "PAGE" }, text.Pages[1].Words.Select(w => w.Text));
            using (var written = UglyToad.PdfPig.PdfDocument.Open(pdf))
            {
                // PdfPig numbers pages from 1, so page 2 is the black and white page.
                Assert.Equal(1, written.GetPage(2).GetImages().Single().BitsPerComponent);
            }
            // The words lie where the image shows them: 100 px in on a 1700 px page, the line at 250 px of 500.
            var gamma = text.Pages[0].Words[0];
            // The text starts 100 px in on a 1700 px wide page: 100 / 1700 ≈ 0.059.
            Assert.InRange(gamma.Left, 0.04, 0.08);
            // The page is 300 + 200 × 1 = 500 px high with the baseline at 250 px, so 0.5; the
            // word's top lies a little above that.
            Assert.InRange(gamma.Top, 0.40, 0.52);
        }

        [Fact]
        public void AnImageOnlyExportHasNoTextLayerButTheMediumKeepsTheOcr()
        {
            var dir = TestInputs.TempDir();
            var file = TestInputs.ImageFile(dir, "image.tif", TestInputs.TextPage("HELLO"));
            var wfd = TestInputs.Document(file);
            var process = new TestDocumentProcess(wfd);
            var pdfSettings = new AbbyyPdfExportSettings { ExportMode = PDFExportModeEnum.PEM_ImageOnly, ColorMode = PictureColorityModeEnum.PCM_Color, Resolution = 150, JpegQuality = 80 };

            // The export records its PDF on the document's first medium and its page count on the
            // process, which the asserts below read.
            new OcrEngineAbbyy(new System.Progress<ProgressMessage>(), 1, default).ExportPdfDocument(file, pdfSettings, OcrTests.OcrProfile(), wfd, process);

            var medium = wfd.Media[0];
            Assert.Equal(Path.Combine(dir, "image_cap.pdf"), medium.FileName);
            Assert.Empty(new PdfReader().ExtractWords(medium.FileName, new OcrResult(), false).Pages.Single().Words);
            Assert.Equal("HELLO", medium.OcrResults.Single().Pages.Single().Words.Single().Text);
            // One page went through UpdateAnonLicense for the one-page TIFF.
            Assert.Equal(1, process.Pages);
        }

        [Fact]
        public void AMissingSourceFileWritesNoPdf()
        {
            var dir = TestInputs.TempDir();
            var file = Path.Combine(dir, "missing.tif");

            Assert.Throws<FileNotFoundException>(() => OcrTests.NewRecognizer().CreateSearchablePdf(file, OcrTests.OcrProfile()));
            // The folder was empty before the call, so no partial PDF is left behind.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
