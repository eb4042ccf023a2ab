/*
 * Inspects a PDF with Aspose. The constructor that takes a medium opens its file and walks the
 * pages, throwing on the first rotated one. It also tests each page for text, and for media not
 * flagged as generated it collects the image placement rectangles of pages that have text. The
 * helper methods can also be called on their own with a single page.
 */
using System;
using System.Collections.Generic;
using CECommon.Structures;
using CEActRecognition.Properties;
using FREngine;
using Aspose.Pdf;
using Aspose.Pdf.Operators;
using Aspose.Pdf.Text;

namespace CEActRecognition.Engines.Helpers
{
    //use Aspose API for testing documents
    class DocumentValidator
    {
        public DocumentValidator()
        {
        }
        
        public DocumentValidator(Medium medium)
        {
            TextFragmentAbsorber absorber = new TextFragmentAbsorber();

            using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(medium.FileName))
            {
                for (int pageIndex = 0; pageIndex < doc.Pages.Count; pageIndex++)
                {
                    // Aspose pages are 1-based, hence pageIndex + 1; any rotation other than none
                    // aborts the whole check before later pages are read.
                    if (doc.Pages[pageIndex + 1].Rotate != 0)
                    {
                        throw new Exception(Resources.File_is_rotated);
                    }

                    var hasText = HasPageText(ref absorber, doc.Pages[pageIndex + 1]);

                    if (!medium.IsGenerated)
                    {
                        if (hasText)
                            GetPageImageRegions(doc.Pages[pageIndex + 1]);
                    }
                }
            }

        }

        public TextFragmentCollection SearchPageText(ref TextFragmentAbsorber absorber2, Page page, string searchText)
        {
            // The search uses a new absorber with regular expressions turned off, so searchText is
            // matched literally.
            TextFragmentAbsorber absorber = new TextFragmentAbsorber(searchText, new TextSearchOptions(false));
            page.Accept(absorber);

            return absorber.TextFragments;
        }

        public List<Rectangle> GetPageImageRegions(Page page)
        {
            List<Rectangle> rects = new List<Rectangle>();

            // Create ImagePlacementAbsorber object to visit images
            ImagePlacementAbsorber imageAbsorber = new ImagePlacementAbsorber();

            page.Accept(imageAbsorber);

            // After visiting is accomplished, you can get information usind following way.
            foreach (var imagePlacement in imageAbsorber.ImagePlacements)
            {
                rects.Add(imagePlacement.Rectangle);
            }

            return rects;
        }

        public bool HasPageText(ref TextFragmentAbsorber absorber, Page page)
        {
            // A null absorber is replaced through ref by one matching non-whitespace runs as a
            // regular expression; an existing one is reset and reused with its own pattern.
            if (absorber == null)
                absorber = new TextFragmentAbsorber(@"[\S]+", new TextSearchOptions(true));
            else
                absorber.Reset();

            page.Accept(absorber);

            // True only for two or more fragments, so a page with a single fragment counts as
            // having no text.
            return absorber.TextFragments.Count > 1;
        }
 }
}
