// Stand-in for Aspose.Pdf.Devices and Aspose.Pdf.Facades (commercial, not available here): rasterising PDF pages
// with Magick.NET, which hands PDF pages to ghostscript (the `gs` program must be installed).
using System;
using System.IO;
using ImageMagick;
using ImageMagick.Formats;

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public Resolution(int value)
        {
            Value = value;
        }

        internal int Value { get; }
    }

    public class TiffSettings
    {
        // Blank pages are always written.
        public bool SkipBlankPages { get; set; }
    }

    public class TiffDevice
    {
        private readonly Resolution resolution;

        public TiffDevice(Resolution resolution, TiffSettings settings)
        {
            this.resolution = resolution;
        }

        // Writes every page of the opened file (crop box area, on white) as one multi-page LZW TIFF, whatever the file's extension.
        public void Process(Document document, string outputFile)
        {
            using (var pages = Rasterizer.Render(document.Origin.Bytes, resolution.Value, 0))
            {
                foreach (var page in pages)
                {
                    page.Settings.Compression = CompressionMethod.LZW;
                }
                pages.Write(outputFile, MagickFormat.Tiff);
            }
        }
    }

    internal static class Rasterizer
    {
        // page: 1-based page to render, or 0 for all pages.
        internal static MagickImageCollection Render(byte[] pdf, int dpi, int page)
        {
            var settings = new MagickReadSettings
            {
                Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch),
                Format = MagickFormat.Pdf
            };
            settings.SetDefines(new PdfReadDefines { UseCropBox = true });
            if (page > 0)
            {
                settings.FrameIndex = (uint)(page - 1);
                settings.FrameCount = 1;
            }
            var images = new MagickImageCollection(pdf, settings);
            foreach (var image in images)
            {
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
                image.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
            }
            return images;
        }
    }
}

namespace Aspose.Pdf.Facades
{
    // Converts pages StartPage..EndPage (1-based) of the bound PDF to images at 150 dpi, one per GetNextImage call.
    public class PdfConverter : IDisposable
    {
        private byte[] pdf;
        private int next;

        public int StartPage { get; set; } = 1;
        public int EndPage { get; set; }

        public void BindPdf(string inputFile)
        {
            pdf = File.ReadAllBytes(inputFile);
        }

        public void DoConvert()
        {
            next = StartPage;
        }

        // Writes the next page's image as JPEG (the format the module asks for) into the stream at its current position
        // (the stream stays open, not rewound).
        public bool GetNextImage(Stream outputStream, System.Drawing.Imaging.ImageFormat format)
        {
            if (pdf == null || next < 1 || (EndPage > 0 && next > EndPage))
            {
                return false;
            }
            using (var pages = Devices.Rasterizer.Render(pdf, 150, next))
            {
                if (pages.Count == 0)
                {
                    return false;
                }
                var image = pages[0];
                image.Write(outputStream, MagickFormat.Jpeg);
            }
            next++;
            return true;
        }

        public void Close()
        {
            pdf = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
