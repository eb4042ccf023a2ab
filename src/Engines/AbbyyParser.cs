/*
 * Turns chunks of the engine's XML export into OcrResult pages. ParseHOcr strips the declaration
 * and the document tags, wraps the chunk in one root element, and walks its page and block
 * elements. Lines of text and table blocks go to ParseLine, which groups charParams into words and
 * hands each word to AddWord. AddWord breaks it with Split at dots and commas, then turns pixel
 * boxes into page fractions. Barcode blocks become one-word lines through ParseBarcode. The class
 * keeps no per-call state, so the caller only has to pass, for each chunk, the index of its first
 * page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CEActRecognition.Settings;
using CECommon.Structures;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Reads the engine's XML export (document / page / block / text / par / line / formatting / charParams)
    /// into OCR results. Coordinates in the XML are pixels of the page image; the results get fractions (0..1)
    /// of the page width and height.
    /// </summary>
    public class AbbyyParser
    {
        /// <summary>
        /// Removed from each chunk so that chunks other than the first, which lack these tags,
        /// parse the same way as the first.
        /// </summary>
        private static readonly Regex declaration = new Regex(@"<\?xml[^>]*\?>");
        /// <summary>
        /// Matches both the start and the end tag; the \b keeps it off longer names such as
        /// "documentX", which have no word boundary after "document".
        /// </summary>
        private static readonly Regex documentTag = new Regex(@"</?document\b[^>]*>");

        /// <summary>
        /// Parses one chunk of the export. A chunk holds whole pages; only the first chunk has the XML declaration
        /// and the document start tag. Every page element gives one page (also a page without text) in
        /// <paramref name="ocrResult"/> (Text and Table blocks) and one in <paramref name="barcodeResult"/>
        /// (Barcode blocks, one word per barcode); a null result is skipped. The pages get PageIndex
        /// <paramref name="pageIndex"/>, <paramref name="pageIndex"/> + 1, ...
        /// Words are split at spaces and at word starts; settings.WordSepLogic also splits them after "." and ","
        /// (not inside a word holding one of <paramref name="wordSepExcludedChars"/>, nor inside an e-mail address
        /// with DotCommaNoMailAddress, nor between two digits with settings.OptimizeAmounts).
        /// settings.StoreCharInfo fills the words' characters.
        /// </summary>
        public void ParseHOcr(string xml, OcrResult ocrResult, OcrResult barcodeResult, int pageIndex, string wordSepExcludedChars, OcrEngineAbbyySettings settings)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return;
            }

            string body = documentTag.Replace(declaration.Replace(xml, ""), "");
            // The added root lets several sibling page elements parse as one well-formed document.
            XElement root = XElement.Parse("<chunk>" + body + "</chunk>", LoadOptions.PreserveWhitespace);

            // A null settings object gives Default logic, under which no splitting happens, and
            // all flags false. A null excluded-char string becomes empty, so IndexOfAny in Split
            // finds nothing.
            var options = new WordOptions
            {
                Logic = settings?.WordSepLogic ?? WordSepLogic.Default,
                ExcludedChars = wordSepExcludedChars ?? "",
                OptimizeAmounts = settings?.OptimizeAmounts == true,
                StoreCharInfo = settings?.StoreCharInfo == true
            };

            // Counts pages within this chunk only, so the page indices continue from pageIndex.
            // For example, pageIndex 4 with three pages gives indices 4, 5 and 6.
            int k = 0;
            foreach (XElement page in Children(root, "page"))
            {
                // A missing or unreadable size becomes 1, and anything below 1 is raised to 1.
                // This stops division by zero, though coordinates then stay in pixels. For
                // example, width 2480 with l=248 gives Left 0.1.
                var size = new PageSize
                {
                    Index = pageIndex + k,
                    Width = Math.Max(1, Number(page, "width") ?? 1),
                    Height = Math.Max(1, Number(page, "height") ?? 1)
                };
                OcrPage ocrPage = ocrResult == null ? null : new OcrPage(OcrPage.OcrPageTypes.Default) { PageIndex = size.Index };
                OcrPage barcodePage = barcodeResult == null ? null : new OcrPage(OcrPage.OcrPageTypes.Default) { PageIndex = size.Index };

                // Counts every block of the page, barcodes and ignored types included, so the
                // BlockIndex of a character is the block's position among all blocks.
                int blockIndex = 0;
                foreach (XElement block in Children(page, "block"))
                {
                    // A block with no blockType becomes "", which matches neither branch, so it is
                    // skipped but still counted.
                    string blockType = (string)block.Attribute("blockType") ?? "";
                    if (ocrPage != null && (blockType == "Text" || blockType == "Table"))
                    {
                        // Descendants also reaches lines nested deeper in the block, such as those
                        // inside table cells.
                        foreach (XElement line in Descendants(block, "line"))
                        {
                            ParseLine(line, ocrPage, blockIndex, size, options);
                        }
                    }
                    else if (barcodePage != null && blockType == "Barcode")
                    {
                        ParseBarcode(block, barcodePage, size);
                    }
                    blockIndex++;
                }

                if (ocrPage != null)
                {
                    ocrResult.Pages.Add(ocrPage);
                }
                if (barcodePage != null)
                {
                    barcodeResult.Pages.Add(barcodePage);
                }
                k++;
            }
        }

        private void ParseLine(XElement line, OcrPage page, int blockIndex, PageSize size, WordOptions options)
        {
            // Words are collected by the loop and the line is kept only if it ends up with at
            // least one.
            var ocrLine = new OcrLine { PageIndex = size.Index };
            var lineBox = Box(line);
            List<Glyph> word = null;

            // Every charParams under the line is read in document order, whatever elements lie
            // between.
            foreach (XElement c in Descendants(line, "charParams"))
            {
                string text = c.Value;
                // A whitespace or empty character closes the current word and starts none, so a
                // run of spaces yields no empty words.
                if (string.IsNullOrWhiteSpace(text))
                {
                    AddWord(word, ocrLine, page, blockIndex, size, lineBox, options);
                    word = null;
                    continue;
                }
                string wordStart = (string)c.Attribute("wordStart");
                // A new word begins at the line's first character, after a space, or where the
                // engine marks a word start with "1" or "true" in any case.
                if (word == null || wordStart == "1" || string.Equals(wordStart, "true", StringComparison.OrdinalIgnoreCase))
                {
                    AddWord(word, ocrLine, page, blockIndex, size, lineBox, options);
                    word = new List<Glyph>();
                }
                string suspicious = (string)c.Attribute("suspicious");
                // A missing charConfidence counts as 100, and the cast drops the fraction, so 87.9
                // becomes 87.
                word.Add(new Glyph
                {
                    Text = text,
                    Box = Box(c),
                    Confidence = (int)(Number(c, "charConfidence") ?? 100),
                    IsSuspicious = suspicious == "1" || string.Equals(suspicious, "true", StringComparison.OrdinalIgnoreCase)
                });
            }
            // Flushes the word still open when the line ends.
            AddWord(word, ocrLine, page, blockIndex, size, lineBox, options);

            if (ocrLine.Words.Any())
            {
                page.Lines.Add(ocrLine);
            }
        }

        private void AddWord(List<Glyph> glyphs, OcrLine line, OcrPage page, int blockIndex, PageSize size, double[] lineBox, WordOptions options)
        {
            // Null or empty input comes from a space at the start of a line or from consecutive
            // spaces, and adds nothing.
            if (glyphs == null || glyphs.Count == 0)
            {
                return;
            }
            foreach (List<Glyph> part in Split(glyphs, options))
            {
                // The word box is the union of its glyph boxes. For example, glyphs
                // (100,50,120,70) and (121,52,140,70) on a page 1000 pixels wide give Left 0.1 and
                // Width 0.04. With no glyph boxes the line box is used, or all zeros if the line
                // has none.
                var boxes = part.Where(g => g.Box != null).Select(g => g.Box).ToList();
                double[] box = boxes.Any()
                    ? new[] { boxes.Min(b => b[0]), boxes.Min(b => b[1]), boxes.Max(b => b[2]), boxes.Max(b => b[3]) }
                    : lineBox ?? new double[4];
                var word = new OcrWord
                {
                    Text = string.Concat(part.Select(g => g.Text)),
                    PageIndex = size.Index,
                    Left = box[0] / size.Width,
                    Top = box[1] / size.Height,
                    Width = (box[2] - box[0]) / size.Width,
                    Height = (box[3] - box[1]) / size.Height
                };

                if (options.StoreCharInfo)
                {
                    // CharIndex is the count before the add, so it runs 0, 1, 2 within each split
                    // part. A glyph without a box is placed after the previous character, or at
                    // the word for the first one, with width 0.
                    word.Chars = new List<OcrChar>();
                    foreach (Glyph g in part)
                    {
                        OcrChar previous = word.Chars.LastOrDefault();
                        word.Chars.Add(new OcrChar
                        {
                            Text = g.Text,
                            CharIndex = word.Chars.Count,
                            BlockIndex = blockIndex,
                            PageIndex = size.Index,
                            Confidence = g.Confidence,
                            IsSuspicious = g.IsSuspicious,
                            Left = g.Box != null ? g.Box[0] / size.Width : previous?.Right ?? word.Left,
                            Top = g.Box != null ? g.Box[1] / size.Height : previous?.Top ?? word.Top,
                            Width = g.Box != null ? (g.Box[2] - g.Box[0]) / size.Width : 0,
                            Height = g.Box != null ? (g.Box[3] - g.Box[1]) / size.Height : previous?.Height ?? word.Height
                        });
                    }
                }

                // The same word object goes into both the line list and the page list.
                line.Words.Add(word);
                page.Words.Add(word);
            }
        }

        // Splits a word after "." and "," as WordSepLogic asks; the separator stays with the part before it.
        private static List<List<Glyph>> Split(List<Glyph> glyphs, WordOptions options)
        {
            var parts = new List<List<Glyph>>();
            string text = string.Concat(glyphs.Select(g => g.Text));
            // No split for Default logic, when any excluded character appears anywhere in the
            // word, or for DotCommaNoMailAddress when the word contains "@". Any other logic value
            // splits.
            if (options.Logic == WordSepLogic.Default
                || text.IndexOfAny(options.ExcludedChars.ToCharArray()) >= 0
                || (options.Logic == WordSepLogic.DotCommaNoMailAddress && text.Contains("@")))
            {
                parts.Add(glyphs);
                return parts;
            }

            var current = new List<Glyph>();
            for (int i = 0; i < glyphs.Count; i++)
            {
                current.Add(glyphs[i]);
                bool separator = glyphs[i].Text == "." || glyphs[i].Text == ",";
                // A separator as the last glyph never splits, so "end." stays one part, while
                // "a,b.c" gives "a,", "b." and "c".
                if (separator && i < glyphs.Count - 1)
                {
                    // The i > 0 test keeps the previous glyph in range, and the check above
                    // guarantees i + 1 exists. With OptimizeAmounts, "1,250.00" stays whole, but
                    // "x.1" still splits.
                    bool betweenDigits = i > 0 && IsDigit(glyphs[i - 1]) && IsDigit(glyphs[i + 1]);
                    if (!(options.OptimizeAmounts && betweenDigits))
                    {
                        parts.Add(current);
                        current = new List<Glyph>();
                    }
                }
            }
            if (current.Any())
            {
                parts.Add(current);
            }
            return parts;
        }

        private static bool IsDigit(Glyph glyph)
        {
            // Only single-character glyphs count; char.IsDigit also accepts digits from other
            // scripts.
            return glyph.Text.Length == 1 && char.IsDigit(glyph.Text[0]);
        }

        // One word per barcode block: the text of all its characters, the box of the block.
        private void ParseBarcode(XElement block, OcrPage page, PageSize size)
        {
            // All characters of the block are joined, spaces included, without regard to lines.
            string text = string.Concat(Descendants(block, "charParams").Select(c => c.Value));
            if (text.Length == 0)
            {
                return;
            }
            // The box comes from the block, else from the first line that has all four
            // coordinates, else it is all zeros.
            double[] box = Box(block) ?? Descendants(block, "line").Select(l => Box(l)).FirstOrDefault(b => b != null) ?? new double[4];
            var word = new OcrWord
            {
                Text = text,
                PageIndex = size.Index,
                Left = box[0] / size.Width,
                Top = box[1] / size.Height,
                Width = (box[2] - box[0]) / size.Width,
                Height = (box[3] - box[1]) / size.Height
            };
            // Each barcode gets its own line holding only that word.
            var line = new OcrLine { PageIndex = size.Index };
            line.Words.Add(word);
            page.Lines.Add(line);
            page.Words.Add(word);
        }

        private static IEnumerable<XElement> Children(XElement parent, string name)
        {
            return parent.Elements().Where(e => e.Name.LocalName == name);
        }

        private static IEnumerable<XElement> Descendants(XElement parent, string name)
        {
            return parent.Descendants().Where(e => e.Name.LocalName == name);
        }

        // l, t, r, b of an element, or null when it has none.
        private static double[] Box(XElement element)
        {
            // A box needs all four attributes; if any one is missing or unreadable, the element
            // has no box.
            double? l = Number(element, "l"), t = Number(element, "t"), r = Number(element, "r"), b = Number(element, "b");
            if (l == null || t == null || r == null || b == null)
            {
                return null;
            }
            return new[] { l.Value, t.Value, r.Value, b.Value };
        }

        private static double? Number(XElement element, string attribute)
        {
            string text = (string)element.Attribute(attribute);
            // Invariant culture reads "12.5" the same under any locale. Float style allows a sign,
            // a decimal point and an exponent, but no thousands separator, and unreadable text
            // counts as missing.
            if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// One recognised character with its pixel box (l, t, r, b), or null when it has none.
        /// </summary>
        private class Glyph
        {
            public string Text;
            public double[] Box;
            public int Confidence;
            public bool IsSuspicious;
        }

        /// <summary>
        /// Page index and pixel size, with width and height never below 1, used to scale boxes to
        /// fractions.
        /// </summary>
        private class PageSize
        {
            public int Index;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// Word-splitting and character options resolved once per chunk from the settings.
        /// </summary>
        private class WordOptions
        {
            public WordSepLogic Logic;
            public string ExcludedChars;
            public bool OptimizeAmounts;
            public bool StoreCharInfo;
        }
    }
}
