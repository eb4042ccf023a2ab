/*
 * Checks barcode reading through PerformBarcode on both engine kinds, using a generated page
 * carrying the values ABC-123 and XYZ-789. The tests cover the values and their page-relative
 * boxes, a search region, a cleaned PDF page, filtering by type, and a type the Abbyy engine
 * rejects. Each test builds its profile with Profile, writes its input into a fresh temporary
 * folder and expects exactly one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CECommon.Structures;
using Xunit;

namespace CEActRecognition.Tests
{
    /// <summary>
    /// Shares the xUnit collection named Engine, so these tests do not run in parallel with the
    /// other tests in it.
    /// </summary>
    [Collection("Engine")]
    public class BarcodeTests
    {
        /// <summary>A Code 128 profile as the host makes it, on the given engine, with default cleanup profiles stored.</summary>
        internal static BarcodeSettings Profile(BarcodeEngineTypes type, params BarCodeReadType[] types)
        {
            // Any type other than Aspose gets the Abbyy settings.
            BarcodeEngineSettings engine = type == BarcodeEngineTypes.Aspose ? new BarcodeEngineAsposeSettings() : new BarcodeEngineAbbyySettings();
            // Without explicit types, the profile reads Code 128 only.
            engine.Types = new List<BarCodeReadType>(types.Length > 0 ? types : new[] { BarCodeReadType.Code128 });
            return new BarcodeSettings { Name = "bc", BarcodeEngineSettings = engine, ImageCleanupSettingsStored = new CleanupSettings { IsDefault = true }, ImageCleanupAdvancedSettingsStored = new CleanupAdvancedSettings { IsDefault = true } };
        }

        private static OcrResult Read(BarcodeSettings settings, string name)
        {
            var dir = TestInputs.TempDir();
            var file = TestInputs.ImageFile(dir, name, TestInputs.BarcodePage("ABC-123", "XYZ-789"));
            var wfd = TestInputs.Document(file);
            // Assert.Single fails unless PerformBarcode returns exactly one result.
            return Assert.Single(OcrTests.NewRecognizer().PerformBarcode(file, settings, null, new TestDocumentProcess(wfd), wfd));
        }

        [Theory]
        [InlineData(BarcodeEngineTypes.Aspose)]
        [InlineData(BarcodeEngineTypes.Abbyy)]
        public void PerformBarcodeGivesTheValuesAndTheirBoxes(BarcodeEngineTypes type)
        {
            var settings = Profile(type);

            var result = Read(settings, "codes.png");

            Assert.Equal(RecogResultTypes.Barcode, result.ResultType);
            Assert.Equal(settings.Id, result.ProfileId);
            var page = Assert.Single(result.Pages);
            Assert.Equal(0, page.PageIndex);
            // Sorting by Top puts the upper code first.
            var codes = page.Words.OrderBy(w => w.Top).ToList();
            Assert.Equal(new[] { "ABC-123", "XYZ-789" }, codes.Select(w => w.Text));
            // The page is 1700 x 1000 px; the codes are drawn 900 x 250 px (quiet zone included) at x 100, y 100 and 500.
            Assert.InRange(codes[0].Top, 0.09, 0.11);
            // 500 of 1000 px gives 0.5.
            Assert.InRange(codes[1].Top, 0.49, 0.51);
            // 250 of 1000 px gives 0.25.
            Assert.All(codes, w => Assert.InRange(w.Height, 0.23, 0.26));
            // 100 / 1700 is about 0.059 and (100 + 900) / 1700 about 0.588, both inside 0.05..0.6.
            Assert.All(codes, w => Assert.True(w.Left >= 0.05 && w.Right <= 0.6));
        }

        [Theory]
        [InlineData(BarcodeEngineTypes.Aspose)]
        [InlineData(BarcodeEngineTypes.Abbyy)]
        public void TheRegionLimitsTheSearchAndBoxesStayOnThePage(BarcodeEngineTypes type)
        {
            var settings = Profile(type);
            // Only the lower code is expected in this region, and its Top is still checked as a
            // fraction of the whole page (0.5), not of the region.
            settings.Region.LocY = 40;
            settings.Region.Height = 60;

            var result = Read(settings, "lower.png");

            var code = Assert.Single(result.Pages.Single().Words);
            Assert.Equal("XYZ-789", code.Text);
            Assert.InRange(code.Top, 0.49, 0.51);
        }

        [Fact]
        public void ACleanedPdfPageIsSearchedOnlyInTheRegion()
        {
            var settings = Profile(BarcodeEngineTypes.Aspose);
            // Black-and-white cleanup replaces the stored default, and the input is a PDF page
            // instead of an image.
            settings.ImageCleanupSettingsStored = new CleanupSettings { ConvertToBlackWhite = true };
            settings.Region.LocY = 40;
            settings.Region.Height = 60;
            var file = TestInputs.PdfPage(TestInputs.TempDir(), "codes.pdf", TestInputs.BarcodePage("ABC-123", "XYZ-789"));
            var wfd = TestInputs.Document(file);

            var result = Assert.Single(OcrTests.NewRecognizer().PerformBarcode(file, settings, null, new TestDocumentProcess(wfd), wfd));

            Assert.Equal("XYZ-789", Assert.Single(result.Pages.Single().Words).Text);
        }

        [Theory]
        [InlineData(BarcodeEngineTypes.Aspose)]
        [InlineData(BarcodeEngineTypes.Abbyy)]
        public void OnlyTheChosenTypesAreRead(BarcodeEngineTypes type)
        {
            // With only these two types chosen, nothing on the page may be read.
            var result = Read(Profile(type, BarCodeReadType.Code39Standard, BarCodeReadType.EAN13), "other.png");

            Assert.Empty(result.Pages.SelectMany(p => p.Words));
        }

        [Fact]
        public void TheAdvancedEngineRefusesATypeItCannotRead()
        {
            // Assert.Throws needs exactly Exception, not a subclass, and the message must name
            // Code11.
            var ex = Assert.Throws<Exception>(() => Read(Profile(BarcodeEngineTypes.Abbyy, BarCodeReadType.Code11), "code11.png"));
            Assert.Contains("Code11", ex.Message);
        }
    }
}
