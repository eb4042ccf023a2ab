// Stand-in for Aspose.Pdf (commercial, not available here): Document, its 1-based page collection and the licence.
// A document is a list of pages; each page points at a page of a source PDF (read with PdfPig) or is a new blank page.
// Save builds a new PDF with PDFsharp from that list (pages imported, crop boxes, deleted operators, images, invisible text).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("No licence can be set in this stand-in for Aspose.Pdf ('" + licenseName + "' refused).");
        }
    }

    // A source PDF held in memory: PdfPig reads it, PDFsharp imports its pages on Save.
    internal sealed class SourcePdf
    {
        internal readonly byte[] Bytes;
        internal readonly UglyToad.PdfPig.PdfDocument Reader;
        private readonly Dictionary<int, UglyToad.PdfPig.Content.Page> pages = new Dictionary<int, UglyToad.PdfPig.Content.Page>();

        internal SourcePdf(byte[] bytes)
        {
            Bytes = bytes;
            Reader = UglyToad.PdfPig.PdfDocument.Open(bytes);
        }

        internal UglyToad.PdfPig.Content.Page GetPage(int number)
        {
            if (!pages.TryGetValue(number, out var page))
            {
                page = Reader.GetPage(number);
                pages[number] = page;
            }
            return page;
        }
    }

    public class Document : IDisposable
    {
        internal readonly SourcePdf Origin;
        internal Aspose.Pdf.Optimization.OptimizationOptions Optimization;

        public Document()
        {
            Pages = new PageCollection();
            PageInfo = new PageInfo();
        }

        public Document(string fileName) : this(File.ReadAllBytes(fileName))
        {
        }

        public Document(Stream stream) : this(ReadAll(stream))
        {
        }

        private Document(byte[] bytes) : this()
        {
            Origin = new SourcePdf(bytes);
            for (int i = 1; i <= Origin.Reader.NumberOfPages; i++)
            {
                Pages.Items.Add(new Page(Origin, i));
            }
        }

        public PageCollection Pages { get; }

        public PageInfo PageInfo { get; }

        public void OptimizeResources(Aspose.Pdf.Optimization.OptimizationOptions options)
        {
            Optimization = options;
        }

        public void Save(string outputFileName)
        {
            using (var ms = new MemoryStream())
            {
                Save(ms);
                File.WriteAllBytes(outputFileName, ms.ToArray());
            }
        }

        public void Save(Stream outputStream)
        {
            PdfWriter.Write(this, outputStream);
        }

        public void Dispose()
        {
            // Everything is held in memory; pages copied into other documents keep their source.
        }

        private static byte[] ReadAll(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public class OptimizationOptions : Aspose.Pdf.Optimization.OptimizationOptions
        {
        }
    }

    // 1-based, as the callers index it.
    public class PageCollection : IEnumerable<Page>
    {
        internal readonly List<Page> Items = new List<Page>();

        public int Count => Items.Count;

        public Page this[int index] => Items[index - 1];

        // Appends a copy of a page (of this or another document), with the changes made to it so far.
        public void Add(Page page)
        {
            Items.Add(page.Copy());
        }

        public void Add(IEnumerable<Page> pages)
        {
            foreach (var page in pages)
            {
                Add(page);
            }
        }

        // Appends a new blank page; the caller sets its PageInfo size.
        public Page Add()
        {
            var page = new Page(null, 0);
            Items.Add(page);
            return page;
        }

        public void Clear()
        {
            Items.Clear();
        }

        public IEnumerator<Page> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Aspose.Pdf.Optimization
{
    // Options are kept; Save compresses content streams when they are set, and CompressImages/ImageQuality
    // set the JPEG quality of embedded colour images. The other flags have no equivalent and change nothing.
    public class OptimizationOptions
    {
        public bool AllowReusePageContent { get; set; }
        public bool CompressImages { get; set; }
        public bool LinkDuplcateStreams { get; set; }
        public bool RemoveUnusedObjects { get; set; }
        public bool RemoveUnusedStreams { get; set; }
        public int ImageQuality { get; set; }
    }
}
