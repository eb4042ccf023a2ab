// Stand-in for Aspose.BarCode (commercial, not available here): licence and barcode reading, done with ZXing.Net
// (TryHarder, several barcodes per image) on pixels loaded with Magick.NET.
//
// Members (namespace Aspose.BarCode):
//   new License().SetLicense(string)                  always throws InvalidOperationException (no licence here).
//   new BarCodeReader(Stream image, params DecodeType[] types)   image: JPEG, PNG, TIFF (first frame), anything Magick.NET reads;
//                                                                 the stream is read from its current position.
//   reader.Area        System.Drawing.Rectangle in pixels; Rectangle.Empty (default) = whole image.
//   reader.Quality     BarCodeQuality.Good / Normal / Poor (same order as Settings.BarcodeQualities);
//                      Poor also tries inverted images and, when nothing is found, a 2x enlarged, normalised copy.
//   reader.AutoRotate  bool, default true: also looks for barcodes turned by 90/180/270 degrees.
//   BarCodeResult[] reader.ReadBarCodes()
//   result.CodeText      decoded text
//   result.Region.Rectangle  System.Drawing.Rectangle, pixels of the whole image (not of Area), top-left origin;
//                        for linear codes the height is measured on the bars around ZXing's scan line;
//                        for 2-D codes the box around ZXing's points is grown up to the quiet zone.
//   reader.Dispose()
// DecodeType has one member for each name of CEActRecognition.Settings.BarCodeReadType (Enum.Parse by name works).
// Never found (no served reader): Code11, Standard2of5, Industrial25, Matrix2of5, IATA2of5, ItalianPost25, PostNet, Patch.
// Read as: Code32 and PZN as Code 39 text (no conversion), DeutschePost codes and OPC as Interleaved 2 of 5 of their length
// (no check digit test), ISBN as EAN-13 starting 978/979, VIN as 17-character Code 39, GS1/UCC/EAN14/SCC14/SSCC18 as GS1-128.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImageMagick;
using ZXing;
using ZXing.Common;

