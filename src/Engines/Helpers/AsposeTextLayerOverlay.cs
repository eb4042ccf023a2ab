using System;
using System.IO;
using CECommon;
using CECommon.Structures;
using FREngine;
using IImage = FREngine.IImage;

namespace CEActRecognition.Engines.Helpers
{
    /// <summary>
    /// Re-applies an invisible (text-rendering-mode 3) text layer onto the
    /// final PDF using Aspose.Pdf, based on OCR word positions.
    /// </summary>
    internal class AsposeTextLayerOverlay
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;

        public AsposeTextLayerOverlay(IProgress<ProgressMessage> progress, int processId)
        {
            _progress = progress;
            _processId = processId;
        }

        public void Overlay(string srcFile, Medium currMedia, OcrResult ocrResult)
        {
            AsposeSave(srcFile, currMedia, ocrResult);
        }

        /// <summary>
        /// Uses Aspose.Pdf to OVERWRITE the ABBYY‑produced *_cap.pdf with an
        /// invisible (text‑rendering‑mode 3) text layer aligned to OCR words.
        /// </summary>
        public void AsposeSave(string srcFile, Medium currMedia, OcrResult ocrResult)
        {
            string pdfOut = BuildOutputName(srcFile); // ABBYY output that we will overwrite

            try
            {
                using (var fsIn = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var doc = new Aspose.Pdf.Document(fsIn))
                {
                    foreach (var pg in ocrResult.Pages)
                    {
                        int pageNo = pg.PageIndex + 1; // Aspose 1‑based
                        if (pageNo < 1 || pageNo > doc.Pages.Count) continue;

                        var page = doc.Pages[pageNo];

                        // keep user‑rotation logic -------------------------------------
                        RemoveExistingTextLayer(page);
                        double devW, devH;
                        if (page.Rotate == Aspose.Pdf.Rotation.on90 ||
                            page.Rotate == Aspose.Pdf.Rotation.on270)
                        {
                            devW = page.MediaBox.Height;
                            devH = page.MediaBox.Width;
                        }
                        else
                        {
                            devW = page.MediaBox.Width;
                            devH = page.MediaBox.Height;
                        }

                        double offX = page.MediaBox.LLX;
                        double offY = page.MediaBox.LLY;

                        var tb = new Aspose.Pdf.Text.TextBuilder(page);

                        foreach (var w in pg.Words)
                        {
                            if (string.IsNullOrWhiteSpace(w.Text))
                                continue;

                            // ① normalised → device‑pixels
                            double dx = offX + w.Left * devW;
                            double wordHeight = w.Height * devH; // glyph height ≈ word height
                            double wordWidth = w.Width * devW; // glyph width ≈ word width
                            double baseY = offY + (1.0f - w.Top - w.Height) * devH;

                            // ② locate font for this run
                            float charPx =  (float)Math.Max(1, Math.Min(wordHeight * 0.85, 72));

                            // ③ run‑renderer: one run per word, identical for all pages

                            var tf = new Aspose.Pdf.Text.TextFragment(w.Text);
                            var ts = tf.TextState;
                            ts.Font = Aspose.Pdf.Text.FontRepository.FindFont("Arial");
                            ts.FontSize = charPx;
                            ts.ForegroundColor = Aspose.Pdf.Color.Transparent;
                            ts.RenderingMode = Aspose.Pdf.Text.TextRenderingMode.Invisible;

                            if (wordWidth > 0)
                            {
                                double mw = ts.MeasureString(w.Text); // width in px for FontSize
                                if (mw > 0)
                                    ts.HorizontalScaling = (float)((wordWidth / mw) * 100.0);
                            }

                            tf.Position = new Aspose.Pdf.Text.Position(dx, baseY);
                            tb.AppendText(tf);
                        }
                    }

                    // ④ overwrite the ABBYY file
                    try
                    {
                        var optimize = new Aspose.Pdf.Optimization.OptimizationOptions
                        {
                            AllowReusePageContent = true,
                            LinkDuplcateStreams = true,
                            RemoveUnusedObjects = true,
                            RemoveUnusedStreams = true
                        };
                        doc.OptimizeResources(optimize);
                    }
                    catch {/* optimisation optional */
                    }
                    // The output is opened only now, so a failure above leaves an existing file as it was.
                    using (var fsOut = new FileStream(pdfOut, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        doc.Save(fsOut);
                    }

                    currMedia.FileName = pdfOut;       // now contains OCR layer
                    currMedia.IsPdfRegenerated = true;             // keep status
                    _progress.Report(new ProgressMessage("Invisible text overlay (Aspose) finished.",
                        _processId, ProgressTypes.Status));
                }
            }
            catch (Exception ex)
            {
                _progress.Report(new ProgressMessage(
                    "OverlayTextLayerAspose failed: " + ex.Message + " – keeping original PDF.",
                    _processId, ProgressTypes.Warning));
                currMedia.IsPdfRegenerated = false;
            }
        }

        private static void RemoveExistingTextLayer(Aspose.Pdf.Page page)
        {
            // Create an operator selector that targets all text-showing operations
            var textSelector = new Aspose.Pdf.OperatorSelector(
                new Aspose.Pdf.Operators.TextShowOperator());

            // Process the page contents with our selector
            page.Contents.Accept(textSelector);

            // Delete all selected operators (text display operations)
            page.Contents.Delete(textSelector.Selected);
        }

        private static string BuildOutputName(string srcFile)
            => Path.Combine(
                Path.GetDirectoryName(srcFile),
                Path.GetFileNameWithoutExtension(srcFile) + "_cap.pdf");
    }
}
