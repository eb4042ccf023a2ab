// Stand-in for the FREngine OCR SDK (commercial, not available here): documents, pages and page images.
// Each page keeps its image as a PNG in the document's temporary folder; Close deletes the folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ImageMagick;

namespace FREngine
{
    public class FRDocument
    {
        private readonly List<FRPage> pages = new List<FRPage>();
        private string workFolder;

        internal FRDocument()
        {
            Pages = new FrPages(pages);
        }

        public IFRPages Pages { get; }

        public IDocumentContentInfo DocumentContentInfo { get; private set; }

        internal string WorkFolder
        {
            get
            {
                if (workFolder == null)
                {
                    workFolder = Path.Combine(Path.GetTempPath(), "frengine-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(workFolder);
                }
                return workFolder;
            }
        }

        // Appends the file's pages (all, or the listed 0-based pages in the listed order); nothing is added when it fails.
        public void AddImageFile(string path, PrepareImageMode mode, IIntsCollection pageIndices)
        {
            var format = ImageIo.Sniff(path);
            var count = ImageIo.CountPages(path);
            var wanted = pageIndices == null ? Enumerable.Range(0, count).ToList() : pageIndices.Where(i => i >= 0 && i < count).ToList();
            var added = new List<FRPage>();
            foreach (var index in wanted)
            {
                using var image = ImageIo.ReadPage(path, format, index, out var dpi, out var colorType);
                var file = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N") + ".png");
                ImageIo.SavePng(image, file);
                added.Add(new FRPage(this, file, (int)image.Width, (int)image.Height, dpi, colorType) { HasPreview = mode?.CreatePreview == true });
                if (mode != null && mode.CorrectSkew) added[^1].Deskew();
            }
            pages.AddRange(added);
            if (format == MagickFormat.Pdf)
            {
                DocumentContentInfo = ImageIo.PdfInfo(path);
            }
        }

        public void Close()
        {
            pages.Clear();
            DocumentContentInfo = null;
            if (workFolder != null && Directory.Exists(workFolder))
            {
                Directory.Delete(workFolder, true);
            }
            workFolder = null;
        }

        // Analysis and recognition of all pages / the listed pages (rules in FrRecognizer.Process).
        public void Process(DocumentProcessingParams parameters)
        {
            ProcessPages(AllPages(), parameters);
        }

        public void ProcessPages(IIntsCollection pageIndices, DocumentProcessingParams parameters)
        {
            var pageParams = (parameters ?? new DocumentProcessingParams()).PageProcessingParams;
            foreach (int index in pageIndices)
            {
                FrRecognizer.Process(pages[index], pageParams);
            }
        }

        // Recognition of the blocks already on the pages; no block is added or removed.
        public void Recognize(object pageParams, object objectsExtractionParams)
        {
            // Both arguments are ignored, and recognition runs over every page with fixed
            // settings, whereas the FREngine call applies the given page processing and object
            // extraction settings.
            RecognizePages(AllPages(), null, null);
        }

        public void RecognizePages(IIntsCollection pageIndices, object pageParams, IObjectsExtractionParams objectsExtractionParams)
        {
            foreach (int index in pageIndices)
            {
                // pageParams and objectsExtractionParams are not passed on, so the listed pages
                // are recognized with the same settings whatever the caller sets.
                FrRecognizer.RecognizeBlocks(pages[index], null);
            }
        }

        // Preprocessing: deskew where CorrectSkewMode is CSM_Basic; orientation, geometry correction and cropping are not done by this stand-in.
        public void Preprocess(IPagePreprocessingParams preprocessingParams, IObjectsExtractionParams objectsExtractionParams, IRecognizerParams recognizerParams, object progress)
        {
            PreprocessPages(AllPages(), preprocessingParams, objectsExtractionParams, recognizerParams, progress);
        }

        public void PreprocessPages(IIntsCollection pageIndices, IPagePreprocessingParams preprocessingParams, IObjectsExtractionParams objectsExtractionParams, IRecognizerParams recognizerParams, object progress)
        {
            // objectsExtractionParams, recognizerParams and progress are never read, and no
            // progress is reported.
            if (preprocessingParams == null || preprocessingParams.CorrectSkewMode != CorrectSkewModeEnum.CSM_Basic) return;
            foreach (int index in pageIndices)
            {
                pages[index].Deskew();
            }
        }

        public void Export(string path, FileExportFormatEnum format, object exportParams)
        {
            FrExporter.Export(pages, path, format, exportParams);
        }

        // A folder with the page images and the XML export.
        public void SaveToFolder(string path)
        {
            Directory.CreateDirectory(path);
            for (int i = 0; i < pages.Count; i++)
            {
                File.Copy(pages[i].ImageFile, Path.Combine(path, $"page_{i:00000}.png"), true);
            }
            FrExporter.WriteXml(pages, Path.Combine(path, "document.xml"));
        }

        private IIntsCollection AllPages()
        {
            var all = new IntsCollection();
            for (int i = 0; i < pages.Count; i++)
            {
                all.Add(i);
            }
            return all;
        }
    }

