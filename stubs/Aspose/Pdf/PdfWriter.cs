// Stand-in for Aspose.Pdf (commercial, not available here): writing a document with PDFsharp. Pages are imported from
// their source PDFs, then crop boxes, deleted operators, image paragraphs (converted with Magick.NET) and invisible text
// are applied. Text uses one sans-serif system font through a PDFsharp fallback font resolver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Pdf.Text;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    internal static class PdfWriter
    {
        private const string FaceName = "StandInSans";
        private static readonly object fontLock = new object();

        internal static void Write(Document doc, Stream output)
        {
            var imports = new Dictionary<SourcePdf, PdfSharp.Pdf.PdfDocument>();
            using (var ps = new PdfSharp.Pdf.PdfDocument())
            {
                if (doc.Optimization != null)
                {
                    ps.Options.CompressContentStreams = true;
                    ps.Options.FlateEncodeMode = PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression;
                }
                int quality = doc.Optimization != null && doc.Optimization.CompressImages && doc.Optimization.ImageQuality > 0
                    ? doc.Optimization.ImageQuality : 75;
                foreach (var page in doc.Pages)
                {
                    PdfSharp.Pdf.PdfPage psPage;
                    if (page.Source != null)
                    {
                        if (!imports.TryGetValue(page.Source, out var import))
                        {
                            import = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(page.Source.Bytes, false), PdfDocumentOpenMode.Import);
                            imports[page.Source] = import;
                        }
                        psPage = ps.AddPage(import.Pages[page.SourceNumber - 1]);
                    }
                    else
                    {
                        psPage = ps.AddPage();
                        psPage.Width = XUnit.FromPoint(page.PageInfo.Width);
                        psPage.Height = XUnit.FromPoint(page.PageInfo.Height);
                    }
                    WritePage(page, psPage, quality);
                }
                ps.Save(output, false);
            }
            foreach (var import in imports.Values)
            {
                import.Dispose();
            }
        }

        private static void WritePage(Page page, PdfSharp.Pdf.PdfPage psPage, int quality)
        {
            if (page.CropBoxSet != null)
            {
                var r = page.CropBoxSet;
                psPage.CropBox = new PdfSharp.Pdf.PdfRectangle(new XPoint(r.LLX, r.LLY), new XPoint(r.URX, r.URY));
            }
            if (page.DeletedOperators.Count > 0)
            {
                var content = ContentReader.ReadContent(psPage);
                var counts = new Dictionary<string, int>();
                RemoveOperators(content, page.DeletedOperators, counts);
                psPage.Contents.ReplaceContent(content);
            }
            if (page.Paragraphs.Count == 0 && page.AddedText.Count == 0)
            {
                return;
            }
            using (var gfx = XGraphics.FromPdfPage(psPage, XGraphicsPdfPageOptions.Append))
            {
                DrawImages(page, gfx, quality);
                if (page.AddedText.Count > 0)
                {
                    DrawText(page, psPage, gfx);
                }
            }
        }

        private static void RemoveOperators(CSequence sequence, List<Operator> deleted, Dictionary<string, int> counts)
        {
            for (int i = 0; i < sequence.Count; i++)
            {
                if (sequence[i] is CSequence inner)
                {
                    RemoveOperators(inner, deleted, counts);
                }
                else if (sequence[i] is COperator op)
                {
                    counts.TryGetValue(op.Name, out int n);
                    counts[op.Name] = n + 1;
                    if (deleted.Any(d => d.Name == op.Name && d.Ordinal == n))
                    {
                        sequence.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        // Image paragraphs one below the other from the top-left margin corner, at their own size
        // (pixels / resolution; 72 dpi when unknown), scaled down to fit inside the margins.
        private static void DrawImages(Page page, XGraphics gfx, int quality)
        {
            var info = page.PageInfo;
            var margin = info.Margin;
            double y = margin.Top;
            foreach (var image in page.Paragraphs)
            {
                image.ImageStream.Position = 0;
                byte[] data;
                double width, height;
                using (var mi = new MagickImage(image.ImageStream))
                {
                    var density = mi.Density.ChangeUnits(DensityUnit.PixelsPerInch);
                    width = mi.Width * 72.0 / (density.X > 0 ? density.X : 72);
                    height = mi.Height * 72.0 / (density.Y > 0 ? density.Y : 72);
                    if (image.IsBlackWhite)
                    {
                        mi.Threshold(new Percentage(50));
                        mi.ColorType = ColorType.Palette;
                        mi.Depth = 1;
                        mi.Format = MagickFormat.Bmp3;   // 1-bit BMP: PDFsharp embeds it as a 1-bit indexed image
                    }
                    else
                    {
                        mi.Format = MagickFormat.Jpeg;
                        mi.Quality = (uint)quality;
                    }
                    data = mi.ToByteArray();
                }
                // Each image shrinks to fit the space left below the one before it, and no page is
                // ever added, unlike Aspose.Pdf, which moves paragraphs that don't fit onto a
                // following page.
                double scale = Math.Min(1, Math.Min((info.Width - margin.Left - margin.Right) / width, (info.Height - y - margin.Bottom) / height));
                using (var ms = new MemoryStream(data))
                using (var ximage = PdfSharp.Drawing.XImage.FromStream(ms))
                {
                    gfx.DrawImage(ximage, margin.Left, y, width * scale, height * scale);
                }
                y += height * scale;
            }
        }

        // Text in rendering mode 3 (invisible). Positions are in the visual frame (as the caller sees the page,
        // /Rotate applied) plus the media box origin; they are mapped back to the unrotated page for PDFsharp.
        private static void DrawText(Page page, PdfSharp.Pdf.PdfPage psPage, XGraphics gfx)
        {
            EnsureFontResolver();
            var media = psPage.MediaBox;
            double w = media.Width, h = media.Height;
            int rotate = page.Rotate == Rotation.on90 ? 90 : page.Rotate == Rotation.on180 ? 180 : page.Rotate == Rotation.on270 ? 270 : 0;
            // Every added fragment is written invisible whatever its TextState.RenderingMode is,
            // unlike Aspose.Pdf, which draws FillText fragments visibly.
            gfx.Internals.ContentStringBuilder.Append("3 Tr\n");
            foreach (var fragment in page.AddedText.Where(f => f.Position != null && !string.IsNullOrEmpty(f.Text)))
            {
                var state = fragment.TextState;
                double vx = fragment.Position.XIndent - media.X1;
                double vy = fragment.Position.YIndent - media.Y1;
                double ux = rotate == 90 ? w - vy : rotate == 180 ? w - vx : rotate == 270 ? vy : vx;
                double uy = rotate == 90 ? vx : rotate == 180 ? h - vy : rotate == 270 ? h - vx : vy;
                var saved = gfx.Save();
                gfx.TranslateTransform(ux, h - uy);
                gfx.RotateTransform(-rotate);
                gfx.ScaleTransform(state.HorizontalScaling > 0 ? state.HorizontalScaling / 100.0 : 1, 1);
                // TextState.Font and ForegroundColor are not used: each fragment is drawn in the
                // one system sans face, whereas Aspose.Pdf uses the font and color set in
                // TextState.
                gfx.DrawString(fragment.Text, new XFont(FaceName, Math.Max(0.1, state.FontSize)), XBrushes.Black, 0, 0);
                gfx.Restore(saved);
            }
        }

        /// <summary>
        /// Measures in the one system sans face whatever font the caller chose, so widths can
        /// differ from Aspose.Pdf's TextState.MeasureString, which uses TextState.Font.
        /// </summary>
        internal static double MeasureWidth(string text, double fontSize)
        {
            EnsureFontResolver();
            var gfx = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return gfx.MeasureString(text, new XFont(FaceName, Math.Max(0.1, fontSize))).Width;
        }

        private static void EnsureFontResolver()
        {
            lock (fontLock)
            {
                if (GlobalFontSettings.FallbackFontResolver == null)
                {
                    GlobalFontSettings.FallbackFontResolver = new SystemSansResolver();
                }
            }
        }

        // Every family resolves to one sans-serif TrueType font of the system.
        private sealed class SystemSansResolver : IFontResolver
        {
            private byte[] font;

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new FontResolverInfo(FaceName);

            public byte[] GetFont(string faceName)
            {
                if (font == null)
                {
                    var path = new[]
                    {
                        "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
                        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
                    }.FirstOrDefault(File.Exists)
                        ?? Directory.EnumerateFiles("/usr/share/fonts", "*.ttf", SearchOption.AllDirectories).First();
                    font = File.ReadAllBytes(path);
                }
                return font;
            }
        }
    }
}
