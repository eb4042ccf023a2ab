using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Pdf;
using Aspose.Pdf.Text;
using CECommon.Structures;
using FREngine;
using SkiaSharp;

namespace CEActRecognition.Engines;

/// <summary>
/// Analyses source PDFs for existing text layers and source image properties.
/// Pure PDF analysis – no OCR engine state.
/// </summary>
internal class AbbyyPdfAnalyzer
{
    // ── Text-layer detection constants ────────────────────────────────────────

    /// <summary>Minimum non-trivial text fragments required for an existing text layer.</summary>
    private const int ExistingTextThreshold = 3;

    /// <summary>Minimum character running-count of a word to be treated as "meaningful"
    /// for OCR-vs-extract comparison. Shorter tokens (deconcatenated artifacts,
    /// page numbers, initials) are ignored to avoid false positives.</summary>
    private const int MeaningfulWordMinLength = 6;

    /// <summary>Number of meaningful words in OCR text that are absent from the
    /// extracted text needed to override the existing-text decision.
    /// Tuned to ~25 % of the typical page word count; below this, the difference
    /// is most likely caused by deconcatenation or extraction noise.</summary>
    private const int NewWordCountThreshold = 25;

    /// <summary>Minimum segment length (non-whitespace chars) to be considered for
    /// text-layer / OCR coordinate overlap check.</summary>
    private const int RogueSegmentMinLength = 4;

    /// <summary>Minimum vertical overlap (0–1) required to count a segment and OCR
    /// word as the same detection (both must also overlap horizontally).</summary>
    private const double RogueSegmentMinVOverlap = 0.6;

    /// <summary>Minimum horizontal overlap (0–1) required to count a segment and OCR
    /// word as the same detection.  Set to 0.85 because Tesseract bbox can be a few
    /// pixels tighter than the PDF segment bbox.</summary>
    private const double RogueSegmentMinHOverlap = 0.85;

    /// <summary>Minimum number of genuinely non-overlapping (rogue) text-layer
    /// segments required to flag a mismatch.  A small number of stray fragments
    /// (italic/bold casing artifacts, headers) should not force a full re-OCR.</summary>
    private const int RogueSegmentThreshold = 3;

    /// <summary>Maximum number of OCR words with the same text that still allows a
    /// text-layer segment to be compared by position.</summary>
    private const int RogueSegmentMaxOcrDuplicates = 1;

    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;

    private static readonly HashSet<string> VectorOperators = new(StringComparer.Ordinal)
    {
        "m", "l", "c", "v", "y", "re", "S", "s", "f", "F", "f*", "B", "B*", "b", "b*"
    };

    /// <summary>
    /// Describes the native color type of the source image as detected by ABBYY ImageObject.
    /// </summary>
    internal enum SourceImageColorType { Unknown, Color, Gray, BlackWhite }

    /// <summary>
    /// Describes the compression of the source image as detected from file magic bytes.
    /// </summary>
    internal enum SourceImageCompression { Unknown, Jpeg, Zip, Lzw, Ccitt4, Jbig2, Png }

    /// <summary>
    /// Encapsulates the source image properties detected during text-layer analysis.
    /// </summary>
    internal record SourceImageProperties(SourceImageColorType ColorType, SourceImageCompression Compression);

    public AbbyyPdfAnalyzer(IProgress<ProgressMessage> progress, int processId)
    {
        _progress = progress;
        _processId = processId;
    }