    internal sealed class FrPages : IFRPages
    {
        private readonly List<FRPage> pages;

        internal FrPages(List<FRPage> pages)
        {
            this.pages = pages;
        }

        public int Count => pages.Count;
        public FRPage get_Element(int index) => pages[index];
        public FRPage this[int index] => pages[index];
        public IEnumerator<FRPage> GetEnumerator() => pages.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FRPage : IFRPage
    {
        private readonly FrLayout layout;

        internal FRPage(FRDocument document, string imageFile, int width, int height, int dpi, ImageColorTypeEnum colorType)
        {
            Document = document;
            ImageFile = imageFile;
            Width = width;
            Height = height;
            Dpi = dpi;
            ColorType = colorType;
            layout = new FrLayout(this);
            ImageDocument = new ImageDocument(this);
        }

        internal FRDocument Document { get; }
        internal string ImageFile { get; }
        internal int Width { get; private set; }
        internal int Height { get; private set; }
        internal int Dpi { get; private set; }
        internal ImageColorTypeEnum ColorType { get; }
        internal bool Recognized { get; set; }
        // Set when the page was loaded with PrepareImageMode.CreatePreview; there is no preview image otherwise.
        internal bool HasPreview { get; init; }
        // The angle in degrees the page image was deskewed by; 0 when it was not.
        internal double SkewAngle { get; private set; }
        internal readonly Dictionary<string, List<TsvWord>> OcrCache = new Dictionary<string, List<TsvWord>>();

        public ILayout Layout => layout;
        internal FrLayout FrLayout => layout;
        public ImageDocument ImageDocument { get; }
        IImageDocument IFRPage.ImageDocument => ImageDocument;
        public IPlainText PlainText => new FrPlainText(layout.PlainText());

        internal MagickImage LoadImage()
        {
            var image = new MagickImage(ImageFile);
            image.Density = new Density(Dpi, Dpi, DensityUnit.PixelsPerInch);
            return image;
        }

        internal void StoreImage(IMagickImage<byte> image)
        {
            ImageIo.SavePng(image, ImageFile);
            Width = (int)image.Width;
            Height = (int)image.Height;
            Dpi = ImageIo.Dpi(image);
            OcrCache.Clear();
        }

        // Straightens the page image with Magick.NET (white fills the corners) and adds the angle it found to SkewAngle.
        internal void Deskew()
        {
            using var image = LoadImage();
            image.BackgroundColor = MagickColors.White;
            double angle = image.Deskew(new Percentage(40));
            if (angle == 0) return;
            StoreImage(image);
            SkewAngle += angle;
        }

        // Empty when the share of dark pixels (inside the margins, in mm) is at most MaxBlackPercentage and,
        // when letter or object limits are set, tesseract finds no more letters / words than allowed.
        public bool IsEmpty(object pageParams, object objectsExtractionParams, IEmptyPageDetectionParams parameters)
        {
            // pageParams and objectsExtractionParams are not read: only the empty-page detection
            // settings decide the result.
            var p = parameters ?? new EmptyPageDetectionBag();
            double mm = Dpi / 25.4;
            int left = 0, top = 0, right = Width, bottom = Height;
            if (p.UseMargins)
            {
                left = (int)(p.LeftMargin * mm);
                top = (int)(p.TopMargin * mm);
                right = Width - (int)(p.RightMargin * mm);
                bottom = Height - (int)(p.BottomMargin * mm);
            }
            using (var image = LoadImage())
            {
                if (ImageIo.DarkPercent(image, left, top, right, bottom) > p.MaxBlackPercentage) return false;
            }
            if (p.MaxAlphabetLetters > 0 || p.MaxTextObjects > 0)
            {
                var words = FrRecognizer.Ocr(this, new FrRect(left, top, right, bottom), new OcrOptions { Psm = 3 });
                if (p.MaxAlphabetLetters > 0 && words.Sum(w => w.Word.Text.Count(char.IsLetter)) > p.MaxAlphabetLetters) return false;
                if (p.MaxTextObjects > 0 && words.Count > p.MaxTextObjects) return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing and leaves the page image as it is, while FREngine corrects the page's
        /// geometrical distortions here.
        /// </summary>
        public void CorrectGeometricalDistortions(object progress)
        {
        }

        public void Flush(bool keepInMemory)
        {
        }
    }

    internal sealed class FrPlainText : IPlainText
    {
        internal FrPlainText(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class ImageDocument : IImageDocument
    {
        private readonly FRPage page;

        internal ImageDocument(FRPage page)
        {
            this.page = page;
        }

        public IImage BlackWhiteImage => new PageImage(page, ImageKind.BlackWhite);
        public IImage ColorImage => new PageImage(page, ImageKind.Color);
        public IImage GrayImage => new PageImage(page, ImageKind.Gray);
        public IImage PreviewImage => page.HasPreview ? new PageImage(page, ImageKind.Preview) : throw new InvalidOperationException("The page has no preview image: it was loaded without PrepareImageMode.CreatePreview.");
        public ImageColorTypeEnum ImageColorType => page.ColorType;
        // This stand-in does not rotate pages.
        public RotationTypeEnum ImageRotation => RotationTypeEnum.RT_NoRotation;
        public double SkewAngle => page.SkewAngle;

        public void Modify(IImageModification modification) => Filter(image => ImageIo.Apply(image, modification as ImageModification));

        // Image filters, done with Magick.NET on the page image.
        public void RemoveColorObjects() => Filter(image =>
        {
            // Strongly coloured pixels (stamps, marker) become white.
            image.HasAlpha = false;
            image.ColorType = ColorType.TrueColor;
            image.ColorSpace = ColorSpace.sRGB;     // a grey page keeps one channel otherwise
            using var pixels = image.GetPixels();
            byte[] data = pixels.ToByteArray(PixelMapping.RGB);
            for (int i = 0; i + 2 < data.Length; i += 3)
            {
                if (Math.Max(data[i], Math.Max(data[i + 1], data[i + 2])) - Math.Min(data[i], Math.Min(data[i + 1], data[i + 2])) > 64)
                {
                    data[i] = data[i + 1] = data[i + 2] = 255;
                }
            }
            pixels.SetPixels(data);
        });
        public void EqualizeBrightness() => Filter(image => image.Equalize());
        public void EnhanceLocalContrast() => Filter(image => image.Clahe(new Percentage(12.5), new Percentage(12.5), 128, 3));
        public void SmoothTexture() => Filter(image => image.MedianFilter(3));
        /// <summary>
        /// A plain sharpen takes the place of motion-blur removal and does not undo blur along a
        /// direction.
        /// </summary>
        public void RemoveMotionBlur() => Filter(image => image.Sharpen());
        public void RemoveNoise() => Filter(image => image.Despeckle());
        public void ConvertToBlackWhite() => Filter(image => image.AutoThreshold(AutoThresholdMethod.OTSU));
        /// <summary>
        /// Specks are not measured against maxSize here: the whole image goes through a
        /// morphological close with a square kernel whose argument is maxSize / 2 in integer
        /// division, so 7 gives "3" and 1 gives "0".
        /// </summary>
        public void RemoveGarbage(int maxSize) => Filter(image => image.Morphology(new MorphologySettings { Method = MorphologyMethod.Close, Kernel = Kernel.Square, KernelArguments = (maxSize / 2).ToString() }));

        private void Filter(Action<MagickImage> filter)
        {
            using var image = page.LoadImage();
            filter(image);
            page.StoreImage(image);
        }
    }

    internal sealed class PageImage : IImage
    {
        private readonly FRPage page;
        private readonly ImageKind kind;

        internal PageImage(FRPage page, ImageKind kind)
        {
            this.page = page;
            this.kind = kind;
        }

        private double Scale => kind == ImageKind.Preview ? ImageIo.PreviewScale(page.Width, page.Height) : 1.0;
        public int Width => (int)ImageIo.Scaled(page.Width, Scale);
        public int Height => (int)ImageIo.Scaled(page.Height, Scale);
        public int XResolution => Math.Max(1, (int)Math.Round(page.Dpi * Scale));

        public void WriteToFile(string path, ImageFileFormatEnum format, IImageModification modification, object exportParams = null)
        {
            using var image = page.LoadImage();
            ImageIo.Convert(image, kind);
            ImageIo.Apply(image, modification as ImageModification);
            ImageIo.Write(image, path, format, (exportParams as JpegExtendedParams)?.Quality);
        }
    }
}
