using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActRecognition.Engines;
using CECommon;
using CECommon.Structures;
using Xunit;

namespace CEActRecognition.Tests
{
    public class PdfTests
    {
        private static readonly string[] Lines = { "Invoice 4711", "Customer Miller", "Total amount", "Due tomorrow", "Thank you" };

        [Fact]
        public void GeneratedTextPdfIsToldFromAScan()
        {
            var dir = TestInputs.TempDir();
            var engine = new OcrEngineAbbyy(null, 1, CancellationToken.None);

            Assert.True(engine.IsPdfTextGenerated(TestInputs.PdfPage(dir, "text.pdf", null, Lines)));
            Assert.False(engine.IsPdfTextGenerated(TestInputs.ImageFile(dir, "scan.pdf", TestInputs.TextPage(Lines))));
        }

        [Fact]
        public void OnlyTextOutsideImagesAndBeyondAHeaderMakesAPdfGenerated()
        {
            var dir = TestInputs.TempDir();
            var messages = new List<ProgressMessage>();
            var engine = new OcrEngineAbbyy(new ConsoleProgress<ProgressMessage>(messages.Add), 1, CancellationToken.None);

            // A text layer over the page image (a searchable scan), and a page with no more than a header.
            Assert.False(engine.IsPdfTextGenerated(TestInputs.PdfPage(dir, "searchable.pdf", TestInputs.TextPage("scan"), Lines)));
            Assert.False(engine.IsPdfTextGenerated(TestInputs.PdfPage(dir, "header.pdf", null, Lines.Take(3).ToArray())));
            // Not a PDF by name; an empty file named .pdf is reported and taken as not generated.
            Assert.False(engine.IsPdfTextGenerated(TestInputs.ImageFile(dir, "page.tif", TestInputs.TextPage("Invoice"))));
            var empty = Path.Combine(dir, "empty.pdf");
            File.WriteAllBytes(empty, new byte[0]);
            Assert.False(engine.IsPdfTextGenerated(empty));
            Assert.Contains(messages, m => m.Text.StartsWith("IsPdfTextGenerated check failed"));
        }

        [Fact]
        public void WordsOfATwoPagePdfComeWithTheirPagesAndPositions()
        {
            var dir = TestInputs.TempDir();
            var pdf = TestInputs.TextPdf(dir, "text.pdf", "alpha beta", "gamma delta");

            var result = new PdfReader().ExtractWords(pdf, new OcrResult(), false);
            Assert.Equal(pdf, result.MediaFileName);
            Assert.Equal(new[] { 0, 1 }, result.Pages.Select(p => p.PageIndex));
            Assert.Equal(new[] { "alpha", "beta" }, result.Pages[0].Words.Select(w => w.Text));
            Assert.Equal(new[] { "gamma", "delta" }, result.Pages[1].Lines.Single().Words.Select(w => w.Text));
            var alpha = result.Pages[0].Words[0];
            var beta = result.Pages[0].Words[1];
            // Drawn at 72 pt from the left, baseline 100 pt from the top of an A4 page: fractions of the page.
            Assert.InRange(alpha.Left, 0.11, 0.13);
            Assert.InRange(alpha.Top, 0.09, 0.12);
            Assert.InRange(alpha.Height, 0.01, 0.04);
            Assert.True(beta.Left > alpha.Right);

            // Only the listed (0-based) pages; a page the file does not have is left out.
            var second = new PdfReader().ExtractWords(pdf, new OcrResult(), false, new List<int> { 1, 5 });
            Assert.Equal(new[] { 1 }, second.Pages.Select(p => p.PageIndex));
            Assert.Equal("gamma", second.Pages[0].Words[0].Text);
        }

        [Fact]
        public void PdfsOfMoreThanFivePagesAreReadInChunksKeepingThePageIndices()
        {
            var dir = TestInputs.TempDir();
            var texts = Enumerable.Range(0, 7).Select(i => "page" + i + " words").ToArray();
            var pdf = TestInputs.TextPdf(dir, "long.pdf", texts);

            var all = new PdfReader().ExtractWords(pdf, new OcrResult(), false);
            Assert.Equal(Enumerable.Range(0, 7), all.Pages.Select(p => p.PageIndex));
            Assert.Equal(texts.Select(t => t.Split(' ')[0]), all.Pages.Select(p => p.Words[0].Text));
            // No list means every page, as in the overload without one.
            Assert.Equal(Enumerable.Range(0, 7), new PdfReader().ExtractWords(pdf, new OcrResult(), false, null).Pages.Select(p => p.PageIndex));

            // Five listed pages fill one chunk; the rest (here page 6, page 5 left out) is read on its own.
            var listed = new List<int> { 0, 1, 2, 3, 4, 6 };
            var some = new PdfReader().ExtractWords(pdf, new OcrResult(), false, listed);
            Assert.Equal(listed, some.Pages.Select(p => p.PageIndex));
            Assert.Equal(listed.Select(i => "page" + i), some.Pages.Select(p => p.Words[0].Text));
        }
    }
}
