// Stand-in for the FREngine OCR SDK (commercial, not available here): export. XML in the layout that the module's
// AbbyyParser reads, PDF with PDFsharp (page image + invisible text, render mode 3).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FREngine
{
    internal static class FrExporter
    {
        // The module exports XML (FEF_XMLEx, with XMLExportParams) and PDF (FEF_PDF, with PDFExportParams).
        internal static void Export(List<FRPage> pages, string path, FileExportFormatEnum format, object exportParams)
        {
            if (format == FileExportFormatEnum.FEF_XMLEx)
            {
                WriteXml(pages, path);
            }
            else
            {
                WritePdf(pages, path, (PDFExportParams)exportParams);
            }
        }

        internal static void WriteXml(List<FRPage> pages, string path)
        {
            using var writer = new StreamWriter(path, false, new UTF8Encoding(false)) { NewLine = "\n" };
            writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            writer.WriteLine($"<document version=\"1.0\" producer=\"FREngine stand-in\" pagesCount=\"{pages.Count}\">");
            foreach (var page in pages)
            {
                writer.WriteLine($"<page width=\"{page.Width}\" height=\"{page.Height}\" resolution=\"{page.Dpi}\">");
                if (page.Recognized)
                {
                    foreach (var block in page.FrLayout.Items)
                    {
                        WriteBlock(writer, block);
                    }
                }
                writer.WriteLine("</page>");
            }
            writer.WriteLine("</document>");
        }

        private static void WriteBlock(StreamWriter writer, FrBlock block)
        {
            switch (block.Type)
            {
                case BlockTypeEnum.BT_Text:
                    writer.WriteLine($"<block blockType=\"Text\" {Box(block.FrRegion.Bounds)}>");
                    writer.WriteLine("<text>");
                    foreach (var paragraph in block.Paragraphs)
                    {
                        writer.WriteLine("<par>");
                        foreach (var line in paragraph.LineList)
                        {
                            writer.WriteLine($"<line baseline=\"{line.Bottom}\" {Box(line.Box)}>");
                            writer.WriteLine("<formatting>");
                            foreach (var c in line.Chars())
                            {
                                var suspicious = paragraph.IsSuspicious(c) ? " suspicious=\"1\"" : "";
                                writer.WriteLine($"<charParams {Box(c.Box)} charConfidence=\"{c.Confidence}\" wordStart=\"{(c.WordStart ? 1 : 0)}\"{suspicious}>{Escape(c.Char.ToString())}</charParams>");
                            }
                            writer.WriteLine("</formatting>");
                            writer.WriteLine("</line>");
                        }
                        writer.WriteLine("</par>");
                    }
                    writer.WriteLine("</text>");
                    writer.WriteLine("</block>");
                    break;
                case BlockTypeEnum.BT_Barcode:
                    var box = block.BarcodeBox ?? block.FrRegion.Bounds;
                    writer.WriteLine($"<block blockType=\"Barcode\" {Box(box)}>");
                    if (block.BarcodeValue != null)
                    {
                        writer.WriteLine("<text>");
                        writer.WriteLine("<par>");
                        writer.WriteLine($"<line baseline=\"{box.Bottom}\" {Box(box)}>");
                        writer.WriteLine("<formatting>");
                        writer.WriteLine($"<charParams {Box(box)} charConfidence=\"100\" wordStart=\"1\">{Escape(block.BarcodeValue)}</charParams>");
                        writer.WriteLine("</formatting>");
                        writer.WriteLine("</line>");
                        writer.WriteLine("</par>");
                        writer.WriteLine("</text>");
                    }
                    writer.WriteLine("</block>");
                    break;
                case BlockTypeEnum.BT_Checkmark:
                    writer.WriteLine($"<block blockType=\"Checkmark\" {Box(block.FrRegion.Bounds)}>");
                    writer.WriteLine("</block>");
                    break;
            }
        }

        private static string Box(FrRect r) => $"l=\"{r.Left}\" t=\"{r.Top}\" r=\"{r.Right}\" b=\"{r.Bottom}\"";

        private static string Escape(string text)
        {
            var result = new StringBuilder();
            foreach (var c in text ?? "")
            {
                switch (c)
                {
                    case '&': result.Append("&amp;"); break;
                    case '<': result.Append("&lt;"); break;
                    case '>': result.Append("&gt;"); break;
                    case '"': result.Append("&quot;"); break;
                    default:
                        if (c >= 0x20 || c == '\t') result.Append(c);
                        break;
                }
            }
            return result.ToString();
        }

        // One PDF page per document page, as large as the image at its resolution; the image fills the page and
        // the recognised words lie over it as invisible text (visible and without the image for PEM_TextOnly).
        internal static void WritePdf(List<FRPage> pages, string path, PDFExportParams parameters)
        {
            var keep = new List<IDisposable>();
            try
            {
                using var pdf = new PdfDocument();
                // Content streams stay uncompressed: PDFsharp's deflated streams here end without a valid checksum.
                pdf.Options.CompressContentStreams = false;
                var font = new PdfDictionary(pdf);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
                pdf.Internals.AddObject(font);
                bool textOnly = parameters.TextExportMode == PDFExportModeEnum.PEM_TextOnly;
                foreach (var page in pages)
                {
                    double scale = 72.0 / page.Dpi;
                    var pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromPoint(page.Width * scale);
                    pdfPage.Height = XUnit.FromPoint(page.Height * scale);
                    if (!textOnly)
                    {
                        var stream = new MemoryStream(PageImageBytes(page, parameters));
                        keep.Add(stream);
                        var image = XImage.FromStream(stream);
                        keep.Add(image);
                        using var graphics = XGraphics.FromPdfPage(pdfPage);
                        graphics.DrawImage(image, 0, 0, page.Width * scale, page.Height * scale);
                    }
                    if (parameters.TextExportMode != PDFExportModeEnum.PEM_ImageOnly)
                    {
                        AddText(pdfPage, font, page, scale, textOnly);
                    }
                }
                pdf.Save(path);
            }
            finally
            {
                keep.ForEach(d => d.Dispose());
            }
        }

        // The page image at the export resolution and colority: JPEG (JpegQuality) for colour and grey, 1-bit BMP for
        // black-and-white (PDFsharp refuses 1-bit PNG), PNG when the colour formats ask for lossless (LZW/ZIP).
        private static byte[] PageImageBytes(FRPage page, PDFExportParams parameters)
        {
            using var image = page.LoadImage();
            if (parameters.Resolution > 0 && parameters.Resolution < page.Dpi)
            {
                double ratio = (double)parameters.Resolution / page.Dpi;
                image.Resize(ImageIo.Scaled(page.Width, ratio), ImageIo.Scaled(page.Height, ratio));
            }
            bool blackWhite = parameters.Colority == PictureColorityModeEnum.PCM_BlackWhite || page.ColorType == ImageColorTypeEnum.ICT_BlackWhite;
            if (blackWhite)
            {
                ImageIo.Convert(image, ImageKind.BlackWhite);
            }
            else if (parameters.Colority == PictureColorityModeEnum.PCM_Grayscale || page.ColorType == ImageColorTypeEnum.ICT_Gray)
            {
                ImageIo.Convert(image, ImageKind.Gray);
            }
            var formats = parameters.PictureCompressionParams.ColorPictureFormats;
            bool lossless = blackWhite || (formats != 0 && (formats & (int)ColorPictureFormatsEnum.CPF_JPEG) == 0 && (formats & (int)(ColorPictureFormatsEnum.CPF_LZW | ColorPictureFormatsEnum.CPF_ZIP)) != 0);
            if (lossless)
            {
                return image.ToByteArray(blackWhite ? MagickFormat.Bmp : MagickFormat.Png);
            }
            var quality = parameters.PictureCompressionParams.JpegQuality;
            image.Quality = (uint)Math.Clamp(quality > 0 ? quality : 75, 1, 100);
            return image.ToByteArray(MagickFormat.Jpeg);
        }

        private static void AddText(PdfPage pdfPage, PdfDictionary font, FRPage page, double scale, bool visible)
        {
            var words = page.Recognized
                ? page.FrLayout.Items.Where(b => b.Type == BlockTypeEnum.BT_Text).SelectMany(b => b.Paragraphs).SelectMany(p => p.LineList).SelectMany(l => l.Words).ToList()
                : new List<FrWord>();
            if (words.Count == 0) return;
            var content = new StringBuilder();
            content.Append("BT\n").Append(visible ? "0" : "3").Append(" Tr\n");
            double pageHeight = page.Height * scale;
            foreach (var word in words)
            {
                double size = Math.Max(1, word.Box.Height * scale);
                double width = Math.Max(1, word.Box.Width * scale);
                double stretch = 100 * width / Math.Max(0.1, EmWidth(word.Text) * size);
                double x = word.Box.Left * scale;
                double y = pageHeight - word.Box.Bottom * scale + 0.2 * size;
                var bytes = Encoding.Latin1.GetBytes(new string(word.Text.Select(c => c <= 0xFF ? c : '?').ToArray()));
                content.Append(string.Format(CultureInfo.InvariantCulture, "/FOcr {0:0.##} Tf {1:0.##} Tz 1 0 0 1 {2:0.##} {3:0.##} Tm <{4}> Tj\n",
                    size, stretch, x, y, Convert.ToHexString(bytes)));
            }
            content.Append("ET\n");
            var fonts = pdfPage.Resources.Elements.GetDictionary("/Font");
            if (fonts == null)
            {
                fonts = new PdfDictionary(pdfPage.Owner);
                pdfPage.Resources.Elements["/Font"] = fonts;
            }
            fonts.Elements["/FOcr"] = font.Reference;
            pdfPage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
        }

        // Rough advance of a word in Helvetica, in ems, so that the stretched word fills its box and does not run into the next one.
        private static double EmWidth(string text)
        {
            return text.Sum(c => "iljI.,:;'!|".IndexOf(c) >= 0 ? 0.25 : "ftr()[]/-\" ".IndexOf(c) >= 0 ? 0.33 : "mwMW@%".IndexOf(c) >= 0 ? 0.85 : char.IsUpper(c) ? 0.7 : 0.56);
        }
    }
}
