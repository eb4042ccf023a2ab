// Stand-in for the FREngine OCR SDK (commercial, not available here): the interfaces of the object model, with the members the module uses.
// Units: pixels of the page image, origin top-left; page indices are 0-based.
using System.Collections.Generic;

namespace FREngine
{
    /// <summary>
    /// The interfaces of the engine's object model are declared here with no behaviour of their
    /// own. They cover licences, collections, language and dictionary setup, pages and layout,
    /// recognised text down to single characters, regions, images and processing parameters.
    /// Indexed getters such as get_Element or get_Left sit beside list or indexer forms of the same
    /// data. One class in the layout code may implement several of these interfaces at once, so a
    /// single object can be reached through different interfaces.
    /// </summary>
    public interface IEngine
    {
        ICharParams CreateCharParams();
        DocumentProcessingParams CreateDocumentProcessingParams();
        IEmptyPageDetectionParams CreateEmptyPageDetectionParams();
        FRDocument CreateFRDocument();
        IImageModification CreateImageModification();
        IIntsCollection CreateIntsCollection();
        JpegExtendedParams CreateJpegExtendedParams();
        ILanguageDatabase CreateLanguageDatabase();
        PDFExportParams CreatePDFExportParams();
        PrepareImageMode CreatePrepareImageMode();
        IRegion CreateRegion();
        IStringsCollection CreateStringsCollection();
        XMLExportParams CreateXMLExportParams();
        ILicense CurrentLicense { get; }
        ILicenses GetAvailableLicenses(string projectId, string licensePath);
        int GetNumberOfPagesInImageFile(string path, string password);
        bool IsPdfWithTextualContent(string path, string password);
        void LoadModule(FREngineModuleEnum module);
        void LoadPredefinedProfile(string profileName);
        IMultiProcessingParams MultiProcessingParams { get; }
        void SetCurrentLicense(ILicense license, bool temporary);
    }

    public interface IMultiProcessingParams
    {
        MultiProcessingModeEnum MultiProcessingMode { get; set; }
        int RecognitionProcessesCount { get; set; }
        bool UseOnlyPhysicalCPUCores { get; set; }
    }

    public interface ILicense
    {
        int get_Volume(LicenseCounterTypeEnum counter);
        VolumeRefreshingPeriodEnum get_VolumeRefreshingPeriod(LicenseCounterTypeEnum counter);
        int get_VolumeRemaining(LicenseCounterTypeEnum counter);
        string SerialNumber { get; }
    }

    public interface ILicenses : IEnumerable<ILicense>
    {
        ILicense Find(string serialNumber);
    }

    public interface IIntsCollection : IEnumerable<int>
    {
        void Add(int value);
        void CopyFrom(IIntsCollection other);
        int Count { get; }
        void DeleteAll();
        int get_Element(int index);
    }

    public interface IStringsCollection : IEnumerable<string>
    {
        void Add(string value);
    }

    public interface ILanguageDatabase
    {
        ITextLanguage CreateCompoundTextLanguage(string languageNames);
        IDictionary CreateNewDictionary(string fileName, LanguageIdEnum language);
        ITextLanguage CreateTextLanguage();
    }

    public interface ITextLanguage
    {
        IBaseLanguages BaseLanguages { get; }
    }

    public interface IBaseLanguages
    {
        IBaseLanguage AddNew();
    }

    public interface IBaseLanguage
    {
        bool AllowWordsFromDictionaryOnly { get; set; }
        IDictionaryDescriptions DictionaryDescriptions { get; }
        string get_LetterSet(BaseLanguageLetterSetEnum letterSet);
        string InternalName { get; set; }
        bool IsNaturalLanguage { get; set; }
        void set_LetterSet(BaseLanguageLetterSetEnum letterSet, string letters);
    }

    public interface IDictionaryDescriptions
    {
        IDictionaryDescription AddNew(DictionaryTypeEnum type);
        void DeleteAll();
    }

    public interface IDictionaryDescription
    {
        IRegExpDictionaryDescription GetAsRegExpDictionaryDescription();
        IUserDictionaryDescription GetAsUserDictionaryDescription();
    }

