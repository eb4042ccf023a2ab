/*
 * Tests zone recognition end to end on synthetic forms drawn with ImageMagick. The anchor's
 * position is first read from one sample page. The recognizer then runs over a batch in which the
 * form appears once in place and once shifted. TestForm holds the pixel geometry and turns pixel
 * rectangles into the percentage regions the locator items carry. The Test* classes are small
 * in-memory versions of the locator interfaces, and the recognizer writes its results into their
 * lists. The test copies the sample position onto the anchor before PerformZoneRecog, and the
 * checks then expect near-zero offsets on the unshifted copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActRecognition.Engines;
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using ImageMagick;
using ImageMagick.Drawing;
using Xunit;

namespace CEActRecognition.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, not in parallel.
    /// </summary>
    [Collection("Engine")]
    public class ZoneTests
    {
        // The second copy of the form is drawn this many pixels right and down.

        [Fact]
        public void ZoneRecognitionReadsTheFieldsWhereTheRegistrationWordMovedThem()
        {
            var dir = TestInputs.TempDir();
            // The sample form is the unshifted page, so the anchor position taken from it is the
            // reference for later offsets.
            var form = TestInputs.ImageFile(dir, "form.tif", TestForm.Page(0, 0));
            var reg = TestForm.Anchor();

            // The designer takes the anchor's place from a sample form.
            var (position, text) = new ZoneEngineAbbyy(new Progress<ProgressMessage>(), 1, CancellationToken.None).GetRegistrationPointPosition(form, reg);
            Assert.Contains("INVOICE", text);
            // INVOICE is drawn starting at x=110 px, and positions come back as percentages of the
            // page width: 100..130 px of 1300 gives an accepted range of about 7.69..10.0, with
            // 110 px at about 8.46.
            Assert.InRange(position.Value.LocX, 100 * 100f / TestForm.Width, 130 * 100f / TestForm.Width);
            // Storing the found position on the anchor gives recognition a reference point to
            // measure each later anchor hit against.
            reg.PositionX = position.Value.LocX;
            reg.PositionY = position.Value.LocY;

            // Two one-page documents with no searchable page ("2-N"), then a cover sheet, the form and a shifted copy.
            var docs = new List<WorkflowDocument>
            {
                TestInputs.Document(TestInputs.ImageFile(dir, "note1.tif", TestForm.Blank())),
                TestInputs.Document(TestInputs.ImageFile(dir, "note2.tif", TestForm.Blank())),
                TestInputs.Document(TestInputs.ImageFile(dir, "forms.tif", TestForm.Blank(), TestForm.Page(0, 0), TestForm.Page(TestForm.ShiftX, TestForm.ShiftY)))
            };
            var fields = TestForm.Fields();
            var process = new TestDocumentProcess(docs.ToArray());
            // With "2-N", the one-page documents have nothing to search, and only pages 2 and 3 of
            // forms.tif are searched, which are zero-based indexes 1 and 2.
            OcrTests.NewRecognizer()
                .PerformZoneRecog(docs, fields, new List<IZoneLocatorRegField> { reg }, process, null, new Region { SearchablePages = "2-N" }, ValidationExportQualities.Medium);

            // The expected count of 2 matches the two searchable pages of the third document.
            Assert.Equal(2, process.Pages);
            // The anchor gets one result list for each searchable page where it was found.
            Assert.Equal(2, reg.Results.Count);
            foreach (var field in fields)
            {
                // One result per searchable page, on pages 1 and 2 of the form document, where the anchor moved it.
                Assert.Equal(new[] { 1, 2 }, field.Results.Select(r => r.Single().Line.PageIndex));
                // Offsets are expected on each result, not in the field's OffsetsX list.
                Assert.Empty(field.OffsetsX);
                var (first, second) = (field.Results[0][0], field.Results[1][0]);
                // The signature field is image-typed, and its offsets are not checked here.
                if (field.Type != ZoneLocatorFieldTypes.Image)
                {
                    // On the unshifted copy, the total offset may be at most 3 px, for example 1
                    // right and 2 down.
                    Assert.InRange(Math.Abs(first.OffsetX) + Math.Abs(first.OffsetY), 0, 3);
                    // The shifted copy must report about 60 px more in x (58..62) and about 40 px
                    // more in y (38..42).
                    Assert.InRange(second.OffsetX - first.OffsetX, TestForm.ShiftX - 2, TestForm.ShiftX + 2);
                    Assert.InRange(second.OffsetY - first.OffsetY, TestForm.ShiftY - 2, TestForm.ShiftY + 2);
                }
                // Word coordinates are fractions of the page, so multiplying by 1300 and 1000
                // gives pixels: a 60 px move is a difference of about 0.046 in Left.
                Assert.InRange((second.Line.Words[0].Left - first.Line.Words[0].Left) * TestForm.Width, TestForm.ShiftX - 3, TestForm.ShiftX + 3);
                Assert.InRange((second.Line.Words[0].Top - first.Line.Words[0].Top) * TestForm.Height, TestForm.ShiftY - 3, TestForm.ShiftY + 3);
            }
            // Results follow the order of the fields: OCR text, digits only, the crossed box's
            // ReturnValueTrue, the empty box's ReturnValueFalse, and no value for the signature
            // image.
            Assert.Equal(new[] { "JOHN SMITH", "4711", "Y", "N", null }, fields.Select(f => f.Results[0][0].Value));
            Assert.Equal(new[] { "JOHN SMITH", "4711", "Y", "N", null }, fields.Select(f => f.Results[1][0].Value));

            // Validation images of the form document: one per page, each with a thumbnail.
            var pages = docs[2].Media[0].ValidationPages;
            // Every page of forms.tif gets a validation page, including the cover sheet that was
            // not searched.
            Assert.Equal(3, pages.Count);
            // Both the full image and its thumbnail must exist on disk.
            Assert.All(pages, p => Assert.True(File.Exists(p.FileName) && File.Exists(p.Thumbnail)));
        }

        [Fact]
        public void RegistrationPointIsNotFoundWhenNoWordMatchesThePattern()
        {
            var dir = TestInputs.TempDir();
            var reg = TestForm.Anchor();
            // ORDER appears nowhere on the drawn form, so no word can match.
            reg.Pattern = "ORDER";
            // This call uses the shifted page and passes null for progress.
            var (position, text) = new ZoneEngineAbbyy(null, 1, CancellationToken.None).GetRegistrationPointPosition(TestInputs.ImageFile(dir, "form.tif", TestForm.Page(TestForm.ShiftX, TestForm.ShiftY)), reg);
            Assert.Null(position);
            // Even without a match, the recognized text of the anchor zone is still returned.
            Assert.Contains("INVOICE", text);
        }
    }

    /// <summary>A small form: the anchor word INVOICE, a name, an amount, a ticked and an empty box and a signature.</summary>
    internal static class TestForm
    {
        /// <summary>
        /// Every zone and every pixel conversion in the assertions divides by these sizes, so the
        /// images and the regions share one frame.
        /// </summary>
        internal const int Width = 1300, Height = 1000;
        // How far Page(ShiftX, ShiftY) moves the form against Page(0, 0), in pixels.
        internal const int ShiftX = 60, ShiftY = 40;

        internal static MagickImage Blank()
        {
            var image = new MagickImage(MagickColors.White, Width, Height);
            image.Density = new Density(300, 300, DensityUnit.PixelsPerInch);
            return image;
        }

        internal static MagickImage Page(int dx, int dy)
        {
            var image = Blank();
            // Each string is placed at its base point moved by dx, dy, so a shifted page moves
            // every word the same distance.
            new Drawables().Font(TestInputs.Font).FontPointSize(40).FillColor(MagickColors.Black)
                .Text(110 + dx, 170 + dy, "INVOICE")
                .Text(400 + dx, 360 + dy, "JOHN SMITH")
                .Text(400 + dx, 520 + dy, "4711").Draw(image);
            // Both boxes are 75 px squares. Only the first is crossed by two diagonals, which
            // makes it the ticked box. The last line is the signature stroke, from (780,780) to
            // (1150,720), inside the signature zone.
            new Drawables().StrokeColor(MagickColors.Black).StrokeWidth(6).FillColor(MagickColors.Transparent)
                .Rectangle(400 + dx, 640 + dy, 475 + dx, 715 + dy)
                .Rectangle(560 + dx, 640 + dy, 635 + dx, 715 + dy)
                .Line(400 + dx, 640 + dy, 475 + dx, 715 + dy).Line(475 + dx, 640 + dy, 400 + dx, 715 + dy)
                .Line(780 + dx, 780 + dy, 1150 + dx, 720 + dy).Draw(image);
            return image;
        }

        /// <summary>The anchor field: INVOICE searched in the top-left part of the page.</summary>
        internal static TestRegField Anchor()
        {
            // "INV" matches the start of INVOICE. The region is 0..700 by 0..320 px, so Width is
            // about 53.85% and Height 32%.
            return new TestRegField { Name = "anchor", Pattern = "INV", Region = Zone(0, 0, 700, 320), OcrZoneSettings = new OcrZoneSettings() };
        }

        /// <summary>Name (plain text), amount (digits only), the ticked box, the empty box, the signature.</summary>
        internal static List<IZoneLocatorItem> Fields()
        {
            // The amount field is limited to digits both by character set and by pattern.
            var digits = new OcrZoneSettings { CharSet = "0123456789", Pattern = "[0-9]+" };
            // One OmrSettings instance is shared by both box fields.
            var omr = new OmrSettings();
            return new List<IZoneLocatorItem>
            {
                new TestField("name", ZoneLocatorFieldTypes.Text, Zone(380, 280, 1000, 400)),
                new TestField("amount", ZoneLocatorFieldTypes.Text, Zone(380, 440, 700, 560)) { OcrZoneSettings = digits },
                new TestField("consent", ZoneLocatorFieldTypes.Omr, Zone(390, 630, 485, 725)) { OmrSettings = omr },
                new TestField("newsletter", ZoneLocatorFieldTypes.Omr, Zone(550, 630, 645, 725)) { OmrSettings = omr },
                new TestField("signature", ZoneLocatorFieldTypes.Image, Zone(760, 690, 1180, 810))
            };
        }

        /// <summary>A zone given in pixels of the form, as the percentages a locator holds.</summary>
        internal static Region Zone(double left, double top, double right, double bottom)
        {
            // Example: Zone(380, 280, 1000, 400) gives LocX 29.23, LocY 28, Width 47.69 and Height
            // 12.
            return new Region { LocX = left * 100 / Width, LocY = top * 100 / Height, Width = (right - left) * 100 / Width, Height = (bottom - top) * 100 / Height };
        }
    }

    /// <summary>The host's zone locator and its fields, as the workflow hands them to the recognition.</summary>
    internal class TestZoneLocator : IZoneLocator
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Region Region { get; set; } = new Region();
        public List<IZoneLocatorRegField> RegistrationFields { get; set; } = new List<IZoneLocatorRegField>();
        public List<IZoneLocatorItem> Fields { get; set; } = new List<IZoneLocatorItem>();
        public SettingsProfile ImageCleanupAdvancedSettings { get; set; } = new CEActImageCleanup.Settings.CleanupAdvancedSettings { IsDefault = true };
        public ValidationExportQualities ValidationExportQuality { get; set; }
        public void UpdateFromStored(RulePasteLogic logic) { }
        /// <summary>
        /// Execute fails with NotSupportedException, and these tests recognize through
        /// PerformZoneRecog instead.
        /// </summary>
        public List<IAlternative> Execute(IFieldPopulator populator, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool isTest, string pattern, IDocumentProcess docProcess, bool storeResults) => throw new NotSupportedException();
    }

    internal class TestRegField : IZoneLocatorRegField
    {
        public string Name { get; set; }
        public Region Region { get; set; }
        public SettingsProfile OcrZoneSettings { get; set; }
        public string Pattern { get; set; }
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        /// <summary>
        /// The recognizer appends to this list, one entry for each page where the anchor was
        /// located.
        /// </summary>
        public List<List<IAlternative>> Results { get; set; } = new List<List<IAlternative>>();
    }

    internal class TestGroupField : TestField, IZoneLocatorGroupField
    {
        /// <summary>
        /// Group fields always get the Group type, and they name their member fields by Id, joined
        /// with ConcatSeparator.
        /// </summary>
        public TestGroupField(string name, Region region, string separator, params Guid[] fieldIds) : base(name, ZoneLocatorFieldTypes.Group, region)
        {
            (ConcatSeparator, FieldIds) = (separator, fieldIds);
        }

        public IEnumerable<Guid> FieldIds { get; }
        public string ConcatSeparator { get; }
    }

    /// <summary>
    /// One class implements both the text and OMR interfaces, so every field kind uses it and Type
    /// selects the behaviour.
    /// </summary>
    internal class TestField : IZoneLocatorTextField, IZoneLocatorOmrField
    {
        public TestField(string name, ZoneLocatorFieldTypes type, Region region)
        {
            (Name, Type, Region) = (name, type, region);
        }

        /// <summary>
        /// A new Guid is made for each instance, and group fields refer to their members by this
        /// Id.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public Region Region { get; }
        public ZoneLocatorFieldTypes Type { get; }
        public List<int> OffsetsX { get; set; } = new List<int>();
        public List<int> OffsetsY { get; set; } = new List<int>();
        public List<List<IAlternative>> Results { get; set; } = new List<List<IAlternative>>();
        /// <summary>
        /// Fields start with default OCR settings, and the amount field replaces them with its
        /// digits-only profile.
        /// </summary>
        public SettingsProfile OcrZoneSettings { get; set; } = new OcrZoneSettings { IsDefault = true };
        public SettingsProfile IcrSettings { get; set; } = new IcrSettings { IsDefault = true };
        public int CellCount { get; set; }
        /// <summary>
        /// OmrSettings stays null unless set, as the two box fields do.
        /// </summary>
        public SettingsProfile OmrSettings { get; set; }
        /// <summary>
        /// The zone test expects these as the values for the ticked and the empty box.
        /// </summary>
        public string ReturnValueTrue { get; set; } = "Y";
        public string ReturnValueFalse { get; set; } = "N";
    }
}
