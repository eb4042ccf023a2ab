// Stand-in for the FREngine OCR SDK (commercial, not available here): recognition. Text by Debian's tesseract CLI
// (TSV output), barcodes by ZXing.Net, checkmarks by the share of dark pixels.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ImageMagick;
using ZXing;
using ZXing.Common;

namespace FREngine
{
    /// <summary>
    /// Reads pages for the engine classes. Process either analyses the whole page or, when the
    /// caller placed blocks, hands them to RecognizeBlocks, which sends text, checkmark and barcode
    /// blocks to RecognizeText, RecognizeCheckmark and Barcodes. Options turns a text language into
    /// OcrOptions. Ocr clips and, if needed, crops the area, runs tesseract through RunTesseract
    /// and turns the TSV into TsvWord rows. Process and Lines group those rows back into blocks,
    /// paragraphs and lines. Ocr results are kept in page.OcrCache under the clipped area plus
    /// OcrOptions.Key.
    /// </summary>
    internal sealed class OcrOptions
    {
        /// <summary>
        /// Page segmentation mode: Process uses 3 (automatic layout), and RecognizeText uses 6 (one
        /// uniform block) or 7 (one line).
        /// </summary>
        internal int Psm = 3;
        internal string Languages = "eng";
        internal string Whitelist;
        internal string UserWords;
        internal string Pattern;
        /// <summary>
        /// Pattern is left out because it is never passed to tesseract; RecognizeText matches it
        /// against the text afterwards, so requests that differ only by pattern share one cached
        /// OCR result.
        /// </summary>
        internal string Key => $"{Psm}|{Languages}|{Whitelist}|{UserWords}";
    }

    internal sealed class TsvWord
    {
        /// <summary>
        /// Tesseract's block, paragraph and line numbers, used only to group words.
        /// </summary>
        internal int Block;
        internal int Par;
        internal int Line;
        internal FrWord Word;
    }

    internal static class FrRecognizer
    {
        /// <summary>
        /// White border in pixels added around a cropped area before OCR and taken off again
        /// through the offsets in Ocr.
        /// </summary>
        private const int Padding = 10;

        /// <summary>
        /// Engine language names, matched case-insensitively, mapped to tesseract codes; a name
        /// missing here becomes eng in Options.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Arabic"] = "ara", ["AzeriCyrillic"] = "aze_cyrl", ["Bulgarian"] = "bul", ["ChinesePRC"] = "chi_sim", ["Croatian"] = "hrv",
            ["Czech"] = "ces", ["Danish"] = "dan", ["Dutch"] = "nld", ["English"] = "eng", ["Estonian"] = "est", ["Finnish"] = "fin",
            ["French"] = "fra", ["German"] = "deu", ["Greek"] = "ell", ["Hebrew"] = "heb", ["Hungarian"] = "hun", ["Indonesian"] = "ind",
            ["Italian"] = "ita", ["Latvian"] = "lav", ["Lithuanian"] = "lit", ["Norwegian"] = "nor", ["Polish"] = "pol",
            ["PortugueseStandard"] = "por", ["Romanian"] = "ron", ["Russian"] = "rus", ["Slovak"] = "slk", ["Slovenian"] = "slv",
            ["Spanish"] = "spa", ["Swedish"] = "swe", ["Turkish"] = "tur", ["Ukrainian"] = "ukr", ["Vietnamese"] = "vie"
        };

