/*
 * Checks the engine's blank-page detection: Blank writes the given pages into one multi-page TIFF,
 * asks OcrEngineAbbyy.GetBlankPagesIndices for the blank pages under a BlankPageRemoval profile
 * and returns their zero-based indices. The tests cover plain detection, back pages only and a top
 * margin.
 */
using System.Linq;
using CEActImageCleanup.Settings.Filters;
using CEActRecognition.Engines;
using ImageMagick;
using Xunit;

namespace CEActRecognition.Tests
{
    [Collection("Engine")]
    public class BlankPageTests
    {
        private static int[] Blank(BlankPageRemoval settings, params MagickImage[] pages)
        {
            var file = TestInputs.ImageFile(TestInputs.TempDir(), "pages.tif", pages);
            return new OcrEngineAbbyy(new System.Progress<CECommon.Structures.ProgressMessage>(), 1, default).GetBlankPagesIndices(file, settings).Select(a => a.PageIndex).ToArray();
        }

        private static MagickImage Empty()
        {
            // An all-white page with nothing drawn on it.
            return new MagickImage(MagickColors.White, 1700, 500);
        }

        [Fact]
        public void GetBlankPagesIndicesFindsTheEmptyPages()
        {
            var settings = new BlankPageRemoval { MaxBlackPercentage = 0.05 };

            Assert.Equal(new[] { 1, 2 }, Blank(settings, TestInputs.TextPage("FRONT PAGE"), Empty(), Empty(), TestInputs.TextPage("LAST PAGE")));
        }

        [Fact]
        public void BackPagesOnlyTestsEverySecondPage()
        {
            var settings = new BlankPageRemoval { MaxBlackPercentage = 0.05, CheckBackPagesOnly = true };

            // Only odd indices are tested: index 1 is empty and found, index 2 is empty but a
            // front page, index 3 has text; a lone empty page has no back page.
            Assert.Equal(new[] { 1 }, Blank(settings, TestInputs.TextPage("FRONT PAGE"), Empty(), Empty(), TestInputs.TextPage("BACK PAGE")));
            Assert.Empty(Blank(settings, Empty()));
        }

        [Fact]
        public void TextInsideTheMarginsIsIgnored()
        {
            // The text line lies 250 px (21 mm at 300 dpi) from the top of the page.
            var settings = new BlankPageRemoval { MaxBlackPercentage = 0.05, MarginTop = 30 };

            // The 30 mm top margin takes in the only text line, so the page counts as blank.
            Assert.Equal(new[] { 0 }, Blank(settings, TestInputs.TextPage("HEADER")));
        }
    }
}
