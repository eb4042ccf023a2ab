using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CECommon.Interfaces;
using CECommon.Structures;
using ImageMagick;
using ImageMagick.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ZXing;
using ZXing.Common;

namespace CEActRecognition.Tests
{
    /// <summary>Small real inputs drawn by the tests: text pages, barcodes and text PDFs.</summary>
    internal static class TestInputs
    {
        internal const string Font = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        internal static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cerec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A white 300 dpi page with each text as a large black line, one line under the other.</summary>
        internal static MagickImage TextPage(params string[] lines)
        {
            var image = new MagickImage(MagickColors.White, 1700, 300 + 200 * (uint)lines.Length);
            image.Density = new Density(300, 300, DensityUnit.PixelsPerInch);
            for (int i = 0; i < lines.Length; i++)
            {
                new Drawables().Font(Font).FontPointSize(24).FillColor(MagickColors.Black).Text(100, 250 + 200 * i, lines[i]).Draw(image);
            }
            return image;
        }

        /// <summary>Writes the pages as one image file (a multi-page TIFF when the name ends in .tif).</summary>
        internal static string ImageFile(string dir, string name, params MagickImage[] pages)
        {
            var path = Path.Combine(dir, name);
            using var collection = new MagickImageCollection();
            foreach (var page in pages)
            {
                collection.Add(page);
            }
            collection.Write(path);
            return path;
        }

        /// <summary>A white 300 dpi page with a Code 128 barcode of each value, one under the other.</summary>
        internal static MagickImage BarcodePage(params string[] values)
        {
            var image = new MagickImage(MagickColors.White, 1700, 200 + 400 * (uint)values.Length);
            image.Density = new Density(300, 300, DensityUnit.PixelsPerInch);
            var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.CODE_128, Options = new EncodingOptions { Width = 900, Height = 250, Margin = 10 } };
            for (int i = 0; i < values.Length; i++)
            {
                var data = writer.Write(values[i]);
                using var code = new MagickImage(data.Pixels, new PixelReadSettings((uint)data.Width, (uint)data.Height, StorageType.Char, PixelMapping.BGRA));
                image.Composite(code, 100, 100 + 400 * i, CompositeOperator.Over);
            }
            return image;
        }

        /// <summary>A PDF with real text (no image), one page per text.</summary>
        internal static string TextPdf(string dir, string name, params string[] pageTexts)
        {
            return Pdf(dir, name, null, pageTexts.Select(text => new[] { text }).ToArray());
        }

        /// <summary>A one-page PDF with the lines as real text (one text run each, from the top-left) over an optional page image.</summary>
        internal static string PdfPage(string dir, string name, MagickImage image, params string[] lines)
        {
            return Pdf(dir, name, image, lines);
        }

        /// <summary>A workflow document holding the given files, one medium each, as the host builds it.</summary>
        internal static WorkflowDocument Document(params string[] files)
        {
            var wfd = new WorkflowDocument(Path.GetFileName(files[0]), files[0]);
            foreach (var file in files)
            {
                wfd.Media.Add(new Medium { FileName = file });
            }
            return wfd;
        }

        // Each page holds its lines as real text over the image, when there is one.
        private static string Pdf(string dir, string name, MagickImage image, params string[][] pages)
        {
            GlobalFontSettings.FontResolver ??= new FileFontResolver();
            var path = Path.Combine(dir, name);
            using var document = new PdfDocument();
            foreach (var lines in pages)
            {
                var page = document.AddPage();
                using var gfx = XGraphics.FromPdfPage(page);
                if (image != null)
                {
                    using var stream = new MemoryStream(image.ToByteArray(MagickFormat.Jpeg));
                    using var ximage = XImage.FromStream(stream);
                    gfx.DrawImage(ximage, 0, 0, page.Width.Point, page.Height.Point);
                }
                for (int i = 0; i < lines.Length; i++)
                {
                    gfx.DrawString(lines[i], new XFont("DejaVu Sans", 14), XBrushes.Black, new XPoint(72, 100 + 30 * i));
                }
            }
            document.Save(path);
            return path;
        }

        private sealed class FileFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo("DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes(Font);
            }
        }
    }

    /// <summary>The host's running process: it hands out the documents and keeps the licence tallies.</summary>
    internal class TestDocumentProcess : IDocumentProcess, IWorkflow
    {
        public TestDocumentProcess(params WorkflowDocument[] documents)
        {
            Documents = new List<WorkflowDocument>(documents);
        }

        public int ProcessId => 1;
        public List<WorkflowDocument> Documents { get; }
        // Like the host's, these lists leave out the documents that went to Error.
        public List<WorkflowDocument> CurrentExportDocuments => Documents.FindAll(d => d.DocumentState.State != DocumentState.DocumentStates.Error);
        public IEnumerable<WorkflowDocument> AllExportDocuments => CurrentExportDocuments;
        public IWorkflow ISelectedWorkflow => this;
        public bool IgnoreErrorDocuments { get; set; }
        public int Units { get; private set; }
        public int Pages { get; private set; }

        public void UpdateAnonLicense(int units, int pages)
        {
            lock (this)
            {
                Units += units;
                Pages += pages;
            }
        }
    }
}
