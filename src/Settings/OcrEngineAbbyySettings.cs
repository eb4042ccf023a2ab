/*
 * Describes the Abbyy OCR engine options: the profile, a dictionary link, a patterns file,
 * word-separation and text-handling flags, and the fixed list of languages the engine offers.
 * Saving extends the element the base class builds, which is named after the runtime type, with
 * one child per option; enums are written as integers and booleans as their ToString text. Loading
 * lets the base read languages and processor count, then reads the same node back through
 * SettingsLoader. The dictionary is kept only as an id and is resolved on demand through a static
 * event handler supplied by the host.
 */
using System;
using System.Collections.Generic;
using FREngine;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Xml;
using CECommon.Structures;
using Newtonsoft.Json;
using CECommon;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class OcrEngineAbbyySettings : OcrEngineSettings, CECommon.Interfaces.IValidate
    {
        /// <summary>
        /// Because the event is static, one handler set serves every instance. With several
        /// subscribers, only the last one's return value is used.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDictionarySettings;
        /// <summary>
        /// Sets engine type Abbyy, profile TextExtraction_Accuracy and PreferExistingText Auto. The
        /// other options keep their type defaults of false, null or zero.
        /// </summary>
        public OcrEngineAbbyySettings()
        {
            EngineType = OcrEngineTypes.Abbyy;
            AbbyyProfile = AbbyyProfiles.TextExtraction_Accuracy;
            PreferExistingText = PreferExistingTextLogic.Auto;
        }

        // The profile to use (see AbbyyProfiles)
        public AbbyyProfiles AbbyyProfile { get; set; }
        public bool StoreCharInfo { get; set; }
        public bool OptimizeAmounts { get; set; }

        public bool RecognizeGeneratedFiles { get; set; }

        public string WordSepExcludedChars { get; set; }

        public bool IgnoreSeparators { get; set; }

        public PreferExistingTextLogic PreferExistingText { get; set; }

        public WordSepLogic WordSepLogic { get; set; }

        /// <summary>
        /// Guid.Empty means no dictionary. The DictionaryId setter ignores Guid.Empty, so a loaded
        /// empty id leaves an earlier id in place; only assigning Dictionary = null clears the
        /// link.
        /// </summary>
        Guid dictionaryId;
		// The dictionary to use.
        public Guid DictionaryId { get { return dictionaryId; } set { if (!value.Equals(default(Guid))) { dictionaryId = value; } } }
        /// <summary>
        /// Each read calls GetDictionarySettings, so a handler must be attached before reading
        /// while a non-empty id is set. Setting a dataset stores only its Id.
        /// </summary>
        public BaseDataset Dictionary { get { if (dictionaryId.Equals(default(Guid))) { return null; } return GetDictionarySettings(dictionaryId); } 
            set { if(value == null) { dictionaryId = default(Guid); } else { dictionaryId = value.Id; } } }


        // Whether to enlarge small-casps words in such a way they are readable better
        public bool IsEnlargeWords { get; set; }

        public bool AllowWordsFromDictionaryOnly { get; set; }

        public string OcrPatternsFile { get; set; }

        public bool UseOcrPatternsFileOnly { get; set; }

        public bool IsExportFrDocument { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The base creates the element named after the runtime type (here
            // OcrEngineAbbyySettings), already holding Languages and MaxProcessors. The options
            // below are appended to that same element.
            XmlElement xn = base.SaveToXml(xml);

            XmlElement xnTmp = xml.CreateElement("AbbyyProfile");
            // Enums are written as their integer values, so renumbering these enums changes what
            // saved files mean.
            xnTmp.InnerText = ((int)AbbyyProfile).ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("DictionaryId");
            xnTmp.InnerText = DictionaryId.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("AllowWordsFromDictionaryOnly");
            xnTmp.InnerText = AllowWordsFromDictionaryOnly.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("OcrPatternsFile");
            xnTmp.InnerText = OcrPatternsFile;
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("UseOcrPatternsFileOnly");
            xnTmp.InnerText = UseOcrPatternsFileOnly.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("WordSepExcludedChars");
            xnTmp.InnerText = WordSepExcludedChars;
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("StoreCharInfo");
            xnTmp.InnerText = StoreCharInfo.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("OptimizeAmounts");
            xnTmp.InnerText = OptimizeAmounts.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("IsEnlargeWords");
            xnTmp.InnerText = IsEnlargeWords.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("IgnoreSeparators");
            xnTmp.InnerText = IgnoreSeparators.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("PreferExistingText");
            xnTmp.InnerText = ((int)PreferExistingText).ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("WordSepLogic");
            xnTmp.InnerText = ((int)WordSepLogic).ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("RecognizeGeneratedFiles");
            xnTmp.InnerText = RecognizeGeneratedFiles.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("IsExportFrDocument");
            xnTmp.InnerText = IsExportFrDocument.ToString();
            xn.AppendChild(xnTmp);
            return xn;
        }

        public override OcrEngineSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // Selects the same child element the base just read, found by the runtime type name,
            // so the element name on save and the class name must match.
            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);
            
            AbbyyProfile = (AbbyyProfiles)CECommon.SettingsLoader.LoadInteger(xn, "AbbyyProfile", optional);
            // Because this goes through the DictionaryId setter, an empty stored id does not clear
            // a dictionary already linked on this object.
            DictionaryId = CECommon.SettingsLoader.LoadGuid(xn, "DictionaryId", optional);
            AllowWordsFromDictionaryOnly = CECommon.SettingsLoader.LoadBoolean(xn, "AllowWordsFromDictionaryOnly", optional);
            OcrPatternsFile = CECommon.SettingsLoader.LoadString(xn, "OcrPatternsFile", optional);
            UseOcrPatternsFileOnly = CECommon.SettingsLoader.LoadBoolean(xn, "UseOcrPatternsFileOnly", optional);
            WordSepExcludedChars = CECommon.SettingsLoader.LoadString(xn, "WordSepExcludedChars", optional);
            StoreCharInfo = CECommon.SettingsLoader.LoadBoolean(xn, "StoreCharInfo", optional);
            OptimizeAmounts = CECommon.SettingsLoader.LoadBoolean(xn, "OptimizeAmounts", optional);
            IsEnlargeWords = CECommon.SettingsLoader.LoadBoolean(xn, "IsEnlargeWords", optional);
            IgnoreSeparators = CECommon.SettingsLoader.LoadBoolean(xn, "IgnoreSeparators", optional);
            RecognizeGeneratedFiles = CECommon.SettingsLoader.LoadBoolean(xn, "RecognizeGeneratedFiles", optional);
            IsExportFrDocument = CECommon.SettingsLoader.LoadBoolean(xn, "IsExportFrDocument", optional);
            // Stored integers are cast to the enum without a range check, so an unknown number
            // yields an undefined enum value.
            PreferExistingText = (PreferExistingTextLogic)CECommon.SettingsLoader.LoadInteger(xn, "PreferExistingText", optional);
            WordSepLogic = (WordSepLogic)CECommon.SettingsLoader.LoadInteger(xn, "WordSepLogic", optional);

            return this;
        }

        List<OcrLanguages> supportedLanguages;
        [XmlIgnore]
        public override List<OcrLanguages> SupportedLanguages
        {
            get
            {
                // The list is built once on first read and cached. The same instance is returned
                // every time, so changes a caller makes to it persist.
                if (supportedLanguages == null)
                {
                    // The list holds 32 languages, including eng, which the base constructor
                    // selects by default.
                    supportedLanguages = new List<OcrLanguages>()
                    {
                        OcrLanguages.ara,
                        OcrLanguages.aze,
                        OcrLanguages.bul,
                        OcrLanguages.chi_sim,
                        OcrLanguages.hrv,
                        OcrLanguages.ces,
                        OcrLanguages.dan,
                        OcrLanguages.nld,
                        OcrLanguages.eng,
                        OcrLanguages.est,
                        OcrLanguages.fin,
                        OcrLanguages.fra,
                        OcrLanguages.deu,
                        OcrLanguages.grc,
                        OcrLanguages.heb,
                        OcrLanguages.hun,
                        OcrLanguages.ind,
                        OcrLanguages.ita,
                        OcrLanguages.lav,
                        OcrLanguages.lit,
                        OcrLanguages.nor,
                        OcrLanguages.pol,
                        OcrLanguages.por,
                        OcrLanguages.ron,
                        OcrLanguages.rus,
                        OcrLanguages.slk,
                        OcrLanguages.slv,
                        OcrLanguages.spa,
                        OcrLanguages.swe,
                        OcrLanguages.tur,
                        OcrLanguages.ukr,
                        OcrLanguages.vie
                    };
                }
                return supportedLanguages;
            }
        }
    }
}
