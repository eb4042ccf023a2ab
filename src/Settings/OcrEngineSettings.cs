/*
 * Base for OCR engine option sets, holding the chosen recognition languages and the engine type
 * and writing them under an element named after the concrete class. Subclasses call the base save
 * and load first, then add or read their own children in that same element. Each subclass reports
 * its own supported languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CECommon.Structures;

namespace CEActRecognition.Settings
{
    [Serializable]
    [XmlInclude(typeof(OcrEngineAbbyySettings))]
    public abstract class OcrEngineSettings : BaseRecognitionEngineSettings
    {
        public OcrEngineSettings()
        {
            // New instances start with English selected.
            Languages = new List<OcrLanguages>();
            Languages.Add(OcrLanguages.eng);
        }
        
        public List<OcrLanguages> Languages { get; set; }

        public OcrEngineTypes EngineType { get; set; }

        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = xml.CreateElement(GetType().Name);

            XmlElement xnTmp = xml.CreateElement("Languages");
            // Languages are stored as their integer values joined by semicolons; for example,
            // values 3 and 7 give "3;7".
            xnTmp.InnerText = String.Join(";", Languages.Select(p => ((int)p).ToString()));
            xn.AppendChild(xnTmp);
            xnTmp = xml.CreateElement("MaxProcessors");
            xnTmp.InnerText = MaxProcessors.ToString();
            xn.AppendChild(xnTmp);

            return xn;
        }

        [XmlIgnore]
        public abstract List<OcrLanguages> SupportedLanguages { get; }

        public virtual OcrEngineSettings LoadFromXml(XmlNode xnMain, bool optional)
        {
            XmlNode xn = xnMain.SelectSingleNode(GetType().Name);
            
            Languages.Clear();
            // Empty pieces are dropped, so "3;;7;" loads as two languages. A non-numeric piece
            // makes int.Parse throw.
            foreach (string lang in CECommon.SettingsLoader.LoadString(xn, "Languages", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Languages.Add((OcrLanguages)int.Parse(lang));
            }
            // An empty stored value falls back to English, so Languages is never empty after
            // loading.
            if (Languages.Count == 0)
            {
                Languages.Add(OcrLanguages.eng);
            }
            MaxProcessors = CECommon.SettingsLoader.LoadInteger(xn, "MaxProcessors", optional);

            return this;
        }
    }
}
