using System;
using System.Collections.Generic;
using System.Threading;
using CEActImageCleanup.Settings;
using CECommon.Structures;
using ImageMagick;

namespace CEActImageCleanup
{
    /// <summary>
    /// Applies a cleanup profile (CleanupSettings) to an image with Magick.NET.
    /// </summary>
    public class ImageCleaner
    {
        private readonly IProgress<ProgressMessage> progress;
        private readonly int processId;
        private readonly CancellationToken ct;

        public ImageCleaner(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Cleans the image in place: deskew, despeckle, then black-and-white conversion, as the profile says.
        /// </summary>
        public void PerformCleanup(CleanupSettings settings, MagickImage image)
        {
            var steps = new List<string>();

            if (settings.Deskew)
            {
                ct.ThrowIfCancellationRequested();
                image.BackgroundColor = MagickColors.White;
                double angle = image.Deskew(new Percentage(40));
                image.ResetPage();
                steps.Add($"deskew ({angle:0.##} degrees)");
            }

            if (settings.Despeckle)
            {
                ct.ThrowIfCancellationRequested();
                image.Despeckle();
                steps.Add("despeckle");
            }

            if (settings.ConvertToBlackWhite)
            {
                ct.ThrowIfCancellationRequested();
                image.Grayscale();
                if (settings.BlackWhiteThreshold > 0)
                {
                    image.Threshold(new Percentage(settings.BlackWhiteThreshold));
                }
                else
                {
                    image.AutoThreshold(AutoThresholdMethod.OTSU);
                }
                steps.Add("black and white");
            }

            progress?.Report(new ProgressMessage("Image cleanup done: " + (steps.Count == 0 ? "nothing to do" : string.Join(", ", steps)), processId, ProgressTypes.DETAILED));
        }
    }
}
