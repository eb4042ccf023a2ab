/*
 * Describes a PDF export done with the FREngine library, covering color handling, picture
 * compression, MRC, export mode, scenario, resolution and JPEG quality, with several values
 * doubled for large images. Each stored enum property has a read-only twin that translates it to
 * the matching FREngine enum and throws on a value with no case. SaveToXml extends the base
 * element with one child per setting, enums as integers and booleans as text. LoadFromXml reads
 * them back from the child element named after the class. Validate ties the export mode to the OCR
 * profile and to the alternative-export flag.
 */
using CEActImageCleanup.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using FREngine;
using System;
using System.Collections.Generic;
using System.Xml;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class PdfExportTypeAbbyySettings : PdfExportTypeSettings
    {
        /// <summary>
        /// Only Resolution and JpegQuality get defaults here, 300 and 75. The large-image
        /// counterparts start at 0 and the enums at their zero value until set or loaded.
        /// </summary>
        public PdfExportTypeAbbyySettings() : base()
        {
            // Tags the object as Abbyy so that PdfExportSettings copies this type when the object
            // is assigned to it.
            PdfExportType = PdfExportTypes.Abbyy;

            Resolution = 300;
            JpegQuality = 75;
        }

        /// <summary>
        /// ColorModeAbbyy maps three modes. Any other stored value makes that getter throw.
        /// </summary>
        public ImageColorModes ColorMode { get; set; }
        /// <summary>
        /// Computed on every read and not written by SaveToXml. For example, GrayScale yields
        /// PCM_Grayscale.
        /// </summary>
        public PictureColorityModeEnum ColorModeAbbyy
        {
            get
            {
                switch (ColorMode)
                {
                    case ImageColorModes.BlackWhite: return PictureColorityModeEnum.PCM_BlackWhite;
                    case ImageColorModes.GrayScale: return PictureColorityModeEnum.PCM_Grayscale;
                    case ImageColorModes.Color: return PictureColorityModeEnum.PCM_Color;
                    default: throw new Exception("Unhandled Color mode: " + ColorMode.ToString());
                }
            }
        }

        public AbbyyColorPictureFormats ColorPictureFormat { get; set; }
        /// <summary>
        /// Maps the five picture formats one to one, for example Jpeg2000 to CPF_JPEG2000. An
        /// integer loaded from XML that matches no member reaches the default branch and throws.
        /// </summary>
        public ColorPictureFormatsEnum ColorPictureFormatAbbyy
        {
            get
            {
                switch (ColorPictureFormat)
                {
                    case AbbyyColorPictureFormats.Auto: return ColorPictureFormatsEnum.CPF_Auto;
                    case AbbyyColorPictureFormats.Jpeg: return ColorPictureFormatsEnum.CPF_JPEG;
                    case AbbyyColorPictureFormats.Jpeg2000: return ColorPictureFormatsEnum.CPF_JPEG2000;
                    case AbbyyColorPictureFormats.Lzw: return ColorPictureFormatsEnum.CPF_LZW;
                    case AbbyyColorPictureFormats.Zip: return ColorPictureFormatsEnum.CPF_ZIP;
                    default: throw new Exception("Unhandled ColorPictureFormat: " + ColorPictureFormat.ToString());
                }
            }
        }
        public AbbyyColorPictureFormats ColorPictureFormatLargeImage { get; set; }
        /// <summary>
        /// Same mapping as ColorPictureFormatAbbyy, read from the large-image setting, so large
        /// images can use a different compression.
        /// </summary>
        public ColorPictureFormatsEnum ColorPictureFormatAbbyyLargeImage
        {
            get
            {
                switch (ColorPictureFormatLargeImage)
                {
                    case AbbyyColorPictureFormats.Auto: return ColorPictureFormatsEnum.CPF_Auto;
                    case AbbyyColorPictureFormats.Jpeg: return ColorPictureFormatsEnum.CPF_JPEG;
                    case AbbyyColorPictureFormats.Jpeg2000: return ColorPictureFormatsEnum.CPF_JPEG2000;
                    case AbbyyColorPictureFormats.Lzw: return ColorPictureFormatsEnum.CPF_LZW;
                    case AbbyyColorPictureFormats.Zip: return ColorPictureFormatsEnum.CPF_ZIP;
                    default: throw new Exception("Unhandled ColorPictureFormatLargeImage: " + ColorPictureFormatLargeImage.ToString());
                }
            }
        }

        public AbbyyBwPictureFormats BwPictureFormat { get; set; }
        /// <summary>
        /// Maps the four black-and-white formats, including the lossless JBIG2 variant, for regular
        /// images.
        /// </summary>
        public BwPictureFormatsEnum BwPictureFormatAbbyy
        {
            get
            {
                switch (BwPictureFormat)
                {
                    case AbbyyBwPictureFormats.Auto: return BwPictureFormatsEnum.BPF_Auto;
                    case AbbyyBwPictureFormats.CCITT4: return BwPictureFormatsEnum.BPF_CCITT4;
                    case AbbyyBwPictureFormats.JBIG2: return BwPictureFormatsEnum.BPF_JBIG2;
                    case AbbyyBwPictureFormats.JBIG2Lossless: return BwPictureFormatsEnum.BPF_JBIG2Lossless;
                    default: throw new Exception("Unhandled BwPictureFormat: " + BwPictureFormat.ToString());
                }
            }
        }
        public AbbyyBwPictureFormats BwPictureFormatLargeImage { get; set; }
        /// <summary>
        /// Same four cases as BwPictureFormatAbbyy, read from BwPictureFormatLargeImage.
        /// </summary>
        public BwPictureFormatsEnum BwPictureFormatAbbyyLargeImage
        {
            get
            {
                switch (BwPictureFormatLargeImage)
                {
                    case AbbyyBwPictureFormats.Auto: return BwPictureFormatsEnum.BPF_Auto;
                    case AbbyyBwPictureFormats.CCITT4: return BwPictureFormatsEnum.BPF_CCITT4;
                    case AbbyyBwPictureFormats.JBIG2: return BwPictureFormatsEnum.BPF_JBIG2;
                    case AbbyyBwPictureFormats.JBIG2Lossless: return BwPictureFormatsEnum.BPF_JBIG2Lossless;
                    default: throw new Exception("Unhandled BwPictureFormat: " + BwPictureFormatLargeImage.ToString());
                }
            }
        }

        public AbbyyMrcModes MrcMode { get; set; }
        /// <summary>
        /// MRC has a single value with no large-image twin. Always, Auto and Disabled map to their
        /// MRC_ counterparts.
        /// </summary>
        public PDFMRCModeEnum MrcModeAbbyy
        {
            get
            {
                switch (MrcMode)
                {
                    case AbbyyMrcModes.Always: return PDFMRCModeEnum.MRC_Always;
                    case AbbyyMrcModes.Auto: return PDFMRCModeEnum.MRC_Auto;
                    case AbbyyMrcModes.Disabled: return PDFMRCModeEnum.MRC_Disabled;
                    default: throw new Exception("Unhandled MRC mode: " + MrcMode.ToString());
                }
            }
        }
        public AbbyyExportModes ExportMode { get; set; }
        /// <summary>
        /// Maps the five export modes directly. Validate treats every mode except ImageOnly as one
        /// that puts text into the PDF.
        /// </summary>
        public PDFExportModeEnum ExportModeAbbyy
        {
            get
            {
                switch (ExportMode)
                {
                    case AbbyyExportModes.ImageOnly: return PDFExportModeEnum.PEM_ImageOnly;
                    case AbbyyExportModes.ImageOnText: return PDFExportModeEnum.PEM_ImageOnText;
                    case AbbyyExportModes.TextOnImage: return PDFExportModeEnum.PEM_TextOnImage;
                    case AbbyyExportModes.TextOnly: return PDFExportModeEnum.PEM_TextOnly;
                    case AbbyyExportModes.TextWithPictures: return PDFExportModeEnum.PEM_TextWithPictures;
                    default: throw new Exception("Unhandled export mode: " + ExportMode.ToString());
                }
            }
        }
        public AbbyyExportScenarios Scenario { get; set; }
        /// <summary>
        /// Scenario for regular images. For example, Balanced becomes ES_Balanced.
        /// </summary>
        public PDFExportScenarioEnum ScenarioAbbyy
        {
            get
            {
                switch (Scenario)
                {
                    case AbbyyExportScenarios.MinSize: return PDFExportScenarioEnum.ES_MinSize;
                    case AbbyyExportScenarios.Balanced: return PDFExportScenarioEnum.ES_Balanced;
                    case AbbyyExportScenarios.MaxQuality: return PDFExportScenarioEnum.ES_MaxQuality;
                    case AbbyyExportScenarios.MaxSpeed: return PDFExportScenarioEnum.ES_MaxSpeed;
                    default: throw new Exception("Unhandled export scenario: " + Scenario.ToString());
                }
            }
        }
        public AbbyyExportScenarios ScenarioLargeImage { get; set; }
        /// <summary>
        /// Large-image scenario with the same four cases. Its error message names the large-image
        /// setting.
        /// </summary>
        public PDFExportScenarioEnum ScenarioAbbyyLargeImage
        {
            get
            {
                switch (ScenarioLargeImage)
                {
                    case AbbyyExportScenarios.MinSize: return PDFExportScenarioEnum.ES_MinSize;
                    case AbbyyExportScenarios.Balanced: return PDFExportScenarioEnum.ES_Balanced;
                    case AbbyyExportScenarios.MaxQuality: return PDFExportScenarioEnum.ES_MaxQuality;
                    case AbbyyExportScenarios.MaxSpeed: return PDFExportScenarioEnum.ES_MaxSpeed;
                    default: throw new Exception("Unhandled large image export scenario: " + ScenarioLargeImage.ToString());
                }
            }
        }

        /// <summary>
        /// The constructor defaults last only until LoadFromXml assigns whatever SettingsLoader
        /// returns for these elements.
        /// </summary>
        public int Resolution { get; set; }
        public int JpegQuality { get; set; }

        /// <summary>
        /// No defaults are set, so a new object holds 0 for both until set or loaded.
        /// </summary>
        public int ResolutionLargeImage { get; set; }
        public int JpegQualityLargeImage { get; set; }

        public bool PreventTextPdfRegeneration { get; set; }

        public bool PreventTextPdfRegenerationLargeImage { get; set; }

        /// <summary>
        /// Validate accepts IsAlternativeExport only together with ImageOnly export.
        /// </summary>
        public bool IsAlternativeExport { get; set; }
        public bool IsAlternativeLargeImage { get; set; }

        public bool IsForcePdfRegenerationOnGenerated { get; set; }
        public bool IsPdfUACompliance { get; set; }

        /// <summary>
        /// Reads PdfComplianceFormat from the base class. None maps to PDFA_None, and each PDF/A
        /// level maps to its FREngine counterpart.
        /// </summary>
        public PDFAComplianceModeEnum PdfComplianceFormatAbbyy
        {
            get
            {
                switch (PdfComplianceFormat)
                {
                    case PdfComplianceFormats.PDF_A_1A: return PDFAComplianceModeEnum.PDFA_1a;
                    case PdfComplianceFormats.PDF_A_1B: return PDFAComplianceModeEnum.PDFA_1b;
                    case PdfComplianceFormats.PDF_A_2A: return PDFAComplianceModeEnum.PDFA_2a;
                    case PdfComplianceFormats.PDF_A_2U: return PDFAComplianceModeEnum.PDFA_2u;
                    case PdfComplianceFormats.PDF_A_3A: return PDFAComplianceModeEnum.PDFA_3a;
                    case PdfComplianceFormats.PDF_A_3U: return PDFAComplianceModeEnum.PDFA_3u;
                    case PdfComplianceFormats.None: return PDFAComplianceModeEnum.PDFA_None;
                    default: throw new Exception("Unhandled Pdf compliance: " + PdfComplianceFormat.ToString());
                }
            }
        }

        /// <summary>
        /// The base creates the class-named element holding OcrSettingsId and PdfComplianceFormat.
        /// The remaining settings are appended to it. The computed FREngine properties are not
        /// written.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xeTmp = xml.CreateElement("ColorMode");
            // Enums are stored as their integer values, so renumbering an enum member changes how
            // existing XML loads.
            xeTmp.InnerText = ((int)ColorMode).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("MrcMode");
            xeTmp.InnerText = ((int)MrcMode).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("ColorPictureFormat");
            xeTmp.InnerText = ((int)ColorPictureFormat).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("ColorPictureFormatLargeImage");
            xeTmp.InnerText = ((int)ColorPictureFormatLargeImage).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("BwPictureFormat");
            xeTmp.InnerText = ((int)BwPictureFormat).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("BwPictureFormatLargeImage");
            xeTmp.InnerText = ((int)BwPictureFormatLargeImage).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("ExportMode");
            xeTmp.InnerText = ((int)ExportMode).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("Scenario");
            xeTmp.InnerText = ((int)Scenario).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("ScenarioLargeImage");
            xeTmp.InnerText = ((int)ScenarioLargeImage).ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("Resolution");
            xeTmp.InnerText = Resolution.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("ResolutionLargeImage");
            xeTmp.InnerText = ResolutionLargeImage.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("JpegQuality");
            xeTmp.InnerText = JpegQuality.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("JpegQualityLargeImage");
            xeTmp.InnerText = JpegQualityLargeImage.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("PreventTextPdfRegeneration");
            // bool.ToString writes True or False. The value is read back with
            // SettingsLoader.LoadBoolean.
            xeTmp.InnerText = PreventTextPdfRegeneration.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("PreventTextPdfRegenerationLargeImage");
            xeTmp.InnerText = PreventTextPdfRegenerationLargeImage.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("IsAlternativeExport");
            xeTmp.InnerText = IsAlternativeExport.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("IsAlternativeLargeImage");
            xeTmp.InnerText = IsAlternativeLargeImage.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("IsForcePdfRegenerationOnGenerated");
            xeTmp.InnerText = IsForcePdfRegenerationOnGenerated.ToString();
            xnMain.AppendChild(xeTmp);

            xeTmp = xml.CreateElement("IsPdfUACompliance");
            xeTmp.InnerText = IsPdfUACompliance.ToString();
            xnMain.AppendChild(xeTmp);

            return xnMain;
        }

        /// <summary>
        /// xnMain is the parent that holds the class-named child written by SaveToXml. The base
        /// reads its two values from that child, and this method selects it again for the rest.
        /// </summary>
        public override PdfExportTypeSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            // Selects the child named PdfExportTypeAbbyySettings. If it is absent,
            // SelectSingleNode gives null and that null is passed to every loader call below.
            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);
            // Casting does not check the integer. An unknown number loads without error and only
            // throws later, in the matching getter that translates it to FREngine.
            ColorMode = (ImageColorModes)SettingsLoader.LoadInteger(xn, "ColorMode", optional);
            MrcMode = (AbbyyMrcModes)SettingsLoader.LoadInteger(xn, "MrcMode", optional);
            ColorPictureFormat = (AbbyyColorPictureFormats)SettingsLoader.LoadInteger(xn, "ColorPictureFormat", optional);
            ColorPictureFormatLargeImage = (AbbyyColorPictureFormats)SettingsLoader.LoadInteger(xn, "ColorPictureFormatLargeImage", optional);
            BwPictureFormat = (AbbyyBwPictureFormats)SettingsLoader.LoadInteger(xn, "BwPictureFormat", optional);
            BwPictureFormatLargeImage = (AbbyyBwPictureFormats)SettingsLoader.LoadInteger(xn, "BwPictureFormatLargeImage", optional);
            Scenario = (AbbyyExportScenarios)SettingsLoader.LoadInteger(xn, "Scenario", optional);
            ScenarioLargeImage = (AbbyyExportScenarios)SettingsLoader.LoadInteger(xn, "ScenarioLargeImage", optional);
            ExportMode = (AbbyyExportModes)SettingsLoader.LoadInteger(xn, "ExportMode", optional);
            Resolution = SettingsLoader.LoadInteger(xn, "Resolution", optional);
            ResolutionLargeImage = SettingsLoader.LoadInteger(xn, "ResolutionLargeImage", optional);
            JpegQuality = SettingsLoader.LoadInteger(xn, "JpegQuality", optional);
            JpegQualityLargeImage = SettingsLoader.LoadInteger(xn, "JpegQualityLargeImage", optional);
            // The five flags are read with LoadBoolean, the counterpart of the bool text written
            // by SaveToXml.
            PreventTextPdfRegeneration = SettingsLoader.LoadBoolean(xn, "PreventTextPdfRegeneration", optional);
            PreventTextPdfRegenerationLargeImage = SettingsLoader.LoadBoolean(xn, "PreventTextPdfRegenerationLargeImage", optional);
            IsAlternativeExport = SettingsLoader.LoadBoolean(xn, "IsAlternativeExport", optional);
            IsAlternativeLargeImage = SettingsLoader.LoadBoolean(xn, "IsAlternativeLargeImage", optional);
            IsForcePdfRegenerationOnGenerated = SettingsLoader.LoadBoolean(xn, "IsForcePdfRegenerationOnGenerated", optional);
            IsPdfUACompliance = SettingsLoader.LoadBoolean(xn, "IsPdfUACompliance", optional);
            return this;
        }
        public override List<ValidateResult> Validate()
        {
            // Starts empty, so a text-free ImageOnly export with alternative export off yields no
            // results.
            var listRet = new List<ValidateResult>();
            // Text modes need an OCR profile. A missing or default profile adds a result with
            // AllowError weight. For example, TextOnImage with no linked profile adds this result.
            if (ExportMode != AbbyyExportModes.ImageOnly)
                if (OcrSettings == null || OcrSettings.IsDefault == true)
                    listRet.Add(new ValidateResult("An export mode with text is selected but no ocr profile is set", ValidateResult.Weights.AllowError));

            // Alternative export combined with any text mode is reported without an explicit
            // weight. With TextOnImage and no profile, both results are added.
            if (IsAlternativeExport && ExportMode != AbbyyExportModes.ImageOnly)
                listRet.Add(new ValidateResult("Alternative export can only be used in combination with ImageOnly export"));
            return listRet;
        }
    }
}
