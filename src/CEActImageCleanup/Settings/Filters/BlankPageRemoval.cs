using System;
using CECommon.Settings;

namespace CEActImageCleanup.Settings.Filters
{
    /// <summary>
    /// Filter that finds blank pages (OcrEngineAbbyy.GetBlankPagesIndices). The limits say how much a page
    /// may hold and still count as blank; margins are in millimetres and exclude the page edges when above 0.
    /// </summary>
    [Serializable]
    public class BlankPageRemoval
    {
        public BlankPageRemoval()
        {
            MaxBlackPercentage = 1.0;
        }

        /// <summary>Advanced cleanup (a CleanupAdvancedSettings profile) applied to the pages before the test; null or default = none.</summary>
        public SettingsProfile ImageCleanupAdvancedSettings { get; set; }

        /// <summary>Test only the back pages (the 2nd, 4th, ... page).</summary>
        public bool CheckBackPagesOnly { get; set; }

        /// <summary>Most letters a blank page may hold; 0 = not tested.</summary>
        public int MaxAlphabetLetters { get; set; }

        /// <summary>Largest share of dark pixels, in percent, a blank page may hold.</summary>
        public double MaxBlackPercentage { get; set; }

        /// <summary>Most text objects (words) a blank page may hold; 0 = not tested.</summary>
        public int MaxTextObjects { get; set; }

        public int MarginLeft { get; set; }

        public int MarginRight { get; set; }

        public int MarginTop { get; set; }

        public int MarginBottom { get; set; }
    }
}
