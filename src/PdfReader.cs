/*
 * Extracts positioned words from a PDF with Aspose.Pdf and appends them to an OcrResult as pages
 * of lines and words, with coordinates scaled to fractions of the page size. Both ExtractWords
 * overloads open the file. For documents of more than five pages, they copy the pages into
 * five-page sub-documents that are saved to memory and reopened before GetTextFromPdfDoc reads
 * them; shorter documents are read directly. Each call passes an offset so that the 1-based page
 * number plus the offset gives the zero-based page number in the source file. GetTextFromPdfDoc
 * groups segments into lines, merges single characters when no longer word is found, and can
 * optionally tighten word widths.
 */
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using Aspose.Pdf.Text;
using Aspose.Pdf;

namespace CEActRecognition
{
    public class PdfReader
    {

        /// <summary>
        /// Fills ocrResult in place and also returns it; MediaFileName is set to the file path
        /// before any page is read.
        /// </summary>
        public OcrResult ExtractWords(string fileName, OcrResult ocrResult, bool adjustZones)
        {
            ocrResult.MediaFileName = fileName;

            using (var doc = new Aspose.Pdf.Document(fileName))
            {

                var subDoc = new Aspose.Pdf.Document();
                int lastOffset = 0;

                // Chunking applies only above five pages, so a five-page file takes the direct
                // path with offset -1.
                if (doc.Pages.Count > 5)
                {
                    for (int i = 1; i <= doc.Pages.Count; i++)
                    {
                        using (var page = doc.Pages[i])
                        {
                            subDoc.Pages.Add(page);

                            // Every fifth page closes a chunk. The offset i - 6 maps the chunk's
                            // 1-based pages back to zero-based source numbers: for i = 10, chunk
                            // pages 1..5 get 1 + 4 = 5 through 5 + 4 = 9, which are the sixth
                            // through tenth source pages.
                            if ((i % 5) == 0)
                            {
                                using (var ms = new System.IO.MemoryStream())
                                {
                                    // The chunk is serialized into the memory stream and reopened
                                    // as its own document, so extraction works on a standalone
                                    // five-page file; the old sub-document is disposed before a
                                    // fresh one replaces it.
                                    subDoc.Save(ms);
                                    subDoc.Dispose();

                                    using (var newDoc = new Aspose.Pdf.Document(ms))
                                    {
                                        this.GetTextFromPdfDoc(newDoc, ocrResult, i - 6, adjustZones);
                                    }
                                }
                                lastOffset = i;
                                subDoc = new Aspose.Pdf.Document();
                            }
                        }
                    }

                    // These are the pages left over after the last full chunk. With 12 pages,
                    // lastOffset is 10 and the offset is 9, so chunk pages 1 and 2 become
                    // zero-based source pages 10 and 11.
                    if (subDoc.Pages.Count > 0)
                    {
                        this.GetTextFromPdfDoc(subDoc, ocrResult, lastOffset - 1, adjustZones);
                    }
                }
                else
                {
                    this.GetTextFromPdfDoc(doc, ocrResult, -1, adjustZones);
                }
                // Disposes whichever sub-document is current, including the empty one created when
                // the short-document path is taken.
                subDoc.Dispose();

            }

            return ocrResult;
        }

