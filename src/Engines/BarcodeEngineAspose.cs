using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Aspose.BarCode;
using CEActRecognition.Settings;
using CECommon.Structures;
using Region = CECommon.Structures.Region;

namespace CEActRecognition.Engines
{
    /// <summary>
    /// Reads barcodes with Aspose.BarCode. Files are handled by the base class (pages rendered to JPEG, large jobs
    /// split over child processes); this class reads one page image.
    /// </summary>
    public class BarcodeEngineAspose : RecognitionEngine
    {
        public BarcodeEngineAspose(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        /// <summary>
        /// Reads the barcodes of the types in the settings' BarcodeEngineSettings from the image in
        /// <paramref name="stream"/>, inside <paramref name="region"/> (pixels; null = whole image). The result has
        /// one page with one line and word per barcode: Text = the decoded value, box in pixels of the image.
        /// </summary>
        public override OcrResult PerformRecog(MemoryStream stream, BaseRecognitionSettings recogSettings, Region region)
        {
            ct.ThrowIfCancellationRequested();
            var settings = (BarcodeSettings)recogSettings;

            var types = new List<DecodeType>();
            foreach (BarCodeReadType type in settings.BarcodeEngineSettings.Types.Distinct())
            {
                if (Enum.TryParse(type.ToString(), out DecodeType decodeType))
                {
                    types.Add(decodeType);
                }
            }

            var result = new OcrResult { ProfileId = recogSettings.Id, ResultType = RecogResultTypes.Barcode };
            var page = new OcrPage(OcrPage.OcrPageTypes.Default);
            result.Pages.Add(page);

            using (var reader = new BarCodeReader(stream, types.ToArray()))
            {
                if (region != null && region.Width > 0 && region.Height > 0)
                {
                    reader.Area = new System.Drawing.Rectangle((int)region.LocX, (int)region.LocY, (int)region.Width, (int)region.Height);
                }
                reader.Quality = (BarCodeQuality)Enum.Parse(typeof(BarCodeQuality), settings.BarcodeQuality.ToString());
                // Upright codes are always read; turned ones unless only 0 degrees is selected.
                reader.AutoRotate = settings.IsRotate90 || settings.IsRotate180 || settings.IsRotate270 || !settings.IsRotate0;

                foreach (BarCodeResult barcode in reader.ReadBarCodes())
                {
                    System.Drawing.Rectangle box = barcode.Region.Rectangle;
                    var word = new OcrWord
                    {
                        Text = barcode.CodeText,
                        Left = box.X,
                        Top = box.Y,
                        Width = box.Width,
                        Height = box.Height
                    };
                    var line = new OcrLine();
                    line.Words.Add(word);
                    page.Lines.Add(line);
                    page.Words.Add(word);
                }
            }

            progress.Report(new ProgressMessage("Barcodes found: " + page.Words.Count, processId, ProgressTypes.DETAILED));
            return result;
        }
    }
}
