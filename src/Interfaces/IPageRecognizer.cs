using System.IO;
using CEActRecognition.Settings;
using CECommon.Structures;

namespace CEActRecognition.Interfaces
{
    /// <summary>
    /// Recognises one page image given as a stream (the per-page step of RecognitionEngine).
    /// The region is in pixels of the image; null means the whole image.
    /// </summary>
    public interface IPageRecognizer
    {
        OcrResult PerformRecog(MemoryStream stream, BaseRecognitionSettings recogSettings, Region region);
    }
}
