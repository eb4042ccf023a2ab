/*
 * Processing profiles for the recognition engine, mostly as accuracy and speed pairs for each
 * task. Each member's Description attribute holds the label meant for display, so renaming a
 * member leaves that label unchanged, and changing a label leaves code that uses the member
 * untouched.
 */
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    public enum AbbyyProfiles
    {
        /// <summary>
        /// Default is zero, so an unset field or property of this type means Default.
        /// </summary>
        [Description("Default")]
        Default,
        [Description("Document conversion best accuracy")]
        DocumentConversion_Accuracy,
        [Description("Document conversion best speed")]
        DocumentConversion_Speed,
        [Description("Document archiving best accuracy")]
        DocumentArchiving_Accuracy,
        [Description("Document archiving best speed")]
        DocumentArchiving_Speed,
        [Description("Book archiving best accuracy")]
        BookArchiving_Accuracy,
        [Description("Book archiving best speed")]
        BookArchiving_Speed,
        [Description("Text extraction best accuracy")]
        TextExtraction_Accuracy,
        [Description("Text extraction best speed")]
        TextExtraction_Speed,
        /// <summary>
        /// Field level recognition and engineering drawings have one profile each, with no speed
        /// variant.
        /// </summary>
        [Description("Field level recognition")]
        FieldLevelRecognition,
        [Description("Engineering drawings processing")]
        EngineeringDrawingsProcessing,
        [Description("Barcode recognition best accuracy")]
        BarcodeRecognition_Accuracy,
        [Description("Barcode recognition speed")]
        BarcodeRecognition_Speed
    }
}