        /// <summary>
        /// Works like the overload above, but reads only the pages whose zero-based number is in
        /// pagesToExtract; null means all pages.
        /// </summary>
        public OcrResult ExtractWords(string fileName, OcrResult ocrResult, bool adjustZones, List<int> pagesToExtract)
        {
            ocrResult.MediaFileName = fileName;

            using (var doc = new Aspose.Pdf.Document(fileName))
            {

                var subDoc = new Aspose.Pdf.Document();
                int lastOffset = 0;

                if (doc.Pages.Count > 5)
                {
                    // Pages from the chunked path are collected in a separate result first, so
                    // their PageIndex can be rewritten before they are appended to ocrResult.
                    OcrResult newOcrResult = new OcrResult();
                    int count = 0;
                    for (int i = 1; i <= doc.Pages.Count; i++)
                    {
                        if (pagesToExtract == null || pagesToExtract.Contains(i - 1))
                        {
                            using (var page = doc.Pages[i])
                            {
                                subDoc.Pages.Add(page);
                                // count tracks selected pages only, so a chunk closes after five
                                // extracted pages rather than five source pages. The offset i - 6
                                // still comes from the source loop index, so the indexes set here
                                // are provisional until the remap below.
                                count++;
                                if ((count % 5) == 0)
                                {
                                    using (var ms = new System.IO.MemoryStream())
                                    {
                                        subDoc.Save(ms);
                                        subDoc.Dispose();

                                        using (var newDoc = new Aspose.Pdf.Document(ms))
                                        {
                                            this.GetTextFromPdfDoc(newDoc, newOcrResult, i - 6, adjustZones);
                                        }
                                    }
                                    lastOffset = i;
                                    count = 0;
                                    subDoc = new Aspose.Pdf.Document();
                                }
                            }

                        }
                    }

                    if (subDoc.Pages.Count > 0)
                    {
                        this.GetTextFromPdfDoc(subDoc, newOcrResult, lastOffset - 1, adjustZones);
                    }

                    // fix pageIndexes, setting it to the original index in case some pages were not extracted
                    for (int i = 0; i < newOcrResult.Pages.Count; i++)
                    {
                        // Pages arrive in ascending source order, so the i-th extracted page pairs
                        // with pagesToExtract[i] when that list is sorted and free of duplicates;
                        // with a null list the chunk-derived index stays.
                        newOcrResult.Pages[i].PageIndex = pagesToExtract?[i] ?? newOcrResult.Pages[i].PageIndex;
                        ocrResult.Pages.Add(newOcrResult.Pages[i]);
                    }
                }
                else
                {
                    // With offset -1, the filter inside GetTextFromPdfDoc compares zero-based page
                    // numbers, the same convention the chunked path uses.
                    this.GetTextFromPdfDoc(doc, ocrResult, -1, adjustZones, pagesToExtract);
                }
                subDoc.Dispose();

            }

            return ocrResult;
        }

