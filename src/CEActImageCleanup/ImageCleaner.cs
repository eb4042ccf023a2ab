using System;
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
        /// Cleans the image in place: black-and-white conversion (automatic threshold), as the profile says.
        /// </summary>
        public void PerformCleanup(CleanupSettings settings, MagickImage image)
        {
            if (settings.ConvertToBlackWhite)
            {
                ct.ThrowIfCancellationRequested();
                image.Grayscale();
                image.AutoThreshold(AutoThresholdMethod.OTSU);
            }

            progress.Report(new ProgressMessage("Image cleanup done: " + (settings.ConvertToBlackWhite ? "black and white" : "nothing to do"), processId, ProgressTypes.DETAILED));
        }
    }
}
