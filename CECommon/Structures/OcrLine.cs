using System.Collections.Generic;
using System.Linq;

namespace CECommon.Structures
{
    /// <summary>
    /// A line of words. Its box and text are computed from its words.
    /// </summary>
    public class OcrLine
    {
        public int PageIndex { get; set; }

        public List<OcrWord> Words { get; set; } = new List<OcrWord>();

        public double Left
        {
            get { return Words.Any() ? Words.Min(w => w.Left) : 0; }
        }

        public double Top
        {
            get { return Words.Any() ? Words.Min(w => w.Top) : 0; }
        }

        public double Right
        {
            get { return Words.Any() ? Words.Max(w => w.Right) : 0; }
        }

        public double Bottom
        {
            get { return Words.Any() ? Words.Max(w => w.Top + w.Height) : 0; }
        }

        public double Width
        {
            get { return Right - Left; }
        }

        public double Height
        {
            get { return Bottom - Top; }
        }

        /// <summary>The texts of the words, separated by spaces.</summary>
        public string Text
        {
            get { return string.Join(" ", Words.Select(w => w.Text)); }
        }
    }
}
