/*
 * Holds OCR settings for a single zone as a recognition profile of its own: languages, a
 * dictionary link, field marking type, character set, pattern and a dictionary-only flag. Saving
 * appends these to the base element, with languages written as semicolon-joined integers. Loading
 * reads them back from the same node, falling back to English when no languages are stored. Like
 * the OCR profile, it keeps its dictionary in StoreItems, drops it in UnStoreItems and registers
 * it through static events in UpdateFromStored. It also reports and rewrites its dictionary id on
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FREngine;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Xml;
using CECommon.Structures;

namespace CEActRecognition.Settings
{
    [Serializable]
    public class OcrZoneSettings : BaseRecognitionSettings
    {
        /// <summary>
        /// Static handler shared by all zones. Dictionary calls it directly, so a handler must be
        /// attached before reading while a non-empty id is set.
        /// </summary>
        public static event Func<Guid, BaseDataset> GetDictionarySettings;

        public static event Action<BaseDataset, bool> AddDatabaseGlobal;
        public static event Action<BaseDataset> ReplaceDatabaseGlobal;

        public OcrZoneSettings()
        {
            // Starts with English, which is also the fallback when loading finds no languages.
            Languages = new List<OcrLanguages>();
            Languages.Add(OcrLanguages.eng);
        }

        List<OcrLanguages> supportedLanguages;
        [XmlIgnore]
        public List<OcrLanguages> SupportedLanguages
        {
            get
            {
                // The list is built once and cached, and the same instance is returned each time.
                // Its 32 entries are the same as the Abbyy engine's list.
                if (supportedLanguages == null)
                {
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
        public List<OcrLanguages> Languages { get; set; }

        /// <summary>
        /// Guid.Empty means no dictionary. The DictionaryId setter ignores it, so only Dictionary =
        /// null clears the link.
        /// </summary>
        Guid dictionaryId;
        // The dictionary to use.
        public Guid DictionaryId { get { return dictionaryId; } set { if (!value.Equals(default(Guid))) { dictionaryId = value; } } }
        public BaseDataset Dictionary
        {
            get { if (dictionaryId.Equals(default(Guid))) { return null; } return GetDictionarySettings(dictionaryId); }
            set { if (value == null) { dictionaryId = default(Guid); } else { dictionaryId = value.Id; } }
        }

        public bool AllowWordsFromDictionaryOnly { get; set; }

        public FieldMarkingTypeEnum FieldMarkingType { get; set; }

        public string CharSet { get; set; }

        public string Pattern { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = base.SaveToXml(xml);

            XmlElement xnTmp = xml.CreateElement("Languages");
            // For example, languages with integer values 3 and 7 are written as "3;7".
            xnTmp.InnerText = String.Join(";", Languages.Select(p => ((int)p).ToString()));
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("DictionaryId");
            xnTmp.InnerText = DictionaryId.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("FieldMarkingType");
            xnTmp.InnerText = ((int)FieldMarkingType).ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("CharSet");
            // The ?. operator avoids a NullReferenceException when CharSet or Pattern is unset.
            xnTmp.InnerText = CharSet?.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("Pattern");
            xnTmp.InnerText = Pattern?.ToString();
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("AllowWordsFromDictionaryOnly");
            xnTmp.InnerText = AllowWordsFromDictionaryOnly.ToString();
            xn.AppendChild(xnTmp);
            return xn;
        }


        public override CECommon.Interfaces.ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadFromXml(xn, optional);

            Languages.Clear();
            // Empty pieces are skipped, and a non-numeric piece makes int.Parse throw. An empty
            // result falls back to English just below.
            foreach (string lang in CECommon.SettingsLoader.LoadString(xn, "Languages", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Languages.Add((OcrLanguages)int.Parse(lang));
            }
            if (Languages.Count == 0)
            {
                Languages.Add(OcrLanguages.eng);
            }

            // An empty stored id leaves any dictionary already linked on this object in place.
            DictionaryId = CECommon.SettingsLoader.LoadGuid(xn, "DictionaryId", optional);
            FieldMarkingType = (FieldMarkingTypeEnum)CECommon.SettingsLoader.LoadInteger(xn, "FieldMarkingType", optional);
            CharSet = CECommon.SettingsLoader.LoadString(xn, "CharSet", optional);
            Pattern = CECommon.SettingsLoader.LoadString(xn, "Pattern", optional);
            AllowWordsFromDictionaryOnly = CECommon.SettingsLoader.LoadBoolean(xn, "AllowWordsFromDictionaryOnly", optional);

            return this;
        }
        public override List<CECommon.Interfaces.ValidateResult> Validate()
        {
            // Zones make no checks and do not call base validation, so the list is always empty.
            return new List<CECommon.Interfaces.ValidateResult>();
        }

        BaseDataset StoredDictionary { get; set; }
        public override void StoreItems()
        {
            base.StoreItems();
            // Resolved through GetDictionarySettings when a dictionary is linked; null otherwise.
            StoredDictionary = Dictionary;

        }
        public override void UnStoreItems()
        {
            base.UnStoreItems();
            // With the stored dataset cleared, a later UpdateFromStored leaves the dictionary
            // untouched.
            StoredDictionary = null;
        }
        public override void UpdateFromStored(CECommon.RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);
            if (StoredDictionary != null)
            {
                // StoreIfNew passes false and StoreAlways passes true to AddDatabaseGlobal, and
                // both relink to the stored Id. Replace only replaces the global dataset. The
                // event used for the chosen case must have a handler.
                switch (logic)
                {
                    case CECommon.RulePasteLogic.StoreIfNew:
                        {
                            AddDatabaseGlobal(StoredDictionary, false);
                            DictionaryId = StoredDictionary.Id;
                        } break;
                    case CECommon.RulePasteLogic.StoreAlways:
                        {
                            AddDatabaseGlobal(StoredDictionary, true);
                            DictionaryId = StoredDictionary.Id;
                        }
                        break;
                    case CECommon.RulePasteLogic.Replace:
                        {
                            ReplaceDatabaseGlobal(StoredDictionary);
                        }
                        break;
                    default: break;
                }
            }
        }

        public override bool HasDatabaseId(Guid id)
        {
            if (base.HasDatabaseId(id)) { return true; }
            if (DictionaryId.Equals(id))
            {
                return true;
            }
            return false;
        }
        public override void ReplaceDatabaseId(Guid oldId, Guid newId)
        {
            base.ReplaceDatabaseId(oldId, newId);
            // If newId is Guid.Empty, the setter ignores it and the old id remains.
            if (DictionaryId.Equals(oldId))
            {
                DictionaryId = newId;
            }
        }
    }
}