        /// <summary>
        /// Reads each selected page of pdfDocument and appends one OcrPage per page to ocrResult.
        /// offset is added to the 1-based page number to get both the stored PageIndex and the
        /// number checked against pagesToExtract.
        /// </summary>
        public void GetTextFromPdfDoc(Aspose.Pdf.Document pdfDocument, OcrResult ocrResult, int offset, bool adjustZones, List<int> pagesToExtract = null)
        {


            int pageCount = pdfDocument.Pages.Count;

            for (int pageIndex = 1; pageIndex <= pageCount; pageIndex++)
            {
                if (pagesToExtract == null || pagesToExtract.Contains(pageIndex + offset))
                {
                    TextFragmentAbsorber absorber;
                    OcrPage newPage;

                    // The regular expression matches each run of non-whitespace characters, so
                    // each fragment is roughly one word; the true argument switches the search to
                    // regular-expression mode.
                    absorber = new TextFragmentAbsorber(@"[\S]+",
                    new TextSearchOptions(true));

                    //We can use regular expressions for identifying text fragments

                    //Specify search options to specify use of regular expressions

                    newPage = new OcrPage(OcrPage.OcrPageTypes.WordsAbsorber);

                    using (var page = pdfDocument.Pages[pageIndex])
                    {

                        double pw = page.MediaBox.Width;
                        double ph = page.MediaBox.Height;
                        // For pages rotated by 90 or 270 degrees, width and height are swapped so
                        // the normalized coordinates follow the displayed orientation.
                        if (page.Rotate == Rotation.on90 || page.Rotate == Rotation.on270)
                        {
                            pw = page.MediaBox.Height;
                            ph = page.MediaBox.Width;
                        }

                        page.Accept(absorber);

                        TextFragmentCollection pdfWords = absorber.TextFragments;


                        int lastYIndent = 0;
                        int lastRight = 0;
                        foreach (TextFragment pdfWord in pdfWords)
                        {
                            foreach (TextSegment segment in pdfWord.Segments)
                            {
                                // A change in the integer part of the segment's YIndent starts a
                                // new line. lastYIndent starts at 0, so the first segment normally
                                // opens the first line.
                                if (lastYIndent != (int)segment.Position.YIndent)
                                {
                                    lastRight = (int)segment.Rectangle.URX;
                                    newPage.Lines.Add(new OcrLine());
                                }

                                // Sometimes, PDF file does chop characters into 2 lines while not actual carriage return is being sent.
                                // If this run, sets the left from where the test runs the length of the last words to the left
                                if (lastRight < segment.Rectangle.LLX - Math.Max(segment.Rectangle.URY - segment.Rectangle.LLY, 10))
                                {
                                    // A horizontal jump larger than the segment height, or 10
                                    // points if the height is smaller, also opens a new line: with
                                    // lastRight 100, LLX 125 and height 12, 125 - 12 = 113 > 100,
                                    // so the segment starts a line.
                                    lastRight = (int)segment.Rectangle.URX;
                                    newPage.Lines.Add(new OcrLine());
                                }

                                // Coordinates are fractions of the page size. Top flips PDF's
                                // bottom-up y axis: with ph 792, YIndent 700 and height 12, Top is
                                // (792 - 700 - 12) / 792 ≈ 0.101.
                                var word = new OcrWord()
                                {
                                    Text = segment.Text,
                                    Width = (segment.Rectangle.URX - segment.Rectangle.LLX) / pw,
                                    Height = (segment.Rectangle.URY - segment.Rectangle.LLY) / ph,
                                    Left = segment.Position.XIndent / pw,
                                    Top = (ph - segment.Position.YIndent - (int)(segment.Rectangle.URY - segment.Rectangle.LLY)) / ph,


                                };


                                lastYIndent = (int)segment.Position.YIndent;
                                lastRight = (int)segment.Rectangle.URX;
                                // Every line is created just before a word is added to it, so each
                                // line holds at least one word, which the merge and adjust steps
                                // below rely on.
                                newPage.Lines.Last().Words.Add(word);
                                newPage.Words.Add(word);
                            }
                        }
                    }

                    // Runs when no word has more than one character, including a page with no
                    // words, where the loop then leaves empty word and line lists.
                    if (!newPage.Words.Any(p => p.Text.Length > 1))
                    {
                        // we seems to have missed to find words (probably just single characters).   
                        var newLines = new List<OcrLine>();
                        var newWords = new List<OcrWord>();
                        foreach (OcrLine l in newPage.Lines)
                        {
                            var newLine = new OcrLine();
                            // The merge threshold is half the average word width on the line:
                            // letters 0.01 wide are joined when the gap to the merged word's right
                            // edge is under 0.005.
                            var avgWidth = l.Words.Select(p => p.Width).Average() / 2;
                            var mergedWord = new OcrWord()
                            {
                                Height = l.Words[0].Height,
                                Width = l.Words[0].Width,
                                Left = l.Words[0].Left,
                                Text = l.Words[0].Text,
                                Top = l.Words[0].Top
                            };
                            newLine.Words.Add(mergedWord);
                            newWords.Add(mergedWord);
                            for (int i = 1; i < l.Words.Count; i++)
                            {
                                var w = l.Words[i];
                                // Merge words if the distance between them is low
                                if (w.Left - mergedWord.Right < avgWidth)
                                {
                                    // Extends the merged word to the absorbed word's right edge
                                    // and keeps the smaller Top, which is the higher position on
                                    // the page.
                                    mergedWord.Width = w.Right - mergedWord.Left;
                                    mergedWord.Text += w.Text;
                                    mergedWord.Top = Math.Min(w.Top, mergedWord.Top);
                                    continue;
                                }
                                mergedWord = new OcrWord() { Height = w.Height, Width = w.Width, Left = w.Left, Text = w.Text, Top = w.Top };
                                newLine.Words.Add(mergedWord);
                                newWords.Add(mergedWord);
                            }
                            newLines.Add(newLine);
                        }
                        // The merged words replace both the page's word list and its lines, which
                        // keeps the two lists consistent.
                        newPage.Words = newWords;
                        newPage.Lines = newLines;
                    }

                    // On lines taller than 0.005 of the page, a word that overlaps or nearly
                    // touches the next one (xDiff of -0.001 or more) is shrunk so it ends 0.002
                    // before the next word. A gap between 0.003 and 0.02 is narrowed to 0.002; for
                    // example, a gap of 0.01 widens the word by 0.008. Other gaps are left
                    // unchanged.
                    if (adjustZones)
                    {
                        foreach (OcrLine line in newPage.Lines)
                        {
                            int wordCount = line.Words.Count;
                            if (line.Height > 0.005)
                            {
                                for (int i = 0; i < wordCount - 1; i++)
                                {
                                    var xDiff = line.Words[i].Right - line.Words[i + 1].Left;
                                    if (xDiff >= -0.001)
                                    {
                                        line.Words[i].Width = line.Words[i].Width - xDiff - 0.002;
                                        continue;
                                    }
                                    if (xDiff >= -0.02 && xDiff <= -0.003)
                                    {
                                        line.Words[i].Width += -xDiff - 0.002;
                                        continue;
                                    }
                                }
                            }
                            // The last word of every line is widened by 0.010, whatever the line's
                            // height.
                            line.Words[wordCount - 1].Width += 0.010;
                        }
                    }
                    // With offset -1 this stores zero-based page numbers.
                    newPage.PageIndex = pageIndex + offset;
                    ocrResult.Pages.Add(newPage);
                }
            }

        }

    }
}