    /// <summary>
    /// Returns true if the PDF's first page already contains a text layer of at least
    /// <see cref="ExistingTextThreshold"/> Aspose text fragments.
    /// </summary>
    /// <param name="pdfFile">Input PDF to inspect.</param>
    /// <param name="existingText">Concatenated extracted text including all text on the page.</param>
    /// <param name="isVector">True when the page is a native vector rendering (no raster image,
    /// but text or PDF vector path operators).</param>
    public bool PageAlreadyHasTextLayer(string pdfFile, out string existingText, out bool isVector)
    {
        existingText = string.Empty;
        isVector = false;

        try
        {
            using var document = new Document(pdfFile);

            if (document.Pages.Count == 0)
            {
                return false;
            }

            var page = document.Pages[1];

            // First pass: detect embedded raster image placements.
            var imageAbsorber = new ImagePlacementAbsorber();
            page.Accept(imageAbsorber);
            var imageRects = imageAbsorber
                .ImagePlacements.Cast<ImagePlacement>()
                .Select(ip => ip.Rectangle)
                .ToList();
            var hasRasterImage = imageRects.Count > 0;

            var textAbsorber = new TextFragmentAbsorber();
            textAbsorber.Visit(page);

            var hasText = textAbsorber.TextFragments.Count > 0;

            // Check PDF content stream for vector path operators.
            var hasVectorContent = false;

            if (!hasRasterImage)
            {
                try
                {
                    foreach (var op in page.Contents)
                    {
                        if (VectorOperators.Contains(op.ToString().Trim()))
                        {
                            hasVectorContent = true;
                            break;
                        }
                    }
                }
                catch
                {
                    // Content stream not accessible – skip vector check
                }
            }

            isVector = !hasRasterImage && (hasText || hasVectorContent);

            if (!hasText)
            {
                return false;
            }

            // Collect the text of every fragment that is not flagged as part of the visible image.
            // For vector pages all text counts.
            var textLayerCount = 0;
            var sb = new StringBuilder();

            foreach (var fragment in textAbsorber.TextFragments)
            {
                var isPartOfVisibleImage =
                    hasRasterImage
                    && imageRects.Any(r => fragment.Rectangle.IsIntersect(r));

                if (!isPartOfVisibleImage)
                {
                    sb.Append(fragment.Text).Append(' ');

                    if (++textLayerCount >= ExistingTextThreshold && existingText.Length == 0)
                    {
                        existingText = sb.ToString();
                    }
                }
            }

            if (textLayerCount >= ExistingTextThreshold)
            {
                existingText = sb.ToString(); // Refresh to capture post-threshold fragments too
                return true;
            }
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage($"PageAlreadyHasTextLayer check failed: {ex.Message}", _processId, ProgressTypes.Normal));
        }

