// Stand-in for Aspose.Pdf (commercial, not available here): Page and its boxes, page info, images placed on it
// (read with PdfPig), rectangles, rotation and the small value types the callers use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Pdf.Text;

namespace Aspose.Pdf
{
    public class Page : IDisposable
    {
        internal readonly SourcePdf Source;     // null for a new blank page
        internal readonly int SourceNumber;     // 1-based page number in Source
        internal Rectangle CropBoxSet;
        internal List<Operator> DeletedOperators = new List<Operator>();
        internal List<TextFragment> AddedText = new List<TextFragment>();
        private PageInfo pageInfo;
        private OperatorCollection contents;

        internal Page(SourcePdf source, int sourceNumber)
        {
            Source = source;
            SourceNumber = sourceNumber;
            if (source == null)
            {
                pageInfo = new PageInfo();
            }
        }

        // The PdfPig page this page reads from (null for a blank page). Reading shows the source page, not unsaved edits.
        internal UglyToad.PdfPig.Content.Page Read => Source?.GetPage(SourceNumber);

        public PageInfo PageInfo
        {
            get
            {
                if (pageInfo == null)
                {
                    var media = MediaBox;
                    pageInfo = new PageInfo { Width = media.Width, Height = media.Height };
                }
                return pageInfo;
            }
        }

        /// <summary>
        /// Only images can be added here, whereas Aspose.Pdf's Page.Paragraphs also takes text,
        /// tables and other paragraph types.
        /// </summary>
        public List<Image> Paragraphs { get; private set; } = new List<Image>();

        // Unrotated media box in points.
        public Rectangle MediaBox => Source != null
            ? Rectangle.From(Read.MediaBox.Bounds)
            : new Rectangle(0, 0, PageInfo.Width, PageInfo.Height);

        // Unrotated crop box in points (the media box when the page has none).
        public Rectangle CropBox
        {
            get => CropBoxSet ?? (Source != null ? Rectangle.From(Read.CropBox.Bounds) : MediaBox);
            set => CropBoxSet = value;
        }

        public Rectangle Rect => CropBox;

        /// <summary>
        /// Read-only here: it gives the source file's /Rotate, or None for a blank page, whereas
        /// Aspose.Pdf's Page.Rotate can also be set.
        /// </summary>
        public Rotation Rotate
        {
            get
            {
                switch (Source == null ? 0 : ((Read.Rotation.Value % 360) + 360) % 360)
                {
                    case 90: return Rotation.on90;
                    case 180: return Rotation.on180;
                    case 270: return Rotation.on270;
                    default: return Rotation.None;
                }
            }
        }

        public OperatorCollection Contents => contents ??= new OperatorCollection(this);

        public PageResources Resources => new PageResources(this);

        public void Accept(TextFragmentAbsorber absorber)
        {
            absorber.Visit(this);
        }

        public void Accept(ImagePlacementAbsorber absorber)
        {
            absorber.Visit(this);
        }

        internal Page Copy()
        {
            var copy = new Page(Source, SourceNumber)
            {
                CropBoxSet = CropBoxSet,
                DeletedOperators = new List<Operator>(DeletedOperators),
                AddedText = new List<TextFragment>(AddedText),
                Paragraphs = new List<Image>(Paragraphs)
            };
            if (pageInfo != null)
            {
                copy.pageInfo = new PageInfo { Width = pageInfo.Width, Height = pageInfo.Height };
                copy.pageInfo.Margin = pageInfo.Margin;
            }
            return copy;
        }

        public void Dispose()
        {
        }
    }

    public class PageInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public MarginInfo Margin { get; set; } = new MarginInfo();
    }

    public class MarginInfo
    {
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    public class PageSize
    {
        internal PageSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }

        public static PageSize A4 => new PageSize(595, 842);
    }

    // An image paragraph: placed at the top-left inside the page margins at its own size (from its resolution),
    // scaled down to fit the page. The stream is read when the document is saved, from its start.
    public class Image
    {
        public bool IsBlackWhite { get; set; }
        public Stream ImageStream { get; set; }
    }

    public class Color
    {
        /// <summary>
        /// A Color here has no components and Transparent is only an empty instance, whereas
        /// Aspose.Pdf colors carry alpha and RGB values.
        /// </summary>
        public static Color Transparent => new Color();
    }

    public class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx;
            LLY = lly;
            URX = urx;
            URY = ury;
        }

        public double LLX { get; }
        public double LLY { get; }
        public double URX { get; }
        public double URY { get; }
        public double Width => URX - LLX;
        public double Height => URY - LLY;

        public bool IsIntersect(Rectangle other)
        {
            return LLX <= other.URX && other.LLX <= URX && LLY <= other.URY && other.LLY <= URY;
        }

        internal static Rectangle From(UglyToad.PdfPig.Core.PdfRectangle r)
        {
            var xs = new[] { r.BottomLeft.X, r.BottomRight.X, r.TopLeft.X, r.TopRight.X };
            var ys = new[] { r.BottomLeft.Y, r.BottomRight.Y, r.TopLeft.Y, r.TopRight.Y };
            return new Rectangle(xs.Min(), ys.Min(), xs.Max(), ys.Max());
        }

        internal static Rectangle Union(IEnumerable<Rectangle> rects)
        {
            var list = rects.ToList();
            return new Rectangle(list.Min(r => r.LLX), list.Min(r => r.LLY), list.Max(r => r.URX), list.Max(r => r.URY));
        }
    }

    public enum Rotation
    {
        None = 0,
        on90,
        on180,
        on270
    }

    public enum PdfFormat
    {
        PDF_A_1A,
        PDF_A_1B,
        PDF_A_2A,
        PDF_A_2U,
        PDF_A_3A,
        PDF_A_3U,
        v_1_3
    }

    public class PageResources
    {
        private readonly Page page;

        internal PageResources(Page page)
        {
            this.page = page;
        }

        // The page's image XObjects, in drawing order (inline images left out).
        public XImageCollection Images => new XImageCollection(page.Read == null
            ? new List<XImage>()
            : page.Read.GetImages().Where(i => !i.IsInlineImage).Select(i => new XImage(i.RawMemory.ToArray())).ToList());
    }

    public class XImageCollection
    {
        private readonly List<XImage> items;

        internal XImageCollection(List<XImage> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public XImage this[int index] => items[index - 1];
    }

    public class XImage
    {
        private readonly byte[] data;

        internal XImage(byte[] data)
        {
            this.data = data;
        }

        // The image data as stored in the PDF (still encoded: JPEG data for DCT images).
        public Stream ToStream() => new MemoryStream(data, false);
    }

    public class ImagePlacementAbsorber
    {
        public ImagePlacementCollection ImagePlacements { get; } = new ImagePlacementCollection();

        public void Visit(Page page)
        {
            if (page.Read == null)
            {
                return;
            }
            foreach (var image in page.Read.GetImages())
            {
                ImagePlacements.Items.Add(new ImagePlacement(Rectangle.From(image.BoundingBox)));
            }
        }
    }

    public class ImagePlacementCollection : IEnumerable<ImagePlacement>
    {
        internal readonly List<ImagePlacement> Items = new List<ImagePlacement>();

        public IEnumerator<ImagePlacement> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ImagePlacement
    {
        internal ImagePlacement(Rectangle rectangle)
        {
            Rectangle = rectangle;
        }

        // Placement box on the page, points, visual (rotated) frame.
        public Rectangle Rectangle { get; }
    }
}
