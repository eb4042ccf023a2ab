/*
 * Calls OcrEngineAbbyy and AbbyyEngine directly, without a processor. The cleanup test writes a
 * filtered copy of the first page beside its source and refuses a PDF; the test export and text
 * extraction write their output files beside the input; the licence checks run with no licence
 * keys present. Text joins the value of every charParams element, so recognized words come out
 * with no spaces between them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CEActImageCleanup.Settings;
using CECommon.Structures;
using CEActRecognition.Engines;
using CECommon;
using CECommon.Exceptions;
using ImageMagick;
using ImageMagick.Drawing;
using Xunit;

namespace CEActRecognition.Tests
{
    [Collection("Engine")]
    public class EngineTests
    {
        private static string Text(XContainer xml) => string.Concat(xml.Descendants("charParams").Select(c => c.Value));

        [Fact]
        public void CleanupTestWritesTheFilteredFirstPageBesideTheSource()
        {
            var dir = TestInputs.TempDir();
            var first = TestInputs.TextPage("Invoice 4711");
            // The red rectangle gives the page more than two colours, which the next line checks,
            // so the two-colour check after cleanup means something.
            new Drawables().FillColor(MagickColors.Red).Rectangle(1200, 300, 1500, 450).Draw(first);
            Assert.True(first.TotalColors > 2);
            var src = TestInputs.ImageFile(dir, "page.tif", first, TestInputs.TextPage("second page"));
            var settings = new CleanupAdvancedSettings();
            settings.RemoveObjects.IsEnabled = true;
            settings.ConvertToBw.IsEnabled = true;

            // Only the first page of the two-page source is written, to "page_cleaned.tif" in the
            // same directory.
            var cleaned = new OcrEngineAbbyy(null, 1, CancellationToken.None).PerformCleanupTest(src, settings);

            Assert.Equal(Path.Combine(dir, "page_cleaned.tif"), cleaned);
            using var pages = new MagickImageCollection(cleaned);
            var image = pages.Single();
            // After ConvertToBw the page has just black and white.
            Assert.Equal(2u, image.TotalColors);
            using var pixels = image.GetPixels();
            // Pixel (1350, 375) is the centre of the 1200 to 1500 by 300 to 450 rectangle; channel
            // 0 at 255 means the stamp became white.
            Assert.Equal((byte)255, pixels.GetPixel(1350, 375).GetChannel(0));   // the red stamp is gone
            Assert.Contains(image.Histogram().Keys, c => c.R == 0);         // the text is black

            // A page turned by 4 degrees comes out straight when the profile deskews.
            var turned = TestInputs.TextPage("Invoice 4711", "Total 128.40", "Date 2024-03-15");
            turned.BackgroundColor = MagickColors.White;
            // The white background fills the corners that the rotation opens up.
            turned.Rotate(4);
            var straight = new OcrEngineAbbyy(null, 1, CancellationToken.None).PerformCleanupTest(TestInputs.ImageFile(dir, "turned.png", turned), new CleanupAdvancedSettings { DeskewImage = true });
            using var result = new MagickImage(straight);
            // ImageMagick measures the remaining skew at a 40% threshold; it must lie within half
            // a degree.
            Assert.InRange(result.Deskew(new Percentage(40)), -0.5, 0.5);
        }

        [Fact]
        public void CleanupTestRefusesAPdf()
        {
            var dir = TestInputs.TempDir();
            var pdf = TestInputs.TextPdf(dir, "text.pdf", "Invoice 4711");

            Assert.Throws<NotSupportedException>(() => new OcrEngineAbbyy(null, 1, CancellationToken.None).PerformCleanupTest(pdf, new CleanupAdvancedSettings()));
            // The refusal leaves no cleaned file behind.
            Assert.False(File.Exists(Path.Combine(dir, "text_cleaned.pdf")));
        }

        [Fact]
        public void TestExportWritesTheRecognisedPageAsXmlPdfAndImage()
        {
            var dir = TestInputs.TempDir();
            var src = TestInputs.ImageFile(dir, "page.png", TestInputs.TextPage("Invoice 4711", "Total 99"));

            // The export writes the source name plus ".xml", ".pdf" and ".png".
            new OcrEngineAbbyy(null, 1, CancellationToken.None).AbbyyTestExport(src);

            Assert.Contains("Invoice4711Total99", Text(XDocument.Load(src + ".xml")));
            // PdfReader finds the four words in the exported PDF's text layer.
            Assert.Equal(new[] { "Invoice", "4711", "Total", "99" }, new PdfReader().ExtractWords(src + ".pdf", new OcrResult(), false).Pages[0].Words.Select(w => w.Text));
            using var png = new MagickImage(src + ".png");
            // The PNG keeps the 1700 by 700 size of the two-line source page.
            Assert.Equal((1700u, 700u), (png.Width, png.Height));
        }

        [Fact]
        public void TextExtractionExportsTheTextOfEveryPdfPage()
        {
            var dir = TestInputs.TempDir();
            var pdf = TestInputs.TextPdf(dir, "text.pdf", "Invoice 4711", "Total 99");

            new OcrEngineAbbyy(null, 1, CancellationToken.None).AbbyyTestTextExtraction(pdf);

            var pages = XDocument.Load(pdf + ".xml").Descendants("page").ToList();
            // One page element per PDF page, each holding that page's text.
            Assert.Equal(new[] { "Invoice4711", "Total99" }, pages.Select(Text));
        }

        [Fact]
        public void EngineLoadsWithoutLicencesAndRefusesAConfiguredKey()
        {
            try
            {
                // Unloading first makes InitializeEngine start from a fresh engine.
                AbbyyEngine.UnloadEngine();
                AbbyyEngine.InitializeEngine();
                Assert.NotNull(AbbyyEngine.EngineLoader.Engine);
                Assert.Empty(AbbyyEngine.GetLicenseKeys());
                // An unknown key is refused with a message saying it is not valid.
                Assert.Contains("is not valid", Assert.ThrowsAny<Exception>(() => AbbyyEngine.SetLicense("SN-0001")).Message);
                Assert.Equal("No valid ABBYY license found.", Assert.ThrowsAny<Exception>(() => AbbyyEngine.SetEngineLicenseKey(AbbyyEngine.EngineLoader.Engine)).Message);

                // A configured key is selected while the engine loads; three refusals ask for a restart.
                AbbyyEngine.UnloadEngine();
                // A fixed key set before loading is the one the engine tries.
                Global.AbbyyLicenseKeyFixed = "SN-0002";
                Assert.Equal("ABBYY license 'SN-0002' is not valid", Assert.Throws<RestartRequiredException>(() => AbbyyEngine.InitializeEngine()).Message);
            }
            finally
            {
                // Resetting the key and unloading keeps later tests in the collection from loading
                // with it.
                Global.AbbyyLicenseKeyFixed = "";
                AbbyyEngine.UnloadEngine();
            }
        }
    }
}
