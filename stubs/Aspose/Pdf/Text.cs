// Stand-in for Aspose.Pdf.Text (commercial, not available here): text fragments read with PdfPig (absorber, segments,
// positions) and invisible text added to a page (TextBuilder), which PDFsharp writes when the document is saved.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Aspose.Pdf.Text
{
    public class TextSearchOptions
    {
        public TextSearchOptions(bool isRegularExpressionUsed)
        {
            IsRegularExpressionUsed = isRegularExpressionUsed;
        }

        internal bool IsRegularExpressionUsed { get; }
    }

    // Without a phrase: one fragment per text-showing operation (whitespace-only ones left out).
    // With a phrase (a regular expression, or literal text): one fragment per match in the page text, which is
    // the page's words in reading order joined by ' ' (lines by '\n'). Coordinates: points, visual (rotated) frame.
    // Visiting pages adds to TextFragments; Reset empties it.
    public class TextFragmentAbsorber
    {
        private readonly Regex regex;

        public TextFragmentAbsorber()
        {
        }

        public TextFragmentAbsorber(string phrase, TextSearchOptions options)
        {
            regex = new Regex(options != null && options.IsRegularExpressionUsed ? phrase : Regex.Escape(phrase));
        }

        public TextFragmentCollection TextFragments { get; } = new TextFragmentCollection();

        public void Reset()
        {
            TextFragments.Items.Clear();
        }

        public void Visit(Page page)
        {
            var read = page.Read;
            if (read != null)
            {
                TextFragments.Items.AddRange(regex == null ? BySequence(read) : ByMatch(read, regex));
            }
        }

        private static IEnumerable<TextFragment> BySequence(UglyToad.PdfPig.Content.Page page)
        {
            var group = new List<Letter>();
            foreach (var letter in page.Letters)
            {
                if (group.Count > 0 && group[0].TextSequence != letter.TextSequence)
                {
                    if (group.Any(l => !string.IsNullOrWhiteSpace(l.Value)))
                    {
                        yield return new TextFragment(group);
                    }
                    group = new List<Letter>();
                }
                group.Add(letter);
            }
            if (group.Any(l => !string.IsNullOrWhiteSpace(l.Value)))
            {
                yield return new TextFragment(group);
            }
        }

        private static IEnumerable<TextFragment> ByMatch(UglyToad.PdfPig.Content.Page page, Regex regex)
        {
            var text = new StringBuilder();
            var letterAt = new List<Letter>();
            foreach (var line in ReadingOrder(page.GetWords(NearestNeighbourWordExtractor.Instance)))
            {
                if (text.Length > 0)
                {
                    text.Append('\n');
                    letterAt.Add(null);
                }
                for (int w = 0; w < line.Count; w++)
                {
                    if (w > 0)
                    {
                        text.Append(' ');
                        letterAt.Add(null);
                    }
                    foreach (var letter in line[w].Letters)
                    {
                        text.Append(letter.Value);
                        letterAt.AddRange(Enumerable.Repeat(letter, letter.Value.Length));
                    }
                }
            }
            foreach (Match m in regex.Matches(text.ToString()))
            {
                var letters = letterAt.Skip(m.Index).Take(m.Length).Where(l => l != null).Distinct().ToList();
                if (letters.Count > 0)
                {
                    yield return new TextFragment(letters);
                }
            }
        }

        // Words grouped into lines (top to bottom), each line left to right.
        private static List<List<Word>> ReadingOrder(IEnumerable<Word> words)
        {
            var lines = new List<List<Word>>();
            double bottom = 0, top = 0;
            foreach (var word in words.OrderByDescending(w => w.BoundingBox.Top))
            {
                double middle = (word.BoundingBox.Top + word.BoundingBox.Bottom) / 2;
                if (lines.Count == 0 || middle < bottom || middle > top)
                {
                    lines.Add(new List<Word>());
                    bottom = word.BoundingBox.Bottom;
                    top = word.BoundingBox.Top;
                }
                lines[lines.Count - 1].Add(word);
            }
            return lines.Select(l => l.OrderBy(w => w.BoundingBox.Left).ToList()).ToList();
        }
    }

    public class TextFragmentCollection : IEnumerable<TextFragment>
    {
        internal readonly List<TextFragment> Items = new List<TextFragment>();

        public int Count => Items.Count;

        public TextFragment this[int index] => Items[index - 1];

        public IEnumerator<TextFragment> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextFragment
    {
        public TextFragment(string text)
        {
            Text = text;
        }

        // A fragment read from a page: segments are runs of letters from the same text-showing operation.
        internal TextFragment(List<Letter> letters)
        {
            var run = new List<Letter>();
            foreach (var letter in letters)
            {
                if (run.Count > 0 && run[0].TextSequence != letter.TextSequence)
                {
                    Segments.Items.Add(new TextSegment(run));
                    run = new List<Letter>();
                }
                run.Add(letter);
            }
            Segments.Items.Add(new TextSegment(run));
            Text = string.Concat(letters.Select(l => l.Value));
            Rectangle = Rectangle.Union(Segments.Select(s => s.Rectangle));
        }

        public string Text { get; }

        public TextSegmentCollection Segments { get; } = new TextSegmentCollection();

        public Rectangle Rectangle { get; }

        public Position Position { get; set; }

        public TextState TextState { get; } = new TextState();
    }

    public class TextSegmentCollection : IEnumerable<TextSegment>
    {
        internal readonly List<TextSegment> Items = new List<TextSegment>();

        public IEnumerator<TextSegment> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextSegment
    {
        internal TextSegment(List<Letter> letters)
        {
            Text = string.Concat(letters.Select(l => l.Value));
            Rectangle = Rectangle.Union(letters.Select(l => Rectangle.From(l.GlyphRectangleLoose)));
            Position = new Position(Rectangle.LLX, Rectangle.LLY);
        }

        public string Text { get; }

        // Box of the letters (font ascent to descent), points, bottom-left origin, visual (rotated) frame.
        public Rectangle Rectangle { get; }

        // Bottom-left corner of Rectangle.
        public Position Position { get; }
    }

    public class Position
    {
        public Position(double xIndent, double yIndent)
        {
            XIndent = xIndent;
            YIndent = yIndent;
        }

        public double XIndent { get; }
        public double YIndent { get; }
    }

    public class Font
    {
        internal Font()
        {
        }
    }

    public static class FontRepository
    {
        // Any name is served by one sans-serif system font (see PdfWriter).
        public static Font FindFont(string fontName) => new Font();
    }

    public enum TextRenderingMode
    {
        FillText = 0,
        Invisible = 3
    }

    public class TextState
    {
        public Font Font { get; set; }
        public float FontSize { get; set; } = 12;
        public Color ForegroundColor { get; set; }
        public TextRenderingMode RenderingMode { get; set; }
        public float HorizontalScaling { get; set; } = 100;

        // Width in points of the text at Font/FontSize without scaling.
        public double MeasureString(string text) => PdfWriter.MeasureWidth(text, FontSize);
    }

    public class TextBuilder
    {
        private readonly Page page;

        public TextBuilder(Page page)
        {
            this.page = page;
        }

        // Adds the text at its Position (x = left, y = baseline, points, visual frame plus the media box origin).
        public void AppendText(TextFragment fragment)
        {
            page.AddedText.Add(fragment);
        }
    }
}
