// Stand-in for the FREngine OCR SDK (commercial, not available here): page layout, blocks, recognised text
// (paragraphs, lines, words, characters) and regions. All coordinates are page pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FREngine
{
    /// <summary>
    /// Layout, block, text and region objects are kept in memory. FrLayout is both the layout and
    /// its block list: AddNew appends a block and sets HasUserBlocks, while DeleteAll and Clean
    /// empty the list and clear that flag. Recognised text nests as block, paragraph, line and
    /// word, and each FrLine takes the union of its word boxes as its own box. FrParagraph builds a
    /// single character list, with a box for every character including spaces. Text and
    /// GetCharParams both read from that list, so a position in Text is an index into it.
    /// GetCharParams writes only into an FrCharParams, casting whatever object it is given to that
    /// type.
    /// </summary>
    internal sealed class FrLayout : ILayout, ILayoutBlocks
    {
        private readonly FRPage page;
        internal readonly List<FrBlock> Items = new List<FrBlock>();

        internal FrLayout(FRPage page)
        {
            this.page = page;
        }

        // True while the blocks were placed by the caller and not yet processed: processing then recognises
        // just these blocks instead of analysing the whole page.
        internal bool HasUserBlocks { get; set; }

        public ILayoutBlocks Blocks => this;
        public int Width => page.Width;
        public int Height => page.Height;
        public int Count => Items.Count;
        public IBlock get_Element(int index) => Items[index];
        public IBlock this[int index] => Items[index];

        public IBlock AddNew(BlockTypeEnum type, IRegion region, int index = -1)
        {
            var block = new FrBlock(type, (FrRegion)region);
            Items.Add(block);
            HasUserBlocks = true;
            return block;
        }

        public void DeleteAll()
        {
            Items.Clear();
            HasUserBlocks = false;
        }

        public void Clean()
        {
            DeleteAll();
        }

        internal string PlainText()
        {
            var text = new StringBuilder();
            foreach (var block in Items.Where(b => b.Type == BlockTypeEnum.BT_Text))
            {
                foreach (var line in block.Paragraphs.SelectMany(p => p.LineList))
                {
                    text.Append(line.Text).Append('\n');
                }
            }
            return text.ToString();
        }
    }

    // One class serves as the block and its text, checkmark and barcode views, so they share state.
    internal sealed class FrBlock : IBlock, ITextBlock, ICheckmarkBlock, IBarcodeBlock, IText, IParagraphs
    {
        internal FrBlock(BlockTypeEnum type, FrRegion region)
        {
            Type = type;
            FrRegion = region ?? new FrRegion();
        }

        internal FrRegion FrRegion { get; }
        internal readonly List<FrParagraph> Paragraphs = new List<FrParagraph>();
        internal string BarcodeValue;
        internal FrRect BarcodeBox;

        public BlockTypeEnum Type { get; }
        public string Name { get; set; }
        public IRegion Region => FrRegion;
        public IBarcodeBlock GetAsBarcodeBlock() => this;
        public ICheckmarkBlock GetAsCheckmarkBlock() => this;
        public ITextBlock GetAsTextBlock() => this;

        public IRecognizerParams RecognizerParams { get; } = new RecognizerParamsBag();
        public IText Text => this;
        IParagraphs IText.Paragraphs => this;
        public int Count => Paragraphs.Count;
        public IParagraph Item(int index) => Paragraphs[index];

        public IBarcodeParams BarcodeParams { get; set; }

        public int AmountOfBlack { get; internal set; }
        // Percentage of dark pixels from which a checkmark counts as checked.
        public int BlackThreshold { get; } = 10;
        public CheckmarkCheckStateEnum CheckmarkState { get; internal set; }
        public CheckmarkTypeEnum CheckmarkType { get; set; }
        public bool IsCorrectionEnabled { get; set; }
        public bool IsSuspicious { get; internal set; }
    }

    internal sealed class FrWord : IWord
    {
        internal FrWord(string text, int left, int top, int right, int bottom, int confidence)
        {
            Text = text;
            Box = new FrRect(left, top, right, bottom);
            Confidence = confidence;
        }

        internal FrRect Box { get; }
        internal int Confidence { get; }
        public string Text { get; }
        public IRegion Region => new FrRegion(Box);
    }

    internal sealed class FrLine : IParagraphLine
    {
        internal FrLine(List<FrWord> words)
        {
            Words = words;
            Box = FrRect.Union(words.Select(w => w.Box));
        }

        internal List<FrWord> Words { get; }
        internal FrRect Box { get; }
        internal string Text => string.Join(" ", Words.Select(w => w.Text));
        public int Top => Box.Top;
        public int Bottom => Box.Bottom;

        // The line's characters: a word's characters share the word box equally, a space spans the gap to the next word.
        internal List<FrChar> Chars()
        {
            var chars = new List<FrChar>();
            for (int w = 0; w < Words.Count; w++)
            {
                var word = Words[w];
                int n = word.Text.Length;
                for (int k = 0; k < n; k++)
                {
                    int left = word.Box.Left + word.Box.Width * k / n;
                    int right = word.Box.Left + word.Box.Width * (k + 1) / n;
                    chars.Add(new FrChar { Char = word.Text[k], Box = new FrRect(left, word.Box.Top, right, word.Box.Bottom), Confidence = word.Confidence, WordStart = k == 0 });
                }
                if (w < Words.Count - 1)
                {
                    chars.Add(new FrChar { Char = ' ', Box = new FrRect(word.Box.Right, Box.Top, Math.Max(word.Box.Right, Words[w + 1].Box.Left), Box.Bottom), Confidence = 100 });
                }
            }
            return chars;
        }
    }

    internal struct FrChar
    {
        internal char Char;
        internal FrRect Box;
        internal int Confidence;
        internal bool WordStart;
    }

    // Text = the lines joined by a space (words joined by a space); every character, spaces too, has a box.
    internal sealed class FrParagraph : IParagraph, IWords, IParagraphLines
    {
        private const int SuspiciousBelow = 60;
        internal readonly List<FrLine> LineList;
        internal readonly List<FrChar> Chars = new List<FrChar>();
        private readonly List<FrWord> words;

        internal FrParagraph(List<FrLine> lines)
        {
            LineList = lines;
            words = lines.SelectMany(l => l.Words).ToList();
            for (int l = 0; l < lines.Count; l++)
            {
                Chars.AddRange(lines[l].Chars());
                if (l < lines.Count - 1)
                {
                    var end = lines[l].Box;
                    Chars.Add(new FrChar { Char = ' ', Box = new FrRect(end.Right, end.Top, end.Right, end.Bottom), Confidence = 100 });
                }
            }
            Text = new string(Chars.Select(c => c.Char).ToArray());
        }

        internal bool AllSuspicious { get; set; }
        public string Text { get; }

        // A character is suspicious below SuspiciousBelow confidence, or when the paragraph misses its pattern.
        internal bool IsSuspicious(FrChar c) => AllSuspicious || c.Confidence < SuspiciousBelow;
        public int Length => Text.Length;
        public IParagraphLines Lines => this;
        public IWords Words => this;

        int IWords.Count => words.Count;
        public IWord get_Element(int index) => words[index];
        public IWord this[int index] => words[index];
        int IParagraphLines.Count => LineList.Count;
        IParagraphLine IParagraphLines.get_Element(int index) => LineList[index];

        public void GetCharParams(int position, ICharParams charParams)
        {
            var c = Chars[position];
            var target = (FrCharParams)charParams;
            target.Left = c.Box.Left;
            target.Top = c.Box.Top;
            target.Right = c.Box.Right;
            target.Bottom = c.Box.Bottom;
            target.Character = c.Char.ToString();
            target.CharConfidence = c.Confidence;
            target.IsSuspicious = IsSuspicious(c);
        }
    }

    internal sealed class FrCharParams : ICharParams, ICharacterRecognitionVariant
    {
        public int Left { get; internal set; }
        public int Top { get; internal set; }
        public int Right { get; internal set; }
        public int Bottom { get; internal set; }
        public bool IsSuspicious { get; internal set; }
        public ICharacterRecognitionVariant SelectedCharacterRecognitionVariant => this;
        public string Character { get; internal set; }
        public int CharConfidence { get; internal set; }
    }

    internal sealed class FrRegion : IRegion
    {
        internal readonly List<FrRect> Rects = new List<FrRect>();

        internal FrRegion()
        {
        }

        internal FrRegion(FrRect rect)
        {
            Rects.Add(rect);
        }

        public void AddRect(int left, int top, int right, int bottom)
        {
            Rects.Add(new FrRect(left, top, right, bottom));
        }

        public IRectangle BoundingRectangle => Bounds;
        internal FrRect Bounds => FrRect.Union(Rects);
        public IReadOnlyList<int> Left => Rects.Select(r => r.Left).ToList();
        public IReadOnlyList<int> Top => Rects.Select(r => r.Top).ToList();
        public IReadOnlyList<int> Right => Rects.Select(r => r.Right).ToList();
        public IReadOnlyList<int> Bottom => Rects.Select(r => r.Bottom).ToList();
        public int get_Left(int index) => Rects[index].Left;
        public int get_Top(int index) => Rects[index].Top;
        public int get_Right(int index) => Rects[index].Right;
        public int get_Bottom(int index) => Rects[index].Bottom;
    }

    internal sealed class FrRect : IRectangle
    {
        internal FrRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
        public int Width => Right - Left;
        public int Height => Bottom - Top;

        internal static FrRect Union(IEnumerable<FrRect> rects)
        {
            var list = rects.ToList();
            if (list.Count == 0) return new FrRect(0, 0, 0, 0);
            return new FrRect(list.Min(r => r.Left), list.Min(r => r.Top), list.Max(r => r.Right), list.Max(r => r.Bottom));
        }

        internal FrRect Offset(int dx, int dy) => new FrRect(Left + dx, Top + dy, Right + dx, Bottom + dy);
    }
}
