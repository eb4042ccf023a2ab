// Stand-in for the FREngine OCR SDK (commercial, not available here): reading, converting and writing page images with Magick.NET
// (PDF pages rasterised at 300 dpi through ghostscript), PDF facts with PDFsharp.
using System;
using System.IO;
using System.Linq;
using ImageMagick;
using ImageMagick.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace FREngine
{
    /// <summary>
    /// Page images are read, converted and written with Magick.NET, and facts about PDFs come from
    /// PDFsharp. Sniff picks the format from the first bytes of the file. ReadSettings turns that
    /// format into a one-frame read, with PDFs at DefaultDpi, for ReadPage. ReadPage rejects pages
    /// wider or taller than MaxSide, flattens transparency onto white and reports the dpi and
    /// colour type. Convert, Apply and Write then change the image in place and save it, while
    /// Luminance and DarkPercent measure its dark pixels. CountPages, HasPdfTextLayer and PdfInfo
    /// open PDFs through PDFsharp, and CountPages falls back to a Magick.NET ping when PDFsharp
    /// fails.
    /// </summary>
    internal enum ImageKind { Color, Gray, BlackWhite, Preview }

    internal static class ImageIo
    {
        // PDF pages are rasterised at this resolution; images that carry none are taken to have it.
        internal const int DefaultDpi = 300;
        internal const int MaxSide = 32512;
        internal const int PreviewSide = 256;

        // The file type is taken from the content, not the extension.
        internal static MagickFormat? Sniff(string path)
        {
            var head = new byte[8];
            using (var stream = File.OpenRead(path))
            {
                stream.ReadExactly(head, 0, (int)Math.Min(head.Length, stream.Length));
            }
            if (head[0] == '%' && head[1] == 'P' && head[2] == 'D' && head[3] == 'F') return MagickFormat.Pdf;
            if ((head[0] == 'I' && head[1] == 'I' && head[2] == 42) || (head[0] == 'M' && head[1] == 'M' && head[3] == 42)) return MagickFormat.Tiff;
            if (head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G') return MagickFormat.Png;
            if (head[0] == 0xFF && head[1] == 0xD8) return MagickFormat.Jpeg;
            if (head[0] == 'G' && head[1] == 'I' && head[2] == 'F') return MagickFormat.Gif;
            if (head[0] == 'B' && head[1] == 'M') return MagickFormat.Bmp;
            return null;
        }

        internal static int CountPages(string path)
        {
            var format = Sniff(path);
            if (format == MagickFormat.Pdf)
            {
                try
                {
                    using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                    return pdf.PageCount;
                }
                catch (Exception)
                {
                    // fall back to ghostscript through Magick.NET
                }
            }
            using var images = new MagickImageCollection();
            images.Ping(path, ReadSettings(format, null));
            return images.Count;
        }

        internal static MagickReadSettings ReadSettings(MagickFormat? format, int? pageIndex)
        {
            var settings = new MagickReadSettings();
            if (format.HasValue) settings.Format = format.Value;
            if (format == MagickFormat.Pdf) settings.Density = new Density(DefaultDpi, DefaultDpi, DensityUnit.PixelsPerInch);
            if (pageIndex.HasValue)
            {
                settings.FrameIndex = (uint)pageIndex.Value;
                settings.FrameCount = 1;
            }
            return settings;
        }

        // One page of a file, flattened onto white; dpi from the file (PDF: 300).
        internal static MagickImage ReadPage(string path, MagickFormat? format, int pageIndex, out int dpi, out ImageColorTypeEnum colorType)
        {
            var image = new MagickImage(path, ReadSettings(format, pageIndex));
            if (image.Width > MaxSide || image.Height > MaxSide)
            {
                var size = $"{image.Width} x {image.Height}";
                image.Dispose();
                throw new Exception($"The image is too large ({size} pixels); the largest size is (32512 x 32512).");
            }
            if (image.HasAlpha)
            {
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
            }
            dpi = format == MagickFormat.Pdf ? DefaultDpi : Dpi(image);
            image.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
            colorType = image.DetermineColorType() switch
            {
                ColorType.Bilevel => ImageColorTypeEnum.ICT_BlackWhite,
                ColorType.Grayscale or ColorType.GrayscaleAlpha => ImageColorTypeEnum.ICT_Gray,
                _ => ImageColorTypeEnum.ICT_Color
            };
            return image;
        }

        internal static int Dpi(IMagickImage<byte> image)
        {
            var density = image.Density;
            double x = density.Units switch
            {
                DensityUnit.PixelsPerInch => density.X,
                DensityUnit.PixelsPerCentimeter => density.X * 2.54,
                _ => 0
            };
            return x >= 1 ? (int)Math.Round(x) : DefaultDpi;
        }

        internal static void SavePng(IMagickImage<byte> image, string path)
        {
            image.Settings.SetDefine(MagickFormat.Png, "compression-level", "2");
            image.Write(path, MagickFormat.Png);
        }

        // Turns a page image into the requested kind (grey, black-and-white, preview).
        internal static void Convert(IMagickImage<byte> image, ImageKind kind)
        {
            switch (kind)
            {
                case ImageKind.Gray:
                    image.Grayscale();
                    image.ColorType = ColorType.Grayscale;
                    break;
                case ImageKind.BlackWhite:
                    image.Grayscale();
                    image.Threshold(new Percentage(50));
                    image.ColorType = ColorType.Bilevel;
                    break;
                case ImageKind.Preview:
                    var scale = PreviewScale((int)image.Width, (int)image.Height);
                    image.Resize(Scaled((int)image.Width, scale), Scaled((int)image.Height, scale));
                    break;
            }
        }

        internal static double PreviewScale(int width, int height) => Math.Min(1.0, (double)PreviewSide / Math.Max(1, Math.Max(width, height)));

        internal static uint Scaled(int size, double ratio) => (uint)Math.Max(1, Math.Round(size * ratio));

        // Paints the regions of a modification (COLORREF 0x00BBGGRR) and applies its stretch ratio.
        internal static void Apply(IMagickImage<byte> image, ImageModification modification)
        {
            if (modification == null) return;
            foreach (var (region, color) in modification.PaintRegions)
            {
                var drawables = new Drawables()
                    .FillColor(MagickColor.FromRgb((byte)(color & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color >> 16) & 0xFF)))
                    .StrokeOpacity(new Percentage(0));
                foreach (var r in region.Rects)
                {
                    drawables.Rectangle(r.Left, r.Top, r.Right, r.Bottom);
                }
                drawables.Draw(image);
            }
            if (modification.StretchRatio > 0 && Math.Abs(modification.StretchRatio - 1.0) > 1e-6)
            {
                var density = image.Density;
                image.Resize(Scaled((int)image.Width, modification.StretchRatio), Scaled((int)image.Height, modification.StretchRatio));
                image.Density = new Density(density.X * modification.StretchRatio, density.Y * modification.StretchRatio, density.Units);
            }
        }

        // Encoded by the extension of the target; the format enum decides only for unknown extensions.
        internal static void Write(IMagickImage<byte> image, string path, ImageFileFormatEnum format, int? jpegQuality)
        {
            var target = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" or ".jpe" => MagickFormat.Jpeg,
                ".tif" or ".tiff" => MagickFormat.Tiff,
                ".png" => MagickFormat.Png,
                ".gif" => MagickFormat.Gif,
                ".bmp" => MagickFormat.Bmp,
                ".jp2" or ".j2k" => MagickFormat.Jp2,
                _ => FormatOf(format)
            };
            if (target == MagickFormat.Jp2 && !MagickFormatInfo.Create(MagickFormat.Jp2).SupportsWriting)
            {
                target = MagickFormat.Png;
            }
            if (target == MagickFormat.Jpeg)
            {
                image.Quality = (uint)Math.Clamp(jpegQuality ?? 85, 1, 100);
            }
            if (target == MagickFormat.Tiff)
            {
                image.Settings.Compression = image.ColorType == ColorType.Bilevel ? CompressionMethod.Group4
                    : format == ImageFileFormatEnum.IFF_Tiff_Jpeg ? CompressionMethod.JPEG : CompressionMethod.LZW;
            }
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            image.Write(path, target);
        }

        private static MagickFormat FormatOf(ImageFileFormatEnum format)
        {
            var name = format.ToString();
            if (name.Contains("Tiff")) return MagickFormat.Tiff;
            if (name.StartsWith("IFF_J", StringComparison.OrdinalIgnoreCase)) return MagickFormat.Jpeg;
            return MagickFormat.Png;
        }

        // Luminance (0..255) of every pixel of an area, row by row.
        internal static byte[] Luminance(IMagickImage<byte> image, int left, int top, int width, int height)
        {
            using var area = image.CloneArea(left, top, (uint)width, (uint)height);
            using var pixels = area.GetPixelsUnsafe();
            var rgb = pixels.ToByteArray(PixelMapping.RGB);
            var luma = new byte[width * height];
            for (int i = 0; i < luma.Length; i++)
            {
                luma[i] = (byte)((rgb[3 * i] * 299 + rgb[3 * i + 1] * 587 + rgb[3 * i + 2] * 114) / 1000);
            }
            return luma;
        }

        // Share (0..100) of dark pixels in an area; an empty area gives 0.
        internal static double DarkPercent(IMagickImage<byte> image, int left, int top, int right, int bottom)
        {
            left = Math.Max(0, left);
            top = Math.Max(0, top);
            right = Math.Min((int)image.Width, right);
            bottom = Math.Min((int)image.Height, bottom);
            if (right <= left || bottom <= top) return 0;
            var luma = Luminance(image, left, top, right - left, bottom - top);
            return 100.0 * luma.Count(v => v < 128) / luma.Length;
        }

        // A PDF has a text layer when a page's content shows text.
        internal static bool HasPdfTextLayer(string path)
        {
            if (Sniff(path) != MagickFormat.Pdf) return false;
            using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            foreach (PdfPage page in pdf.Pages)
            {
                if (ShowsText(ContentReader.ReadContent(page))) return true;
            }
            return false;
        }

        private static bool ShowsText(CSequence sequence)
        {
            foreach (var item in sequence)
            {
                if (item is COperator op && (op.Name == "Tj" || op.Name == "TJ" || op.Name == "'" || op.Name == "\"")) return true;
                if (item is CSequence inner && ShowsText(inner)) return true;
            }
            return false;
        }

        // Creation and modification dates of a PDF (raw PDF date strings), or null.
        internal static DocumentContentInfo PdfInfo(string path)
        {
            try
            {
                using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                return new DocumentContentInfo
                {
                    CreationDate = pdf.Info.Elements.GetString("/CreationDate"),
                    ModificationDate = pdf.Info.Elements.GetString("/ModDate")
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    internal sealed class DocumentContentInfo : IDocumentContentInfo
    {
        public string CreationDate { get; set; }
        public string ModificationDate { get; set; }
    }
}