namespace Aspose.BarCode
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No licence can be set in this stand-in for Aspose.BarCode ('" + licenseName + "' refused).");
        }
    }

    public enum DecodeType
    {
        Codabar, Code11, Code39Standard, Code39Extended, Code93Standard, Code93Extended, Code128, GS1Code128,
        EAN8, EAN13, EAN14, SCC14, SSCC18, UPCA, UPCE, ISBN, Standard2of5, Interleaved2of5, Matrix2of5, ItalianPost25,
        IATA2of5, ITF14, ITF6, MSI, VIN, DeutschePostIdentcode, DeutschePostLeitcode, OPC, PZN, Pharmacode, DataMatrix,
        PDF417, Industrial25, PostNet, UCC128, Patch, Aztec, QRCode, MaxiCode, Code32, FullAscii, IntelligentMail
    }

    public enum BarCodeQuality
    {
        Good,
        Normal,
        Poor
    }

    public class BarCodeRegion
    {
        internal BarCodeRegion(System.Drawing.Rectangle rectangle)
        {
            Rectangle = rectangle;
        }

        public System.Drawing.Rectangle Rectangle { get; }
    }

    public class BarCodeResult
    {
        internal BarCodeResult(string text, BarCodeRegion region)
        {
            CodeText = text;
            Region = region;
        }

        public string CodeText { get; }
        public BarCodeRegion Region { get; }
    }

    public class BarCodeReader : IDisposable
    {
        private readonly MagickImage image;
        private readonly DecodeType[] types;

        public BarCodeReader(Stream image, params DecodeType[] types)
        {
            this.image = new MagickImage(image);
            this.types = types ?? new DecodeType[0];
        }

        public System.Drawing.Rectangle Area { get; set; } = System.Drawing.Rectangle.Empty;
        public BarCodeQuality Quality { get; set; } = BarCodeQuality.Normal;
        public bool AutoRotate { get; set; } = true;

        public BarCodeResult[] ReadBarCodes()
        {
            var area = new System.Drawing.Rectangle(0, 0, (int)image.Width, (int)image.Height);
            if (!Area.IsEmpty)
            {
                area.Intersect(Area);
            }
            var results = new List<BarCodeResult>();
            if (area.Width <= 0 || area.Height <= 0)
            {
                return results.ToArray();
            }
            using (var part = (MagickImage)image.Clone())
            {
                part.Crop(new MagickGeometry(area.X, area.Y, (uint)area.Width, (uint)area.Height));
                part.ResetPage();
                byte[] rgb = part.GetPixels().ToByteArray(PixelMapping.RGB);
                int w = (int)part.Width, h = (int)part.Height;
                byte[] gray = new byte[w * h];
                for (int i = 0; i < gray.Length; i++)
                {
                    gray[i] = (byte)((rgb[3 * i] * 299 + rgb[3 * i + 1] * 587 + rgb[3 * i + 2] * 114) / 1000);
                }
                foreach (var pass in types.Select(Spec.Of).Where(s => s != null).GroupBy(s => s.Key))
                {
                    var found = Decode(pass.First(), pass.Select(s => s.Format).Distinct().ToList(), rgb, w, h, 1);
                    if (found.Length == 0 && Quality == BarCodeQuality.Poor)
                    {
                        using (var big = (MagickImage)part.Clone())
                        {
                            big.Resize(new Percentage(200));
                            big.Normalize();
                            found = Decode(pass.First(), pass.Select(s => s.Format).Distinct().ToList(),
                                big.GetPixels().ToByteArray(PixelMapping.RGB), (int)big.Width, (int)big.Height, 0.5);
                        }
                    }
                    foreach (var (result, points) in found)
                    {
                        if (!pass.Any(s => s.Format == result.BarcodeFormat && s.Accepts(result.Text)))
                        {
                            continue;
                        }
                        var box = Bounds(points, result.BarcodeFormat, gray, w, h);
                        box.Offset(area.X, area.Y);
                        if (results.Any(r => r.CodeText == result.Text && r.Region.Rectangle.IntersectsWith(box)))
                        {
                            continue;
                        }
                        results.Add(new BarCodeResult(result.Text, new BarCodeRegion(box)));
                    }
                }
            }
            return results.ToArray();
        }

        private (Result, System.Drawing.Point[])[] Decode(Spec spec, List<BarcodeFormat> formats, byte[] rgb, int w, int h, double scale)
        {
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = AutoRotate,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = Quality == BarCodeQuality.Poor,
                    PossibleFormats = formats,
                    UseCode39ExtendedMode = spec.Extended,
                    AssumeGS1 = spec.Gs1,
                    AllowedLengths = spec.Lengths
                }
            };
            var found = reader.DecodeMultiple(rgb, w, h, RGBLuminanceSource.BitmapFormat.RGB24) ?? new Result[0];
            return found.Select(r => (r, (r.ResultPoints ?? new ResultPoint[0]).Where(p => p != null)
                .Select(p => new System.Drawing.Point((int)Math.Round(p.X * scale), (int)Math.Round(p.Y * scale))).ToArray())).ToArray();
        }

        // Box of the points; for linear codes the scan line is grown up and down (or left and right) while the
        // rows keep the same bar pattern.
        private static System.Drawing.Rectangle Bounds(System.Drawing.Point[] points, BarcodeFormat format, byte[] gray, int w, int h)
        {
            if (points.Length == 0)
            {
                return System.Drawing.Rectangle.Empty;
            }
            int x0 = Math.Max(0, points.Min(p => p.X)), x1 = Math.Min(w - 1, points.Max(p => p.X));
            int y0 = Math.Max(0, points.Min(p => p.Y)), y1 = Math.Min(h - 1, points.Max(p => p.Y));
            bool linear = (format & BarcodeFormat.All_1D) != 0 || format == BarcodeFormat.IMB || format == BarcodeFormat.PHARMA_CODE;
            if (linear)
            {
                if (x1 - x0 >= y1 - y0)
                {
                    int y = (y0 + y1) / 2;
                    while (y0 > 0 && Same(gray, w, x0, x1, y, y0 - 1, true)) y0--;
                    while (y1 < h - 1 && Same(gray, w, x0, x1, y, y1 + 1, true)) y1++;
                }
                else
                {
                    int x = (x0 + x1) / 2;
                    while (x0 > 0 && Same(gray, w, y0, y1, x, x0 - 1, false)) x0--;
                    while (x1 < w - 1 && Same(gray, w, y0, y1, x, x1 + 1, false)) x1++;
                }
            }
            else
            {
                // 2-D codes: the points are finder centres or corners; grow each side while dark pixels follow
                // within a few lines (one module), up to the quiet zone.
                int growX = (x1 - x0) / 2 + 2, growY = (y1 - y0) / 2 + 2, gap = Math.Max(2, Math.Max(x1 - x0, y1 - y0) / 12);
                for (int i = 0; i < growY && y0 > 0 && Dark(gray, w, h, x0, x1, y0 - 1, -gap, true); i++) y0--;
                for (int i = 0; i < growY && y1 < h - 1 && Dark(gray, w, h, x0, x1, y1 + 1, gap, true); i++) y1++;
                for (int i = 0; i < growX && x0 > 0 && Dark(gray, w, h, y0, y1, x0 - 1, -gap, false); i++) x0--;
                for (int i = 0; i < growX && x1 < w - 1 && Dark(gray, w, h, y0, y1, x1 + 1, gap, false); i++) x1++;
            }
            return new System.Drawing.Rectangle(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        }

        // Whether a dark pixel lies over from..to on line `line` or the lines after it up to line + lines - sign.
        private static bool Dark(byte[] gray, int w, int h, int from, int to, int line, int lines, bool rows)
        {
            int limit = rows ? h : w;
            for (int k = 0; k != lines; k += Math.Sign(lines))
            {
                int l = line + k;
                if (l < 0 || l >= limit) break;
                for (int i = from; i <= to; i++)
                {
                    if ((rows ? gray[l * w + i] : gray[i * w + l]) < 128) return true;
                }
            }
            return false;
        }

        // Whether line `other` has the dark/light pattern of line `reference` over from..to (rows when `rows`, else columns).
        private static bool Same(byte[] gray, int w, int from, int to, int reference, int other, bool rows)
        {
            int equal = 0, dark = 0;
            for (int i = from; i <= to; i++)
            {
                bool a = (rows ? gray[reference * w + i] : gray[i * w + reference]) < 128;
                bool b = (rows ? gray[other * w + i] : gray[i * w + other]) < 128;
                if (a == b) equal++;
                if (b) dark++;
            }
            int n = to - from + 1;
            return dark > 0 && equal >= 0.85 * n;
        }

        public void Dispose()
        {
            image.Dispose();
        }

        // How one DecodeType is read with ZXing; types with the same Key are read in one pass.
        private sealed class Spec
        {
            internal BarcodeFormat Format;
            internal bool Extended;
            internal bool Gs1;
            internal int[] Lengths;
            internal Func<string, bool> Check;

            internal string Key => Extended + "|" + Gs1 + "|" + (Lengths == null ? "" : string.Join(",", Lengths));

            internal bool Accepts(string text) => Check == null || Check(text);

            internal static Spec Of(DecodeType type)
            {
                switch (type)
                {
                    case DecodeType.Codabar: return new Spec { Format = BarcodeFormat.CODABAR };
                    case DecodeType.Code39Standard:
                    case DecodeType.PZN:
                    case DecodeType.Code32: return new Spec { Format = BarcodeFormat.CODE_39 };
                    case DecodeType.Code39Extended:
                    case DecodeType.FullAscii: return new Spec { Format = BarcodeFormat.CODE_39, Extended = true };
                    case DecodeType.VIN: return new Spec { Format = BarcodeFormat.CODE_39, Check = t => t.Length == 17 };
                    case DecodeType.Code93Standard:
                    case DecodeType.Code93Extended: return new Spec { Format = BarcodeFormat.CODE_93 };
                    case DecodeType.Code128: return new Spec { Format = BarcodeFormat.CODE_128 };
                    case DecodeType.GS1Code128:
                    case DecodeType.UCC128:
                    case DecodeType.EAN14:
                    case DecodeType.SCC14:
                    case DecodeType.SSCC18: return new Spec { Format = BarcodeFormat.CODE_128, Gs1 = true };
                    case DecodeType.EAN8: return new Spec { Format = BarcodeFormat.EAN_8 };
                    case DecodeType.EAN13: return new Spec { Format = BarcodeFormat.EAN_13 };
                    case DecodeType.ISBN: return new Spec { Format = BarcodeFormat.EAN_13, Check = t => t.StartsWith("978") || t.StartsWith("979") };
                    case DecodeType.UPCA: return new Spec { Format = BarcodeFormat.UPC_A };
                    case DecodeType.UPCE: return new Spec { Format = BarcodeFormat.UPC_E };
                    case DecodeType.Interleaved2of5: return new Spec { Format = BarcodeFormat.ITF };
                    case DecodeType.ITF14:
                    case DecodeType.DeutschePostLeitcode: return new Spec { Format = BarcodeFormat.ITF, Lengths = new[] { 14 }, Check = t => t.Length == 14 };
                    case DecodeType.ITF6: return new Spec { Format = BarcodeFormat.ITF, Lengths = new[] { 6 }, Check = t => t.Length == 6 };
                    case DecodeType.DeutschePostIdentcode: return new Spec { Format = BarcodeFormat.ITF, Lengths = new[] { 12 }, Check = t => t.Length == 12 };
                    case DecodeType.OPC: return new Spec { Format = BarcodeFormat.ITF, Lengths = new[] { 10 }, Check = t => t.Length == 10 };
                    case DecodeType.MSI: return new Spec { Format = BarcodeFormat.MSI };
                    case DecodeType.Pharmacode: return new Spec { Format = BarcodeFormat.PHARMA_CODE };
                    case DecodeType.DataMatrix: return new Spec { Format = BarcodeFormat.DATA_MATRIX };
                    case DecodeType.PDF417: return new Spec { Format = BarcodeFormat.PDF_417 };
                    case DecodeType.QRCode: return new Spec { Format = BarcodeFormat.QR_CODE };
                    case DecodeType.Aztec: return new Spec { Format = BarcodeFormat.AZTEC };
                    case DecodeType.MaxiCode: return new Spec { Format = BarcodeFormat.MAXICODE };
                    case DecodeType.IntelligentMail: return new Spec { Format = BarcodeFormat.IMB };
                    default: return null;
                }
            }
        }
    }
}