        /// <summary>
        /// Runs tesseract --list-langs once, at first use in Options. The first output line, a
        /// heading, is skipped, and the rest are the codes that may be passed to -l. Lazy keeps an
        /// exception from the factory and rethrows it on every later read.
        /// </summary>
        private static readonly Lazy<HashSet<string>> InstalledLanguages = new Lazy<HashSet<string>>(() =>
        {
            var output = RunTesseract(new[] { "--list-langs" });
            return new HashSet<string>(output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1));
        });

        // Processing a page: blocks placed by the caller (not yet processed) are recognised as they are;
        // otherwise the page is analysed: tesseract's blocks become text blocks, and barcodes are found when asked.
        internal static void Process(FRPage page, PageProcessingParams parameters)
        {
            // Without recognition the layout is left as it is, and the page is not marked
            // recognised.
            if (!parameters.PerformRecognition) return;
            if (page.FrLayout.HasUserBlocks)
            {
                RecognizeBlocks(page, parameters);
                return;
            }
            using var image = page.LoadImage();
            // Mode 3 lets tesseract find the blocks, paragraphs and lines itself. The full-page
            // area also means Ocr reads the page's image file directly, without cropping.
            var options = Options(parameters.RecognizerParams.TextLanguage, 3);
            var words = Ocr(page, new FrRect(0, 0, page.Width, page.Height), options, image);
            var barcodes = new List<FrBlock>();
            if (parameters.PageAnalysisParams.DetectBarcodes)
            {
                barcodes = Barcodes(image, new FrRect(0, 0, page.Width, page.Height), parameters.PageAnalysisParams.BarcodeParams);
                // A word whose box centre falls inside a found barcode's box is dropped, so bars
                // read as characters do not end up in text blocks.
                words = words.Where(w => !barcodes.Any(b => Contains(b.BarcodeBox, w.Word.Box))).ToList();
            }
            var layout = page.FrLayout;
            // Earlier blocks are discarded; the layout is rebuilt from this run alone.
            layout.Items.Clear();
            foreach (var group in words.GroupBy(w => w.Block))
            {
                // Each tesseract block number gives one text block whose region is the union of
                // its words' boxes. Each paragraph number inside it gives a paragraph, which Lines
                // splits further by line number.
                var block = new FrBlock(BlockTypeEnum.BT_Text, new FrRegion(FrRect.Union(group.Select(w => w.Word.Box))));
                block.RecognizerParams.TextLanguage = parameters.RecognizerParams.TextLanguage;
                block.Paragraphs.AddRange(group.GroupBy(w => w.Par).Select(p => new FrParagraph(Lines(p))));
                layout.Items.Add(block);
            }
            // Barcode blocks come after all text blocks.
            layout.Items.AddRange(barcodes);
            // Marks the rebuilt blocks as not caller-placed, so a later Process on this page
            // analyses it again instead of only re-reading these blocks.
            layout.HasUserBlocks = false;
            page.Recognized = true;
        }

        // Recognises the blocks on the page; with processing parameters, extra barcodes found in a barcode block become blocks too.
        internal static void RecognizeBlocks(FRPage page, PageProcessingParams parameters)
        {
            // A copy of the list is walked because the barcode case appends to Items during the
            // loop; the appended blocks are not read in this pass.
            var blocks = page.FrLayout.Items.ToList();
            // An empty layout returns without setting Recognized.
            if (blocks.Count == 0) return;
            using var image = page.LoadImage();
            foreach (var block in blocks)
            {
                switch (block.Type)
                {
                    case BlockTypeEnum.BT_Text:
                        // parameters may be null, in which case the block's own language is the
                        // only source.
                        RecognizeText(page, image, block, parameters?.RecognizerParams);
                        break;
                    case BlockTypeEnum.BT_Checkmark:
                        RecognizeCheckmark(image, block);
                        break;
                    case BlockTypeEnum.BT_Barcode:
                        // The block's own barcode settings win over the page's; with neither, mask
                        // 0 in Barcodes searches every format.
                        var found = Barcodes(image, block.FrRegion.Bounds, block.BarcodeParams ?? parameters?.PageAnalysisParams.BarcodeParams);
                        var first = found.FirstOrDefault();
                        // When nothing is found, the value and the box become null.
                        block.BarcodeValue = first?.BarcodeValue;
                        block.BarcodeBox = first?.BarcodeBox;
                        // Further codes in the same area become new barcode blocks only when page
                        // parameters were given.
                        if (parameters != null) page.FrLayout.Items.AddRange(found.Skip(1));
                        break;
                }
            }
            page.Recognized = true;
        }

        // One paragraph per text block, holding everything read inside the block's region.
        private static void RecognizeText(FRPage page, IMagickImage<byte> image, FrBlock block, IRecognizerParams defaults)
        {
            var recognizer = block.RecognizerParams;
            // Mode 7 reads the region as a single line and mode 6 as one uniform block; the
            // block's language is used before the page default.
            var options = Options(recognizer.TextLanguage ?? defaults?.TextLanguage, recognizer.OneLinePerBlock ? 7 : 6);
            var words = Ocr(page, block.FrRegion.Bounds, options, image);
            var paragraph = new FrParagraph(Lines(words));
            if (!string.IsNullOrEmpty(options.Pattern))
            {
                try
                {
                    // The pattern is wrapped in a non-capturing group before anchoring, so
                    // alternatives bind to both anchors: for A|B the test is ^(?:A|B)$, which
                    // rejects AX, while ^A|B$ would accept it. A paragraph text that does not
                    // match in full sets AllSuspicious.
                    paragraph.AllSuspicious = !Regex.IsMatch(paragraph.Text, "^(?:" + options.Pattern + ")$");
                }
                catch (ArgumentException)
                {
                    // a pattern .NET cannot read is not checked
                }
            }
            // Replaces earlier results, so recognising a block again does not add a second
            // paragraph.
            block.Paragraphs.Clear();
            block.Paragraphs.Add(paragraph);
        }

        private static List<FrLine> Lines(IEnumerable<TsvWord> words)
        {
            // Words sharing block, paragraph and line numbers form one line. GroupBy keeps
            // first-appearance order, so lines and words stay in tesseract's output order.
            return words.GroupBy(w => (w.Block, w.Par, w.Line)).Select(g => new FrLine(g.Select(w => w.Word).ToList())).ToList();
        }

        // Checked when at least BlackThreshold % of the inner area (the box edges left out) is dark.
        private static void RecognizeCheckmark(IMagickImage<byte> image, FrBlock block)
        {
            var r = block.FrRegion.Bounds;
            // A fifth of the box is cut from each side to keep the frame out of the count: a 50 x
            // 40 box gives dx 10 and dy 8, leaving a 30 x 24 inner area.
            int dx = r.Width / 5, dy = r.Height / 5;
            var dark = ImageIo.DarkPercent(image, r.Left + dx, r.Top + dy, r.Right - dx, r.Bottom - dy);
            block.AmountOfBlack = (int)Math.Round(dark);
            // Below the threshold the state is the enum's default value.
            block.CheckmarkState = dark >= block.BlackThreshold ? CheckmarkCheckStateEnum.CS_Checked : default;
            // A reading within 3 points either side of the threshold is uncertain: with threshold
            // 20, 18.5 % is unchecked and suspicious, and 23 % is checked and not suspicious.
            block.IsSuspicious = Math.Abs(dark - block.BlackThreshold) < 3;
        }

        // Language codes, letter set, user word list and pattern taken from a text language.
        internal static OcrOptions Options(ITextLanguage language, int psm)
        {
            var options = new OcrOptions { Psm = psm };
            // A null language, or another ITextLanguage implementation, keeps the defaults: eng,
            // with no whitelist, word list or pattern.
            if (language is TextLanguage text)
            {
                var named = text.Languages.Where(l => l.Name != null).Select(l => l.Name).ToList();
                // Names missing from LanguageCodes fall back to eng, codes that are not installed
                // are dropped, and duplicates are removed: German plus an unknown name gives
                // deu+eng when both are installed. If no code is left, the default eng stays.
                var codes = named.Select(n => LanguageCodes.TryGetValue(n, out var c) ? c : "eng").Where(c => InstalledLanguages.Value.Contains(c)).Distinct().ToList();
                if (codes.Count > 0) options.Languages = string.Join("+", codes);
                // Only the first non-natural language with a non-empty alphabet letter set limits
                // the characters tesseract may output.
                options.Whitelist = text.Languages.Where(l => !l.IsNaturalLanguage).Select(l => l.get_LetterSet(BaseLanguageLetterSetEnum.BLLS_Alphabet)).FirstOrDefault(s => !string.IsNullOrEmpty(s));
                var dictionaries = text.Languages.SelectMany(l => l.Dictionaries).ToList();
                // The first user dictionary whose file exists is given to tesseract; missing files
                // are skipped.
                options.UserWords = dictionaries.Where(d => d.Type == DictionaryTypeEnum.DTUserDictionary && File.Exists(d.FileName)).Select(d => d.FileName).FirstOrDefault();
                // A pattern comes only from languages that allow dictionary words only, and the
                // first non-empty regular-expression dictionary wins.
                options.Pattern = text.Languages.Where(l => l.AllowWordsFromDictionaryOnly).SelectMany(l => l.Dictionaries)
                    .Where(d => d.Type == DictionaryTypeEnum.DT_RegularExpression).Select(d => d.Pattern).FirstOrDefault(p => !string.IsNullOrEmpty(p));
            }
            return options;
        }

        // Words (page pixels) tesseract reads inside an area of the page; cached until the page image changes.
        internal static List<TsvWord> Ocr(FRPage page, FrRect area, OcrOptions options, IMagickImage<byte> image = null)
        {
            // The area is clipped to the page; an empty area returns a new empty list and is not
            // cached.
            int left = Math.Max(0, area.Left), top = Math.Max(0, area.Top);
            int right = Math.Min(page.Width, area.Right), bottom = Math.Min(page.Height, area.Bottom);
            if (right <= left || bottom <= top) return new List<TsvWord>();
            var key = $"{left},{top},{right},{bottom}|{options.Key}";
            // The cached list itself is returned, so a caller that changes it changes later
            // results for the same key.
            if (page.OcrCache.TryGetValue(key, out var cached)) return cached;

            // A full-page area is read straight from the page's image file with zero offsets.
            bool whole = left == 0 && top == 0 && right == page.Width && bottom == page.Height;
            string input = page.ImageFile;
            int dx = 0, dy = 0;
            if (!whole)
            {
                input = Path.Combine(page.Document.WorkFolder, Guid.NewGuid().ToString("N") + ".png");
                // A passed-in image is reused and left open; an image loaded here is disposed
                // after the crop.
                var source = image ?? page.LoadImage();
                using (var crop = source.CloneArea(left, top, (uint)(right - left), (uint)(bottom - top)))
                {
                    crop.BorderColor = MagickColors.White;
                    crop.Border(Padding);
                    ImageIo.SavePng(crop, input);
                }
                if (image == null) source.Dispose();
                // The offsets map crop pixels back to the page: for left 200 and top 50 they are
                // 190 and 40, so a word tesseract puts at 15, 12 lands at 205, 52.
                dx = left - Padding;
                dy = top - Padding;
            }
            try
            {
                // stdout sends the result to standard output, and the trailing tsv config selects
                // TSV output; the page DPI is passed on.
                var args = new List<string> { input, "stdout", "-l", options.Languages, "--psm", options.Psm.ToString(CultureInfo.InvariantCulture), "--dpi", page.Dpi.ToString(CultureInfo.InvariantCulture) };
                if (options.UserWords != null) args.AddRange(new[] { "--user-words", options.UserWords });
                if (!string.IsNullOrEmpty(options.Whitelist)) args.AddRange(new[] { "-c", "tessedit_char_whitelist=" + options.Whitelist });
                args.Add("tsv");
                var words = ParseTsv(RunTesseract(args), dx, dy);
                // Only a successful run is cached, because a failure throws from RunTesseract
                // before this line.
                page.OcrCache[key] = words;
                return words;
            }
            finally
            {
                // The temporary crop is removed whether or not tesseract succeeded.
                if (!whole) File.Delete(input);
            }
        }

        private static List<TsvWord> ParseTsv(string tsv, int dx, int dy)
        {
            var words = new List<TsvWord>();
            foreach (var row in tsv.Split('\n'))
            {
                var cols = row.TrimEnd('\r').Split('\t');
                // Only word rows are kept: level 5 in the first column, at least 12 columns and
                // non-blank text. The heading row fails the level test.
                if (cols.Length < 12 || cols[0] != "5" || string.IsNullOrWhiteSpace(cols[11])) continue;
                int Col(int i) => int.Parse(cols[i], CultureInfo.InvariantCulture);
                // Columns 6 to 9 are left, top, width and height in the crop. Right and bottom are
                // computed as left plus width and top plus height.
                int l = Col(6) + dx, t = Col(7) + dy;
                // Confidence is clamped to 0..100 and rounded, so 96.4 gives 96. Numbers are
                // parsed with the invariant culture whatever the machine's locale.
                var confidence = (int)Math.Round(Math.Clamp(double.Parse(cols[10], CultureInfo.InvariantCulture), 0, 100));
                words.Add(new TsvWord
                {
                    Block = Col(2),
                    Par = Col(3),
                    Line = Col(4),
                    Word = new FrWord(cols[11].Trim(), l, t, l + Col(8), t + Col(9), confidence)
                });
            }
            return words;
        }

        private static string RunTesseract(IEnumerable<string> args)
        {
            var start = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Limits each tesseract process to one OpenMP thread.
            start.Environment["OMP_THREAD_LIMIT"] = "1";
            System.Diagnostics.Process process;
            try
            {
                process = System.Diagnostics.Process.Start(start);
            }
            catch (Win32Exception ex)
            {
                // Starting fails with Win32Exception when the executable cannot be found or run.
                throw new InvalidOperationException("The OCR engine stand-in needs Debian's tesseract (apt-get install tesseract-ocr tesseract-ocr-eng).", ex);
            }
            using (process)
            {
                // Standard output is read asynchronously while standard error is read to the end,
                // so a full pipe cannot block the process while the other one is being read.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code throws with tesseract's error text, and the output is
                // discarded.
                if (process.ExitCode != 0) throw new Exception("tesseract failed: " + errors.Trim());
                return output.Result;
            }
        }

        private static bool Contains(FrRect outer, FrRect inner)
        {
            // Only the inner box's centre is compared, edges included: a word spanning 120..180 x
            // 200..230 has centre 150, 215 and lies inside a box spanning 100..1000 x 100..350.
            int cx = (inner.Left + inner.Right) / 2, cy = (inner.Top + inner.Bottom) / 2;
            return cx >= outer.Left && cx <= outer.Right && cy >= outer.Top && cy <= outer.Bottom;
        }

        // Symbology bits of IBarcodeParams.Type (0 = all) as ZXing formats.
        private static readonly (int Bit, BarcodeFormat Format)[] Symbologies =
        {
            (1, BarcodeFormat.CODE_39), (2, BarcodeFormat.ITF), (4, BarcodeFormat.EAN_13), (8, BarcodeFormat.CODE_128),
            (16, BarcodeFormat.EAN_8), (32, BarcodeFormat.PDF_417), (64, BarcodeFormat.CODABAR), (128, BarcodeFormat.UPC_E),
            (2048, BarcodeFormat.CODE_93), (8192, BarcodeFormat.CODE_128), (32768, BarcodeFormat.AZTEC),
            (65536, BarcodeFormat.DATA_MATRIX), (131072, BarcodeFormat.QR_CODE), (262144, BarcodeFormat.UPC_A),
            (524288, BarcodeFormat.MAXICODE), (1048576, BarcodeFormat.CODE_39), (2097152, BarcodeFormat.CODE_39),
            (4194304, BarcodeFormat.IMB)
        };

        // Barcodes inside an area, each as a barcode block holding its value.
        internal static List<FrBlock> Barcodes(IMagickImage<byte> image, FrRect area, IBarcodeParams parameters)
        {
            var blocks = new List<FrBlock>();
            int left = Math.Max(0, area.Left), top = Math.Max(0, area.Top);
            // Clipped against the image size, whereas Ocr clips against the page's Width and
            // Height.
            int width = Math.Min((int)image.Width, area.Right) - left, height = Math.Min((int)image.Height, area.Bottom) - top;
            if (width <= 0 || height <= 0) return blocks;
            int mask = parameters?.Type ?? 0;
            // Several bits map to the same format, hence Distinct. Bits missing from the table are
            // ignored, and a mask made only of such bits gives an empty list, for which no search
            // is made.
            var formats = mask == 0 ? null : Symbologies.Where(s => (mask & s.Bit) != 0).Select(s => s.Format).Distinct().ToList();
            if (formats != null && formats.Count == 0) return blocks;
            // Grey bytes of the clipped area, one per pixel, row after row; BarcodeBox and
            // Transitions index them as y * width + x.
            var luma = ImageIo.Luminance(image, left, top, width, height);
            // Null PossibleFormats lets ZXing try every format, and bit 2097152 also switches on
            // Code 39 extended mode. TryHarder and TryInverted trade speed for more attempts,
            // including light-on-dark codes.
            var reader = new BarcodeReaderGeneric
            {
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = formats,
                    UseCode39ExtendedMode = (mask & 2097152) != 0
                }
            };
            // DecodeMultiple gives null when nothing is found, which is turned into an empty
            // array.
            var results = reader.DecodeMultiple(new RGBLuminanceSource(luma, width, height, RGBLuminanceSource.BitmapFormat.Gray8)) ?? Array.Empty<Result>();
            foreach (var result in results.Where(r => !string.IsNullOrEmpty(r.Text)))
            {
                // Boxes are found in area coordinates and then moved to page coordinates.
                var box = BarcodeBox(result, luma, width, height).Offset(left, top);
                // A later result with the same value whose box centre lies inside an earlier box
                // of that value is dropped, so one printed code gives one block.
                if (blocks.Any(b => b.BarcodeValue == result.Text && Contains(b.BarcodeBox, box))) continue;
                var block = new FrBlock(BlockTypeEnum.BT_Barcode, new FrRegion(box))
                {
                    BarcodeValue = result.Text,
                    BarcodeBox = box
                };
                blocks.Add(block);
            }
            return blocks;
        }

        // The result points' bounds; a linear code's scan line is grown sideways over the rows (or columns) that still cross bars.
        private static FrRect BarcodeBox(Result result, byte[] luma, int width, int height)
        {
            var points = result.ResultPoints?.Where(p => p != null).ToList();
            // Without result points, the whole searched area is used.
            if (points == null || points.Count == 0) return new FrRect(0, 0, width, height);
            // Bounds are clamped into the area and kept at least one pixel wide and high.
            int l = Math.Clamp((int)points.Min(p => p.X), 0, width - 1), r = Math.Clamp((int)Math.Ceiling(points.Max(p => p.X)), l + 1, width);
            int t = Math.Clamp((int)points.Min(p => p.Y), 0, height - 1), b = Math.Clamp((int)Math.Ceiling(points.Max(p => p.Y)), t + 1, height);
            // A box much flatter than it is wide is a linear code's scan line. For points at x
            // 30..870 and y 120..121, height 1 is below max(4, 84), so t and b both start at row
            // 120. b grows while row b still has at least 10 dark-light changes between l and r,
            // and t shrinks while row t - 1 does, giving rows t to b - 1.
            if (b - t < Math.Max(4, (r - l) / 10))
            {
                bool Bars(int y) => y >= 0 && y < height && Transitions(luma, y * width + l, 1, r - l) >= 10;
                t = b = (t + b) / 2;
                while (Bars(t - 1)) t--;
                while (Bars(b)) b++;
            }
            else if (r - l < Math.Max(4, (b - t) / 10))
            {
                // The same for a code read top to bottom: columns are tested between t and b, and
                // the box widens left and right.
                bool Bars(int x) => x >= 0 && x < width && Transitions(luma, t * width + x, width, b - t) >= 10;
                l = r = (l + r) / 2;
                while (Bars(l - 1)) l--;
                while (Bars(r)) r++;
            }
            // If no row or column crossed bars, t equals b (or l equals r), and the box is made
            // one pixel thick.
            return new FrRect(l, t, Math.Max(r, l + 1), Math.Max(b, t + 1));
        }

        private static int Transitions(byte[] luma, int start, int step, int count)
        {
            int transitions = 0;
            // Counts switches between dark (below 128) and light over count samples taken step
            // bytes apart: step 1 walks a row and step width a column. Dark, light, dark gives 2.
            bool dark = luma[start] < 128;
            for (int i = 1; i < count; i++)
            {
                bool d = luma[start + i * step] < 128;
                if (d != dark) transitions++;
                dark = d;
            }
            return transitions;
        }
    }
}
