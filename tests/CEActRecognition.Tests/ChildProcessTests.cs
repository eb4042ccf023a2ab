using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CECommon;
using CECommon.Structures;
using Xunit;

namespace CEActRecognition.Tests
{
    [Collection("Engine")]
    public class ChildProcessTests
    {
        [Fact]
        public void LongPdfIsSplitOverChildProcessesWhoseLicenceRefusalEndsTheRun()
        {
            var dir = TestInputs.TempDir();
            var pdf = TestInputs.ImageFile(dir, "scan.pdf", Enumerable.Range(1, 5).Select(i => TestInputs.BarcodePage("P" + i)).ToArray());
            var settings = new BarcodeSettings { BarcodeEngineSettings = new BarcodeEngineAsposeSettings { MaxProcessors = 2, Types = new List<BarCodeReadType> { BarCodeReadType.Code128 } }, Region = new Region() };
            var messages = new List<ProgressMessage>();
            var progress = new ConsoleProgress<ProgressMessage>(m => { lock (messages) messages.Add(m); });

            // The host's profile look-ups, which the parent calls before it writes the settings for the children.
            Func<Guid, CleanupSettings> cleanup = id => new CleanupSettings { IsDefault = true };
            Func<Guid, CleanupAdvancedSettings> advanced = id => new CleanupAdvancedSettings { IsDefault = true };
            Func<Guid, BaseRecognitionSettings> ocr = id => new OcrSettings { IsDefault = true };
            BaseRecognitionSettings.GetImageCleanupSettings += cleanup;
            BaseRecognitionSettings.GetImageCleanupAdvancedSettings += advanced;
            BarcodeSettings.GetIncludedOcrSettings += ocr;
            Exception ex;
            var started = DateTime.UtcNow;
            try
            {
                ex = Record.Exception(() => new Recognizer(progress, 7, CancellationToken.None).PerformBarcode(pdf, settings, null, null, null));
            }
            finally
            {
                BaseRecognitionSettings.GetImageCleanupSettings -= cleanup;
                BaseRecognitionSettings.GetImageCleanupAdvancedSettings -= advanced;
                BarcodeSettings.GetIncludedOcrSettings -= ocr;
            }

            // No result: a child stops at its licence lines (past the six arguments it reads first), its refusal
            // reaches the parent's progress as an error, and its exit code ends the run (the other child is killed).
            Assert.Equal("An error occurred in an external process", ex?.Message);
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(30));
            lock (messages)
            {
                Assert.Contains(messages, m => m.Type == ProgressTypes.Error && m.Text.Contains("No licence can be set"));
                Assert.DoesNotContain(messages, m => m.Text.Contains("IndexOutOfRange"));
            }

            // What the failed children leave: the page chunks (pages 1-2 and 3-5) and the settings they were to read.
            Assert.Equal(new[] { "scan.pdf", "scan.pdf_temp0.pdf", "scan.pdf_temp0.pdf.xml", "scan.pdf_temp1.pdf", "scan.pdf_temp1.pdf.xml" },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            var chunk = Path.Combine(dir, "scan.pdf_temp1.pdf");
            using (var read = UglyToad.PdfPig.PdfDocument.Open(chunk))
            {
                Assert.Equal(3, read.NumberOfPages);
            }

            // The child's own work past its licence lines (action GetBarcode, pages "2|3|4"), on what the parent left.
            var childSettings = ObjectXmlSerializer.DeSerializeObjectFromFile<BarcodeSettings>(chunk + ".xml");
            childSettings.BarcodeEngineSettings.Types.RemoveAt(0);
            childSettings.BarcodeEngineSettings.MaxProcessors = 1;
            var result = new Recognizer(progress, 7, CancellationToken.None).PerformBarcode(chunk, childSettings, new List<int> { 2, 3, 4 }, null, null).Single();
            Assert.Equal(new[] { 2, 3, 4 }, result.Pages.Select(p => p.PageIndex));
            Assert.Equal(new[] { "P3", "P4", "P5" }, result.Pages.Select(p => p.Words.Single().Text));
            Assert.All(result.Pages, p => Assert.InRange(p.Words[0].Left, 0.01, 0.2));
            Directory.Delete(dir, true);
        }
    }
}
