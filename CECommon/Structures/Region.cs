/*
 * Describes a page area in percent of the page and the pages it covers, and moves it to and from
 * XML. SaveToXml writes one child element per property. LoadFromXml reads the same element names
 * back through SettingsLoader and LoadDouble, and keeps current values for missing settings when
 * optional. Validate checks the stored values against the page bounds and the page-list syntax,
 * separately from loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using CECommon.Checks;
using CECommon.Interfaces;

namespace CECommon.Structures
{
    /// <summary>
    /// A rectangle in percent (0..100) of the page, and the pages it applies to. The default is the
    /// whole page on all pages.
    /// </summary>
    [Serializable]
    public class Region
    {
        /// <summary>
        /// Accepts comma-separated items, each a number or N, optionally followed by a dash and
        /// another number or N, with spaces allowed around separators and case ignored. So "1, 3-5,
        /// n" matches, while "1-" or "a" does not. Only the syntax is checked, so "5-2" also
        /// passes.
        /// </summary>
        private static readonly Regex pagesPattern = new Regex(@"^\s*(\d+|N)(\s*-\s*(\d+|N))?(\s*,\s*(\d+|N)(\s*-\s*(\d+|N))?)*\s*$", RegexOptions.IgnoreCase);

        public Region()
        {
            LocX = 0;
            LocY = 0;
            Width = 100;
            Height = 100;
            SearchablePages = "1-N";
            Step = 1;
        }

        public double LocX { get; set; }

        public double LocY { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>1-based page ranges, comma separated, N for the last page (e.g. "1-N", "1,3-5").</summary>
        public string SearchablePages { get; set; }

        /// <summary>Every Step-th page of a range is used.</summary>
        public int Step { get; set; }

        /// <summary>
        /// Returns a detached Region element that the caller must append under the profile element,
        /// because LoadFromXml looks for Region as a direct child. The "R" format with invariant
        /// culture writes 12.5 as "12.5" on any locale and reads back as the same double.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnRegion = xml.CreateElement("Region");
            AppendValue(xml, xnRegion, "LocX", LocX.ToString("R", CultureInfo.InvariantCulture));
            AppendValue(xml, xnRegion, "LocY", LocY.ToString("R", CultureInfo.InvariantCulture));
            AppendValue(xml, xnRegion, "Width", Width.ToString("R", CultureInfo.InvariantCulture));
            AppendValue(xml, xnRegion, "Height", Height.ToString("R", CultureInfo.InvariantCulture));
            AppendValue(xml, xnRegion, "SearchablePages", SearchablePages);
            AppendValue(xml, xnRegion, "Step", Step.ToString(CultureInfo.InvariantCulture));
            return xnRegion;
        }

        /// <summary>
        /// Reads the Region element that <see cref="SaveToXml"/> appended under <paramref name="xn"/>
        /// (the profile element). Missing values keep their current value when <paramref name="optional"/> is true.
        /// </summary>
        public Region LoadFromXml(XmlNode xn, bool optional)
        {
            XmlElement xnRegion = xn["Region"];
            if (xnRegion == null)
            {
                // When optional, a missing Region leaves every property as it was, for example the
                // constructor's whole-page defaults.
                if (!optional)
                {
                    throw new XmlException("Setting 'Region' is missing.");
                }
                return this;
            }

            LocX = LoadDouble(xnRegion, "LocX", optional, LocX);
            LocY = LoadDouble(xnRegion, "LocY", optional, LocY);
            Width = LoadDouble(xnRegion, "Width", optional, Width);
            Height = LoadDouble(xnRegion, "Height", optional, Height);
            // An optional load skips absent elements so the current pages and step survive; a
            // mandatory load always calls the loader.
            if (xnRegion["SearchablePages"] != null || !optional)
            {
                SearchablePages = SettingsLoader.LoadString(xnRegion, "SearchablePages", optional);
            }
            if (xnRegion["Step"] != null || !optional)
            {
                Step = SettingsLoader.LoadInteger(xnRegion, "Step", optional);
            }
            return this;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first; an empty list means the region
        /// passed. Example: LocX 60 with Width 50 gives a right edge of 110, which fails the second
        /// check although the position alone passes the first.
        /// </summary>
        public List<ValidateResult> Validate()
        {
            var results = new List<ValidateResult>();
            if (!RangeChecks.IsInRange(LocX, 0, 100) || !RangeChecks.IsInRange(LocY, 0, 100))
            {
                results.Add(new ValidateResult("The region's position must lie between 0 and 100 percent", ValidateResult.Weights.Error));
            }
            if (Width <= 0 || Height <= 0 || !RangeChecks.IsInRange(LocX + Width, 0, 100) || !RangeChecks.IsInRange(LocY + Height, 0, 100))
            {
                results.Add(new ValidateResult("The region must have a size and lie within the page (0 to 100 percent)", ValidateResult.Weights.Error));
            }
            if (string.IsNullOrWhiteSpace(SearchablePages) || !pagesPattern.IsMatch(SearchablePages))
            {
                results.Add(new ValidateResult("The searchable pages must be page numbers or ranges separated by commas, N for the last page (e.g. 1-N)", ValidateResult.Weights.Error));
            }
            if (Step < 1)
            {
                results.Add(new ValidateResult("The page step must be at least 1", ValidateResult.Weights.Error));
            }
            return results;
        }

        /// <summary>
        /// A null value is written as empty text so the element still exists.
        /// </summary>
        private static void AppendValue(XmlDocument xml, XmlElement parent, string name, string value)
        {
            XmlElement element = xml.CreateElement(name);
            element.InnerText = value ?? "";
            parent.AppendChild(element);
        }

        /// <summary>
        /// Returns the current value when the element is missing, or when its text does not parse
        /// and the load is optional. A mandatory load with bad text throws a FormatException naming
        /// the setting. Parsing trims the text and uses invariant culture, so " 12.5 " gives 12.5
        /// while "12,5" fails.
        /// </summary>
        private static double LoadDouble(XmlNode xn, string name, bool optional, double current)
        {
            if (xn[name] == null && optional)
            {
                return current;
            }
            string text = SettingsLoader.LoadString(xn, name, optional);
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            if (optional)
            {
                return current;
            }
            throw new FormatException("Setting '" + name + "' has the invalid value '" + text + "'.");
        }
    }
}
