// Stand-in for the FREngine OCR SDK (commercial, not available here): the enumerations, with only the members the module names.
// Numbers are this stand-in's own; where the module casts raw numbers, the named members agree with them
// (FEF_PDF = 4, FEF_XMLEx = 7, PEM_CORRTEXT = 1, PEM_NOTEXT = PEM_ImageOnly = 3).
namespace FREngine
{
    public enum BaseLanguageLetterSetEnum { BLLS_Alphabet = 0, BLLSet_Accented = 1 }

    public enum BlockTypeEnum { BT_Text = 0, BT_Barcode = 1, BT_Checkmark = 2 }

    public enum BwPictureFormatsEnum { BPF_Auto = 0, BPF_CCITT4 = 1, BPF_JBIG2 = 2, BPF_JBIG2Lossless = 4 }

    // Unchecked is the default value 0; both checked names are the same state.
    public enum CheckmarkCheckStateEnum { CS_Checked = 1, CCS_Checked = 1 }

    // Stored in settings as plain numbers; any number is accepted.
    public enum CheckmarkTypeEnum { }

    public enum ColorPictureFormatsEnum { CPF_Auto = 0, CPF_JPEG = 1, CPF_JPEG2000 = 2, CPF_LZW = 4, CPF_ZIP = 8 }

    public enum CorrectOrientationModeEnum { COM_On = 1 }

    public enum CorrectSkewModeEnum { CSM_None = 0, CSM_Basic = 1 }

    public enum DictionaryTypeEnum { DTUserDictionary = 0, DT_RegularExpression = 1 }

    // Stored in settings as plain numbers; any number is accepted.
    public enum FieldMarkingTypeEnum { }

    public enum FileExportFormatEnum { FEF_PDF = 4, FEF_XMLEx = 7 }

    public enum FREngineModuleEnum { FREngineModule_TextExtraction = 0, FREngineModule_BarcodeProcessing = 1, FREngineModule_LayoutAnalysis = 2 }

    public enum ImageColorTypeEnum { ICT_BlackWhite = 0, ICT_Gray = 1, ICT_Color = 2 }

    // Images are encoded by the target file's extension; the format only decides when the extension is unknown.
    public enum ImageFileFormatEnum
    {
        IFF_Jpeg = 3, IFF_JPEG = 4, IFF_JPEG_MRC = 6, IFF_Jpeg200 = 9, IFF_JPEG2000 = 10, IFF_RGB_PNG = 13, IFF_Tiff_Jpeg = 15
    }

    public enum LanguageIdEnum { LIDutch = 0 }

    public enum LicenseCounterTypeEnum { LicenseCounterType_PagesProcessed = 0 }

    public enum MultiProcessingModeEnum { MPM_Auto = 0 }

    public enum PDFAComplianceModeEnum { PDFA_None = 0, PDFA_1a = 1, PDFA_1b = 2, PDFA_2a = 3, PDFA_2u = 4, PDFA_3a = 5, PDFA_3u = 6 }

    public enum PDFExportModeEnum
    {
        PEM_CORRTEXT = 1, PEM_ImageOnText = 2, PEM_NOTEXT = 3, PEM_ImageOnly = 3,
        PEM_TextOnImage = 4, PEM_TextOnly = 5, PEM_TextWithPictures = 6
    }

    public enum PDFExportScenarioEnum { ES_MinSize = 1, ES_Balanced = 2, ES_MaxQuality = 3, ES_MaxSpeed = 4 }

    public enum PDFMRCModeEnum { MRC_Disabled = 0, MRC_Auto = 1, MRC_Always = 2 }

    public enum PictureColorityModeEnum { PCM_Color = 0, PCM_Grayscale = 1, PCM_BlackWhite = 2 }

    public enum RotationTypeEnum { RT_NoRotation = 0 }

    // Set as plain numbers: 0 = automatic, 1 = always recognise, 2 = use the existing text layer.
    public enum SourceContentReuseModeEnum { }

    // Flag values for IRecognizerParams.TextTypes.
    public enum TextTypeEnum { TT_Normal = 1, TT_Handprinted = 2 }

    public enum ThreeStatePropertyValueEnum { TS_False = 1, TS_True = 2 }

    public enum VolumeRefreshingPeriodEnum { VolumeRefreshingPeriod_None = 0 }

    // Set as plain numbers; any number is accepted.
    public enum XMLCharAttributesEnum { }
}