    public interface IUserDictionaryDescription
    {
        string FileName { get; set; }
        int Weight { get; set; }
    }

    public interface IRegExpDictionaryDescription
    {
        void SetText(string pattern);
    }

    public interface IDictionary
    {
        void AddWords(IStringsCollection words, IIntsCollection weights);
        string Name { get; set; }
    }

    public interface IDocumentContentInfo
    {
        string CreationDate { get; set; }
        string ModificationDate { get; set; }
    }

    public interface IFRPages : IEnumerable<FRPage>
    {
        int Count { get; }
        FRPage get_Element(int index);
        FRPage this[int index] { get; }
    }

    public interface IFRPage
    {
        IImageDocument ImageDocument { get; }
    }

    public interface IPlainText
    {
        string Text { get; }
    }

    public interface ILayout
    {
        ILayoutBlocks Blocks { get; }
        void Clean();
        int Height { get; }
        int Width { get; }
    }

    public interface ILayoutBlocks
    {
        IBlock AddNew(BlockTypeEnum type, IRegion region, int index = -1);
        int Count { get; }
        void DeleteAll();
        IBlock get_Element(int index);
        IBlock this[int index] { get; }
    }

    public interface IBlock
    {
        IBarcodeBlock GetAsBarcodeBlock();
        ICheckmarkBlock GetAsCheckmarkBlock();
        ITextBlock GetAsTextBlock();
        string Name { get; }
        IRegion Region { get; }
        BlockTypeEnum Type { get; }
    }

    public interface ITextBlock
    {
        string Name { get; set; }
        IRecognizerParams RecognizerParams { get; }
        IText Text { get; }
    }

    public interface ICheckmarkBlock
    {
        int AmountOfBlack { get; }
        int BlackThreshold { get; }
        CheckmarkCheckStateEnum CheckmarkState { get; }
        CheckmarkTypeEnum CheckmarkType { get; set; }
        bool IsCorrectionEnabled { get; set; }
        bool IsSuspicious { get; }
        string Name { get; set; }
        IRegion Region { get; }
    }

    public interface IBarcodeBlock
    {
        IBarcodeParams BarcodeParams { get; set; }
        string Name { get; set; }
    }

    public interface IRecognizerParams
    {
        int CellsCount { get; set; }
        FieldMarkingTypeEnum FieldMarkingType { get; set; }
        bool OneLinePerBlock { get; set; }
        bool SaveWordRecognitionVariants { get; set; }
        ITextLanguage TextLanguage { get; set; }
        int TextTypes { get; set; }
        bool UseBuiltInPatterns { get; set; }
        string UserPatternsFile { get; set; }
    }

    public interface IText
    {
        IParagraphs Paragraphs { get; }
    }

    public interface IParagraphs
    {
        int Count { get; }
        IParagraph Item(int index);
    }

    public interface IParagraph
    {
        void GetCharParams(int position, ICharParams charParams);
        int Length { get; }
        IParagraphLines Lines { get; }
        string Text { get; }
        IWords Words { get; }
    }

    public interface IWords
    {
        int Count { get; }
        IWord get_Element(int index);
        IWord this[int index] { get; }
    }

    public interface IWord
    {
        IRegion Region { get; }
        string Text { get; }
    }

    public interface IParagraphLines
    {
        int Count { get; }
        IParagraphLine get_Element(int index);
    }

    public interface IParagraphLine
    {
        int Bottom { get; }
        int Top { get; }
    }

    public interface ICharParams
    {
        int Bottom { get; }
        bool IsSuspicious { get; }
        int Left { get; }
        int Right { get; }
        ICharacterRecognitionVariant SelectedCharacterRecognitionVariant { get; }
        int Top { get; }
    }

    public interface ICharacterRecognitionVariant
    {
        string Character { get; }
        int CharConfidence { get; }
    }

