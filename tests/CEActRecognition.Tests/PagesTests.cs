/*
 * Checks that page specifications expand to one-based page lists, with N meaning the page count,
 * ranges clipped to that count, and nothing for zero pages.
 */
using System.Collections.Generic;
using CEActRecognition.Engines;
using Xunit;

namespace CEActRecognition.Tests
{
    public class PagesTests
    {
        [Fact]
        public void PageSpecsGiveOneBasedPagesClippedToTheCount()
        {
            Assert.Equal(new List<int> { 1, 2, 3, 4 }, ProcessPagesGenerator.GenerateProcessPages("1-N", 4, 1));
            Assert.Equal(new List<int> { 1, 3, 5, 6 }, ProcessPagesGenerator.GenerateProcessPages("1,3,5-9", 6));
            // With a third argument of 2, "2-N" over five pages keeps every second page from 2,
            // which gives 2 and 4; the next, 6, is past the count.
            Assert.Equal(new List<int> { 2, 4 }, ProcessPagesGenerator.GenerateProcessPages("2-N", 5, 2));
            Assert.Empty(ProcessPagesGenerator.GenerateProcessPages("1-N", 0, 1));
        }
    }
}
