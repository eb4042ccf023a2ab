using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Turns a page specification such as "1-N" or "1,3,5-7" into page numbers.
    /// </summary>
    public static class ProcessPagesGenerator
    {
        /// <summary>
        /// The 1-based page numbers of <paramref name="pages"/>, ascending, without duplicates and limited to
        /// 1..<paramref name="pageCount"/>. Items are separated by commas; an item is a page or a range "a-b";
        /// N stands for the last page. Within a range every <paramref name="step"/>-th page is taken, starting at
        /// its first page. An empty specification means all pages; a page count of 0 or less gives an empty list.
        /// </summary>
        public static List<int> GenerateProcessPages(string pages, int pageCount, int step = 1)
        {
            var result = new SortedSet<int>();
            if (pageCount <= 0)
            {
                return result.ToList();
            }
            if (step < 1)
            {
                step = 1;
            }
            if (string.IsNullOrWhiteSpace(pages))
            {
                pages = "1-N";
            }

            foreach (string part in pages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] bounds = part.Split('-');
                if (bounds.Length == 1)
                {
                    int page = ParsePage(bounds[0], pageCount, part);
                    if (page >= 1 && page <= pageCount)
                    {
                        result.Add(page);
                    }
                }
                else if (bounds.Length == 2)
                {
                    int from = ParsePage(bounds[0], pageCount, part);
                    int to = ParsePage(bounds[1], pageCount, part);
                    for (int page = from; page <= Math.Min(to, pageCount); page += step)
                    {
                        if (page >= 1)
                        {
                            result.Add(page);
                        }
                    }
                }
                else
                {
                    throw new FormatException("Invalid page range '" + part + "' in '" + pages + "'.");
                }
            }

            return result.ToList();
        }

        private static int ParsePage(string text, int pageCount, string part)
        {
            text = text.Trim();
            if (text.Equals("N", StringComparison.OrdinalIgnoreCase))
            {
                return pageCount;
            }
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int page))
            {
                return page;
            }
            throw new FormatException("Invalid page number '" + text + "' in '" + part + "'.");
        }
    }
}