    // Left[i] / get_Left(i): edge of the i-th rectangle added with AddRect (0 = first).
    public interface IRegion
    {
        void AddRect(int left, int top, int right, int bottom);
        IReadOnlyList<int> Bottom { get; }
        IRectangle BoundingRectangle { get; }
        int get_Bottom(int index);
        int get_Left(int index);
        int get_Right(int index);
        int get_Top(int index);
        IReadOnlyList<int> Left { get; }
        IReadOnlyList<int> Right { get; }
        IReadOnlyList<int> Top { get; }
    }

    public interface IRectangle
    {
        int Bottom { get; }
        int Height { get; }
        int Left { get; }
        int Right { get; }
        int Top { get; }
        int Width { get; }
    }

    public interface IImageDocument
    {
        IImage BlackWhiteImage { get; }
        IImage ColorImage { get; }
        IImage GrayImage { get; }
        ImageColorTypeEnum ImageColorType { get; }
        RotationTypeEnum ImageRotation { get; }
        void Modify(IImageModification modification);
        IImage PreviewImage { get; }
        double SkewAngle { get; }
    }

    public interface IImage
    {
        int Height { get; }
        int Width { get; }
        void WriteToFile(string path, ImageFileFormatEnum format, IImageModification modification, object exportParams = null);
        int XResolution { get; }
    }

    // StretchRatio starts at 1.0; colours are 0x00BBGGRR.
    public interface IImageModification
    {
        void AddPaintRegion(IRegion region, int color);
        double StretchRatio { get; set; }
    }

    public interface IDocumentProcessingParams
    {
        bool PerformSynthesis { get; set; }
    }

    public interface IPageProcessingParams
    {
        IObjectsExtractionParams ObjectsExtractionParams { get; }
        IPageAnalysisParams PageAnalysisParams { get; }
        IPagePreprocessingParams PagePreprocessingParams { get; }
        bool PerformRecognition { get; set; }
        IRecognizerParams RecognizerParams { get; }
    }

    public interface IObjectsExtractionParams
    {
        SourceContentReuseModeEnum SourceContentReuseMode { get; set; }
    }

    public interface IPagePreprocessingParams
    {
        ThreeStatePropertyValueEnum CorrectGeometry { get; set; }
        CorrectOrientationModeEnum CorrectOrientationMode { get; set; }
        CorrectSkewModeEnum CorrectSkewMode { get; set; }
        ThreeStatePropertyValueEnum CropImage { get; set; }
    }

    public interface IPageAnalysisParams
    {
        IBarcodeParams BarcodeParams { get; }
        bool DetectBarcodes { get; set; }
    }

    // Type: OR of the symbology bits (Code39 1, Interleaved 2of5 2, EAN13 4, Code128 8, ... IntelligentMail 4194304); 0 = all.
    public interface IBarcodeParams
    {
        bool EnableAdvancedExtractionMode { get; set; }
        int Orientation { get; set; }
        int Type { get; set; }
    }

    public interface IPictureCompressionParams
    {
        int BwPictureFormats { get; set; }
        int ColorPictureFormats { get; set; }
        bool EnableSharpenFilter { get; set; }
        int JpegQuality { get; set; }
    }

    public interface IPDFFeatures
    {
        bool EnablePDFUACompliance { get; set; }
        ThreeStatePropertyValueEnum WriteTaggedPDF { get; set; }
        ThreeStatePropertyValueEnum WriteXmpMetadata { get; set; }
    }

    // Percentages are 0..100; margins are millimetres of the page.
    public interface IEmptyPageDetectionParams
    {
        double BottomMargin { get; set; }
        double LeftMargin { get; set; }
        double MaxAlphabetLetters { get; set; }
        double MaxBlackPercentage { get; set; }
        double MaxTextObjects { get; set; }
        double RightMargin { get; set; }
        double TopMargin { get; set; }
        bool UseMargins { get; set; }
    }

    // Callbacks implemented by the module.
    public interface IImageSource
    {
        bool IsEmpty();
        IFileAdapter GetNextImageFile();
        ImageDocument GetNextImageDocument();
    }

    public interface IFileAdapter
    {
        IIntsCollection GetPagesToProcess();
        string GetFileName();
        string GetPassword();
    }
}