        return false;
    }

    /// <summary>Convenience overload that discards the vector flag.</summary>
    public bool PageAlreadyHasTextLayer(string pdfFile)
    {
        return PageAlreadyHasTextLayer(pdfFile, out _, out _);
    }

    /// <summary>
    /// Returns true if the OCR text contains enough meaningful words that are
    /// absent from the existing text layer, suggesting the original PDF text
    /// was extracted incorrectly (e.g. word-spacing missing) and a deeper
    /// re-OCR pass to produce a clean text layer is warranted.
    /// </summary>
    public static bool OcrTextHasMeaningfulAdditions(string existingText, string ocrText)
    {
        if (string.IsNullOrWhiteSpace(ocrText))
        {
            return false;
        }

        var existingWords = ExtractMeaningfulWords(existingText);
        var ocrWords = ExtractMeaningfulWords(ocrText);

        if (ocrWords.Count == 0)
        {
            return false;
        }

        var newCount = ocrWords.Count(w => !existingWords.Contains(w));

        return newCount >= NewWordCountThreshold;
    }

    /// <summary>
    /// Extracts letters-only tokens of length ≥ <see cref="MeaningfulWordMinLength"/>,
    /// lowercased for case-insensitive comparison.
    /// </summary>
    public static HashSet<string> ExtractMeaningfulWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        // Strip non-letter characters (replace with space) – anything outside
        // Unicode letter category becomes a separator. Hyphens, apostrophes,
        // digits, and punctuation all act as word boundaries.
        var cleaned = Regex.Replace(text, @"[^\p{L} ]", " ");

        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Match m in Regex.Matches(cleaned, @"\p{L}{" + MeaningfulWordMinLength + @",}"))
        {
            words.Add(m.Value.ToLowerInvariant());
        }

        return words;
    }

    /// <summary>
    /// Like the base overload but additionally checks whether the existing text layer's
    /// <em>bounding-box coordinates</em> match the supplied OCR result.
    /// The deconcatenated text (from GetPdfBoxedText) can contain nearly exactly the same
    /// words as OCR even when the underlying PDF objects have wrong coordinates.
    /// When <paramref name="ocrPage"/> is supplied and the text-layer segment
    /// coordinates are measurably different, <paramref name="textLayerCoordsMismatch"/> is
    /// set to <c>true</c>.
    /// </summary>
    public bool PageAlreadyHasTextLayer(
        string pdfFile,
        out string existingText,
        out bool isVector,
        out bool textLayerCoordsMismatch,
        OcrPage? ocrPage = null)
    {
        textLayerCoordsMismatch = false;
        var result = PageAlreadyHasTextLayer(pdfFile, out existingText, out isVector);

        if (result && ocrPage is not null)
        {
            textLayerCoordsMismatch = TextLayerCoordinatesMismatchOcrWords(pdfFile, ocrPage);
        }

        return result;
    }

    /// <summary>
    /// Checks whether existing text layer segment coordinates match the supplied OCR layout
    /// result.  Segments with at least <see cref="MeaningfulWordMinLength"/> letters whose
    /// text matches a single OCR word are compared with that word's bounding box; the check
    /// reports a mismatch once <see cref="RogueSegmentThreshold"/> of them do not overlap it.
    /// </summary>
    internal bool TextLayerCoordinatesMismatchOcrWords(string pdfFile, OcrPage ocrPage)
    {
        try
        {
            using var document = new Document(pdfFile);

            if (document.Pages.Count == 0)
            {
                return false;
            }

            var page = document.Pages[1];

            // PDF rect origin is bottom-left; LLX/LLY are the absolute minima.
            var cropBoxLlyFromPdfRect = page.Rect.LLY;
            var visibleWidth = page.Rect.Width;
            var visibleHeight = page.Rect.Height;

            // For landscape (90° CW), the physical page is swapped: visible height = width.
            var angle = page.Rotate;

            if (angle == Rotation.on90 || angle == Rotation.on270)
            {
                (visibleWidth, visibleHeight) = (visibleHeight, visibleWidth);
            }

            if (visibleHeight <= 0 || visibleWidth <= 0)
            {
                return false;
            }

            var cropBoxLeft = page.Rect.LLX;

            // Collect all OCR words with text.
            var allLayoutWords = ocrPage.Words
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .Select(w => (Text: w.Text.Trim(),
                              U: w.Top,
                              V: w.Top + w.Height,
                              L: w.Left,
                              R: w.Left + w.Width))
                .ToList();

            // Build lookup: OCR word text → list of OCR bboxes containing that word.
            var ocrBoxesByText = allLayoutWords
                .GroupBy(b => b.Text, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Extract all Aspose text fragments.
            var textAbsorber = new TextFragmentAbsorber(@"[\S]+", new TextSearchOptions(true));
            textAbsorber.Visit(page);

            _progress.Report(new ProgressMessage(
                $"CoordCheck: page Rect LLX={page.Rect.LLX:F2} LLY={cropBoxLlyFromPdfRect:F2} W={visibleWidth:F2} H={visibleHeight:F2} | {textAbsorber.TextFragments.Count} text fragments | {allLayoutWords.Count} OCR words",
                _processId, ProgressTypes.Debug));

            // ── Pass 1: compare each text segment with its matching OCR word ──
            var rogueCount = 0;

            foreach (var fragment in textAbsorber.TextFragments)
            {
                // Iterate the ORIGINAL segments of each fragment.
                // We must NOT use Aspose.Replace() because it normalises whitespace
                // (e.g. a multi-word name would become a single underscore-joined
                // segment).  Using seg.Rectangle directly gives us accurate per-word boxes.
                foreach (var segment in fragment.Segments)
                {
                    var segText = segment.Text?.Trim();
                    if (string.IsNullOrWhiteSpace(segText) || segText.Length < RogueSegmentMinLength)
                    {
                        continue;
                    }

                    // Only consider segments that contain at least one letter.
                    if (!segText.Any(char.IsLetter))
                    {
                        continue;
                    }

                    // Only segments with enough letters whose text matches a single OCR word
                    // are compared by position.
                    if (segText.Count(char.IsLetter) < MeaningfulWordMinLength
                        || !ocrBoxesByText.TryGetValue(segText, out var matchingOcrBoxes)
                        || matchingOcrBoxes.Count > RogueSegmentMaxOcrDuplicates)
                    {
                        continue;
                    }

                    // Segment rect in top-down page coordinates (OCR frame of reference).
                    // LLX/LLY are absolute bottom-left corners of the page rect, so they
                    // cancel out when subtracted from the absolute segment coordinates.
                    // Normalize by visible page dimensions (not MediaBox) because OCR
                    // coordinates are relative to the visible (crop) area.
                    var su = Math.Max(0, Math.Min(1.0, (cropBoxLlyFromPdfRect + visibleHeight - segment.Rectangle.URY) / visibleHeight));
                    var sv = Math.Max(0, Math.Min(1.0, (cropBoxLlyFromPdfRect + visibleHeight - segment.Rectangle.LLY) / visibleHeight));
                    var sl = Math.Max(0, Math.Min(1.0, (segment.Rectangle.LLX - cropBoxLeft) / visibleWidth));
                    var sr = Math.Max(0, Math.Min(1.0, (segment.Rectangle.URX - cropBoxLeft) / visibleWidth));

                    var segHeight = sv - su;
                    var segWidthNorm = sr - sl;

                    if (segHeight <= 0 || segWidthNorm <= 0)
                    {
                        continue;
                    }

                    var matched = false;
                    var bestVOvlp = 0.0;
                    var bestHOvlp = 0.0;

                    foreach (var (_, ou, ov, ol, or2) in matchingOcrBoxes)
                    {
                        var vOverlap = Math.Max(0, Math.Min(sv, ov) - Math.Max(su, ou)) / segHeight;
                        var hOverlap = Math.Max(0, Math.Min(sr, or2) - Math.Max(sl, ol)) / segWidthNorm;

                        if (vOverlap > bestVOvlp || (vOverlap == bestVOvlp && hOverlap > bestHOvlp))
                        {
                            bestVOvlp = vOverlap;
                            bestHOvlp = hOverlap;
                        }

                        if (vOverlap >= RogueSegmentMinVOverlap && hOverlap >= RogueSegmentMinHOverlap)
                        {
                            matched = true;
                            bestVOvlp = vOverlap;
                            bestHOvlp = hOverlap;
                            break;
                        }
                    }

                    if (!matched)
                    {
                        rogueCount++;

                        _progress.Report(new ProgressMessage(
                            $"CoordCheck rogue seg '{segText}' [{su:F3},{sv:F3},{sl:F3},{sr:F3}] " +
                            $"vOvlp={bestVOvlp:F2} hOvlp={bestHOvlp:F2} (rogue #{rogueCount})",
                            _processId, ProgressTypes.Debug));

                        if (rogueCount >= RogueSegmentThreshold)
                        {
                            _progress.Report(new ProgressMessage(
                                $"Text-layer coordinate check: {rogueCount} rogue segments found – flagging for re-export.",
                                _processId, ProgressTypes.Debug));
                            return true;
                        }
                    }
                }
            }

            _progress.Report(new ProgressMessage(
                $"Text-layer coordinate check: {rogueCount} rogue segment(s) found – no mismatch.",
                _processId, ProgressTypes.Debug));

            return false;
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage($"TextLayerCoordinatesMismatchOcrWords check failed: {ex.Message}", _processId, ProgressTypes.Normal));
            return false;
        }
    }

    /// <summary>
    /// Queries the ABBYY on-page ImageObject for native color type and the source
    /// file for compression type. Returns a <see cref="SourceImageProperties"/> record.
    /// For RGB images, additionally checks if the image has no chroma (neutral grey disguised as RGB).
    /// </summary>
    public SourceImageProperties DetectSourceImageProperties(string pdfFile, IFRPage frPage)
    {
        // ── Detect color type via ABBYY ImageObject ──
        var colorType = SourceImageColorType.Unknown;

        try
        {
            colorType = frPage.ImageDocument.ImageColorType switch
            {
                ImageColorTypeEnum.ICT_BlackWhite => SourceImageColorType.BlackWhite,
                ImageColorTypeEnum.ICT_Gray => SourceImageColorType.Gray,
                ImageColorTypeEnum.ICT_Color => SourceImageColorType.Color,
                _ => SourceImageColorType.Unknown,
            };
        }
        catch (Exception ex)
        {
            _progress.Report(new ProgressMessage(
                $"ABBYY color type detection failed: {ex.Message}", _processId, ProgressTypes.Normal));
        }

        // ── Pixel sampling for RGB images (Aspose bitmap is more reliable than ABBYY for this) ──
        if (colorType == SourceImageColorType.Color)
        {
            try
            {
                using var document = new Document(pdfFile);
                var xImages = document.Pages[1].Resources.Images;

                if (xImages.Count > 0)
                {
                    using var ms = xImages[1].ToStream();
                    using var skBitmap = SKBitmap.Decode(ms);

                    if (skBitmap != null && IsEffectivelyGrayscale(skBitmap))
                    {
                        colorType = SourceImageColorType.Gray;

                        _progress.Report(new ProgressMessage(
                            "Pixel sampling: RGB image has no chroma – treating as gray.",
                            _processId, ProgressTypes.Debug));
                    }
                }
            }
            catch
            {
                // Pixel sampling is best-effort; ABBYY value is used as-is on failure.
            }
        }

        // ── Detect compression type from file magic bytes ──
        var compression = SourceImageCompression.Unknown;

        try
        {
            using var document = new Document(pdfFile);
            var page = document.Pages[1];
            var xImages = page.Resources.Images;

            if (xImages.Count > 0)
            {
                var xImage = xImages[1];
                using var ms = xImage.ToStream();
                var header = new byte[2];

                if (ms.Read(header, 0, 2) == 2)
                {
                    if (header[0] == 0xFF && header[1] == 0xD8)
                    {
                        compression = SourceImageCompression.Jpeg;
                    }
                    else if (header[0] == 0x89 && header[1] == 0x50)
                    {
                        compression = SourceImageCompression.Png;
                    }
                    else
                    {
                        compression = colorType == SourceImageColorType.BlackWhite
                            ? SourceImageCompression.Ccitt4
                            : SourceImageCompression.Zip;
                    }
                }
            }
        }
        catch
        {
            // Compression detection is best-effort.
        }

        _progress.Report(new ProgressMessage(
            $"Detected source image: {colorType}, {compression}.", _processId, ProgressTypes.Debug));

        return new SourceImageProperties(colorType, compression);
    }

    private static bool IsEffectivelyGrayscale(SKBitmap bitmap)
    {
        var total = bitmap.Width * bitmap.Height;
        var step = Math.Max(1, total / 2500);

        for (var i = 0; i < total; i += step)
        {
            var pixel = bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width);

            if (pixel.Red != pixel.Green || pixel.Green != pixel.Blue)
            {
                return false;
            }
        }

        return true;
    }
}
