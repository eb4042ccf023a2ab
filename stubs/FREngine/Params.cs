// Stand-in for the FREngine OCR SDK (commercial, not available here): parameter objects (property bags) and small collections.
// Sub-objects are live: the parent hands out the same instance every time.
using System.Collections;
using System.Collections.Generic;

namespace FREngine
{
    /// <summary>
    /// Settings are plain auto-properties that only store what is set, with fixed starting values
    /// such as JPEG quality 75, barcode Orientation 15 and RecognitionProcessesCount equal to
    /// Environment.ProcessorCount, and nothing here checks a range or a combination.
    /// IntsCollection.CopyFrom copies the source into a new list before clearing its own, so
    /// copying a collection into itself keeps its items.
    /// </summary>
    public class PrepareImageMode
    {
        internal PrepareImageMode() { }
        public bool CreatePreview { get; set; }
        public bool UseFastBinarization { get; set; }
        public bool CorrectSkew { get; set; }
        public bool KeepSkewAngle { get; set; }
        public bool AutoOverwriteResolution { get; set; }
        public int ResolutionToOverwrite { get; set; }
    }

    public class DocumentProcessingParams : IDocumentProcessingParams
    {
        internal DocumentProcessingParams() { }
        public PageProcessingParams PageProcessingParams { get; } = new PageProcessingParams();
        public bool PerformSynthesis { get; set; } = true;
    }

    public class PageProcessingParams : IPageProcessingParams
    {
        internal PageProcessingParams() { }
        public IObjectsExtractionParams ObjectsExtractionParams { get; } = new ObjectsExtractionParamsBag();
        public IPageAnalysisParams PageAnalysisParams { get; } = new PageAnalysisParamsBag();
        public IPagePreprocessingParams PagePreprocessingParams { get; } = new PagePreprocessingParamsBag();
        public bool PerformRecognition { get; set; } = true;
        public IRecognizerParams RecognizerParams { get; } = new RecognizerParamsBag();
    }

    public class PDFExportParams
    {
        internal PDFExportParams() { }
        public PictureColorityModeEnum Colority { get; set; } = PictureColorityModeEnum.PCM_Color;
        public bool CorrectColorDepth { get; set; }
        public PDFMRCModeEnum MRCMode { get; set; }
        public PDFAComplianceModeEnum PDFAComplianceMode { get; set; }
        public IPDFFeatures PDFFeatures { get; } = new PdfFeaturesBag();
        public IPictureCompressionParams PictureCompressionParams { get; } = new PictureCompressionBag();
        public int Resolution { get; set; }
        public PDFExportScenarioEnum Scenario { get; set; }
        public PDFExportModeEnum TextExportMode { get; set; } = PDFExportModeEnum.PEM_ImageOnText;
    }

    public class XMLExportParams
    {
        internal XMLExportParams() { }
        public XMLCharAttributesEnum WriteCharAttributes { get; set; }
        public bool WriteCharFormatting { get; set; }
        public bool WriteNondeskewedCoordinates { get; set; }
    }

    public class JpegExtendedParams
    {
        internal JpegExtendedParams() { }
        public int Quality { get; set; } = 75;
    }

    internal sealed class ObjectsExtractionParamsBag : IObjectsExtractionParams
    {
        public SourceContentReuseModeEnum SourceContentReuseMode { get; set; }
    }

    internal sealed class PagePreprocessingParamsBag : IPagePreprocessingParams
    {
        public ThreeStatePropertyValueEnum CorrectGeometry { get; set; }
        public CorrectOrientationModeEnum CorrectOrientationMode { get; set; }
        public CorrectSkewModeEnum CorrectSkewMode { get; set; }
        public ThreeStatePropertyValueEnum CropImage { get; set; }
    }

    internal sealed class PageAnalysisParamsBag : IPageAnalysisParams
    {
        public IBarcodeParams BarcodeParams { get; } = new BarcodeParamsBag();
        public bool DetectBarcodes { get; set; }
    }

    internal sealed class BarcodeParamsBag : IBarcodeParams
    {
        public bool EnableAdvancedExtractionMode { get; set; }
        public int Orientation { get; set; } = 15;
        public int Type { get; set; }
    }

    internal sealed class RecognizerParamsBag : IRecognizerParams
    {
        public int CellsCount { get; set; }
        public FieldMarkingTypeEnum FieldMarkingType { get; set; }
        public bool OneLinePerBlock { get; set; }
        public bool SaveWordRecognitionVariants { get; set; }
        public ITextLanguage TextLanguage { get; set; }
        public int TextTypes { get; set; } = (int)TextTypeEnum.TT_Normal;
        public bool UseBuiltInPatterns { get; set; } = true;
        public string UserPatternsFile { get; set; }
    }

    internal sealed class PictureCompressionBag : IPictureCompressionParams
    {
        public int BwPictureFormats { get; set; }
        public int ColorPictureFormats { get; set; }
        public bool EnableSharpenFilter { get; set; }
        public int JpegQuality { get; set; } = 75;
    }

    internal sealed class PdfFeaturesBag : IPDFFeatures
    {
        public bool EnablePDFUACompliance { get; set; }
        public ThreeStatePropertyValueEnum WriteTaggedPDF { get; set; }
        public ThreeStatePropertyValueEnum WriteXmpMetadata { get; set; }
    }

    internal sealed class EmptyPageDetectionBag : IEmptyPageDetectionParams
    {
        public double BottomMargin { get; set; }
        public double LeftMargin { get; set; }
        public double MaxAlphabetLetters { get; set; }
        public double MaxBlackPercentage { get; set; } = 1.0;
        public double MaxTextObjects { get; set; }
        public double RightMargin { get; set; }
        public double TopMargin { get; set; }
        public bool UseMargins { get; set; }
    }

    internal sealed class MultiProcessingBag : IMultiProcessingParams
    {
        public MultiProcessingModeEnum MultiProcessingMode { get; set; }
        public int RecognitionProcessesCount { get; set; } = System.Environment.ProcessorCount;
        public bool UseOnlyPhysicalCPUCores { get; set; }
    }

    internal sealed class ImageModification : IImageModification
    {
        internal readonly List<(FrRegion Region, int Color)> PaintRegions = new List<(FrRegion, int)>();

        public void AddPaintRegion(IRegion region, int color)
        {
            PaintRegions.Add(((FrRegion)region, color));
        }

        public double StretchRatio { get; set; } = 1.0;
    }

    internal sealed class IntsCollection : IIntsCollection
    {
        private readonly List<int> items = new List<int>();

        public void Add(int value) => items.Add(value);
        public void CopyFrom(IIntsCollection other)
        {
            var copy = new List<int>(other);
            items.Clear();
            items.AddRange(copy);
        }

        public int Count => items.Count;
        public void DeleteAll() => items.Clear();
        public int get_Element(int index) => items[index];
        public IEnumerator<int> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    internal sealed class StringsCollection : IStringsCollection
    {
        private readonly List<string> items = new List<string>();

        public void Add(string value) => items.Add(value);
        public IEnumerator<string> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
