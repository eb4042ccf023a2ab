namespace CECommon.Structures
{
    /// <summary>
    /// Validation image of one page (0-based <see cref="PageIndex"/>) and its preview.
    /// </summary>
    public class ValidationPage
    {
        public ValidationPage(string fileName, int pageIndex)
        {
            FileName = fileName;
            PageIndex = pageIndex;
        }

        public string FileName { get; set; }

        public int PageIndex { get; set; }

        /// <summary>Path of the preview image.</summary>
        public string Thumbnail { get; set; }

        public int ThumbnailWidth { get; set; }

        public int ThumbnailHeight { get; set; }
    }
}
